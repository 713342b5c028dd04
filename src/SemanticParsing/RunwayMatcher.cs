using System;

namespace SemanticParsing
{
    /// <summary>
    /// Matches runway identifiers between pilot transcription and expected values.
    /// Handles partial matches (wrong suffix) and extraction of runway parameters.
    /// </summary>
    public class RunwayMatcher
    {
        private readonly RunwayNormalizer normalizer;

        public RunwayMatcher()
        {
            normalizer = new RunwayNormalizer();
        }

        /// <summary>
        /// Matches transcription against expected runway
        /// </summary>
        public MatchResult Match(string transcription, string expectedRunway)
        {
            var spokenTokens = normalizer.ExtractRunways(transcription);
            string normalizedExpected = normalizer.NormalizeSingle(expectedRunway);

            if (spokenTokens.Count == 0)
                return MatchResult.NoMatch(normalizedExpected, "No runway found in transcription");

            // First pass: check for exact matches
            foreach (var spokenToken in spokenTokens)
            {
                if (spokenToken.NormalizedValue.Equals(normalizedExpected, StringComparison.OrdinalIgnoreCase))
                {
                    return MatchResult.Success(normalizedExpected, spokenToken.NormalizedValue, spokenToken);
                }
            }

            // Second pass: check for partial matches (wrong location suffix like L/C/R)
            foreach (var spokenToken in spokenTokens)
            {
                var partialResult = CheckPartialMatch(spokenToken.NormalizedValue, normalizedExpected, spokenToken);
                if (partialResult != null)
                {
                    return partialResult;
                }
            }

            // No match found
            var firstSpoken = spokenTokens[0];
            return MatchResult.NoMatch(normalizedExpected,
                $"Runway mismatch: expected {normalizedExpected}, got {firstSpoken.NormalizedValue}");
        }

        /// <summary>
        /// Checks if a spoken runway is a partial match (correct number but wrong suffix)
        /// </summary>
        private MatchResult CheckPartialMatch(string spoken, string expected, SemanticToken token)
        {
            // Extract runway numbers and suffixes
            var (spokenNumber, spokenSuffix) = SplitRunway(spoken);
            var (expectedNumber, expectedSuffix) = SplitRunway(expected);

            // Check if runway numbers match
            if (!spokenNumber.Equals(expectedNumber, StringComparison.OrdinalIgnoreCase))
                return null;

            // Spoken runway has correct number but different suffix - partial match
            if (string.IsNullOrEmpty(spokenSuffix) && !string.IsNullOrEmpty(expectedSuffix))
            {
                return MatchResult.PartialMatch(expected, spoken, 0.7f,
                    $"Missing runway suffix: expected {expectedSuffix}",
                    token);
            }

            if (!string.IsNullOrEmpty(spokenSuffix) && string.IsNullOrEmpty(expectedSuffix))
            {
                return MatchResult.PartialMatch(expected, spoken, 0.9f,
                    $"Extra runway suffix: {spokenSuffix}",
                    token);
            }

            if (!spokenSuffix.Equals(expectedSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return MatchResult.PartialMatch(expected, spoken, 0.3f,
                    $"Wrong runway suffix: expected {expectedSuffix}, got {spokenSuffix}",
                    token);
            }

            // Same number and same suffix returns null; that case is already caught by the exact
            // pass.
            return null;
        }

        /// <summary>
        /// Splits a runway string into number and suffix components
        /// </summary>
        private (string number, string suffix) SplitRunway(string runway)
        {
            if (string.IsNullOrEmpty(runway))
                return ("", "");

            int i = 0;
            while (i < runway.Length && char.IsDigit(runway[i]))
                i++;

            // Leading digits form the number and the rest the suffix: "28L" gives "28" and "L";
            // empty input gives two empty strings.
            string number = runway.Substring(0, i);
            string suffix = i < runway.Length ? runway.Substring(i) : "";

            return (number, suffix);
        }
    }
}

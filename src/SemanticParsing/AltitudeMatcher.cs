using System;

namespace SemanticParsing
{
    /// <summary>
    /// Matches altitude values between pilot transcription and expected values.
    /// </summary>
    public class AltitudeMatcher
    {
        private readonly NumericNormalizer normalizer;

        public AltitudeMatcher()
        {
            normalizer = new NumericNormalizer();
        }

        /// <summary>
        /// Matches transcription against expected altitude
        /// </summary>
        public MatchResult Match(string transcription, string expectedAltitude)
        {
            // Every altitude in the transcription is tried; the first that matches wins.
            var spokenTokens = normalizer.ExtractAltitudes(transcription);
            string normalizedExpected = normalizer.NormalizeAltitude(expectedAltitude);

            if (spokenTokens.Count == 0)
                return MatchResult.NoMatch(normalizedExpected, "No altitude found in transcription");

            // Check each spoken altitude for a match
            foreach (var spokenToken in spokenTokens)
            {
                if (AltitudesMatch(spokenToken.NormalizedValue, normalizedExpected))
                {
                    return MatchResult.Success(normalizedExpected, spokenToken.NormalizedValue, spokenToken);
                }
            }

            // No match found
            var firstSpoken = spokenTokens[0];
            return MatchResult.NoMatch(normalizedExpected, 
                $"Altitude mismatch: expected {normalizedExpected}, got {firstSpoken.NormalizedValue}");
        }

        /// <summary>
        /// Determines if two altitude values are equivalent
        /// </summary>
        private bool AltitudesMatch(string spoken, string expected)
        {
            bool isSpokenFL = spoken.StartsWith("FL", StringComparison.OrdinalIgnoreCase);
            bool isExpectedFL = expected.StartsWith("FL", StringComparison.OrdinalIgnoreCase);

            // If both have same format
            if (isSpokenFL && isExpectedFL)
            {
                // Both in flight-level form: compared as text, ignoring case.
                return spoken.Equals(expected, StringComparison.OrdinalIgnoreCase);
            }

            // Extract digits for comparison
            string spokenDigits = AtcParsingConstants.ExtractDigits(spoken);
            string expectedDigits = AtcParsingConstants.ExtractDigits(expected);

            // Handle FL format differences - FL is in hundreds of feet, so multiply by 100
            if (isSpokenFL && !isExpectedFL && int.TryParse(spokenDigits, out int spokenFL))
            {
                int altitudeFeet = spokenFL * 100; // FL350 = 35000 feet
                spokenDigits = altitudeFeet.ToString();
            }
            if (isExpectedFL && !isSpokenFL && int.TryParse(expectedDigits, out int expectedFL))
            {
                int altitudeFeet = expectedFL * 100; // FL350 = 35000 feet
                expectedDigits = altitudeFeet.ToString();
            }

            // Digits are compared as strings, so "035" and "35" differ.
            return spokenDigits == expectedDigits;
        }
    }
}

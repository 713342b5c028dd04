namespace SemanticParsing
{
    /// <summary>
    /// Matches squawk codes between pilot transcription and expected values.
    /// </summary>
    public class SquawkMatcher
    {
        private readonly NumericNormalizer normalizer;

        public SquawkMatcher()
        {
            normalizer = new NumericNormalizer();
        }

        /// <summary>
        /// Matches transcription against expected squawk code
        /// </summary>
        public MatchResult Match(string transcription, string expectedSquawk)
        {
            var spokenTokens = normalizer.ExtractSquawks(transcription);
            string normalizedExpected = normalizer.NormalizeSquawk(expectedSquawk);

            if (spokenTokens.Count == 0)
                return MatchResult.NoMatch(normalizedExpected, "No squawk code found in transcription");

            // Check each spoken squawk for a match
            foreach (var spokenToken in spokenTokens)
            {
                if (spokenToken.NormalizedValue == normalizedExpected)
                {
                    return MatchResult.Success(normalizedExpected, spokenToken.NormalizedValue, spokenToken);
                }
            }

            // No match found - check if it's a partial match (getting some digits wrong)
            var firstSpoken = spokenTokens[0];
            
            // Check if it's a single digit off
            if (firstSpoken.NormalizedValue.Length == normalizedExpected.Length)
            {
                int differences = 0;
                for (int i = 0; i < firstSpoken.NormalizedValue.Length; i++)
                {
                    if (firstSpoken.NormalizedValue[i] != normalizedExpected[i])
                        differences++;
                }

                if (differences == 1)
                {
                    return MatchResult.PartialMatch(normalizedExpected, firstSpoken.NormalizedValue, 0.5f,
                        $"One digit different: expected {normalizedExpected}, got {firstSpoken.NormalizedValue}", 
                        firstSpoken);
                }
            }

            return MatchResult.NoMatch(normalizedExpected,
                $"Squawk mismatch: expected {normalizedExpected}, got {firstSpoken.NormalizedValue}");
        }
    }
}

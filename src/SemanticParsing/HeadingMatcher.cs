namespace SemanticParsing
{
    /// <summary>
    /// Matches heading values between pilot transcription and expected values.
    /// </summary>
    public class HeadingMatcher
    {
        private readonly NumericNormalizer normalizer;

        public HeadingMatcher()
        {
            normalizer = new NumericNormalizer();
        }

        /// <summary>
        /// Matches transcription against expected heading
        /// </summary>
        public MatchResult Match(string transcription, string expectedHeading)
        {
            var spokenTokens = normalizer.ExtractHeadings(transcription);
            string normalizedExpected = normalizer.NormalizeHeading(expectedHeading);

            if (spokenTokens.Count == 0)
                return MatchResult.NoMatch(normalizedExpected, "No heading found in transcription");

            // Check each spoken heading for a match
            foreach (var spokenToken in spokenTokens)
            {
                // Exact string comparison; both sides are three-digit padded when parsed.
                if (spokenToken.NormalizedValue == normalizedExpected)
                {
                    return MatchResult.Success(normalizedExpected, spokenToken.NormalizedValue, spokenToken);
                }
            }

            // No match found
            var firstSpoken = spokenTokens[0];
            return MatchResult.NoMatch(normalizedExpected,
                $"Heading mismatch: expected {normalizedExpected}, got {firstSpoken.NormalizedValue}");
        }
    }
}

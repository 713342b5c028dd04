/*
 * Scores a transcription against one expected radio frequency. Match normalizes both sides through
 * FrequencyNormalizer, then tries the steps in order: an exact numeric match on any extracted
 * frequency, then the first token close enough for a partial match, then two forgiveness checks on
 * the raw digits heard. Only if all of these fail does it report a mismatch against the first
 * token. The forgiveness checks also run when nothing is extracted, so a transcription with no
 * recognisable frequency can still succeed.
 */
using System;
using System.Linq;
using UnityEngine;

namespace SemanticParsing
{
    public class FrequencyMatcher
    {
        private readonly FrequencyNormalizer normalizer;

        public FrequencyMatcher()
        {
            normalizer = new FrequencyNormalizer();
        }

        public MatchResult Match(string transcription, string expectedFrequency)
        {
            var tokens = normalizer.ExtractFrequencies(transcription);
            // The expected text goes through the same normalizer, so "121.50" and "21.5" both
            // become "121.5" before comparison.
            string normalizedExpected = normalizer.NormalizeSingle(expectedFrequency);

            if (tokens.Count == 0)
            {
                if (CheckMissingNinerForgiveness(transcription, normalizedExpected))
                {
                    return MatchResult.Success(normalizedExpected, normalizedExpected);
                }

                if (CheckConcatenatedDigitForgiveness(transcription, normalizedExpected))
                {
                    return MatchResult.Success(normalizedExpected, normalizedExpected);
                }

                return MatchResult.NoMatch(normalizedExpected, $"No frequency found in transcription");
            }

            // Every token is tried for an exact match before any partial match, so an exact later
            // token beats a close earlier one.
            foreach (var token in tokens)
            {
                if (FrequenciesMatch(token.NormalizedValue, normalizedExpected))
                {
                    return MatchResult.Success(normalizedExpected, token.NormalizedValue, token);
                }
            }

            foreach (var token in tokens)
            {
                var partialMatch = CheckPartialMatch(token.NormalizedValue, normalizedExpected, token);
                if (partialMatch != null)
                {
                    return partialMatch;
                }
            }

            if (CheckMissingNinerForgiveness(transcription, normalizedExpected))
            {
                return MatchResult.Success(normalizedExpected, normalizedExpected);
            }

            if (CheckConcatenatedDigitForgiveness(transcription, normalizedExpected))
            {
                return MatchResult.Success(normalizedExpected, normalizedExpected);
            }

            // The message names only the first token, which comes from the earliest extraction
            // pass that found one.
            var firstToken = tokens[0];
            return MatchResult.NoMatch(normalizedExpected, 
                $"Frequency mismatch: expected {normalizedExpected}, got {firstToken.NormalizedValue}");
        }

        /// <summary>
        /// Passes when the expected decimal part contains a 9 and its whole part appears anywhere
        /// in the digits heard, either raw or converted from words. For example, expected "121.9"
        /// with "contact ground one two one" gives digits "121", so it succeeds with no decimal
        /// heard at all.
        /// </summary>
        private bool CheckMissingNinerForgiveness(string transcription, string normalizedExpected)
        {
            int decimalIndex = normalizedExpected.IndexOf('.');
            if (decimalIndex < 0) return false;

            string decimalPart = normalizedExpected.Substring(decimalIndex + 1);
            if (!decimalPart.Contains("9")) return false;

            string wholePart = normalizedExpected.Substring(0, decimalIndex);

            string origDigits = AtcParsingConstants.ExtractDigits(transcription);
            if (origDigits.Contains(wholePart)) return true;

            // Numerals already in the text are checked first; number words are converted only when
            // that check fails.
            string converted = AtcParsingConstants.ConvertNumberWordsToDigits(transcription);
            string convDigits = AtcParsingConstants.ExtractDigits(converted);
            if (convDigits.Contains(wholePart)) return true;

            return false;
        }

        /// <summary>
        /// Passes when the expected digits, with the dot removed and at least four long, appear
        /// within a longer run of heard digits, either as a block or with one or two extra digits
        /// mixed in. For example, "118.75" gives "11875", and a heard "118075" holds it as a
        /// subsequence, so it passes.
        /// </summary>
        private bool CheckConcatenatedDigitForgiveness(string transcription, string normalizedExpected)
        {
            int decimalIndex = normalizedExpected.IndexOf('.');
            if (decimalIndex < 0) return false;

            string whole = normalizedExpected.Substring(0, decimalIndex);
            string decimal_ = normalizedExpected.Substring(decimalIndex + 1);

            string expectedDigits = whole + decimal_;
            if (expectedDigits.Length < 4) return false;

            string origDigits = AtcParsingConstants.ExtractDigits(transcription);
            // Requires strictly more digits than expected, so a run of exactly the expected digits
            // does not pass here.
            if (origDigits.Length > expectedDigits.Length && origDigits.Contains(expectedDigits))
                return true;

            string converted = AtcParsingConstants.ConvertNumberWordsToDigits(transcription);
            string convDigits = AtcParsingConstants.ExtractDigits(converted);
            if (convDigits.Length > expectedDigits.Length && convDigits.Contains(expectedDigits))
                return true;

            if (expectedDigits.Length >= 4)
            {
                // The subsequence test allows only one or two extra digits; without that cap,
                // almost any long digit run would contain the expected digits in order.
                if (origDigits.Length > expectedDigits.Length && origDigits.Length <= expectedDigits.Length + 2 &&
                    IsSubsequence(expectedDigits, origDigits))
                    return true;

                if (convDigits.Length > expectedDigits.Length && convDigits.Length <= expectedDigits.Length + 2 &&
                    IsSubsequence(expectedDigits, convDigits))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Greedy scan in which each character of str can advance the match by one; an empty sub
        /// always passes.
        /// </summary>
        private bool IsSubsequence(string sub, string str)
        {
            int subIdx = 0;
            for (int i = 0; i < str.Length && subIdx < sub.Length; i++)
            {
                if (str[i] == sub[subIdx])
                    subIdx++;
            }
            return subIdx == sub.Length;
        }

        /// <summary>
        /// Values within 0.001 count as equal, so "121.5" and "121.50" match. Text that does not
        /// parse falls back to case-insensitive string equality.
        /// </summary>
        private bool FrequenciesMatch(string spoken, string expected)
        {
            if (float.TryParse(spoken, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out float spokenVal) &&
                float.TryParse(expected, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out float expectedVal))
            {
                return Math.Abs(spokenVal - expectedVal) < 0.001f;
            }

            return spoken.Equals(expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Grades a near miss. A gap of 0.1 or less scores 0.85, the same whole MHz scores 0.5, and
        /// the same digit count with at most two differing positions scores 0.4; anything else
        /// gives null. For example, "128.3" against "118.3" differs in one position of "1283" and
        /// "1183" and scores 0.4.
        /// </summary>
        private MatchResult CheckPartialMatch(string spoken, string expected, SemanticToken token)
        {
            if (!float.TryParse(spoken, System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out float spokenVal) ||
                !float.TryParse(expected, System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out float expectedVal))
            {
                return null;
            }

            float diff = Math.Abs(spokenVal - expectedVal);

            if (diff <= 0.1f)
            {
                return MatchResult.PartialMatch(expected, spoken, 0.85f, 
                    $"Frequency close but not exact: {spoken} vs {expected}", token);
            }

            // Casting truncates, so "121.3" and "121.9" share band 121.
            int spokenMhz = (int)spokenVal;
            int expectedMhz = (int)expectedVal;

            if (spokenMhz == expectedMhz)
            {
                return MatchResult.PartialMatch(expected, spoken, 0.5f,
                    $"Same band but wrong decimal: {spoken} vs {expected}", token);
            }

            string spokenDigits = spoken.Replace(".", "");
            string expectedDigits = expected.Replace(".", "");

            if (spokenDigits.Length == expectedDigits.Length)
            {
                int diffCount = 0;
                for (int i = 0; i < spokenDigits.Length; i++)
                {
                    if (spokenDigits[i] != expectedDigits[i])
                        diffCount++;
                }

                if (diffCount <= 2)
                {
                    return MatchResult.PartialMatch(expected, spoken, 0.4f,
                        $"Possible digit error: {spoken} vs {expected}", token);
                }
            }

            return null;
        }
    }
}

/*
 * Decides which expected-keyword evaluators a pilot transcription fails. ReturnFailedEvaluators
 * runs each evaluator's keywords through EvaluateKeywords and retries against an optional fallback
 * transcription. EvaluateKeywords sends each keyword to a matcher chosen by its rule: substring
 * checks on cleaned text, digit and number-word checks, phonetic letter checks, or the shared
 * SemanticMatcher for frequencies, runways and taxi routes. An evaluator's non-taxi keywords are
 * alternatives, so one hit is enough, while its taxi keywords are gathered and judged together as
 * one route. Most matchers try a strict comparison first, fall back to looser ones, and return
 * true at the first success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AICommunicationSystem;

namespace SemanticParsing
{
    /// <summary>
    /// Evaluates speech recognition transcriptions against expected ATC keywords.
    /// 
    /// This is the bridge between ParseEvaluator (expected keywords) and the
    /// semantic parsing pipeline. It determines whether the pilot said the
    /// correct things in response to ATC.
    /// 
    /// Key behaviors:
    /// - Empty keywords = pass any response (acknowledgment, wilco, roger)
    /// - NumericExact matches callsigns (AA100, BA234) and explicit numbers
    /// - RadioExact matches frequencies (124.050, 121.9)
    /// - Exact/substring matching for everything else
    /// </summary>
    public class SemanticEvaluator
    {
        /// <summary>
        /// Compile-time switch for DebugLog; while it is false nothing reaches the Unity console,
        /// though each call site still builds its message string.
        /// </summary>
        private const bool DEBUG_LOGGING = false;

        /// <summary>
        /// Shared by the frequency, runway and taxi-route checks.
        /// </summary>
        private readonly SemanticMatcher matcher = new SemanticMatcher();
        private readonly TranscriptionNormalizer normalizer = new TranscriptionNormalizer();
        /// <summary>
        /// Expands each taxi keyword into individual taxiway names before the route is matched.
        /// </summary>
        private readonly TaxiwayNormalizer taxiwayNormalizer = new TaxiwayNormalizer();

        private void DebugLog(string message)
        {
            if (DEBUG_LOGGING)
            {
                UnityEngine.Debug.Log($"[SemanticEvaluator] {message}");
            }
        }
        /// <summary>
        /// Returns the evaluators whose keywords the reply does not satisfy; an empty result means
        /// the reply is accepted. An evaluator with passOnAnyResponse stops the loop at once and
        /// returns an empty list, discarding failures already collected from evaluators before it,
        /// so its position in the list does not change the outcome. The fallback transcription is
        /// tried only for an evaluator that fails on the primary one, and only when the fallback is
        /// non-empty.
        /// </summary>
        public List<ParseEvaluator> ReturnFailedEvaluators(
            List<ParseEvaluator> evaluators,
            string transcription,
            List<string> words,
            string fallbackTranscription = null,
            List<string> fallbackWords = null)
        {
            var failedEvaluators = new List<ParseEvaluator>();
            bool hasFallback = !string.IsNullOrEmpty(fallbackTranscription);

            DebugLog($"=== ReturnFailedEvaluators START ===");
            DebugLog($"Primary Transcription: '{transcription}'");
            if (hasFallback) DebugLog($"Fallback Transcription: '{fallbackTranscription}'");
            DebugLog($"Evaluator count: {evaluators?.Count ?? 0}");

            foreach (var evaluator in evaluators)
            {
                if (evaluator.passOnAnyResponse)
                {
                    DebugLog($"Evaluator has passOnAnyResponse=true, returning empty list");
                    failedEvaluators.Clear();
                    return failedEvaluators;
                }

                DebugLog($"--- Checking evaluator with {evaluator.keywords?.Count ?? 0} keywords ---");

                bool passed = EvaluateKeywords(evaluator.keywords, transcription, words);
                DebugLog($"--- Primary result: {(passed ? "PASSED" : "FAILED")} ---");

                // Each evaluator is judged on its own, so one evaluator can pass on the primary
                // transcription and the next only on the fallback.
                if (!passed && hasFallback)
                {
                    DebugLog($"--- Trying fallback transcription ---");
                    passed = EvaluateKeywords(evaluator.keywords, fallbackTranscription, fallbackWords);
                    DebugLog($"--- Fallback result: {(passed ? "PASSED" : "FAILED")} ---");
                }

                if (!passed)
                {
                    failedEvaluators.Add(evaluator);
                }
            }

            DebugLog($"=== ReturnFailedEvaluators END: {failedEvaluators.Count} failed ===");
            return failedEvaluators;
        }
        /// <summary>
        /// Applies one evaluator's keywords to one transcription; null or empty keywords pass.
        /// Every non-taxi keyword is tried, and that part passes if any single one matched. Taxi
        /// keywords are not matched here; they are collected and checked together after the loop.
        /// Example: Exact "climb" plus NumericExact "5000" passes when either of them matches. The
        /// words list is only handed on to MatchNumericFormat.
        /// </summary>
        private bool EvaluateKeywords(List<ParseKeyword> keywords, string transcription, List<string> words)
        {
            if (keywords == null || keywords.Count == 0)
            {
                DebugLog("No keywords to evaluate, returning true");
                return true;
            }

            var taxiKeywords = new List<string>();
            bool anyNonTaxiPassed = false;
            bool hasNonTaxiKeywords = false;

            foreach (var keyword in keywords)
            {
                bool matched = false;

                switch (keyword.rule)
                {
                    case KeywordParseRule.Exact:
                        hasNonTaxiKeywords = true;
                        matched = MatchExact(keyword.keyword, transcription);
                        // The alternate is tried only after the primary fails, and a match on
                        // either one counts.
                        if (!matched && !string.IsNullOrEmpty(keyword.alternateKeyword))
                        {
                            matched = MatchExact(keyword.alternateKeyword, transcription);
                        }
                        DebugLog($"Exact: '{keyword.keyword}'" +
                                 (!string.IsNullOrEmpty(keyword.alternateKeyword) ? $" or '{keyword.alternateKeyword}'" : "") +
                                 $" -> {(matched ? "PASS" : "FAIL")}");
                        break;

                    case KeywordParseRule.NumericExact:
                        hasNonTaxiKeywords = true;
                        matched = MatchNumeric(keyword.keyword, transcription);
                        DebugLog($"NumericExact: '{keyword.keyword}' -> {(matched ? "PASS" : "FAIL")}");
                        break;

                    case KeywordParseRule.RadioExact:
                        hasNonTaxiKeywords = true;
                        matched = MatchFrequency(keyword.keyword, transcription);
                        DebugLog($"RadioExact: '{keyword.keyword}' -> {(matched ? "PASS" : "FAIL")}");
                        break;

                    case KeywordParseRule.RunwayExact:
                        hasNonTaxiKeywords = true;
                        matched = MatchRunway(keyword.keyword, transcription);
                        DebugLog($"RunwayExact: '{keyword.keyword}' -> {(matched ? "PASS" : "FAIL")}");
                        break;

                    case KeywordParseRule.TaxiExact:
                        taxiKeywords.Add(keyword.keyword);
                        DebugLog($"TaxiExact: '{keyword.keyword}' -> collected for batch");
                        // continue skips the matched check below, so a taxi keyword never sets
                        // anyNonTaxiPassed and never counts as a non-taxi keyword.
                        continue;

                    case KeywordParseRule.NumericFormat:
                        hasNonTaxiKeywords = true;
                        matched = MatchNumericFormat(keyword.keyword, keyword.exclude, transcription, words);
                        DebugLog($"NumericFormat: '{keyword.keyword}' -> {(matched ? "PASS" : "FAIL")}");
                        break;

                    case KeywordParseRule.CallsignExactNumeric:
                        hasNonTaxiKeywords = true;
                        matched = MatchCallsign(keyword.keyword, transcription);
                        DebugLog($"CallsignExact: '{keyword.keyword}' -> {(matched ? "PASS" : "FAIL")}");
                        break;

                    case KeywordParseRule.CallsignExactAlphabetic:
                        hasNonTaxiKeywords = true;
                        matched = MatchCallsignAlphabetic(keyword.keyword, transcription);
                        // Try alternate keyword if primary didn't match
                        if (!matched && !string.IsNullOrEmpty(keyword.alternateKeyword))
                        {
                            matched = MatchCallsignAlphabetic(keyword.alternateKeyword, transcription);
                        }
                        // Try suffix matching for partial callsigns
                        if (!matched && keyword.keyword.Length > 3)
                        {
                            // Try progressively shorter suffixes, down to 2 characters
                            // e.g., "AFG4810" → try "FG4810", "G4810", "4810", "810", then "10"
                            for (int startIdx = keyword.keyword.Length - 1; startIdx >= 2 && !matched; startIdx--)
                            {
                                // Substring(Length - startIdx) gives the last startIdx characters.
                                // Only the primary keyword is shortened, never the alternate, and
                                // the loop stops at the first suffix that matches.
                                string suffix = keyword.keyword.Substring(keyword.keyword.Length - startIdx);
                                matched = MatchCallsignAlphabetic(suffix, transcription);
                            }
                        }
                        DebugLog($"CallsignAlphabetic: '{keyword.keyword}'" +
                                 (!string.IsNullOrEmpty(keyword.alternateKeyword) ? $" or '{keyword.alternateKeyword}'" : "") +
                                 $" -> {(matched ? "PASS" : "FAIL")}");
                        break;

                    // Any rule not listed above is matched like Exact, but without its alternate
                    // keyword.
                    default:
                        hasNonTaxiKeywords = true;
                        matched = MatchExact(keyword.keyword, transcription);
                        DebugLog($"Unknown({keyword.rule}): '{keyword.keyword}' -> {(matched ? "PASS" : "FAIL")}");
                        break;
                }

                // Only non-taxi cases reach this point, because the taxi case continues.
                if (matched)
                {
                    anyNonTaxiPassed = true;
                }
            }

            // Starts true, so an evaluator without taxi keywords is not failed by the taxi check.
            bool taxiPassed = true;

            if (taxiKeywords.Count > 0)
            {
                taxiPassed = MatchTaxiRoute(taxiKeywords, transcription);
                DebugLog($"TaxiRoute batch ({taxiKeywords.Count} taxiways): {(taxiPassed ? "PASS" : "FAIL")}");
            }

            // Both parts must hold. The non-taxi part is vacuously true when there were no such
            // keywords, and otherwise needs at least one match. The taxi keywords must also match
            // as a route. Example: an evaluator with only TaxiExact keywords passes exactly when
            // MatchTaxiRoute does.
            bool result = (!hasNonTaxiKeywords || anyNonTaxiPassed) && taxiPassed;

            DebugLog($"Final: anyNonTaxiPassed={anyNonTaxiPassed}, hasNonTaxiKeywords={hasNonTaxiKeywords}, taxiPassed={taxiPassed}");

            return result;
        }

        /// <summary>
        /// A plain substring test after both sides go through CleanForComparison, with no word
        /// boundaries, so expected text inside a longer word also counts. An empty expected value
        /// always matches. Example: "124.050" cleans to "124 050", so it matches both "124.050" and
        /// "124 050" in the reply.
        /// </summary>
        private bool MatchExact(string expected, string transcription)
        {
            if (string.IsNullOrEmpty(expected))
                return true;

            string cleanExpected = CleanForComparison(expected);

            string cleanTranscription = CleanForComparison(transcription);
            bool result = cleanTranscription.Contains(cleanExpected, StringComparison.OrdinalIgnoreCase);

            return result;
        }

        /// <summary>
        /// Digit match tried from strictest to loosest, returning at the first success. The steps
        /// are: containment in the transcription's digits, the same without leading zeros, an
        /// extracted altitude, number words turned into digits, a slightly longer digit group
        /// holding the digits in order, and finally a plain substring match. Expected text with no
        /// digits goes straight to MatchExact.
        /// </summary>
        private bool MatchNumeric(string expected, string transcription)
        {
            if (string.IsNullOrEmpty(expected))
                return true;
            string expectedDigits = AtcParsingConstants.ExtractDigits(expected);
            if (string.IsNullOrEmpty(expectedDigits))
                return MatchExact(expected, transcription);

            string transcriptionDigits = AtcParsingConstants.ExtractDigits(transcription);
            if (transcriptionDigits.Contains(expectedDigits))
                return true;
            // Expected "080" also passes when "80" appears in the digits. Because "80" is shorter
            // than three digits, the ordered-subsequence test is skipped. An all-zero value trims
            // to nothing and skips this step entirely.
            if (expectedDigits.Length > 1 && expectedDigits[0] == '0')
            {
                string expectedWithoutLeadingZero = expectedDigits.TrimStart('0');
                if (expectedWithoutLeadingZero.Length > 0)
                {
                    if (transcriptionDigits.Contains(expectedWithoutLeadingZero))
                        return true;
                    if (expectedWithoutLeadingZero.Length >= 3 && IsSubsequence(expectedWithoutLeadingZero, transcriptionDigits))
                        return true;
                }
            }

            // Altitudes compare numerically. Expected "35000" passes on a normalized value
            // "FL350", since 350 × 100 = 35000. Expected "50" passes on an altitude whose digits
            // are "5000", since 5000 = 50 × 100.
            var normalizer = new NumericNormalizer();
            var altitudes = normalizer.ExtractAltitudes(transcription);
            foreach (var alt in altitudes)
            {
                string altDigits = AtcParsingConstants.ExtractDigits(alt.NormalizedValue);
                if (altDigits == expectedDigits)
                    return true;
                if (alt.NormalizedValue.StartsWith("FL") && int.TryParse(alt.NormalizedValue.Substring(2), out int flValue))
                {
                    if (int.TryParse(expectedDigits, out int expectedValue))
                    {
                        if (flValue * 100 == expectedValue)
                            return true;
                    }
                }
                if (int.TryParse(altDigits, out int altValue) && int.TryParse(expectedDigits, out int expValue))
                {
                    if (altValue == expValue * 100)
                        return true;
                }
            }

            // Covers replies where the number was transcribed as words rather than digits.
            string convertedTranscription = AtcParsingConstants.ConvertNumberWordsToDigits(transcription);
            if (convertedTranscription.Contains(expectedDigits))
                return true;
            // For 2- to 4-digit values, this tolerates one or two extra digits inside a raw digit
            // group. Example: expected "123" passes on the group "1273" (length 4, within 4..5)
            // because 1, 2 and 3 appear in that order. A group of the same length as the expected
            // value is not tested here.
            if (expectedDigits.Length >= 2 && expectedDigits.Length <= 4)
            {
                var transcriptionDigitGroups = ExtractDigitGroups(transcription);

                foreach (var group in transcriptionDigitGroups)
                {
                    if (group.Length > expectedDigits.Length && group.Length <= expectedDigits.Length + 2)
                    {
                        if (IsSubsequence(expectedDigits, group))
                        {
                            return true;
                        }
                    }
                }
            }

            return MatchExact(expected, transcription);
        }

        /// <summary>
        /// Tries the expected frequency through the matcher, then each alternate from
        /// FrequencyChannel.GetAlternates in turn, and passes on the first match. It returns false
        /// only when none of them match.
        /// </summary>
        private bool MatchFrequency(string expected, string transcription)
        {
            if (string.IsNullOrEmpty(expected))
                return true;

            MatchResult result = matcher.Match(transcription, expected, TokenType.Frequency);
            if (result.IsMatch)
                return true;

            var alternates = FrequencyChannel.GetAlternates(expected);
            foreach (string altFreq in alternates)
            {
                result = matcher.Match(transcription, altFreq, TokenType.Frequency);
                if (result.IsMatch)
                {
                    DebugLog($"RadioExact: '{expected}' matched as '{altFreq}' (25/8.33 channel equivalence)");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runway comparison is left entirely to the matcher's runway rule; an empty expected
        /// runway passes.
        /// </summary>
        private bool MatchRunway(string expected, string transcription)
        {
            if (string.IsNullOrEmpty(expected))
                return true;

            MatchResult result = matcher.Match(transcription, expected, TokenType.Runway);
            return result.IsMatch;
        }

        /// <summary>
        /// Flattens all of one evaluator's taxi keywords into a single ordered list of taxiway
        /// names, since one keyword may hold a comma-separated route. The matcher then judges that
        /// whole route at once. If the keywords parse to no taxiway at all, the route check passes
        /// instead of failing the reply.
        /// </summary>
        private bool MatchTaxiRoute(List<string> expectedTaxiways, string transcription)
        {
            if (expectedTaxiways == null || expectedTaxiways.Count == 0)
                return true;

            var normalizedExpected = new List<string>();

            foreach (string expected in expectedTaxiways)
            {
                DebugLog($"Parsing taxi keyword: '{expected}'");
                var parsedTaxiways = taxiwayNormalizer.NormalizeRoute(expected);
                DebugLog($"Parsed into {parsedTaxiways.Count} taxiways: [{string.Join(", ", parsedTaxiways)}]");
                normalizedExpected.AddRange(parsedTaxiways);
            }

            DebugLog($"Total expected taxiways: {normalizedExpected.Count} -> [{string.Join(", ", normalizedExpected)}]");
            DebugLog($"Transcription to match: '{transcription}'");

            if (normalizedExpected.Count == 0)
            {
                DebugLog("No valid taxiways parsed, returning true by default");
                return true;
            }

            TaxiMatchResult result = matcher.MatchTaxiRoute(transcription, normalizedExpected);
            DebugLog($"TaxiRoute match result: {result}");

            return result.IsMatch;
        }

        /// <summary>
        /// Matches a digit-count format like "XXXX" (any 4-digit value).
        /// Passes when the transcription holds at least that many digits, directly,
        /// after converting number words, or as an extracted altitude.
        /// Any other format falls back to numeric matching.
        /// </summary>
        private bool MatchNumericFormat(string format, string exclude, string transcription, List<string> words)
        {
            if (string.IsNullOrEmpty(format))
                return true;

            string normalizedFormat = format.Trim().ToUpperInvariant();

            // A format made only of X characters, in either case after trimming, is a digit-count
            // format, and its length is the number of digits required.
            if (normalizedFormat.Length > 0 && normalizedFormat.All(c => c == 'X'))
            {
                int expectedDigitCount = normalizedFormat.Length;

                // The excluded number (the callsign's) is taken out once where it stands as its own
                // number, so a reply of only the callsign does not count as the value.
                string excludeDigits = AtcParsingConstants.ExtractDigits(exclude);
                // DigitsWithout removes only the first digit group equal to the excluded digits,
                // then joins the rest. Example: format "XXXX", exclude "AAL123" and reply "AAL123
                // squawk 4521" give the groups "123" and "4521". That leaves "4521", four digits,
                // so the keyword passes; the reply "AAL123" alone leaves nothing.
                string transcriptionDigits = DigitsWithout(transcription, excludeDigits);
                // The count is the total across all remaining groups, not one unbroken run, so
                // "12" and "34" together satisfy "XXXX".
                if (ContainsDigitSequenceOfLength(transcriptionDigits, expectedDigitCount))
                    return true;

                string convertedDigits = DigitsWithout(AtcParsingConstants.ConvertNumberWordsToDigits(transcription), excludeDigits);
                if (ContainsDigitSequenceOfLength(convertedDigits, expectedDigitCount))
                    return true;

                // The altitude checks read the full transcription with no exclusion. A flight
                // level counts by its value in feet: "FL050" gives 5000, which has four digits.
                var normalizer = new NumericNormalizer();
                var altitudes = normalizer.ExtractAltitudes(transcription);

                foreach (SemanticToken altToken in altitudes)
                {
                    string altNormalized = altToken.NormalizedValue;

                    if (AtcParsingConstants.ExtractDigits(altNormalized).Length == expectedDigitCount)
                        return true;

                    if (altNormalized.StartsWith("FL"))
                    {
                        string flValueStr = altNormalized.Substring(2);
                        if (int.TryParse(flValueStr, out int flValue))
                        {
                            int flAsAltitude = flValue * 100;
                            if (flAsAltitude.ToString().Length == expectedDigitCount)
                                return true;
                        }
                    }
                }

                return false;
            }

            // Any other format is treated as a concrete number, such as "7000", and goes through
            // MatchNumeric.
            return MatchNumeric(format, transcription);
        }

        private string DigitsWithout(string text, string excludedGroup)
        {
            var groups = ExtractDigitGroups(text);
            groups.Remove(excludedGroup);
            return string.Concat(groups);
        }

        /// <summary>
        /// True when the digit string is at least the required length; longer strings pass as well,
        /// so five digits meet "XXXX".
        /// </summary>
        private bool ContainsDigitSequenceOfLength(string digits, int length)
        {
            if (string.IsNullOrEmpty(digits))
                return false;

            return digits.Length >= length;
        }

        /// <summary>
        /// Tries a cleaned substring match of the whole callsign first. Next it compares the
        /// callsign's digits alone with the transcription's digits, both raw and after number words
        /// become digits. So "AA100" passes on any reply whose digits contain "100", whatever
        /// airline name was said. A callsign without digits can pass only by the first step.
        /// </summary>
        private bool MatchCallsign(string expected, string transcription)
        {
            if (string.IsNullOrEmpty(expected))
                return true;

            string digitsOnly = AtcParsingConstants.ExtractDigits(expected);

            if (MatchExact(expected, transcription))
                return true;

            if (!string.IsNullOrEmpty(digitsOnly))
            {
                if (AtcParsingConstants.ExtractDigits(transcription).Contains(digitsOnly))
                    return true;

                string convertedTranscription = AtcParsingConstants.ConvertNumberWordsToDigits(transcription);
                if (AtcParsingConstants.ExtractDigits(convertedTranscription).Contains(digitsOnly))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Splits a string into maximal runs of digits and drops everything else. Example: "AAL
        /// 123, 4m5" gives "123", "4" and "5"; null or empty input gives an empty list.
        /// </summary>
        private List<string> ExtractDigitGroups(string input)
        {
            var groups = new List<string>();
            if (string.IsNullOrEmpty(input))
                return groups;

            var currentGroup = new System.Text.StringBuilder();

            foreach (char c in input)
            {
                if (char.IsDigit(c))
                {
                    currentGroup.Append(c);
                }
                else
                {
                    if (currentGroup.Length > 0)
                    {
                        groups.Add(currentGroup.ToString());
                        currentGroup.Clear();
                    }
                }
            }
            if (currentGroup.Length > 0)
                groups.Add(currentGroup.ToString());

            return groups;
        }

        /// <summary>
        /// Matches alphabetic callsigns (e.g., "AAL" for American Airlines) against phonetic transcriptions.
        /// Handles both space-separated phonetic (tokenized) and glued phonetic (raw text from STT).
        /// 
        /// Flow:
        /// 1. Direct match - 'AAL' in transcription
        /// 2. Alphanumeric-only match - "A-AL" vs "aal"
        /// 3. Convert expected to phonetic - "alpha alpha lima"
        /// 4. Convert transcription phonetic to letters - "alpha alpha lima" -> "a a l"
        /// 5. Subsequence match on the stripped letter form
        /// </summary>
        private bool MatchCallsignAlphabetic(string expected, string transcription)
        {
            if (string.IsNullOrEmpty(expected))
                return true;

            if (MatchExact(expected, transcription))
                return true;

            // cleanTranscription is the spaced, lowercase form used by the phonetic steps. The
            // stripped forms drop spaces and punctuation, so spaced letters such as "A A L" still
            // contain "AAL".
            string cleanTranscription = CleanForComparison(transcription);
            string strippedExpected = StripToAlphanumeric(expected);
            string strippedTranscription = StripToAlphanumeric(transcription);

            if (!string.IsNullOrEmpty(strippedExpected) &&
                strippedTranscription.Contains(strippedExpected, StringComparison.OrdinalIgnoreCase))
                return true;

            string phoneticExpected = ConvertCallsignToPhonetic(expected);

            if (!string.IsNullOrEmpty(phoneticExpected))
            {
                if (cleanTranscription.Contains(phoneticExpected, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // Phonetic words become single letters while other words pass through unchanged. So
            // "alpha alpha lima 123" becomes "a a l 123", which strips to "aal123".
            string letterFormTranscription = ConvertPhoneticToLetters(cleanTranscription);

            if (!string.IsNullOrEmpty(letterFormTranscription))
            {
                string cleanExpected = CleanForComparison(expected);
                if (letterFormTranscription.Contains(cleanExpected, StringComparison.OrdinalIgnoreCase))
                    return true;

                string strippedLetterForm = StripToAlphanumeric(letterFormTranscription);
                if (!string.IsNullOrEmpty(strippedExpected) &&
                    strippedLetterForm.Contains(strippedExpected, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            if (!string.IsNullOrEmpty(letterFormTranscription))
            {
                string strippedLetterForm = StripToAlphanumeric(letterFormTranscription).ToLower();
                // The loosest step: letters only need to appear in order within a window at most
                // two characters longer than the callsign, so a few extra letters in between
                // (such as a repeated letter from recognition) are tolerated.
                if (!string.IsNullOrEmpty(strippedExpected))
                {
                    string lowerExpected = strippedExpected.ToLower();
                    // Example: expected "aal" gives a window of 5. For the letter form "xaaxl" the
                    // candidate at start 0 is "xaaxl", where a, a and l appear in order, so it
                    // matches. Candidates shrink near the end of the string, and the loop does not
                    // run at all when the letter form is shorter than the callsign.
                    int window = lowerExpected.Length + 2;
                    for (int start = 0; start + lowerExpected.Length <= strippedLetterForm.Length; start++)
                    {
                        string candidate = strippedLetterForm.Substring(start, Math.Min(window, strippedLetterForm.Length - start));
                        if (IsSubsequence(lowerExpected, candidate))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes all non-alphanumeric characters from a string.
        /// Converts "AAL 4m 817" to "AAL4m817"
        /// </summary>
        private static string StripToAlphanumeric(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            var result = new System.Text.StringBuilder(input.Length);

            foreach (char c in input)
            {
                if (char.IsLetterOrDigit(c))
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Converts a callsign like "AAL" to its phonetic equivalent "alpha alpha lima".
        /// Used for matching against STT transcriptions.
        /// </summary>
        private static string ConvertCallsignToPhonetic(string callsign)
        {
            // Non-alphanumeric characters are dropped, so "A-AL" gives the same words as "AAL". A
            // callsign with no letters or digits yields an empty string, which the caller skips.
            // LetterToPhonetic is consulted before the digit branch, so a digit with an entry
            // there is spelled out.
            var phoneticParts = new List<string>();

            foreach (char c in callsign)
            {
                if (char.IsLetterOrDigit(c))
                {
                    string letter = c.ToString().ToUpper();
                    if (AtcParsingConstants.LetterToPhonetic.TryGetValue(letter, out string phonetic))
                    {
                        phoneticParts.Add(phonetic.ToLower());
                    }
                    else if (char.IsDigit(c))
                    {
                        // Keep digits as-is
                        phoneticParts.Add(c.ToString());
                    }
                    else
                    {
                        // Unknown character, keep as-is
                        phoneticParts.Add(letter.ToLower());
                    }
                }
            }

            return string.Join(" ", phoneticParts);
        }

        /// <summary>
        /// Converts phonetic words in a transcription back to letters if they match ICAO phonetic.
        /// "alpha alpha lima" -> "a a l"
        /// Non-phonetic words are preserved unchanged.
        /// </summary>
        private static string ConvertPhoneticToLetters(string transcription)
        {
            if (string.IsNullOrEmpty(transcription))
                return string.Empty;

            // Splits on spaces only, so it expects text that has already been through
            // CleanForComparison, as its caller supplies.
            string[] words = transcription.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new List<string>();

            foreach (string word in words)
            {
                if (AtcParsingConstants.TryGetLetter(word, out string letter))
                {
                    result.Add(letter.ToLower());
                }
                else
                {
                    // Preserve non-phonetic words (could be digits or other tokens)
                    result.Add(word);
                }
            }

            return string.Join(" ", result);
        }

        /// <summary>
        /// Checks if the subsequence characters appear in order within the string.
        /// This allows matching "aal" against "aall" where 'a' appears twice.
        /// Example: "aal" is a subsequence of "aall" because: a... a... l... (in order)
        /// </summary>
        private bool IsSubsequence(string sub, string str)
        {
            // Greedy left-to-right scan: each character of str advances sub by at most one, and
            // the result holds once all of sub is consumed. An empty sub always matches; an empty
            // str matches only an empty sub.
            if (string.IsNullOrEmpty(sub))
                return true;
            if (string.IsNullOrEmpty(str))
                return false;

            int subIndex = 0;
            for (int strIndex = 0; strIndex < str.Length && subIndex < sub.Length; strIndex++)
            {
                if (str[strIndex] == sub[subIndex])
                {
                    subIndex++;
                }
            }

            return subIndex == sub.Length;
        }

        /// <summary>
        /// Example: "AA-100, climb." becomes "AA 100  climb ", then "aa 100 climb" once spaces
        /// collapse and the ends are trimmed. Apostrophes and double quotes are deleted rather than
        /// turned into spaces, so the two sides of a word join.
        /// </summary>
        private string CleanForComparison(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            string cleaned = input
                .Replace(",", " ")
                .Replace(".", " ")
                .Replace("-", " ")
                .Replace("/", " ")
                .Replace("'", "")
                .Replace("\"", "");

            // This repeats until no double space remains, because one Replace pass turns three
            // spaces into two.
            while (cleaned.Contains("  "))
            {
                cleaned = cleaned.Replace("  ", " ");
            }

            return cleaned.Trim().ToLower();
        }
    }
}

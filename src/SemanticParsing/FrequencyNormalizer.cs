/*
 * Finds aviation radio frequencies in text and writes them in one form: whole MHz, a dot, then the
 * decimal without trailing zeros. ExtractFrequencies makes three passes, first numerals with a
 * separator, then bare runs of digits, then spoken number words, and each later pass drops a
 * candidate already found. Candidates go through ExpandFrequencyShorthand, which turns a two-digit
 * whole such as "21" into "121" and rejects wholes outside 118 to 137. FormatFrequency then
 * produces the shared text form that FrequencyMatcher compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SemanticParsing
{
    public partial class FrequencyNormalizer
    {
        /// <summary>
        /// Matches numerals with a dot or a space between them, such as "121.5" or "21 75"; a
        /// two-digit whole is allowed for shorthand.
        /// </summary>
        private static readonly Regex FrequencyPattern = new Regex(
            @"\b(\d{2,3})[.\s](\d{1,3})\b",
            RegexOptions.Compiled);
        
        /// <summary>
        /// Matches a standalone run of three to seven digits. A word boundary also falls at a dot,
        /// so "121" inside "121.5" is a candidate too.
        /// </summary>
        private static readonly Regex ConcatenatedFrequencyPattern = new Regex(
            @"\b(\d{3,7})\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Set to true to send DebugLog messages to the Unity console.
        /// </summary>
        private const bool DEBUG_LOGGING = false;

        private void DebugLog(string message)
        {
            if (DEBUG_LOGGING)
            {
                Debug.Log($"[FrequencyNormalizer] {message}");
            }
        }

        public List<SemanticToken> ExtractFrequencies(string transcription)
        {
            if (string.IsNullOrEmpty(transcription))
                return new List<SemanticToken>();

            var frequencies = new List<SemanticToken>();

            var matches = FrequencyPattern.Matches(transcription);
            foreach (Match match in matches)
            {
                string whole = match.Groups[1].Value;
                string decimal_ = match.Groups[2].Value;

                // A match whose whole part is out of range is dropped, not kept with low
                // confidence.
                var normalized = ExpandFrequencyShorthand(whole, decimal_);
                if (normalized.HasValue)
                {
                    // A numeral scores 1.0, or 0.95 when a two-digit whole was expanded. The span
                    // is stored so the next pass can test for overlap.
                    frequencies.Add(new SemanticToken
                    {
                        Type = TokenType.Frequency,
                        RawText = match.Value,
                        NormalizedValue = FormatFrequency(normalized.Value.whole, normalized.Value.decimal_),
                        Confidence = normalized.Value.expanded ? 0.95f : 1.0f,
                        StartIndex = match.Index,
                        EndIndex = match.Index + match.Length
                    });
                }
            }

            var concatenatedMatches = ConcatenatedFrequencyPattern.Matches(transcription);
            DebugLog($"Concatenated matches in '{transcription}': {concatenatedMatches.Count}");
            foreach (Match match in concatenatedMatches)
            {
                string digits = match.Value;
                DebugLog($"Trying concatenated: '{digits}'");
                var parsed = TryParseConcatenatedFrequency(digits);
                if (parsed.HasValue)
                {
                    DebugLog($"Parsed '{digits}' -> '{parsed.Value.value}'");
                    // Skipped when the same value is already listed or the digits overlap an
                    // earlier token's span. For "121.5", the run "121" would parse as "121.0" but
                    // lies inside the first match.
                    bool alreadyMatched = frequencies.Any(t => t.NormalizedValue == parsed.Value.value
                        || (match.Index < t.EndIndex && match.Index + match.Length > t.StartIndex));
                    if (!alreadyMatched)
                    {
                        frequencies.Add(new SemanticToken
                        {
                            Type = TokenType.Frequency,
                            RawText = match.Value,
                            NormalizedValue = parsed.Value.value,
                            Confidence = parsed.Value.confidence,
                            StartIndex = match.Index,
                            EndIndex = match.Index + match.Length
                        });
                    }
                }
                else
                {
                    DebugLog($"Could not parse '{digits}' as frequency");
                }
            }

            var wordTokens = ExtractFrequenciesFromWords(transcription);
            foreach (var wordToken in wordTokens)
            {
                // Word tokens carry no span, so they are compared by value only.
                bool alreadyMatched = false;
                foreach (var existing in frequencies)
                {
                    if (existing.NormalizedValue == wordToken.NormalizedValue)
                    {
                        alreadyMatched = true;
                        break;
                    }
                }
                if (!alreadyMatched)
                {
                    frequencies.Add(wordToken);
                }
            }

            // The list is in pass order, which decides the token FrequencyMatcher names on a
            // mismatch.
            return frequencies;
        }

        /// <summary>
        /// Frequencies spoken as words: "one two one point five" or "one one eight decimal seven
        /// five" give 121.5 and 118.75. The last three (then two) digits before "point" or
        /// "decimal" are the whole part, so leading callsign digits are ignored. After a frequency
        /// word such as "contact", a run of four to six digits with no separator is split as in
        /// the concatenated pass.
        /// </summary>
        private List<SemanticToken> ExtractFrequenciesFromWords(string transcription)
        {
            var tokens = new List<SemanticToken>();
            if (string.IsNullOrEmpty(transcription))
                return tokens;

            string[] words = SplitIntoWords(transcription);

            bool indicatorSeen = false;
            int i = 0;
            while (i < words.Length)
            {
                string word = words[i].ToLower();
                // Reads numerals and digit words with no limit. Filter words are not stopped at
                // here, so "to" and "for" count as digits.
                var (wholeDigits, wholeCount) = AtcParsingConstants.ReadSpokenNumber(words, i, int.MaxValue, false);
                if (wholeCount == 0)
                {
                    // "point" and "decimal" are frequency indicators but may not set the flag.
                    // Once another indicator sets it, the flag stays on for the rest of the text.
                    if (word != "point" && word != "decimal" && AtcParsingConstants.FrequencyIndicators.Contains(word))
                        indicatorSeen = true;
                    i++;
                    continue;
                }

                int next = i + wholeCount;
                string separator = next < words.Length ? words[next].ToLower() : null;
                if ((separator == "point" || separator == "decimal") && next + 1 < words.Length)
                {
                    var (decimalDigits, decimalCount) = AtcParsingConstants.ReadSpokenNumber(words, next + 1, int.MaxValue, false);
                    if (decimalCount > 0)
                    {
                        // Keeps the first three decimal digits, so "one two one point five seven
                        // five zero" becomes "121.575".
                        if (decimalDigits.Length > 3)
                            decimalDigits = decimalDigits.Substring(0, 3);

                        (string whole, string decimal_, bool expanded)? normalized = null;
                        // Tries the last three whole digits, then the last two, so callsign digits
                        // read earlier are dropped: "one two three one one eight point seven"
                        // reads "123118" and uses "118".
                        foreach (int length in new[] { 3, 2 })
                        {
                            if (wholeDigits.Length < length)
                                continue;
                            normalized = ExpandFrequencyShorthand(wholeDigits.Substring(wholeDigits.Length - length), decimalDigits);
                            if (normalized.HasValue)
                                break;
                        }

                        if (normalized.HasValue)
                        {
                            int used = wholeCount + 1 + decimalCount;
                            tokens.Add(new SemanticToken
                            {
                                Type = TokenType.Frequency,
                                RawText = string.Join(" ", words, i, used),
                                NormalizedValue = FormatFrequency(normalized.Value.whole, normalized.Value.decimal_),
                                Confidence = normalized.Value.expanded ? 0.85f : 0.9f
                            });
                            // Skips the whole number, the separator and the decimal words
                            // together.
                            i += used;
                            continue;
                        }
                    }
                }

                // Without a separator, a run is read only after a frequency word and only at four
                // to six digits. "contact one two one five" gives "1215", which is read as "121.5"
                // with confidence 0.9 times 0.9.
                if (indicatorSeen && wholeDigits.Length >= 4 && wholeDigits.Length <= 6)
                {
                    var parsed = TryParseConcatenatedFrequency(wholeDigits);
                    if (parsed.HasValue)
                    {
                        tokens.Add(new SemanticToken
                        {
                            Type = TokenType.Frequency,
                            RawText = string.Join(" ", words, i, wholeCount),
                            NormalizedValue = parsed.Value.value,
                            Confidence = parsed.Value.confidence * 0.9f
                        });
                    }
                }

                // Also reached when a separator was found but no whole-part suffix was valid; the
                // separator word is then read next as a non-number.
                i += wholeCount;
            }

            return tokens;
        }

        /// <summary>
        /// Splits digits into whole and decimal parts, trying the longest whole first and accepting
        /// only two- or three-digit wholes. "11875" gives "118.75", and "2175" gives "121.75"
        /// through shorthand. A three-digit run that no split accepts becomes that whole plus ".0"
        /// when it lies from 118 to 137.
        /// </summary>
        private (string value, float confidence)? TryParseConcatenatedFrequency(string digits)
        {
            if (string.IsNullOrEmpty(digits) || digits.Length < 3 || digits.Length > 7)
            {
                DebugLog($"TryParseConcatenated rejected '{digits}' - length {digits?.Length}");
                return null;
            }

            for (int i = 1; i < digits.Length; i++)
            {
                string whole = digits.Substring(0, digits.Length - i);
                string decimal_ = digits.Substring(digits.Length - i);
                
                DebugLog($"Trying split: whole='{whole}', dec='{decimal_}'");

                if (whole.Length < 2 || whole.Length > 3)
                {
                    DebugLog($"Skipped - whole.Length={whole.Length}");
                    continue;
                }

                var normalized = ExpandFrequencyShorthand(whole, decimal_);
                if (normalized.HasValue)
                {
                    float confidence = normalized.Value.expanded ? 0.85f : 0.9f;
                    DebugLog($"Expanded to: {normalized.Value.whole}.{normalized.Value.decimal_}");
                    return (FormatFrequency(normalized.Value.whole, normalized.Value.decimal_), confidence);
                }
                else
                {
                    DebugLog($"ExpandFrequencyShorthand failed for '{whole}.{decimal_}'");
                }
            }

            // Reached for "125", because the split "12"/"5" fails, so it becomes "125.0". By
            // contrast, "255" already splits as shorthand into "125.5".
            if (digits.Length == 3 && int.TryParse(digits, out int freq))
            {
                if (freq >= 118 && freq <= 137)
                {
                    DebugLog($"Interpreted '{digits}' as '{digits}.0' (implied decimal)");
                    return (FormatFrequency(digits, "0"), 0.9f);
                }
            }

            return null;
        }

        /// <summary>
        /// A two-digit whole from 18 to 36 gains a leading 1 and is marked expanded; other
        /// two-digit wholes fail. Any other whole must itself lie from 118 to 137, and a
        /// non-numeric whole fails. The decimal part is returned unchecked.
        /// </summary>
        private (string whole, string decimal_, bool expanded)? ExpandFrequencyShorthand(string whole, string decimal_)
        {
            if (!int.TryParse(whole, out int wholeNum))
                return null;

            bool expanded = false;

            if (whole.Length == 2)
            {
                int expandedNum = 100 + wholeNum;
                if (expandedNum >= 118 && expandedNum <= 136)
                {
                    whole = expandedNum.ToString();
                    expanded = true;
                    wholeNum = expandedNum;
                }
                else if (wholeNum < 18 || wholeNum > 36)
                {
                    return null;
                }
            }

            if (wholeNum < 118 || wholeNum > 137)
            {
                return null;
            }

            return (whole, decimal_, expanded);
        }

        /// <summary>
        /// Tries ExtractFrequencies first and takes its first token. Failing that, it splits at a
        /// single dot, with commas read as dots, and otherwise returns the input trimmed. Null or
        /// empty input comes back unchanged.
        /// </summary>
        public string NormalizeSingle(string frequency)
        {
            if (string.IsNullOrEmpty(frequency))
                return frequency;

            var tokens = ExtractFrequencies(frequency);
            if (tokens.Count > 0)
            {
                return tokens[0].NormalizedValue;
            }

            var parts = frequency.Replace(",", ".").Split('.');
            if (parts.Length == 2)
            {
                var normalized = ExpandFrequencyShorthand(parts[0].Trim(), parts[1].Trim());
                if (normalized.HasValue)
                {
                    return FormatFrequency(normalized.Value.whole, normalized.Value.decimal_);
                }
            }

            return frequency.Trim();
        }

        /// <summary>
        /// Strips trailing zeros but keeps at least one digit: "500" gives "5", while "000" and
        /// empty give "0". So "121.500" formats as "121.5" and "121.000" as "121.0".
        /// </summary>
        private string FormatFrequency(string whole, string decimal_)
        {
            if (string.IsNullOrEmpty(decimal_))
                decimal_ = "0";

            decimal_ = decimal_.TrimEnd('0');
            if (string.IsNullOrEmpty(decimal_))
                decimal_ = "0";

            return $"{whole}.{decimal_}";
        }

        /// <summary>
        /// Commas, hyphens and slashes become spaces, so "one-two-one" reads as three number words;
        /// dots are left in place.
        /// </summary>
        private string[] SplitIntoWords(string transcription)
        {
            return transcription
                .Replace(",", " ")
                .Replace("-", " ")
                .Replace("/", " ")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

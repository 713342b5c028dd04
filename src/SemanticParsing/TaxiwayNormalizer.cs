/*
 * Turns spoken or written taxi instructions into taxiway names, each a letter with an optional
 * number. ExtractTaxiways walks the words from left to right. It skips filler words, maps special
 * names, parses a phonetic or written letter together with the number after it, and splits longer
 * glued words apart; any other word is dropped. NormalizeSingle, NormalizeList and NormalizeRoute
 * build on it; NormalizeRoute first cuts a route at commas so each segment is read alone. Tokens
 * from glued words carry a lower confidence than tokens read from separate words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AICommunicationSystem;

namespace SemanticParsing
{
    /// <summary>
    /// Extracts and normalizes taxiway/taxilane designations from speech recognition output.
    /// 
    /// Handles phonetic forms and glued words like "hotelyankee" → "H", "Y".
    /// </summary>
    public partial class TaxiwayNormalizer
    {
        /// <summary>
        /// Returns tokens in spoken order. Each branch advances i by at least one word, and a
        /// parsed taxiway advances it past every word it consumed, so its number words are not read
        /// again as separate taxiways. Special names are checked before letter parsing, so they
        /// take precedence over a phonetic reading of the same word.
        /// </summary>
        public List<SemanticToken> ExtractTaxiways(string transcription)
        {
            if (string.IsNullOrEmpty(transcription))
                return new List<SemanticToken>();

            var tokens = new List<SemanticToken>();
            string[] words = SplitIntoWords(transcription);
            int i = 0;

            while (i < words.Length)
            {
                // Lookups use the lowercase form, but the original word is kept for the capital
                // "A" test and for RawText.
                string word = words[i].ToLower();

                // A written capital "A" is taxiway Alfa, not the article.
                if (AtcParsingConstants.FilterWords.Contains(word) && words[i] != "A")
                {
                    i++;
                    continue;
                }
                if (AtcParsingConstants.SpecialTaxiwayNames.TryGetValue(word, out string specialName))
                {
                    tokens.Add(new SemanticToken
                    {
                        Type = TokenType.Taxiway,
                        RawText = words[i],
                        NormalizedValue = specialName,
                        Confidence = 1.0f
                    });
                    i++;
                    continue;
                }

                var (name, wordsConsumed) = TryParseTaxiway(words, i);
                if (name != null)
                {
                    tokens.Add(name);
                    i += wordsConsumed;
                    continue;
                }
                // Only words longer than three characters are tried as glued words; shorter words
                // that did not parse are dropped.
                if (words[i].Length > 3)
                {
                    var decomposed = TryDecomposeCompoundWord(words[i]);
                    if (decomposed.Count > 0)
                    {
                        tokens.AddRange(decomposed);
                        i++;
                        continue;
                    }
                }
                i++;
            }

            return tokens;
        }

        /// <summary>
        /// Checks the special names on the trimmed text as given, not lowercased as ExtractTaxiways
        /// does. Failing that it takes the first extracted taxiway, and otherwise returns the input
        /// trimmed and upper-cased. Null or empty input comes back unchanged, and any taxiways
        /// after the first are ignored.
        /// </summary>
        public string NormalizeSingle(string taxiway)
        {
            if (string.IsNullOrEmpty(taxiway))
                return taxiway;
            if (AtcParsingConstants.SpecialTaxiwayNames.TryGetValue(taxiway.Trim(), out string specialName))
                return specialName;
            var tokens = ExtractTaxiways(taxiway);
            if (tokens.Count > 0)
                return tokens[0].NormalizedValue;
            return taxiway.ToUpper().Trim();
        }

        /// <summary>
        /// Produces one output per input, in the same order.
        /// </summary>
        public List<string> NormalizeList(IEnumerable<string> taxiways)
        {
            var result = new List<string>();
            foreach (var tw in taxiways)
            {
                result.Add(NormalizeSingle(tw));
            }
            return result;
        }

        /// <summary>
        /// Parses a taxi route keyword (single item, comma-separated, or mixed)
        /// into normalized taxiway names, extracting each comma segment on its own.
        /// </summary>
        public List<string> NormalizeRoute(string route)
        {
            if (string.IsNullOrEmpty(route))
                return new List<string>();

            var result = new List<string>();
            // Splitting first matters because ExtractTaxiways turns commas into spaces. Without
            // it, a number after a comma could be read as the number of the letter before it.
            string[] segments = route.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string segment in segments)
            {
                string cleaned = segment.Trim();
                if (string.IsNullOrEmpty(cleaned))
                    continue;
                var extracted = ExtractTaxiways(cleaned);
                foreach (var token in extracted)
                {
                    result.Add(token.NormalizedValue);
                }
            }

            return result;
        }

        /// <summary>
        /// A taxiway is a letter, spoken phonetically ("bravo") or written ("B"), with an optional
        /// number of up to three digits after it: "alpha one two" and "A12" both give "A12".
        /// Filler words end the number, so "alpha to" stays "A".
        /// </summary>
        private (SemanticToken token, int consumed) TryParseTaxiway(string[] words, int startIndex)
        {
            if (startIndex >= words.Length)
                return (null, 0);

            string first = words[startIndex];
            string letter;

            if (!AtcParsingConstants.TryGetLetter(first, out letter))
            {
                // Written form: one letter and one or two digits, e.g. "B12"
                if (first.Length >= 2 && first.Length <= 3 && char.IsLetter(first[0]) &&
                    first.Skip(1).All(char.IsDigit))
                {
                    // Any leading letter is accepted and upper-cased, so "b12" gives "B12", while
                    // a second letter, as in "bb1", fails the test.
                    return (new SemanticToken
                    {
                        Type = TokenType.Taxiway,
                        RawText = first,
                        NormalizedValue = first.ToUpper(),
                        Confidence = 1.0f
                    }, 1);
                }

                return (null, 0);
            }

            var (number, numberWords) = AtcParsingConstants.ReadSpokenNumber(words, startIndex + 1, 3, true);
            // consumed counts the letter plus its number words, which lets ExtractTaxiways skip
            // past them. With no number the value is the letter alone, since appending an empty or
            // null string changes nothing.
            int consumed = 1 + numberWords;

            var token = new SemanticToken
            {
                Type = TokenType.Taxiway,
                RawText = string.Join(" ", words, startIndex, consumed),
                NormalizedValue = letter + number,
                Confidence = 1.0f
            };

            return (token, consumed);
        }

        /// <summary>
        /// Reads a glued word in two ways. First it splits at letter/digit boundaries and parses
        /// the pieces as separate words, with confidence 0.85. If that yields nothing, it peels a
        /// phonetic word off the front with confidence 0.8 and recurses on the rest. Returns an
        /// empty list when neither works.
        /// </summary>
        private List<SemanticToken> TryDecomposeCompoundWord(string word)
        {
            // Example: "alpha12" splits into "alpha" and "12", which are then read like two spoken
            // words.
            string[] segments = SplitOnLetterDigitBoundaries(word);

            if (segments.Length > 1)
            {
                var tokens = new List<SemanticToken>();
                int si = 0;
                while (si < segments.Length)
                {
                    string seg = segments[si].ToLower();

                    if (AtcParsingConstants.FilterWords.Contains(seg))
                    {
                        si++;
                        continue;
                    }

                    var (parsed, consumed) = TryParseTaxiway(segments, si);
                    if (parsed != null)
                    {
                        parsed.Confidence = 0.85f;
                        tokens.Add(parsed);
                        si += consumed;
                    }
                    else
                    {
                        si++;
                    }
                }

                if (tokens.Count > 0)
                {
                    return tokens;
                }
            }

            // The first phonetic word in dictionary order that prefixes the word wins, so
            // overlapping keys depend on that order. An exact phonetic word is taken too, as the
            // last part of a glued word ("yankee" in "hotelyankee").
            foreach (var pair in AtcParsingConstants.PhoneticToLetter)
            {
                if (word.Length >= pair.Key.Length &&
                    word.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
                {
                    string rest = word.Substring(pair.Key.Length);
                    // A digit run right after the prefix joins this token's value, and only the
                    // text after those digits is decomposed further.
                    int digitLen = 0;
                    while (digitLen < rest.Length && char.IsDigit(rest[digitLen]))
                        digitLen++;

                    string digitSuffix = digitLen > 0 ? rest.Substring(0, digitLen) : null;
                    string normalized = digitSuffix != null ? pair.Value + digitSuffix : pair.Value;

                    var result = new List<SemanticToken>
                    {
                        new SemanticToken
                        {
                            Type = TokenType.Taxiway,
                            RawText = word.Substring(0, pair.Key.Length + digitLen),
                            NormalizedValue = normalized,
                            Confidence = 0.8f
                        }
                    };

                    // Recurse into remainder — "hotelyankee" → ["Hotel", "Yankee"]
                    if (digitLen < rest.Length)
                    {
                        // An unreadable remainder returns an empty list, so the tokens found so
                        // far are kept rather than the whole word being rejected.
                        var remainder = TryDecomposeCompoundWord(rest.Substring(digitLen));
                        result.AddRange(remainder);
                    }

                    return result;
                }
            }

            return new List<SemanticToken>();
        }

        /// <summary>
        /// Groups consecutive characters by whether they are digits; anything that is not a digit,
        /// punctuation included, stays with the letters. Example: "ab12c" gives "ab", "12" and "c".
        /// Words under two characters come back as a single segment.
        /// </summary>
        private string[] SplitOnLetterDigitBoundaries(string word)
        {
            if (string.IsNullOrEmpty(word) || word.Length < 2)
                return new[] { word };

            var segments = new List<string>();
            var current = new System.Text.StringBuilder();
            current.Append(word[0]);
            bool isCurrentDigit = char.IsDigit(word[0]);

            for (int i = 1; i < word.Length; i++)
            {
                bool isDigit = char.IsDigit(word[i]);
                if (isDigit != isCurrentDigit)
                {
                    segments.Add(current.ToString());
                    current.Clear();
                    isCurrentDigit = isDigit;
                }
                current.Append(word[i]);
            }

            if (current.Length > 0)
                segments.Add(current.ToString());

            return segments.ToArray();
        }

        /// <summary>
        /// Uses the same punctuation-to-space rule as the evaluator's CleanForComparison but keeps
        /// quotes and the original case, which the capital "A" check in ExtractTaxiways relies on.
        /// </summary>
        private string[] SplitIntoWords(string transcription)
        {
            return transcription.Replace(",", " ")
                               .Replace(".", " ")
                               .Replace("-", " ")
                               .Replace("/", " ")
                               .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

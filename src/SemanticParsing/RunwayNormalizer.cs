using System;
using System.Collections.Generic;
using System.Linq;

namespace SemanticParsing
{
    /// <summary>
    /// Normalizes runway identifiers in aviation radio calls.
    /// Handles spoken numbers, direction words, and formats.
    /// </summary>
    public partial class RunwayNormalizer
    {
        /// <summary>
        /// Extracts and normalizes all runways from text
        /// </summary>
        public List<SemanticToken> ExtractRunways(string transcription)
        {
            if (string.IsNullOrEmpty(transcription))
                return new List<SemanticToken>();

            var tokens = new List<SemanticToken>();
            var words = SplitIntoWords(transcription);

            for (int i = 0; i < words.Length; i++)
            {
                var word = words[i].ToLower();

                // Skip filter words unless explicitly preceded by "runway"
                if (AtcParsingConstants.FilterWords.Contains(word) && 
                    word != "runway" && word != "rwy" && word != "rw")
                    continue;

                // Try to parse a runway identifier
                var result = TryParseRunway(words, i);
                if (result.token != null)
                {
                    tokens.Add(result.token);
                    // Skip the words this runway used; the loop's i++ covers the first.
                    i += result.consumed - 1;
                }
            }

            return tokens;
        }

        /// <summary>
        /// Normalizes a single runway string (for display purposes)
        /// </summary>
        public string NormalizeSingle(string runway)
        {
            if (string.IsNullOrEmpty(runway))
                return runway;

            var tokens = ExtractRunways(runway);
            if (tokens.Count > 0)
                return tokens[0].NormalizedValue;

            // Fallback: basic normalization
            return runway.ToUpper().Trim();
        }

        /// <summary>
        /// Tries to parse a runway identifier from words
        /// </summary>
        private (SemanticToken token, int consumed) TryParseRunway(string[] words, int startIndex)
        {
            if (startIndex >= words.Length) return (null, 0);

            string currentWord = words[startIndex];
            string lower = currentWord.ToLower();
            
            // Handle "runway X" format - skip the word and parse the runway number  
            var rawText = new List<string>();
            int consumed = 0;
            
            if (lower == "runway" || lower == "rwy" || lower == "rw")
            {
                // A trailing "runway" with nothing after it yields no token.
                if (startIndex + 1 >= words.Length) return (null, 0);
                
                // Add "runway" to raw text
                rawText.Add(currentWord);
                
                // Move to next word
                startIndex++;
                consumed++;
                currentWord = words[startIndex];
                lower = currentWord.ToLower();
            }

            // Try multiple parsing patterns for the runway number and suffix
            string runwayNumber = null;
            string suffix = null;
            
            // Pattern 1: Check for combined format like "28l", "27r", "06c", "28", etc
            var combinedResult = TryParseCombinedRunway(currentWord);
            // Combined form wins first: "28l" or "28" as one word; a following "left" is then
            // taken as the suffix only if the word carried none.
            if (combinedResult.number != null)
            {
                runwayNumber = combinedResult.number;
                suffix = combinedResult.suffix;
                rawText.Add(currentWord);
                consumed++;
                startIndex++;
                
                // Check if there's a separate suffix word after the runway number
                if (suffix == null && startIndex < words.Length)
                {
                    string nextWord = words[startIndex].ToLower();
                    if (AtcParsingConstants.RunwaySuffixes.TryGetValue(nextWord, out var suffixVal))
                    {
                        suffix = suffixVal;
                        rawText.Add(words[startIndex]);
                        consumed++;
                    }
                }
            }
            else
            {
                // Pattern 2: Traditional separate number words
                var numberResult = TryParseRunwayNumber(words, startIndex);
                // Spoken digit words are parsed when the word is not numeric; no number means no
                // token.
                if (numberResult.value == null) return (null, 0);

                runwayNumber = numberResult.value;
                for (int i = 0; i < numberResult.consumed; i++)
                {
                    rawText.Add(words[startIndex + i]);
                }
                consumed += numberResult.consumed;
                startIndex += numberResult.consumed;

                // Check for suffix (left/right/center or l/r/c)
                if (startIndex < words.Length)
                {
                    string nextWord = words[startIndex].ToLower();
                    if (AtcParsingConstants.RunwaySuffixes.TryGetValue(nextWord, out var suffixVal))
                    {
                        suffix = suffixVal;
                        rawText.Add(words[startIndex]);
                        consumed++;
                    }
                }
            }

            if (runwayNumber == null)
                return (null, 0);

            // Validate runway number (01-36)
            if (!IsValidRunwayNumber(runwayNumber))
                return (null, 0);

            // Format as standard runway designator
            string formatted = FormatRunwayNumber(runwayNumber) + suffix;

            var token = new SemanticToken
            {
                Type = TokenType.Runway,
                RawText = string.Join(" ", rawText),
                NormalizedValue = formatted,
                Confidence = 1.0f
            };

            return (token, consumed);
        }

        /// <summary>
        /// Tries to parse combined runway formats like "28l", "27", "06c"
        /// </summary>
        private (string number, string suffix) TryParseCombinedRunway(string word)
        {
            if (string.IsNullOrEmpty(word) || word.Length < 2)
                return (null, null);

            // Find where digits end and suffix begins
            int digitEnd = 0;
            while (digitEnd < word.Length && char.IsDigit(word[digitEnd]))
                digitEnd++;

            // The word must start with a digit; "l28" is not a runway.
            if (digitEnd == 0)
                return (null, null); // No digits found at start

            string numberPart = word.Substring(0, digitEnd);
            string suffixPart = digitEnd < word.Length ? word.Substring(digitEnd) : null;

            // Try to match suffix
            string normalizedSuffix = null;
            if (!string.IsNullOrEmpty(suffixPart))
            {
                if (AtcParsingConstants.RunwaySuffixes.TryGetValue(suffixPart, out var suffixVal))
                {
                    normalizedSuffix = suffixVal;
                }
                else
                {
                    // Suffix part exists but isn't a valid runway suffix
                    return (null, null);
                }
            }

            return (numberPart, normalizedSuffix);
        }

        /// <summary>
        /// Reads a runway number spoken as words or digits: "two seven" gives "27", "twenty
        /// seven" gives "27", "zero six" gives "06", "niner" gives "9". At most two digits are
        /// read; no number gives a null value.
        /// </summary>
        private (string value, int consumed) TryParseRunwayNumber(string[] words, int startIndex)
        {
            var (number, consumed) = AtcParsingConstants.ReadSpokenNumber(words, startIndex, 2, false);
            return consumed == 0 ? (null, 0) : (number, consumed);
        }

        /// <summary>
        /// Checks if the number is a valid runway number
        /// </summary>
        private bool IsValidRunwayNumber(string number)
        {
            if (string.IsNullOrEmpty(number)) return false;
            if (!int.TryParse(number, out int value)) return false;
            return value >= 1 && value <= 36;
        }

        /// <summary>
        /// Formats runway number to at least 2 digits
        /// </summary>
        private string FormatRunwayNumber(string number)
        {
            if (!int.TryParse(number, out int value)) return number;
            
            return value.ToString("D2");
        }

        private string[] SplitIntoWords(string transcription)
        {
            return transcription
                .Replace(",", " ")
                .Replace(".", " ")
                .Replace("-", " ")
                .Replace("/", " ")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

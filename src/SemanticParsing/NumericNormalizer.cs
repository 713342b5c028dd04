using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SemanticParsing
{
    /// <summary>
    /// Normalizes numeric values in aviation radio calls.
    /// Converts spoken numbers into standardized format.
    /// </summary>
    public partial class NumericNormalizer
    {
        /// <summary>
        /// Extracts and normalizes all altitudes from text
        /// </summary>
        public List<SemanticToken> ExtractAltitudes(string transcription)
        {
            if (string.IsNullOrEmpty(transcription))
                return new List<SemanticToken>();

            var tokens = new List<SemanticToken>();
            var words = SplitIntoWords(transcription);

            for (int i = 0; i < words.Length; i++)
            {
                var word = words[i].ToLower();

                // "to" and "for" are also digit homophones; as filler words they never start an
                // altitude, so "descend to four thousand" gives 4000 and not 24000.
                if (AtcParsingConstants.FilterWords.Contains(word))
                    continue;

                // Flight levels: "flight level three five zero", "FL 350" or "FL350" give "FL350".
                int levelStart = -1;
                if (word == "flight" && i + 1 < words.Length && words[i + 1].ToLower() == "level")
                    levelStart = i + 2;
                else if (word == "fl" || word == "level")
                    levelStart = i + 1;

                string levelDigits = null;
                int levelConsumed = 0;
                if (levelStart >= 0)
                {
                    // Flight levels are read digit by digit ("three five zero"); "hundred"
                    // appends two zeros ("one hundred" gives 100).
                    var levelBuilder = new StringBuilder();
                    int k = levelStart;
                    for (; k < words.Length && levelBuilder.Length < 3; k++)
                    {
                        var part = words[k].ToLower();
                        if (part.All(char.IsDigit))
                            levelBuilder.Append(part);
                        else if (part == "hundred" && levelBuilder.Length > 0)
                            levelBuilder.Append("00");
                        else if (AtcParsingConstants.TryGetDigit(part, out var levelDigit) && levelDigit.Length == 1)
                            levelBuilder.Append(levelDigit);
                        else
                            break;
                    }

                    if (levelBuilder.Length > 0)
                    {
                        levelDigits = levelBuilder.ToString();
                        levelConsumed = k - i;
                    }
                }
                else if (word.Length > 2 && word.StartsWith("fl") && word.Substring(2).All(char.IsDigit))
                {
                    levelDigits = word.Substring(2);
                    levelConsumed = 1;
                }

                if (levelDigits != null)
                {
                    if (int.TryParse(levelDigits, out int level) && level >= 1 && level <= 999)
                    {
                        tokens.Add(new SemanticToken
                        {
                            Type = TokenType.Altitude,
                            RawText = string.Join(" ", words, i, levelConsumed),
                            NormalizedValue = "FL" + level.ToString("D3"),
                            Confidence = 1.0f
                        });
                        i += levelConsumed - 1;
                    }
                    continue;
                }

                // "altitude" announces the number that follows it.
                if (word == "altitude")
                {
                    var indicated = TryParseAltitude(words, i);
                    if (indicated.token != null)
                    {
                        tokens.Add(indicated.token);
                        i += indicated.consumed - 1;
                    }
                    continue;
                }

                // Other indicator words ("feet", "thousand"...) only ever follow a number.
                if (AtcParsingConstants.AltitudeIndicators.Contains(word))
                    continue;

                var direct = TryParseAltitudeFromNumber(words, i);
                if (direct.token != null)
                {
                    tokens.Add(direct.token);
                    i += direct.consumed - 1;
                    continue;
                }

                // The number parser takes "thousand" and "hundred" in itself, so "climb five
                // thousand" ends with no unit word left over; the scale word still marks it as an
                // altitude.
                var spoken = ParseNumericValue(words, i);
                if (spoken.value != null && spoken.consumed > 1)
                {
                    bool scaled = false;
                    for (int k = i; k < i + spoken.consumed; k++)
                    {
                        var part = words[k].ToLower();
                        if (part == "thousand" || part == "hundred")
                            scaled = true;
                    }

                    if (scaled)
                    {
                        tokens.Add(new SemanticToken
                        {
                            Type = TokenType.Altitude,
                            RawText = string.Join(" ", words, i, spoken.consumed),
                            NormalizedValue = spoken.value,
                            Confidence = 0.9f
                        });
                        i += spoken.consumed - 1;
                    }
                }
            }

            return tokens;
        }

        /// <summary>
        /// Extracts and normalizes all headings from text
        /// </summary>
        public List<SemanticToken> ExtractHeadings(string transcription)
        {
            if (string.IsNullOrEmpty(transcription))
                return new List<SemanticToken>();

            var tokens = new List<SemanticToken>();
            // Commas, periods, hyphens and slashes become spaces before splitting, so
            // "two-five-zero" yields three words.
            var words = SplitIntoWords(transcription);

            for (int i = 0; i < words.Length; i++)
            {
                var word = words[i].ToLower();

                // Check for heading indicator
                if (AtcParsingConstants.HeadingIndicators.Contains(word))
                {
                    var result = TryParseHeading(words, i);
                    if (result.token != null)
                    {
                        tokens.Add(result.token);
                        // Skip the words the heading used so they are not scanned again; the
                        // indicator itself is undone by the loop's own i++, hence the minus one.
                        i += result.consumed - 1;
                    }
                }
            }

            return tokens;
        }

        /// <summary>
        /// Extracts and normalizes all squawk codes from text
        /// </summary>
        public List<SemanticToken> ExtractSquawks(string transcription)
        {
            if (string.IsNullOrEmpty(transcription))
                return new List<SemanticToken>();

            var tokens = new List<SemanticToken>();
            var words = SplitIntoWords(transcription);

            for (int i = 0; i < words.Length; i++)
            {
                var word = words[i].ToLower();

                // Check for squawk indicator
                if (word == "squawk" || word == "sqwk" || word == "transponder")
                {
                    var result = TryParseSquawk(words, i);
                    if (result.token != null)
                    {
                        tokens.Add(result.token);
                        // Advance past the whole squawk so its digits are not read again by a
                        // later indicator.
                        i += result.consumed - 1;
                    }
                }
            }

            return tokens;
        }

        /// <summary>
        /// Tries to parse altitude with explicit indicator (e.g., "altitude one four thousand")
        /// </summary>
        private (SemanticToken token, int consumed) TryParseAltitude(string[] words, int startIndex)
        {
            if (startIndex >= words.Length) return (null, 0);

            var indicator = words[startIndex].ToLower();
            var rawText = new List<string> { words[startIndex] };
            int consumed = 1;

            // Check for indicator words or direct altitude
            if (AtcParsingConstants.AltitudeIndicators.Contains(indicator))
            {
                // Need at least one more word after indicator
                if (startIndex + 1 >= words.Length) return (null, 0);
            }
            else
            {
                // This might be a direct numeric altitude without indicator
                consumed = 0;
                // With no indicator nothing is consumed yet, so the numeric parse starts at
                // startIndex itself and raw text holds only the number words.
                rawText.Clear();
            }

            // The value here is the digit or word form as parsed; a following "feet" is optional
            // and does not change it.
            var result = ParseNumericValue(words, startIndex + consumed);
            if (result.value == null) return (null, 0);

            // Add numeric parts to raw text
            for (int i = 0; i < result.consumed; i++)
            {
                rawText.Add(words[startIndex + consumed + i]);
            }
            consumed += result.consumed;

            // Check for optional "feet" or "foot"
            if (startIndex + consumed < words.Length)
            {
                var possibleFeet = words[startIndex + consumed].ToLower();
                if (possibleFeet == "feet" || possibleFeet == "foot")
                {
                    rawText.Add(words[startIndex + consumed]);
                    consumed++;
                }
            }

            var token = new SemanticToken
            {
                Type = TokenType.Altitude,
                RawText = string.Join(" ", rawText),
                NormalizedValue = result.value,
                Confidence = 1.0f
            };

            return (token, consumed);
        }

        /// <summary>
        /// Tries to parse a direct altitude value (e.g., "three thousand feet") without explicit indicator
        /// </summary>
        private (SemanticToken token, int consumed) TryParseAltitudeFromNumber(string[] words, int startIndex)
        {
            // Parse the numeric value first
            var result = ParseNumericValue(words, startIndex);
            if (result.value == null) return (null, 0);

            // Must be followed by a unit word
            if (startIndex + result.consumed >= words.Length) return (null, 0);

            // Check if followed by "feet" or "thousand" - keep this for altitude context
            string nextWord = words[startIndex + result.consumed].ToLower();
            // A bare number counts as an altitude only when a unit word follows, so a lone "five"
            // in other speech is not taken as one.
            if (nextWord != "feet" && nextWord != "foot" && nextWord != "thousand" && nextWord != "hundred")
                return (null, 0);

            var rawText = new List<string>();
            for (int i = 0; i < result.consumed; i++)
            {
                rawText.Add(words[startIndex + i]);
            }
            int consumed = result.consumed;

            // Handle "thousand" case
            if (nextWord == "thousand")
            {
                // The multiplier is applied only when the parsed value is an integer; "three
                // thousand" gives 3 * 1000 = 3000.
                if (int.TryParse(result.value, out int val))
                    result.value = (val * 1000).ToString();

                rawText.Add(words[startIndex + consumed]);
                consumed++;

                // Optional "feet"
                if (startIndex + consumed < words.Length)
                {
                    string possibleFeet = words[startIndex + consumed].ToLower();
                    if (possibleFeet == "feet" || possibleFeet == "foot")
                    {
                        rawText.Add(words[startIndex + consumed]);
                        consumed++;
                    }
                }
            }
            else if (nextWord == "hundred")
            {
                // "five hundred" gives 5 * 100 = 500.
                if (int.TryParse(result.value, out int val))
                    result.value = (val * 100).ToString();

                rawText.Add(words[startIndex + consumed]);
                consumed++;
                
                // Optional "feet"
                if (startIndex + consumed < words.Length)
                {
                    string possibleFeet = words[startIndex + consumed].ToLower();
                    if (possibleFeet == "feet" || possibleFeet == "foot")
                    {
                        rawText.Add(words[startIndex + consumed]);
                        consumed++;
                    }
                }
            }
            else // "feet" or "foot"
            {
                rawText.Add(words[startIndex + consumed]);
                consumed++;
            }

            var token = new SemanticToken
            {
                Type = TokenType.Altitude,
                RawText = string.Join(" ", rawText),
                NormalizedValue = result.value,
                Confidence = 0.9f // Slightly lower for direct match
            };

            return (token, consumed);
        }

        /// <summary>
        /// Tries to parse heading with explicit indicator (e.g., "heading two five zero")
        /// </summary>
        private (SemanticToken token, int consumed) TryParseHeading(string[] words, int startIndex)
        {
            if (startIndex >= words.Length) return (null, 0);

            var indicator = words[startIndex].ToLower();
            var rawText = new List<string> { words[startIndex] };
            int consumed = 1;

            // Expect a numeric value after heading indicator
            if (startIndex + consumed >= words.Length) return (null, 0);

            // ParseNumericValue tries the altitude-style word grammar first, so "two five zero"
            // comes back as 250 and "three six zero" as 360.
            var result = ParseNumericValue(words, startIndex + consumed);
            if (result.value == null) return (null, 0);

            // Add numeric parts to raw text
            for (int i = 0; i < result.consumed; i++)
            {
                rawText.Add(words[startIndex + consumed + i]);
            }
            consumed += result.consumed;

            // Validate and format as 3-digit
            if (int.TryParse(result.value, out int heading))
            {
                // Headings outside 1..360 reject the whole match, so "heading zero zero zero"
                // yields no token.
                if (heading < 1 || heading > 360)
                    return (null, 0); // Invalid heading

                // D3 pads to three digits: 90 becomes "090", matching the expected form after
                // NormalizeHeading.
                result.value = heading.ToString("D3");
            }

            // Check for optional "degrees"
            if (startIndex + consumed < words.Length)
            {
                var possibleDegrees = words[startIndex + consumed].ToLower();
                if (possibleDegrees == "degrees" || possibleDegrees == "degree")
                {
                    rawText.Add(words[startIndex + consumed]);
                    consumed++;
                }
            }

            var token = new SemanticToken
            {
                Type = TokenType.Heading,
                RawText = string.Join(" ", rawText),
                NormalizedValue = result.value,
                Confidence = 1.0f
            };

            return (token, consumed);
        }

        /// <summary>
        /// Tries to parse squawk code after its indicator (e.g., "squawk one two zero zero")
        /// </summary>
        private (SemanticToken token, int consumed) TryParseSquawk(string[] words, int startIndex)
        {
            if (startIndex >= words.Length) return (null, 0);

            var rawText = new List<string> { words[startIndex] };
            int consumed = 1;

            // Optional "code" after the indicator
            if (startIndex + consumed < words.Length && words[startIndex + consumed].ToLower() == "code")
            {
                rawText.Add(words[startIndex + consumed]);
                consumed++;
            }

            // Four digits; "seven seven hundred" gives 7700, "seven thousand" gives 7000.
            var (code, read) = AtcParsingConstants.ReadSpokenNumber(words, startIndex + consumed, 4, false, true);
            rawText.AddRange(words.Skip(startIndex + consumed).Take(read));
            consumed += read;

            // A transponder code has exactly four digits.
            if (code.Length != 4)
                return (null, 0);

            var token = new SemanticToken
            {
                Type = TokenType.Squawk,
                RawText = string.Join(" ", rawText),
                NormalizedValue = code,
                Confidence = 1.0f
            };

            return (token, consumed);
        }

        /// <summary>
        /// Parses a sequence of words into a numeric value
        /// </summary>
        private (string value, int consumed) ParseNumericValue(string[] words, int startIndex)
        {
            if (startIndex >= words.Length)
                return (null, 0);

            // creates something called a tuple containing two values.
            (int value, int consumed) altitudeResult = ParseAltitudeValue(words, startIndex);

            // Only a positive result is used; a parse that sums to zero, such as "zero zero",
            // falls through to the digit-by-digit path below, which keeps leading zeros.
            if (altitudeResult.value > 0)
            {
                return (altitudeResult.value.ToString(), altitudeResult.consumed);
            }

            // Fall back to simple digit-by-digit parsing
            var builder = new StringBuilder();
            int consumed = 0;

            // Digit-by-digit path: each numeral or spoken digit is appended as text, so "zero
            // three five" becomes "035".
            for (int i = startIndex; i < words.Length; i++)
            {
                var word = words[i].ToLower();

                // Handle standalone digits
                if (word.All(char.IsDigit))
                {
                    builder.Append(word);
                    consumed++;
                    continue;
                }

                // Handle spoken digits (zero through nine only)
                if (AtcParsingConstants.TryGetDigit(word, out var digit))
                {
                    builder.Append(digit);
                    consumed++;
                    continue;
                }

                break;
            }

            // Return null if no digits were parsed (rather than empty string)
            if (builder.Length == 0)
            {
                return (null, 0);
            }

            return (builder.ToString(), consumed);
        }
        
        /// <summary>
        /// Parses spoken altitude values like "one four thousand", "three thousand five hundred", etc.
        /// Returns (value, consumed) where value is in feet
        /// </summary>
        private (int value, int consumed) ParseAltitudeValue(string[] words, int startIndex)
        {
            if (startIndex >= words.Length)
                return (0, 0);

            int total = 0;
            int current = 0;
            int consumed = 0;
            bool foundAnything = false;
            bool spelled = false;

            for (int i = startIndex; i < words.Length; i++)
            {
                string w = words[i].ToLower();

                // Numeric digit (standalone or concatenated like "14", "035")
                if (w.All(char.IsDigit))
                {
                    int val = int.Parse(w);
                    // Any numeral of 100 or more is taken as the complete value and ends parsing;
                    // "1400" stops here even if "feet" follows.
                    if (val >= 100) // Concatenated number like "1400" or "035"
                    {
                        // This overwrites anything accumulated earlier in the same run.
                        total = val; // Replace any accumulated value with this absolute number
                        consumed++;
                        foundAnything = true;
                        break; // Stop processing since this is a complete number
                    }
                    else // Single digit
                    {
                        current = val;
                        consumed++;
                        foundAnything = true;
                    }
                    continue;
                }

                if (w == "thousand")
                {
                    // A pending value is scaled and added: "one four thousand" builds current 14
                    // and gives 14000.
                    if (current > 0)
                    {
                        total += current * 1000;
                        current = 0;
                    }
                    else if (total > 0 && total < 1000)
                    {
                        // Handle cases like "5 thousand" where no explicit current value before "thousand"
                        total *= 1000;
                    }
                    consumed++;
                    foundAnything = true;
                    continue;
                }

                if (w == "hundred")
                {
                    if (current > 0)
                    {
                        total += current * 100;
                        current = 0;
                    }
                    else if (total > 0 && total < 100)
                    {
                        total *= 100;
                    }
                    consumed++;
                    foundAnything = true;
                    continue;
                }
                
                // Don't let "o" and "oh" be parsed as digits when we encounter "five oh two" - 
                // these are typically heading values, not altitude values
                if ((w == "o" || w == "oh") && consumed == 0)
                {
                    // If this is the first word and it's "o" or "oh", it might be a heading, not altitude
                    // Return failure to avoid misinterpreting
                    break;
                }
                
                if (AtcParsingConstants.TryGetDigit(w, out string digit))
                {
                    int val = int.Parse(digit);

                    // Tens words from the digit table (twenty, thirty...) may absorb one following
                    // ones digit: "twenty five" gives 25 and uses two words.
                    if (val >= 20 && val % 10 == 0)
                    {
                        current = val;
                        spelled = false;
                        consumed++;
                        foundAnything = true;

                        if (i + 1 < words.Length &&
                            AtcParsingConstants.TryGetDigit(words[i + 1].ToLower(), out string ones) &&
                            int.TryParse(ones, out int onesVal) &&
                            onesVal >= 1 && onesVal <= 9)
                        {
                            current += onesVal;
                            consumed++;
                            i++;
                        }

                        continue;
                    }

                    if (val >= 10 && val <= 19)
                    {
                        current = val;
                        spelled = false;
                        consumed++;
                        foundAnything = true;
                        continue;
                    }

                    if (val >= 0 && val <= 9)
                    {
                        // A ones digit after a tens or teens word closes that value into total;
                        // after digits spoken one by one it is appended, so "two five zero" gives
                        // 2, 25, 250.
                        if (current == 0 || (current >= 10 && !spelled))
                        {
                            if (current >= 10)
                            {
                                total += current;
                                current = val;
                            }
                            else
                            {
                                current = val;
                            }
                        }
                        else
                        {
                            current = current * 10 + val;
                            spelled = true;
                        }

                        consumed++;
                        foundAnything = true;
                        continue;
                    }
                }

                break;
            }

            // A value still pending at the end is added, so plain "three five" returns 35.
            if (current > 0) total += current;

            // Zero means nothing parsed, which callers treat as failure.
            return foundAnything ? (total, consumed) : (0, 0);
        }



        /// <summary>
        /// Normalizes a single altitude string (for display purposes)
        /// </summary>
        public string NormalizeAltitude(string altitude)
        {
            if (string.IsNullOrEmpty(altitude))
                return altitude;

            var tokens = ExtractAltitudes(altitude);
            // If no altitude token is found the raw digits of the input are returned, possibly an
            // empty string.
            return tokens.Count > 0 ? tokens[0].NormalizedValue : AtcParsingConstants.ExtractDigits(altitude);
        }

        /// <summary>
        /// Normalizes a single heading string (for display purposes)
        /// </summary>
        public string NormalizeHeading(string heading)
        {
            if (string.IsNullOrEmpty(heading))
                return heading;

            // The "heading " prefix lets a bare expected value such as "270" go through the same
            // parser as speech.
            var tokens = ExtractHeadings("heading " + heading);
            if (tokens.Count > 0)
                return tokens[0].NormalizedValue;

            var digits = AtcParsingConstants.ExtractDigits(heading);
            // The fallback applies the same 1..360 range and three-digit padding as
            // TryParseHeading.
            if (int.TryParse(digits, out int h) && h >= 1 && h <= 360)
                return h.ToString("D3");

            return digits;
        }

        /// <summary>
        /// Normalizes a single squawk string (for display purposes)
        /// </summary>
        public string NormalizeSquawk(string squawk)
        {
            if (string.IsNullOrEmpty(squawk))
                return squawk;

            // The "squawk " prefix lets a bare code reuse ExtractSquawks.
            var tokens = ExtractSquawks("squawk " + squawk);
            return tokens.Count > 0 ? tokens[0].NormalizedValue : AtcParsingConstants.ExtractDigits(squawk);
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

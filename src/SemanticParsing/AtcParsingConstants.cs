/*
 * Holds the lookup tables that turn spoken ATC words into letters, digits, runway suffixes and
 * taxiway names, together with helpers that read those tables. TryGetLetter and TryGetDigit each
 * check a single word. ReadSpokenNumber builds on TryGetDigit to read a run of words as one
 * number, and ConvertNumberWordsToDigits applies ReadSpokenNumber across a whole sentence. The
 * tables are static and shared by every caller, and all of them except DigitToWords match words
 * without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SemanticParsing
{
    public static class AtcParsingConstants
    {
        /// <summary>
        /// Maps NATO phonetic words and common misheard spellings to one capital letter, so both
        /// "alpha" and "alfa" give "A". A key added twice would make the dictionary initializer
        /// throw when the class is first used.
        /// </summary>
        public static readonly Dictionary<string, string> PhoneticToLetter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"alpha", "A"}, {"alfa", "A"},
            {"bravo", "B"},
            {"charlie", "C"}, {"charley", "C"},
            {"delta", "D"},
            {"echo", "E"},
            {"foxtrot", "F"}, {"fox", "F"},
            {"golf", "G"}, {"gulf", "G"},
            {"hotel", "H"},
            {"india", "I"},
            {"juliet", "J"}, {"juliett", "J"},
            {"kilo", "K"}, {"kelo", "K"},
            {"lima", "L"}, {"leema", "L"},
            {"mike", "M"}, {"mic", "M"}, {"michael", "M"},
            {"november", "N"},
            {"oscar", "O"},
            {"papa", "P"}, {"poppa", "P"}, {"pappa", "P"},
            {"quebec", "Q"}, {"kebec", "Q"},
            {"romeo", "R"}, {"romero", "R"},
            {"sierra", "S"}, {"ciara", "S"}, {"ceara", "S"},
            {"tango", "T"}, {"tangle", "T"}, {"tongo", "T"},
            {"uniform", "U"}, {"unicorn", "U"},
            {"victor", "V"}, {"viktor", "V"},
            {"whiskey", "W"}, {"whisky", "W"}, {"wiskey", "W"},
            {"xray", "X"}, {"x-ray", "X"}, {"ex-ray", "X"},
            {"yankee", "Y"},
            {"zulu", "Z"}, {"zoulou", "Z"}, {"missoula", "Z"}, {"mizzula", "Z"}
        };

        /// <summary>
        /// Works in the reverse direction, with one spelling per letter; "X" gives the hyphenated
        /// "X-ray".
        /// </summary>
        public static readonly Dictionary<string, string> LetterToPhonetic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"A", "Alpha"}, {"B", "Bravo"}, {"C", "Charlie"}, {"D", "Delta"},
            {"E", "Echo"}, {"F", "Foxtrot"}, {"G", "Golf"}, {"H", "Hotel"},
            {"I", "India"}, {"J", "Juliet"}, {"K", "Kilo"}, {"L", "Lima"},
            {"M", "Mike"}, {"N", "November"}, {"O", "Oscar"}, {"P", "Papa"},
            {"Q", "Quebec"}, {"R", "Romeo"}, {"S", "Sierra"}, {"T", "Tango"},
            {"U", "Uniform"}, {"V", "Victor"}, {"W", "Whiskey"}, {"X", "X-ray"},
            {"Y", "Yankee"}, {"Z", "Zulu"}
        };

        /// <summary>
        /// Values are digit strings, not numbers. Single words give one digit, teens and tens give
        /// two ("twenty" gives "20"), and the scale words give only zeros ("hundred" gives "00",
        /// "thousand" gives "000"). Everyday words such as "to", "for" and "oh" are keys here too,
        /// so they read as digits wherever this table is used.
        /// </summary>
        public static readonly Dictionary<string, string> NumberWordToDigit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"zero", "0"}, {"oh", "0"}, {"o", "0"},
            {"one", "1"}, {"won", "1"},
            {"two", "2"}, {"to", "2"}, {"too", "2"}, {"tu", "2"},
            {"three", "3"}, {"tree", "3"}, {"free", "3"},
            {"four", "4"}, {"for", "4"}, {"fore", "4"},
            {"five", "5"}, {"fife", "5"}, {"fiver", "5"},
            {"six", "6"}, {"sicks", "6"},
            {"seven", "7"}, {"saven", "7"},
            {"eight", "8"}, {"ate", "8"}, {"ait", "8"},
            {"nine", "9"}, {"niner", "9"}, {"nein", "9"}, {"liner", "9"}, 
            {"minor", "9"}, {"nano", "9"}, {"nanny", "9"}, {"diner", "9"}, 
            {"miner", "9"}, {"nana", "9"},
            {"ten", "10"},
            {"eleven", "11"},
            {"twelve", "12"},
            {"thirteen", "13"},
            {"fourteen", "14"},
            {"fifteen", "15"},
            {"sixteen", "16"},
            {"seventeen", "17"},
            {"eighteen", "18"},
            {"nineteen", "19"},
            {"twenty", "20"},
            {"thirty", "30"},
            {"forty", "40"},
            {"fifty", "50"},
            {"sixty", "60"},
            {"seventy", "70"},
            {"eighty", "80"},
            {"ninety", "90"},
            {"hundred", "00"},
            {"thousand", "000"}
        };
        
        /// <summary>
        /// Keyed by the digit character; each array lists the words that digit may be heard as, a
        /// smaller set than the homophones in NumberWordToDigit.
        /// </summary>
        public static readonly Dictionary<char, string[]> DigitToWords = new Dictionary<char, string[]>
        {
            {'0', new[] {"zero", "oh", "o"}},
            {'1', new[] {"one", "won"}},
            {'2', new[] {"two", "to", "too"}},
            {'3', new[] {"three", "tree"}},
            {'4', new[] {"four", "for"}},
            {'5', new[] {"five", "fife"}},
            {'6', new[] {"six"}},
            {'7', new[] {"seven"}},
            {'8', new[] {"eight", "ate"}},
            {'9', new[] {"nine", "niner"}}
        };

        /// <summary>
        /// Folds spoken variants of named taxiways into one upper-case name, so "in", "inn" and
        /// "enter" all give "INNER".
        /// </summary>
        public static readonly Dictionary<string, string> SpecialTaxiwayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"inner", "INNER"}, {"in", "INNER"}, {"inn", "INNER"}, {"enter", "INNER"},
            {"outer", "OUTER"}, {"out", "OUTER"},
            {"link", "LINK"},
            {"apron", "APRON"}, {"ramp", "RAMP"}
        };

        /// <summary>
        /// Side words, bare letters and phonetic letters ("lima", "romeo", "charlie") all fold to
        /// L, R or C.
        /// </summary>
        public static readonly Dictionary<string, string> RunwaySuffixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"left", "L"}, {"l", "L"}, {"lima", "L"}, {"leema", "L"},
            {"right", "R"}, {"r", "R"}, {"romeo", "R"}, {"write", "R"},
            {"center", "C"}, {"centre", "C"}, {"c", "C"}, {"charlie", "C"}, {"sender", "C"}
        };

        /// <summary>
        /// "point" and "decimal" are in this set but also act as the separator between whole and
        /// decimal parts.
        /// </summary>
        public static readonly HashSet<string> FrequencyIndicators = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "frequency", "freq", "contact", "monitor", "point", "decimal"
        };

        /// <summary>
        /// "thousand" and "hundred" are also scale words in NumberWordToDigit.
        /// </summary>
        public static readonly HashSet<string> AltitudeIndicators = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "altitude", "feet", "foot", "thousand", "hundred", "flight", "level", "fl"
        };

        public static readonly HashSet<string> HeadingIndicators = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "heading", "turn", "fly", "degrees", "degree"
        };

        public static readonly HashSet<string> AcknowledgmentWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "roger", "wilco", "affirm", "affirmative", "copy", "copied", 
            "understood", "confirm", "confirmed", "correct", "approved",
            "cleared", "approved"
        };

        /// <summary>
        /// ReadSpokenNumber stops at these words when asked to. "to" is in this set and in
        /// NumberWordToDigit, so with that stop it ends a number instead of reading as "2".
        /// </summary>
        public static readonly HashSet<string> FilterWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "a", "an", "and", "via", "taxi", "taxiway", "runway", "rwy", "rw",
            "um", "uh", "er", "ah", "like", "please", "thank", "thanks", "you",
            "cross", "crossing", "continue", "hold", "short", "of", "to", "at", "on",
            "with", "good", "day", "morning", "evening", "night"
        };

        /// <summary>
        /// Accepts either a single letter character, returned upper-cased, or a word from
        /// PhoneticToLetter; anything else, including null or empty input, gives false with letter
        /// set to null.
        /// </summary>
        public static bool TryGetLetter(string word, out string letter)
        {
            if (string.IsNullOrEmpty(word))
            {
                letter = null;
                return false;
            }

            // A one-character word passes here only if it is a letter; a lone "7" falls through to
            // the table lookup and fails there.
            if (word.Length == 1 && char.IsLetter(word[0]))
            {
                letter = word.ToUpper();
                return true;
            }

            if (PhoneticToLetter.TryGetValue(word, out letter))
            {
                return true;
            }

            letter = null;
            return false;
        }

        /// <summary>
        /// Looks a spoken number word up in NumberWordToDigit, homophones included, so "niner"
        /// gives "9" and "twenty" gives "20". "hundred" and "thousand" are scale words, not
        /// digits, and give false.
        /// </summary>
        public static bool TryGetDigit(string word, out string digit)
        {
            if (!string.IsNullOrEmpty(word) &&
                NumberWordToDigit.TryGetValue(word, out digit) &&
                (digit.Length == 1 || digit[0] != '0'))
            {
                return true;
            }

            // Resets digit because TryGetValue may already have set it to a scale value such as
            // "00" before the length test rejected it.
            digit = null;
            return false;
        }

        /// <summary>
        /// Reads a number spoken as digits or digit words from startIndex, at most maxDigits long:
        /// "two seven" and "twenty seven" give "27", "twenty one" gives "21", not "201"; with
        /// scaleWords "two thousand" gives "2000". Reading stops at the first word that is not a
        /// number, or with stopAtFilterWords at a filter word. No number gives an empty string
        /// and nothing consumed.
        /// </summary>
        public static (string number, int consumed) ReadSpokenNumber(string[] words, int startIndex, int maxDigits, bool stopAtFilterWords, bool scaleWords = false)
        {
            string number = string.Empty;
            int consumed = 0;
            // Set after a tens word from 20 to 90, so that the next ones word fills the trailing
            // zero instead of being appended.
            bool lastWasTens = false;

            // The loop may go on at maxDigits while lastWasTens is set, because merging a ones
            // digit does not lengthen the number: with maxDigits 2, "twenty seven" reads "20" and
            // still takes "seven" to give "27".
            for (int i = startIndex; i < words.Length && (number.Length < maxDigits || lastWasTens); i++)
            {
                string lower = words[i].ToLower();
                string digits;

                // This check comes before the digit lookup, so "to" ends the number here rather
                // than reading as "2".
                if (stopAtFilterWords && FilterWords.Contains(lower))
                    break;

                // Numerals are taken whole, so "121" adds three digits in one word. Scale words
                // are tried only when scaleWords is set.
                if (lower.Length > 0 && lower.All(char.IsDigit))
                    digits = lower;
                else if (!TryGetDigit(lower, out digits) && !(scaleWords && NumberWordToDigit.TryGetValue(lower, out digits)))
                    break;

                // Only a nonzero single digit merges: "twenty five" gives "25", while "twenty
                // zero" falls through to the append and gives "200".
                if (lastWasTens && digits.Length == 1 && digits != "0")
                {
                    number = number.Substring(0, number.Length - 1) + digits;
                    lastWasTens = false;
                }
                else if (number.Length + digits.Length > maxDigits)
                {
                    // A word that would push the number past maxDigits is left unconsumed, so the
                    // caller can read it as something else.
                    break;
                }
                else
                {
                    number += digits;
                    // Neither ten ("10") nor the zero-led scale values count as tens. A numeral
                    // "30" does count, so "30 5" gives "35".
                    lastWasTens = digits.Length == 2 && digits[1] == '0' && digits[0] != '0' && digits[0] != '1';
                }
                // Counts words, not digits; callers advance their index by this value.
                consumed++;
            }

            return (number, consumed);
        }

        /// <summary>
        /// Replaces number words with digits and joins each run of consecutive numbers into one
        /// group: "american one zero zero" gives "american 100", "two thousand" gives "2000". A
        /// tens word takes a following ones digit ("twenty five" gives "25"). Other words are kept
        /// as they are.
        /// </summary>
        public static string ConvertNumberWordsToDigits(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            // Splits on whitespace only, so a hyphenated word such as "one-two" stays one word and
            // is not read as a number.
            string[] words = input.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // Lookups use a copy with edge punctuation trimmed, so "five," still counts as a
            // number. A number is written without that punctuation, while a word kept as is keeps
            // its own.
            string[] bare = words.Select(word => word.Trim(',', '.', '?', '!', ';', ':')).ToArray();
            var result = new List<string>();
            for (int i = 0; i < words.Length; i++)
            {
                // Uses no digit limit, no filter stop and scale words on. Because "to" is a number
                // word, "cleared to land" becomes "cleared 2 land".
                var (number, consumed) = ReadSpokenNumber(bare, i, int.MaxValue, false, true);
                result.Add(consumed > 0 ? number : words[i]);
                // Skips the words the number used; when no word was used, it moves on by one.
                i += Math.Max(consumed, 1) - 1;
            }

            return string.Join(" ", result);
        }

        /// <summary>
        /// Keeps every character that char.IsDigit accepts, in order, and gives an empty string for
        /// null or empty input. Number words are not converted, so callers run
        /// ConvertNumberWordsToDigits first when words must count.
        /// </summary>
        public static string ExtractDigits(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            var result = new System.Text.StringBuilder();
            foreach (char c in input)
            {
                if (char.IsDigit(c))
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Same scan as ExtractDigits, but keeps the characters that char.IsLetter accepts.
        /// </summary>
        public static string ExtractLetters(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            var result = new System.Text.StringBuilder();
            foreach (char c in input)
            {
                if (char.IsLetter(c))
                    result.Append(c);
            }
            return result.ToString();
        }
    }
}

/*
 * Rewrites text in both directions between display form and the form a speech voice reads out, and
 * builds display names for airports and radio frequencies. Most methods are independent string
 * passes that callers chain. The output of one can feed another, for example digits spelled out by
 * ConvertNumericsToWords or stray punctuation later tidied by RemovePunctuationAnomalies. The only
 * shared state is three readonly tables: local-voice respellings, abbreviation respellings and
 * airport-name acronyms. Methods taking CommonData read live aircraft, the player's flight plan
 * and the airport table, or hand pronunciation to CustomUserDataAsset. The name builders normalise
 * raw names, title-case them and then restore acronym casing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Every member is static and none writes to shared state, so calls need no setup; the three tables
/// are readonly references whose contents are read, never changed here.
/// </summary>
public static class WordConverter
{
    /// <summary>
    /// Respellings for words the on-device voice model mispronounces. Kept as a separate pass
    /// from the standard speech replacements.
    /// </summary>
    public static readonly Dictionary<string, string> LocalVoiceRespellings = new Dictionary<string, string>
    {
        { "have a good", "have uh good" },
    };

    /// <summary>
    /// Keys are lowercase, but ConvertAbbreviationsToPhonetic matches them case-insensitively as
    /// whole words, so "ILS", "Ils" and "ils" all become "I L S" while "details" is left alone.
    /// </summary>
    public static readonly Dictionary<string, string> HardcodedSpeechWords = new Dictionary<string, string>
    {
        { "ils", "I L S" },
        { "ifr", "I F R" },
        { "vfr", "V F R" },
        { "vrp", "V R P" },
        { "atc", "A T C" },
        { "qnh", "Q N H" },
        { "qfe", "Q F E" },
        { "dme", "D M E" },
        { "vor", "V O R" },
        { "ndb", "N D B" },
        { "gps", "G P S" },
        { "sid", "SIDD" },
        { "tod", "top of descent" },
        { "pirep", "pie rep" },
        { "lima", "leema" },  // TTS struggles to speak "lima"
        { "rnav", "R nav" },
        { "wind", "winnd" },
        { "resume", "resoome" },
        { "torrilio", "beyond aey tee cee" },
        { "freecall", "free call" }
    };

    /// <summary>
    /// Acronyms that should always be rendered in all-uppercase when converting airport and
    /// frequency display names, since title-casing would otherwise lowercase each letter
    /// after the first (e.g. "Multicom" for "MULTICOM").
    /// </summary>
    private static readonly string[] airportNameAcronyms = new string[]
    {
        "AFB", "RAF", "NAS", "MCAS", "AAF", "ARB", "UNICOM", "MULTICOM", "SAFETYCOM"
    };

    /// <summary>
    /// Builds a whole-word, case-insensitive regex from a literal word, so "ils" matches in "ILS
    /// approach" but not inside "details". The replacement goes through Regex.Replace, so a "$" in
    /// it is read as a substitution token.
    /// </summary>
    public static string ReplaceWholeWord(string input, string wordToReplace, string replacementWord)
    {
        // Trimming matters because a leading or trailing space in the key would sit outside the
        // word characters and stop the \b anchors from matching where intended.
        wordToReplace = wordToReplace.Trim();
        // Regex.Escape makes characters such as "." or "-" in the key literal. \b only anchors
        // correctly when the key starts and ends with a word character, as every current key does.
        string pattern = @"\b" + Regex.Escape(wordToReplace) + @"\b";
        // The replacement is inserted exactly as given, whatever case the matched text had: "Have
        // A Good day" becomes "have uh good day".
        return Regex.Replace(input, pattern, replacementWord, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Applies the local-voice respellings (see <see cref="LocalVoiceRespellings"/>).
    /// </summary>
    public static string ApplyLocalVoiceRespellings(string input)
    {
        // Each entry is applied to the output of the previous one, so a replacement that contains
        // another key could be rewritten again by a later entry.
        foreach (var item in LocalVoiceRespellings)
        {
            input = ReplaceWholeWord(input, item.Key, item.Value);
        }
        return input;
    }

    public static string ConvertAbbreviationsToPhonetic(string input)
    {
        // Same chained whole-word pass as the local respellings, over the abbreviation table:
        // "cleared ILS runway" becomes "cleared I L S runway".
        foreach (var item in HardcodedSpeechWords)
        {
            input = ReplaceWholeWord(input, item.Key, item.Value);
        }
        return input;
    }

    ///<summary>For every number within the transcription, check the words surrounding it for replaceable words.</summary>
    public static string ConvertErroneousNumberWords(string transcription)
    {
        // Split the transcription into words
        string[] words = transcription.Split(' ');
        // A second copy is edited while decisions read only the untouched first copy, so a word
        // just turned into a digit never makes its neighbour count as numeric. In "1 a a 2", only
        // the first "a" sees "1" and only the second sees "2".
        string[] convertedWords = transcription.Split(' ');

        // Loop through the words and check for numbers
        for (int i = 1; i < words.Length - 1; i++)
        {
            // "to" needs a whole-number word on both sides: "1 to 5" becomes "1 2 5", while "climb
            // to 5" stays as it is.
            if (words[i].ToLower() == "to")
            {
                // The loop runs from the second word to the second-to-last, so both neighbours
                // always exist and the first and last words are never changed. IsNumeric needs the
                // whole word to be digits, so "5," with a comma does not count.
                if (IsNumeric(words[i - 1]) && IsNumeric(words[i + 1]))
                {
                    convertedWords[i] = "2";
                }
            }

            // "a" needs only one numeric neighbour, so "1 a b" becomes "1 8 b"; splitting on
            // single spaces means a double space leaves an empty word between, which is never
            // numeric.
            if (words[i].ToLower() == "a")
            {
                if (IsNumeric(words[i - 1]) || IsNumeric(words[i + 1]))
                {
                    convertedWords[i] = "8";
                }
            }

            // Like "to", "for" needs numbers on both sides: "2 for 0" becomes "2 4 0".
            if (words[i].ToLower() == "for")
            {
                if (IsNumeric(words[i - 1]) && IsNumeric(words[i + 1]))
                {
                    convertedWords[i] = "4";
                }
            }

            // "tree" and "each" need only one numeric neighbour: "3 tree x" becomes "3 3 x" and
            // "each 5" in the middle of a sentence becomes "8 5".
            if (words[i].ToLower() == "tree")
            {
                if (IsNumeric(words[i - 1]) || IsNumeric(words[i + 1]))
                {
                    convertedWords[i] = "3";
                }
            }

            if (words[i].ToLower() == "each")
            {
                if (IsNumeric(words[i - 1]) || IsNumeric(words[i + 1]))
                {
                    convertedWords[i] = "8";
                }
            }
        }
        // Join the words back into a string
        return transcription = StringUtilities.RemoveSpacesBetweenNumbers(string.Join(" ", convertedWords));
    }

    /// <summary>
    /// Case-sensitive and not tied to word boundaries, so "cr" directly followed by digits is
    /// rewritten even inside a longer token: "cr12" becomes "sierra 12", with a space added before
    /// the digits.
    /// </summary>
    public static string ConvertErroneousPhonetics(string input)
    {
        // Define the regex pattern to search for
        string pattern = @"cr(\d+)";

        // Define the replacement string
        string replacement = "sierra $1";

        // Use Regex.Replace to perform the replacement
        return Regex.Replace(input, pattern, replacement);
    }

    /// <summary>
    /// True only when the whole string is one or more digits; empty strings, signs, decimal points
    /// and spaces all give false. .NET's \d also accepts non-ASCII decimal digits.
    /// </summary>
    public static bool IsNumeric(string input)
    {
        return Regex.IsMatch(input, @"^\d+$");
    }

    /// <summary>
    /// Reads each digit separately. The first pass handles a digit directly before a period so the
    /// period stays on the word. The second pass spaces out every remaining digit. Replacement
    /// words hold no digits, so later steps never rewrite earlier output.
    /// </summary>
    public static string ConvertNumericsToWords(string input, bool speaksTree)
    {
        // Replace additional positional number representations
        input = input.Replace("1.", " one.");
        // Example trace for "heading 270.": "0." becomes " zero." giving "heading 27 zero."; the
        // second pass then gives "heading  two  seven  zero.", with the doubled spaces left in.
        input = input.Replace("2.", " two.");
        // speaksTree picks the radio form "tree" for 3, in both the period and plain passes.
        input = speaksTree ? input.Replace("3.", " tree.") : input.Replace("3.", " three.");
        input = input.Replace("4.", " four.");
        input = input.Replace("5.", " five.");
        input = input.Replace("6.", " six.");
        input = input.Replace("7.", " seven.");
        input = input.Replace("8.", " eight.");
        // Nine is always "niner", in both passes, and takes no flag.
        input = input.Replace("9.", " niner.");
        input = input.Replace("0.", " zero.");

        // Replace numbers with their word representations
        input = input.Replace("1", " one ");
        input = input.Replace("2", " two ");
        input = speaksTree ? input.Replace("3", " tree ") : input.Replace("3", " three ");
        input = input.Replace("4", " four ");
        input = input.Replace("5", " five ");
        input = input.Replace("6", " six ");
        input = input.Replace("7", " seven ");
        input = input.Replace("8", " eight ");
        input = input.Replace("9", " niner ");
        input = input.Replace("0", " zero ");
        return input;
    }

    /// <summary>
    /// Speaks known airframe type codes by exact, case-sensitive lookup, then speaks any hyphenated
    /// model suffix. "737-800" becomes "seven thirty seven eight hundred". The table is rebuilt on
    /// every call.
    /// </summary>
    public static string ConvertAirframeTypeToSpoken(string input)
    {
        // Dictionary for replacing airframe type codes with their spoken equivalents
        var replacements = new Dictionary<string, string>
        {
            // Boeing
            { "707", "seven oh seven" },
            { "717", "seven seventeen" },
            { "720", "seven twenty" },
            { "727", "seven twenty seven" },
            { "737", "seven thirty seven" },
            { "747", "seven forty seven" },
            { "757", "seven fifty seven" },
            { "767", "seven sixty seven" },
            { "777", "seven seventy seven" },
            { "787", "seven eighty seven" },

            // Airbus
            { "A220", "aey two twenty" },
            { "A300", "aey three hundred" },
            { "A310", "aey three ten" },
            { "A318", "aey three eighteen" },
            { "A319", "aey three nineteen" },
            { "A320", "aey three twenty" },
            { "A321", "aey three twenty one" },
            { "A330", "aey three thirty" },
            { "A340", "aey three forty" },
            { "A350", "aey three fifty" },
            { "A380", "aey three eighty" },

            // McDonnell Douglas
            { "DC8", "dee cee eight" },
            { "DC9", "dee cee nine" },
            { "DC10", "dee cee ten" },
            { "MD11", "em dee eleven" },
            { "MD80", "em dee eighty" },
            { "MD90", "em dee ninety" },

            // Bombardier RJ / CRJ
            { "CRJ100", "cee are jay one hundred" },
            { "CRJ200", "cee are jay two hundred" },
            { "CRJ700", "cee are jay seven hundred" },
            { "CRJ900", "cee are jay nine hundred" },
            { "CRJ1000", "cee are jay one thousand" },

            // Embraer
            { "ERJ135", "ee are jay one thirty five" },
            { "ERJ145", "ee are jay one forty five" },
            { "ERJ170", "ee are jay one seventy" },
            { "ERJ175", "ee are jay one seventy five" },
            { "ERJ190", "ee are jay one ninety" },
            { "ERJ195", "ee are jay one ninety five" },
            { "E170", "ee one seventy" },
            { "E175", "ee one seventy five" },
            { "E190", "ee one ninety" },
            { "E195", "ee one ninety five" },

            // ATR
            { "ATR42", "aey tee are forty two" },
            { "ATR72", "aey tee are seventy two" }
        };

        // Sort keys by length (descending) so longer patterns like "CRJ1000" match before "CRJ100"
        var sortedKeys = new List<string>(replacements.Keys);
        // Longest keys go first in the alternation, so the regex tries "CRJ1000" before "CRJ100"
        // and "ERJ175" before shorter overlaps.
        sortedKeys.Sort((a, b) => b.Length.CompareTo(a.Length));

        // Build a regex pattern that matches any of the keys starting at a word boundary
        // and not followed by a further digit
        var patternBuilder = new System.Text.StringBuilder(@"\b(");
        // Each key is escaped and joined with "|" inside one capturing group, so group 1 always
        // holds the exact key that matched.
        for (int i = 0; i < sortedKeys.Count; i++)
        {
            if (i > 0) patternBuilder.Append("|");
            patternBuilder.Append(Regex.Escape(sortedKeys[i]));
        }
        // The negative lookahead stops a key from matching the front of a longer number: "7370" is
        // left alone, while "737-800" still matches because "-" is not a digit. The leading \b
        // means "B737" is not matched, since B and 7 are both word characters.
        patternBuilder.Append(@")(?!\d)");
        string pattern = patternBuilder.ToString();

        // Apply all replacements with regex evaluation
        input = Regex.Replace(input, pattern, match =>
        {
            // Group 1 is exactly one of the keys, with the same case, because the regex is
            // case-sensitive and built from those keys.
            string matched = match.Groups[1].Value;
            if (replacements.ContainsKey(matched))
            {
                return replacements[matched];
            }
            return match.Value;
        });

        // Handle hyphenated model numbers such as -600 or -800
        input = Regex.Replace(input, @"-(\d{1,4})(?!\d)", match =>
        {
            // Any hyphen followed by one to four digits not followed by another digit is
            // rewritten, anywhere in the text. "-12345" never matches because every shorter digit
            // run is followed by another digit.
            if (int.TryParse(match.Groups[1].Value, out int number))
            {
                // "-0" gives an empty string and stays as "-0"; "-1500" falls back to "1500", so
                // it becomes " 1500" with the hyphen swapped for a space.
                string spoken = ConvertModelNumberToSpoken(number);
                if (!string.IsNullOrEmpty(spoken))
                {
                    // A space replaces the hyphen so the model number reads as its own word after
                    // the type: "A320-200" becomes "aey three twenty two hundred".
                    return " " + spoken;
                }
            }
            return match.Value;
        });

        return input;
    }

    /// <summary>
    /// Converts a numeric value to its spoken (phonetic) equivalent.
    /// Example: 2000 → "two thousand", 500 → "five hundred", 125 → "one twenty five",
    /// 205 → "two oh five", 10 → "ten", 40 → "forty". Other values are returned as digits.
    /// </summary>
    public static string ConvertModelNumberToSpoken(int number)
    {
        // Index 0 of ones and indexes 0 and 1 of tens are empty because those slots are never
        // reached for a non-zero digit or a tens digit of 2 or more.
        string[] ones = { "", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine" };
        string[] teens = { "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        string[] tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };
        
        // Zero and negatives give an empty string, which callers treat as "no spoken form" and
        // keep the original digits.
        if (number <= 0) return "";
        
        if (number < 10)
        {
            return ones[number];
        }
        else if (number < 20)
        {
            return teens[number - 10];
        }
        else if (number < 100)
        {
            // Example trace: 47 gives tensPlace 4 and remainder 7, so "forty seven"; 40 gives
            // remainder 0, so just "forty".
            int tensPlace = number / 10;
            int remainder = number % 10;
            if (remainder == 0)
            {
                return tens[tensPlace];
            }
            return tens[tensPlace] + " " + ones[remainder];
        }
        else if (number < 1000)
        {
            // Round hundreds are read as "N hundred": 800 becomes "eight hundred".
            if (number % 100 == 0) // e.g. 500 -> "five hundred", 600 -> "six hundred"
            {
                return ones[number / 100] + " hundred";
            }
            else // e.g. 125 -> "one twenty five", 850 -> "eight fifty"
            {
                // Other three-digit numbers are read as hundreds digit, then the last two: 125
                // gives hundreds 1 and remainder 25, so "one twenty five".
                int hundreds = number / 100;
                int remainder = number % 100;
                
                // A remainder below 10 inserts "oh": 205 becomes "two oh five". A remainder of 10
                // to 19 uses teens: 110 becomes "one ten".
                if (remainder < 10)
                {
                    // e.g. 205 -> "two oh five"
                    return ones[hundreds] + " oh " + ones[remainder];
                }
                else if (remainder < 20)
                {
                    return ones[hundreds] + " " + teens[remainder - 10];
                }
                else
                {
                    // Example trace: 850 gives remainder 50, so remTens 5 and remOnes 0, giving
                    // "eight fifty"; 737 gives "seven thirty seven".
                    int remTens = remainder / 10;
                    int remOnes = remainder % 10;
                    if (remOnes == 0)
                    {
                        return ones[hundreds] + " " + tens[remTens];
                    }
                    return ones[hundreds] + " " + tens[remTens] + " " + ones[remOnes];
                }
            }
        }
        else if (number < 10000 && number % 1000 == 0) // 2000 -> "two thousand", 3000 -> "three thousand"
        {
            // Only whole thousands from 1000 to 9000 reach here: 2000 becomes "two thousand".
            return ones[number / 1000] + " thousand";
        }
        
        // Fallback
        return number.ToString();
    }

    /// <summary>
    /// Speaks the airframe names of active aircraft, then the player's, wherever they appear
    /// verbatim in the text. Every digit run in a found name is replaced by its spoken form, and
    /// all occurrences of the name are swapped. Checks are case-sensitive ordinal Contains and
    /// Replace.
    /// </summary>
    public static string ConvertAirframeNamesToSpoken(string input, CommonData commonData)
    {
        if (string.IsNullOrEmpty(input) || commonData == null) return input;

        // First, check all active aircraft, because these are the first AI which will be mentioned on training and assessment scenarios, whilst the player aircraft might miss spawning for the first instruction of the training.
        var activeAircraft = commonData.ActiveAircraftRuntimeSet;
        // A missing runtime set or item list skips the AI pass but still lets the player aircraft
        // be checked.
        if (activeAircraft != null && activeAircraft.Items != null)
        {
            foreach (var ac in activeAircraft.Items)
            {
                // Null aircraft, null data or a blank airframe name are skipped so one incomplete
                // entry does not stop the rest.
                if (ac == null || ac.AircraftData == null) continue;

                string airframeName = ac.AircraftData.AirframeName;
                if (string.IsNullOrEmpty(airframeName)) continue;

                // Check if the input contains this airframe name
                if (input.Contains(airframeName))
                {
                    // Convert to spoken form
                    string spokenAirframe = System.Text.RegularExpressions.Regex.Replace(airframeName, @"\d+", match =>
                    {
                        // Example: a name "Cessna 172" gives "Cessna one seventy two". Digit runs
                        // with no spoken form, such as 0 or 12000, keep their digits.
                        if (int.TryParse(match.Value, out int number))
                        {
                            string spoken = WordConverter.ConvertModelNumberToSpoken(number);
                            if (!string.IsNullOrEmpty(spoken))
                            {
                                return spoken;
                            }
                        }
                        return match.Value;
                    });

                    // A name whose digits could not be spoken, or that has no digits, would be
                    // replaced by itself, so the replace is skipped.
                    if (airframeName != spokenAirframe)
                    {
                        input = input.Replace(airframeName, spokenAirframe);
                    }
                }
            }
        }

        // Next, check the player aircraft as this might be mentioned before the next scenario aircraft in the queue
        var playerData = commonData.PlayerData;
        // Each missing link in the player chain returns the text as already converted by the AI
        // pass, not the original input.
        if (playerData == null) return input;

        var pac = playerData.playerAircraft;
        // The player aircraft reference is tested by its bool conversion, so an absent object ends
        // the method here.
        if (!pac) return input;

        AircraftData ad = pac.AircraftData;
        if (ad == null) return input;

        string pAirframeName = ad.AirframeName;
        if (string.IsNullOrEmpty(pAirframeName)) return input;

        // If an AI aircraft shares the player's airframe name, the AI pass has already replaced it
        // and this check finds nothing left to do.
        if (!input.Contains(pAirframeName)) return input;

        // Convert to spoken form
        string pSpokenAirframe = System.Text.RegularExpressions.Regex.Replace(pAirframeName, @"\d+", match =>
        {
            if (int.TryParse(match.Value, out int number))
            {
                string spoken = WordConverter.ConvertModelNumberToSpoken(number);
                if (!string.IsNullOrEmpty(spoken))
                {
                    return spoken;
                }
            }
            return match.Value;
        });

        if (pAirframeName != pSpokenAirframe)
        {
            input = input.Replace(pAirframeName, pSpokenAirframe);
        }

        return input;
    }

    public static string ConvertCallsignTextToSpoken(string input, CommonData commonData)
    {
        // Unlike the airframe method this has no null checks: CommonData, the active set, each
        // aircraft, its AircraftData and PlayerData must all be non-null.
        foreach (Aircraft ac in commonData.ActiveAircraftRuntimeSet.Items)
        {
            // First, checks for text replacement.
            string textCallSign = ac.AircraftData.CallsignText;
            string spokenCallSign = ac.AircraftData.CallsignSpoken;
            if (!string.IsNullOrEmpty(textCallSign))
            {
                // Case-insensitive ordinal replace of every occurrence, applied aircraft by
                // aircraft in set order. The player's call sign is handled last, after all AI call
                // signs.
                input = input.Replace(textCallSign, spokenCallSign, StringComparison.OrdinalIgnoreCase);
            }
        }

        var pac = commonData.PlayerData.playerAircraft;
        // Returns with AI call signs already converted when there is no player aircraft.
        if (!pac) return input;

        string pTextCallSign = pac.AircraftData.CallsignText;
        string pSpokenCallSign = pac.AircraftData.CallsignSpoken;

        // A blank text call sign would match nowhere useful, so the player step is skipped.
        if (string.IsNullOrEmpty(pTextCallSign))
        {
            return input;
        }

        input = input.Replace(pTextCallSign, pSpokenCallSign, StringComparison.OrdinalIgnoreCase);

        return input;
    }
    
    /// <summary>
    /// Converts any ICAO adjacent name mentions to their phonetic name equivalents.
    /// Example: EGSS -> Stansted.
    /// </summary>
    public static string ConvertAirportIcaoToSpoken(string input, CommonData commonData)
    {
        // Leave the input unchanged when there is no player aircraft or no known departure airport.
        PlayerAircraft pAc = commonData.PlayerData.playerAircraft;
        // With no player aircraft, no airport codes are replaced.
        if (!pAc) return input;
        
        string departureIcao = pAc.FlightPlan.planDepartureIcao;
        // The departure code must be a key in the airport table; if it is not, the method returns
        // before looking at the arrival, so neither code is replaced.
        if (!commonData.AirportData.AirportsByIcao.ContainsKey(departureIcao))
        {
            return input;
        }

        // The stored airport name goes through ParseAirportName: "LONDON STANSTED INTL" becomes
        // "London Stansted" with the "Intl" suffix dropped.
        string recognizedName = ParseAirportName(commonData.AirportData.AirportsByIcao[departureIcao].name);
        // Case-insensitive ordinal replace of every occurrence, including inside longer tokens.
        input = input.Replace(departureIcao, recognizedName, StringComparison.OrdinalIgnoreCase);

        string arrivalIcao = pAc.FlightPlan.planDestinationIcao;
        // The arrival is replaced only after the departure succeeded, and only when its code is
        // also in the table.
        if (!commonData.AirportData.AirportsByIcao.ContainsKey(arrivalIcao))
        {
            return input;
        }

        string arrivalName = ParseAirportName(commonData.AirportData.AirportsByIcao[arrivalIcao].name);
        input = input.Replace(arrivalIcao, arrivalName, StringComparison.OrdinalIgnoreCase);

        return input;
    }

    /// <summary>
    /// Converts shorthand runway mentions (e.g. "23L", "Runway 09R") to the full named form (e.g. "Runway 09 right").
    /// Matches a two-digit number optionally preceded by "Runway" and optionally followed by L, R, or C directional suffix.
    /// </summary>
    public static string ConvertRunwayShorthandToFull(string input)
    {
        // Any two-digit run can match, with or without a leading "Runway" and with an optional L,
        // R or C after it. The surrounding whitespace is captured so the evaluator can put it
        // back.
        Regex runwayRegex = new Regex(@"(\s*)(Runway\s*)?(\d{2})([LRC]?)(\s*)", RegexOptions.IgnoreCase);
        
        // If nothing matches, the input is returned as is. Replace would give the same text, since
        // numbers without a suffix come back unchanged.
        if (!runwayRegex.IsMatch(input)) return input;
        // Example trace: "cleared 23L," becomes "cleared 23 left,". "runway09r" becomes "Runway 09
        // right", because a matched runway word is always written back as "Runway " with one
        // space.
        return runwayRegex.Replace(input, RunwayEvaluator);
    }

    private static string RunwayEvaluator(Match match)
    {
        string leadingSpaces = match.Groups[1].Value;
        string runwayWord = match.Groups[2].Success ? "Runway " : "";
        string number = match.Groups[3].Value;
        // The [LRC]? group always succeeds, possibly empty, so an empty value is what signals "no
        // suffix" here.
        string directionChar = match.Groups[4].Success ? match.Groups[4].Value : "";
        string trailingSpaces = match.Groups[5].Value;

        string directionWord = directionChar.ToUpper() switch
        {
            "L" => "left",
            "R" => "right",
            "C" => "center",
            _ => ""
        };

        // With no suffix the number is kept and only the runway word is normalised: "RUNWAY 27"
        // becomes "Runway 27".
        if (string.IsNullOrEmpty(directionWord)) return leadingSpaces + runwayWord + number + trailingSpaces;
        return leadingSpaces + runwayWord + number + " " + directionWord + trailingSpaces;
    }

    /// <summary>
    /// Converts full named runway mentions (e.g. "Runway 09 right" or "09 left") to the shorthand form (e.g. "09R" or "09L").
    /// </summary>
    public static string ConvertRunwayFullToShorthand(string input)
    {
        // Reverse of ConvertRunwayShorthandToFull, but the "Runway" word is matched in a group
        // that is not kept: "Runway 09 right" becomes "09R", and any bare two-digit run is matched
        // and returned without change.
        Regex runwayFullRegex = new Regex(@"(\s*)(?:Runway\s*)?(\d{2})(?:\s*(left|right|center))?(\s*)", RegexOptions.IgnoreCase);
        
        if (!runwayFullRegex.IsMatch(input)) return input;
        return runwayFullRegex.Replace(input, ShorthandEvaluator);
    }

    private static string ShorthandEvaluator(Match match)
    {
        string leadingSpaces = match.Groups[1].Value;
        string number = match.Groups[2].Value;
        // The direction word is lowercased because the regex is case-insensitive, so "RIGHT" and
        // "Right" both map through the switch below.
        string directionWord = match.Groups[3].Success ? match.Groups[3].Value.ToLower() : "";
        string trailingSpaces = match.Groups[4].Value;

        string directionChar = directionWord switch
        {
            "left" => "L",
            "right" => "R",
            "center" => "C",
            _ => ""
        };

        // Without a direction word the result is just the number with its captured spacing, so
        // "Runway 27" shrinks to "27".
        if (string.IsNullOrEmpty(directionChar)) return leadingSpaces + number + trailingSpaces;
        // Spaces between the number and the direction word were matched by \s* outside any group,
        // so they are dropped: "09   left" becomes "09L".
        return leadingSpaces + number + directionChar + trailingSpaces;
    }

    /// <summary>
    /// Converts a string of letters into its phonetic (NATO) equivalent, with pauses (spaces) between each.
    /// Example: "ABC" -> "Alpha Bravo Charlie"
    /// </summary>
    public static string ConvertLettersToPhonetic(string input)
    {
        // Null and empty both give an empty string.
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        Dictionary<char, string> phoneticAlphabet = new Dictionary<char, string>
        {
            { 'A', "Alpha" },
            { 'B', "Bravo" },
            { 'C', "Charlie" },
            { 'D', "Delta" },
            { 'E', "Echo" },
            { 'F', "Foxtrot" },
            { 'G', "Golf" },
            { 'H', "Hotel" },
            { 'I', "India" },
            { 'J', "Juliet" },
            { 'K', "Kilo" },
            { 'L', "Lima" },
            { 'M', "Mike" },
            { 'N', "November" },
            { 'O', "Oscar" },
            { 'P', "Papa" },
            { 'Q', "Quebec" },
            { 'R', "Romeo" },
            { 'S', "Sierra" },
            { 'T', "Tango" },
            { 'U', "Uniform" },
            { 'V', "Victor" },
            { 'W', "Whiskey" },
            { 'X', "X-ray" },
            { 'Y', "Yankee" },
            { 'Z', "Zulu" }
        };

        StringBuilder result = new StringBuilder();
        // Uppercasing first lets lowercase letters use the same table: "ab" becomes "Alpha Bravo".
        string upperInput = input.ToUpper();

        for (int i = 0; i < upperInput.Length; i++)
        {
            char c = upperInput[i];
            // Characters that are neither A to Z nor digits, such as spaces, hyphens or accented
            // letters, are dropped: "ab-1" becomes "Alpha Bravo 1".
            if (phoneticAlphabet.ContainsKey(c))
            {
                // A separator goes in only after the first emitted word, so there is never a
                // leading or trailing space.
                if (result.Length > 0)
                    result.Append(" ");
                result.Append(phoneticAlphabet[c]);
            }
            else if (char.IsDigit(c)) // Handle digits simply
            {
                if (result.Length > 0)
                    result.Append(" ");
                result.Append(c);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Converts spoken phonetics back to uppercase letters, but excludes any strings that match call signs.
    /// Example: "Alpha Bravo Charlie 1 2 3" -> "A B C 1 2 3" (text matching a call sign is left as it is)
    /// </summary>
    public static string ConvertPhoneticToLettersExcludingCallSigns(string text, bool outputToLower, List<string> callSigns)
    {
        // Keys are matched case-insensitively as plain substrings, not whole words. Longer
        // spellings come before their shorter variants ("Mike" before "Mic", "X-ray" before
        // "Xray"), so the longer one is consumed before the shorter could eat its prefix.
        Dictionary<string, string> phoneticAlphabet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Alpha", "A" },
            { "Bravo", "B" },
            { "Charlie", "C" },
            { "Delta", "D" },
            { "Echo", "E" },
            { "Foxtrot", "F" },
            { "Golf", "G" },
            { "Hotel", "H" },
            { "India", "I" },
            { "Juliet", "J" },
            { "Kilo", "K" },
            { "Lima", "L" },
            { "Mike", "M" },
            { "Mic", "M" },
            { "November", "N" },
            { "Oscar", "O" },
            { "Papa", "P" },
            { "Quebec", "Q" },
            { "Romeo", "R" },
            { "Sierra", "S" },
            { "Tango", "T" },
            { "Uniform", "U" },
            { "Victor", "V" },
            { "Viktor", "V" },
            { "Whiskey", "W" },
            { "X-ray", "X" },
            { "Xray", "X" },
            { "Yankee", "Y" },
            { "Zulu", "Z" }
        };

        // Work happens on a copy. The steps must stay in this order: protect call signs, convert
        // phonetics, then restore call signs.
        string result = text;

        // Protect call signs by substituting a unique placeholder
        foreach (string callSign in callSigns)
        {
            // Call signs are handled in list order, so an earlier call sign that is part of a
            // later one is swapped out first, and the later one is then no longer found.
            if (!string.IsNullOrEmpty(callSign) && result.Contains(callSign, StringComparison.OrdinalIgnoreCase))
            {
                // The placeholder holds the call sign's list index. It has no phonetic word in it,
                // so the conversion pass below leaves it intact. IndexOf returns the first
                // position, so duplicate entries share one placeholder.
                result = result.Replace(callSign, $"__CALLSIGN__{callSigns.IndexOf(callSign)}__", StringComparison.OrdinalIgnoreCase);
            }
        }

        // Process phonetic alphabet
        foreach (var kvp in phoneticAlphabet)
        {
            // Example trace: "Alpha Bravo 1" becomes "A B 1". A call sign such as "Speedbird
            // Alpha" that sits in the list stays whole, because only its placeholder is in the
            // text during this pass.
            result = result.Replace(kvp.Key, kvp.Value, StringComparison.OrdinalIgnoreCase);
        }

        // Restore call signs
        for (int i = 0; i < callSigns.Count; i++)
        {
            // Each placeholder is restored with the list's own spelling, so a call sign found as
            // "SPEEDBIRD ONE" comes back in the casing stored in the list.
            result = result.Replace($"__CALLSIGN__{i}__", callSigns[i], StringComparison.OrdinalIgnoreCase);
        }

        // Lowercasing runs after the call signs are restored, so it lowers them too.
        if (outputToLower)
        {
            return result.ToLower();
        }
            
        return result;
    }
    
    public static string ConvertProcedureName(string name, CommonData commonData, WorldCoordinate waypointCoord = default)
    {
        // The name is split into its letters and its digits, and each part is converted separately
        // below.
        string alpha = StringUtilities.ReturnStringWithoutNumbers(name);
        // The false argument is passed through to StringUtilities.ReturnNumbersInString as the
        // second option of the digit extraction.
        string numeric = StringUtilities.ReturnNumbersInString(name, false);
        // Default to player's own nav context when the caller doesn't provide one.
        var waypointProximityCoord = !waypointCoord.Equals(default(WorldCoordinate)) && !waypointCoord.Equals(WorldCoordinate.invalidCoord)
            ? waypointCoord
            : commonData.PlayerData.PlayerWorldCoord;

        // Names of three letters or fewer are treated as waypoint codes needing specific pronunciation;
        // longer names are treated as coded procedures.
        if (alpha.Length <= 3)
        {
            // Short names are spoken as waypoints near the chosen coordinate, with the digit
            // string appended directly and no separator.
            return commonData.CustomUserDataAsset.ConvertWaypointPronunciation(alpha, waypointProximityCoord, false) + numeric;
        }

        // The full name, digits included, goes to the procedure converter, which is expected to
        // hand back its input unchanged when it does not recognise the name.
        string converted = commonData.CustomUserDataAsset.ConvertProcedurePronunciation(name, commonData, "");

        // Conversion returns unchanged input when unrecognized. Synthesize: airway fix + number + letter.
        if (string.Equals(converted, name, StringComparison.OrdinalIgnoreCase))
        {
            // Fallback only for names of exactly 3 to 5 letters, then digits, then one letter.
            // "ABCDE1X" is spoken as the fix pronunciation, the number in words and the phonetic
            // letter, joined by spaces. Other unrecognised names come back unchanged.
            var m = System.Text.RegularExpressions.Regex.Match(name, @"^([A-Za-z]{3,5})(\d+)([A-Za-z])$");
            if (m.Success)
            {
                string fixCode = m.Groups[1].Value;
                string numPart = m.Groups[2].Value;
                string letter = m.Groups[3].Value;
                string fixPron = commonData.CustomUserDataAsset.ConvertWaypointPronunciation(fixCode, waypointProximityCoord, false);
                string numPron = StringUtilities.NumberInputToWords(numPart);
                string letterPron = StringUtilities.ConvertToPhonetic(letter[0]);
                converted = $"{fixPron} {numPron} {letterPron}";
            }
        }

        return converted;
    }

    public static string ConvertFullStringNouns(string input, CommonData commonData)
    {
        return commonData.CustomUserDataAsset.ConvertFullStringNouns(input);
    }

    public static string ConvertAsWaypoint(string input, CommonData commonData)
    {
        // Always uses the player's own position as the proximity point, unlike
        // ConvertProcedureName, which can take a caller-supplied coordinate.
        return commonData.CustomUserDataAsset.ConvertWaypointPronunciation(input, commonData.PlayerData.PlayerWorldCoord, false);
    }

    public static string ConvertWaypoint(Waypoint waypoint, CommonData commonData)
    {
        string alpha = waypoint.nameId;
        // The invalid sentinel gives an empty string, so callers get nothing to speak rather than
        // a placeholder name.
        if (waypoint.Equals(Waypoint.invalidWaypoint))
        {
            return string.Empty;
        }

        // The waypoint's own coordinate is the proximity point, so names shared by distant
        // waypoints resolve to the nearby one.
        string wayPointConversion = commonData.CustomUserDataAsset.ConvertWaypointPronunciation(alpha, waypoint.worldPos.worldCoord, false);
        // A result that differs from the raw id, ignoring case, counts as a real pronunciation;
        // otherwise the id is tried as a procedure name.
        if (!string.Equals(wayPointConversion, alpha, StringComparison.OrdinalIgnoreCase))
        {
            return wayPointConversion;
        }

        return commonData.CustomUserDataAsset.ConvertProcedurePronunciation(alpha, commonData, "");
    }

    /// <summary>
    /// Copies the casing style of the original onto the replacement. ("ILS", "approach") gives
    /// "APPROACH", ("Tower", "GROUND") gives "Ground" and ("tower", "Ground") gives "ground".
    /// </summary>
    public static string MatchCase(string original, string replacement)
    {
        // Handle empty strings
        if (string.IsNullOrEmpty(original)) return replacement;
        // A null or empty replacement returns the original, so a failed lookup never blanks the
        // text.
        if (string.IsNullOrEmpty(replacement)) return original;

        // Text with no letters, such as "123", equals its own uppercase and so takes the
        // all-uppercase branch.
        if (original.ToUpper() == original)
        {
            return replacement.ToUpper(); // All uppercase
        }
        else if (char.IsUpper(original[0]))
        {
            return char.ToUpper(replacement[0]) + replacement.Substring(1).ToLower(); // Title case
        }
        else
        {
            return replacement.ToLower(); // Lowercase
        }
    }

    public static string ConvertOutputStringNumberDecimals(string input, Phraseology region)
    {
        // The word already has a space on each side, so "118.5" becomes "118 point 5" under FAA
        // phraseology and "118 decimal 5" otherwise.
        string decimalReplacement = PointDecimal(region);
        // The lookahead only takes a period followed by a digit, so periods that end a sentence
        // are kept.
        string pattern = "\\.(?=\\d)";

        // Use Regex.Replace to replace matching values with the replacement string
        return Regex.Replace(input, pattern, decimalReplacement);
    }

    public static string RemovePunctuationAnomalies(string input, bool ExcludeLocalPause = false)
    {
        // Convert Azure double stop to comma 
        input = input.Replace(".,", ",");
        // Each Replace is a single pass with no overlap, in this order. ".," is folded first so
        // that ".,," ends up as one comma after the next step.
        input = input.Replace(",,", ",");
        input = input.Replace(", ,", ",");
        input = input.Replace(". .", ".");

        // Remove double-period where it exists — can be used for inference when voicing
        if (ExcludeLocalPause)
        {
            // With ExcludeLocalPause a double period becomes a comma pause: "cleared.. climb"
            // becomes "cleared,  climb", and the "  " step below turns that into "cleared, climb".
            input = input.Replace("..", ", ");
        }
        else
        {
            // Because Replace does not overlap, "..." becomes ".." here, not ".".
            input = input.Replace("..", ".");
        }

        input = input.Replace(" , ", ",");
        // Single pass only: three spaces become two and four become two.
        input = input.Replace("  ", " ");
        input = input.Replace(" ,", ",");
        return input;
    }

    /// <summary>
    /// Restores proper uppercase casing for known aviation acronyms in airport and frequency names,
    /// which title-casing otherwise lowercases after the first letter.
    /// </summary>
    public static string RestoreAcronymCasing(string input)
    {
        // Null or empty text is returned as is, before splitting.
        if (string.IsNullOrEmpty(input)) return input;
        // Splitting on single spaces means a token must equal the acronym exactly, ignoring case.
        // "Edwards Afb" becomes "Edwards AFB", but "Afb," with a trailing comma is left alone.
        var tokens = input.Split(' ');
        for (int i = 0; i < tokens.Length; i++)
        {
            foreach (var acronym in airportNameAcronyms)
            {
                if (string.Equals(tokens[i], acronym, StringComparison.OrdinalIgnoreCase))
                {
                    tokens[i] = acronym;
                    // Break stops at the first acronym found for the token, since one token can
                    // equal at most one of them.
                    break;
                }
            }
        }
        return string.Join(" ", tokens);
    }

    public static string RemoveNameAnomalies(string input)
    {
        // Case-insensitive, each pattern once and in order. "heathrow tower tower" becomes
        // "heathrow Tower". The mixed pairs keep the second service: "approach departure" gives
        // "Departure" and "departure approach" gives "Approach".
        input = input.Replace("ground ground", "Ground", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("delivery delivery", "Delivery", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("approach approach", "Approach", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("approach departure", "Departure", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("departure approach", "Approach", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("departure departure", "Departure", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("clearance clearance", "Clearance", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("tower tower", "Tower", StringComparison.OrdinalIgnoreCase);
        return input;
    }

    /// <summary>
    /// Builds a frequency's display name in three steps. It normalises the raw name, adds or
    /// removes the service word for the frequency type, then runs the shared tail: de-duplicating,
    /// collapsing spaces, capitalising and restoring acronyms. Frequency types with no case below
    /// give an empty result.
    /// </summary>
    public static string ConvertFrequencyName(string name, Airport airport, CommDetails commDetails, Phraseology region, bool useTitleFormat)
    {
        string result = string.Empty;
        // The region only affects the clearance suffix.
        bool isFAA = region == Phraseology.FAA;

        //We remove the airports name and main redundant descriptions
        if (airport != null)
        {
            // A name that is just the airport's ICAO code is replaced by the airport's full name,
            // so "KJFK" becomes the stored name before the cleanup below.
            name = name == airport.icaoId ? airport.name : name;
        }
        // Everything is lowercased and "intl", "international", periods and slashes are removed.
        // Example trace: "JOHN F KENNEDY INTL" becomes "john f kennedy".
        name = name.ToLower().Replace("intl", string.Empty);
        name = name.ToLower().Replace(" intl", string.Empty);
        name = name.ToLower().Replace("international", string.Empty);
        name = name.ToLower().Replace(" international", string.Empty);
        name = name.ToLower().Replace(".", string.Empty);
        name = name.ToLower().Replace("/", string.Empty);
        name = name.ToLower().Replace("  ", " ");
        // Trailing spaces left by the removals go here, so the suffixes below are joined with
        // exactly one space.
        name = name.TrimEnd();

        Frequency freq = commDetails.frequency;
        switch (freq)
        {
                case Frequency.ATIS:
                    result = name + " Automated Terminal Information Service";
                    break;
                case Frequency.AWOS:
                    // The station subtype picks the spelled-out name; any other or missing subtype
                    // falls back to the general automated weather wording.
                    switch (commDetails.automatedStationType)
                    {
                        case "AWS":
                            result = name + " Automated Weather Information Service";
                            break;
                        case "AWI":
                            result = name + " Automated Weather Information Broadcast";
                            break;
                        case "ASOS":
                            result = name + " Automated Surface Observing System";
                            break;
                        default:
                            result = name + " Automated Weather Observing System";
                            break;
                    }

                    break;
                case Frequency.Clearance:
                    // Existing "clearance" or "delivery" words are removed first, so the single
                    // suffix for the region is not doubled.
                    name = name.ToLower().Replace("clearance", "");
                    name = name.ToLower().Replace("delivery", "");
                    result = isFAA ? name + " Clearance" : name + " Delivery";
                    break;
                case Frequency.Ground:
                    // Names supplied by operations are used verbatim, with no service word added
                    // or removed, for Ground, Tower, Departure and Approach.
                    if (commDetails.fromOperations)
                        result = name;
                    else
                    {
                        name = name.ToLower().Replace("ramp", string.Empty);
                        name = name.ToLower().Replace("ground", string.Empty);
                        // An apron frequency keeps its own name with no "Ground" suffix, since the
                        // apron wording already names the service.
                        if (!name.Contains("apron", StringComparison.OrdinalIgnoreCase))
                            result = name + " Ground";
                        else
                            result = name;
                    }

                    break;
                case Frequency.Tower:
                    if (commDetails.fromOperations)
                        result = name;
                    else
                    {
                        name = name.ToLower().Replace("control", string.Empty);
                        name = name.ToLower().Replace("tower", string.Empty);
                        result = name + " Tower";
                    }

                    break;
                case Frequency.Departure:
                    if (commDetails.fromOperations)
                        result = name;
                    else
                    {
                        name = name.ToLower().Replace("departure", string.Empty);
                        result = name + " Departure";
                    }

                    break;
                case Frequency.Approach:
                    if (commDetails.fromOperations)
                        result = name;
                    else
                    {
                        name = name.ToLower().Replace("approach", string.Empty);
                        result = name + " Approach";
                    }

                    break;
                case Frequency.ApproachDeparture:
                    // The title format always gives the full terminal radar approach control
                    // wording. Otherwise a name that already holds a service keyword is kept, and
                    // only bare names get " Approach".
                    if (useTitleFormat)
                        result = name + " Terminal Radar Approach Control";
                    else if (commDetails.fromOperations || name.Contains("approach") || name.Contains("radar") || name.Contains("director") ||
                             name.Contains("departure") || name.Contains("arrival") || name.Contains("control"))
                        result = name;
                    else
                        result = name + " Approach";
                    break;
                case Frequency.Center:
                    // The name is already lowercase from the cleanup above, so centre names pass
                    // through to the shared capitalisation unchanged.
                    result = name.ToLower();
                    break;
                case Frequency.FIS:
                    result = name;
                    break;
                case Frequency.Information:
                    // Only these two cases trim before appending, so removing the word cannot
                    // leave a double space before the suffix.
                    name = name.Replace("information", string.Empty).TrimEnd();
                    result = name + " Information";
                    break;
                case Frequency.Radio:
                case Frequency.FlightService:
                    name = name.Replace("radio", string.Empty).TrimEnd();
                    result = name + " Radio";
                    break;
                case Frequency.UNICOM:
                    // The display name comes from the broadcast frequency lookup keyed by the
                    // frequency value, with "UNICOM" used when no entry is found.
                    string displayName = FrequencyManagement.BroadcastFrequencies.TryGetDisplayName(commDetails.commValue, out string dn) ? dn : "UNICOM";
                    result = name + " " + displayName;
                    break;
        }

        // Runs even when no case matched, in which case every step works on the empty string.
        result = RemoveNameAnomalies(result);
        result = result.Replace("  ", " ");
        result = result.TrimEnd();
        result = StringUtilities.CapitalizeFirstLetterInAllWords(result);
        // Acronyms are restored last because capitalising every word would otherwise turn "UNICOM"
        // into "Unicom".
        result = RestoreAcronymCasing(result);

        return result;
    }

    public static string FormatAirportName(string airportNameRaw)
    {
        string result = ParseAirportName(airportNameRaw);
        // The text is lowercased first because ToTitleCase leaves words that are all uppercase as
        // they are. That title-casing lowers acronyms again, which is why RestoreAcronymCasing
        // follows.
        result = new CultureInfo("en-US", false).TextInfo.ToTitleCase(result.ToLower());
        result = RestoreAcronymCasing(result);

        // Random.Range with int bounds excludes the upper bound, so it gives 0 or 1, and "
        // airport" is appended about half the time to vary the wording.
        string voice = UnityEngine.Random.Range(0, 2) == 0 ? string.Empty : " airport";
        result += voice;

        return result;
    }

    public static string ParseAirportName(string airportNameRaw)
    {
        // Lowercasing before ToTitleCase is needed because all-uppercase words would otherwise be
        // kept as acronyms: "LONDON STANSTED INTL" becomes "London Stansted Intl".
        airportNameRaw = new CultureInfo("en-US", false).TextInfo.ToTitleCase(airportNameRaw.ToLower());
        // The spaced form comes first so the space before "Intl" goes with it; the bare form then
        // catches any "Intl" left in the name.
        airportNameRaw = airportNameRaw.Replace(" Intl", string.Empty);
        airportNameRaw = airportNameRaw.Replace("Intl", string.Empty);
        airportNameRaw = airportNameRaw.Replace("International", string.Empty);
        airportNameRaw = airportNameRaw.Replace(" International", string.Empty);
        airportNameRaw = airportNameRaw.Replace(" Rgnl", string.Empty);
        airportNameRaw = airportNameRaw.Replace("Rgnl", string.Empty);
        // Hyphens and slashes become spaces so split names read as separate words: "Dallas-Fort
        // Worth" becomes "Dallas Fort Worth".
        airportNameRaw = airportNameRaw.Replace("-", " ");
        airportNameRaw = airportNameRaw.Replace(" / ", " ");
        airportNameRaw = airportNameRaw.Replace("/", " ");
        airportNameRaw = airportNameRaw.Replace("Airport", "");
        // Acronyms are restored after title-casing: "EDWARDS AFB" becomes "Edwards Afb" and then
        // "Edwards AFB".
        airportNameRaw = RestoreAcronymCasing(airportNameRaw);
        return airportNameRaw;
    }

    public static string PointDecimal(Phraseology region)
    {
        // Spaces on both sides let the word replace a bare period inside a number with no extra
        // spacing step.
        return region == Phraseology.FAA ? " point " : " decimal ";
    }
}

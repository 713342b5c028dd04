/*
 * Turns speech transcripts, METAR reports and aviation data into display text and speakable text
 * for a radio-style simulation. Transcripts go through ParseSpeechTranscription, which chains
 * punctuation stripping, number-word conversion, table and WordConverter fixes, and digit joining.
 * LLM replies go the other way in ParseLLMResponse, which yields a digit-heavy text form and a
 * separately built word-heavy spoken form. METAR strings are split into space-separated chunks and
 * cut at RMK and at trend groups, then rendered by ParseMetarToAwos or ParseMetarToAtis; both
 * reuse the wind, visibility, present-weather and digit-speaking helpers near the end. The static
 * fields are only read, and two helpers draw from UnityEngine.Random, so their spoken forms vary
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using UnityEngine;
using WebSocketSharp;

public static partial class StringUtilities
{
    /// <summary>
    /// Maps lower-case number words to values. WordsToNumbers and ParseNumberWords look words up by
    /// key, while both ReplaceWordWithNumber overloads walk the entries in enumeration order and
    /// replace substrings. That is why "niner" is listed before "nine": replaced first it becomes
    /// "9" rather than "9r". Values of 100 and above are the multipliers that WordsToNumbers
    /// watches for.
    /// </summary>
    private static readonly Dictionary<string, int> NumberWords = new Dictionary<string, int>
    {
        {"zero", 0}, {"one", 1}, {"two", 2}, {"three", 3}, {"four", 4},
        {"five", 5}, {"six", 6}, {"seven", 7}, {"eight", 8},
        {"niner", 9}, {"nine", 9}, // give priority to niner
        {"ten", 10}, {"eleven", 11}, {"twelve", 12}, {"thirteen", 13}, {"fourteen", 14},
        {"fifteen", 15}, {"sixteen", 16}, {"seventeen", 17}, {"eighteen", 18}, {"nineteen", 19},
        {"twenty", 20}, {"thirty", 30}, {"forty", 40}, {"fifty", 50},
        {"sixty", 60}, {"seventy", 70}, {"eighty", 80}, {"ninety", 90},
        {"hundred", 100}, {"thousand", 1000}
    };
    
    /// <summary>
    /// Normalises one recognised utterance into the digit form the rest of the game parses.
    /// Punctuation goes before WordsToNumbers, so "two," still matches a number word, and "heading
    /// two seven zero" leaves that step as "heading 2 7 0 " with a trailing space. The caller's
    /// table and the WordConverter fixes then see digits rather than words, and the joining passes
    /// at the end work on the output of every earlier step.
    /// </summary>
    public static string ParseSpeechTranscription(string rawTranscription, SpeechConversionTable transcriptionErrorConverter)
    {
        string finalOutput = rawTranscription;
        // RemovePunctuation also joins digit groups separated only by spaces and deletes every
        // '.', so no decimal point from the raw transcript survives past this line.
        finalOutput = RemovePunctuation(finalOutput);
        // WordsToNumbers lower-cases every word and leaves a trailing space; every step after it
        // works on that form.
        finalOutput = WordsToNumbers(finalOutput);
        // The caller's table runs before the WordConverter fixes, so its substitutions see digits
        // rather than number words.
        finalOutput = transcriptionErrorConverter.ConvertSpeech(finalOutput);
        finalOutput = WordConverter.ConvertErroneousNumberWords(finalOutput);
        finalOutput = WordConverter.ConvertErroneousPhonetics(finalOutput);
        // Runs after the converters, so a digit word that they leave beside a real digit, as in "2
        // seven", becomes a digit too.
        finalOutput = RemoveWordNumbersNextToActualNumber(finalOutput);
        finalOutput = RemoveSpacesBetweenNumbersWithDecimal(finalOutput);
        finalOutput = RemoveLettersInMiddleOfDecimalNumber(finalOutput);
        return finalOutput;
    }

    /// <summary>
    /// Adds group separators to every whole number that does not directly follow a '.', so the
    /// fraction of a decimal is left alone: "1234.5 ft" becomes "1,234.5 ft", with the separator
    /// set by the current culture through "N0". A number is left as written when an exclude phrase
    /// both occurs in the input (ignoring case) and contains the number's digits. With the exclude
    /// phrase "Flight 1234", "flight 1234 at 5000" gives "flight 1234 at 5,000". int.Parse throws
    /// for digit runs beyond Int32 range.
    /// </summary>
    public static string FormatNumbersWithCommas(string input, List<string> excludeList = null)
    {
        excludeList ??= new List<string>(); // Initialize exclude list if not provided
        return Regex.Replace(input, @"(?<!\.)\b\d+\b", match =>
        {
            var matchedNumber = match.Value;
            // Check if the number is within any excluded phrase in the string
            if (excludeList.Any(excludePhrase => input.Contains(excludePhrase, StringComparison.OrdinalIgnoreCase) && excludePhrase.Contains(matchedNumber)))
            {
                return matchedNumber;
            }
            return int.Parse(matchedNumber).ToString("N0");
        });
    }

    /// <summary>
    /// Formats a seconds-into-week count as a day name plus hh:mm. For example, 97200 is day 1 with
    /// 10800 s left, printed as that day's name and "03:00Z". A negative input counts back from the
    /// end of the week: -3600 becomes 601200, which is day 6 at "23:00". The name comes from
    /// casting the index to PlayerData.SimDaysWeek or SimDaysWeekShort, so the member order of
    /// those enums decides which day is shown.
    /// </summary>
    public static string ZuluSecondsToTimeString(int zuluSeconds, bool longFormat = false)
    {
        // If seconds are negative. Add negative seconds from the length of a week
        if (zuluSeconds < 0) zuluSeconds = 604800 + zuluSeconds;
        //Gets how many days in to the cycle it is. 
        var daysOfWeek = Math.DivRem(zuluSeconds, 86400, out int todaysSeconds);
        // Rollover check - sunday, after saturday
        if (daysOfWeek == 8) daysOfWeek = 0;
        // The long form puts " Zulu" after the time; the short form appends "Z" with no space.
        if (longFormat)
        {
            return
                $"{(PlayerData.SimDaysWeek)daysOfWeek} {TimeSpan.FromSeconds(todaysSeconds):hh\\:mm} Zulu";
        }
        return
            $"{(PlayerData.SimDaysWeekShort)daysOfWeek} {TimeSpan.FromSeconds(todaysSeconds):hh\\:mm}Z";
    }

    /// <summary>
    /// Places a seconds-into-week value on a real date near utcNow and formats it as
    /// "yyyyMMdd_HHmm". Day 0 of the week count is compared with DayOfWeek, where Sunday is 0, and
    /// the date moves to the occurrence within three days of today. Example: 554400 s is day 6 at
    /// 10:00; with utcNow on a Sunday, delta 6 becomes -1, so the result is yesterday's date at
    /// 10:00.
    /// </summary>
    public static string ZuluSecondsToRfc3339String(int zuluSeconds, System.DateTime utcNow)
    {
        // 1️⃣ wrap into 0‥604 799 so both numbers are non‑negative
        zuluSeconds = ((zuluSeconds % 604_800) + 604_800) % 604_800;

        // The double modulo just above is needed because C# % keeps the dividend's sign: -3600 %
        // 604800 is -3600, and adding a week before taking % again gives 601200.
        int globalDayOfWeek = zuluSeconds / 86_400;
        int secondsOfDay = zuluSeconds % 86_400;

        int todayDow = (int)utcNow.DayOfWeek;

        // 2️⃣ signed shortest‑path distance fits in int ±3 days
        int delta = globalDayOfWeek - todayDow;
        // A gap of 4 to 6 days is shorter going the other way round the week, so it folds into
        // -3..-1, and -4..-6 folds into 1..3; a gap of exactly 3 keeps its sign.
        if (delta > 3) delta -= 7;
        if (delta < -3) delta += 7;

        // utcNow.Date drops today's time of day before the offset is applied, so only the week
        // position sets the hours and minutes.
        DateTime rfc3339Time = utcNow.Date.AddDays(delta).AddSeconds(secondsOfDay);
        return rfc3339Time.ToString("yyyyMMdd_HHmm");
    }

    /// <summary>
    /// Parses an exact "hh:mm" string into seconds since midnight, so "07:30" gives 27000.
    /// ParseExact throws FormatException for any other shape, such as "07:30:00".
    /// </summary>
    public static int TimeStringtoDaySeconds(string timeString)
    {
        return (int)TimeSpan.ParseExact(timeString, @"hh\:mm", CultureInfo.InvariantCulture).TotalSeconds;
    }
    /// <summary>
    /// Returns the UTC weekday of a Unix timestamp string, with Sunday as 0, and the seconds
    /// elapsed since Sunday 00:00 UTC of that week rather than since midnight. Monday 01:00 UTC
    /// gives (1, 90000). long.Parse throws on text that is not an integer.
    /// </summary>
    public static (int daysOfWeek, int todaysSeconds) UnixToWeekdayAndSeconds(string unixTime)
    {
        // Convert Unix timestamp to DateTime in UTC
        var utcDateTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(unixTime)).UtcDateTime;

        // Get the day of the week as an integer (0 = Sunday, 1 = Monday, ..., 6 = Saturday)
        int daysOfWeek = (int)utcDateTime.DayOfWeek;

        // Calculate the start of the week
        DateTime startOfDay = utcDateTime.AddDays(-daysOfWeek).Date;

        // Calculate the number of seconds since the start of the week
        TimeSpan timeSinceMidnight = utcDateTime - startOfDay;
        // The cast truncates; a week holds at most 604799 s, well inside int.
        int todaysSeconds = (int)timeSinceMidnight.TotalSeconds;

        return (daysOfWeek, todaysSeconds);
    }

    /// <summary>
    /// Replaces number words with digits, word by word, and returns the words joined by single
    /// spaces, all lower case, with a trailing space. A run of plain number words becomes separate
    /// digits ("one two" gives "1 2 "). A run that contains "hundred" or "thousand" is added up as
    /// one value ("three hundred and five" gives "305 "). Any non-number word ends the current run.
    /// </summary>
    public static string WordsToNumbers(string input)
    {
        var words = ReturnWordsInStringAsList(input);
        var sb = new StringBuilder();
        var numberSpan = new List<string>();
        // hasMultiplier is shared with the local FlushSpan; it decides both whether "and" is
        // swallowed and whether the run is added up.
        var hasMultiplier = false;   // saw hundred/thousand in this span?

        // Writes out the pending run and resets the run state. It must run before a non-number
        // word is appended and once more after the loop, or digits would come out of order or be
        // lost.
        void FlushSpan()
        {
            if (numberSpan.Count == 0) return;

            // if we saw hundred or thousand, try to merge the full span
            if (hasMultiplier)
            {
                // Every word in numberSpan is a NumberWords key, so ParseNumberWords sees only
                // known words here; "two thousand five hundred" adds up to 2500.
                int merged = ParseNumberWords(string.Join(" ", numberSpan));
                if (merged >= 0)                              // fully recognised
                {
                    sb.Append(merged);
                    sb.Append(" ");
                    numberSpan.Clear();
                    hasMultiplier = false;
                    return;
                }
                // merge failed – fall through to original logic
            }

            // otherwise push individual digits as before
            foreach (var w in numberSpan)
            {
                // With no multiplier each word is emitted on its own, so "twenty five" gives "20 5
                // " rather than 25.
                sb.Append(NumberWords[w]);
                sb.Append(" ");
            }
            numberSpan.Clear();
            hasMultiplier = false;
        }

        foreach (var word in words)
        {
            // This lower-cased form is what gets written, so non-number words also come back in
            // lower case.
            string w = word.ToLower();

            // keep “and” only if the other piece still holds a multiplier
            if (w == "and" && hasMultiplier) { /* ← do nothing: span stays open */ }

            else if (NumberWords.ContainsKey(w))
            {
                numberSpan.Add(w);
                // Only hundred and thousand reach 100, so the flag marks a run that should be
                // added up.
                if (NumberWords[w] >= 100) hasMultiplier = true;   // hundred/thousand seen
            }

            else
            {
                // Anything else, including "and" when no multiplier is pending, closes the run:
                // "one and two" gives "1 and 2 ".
                FlushSpan();
                sb.Append(w);
                sb.Append(" ");
            }
        }

        FlushSpan();                       // flush tail
        return sb.ToString();
    }

    /// <summary>
    /// Adds up number words split on spaces and hyphens, and returns -1 as soon as a part is not a
    /// NumberWords key. current holds the group below a thousand and total holds the finished part:
    /// "three hundred ninety two" goes 3, 300, 390, 392.
    /// </summary>
    private static int ParseNumberWords(string phrase)
    {
        var parts = phrase.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
        int total = 0, current = 0;
        foreach (var part in parts)
        {
            if (NumberWords.TryGetValue(part, out int value))
            {
                if (value == 100)
                {
                    // hundred scales the pending group in place, so "five hundred" turns 5 into
                    // 500 before later words add to it.
                    current *= value;
                }
                else if (value == 1000)
                {
                    // thousand moves the scaled group into total and starts a new group, so "two
                    // thousand" adds 2000 and leaves current at 0.
                    total += current * value;
                    current = 0;
                }
                else
                {
                    if (current >= 20)        // allow “three hundred ninety two”
                        current += value;     // don’t carry 390 to thousands
                    else
                    {
                        // Below 20, a new word banks the old group into total and starts a fresh
                        // group.
                        total += current;
                        current = value;
                    }
                }
            }
            else
            {
                return -1;
            }
        }
        total += current;
        return total;
    }

    /// <summary>
    /// Estimates speaking time at 0.05 s per character, so a 40-character line gives 2 s. The debug
    /// flag in CommonData short-circuits this to 0.
    /// </summary>
    public static float CalculateSpokenDelayForStringSeconds(string input, CommonData commonData)
    {
        if (commonData.DebugData.SkipOffFrequencyMessageDelays) { return 0; }
        return input.Length * 0.05f;
    }

    /// <summary>
    /// Spells out a whole number only when "o'clock" or "oclock" follows it, with optional spaces
    /// between: "3 o'clock" gives "three o'clock", while "3 miles" is untouched. Only the digits
    /// are replaced.
    /// </summary>
    public static string NumberInputToWordsForOClock(string input)
    {
        return Regex.Replace(input, @"\b\d+(?=\s*o'?clock\b)", match =>
        {
            var wholeNumber = match.Value;
            string words = default;

            if (wholeNumber.Length > 0)
            {
                // int.Parse throws for digit runs beyond Int32 range.
                var intPart = int.Parse(wholeNumber);
                words += NumberToWords(intPart);
            }

            return words;
        });
    }

    /// <summary>
    /// Spells out the whole part of a number that precedes "feet" or "ft" when it has three or more
    /// digits, so "2500 feet" gives "two thousand five hundred feet" and "50 ft" stays in digits. A
    /// decimal part stays in digits after a space and a point: "1500.5 ft" gives "one thousand five
    /// hundred .5 ft".
    /// </summary>
    public static string NumberInputToWordsForFeet(string input)
    {
        // Remove commas only inside a number
        input = Regex.Replace(input, @"(?<=\d),(?=\d)", "");

        // Because commas go first, "12,500 feet" is matched whole and becomes "twelve thousand
        // five hundred feet". The comma pass covers the whole string, not only numbers before
        // feet.
        return Regex.Replace(input, @"\d+(\.\d+)?(?=\s*(feet|ft)\b)", match =>
        {
            // Split the number into integer and decimal parts if a decimal exists
            var parts = match.Value.Split('.');
            var wholeNumber = parts[0];
            var decimalNumber = parts.Length > 1 ? parts[1] : null;

            string words = default;

            // Three digits is the cut-off: "100 ft" is spelled out, while "99 ft" stays in digits.
            if (wholeNumber.Length >= 3)
            {
                var intPart = int.Parse(wholeNumber);
                words += NumberToWords(intPart); // Convert the integer part to words
            }
            else
            {
                words += wholeNumber;
            }

            // If there was a decimal number, convert the decimal part to words as well
            if (decimalNumber != null)
            {
                words += " ." + decimalNumber;
            }

            return words;
        });
    }

    /// <summary>
    /// Does the same conversion as the feet variant, but for every digit run in the string,
    /// including digits inside words. Commas are not removed first, so the digit groups on either
    /// side of a comma are matched separately.
    /// </summary>
    public static string NumberInputToWords(string input)
    {
        // Match any number in the string (including decimals)
        return Regex.Replace(input, @"\d+(\.\d+)?", match =>
        {
            // Split the number into integer and decimal parts if a decimal exists
            var parts = match.Value.Split('.');
            var wholeNumber = parts[0];
            var decimalNumber = parts.Length > 1 ? parts[1] : null;

            string words = default;

            if (wholeNumber.Length >= 3)
            {
                var intPart = int.Parse(wholeNumber);
                words += NumberToWords(intPart); // Convert the integer part to words
            }
            else
            {
                words += wholeNumber;
            }
            
            // If there was a decimal number, convert the decimal part to words as well
            if (decimalNumber != null)
            {
                words += " ." + decimalNumber;
            }

            return words;
        });
    }
    
    // Common function to handle both FAA and ICAO phraseology
    public static TextSpeakPhrase GetFormattedAltRestriction(TextSpeakPhrase tsFix,
        Waypoint.AltitudeRestriction altitudeRestrictionType, int altRestrictionLower, int altRestrictionUpper,
        int transAlt, Phraseology region, bool useMeters = false)
    {
        // Get altitude values
        var altRestrictionArgLower =
            ReturnAltitudeDynamic(altRestrictionLower, transAlt, region, out _, false, useMeters);
        // Both bounds are rendered up front with parseAsSimpleNumbers false, so each gets
        // ReturnAltitudeDynamic's full spoken form: a flight level, feet, or metres when useMeters
        // is set. The discarded out value is whether the altitude is below the transition. The FAA
        // feet wording picks between two styles at random.
        var altRestrictionArgUpper =
            ReturnAltitudeDynamic(altRestrictionUpper, transAlt, region, out _, false, useMeters);

        // Base phrase construction
        tsFix.text = ", cross " + tsFix.text;
        // The fix phrase gets its prefix here and is then put in front of the chosen altitude
        // phrase. For an at-lower restriction of 5000 ft under FAA rules, the text is ", cross FIX
        // at 5,000".
        tsFix.speak = ", cross " + tsFix.speak;

        // Restriction-specific text
        switch (altitudeRestrictionType)
        {
            // AboveUpper uses the upper bound, AtLower and BelowLower use the lower bound, and
            // WithinUpperLower joins both as "between lower and upper". The object returned is the
            // altitude phrase with the fix text in front.
            case Waypoint.AltitudeRestriction.AboveUpper:
                altRestrictionArgUpper.text = tsFix.text + " above " + altRestrictionArgUpper.text;
                altRestrictionArgUpper.speak = tsFix.speak + " above " + altRestrictionArgUpper.speak;
                return altRestrictionArgUpper;
            case Waypoint.AltitudeRestriction.AtLower:
                altRestrictionArgLower.text = tsFix.text + " at " + altRestrictionArgLower.text;
                altRestrictionArgLower.speak = tsFix.speak + " at " + altRestrictionArgLower.speak;
                return altRestrictionArgLower;
            case Waypoint.AltitudeRestriction.BelowLower:
                altRestrictionArgLower.text = tsFix.text + " below " + altRestrictionArgLower.text;
                altRestrictionArgLower.speak = tsFix.speak + " below " + altRestrictionArgLower.speak;
                return altRestrictionArgLower;
            case Waypoint.AltitudeRestriction.WithinUpperLower:
                altRestrictionArgLower.text = tsFix.text + " between " + altRestrictionArgLower.text;
                altRestrictionArgLower.speak = tsFix.speak + " between " + altRestrictionArgLower.speak;
                altRestrictionArgLower.text = altRestrictionArgLower.text + " and " + altRestrictionArgUpper.text;
                altRestrictionArgLower.speak = altRestrictionArgLower.speak + " and " + altRestrictionArgUpper.speak;
                return altRestrictionArgLower;
        }
        // Any other restriction value returns default; by then tsFix already carries its ", cross
        // " prefix.
        return default;
    }
    
/// <summary>
/// Spells an integer in words, with "and" before a final part under 100 whenever a larger part
/// comes before it. For example, 105 gives "one hundred and five", 2019 gives "two thousand and
/// nineteen", and 1500 gives "one thousand five hundred". Tens and units are hyphenated
/// ("forty-two"), 0 is "zero" and negatives get "minus ". Millions, thousands and hundreds recurse
/// on the quotient, so 250000 gives "two hundred and fifty thousand".
/// </summary>
public static string NumberToWords(int number)
    {
        if (number == 0)
            return "zero";

        if (number < 0)
            return "minus " + NumberToWords(Math.Abs(number));

        // Each scale adds a trailing space; the final Trim removes the last one.
        string words = "";

        if (number / 1000000 > 0)
        {
            words += NumberToWords(number / 1000000) + " million ";
            number %= 1000000;
        }

        if ((number / 1000) > 0)
        {
            words += NumberToWords(number / 1000) + " thousand ";
            number %= 1000;
        }

        if ((number / 100) > 0)
        {
            words += NumberToWords(number / 100) + " hundred ";
            number %= 100;
        }

        if (number > 0)
        {
            // words is non-empty only when a million, thousand or hundred part has been written,
            // which is exactly when "and " goes in.
            if (words != "")
                words += "and ";

            // Both tables start at index 0 so the digit can index them directly; numbers below 20
            // take the units branch, so only tens[2] and up are read.
            var units = new[] { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
                "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
            var tens = new[] { "zero", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

            if (number < 20)
                words += units[number];
            else
            {
                words += tens[number / 10];
                if ((number % 10) > 0)
                    words += "-" + units[number % 10];
            }
        }

        return words.Trim();
    }
    
    /// <summary>
    /// Trims the input, joins digits separated only by whitespace, then deletes . , - ' / ! ? $ :
    /// and \ everywhere. "1 2 1.5" becomes "1215" and "o'clock" becomes "oclock". Spaces that are
    /// not between digits are kept.
    /// </summary>
    public static string RemovePunctuation(string input)
    {
        return RemoveSpacesBetweenNumbers(input.Trim()).Replace(".", string.Empty).Replace(",", string.Empty)
            .Replace("-", string.Empty).Replace("'", string.Empty).Replace("/", string.Empty).Replace("!", string.Empty)
            .Replace("?", string.Empty).Replace("$", string.Empty).Replace(":", string.Empty).Replace("\\", string.Empty);
    }
    
    /// <summary>
    /// Uses the same removal set as RemovePunctuation, but keeps a '.' that has a digit directly on
    /// both sides. "heading 2 7 0, speed 2.5!" becomes "heading 270 speed 2.5".
    /// </summary>
    public static string RemovePunctuationPreserveDecimals(string input)
    {
        // Step 1: Initial cleanup (trim + your existing space-between-digits logic)
        string result = input;
        result = result.Trim();
        result = RemoveSpacesBetweenNumbers(result);
        
        // Step 2: Smartly preserve decimal points
        StringBuilder sb = new StringBuilder(result.Length);

        // Scanning by index lets each '.' look at both neighbours in the space-joined text; a
        // leading or trailing '.' fails the bounds check and is dropped.
        for (int i = 0; i < result.Length; i++)
        {
            char c = result[i];

            // Check for context-sensitive '.'
            if (c == '.' && 
                i > 0 && i < result.Length - 1 && 
                char.IsDigit(result[i - 1]) && 
                char.IsDigit(result[i + 1]))
            {
                // Keep this decimal
                sb.Append(c);
            }
            else
            {
                // If it's not a preserved '.', and it IS in your removal set,
                // we skip appending it.
                if (c == '.' ||
                    c == ',' ||
                    c == '-' ||
                    c == '\'' ||
                    c == '/' ||
                    c == '!' ||
                    c == '?' ||
                    c == '$' ||
                    c == ':' ||
                    c == '\\')
                {
                    // skip removal chars
                    continue; 
                }

                // else it's safe to append
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Removes hyphens and all whitespace and upper-cases with the invariant culture, so "vh-abc"
    /// and "VH ABC" both give "VHABC". Null and empty give an empty string.
    /// </summary>
    public static string NormalizeRegistration(string registration)
    {
        if (string.IsNullOrEmpty(registration))
            return string.Empty;

        var sb = new StringBuilder(registration.Length);
        foreach (char c in registration)
        {
            if (c == '-' || char.IsWhiteSpace(c))
                continue;

            sb.Append(char.ToUpperInvariant(c));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Drops a trailing facility word such as "Tower" or "Approach", compared ignoring case against
    /// facilityTypeSuffixWords: "City Approach" gives "City". A name with no inner space, or whose
    /// last word is not in the list, comes back exactly as passed, trailing spaces included.
    /// </summary>
    public static string StripFacilityTypeWord(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;

        var trimmed = name.TrimEnd();
        int lastSpace = trimmed.LastIndexOf(' ');
        // lastSpace 0 means the only space is a leading one, as in " Tower"; treating that like a
        // single word stops an empty name from being returned.
        if (lastSpace <= 0)
            return name;

        string lastWord = trimmed[(lastSpace + 1)..];
        foreach (var suffix in facilityTypeSuffixWords)
        {
            if (string.Equals(lastWord, suffix, StringComparison.OrdinalIgnoreCase))
            {
                // Spaces before the removed word are trimmed as well, so "City  Tower" gives
                // "City".
                return trimmed[..lastSpace].TrimEnd();
            }
        }

        return name;
    }
    
    public static string RemoveSpaces(string input)
    {
        // Pre-clean pass to trim off the leading and trailing spaces from input
        // This also handles the cases of things like "2 5, 4 1 8" by first converting it to "25,418" by removing the space preceded by a number and succeded by a number first
        // Then it will go on to be stripped of spaces when the replace (" ", string.Empty) gets it in the next pass
        return RemoveSpacesBetweenNumbers(input.Trim()).Replace(" ", string.Empty);
    }

    /// <summary>
    /// Lower-cases first, then strips punctuation and every space, giving a compact key: "Runway 2
    /// 7, Left!" becomes "runway27left".
    /// </summary>
    public static string RemovePunctuationAndSpaces(string input)
    {
        input = input.ToLower();
        input = RemovePunctuation(input);
        input = RemoveSpaces(input);
        return input;
    }

    // This must be run last as it also adds lower case
    public static string ReturnParseReadyString(string input)
    {
        // Lower-cases, drops commas and hyphens and turns " point " into '.', then removes any '.'
        // that is not between two digits: "121 point 5." becomes "121.5". " point " needs a space
        // on both sides, so "point" at the very start or end is kept.
        input = input.ToLower();
        input = input.Replace(",", "");
        input = input.Replace(" point ", ".");
        input = input.Replace("-", string.Empty);
        input = RemoveDecimalsNotWithinDigits(input);
        return input;
    }

    /// <summary>
    /// True when every character is an ASCII '0'-'9'. An empty string is true, and '-' or '.' makes
    /// the result false.
    /// </summary>
    public static bool ReturnIsOnlyDigits(string input)
    {
        var value = input;
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (ch < '0' || ch > '9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rewrites a runway identifier for reading: "27L" gives "27 Left", and with addSpaces it gives
    /// "2 7  Left" (each digit followed by a space, then the extra space added here). Every
    /// occurrence of the collected digit string is replaced. The side letter is checked on the
    /// original input, after which every 'L', 'R' or 'C' in the builder is expanded.
    /// </summary>
    public static string ParseSpokenRunway(string input, bool addSpaces = false)
    {
        if (input.IsNullOrEmpty())
            return input;

        // ReturnNumbersInString keeps digits only, so an identifier with no digits comes back
        // unchanged.
        string onlyNumbersStr = ReturnNumbersInString(input, false);
        if (string.IsNullOrEmpty(onlyNumbersStr))
            return input;

        string modifiedNumbersStr = onlyNumbersStr;
        if (addSpaces)
        {
            modifiedNumbersStr = AddSpacesBetweenCharacters(modifiedNumbersStr);
        }

        StringBuilder replacedString = new StringBuilder(input);
        // Replace only the digits portion with the (possibly space-padded) version
        replacedString.Replace(onlyNumbersStr, modifiedNumbersStr + " ");

        // Check suffixes on the ORIGINAL input, not on replacedString
        if (input.EndsWith("L"))
        {
            replacedString.Replace("L", "Left");
        }

        if (input.EndsWith("R"))
        {
            replacedString.Replace("R", "Right");
        }

        if (input.EndsWith("C"))
        {
            replacedString.Replace("C", "Center");
        }

        // Remove trailing space from "35L " or "35C " etc.
        return replacedString.ToString().TrimEnd();
    }

    /// <summary>
    /// Pairs the raw procedure name, used as text, with WordConverter's spoken form; waypointCoord
    /// is passed through to that conversion. A name shorter than two characters is logged and
    /// returned as both text and speech without conversion.
    /// </summary>
    public static TextSpeakPhrase ParseProcedureName(string nameRaw, CommonData commonData, WorldCoordinate waypointCoord = default)
    {
        if (nameRaw.Length < 2)
        {
            EventLogger.Log("[Utility] ParseProcedureName: Trying to parse procedure name " + nameRaw + " but it is too short!", true);
            return new TextSpeakPhrase(nameRaw, nameRaw);
        }
        var name = nameRaw;
        var nameString = WordConverter.ConvertProcedureName(name, commonData, waypointCoord);
        var textString = new TextSpeakPhrase( nameRaw, nameString);
        return textString;
    }

    /// <summary>
    /// Builds five spellings for each approach: the text name, the spoken name, the spoken name
    /// without "runway", and the text and spoken names without dashes. Entries can repeat, for
    /// example when a name has no dash. Listing the same Approach twice makes Dictionary.Add throw
    /// ArgumentException.
    /// </summary>
    public static Dictionary<Approach, List<string>> ParseAndReturnApproachNameVariants(List<Approach> approaches, CommonData commonData, Phraseology region = Phraseology.FAA)
    {
        var procedureVariations = new Dictionary<Approach, List<string>>();
        foreach (var approach in approaches)
        {
            procedureVariations.Add(approach, new List<string>());
            var parsedProcedureName = ParseApproachProcedureNameFacilities(approach.approachType, approach.approachSuffix,
                approach.runwayIdentifier, commonData.PhoneticAlphabet, region);
            
            // Add the text and spoken versions
            procedureVariations[approach].Add(parsedProcedureName.text);
            procedureVariations[approach].Add(parsedProcedureName.speak);
            
            // Add a new entry for the same runway approach, joined in 1
            var parsedJoinedRunway = parsedProcedureName.speak.Replace("runway", "");
            // Removing "runway" leaves two spaces where it stood, and one Replace collapses them:
            // "ILS runway 27 Left " becomes "ILS 27 Left ".
            parsedJoinedRunway = parsedJoinedRunway.Replace("  ", " ");
            procedureVariations[approach].Add(parsedJoinedRunway);
            
            // Do a version of the text without dashes
            var sTemp = parsedProcedureName.text.Replace("-", "");
            procedureVariations[approach].Add(sTemp);
            
            // Do a version of the spoken name without dashes
            sTemp = parsedProcedureName.speak.Replace("-", "");
            procedureVariations[approach].Add(sTemp);
        }

        return procedureVariations;
    }
    
    /// <summary>
    /// Builds the display and spoken names of an approach from its type, optional suffix and
    /// runway. With FAA wording, type "ILS", no suffix and runway "27L" give text "ILS 27L" and
    /// speech "ILS runway 27 Left ". ICAO inserts " approach runway" into both forms, giving "ILS
    /// approach runway 27L" and "ILS approach runway 27 Left ". A suffix follows a dash in the text
    /// and is spoken right after the type.
    /// </summary>
    public static TextSpeakPhrase ParseApproachProcedureNameFacilities(string procedureType, string procedureSuffix, string procedureRunway,
        PhoneticAlphabet phoneticAlphabet, Phraseology region = Phraseology.FAA)
    {
        // Get the procecure name
        var runwayNumber = string.Empty;
        var runwaySide = string.Empty;
        var approachText = string.Empty;
        var runwaySideSpeak = string.Empty;
        // The side letter is the first non-digit after the first digit: "27L" gives L and "09C"
        // gives C. Any other character there stops the scan with no side.
        if (procedureRunway != "")
        {
            bool foundDir = false;
            for (int i = 0; i < procedureRunway.Length; i++)
            {
                if (char.IsDigit(procedureRunway[i]))
                {
                    foundDir = true;
                }
                else if (foundDir)
                {
                    char c = procedureRunway[i];
                    if (c == 'L')
                    {
                        runwaySide = "L";
                        runwaySideSpeak = " Left ";
                        break;
                    }
                    else if (c == 'R')
                    {
                        runwaySide = "R";
                        runwaySideSpeak = " Right ";
                        break;
                    }
                    else if (c == 'C')
                    {
                        runwaySide = "C";
                        runwaySideSpeak = " Center ";
                        break;
                    }
                    else
                    {
                        break; // invalid string if leftover is "G"/"D" but we haven't found L/R
                    }
                }
            }
            // runwayNumber keeps every digit of the identifier, so leading zeros survive: "09L"
            // gives "09".
            runwayNumber = ReturnNumbersInString(procedureRunway);
        }
        
        // If the procedure has a suffix, speak the suffix after the procedure type
        if (!string.IsNullOrEmpty(procedureSuffix))
        {
            // If the suffix holds numbers, use those as the runway number
            if (ReturnHasNumbersInString(procedureSuffix))
            {
                // A suffix's digits replace the runway digits in both text and speech below, and
                // are also spoken right after the type.
                runwayNumber = ReturnNumbersInString(procedureSuffix);
                approachText = $" {runwayNumber}";
            }
            // Or a letter
            else
            {
                // A letter suffix is looked up exactly as given; a miss is logged and the suffix
                // is spoken as written.
                if (!phoneticAlphabet.Alphabet.TryGetValue(procedureSuffix, out var secondaryRunway))
                {
                    EventLogger.Log("[Utility] ParseApproachProcedureNameFacilities: no phonetic mapping for suffix '" + procedureSuffix + "'", true);
                    secondaryRunway = procedureSuffix;
                }
                approachText = $" {secondaryRunway}";
            }
        }
        
        // Only these three type codes are renamed; any other type string is used verbatim in both
        // forms.
        switch (procedureType)
        {
            case "RNAV":
                procedureType = "R-NAV";
                break;
            case "LOCALIZER":
                procedureType = "Localizer";
                break;
            case "LOCALIZER_BACK_COURSE":
                procedureType = "Localizer Backcourse";
                break;
        }
        
        // An empty runway or "00" makes isStandard false, which drops the runway number and both
        // runway words from text and speech.
        bool isStandard = procedureRunway != "" && procedureRunway != "00";
        string procedureRunwayAndSideText = isStandard ? $" {runwayNumber}{runwaySide}" : string.Empty;
        string procedureRunwayAndSideSpeak = isStandard ? $" {runwayNumber}{runwaySideSpeak}" : string.Empty;
        string procedureApproach;
        string procedureRunwayWord;
        if (region == Phraseology.ICAO)
        {
            procedureApproach = isStandard ? " approach runway" : string.Empty;
            procedureRunwayWord = isStandard ? " approach runway" : string.Empty;
        }
        else
        {
            procedureApproach = string.Empty;
            procedureRunwayWord = isStandard ? " runway" : string.Empty;
        }
        
        string[] arrTextList =
        {
            string.IsNullOrEmpty(procedureSuffix)
                ? $"{procedureType}{procedureApproach}{procedureRunwayAndSideText}"
                : $"{procedureType}-{procedureSuffix}{procedureApproach}{procedureRunwayAndSideText}"
        };

        var textString = $"{string.Join("", arrTextList)}";
        var spokenString = $"{procedureType}{approachText}{procedureRunwayWord}{procedureRunwayAndSideSpeak}";
        var textResponse = new TextSpeakPhrase(textString, spokenString);

        return textResponse;
    }

    /// <summary>
    /// Drops one leading '0' for every region except ICAO: "09" gives "9" and "00" gives "0", while
    /// ICAO keeps "09". Null or empty input is logged and returned as is.
    /// </summary>
    public static string RunwayRemoveLeadingZeroForRegion(string input, Phraseology region)
    {
        if (string.IsNullOrEmpty(input))
        {
            EventLogger.Log($"[Utility] RunwayRemoveLeadingZeroForRegion: empty runway ID received | region={region}", true);
            return input;
        }

        if (region == Phraseology.ICAO) { return input; }
        if (input[0] != '0') { return input; }
        return input.Remove(0, 1);
    }

    /// <summary>
    /// Looks only at letters, so a string with none ("", "123") counts as both all-upper and
    /// all-lower.
    /// </summary>
    public static bool GetStringAllUpper(string input)
    {
        for (var i = 0; i < input.Length; i++)
        {
            if (char.IsLetter(input[i]))
            {
                if (!char.IsUpper(input[i])) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Mirror of GetStringAllUpper: returns false at the first upper-case letter, so letters
    /// without case also pass.
    /// </summary>
    public static bool GetStringAllLower(string input)
    {
        for (var i = 0; i < input.Length; i++)
        {
            if (char.IsLetter(input[i]))
            {
                if (char.IsUpper(input[i])) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A ".000" anywhere is cut to ".0", so "118.000" gives "118.0". Otherwise every trailing '0'
    /// character is removed: "121.50" and "121.500" both give "121.5".
    /// </summary>
    public static string RemoveAllButOneTrailingZero(string input)
    {
        if (input.Contains(".000")) return input.Replace(".000", ".0");
        return RemoveAllTrailingZeros(input);
    }

    public static string RemoveAllTrailingZeros(string input)
    {
        return input.TrimEnd('0');
    }

    // This removes the "extras" that can happen from string concatenation
    public static string RemoveCommaAnomalies(string input)
    {
        // Step 1: Replace any occurrences of ".," or ",." with just ","
        input = input.Replace(".,", ",");
        // Each Replace is one left-to-right pass in a fixed order. "climb, , maintain 5000 ,"
        // becomes "climb, maintain 5000," here, and the end fix-up below makes it "climb, maintain
        // 5000.".
        input = input.Replace(",,", ",");
        input = input.Replace(", ,", ",");
        input = input.Replace(" ,", ",");
        input = input.Replace(". .", ".");
        input = input.Replace("..", ".");

        // Step 2: Remove stray characters at the beginning or end
        // Remove from the beginning if it starts with a comma, then if it starts with a space
        if (input.StartsWith(',')) input = input.Remove(0, 1);
        // One leading comma and then one leading space are removed, in that order, so ", text"
        // loses both.
        if (input.StartsWith(' ')) input = input.Remove(0, 1);

        // Remove from the end if it ends with a space
        if (input.EndsWith(' ')) input = input.Remove(input.ToCharArray().Length - 1);

        if (input.EndsWith(',')) // If it ends with a comma, replace it with a period
        {
            var chars = input.ToCharArray();
            chars[^1] = '.';
            input = new string(chars);
        }

        return input;
    }

    /// <summary>
    /// Nine is spoken "niner". Any non-digit, including a space or '.', is logged as an error and
    /// read as "zero".
    /// </summary>
    public static string ToSpokenNumber(char c)
    {
        switch (c)
        {
            case '1': return "one";
            case '2': return "two";
            case '3': return "three";
            case '4': return "four";
            case '5': return "five";
            case '6': return "six";
            case '7': return "seven";
            case '8': return "eight";
            case '9': return "niner";
            case '0': return "zero";

            default:
                EventLogger.LogError($"Illegal character seen, returning 'zero' {c}");
                return "zero";
        }
    }

    /// <summary>
    /// Puts a dash in front; ConvertToVocabulary uses it to join spoken digits.
    /// </summary>
    private static string Hyphenate(string strIn)
    {
        return String.Format("-{0}", strIn);
    }

    // Removes dashes to make one long uninterrupted string
    private static string RemoveDuplicateDashes(string strIn)
    {
        // Collapses each run of dashes to one and passes other characters through: "A--one---two"
        // gives "A-one-two".
        char dashChar = '-';
        bool lastWasDash = false;
        string strOut = "";
        foreach (char ch in strIn.ToCharArray())
        {
            if (ch == dashChar)
            {
                if (lastWasDash) continue; //don't add dash if last one
                lastWasDash = true;
            }
            else
            {
                lastWasDash = false;
            }

            strOut = String.Format("{0}{1}", strOut, ch);
        }

        return strOut;
    }

    /// <summary>
    /// Turns a label into one dash-joined token. Each digit becomes its spoken word, whitespace
    /// becomes a dash, letters and dashes are kept, and other symbols are dropped, as is anything
    /// in parentheses. "12AB" gives "one-two-A-B", because every letter after the first digit gets
    /// a dash in front, and "A 1" gives "A-one". Null or empty input returns null.
    /// </summary>
    public static string ConvertToVocabulary(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;

        var trimmedText = text.Trim();
        bool bInNumber = false;
        bool bInComment = false;
        bool bFirstCharacter = true;
        char chLast = ' ';
        var outText = "";
        foreach (char ch in trimmedText.ToCharArray())
        {
            if (bInComment)
            {
                if (ch == ')') //end of comment
                {
                    bInComment = false;
                }
            }
            else
            {
                // chLast is set before the whitespace test, so it holds the current character
                // there and every whitespace appends a dash; RemoveDuplicateDashes collapses the
                // runs at the end.
                chLast = ch;
                if (Char.IsNumber(ch))
                {
                    bInNumber = true;
                    string chDigit = Hyphenate(ToSpokenNumber(ch));
                    // Only a digit that is the very first character goes in without a leading
                    // dash.
                    if (bFirstCharacter)
                    {
                        chDigit = ToSpokenNumber(ch);
                        bFirstCharacter = false;
                    }

                    outText = String.Format("{0}{1}", outText, chDigit);
                }
                else if (Char.IsWhiteSpace(ch))
                {
                    if (chLast != '-')
                    {
                        outText = String.Format("{0}-", outText);
                        chLast = '-';
                    }
                }
                else
                {
                    bFirstCharacter = false;
                    if (Char.IsLetter(ch) || ch == '-')
                    {
                        // bInNumber is never reset, so once a digit has been seen every later
                        // letter or dash gets a dash in front.
                        if (bInNumber)
                        {
                            outText = String.Format("{0}-{1}", outText, ch);
                        }
                        else
                        {
                            outText = String.Format("{0}{1}", outText, ch);
                        }
                    }
                    else if (ch == '(')
                    {
                        // Everything up to the next ')' is dropped, and an unclosed '(' drops the
                        // rest of the text.
                        bInComment = true;
                    }
                }
            }
        }

        return RemoveDuplicateDashes(outText);
    }

    /// <summary>
    /// Speaks a flight identifier with single spaces between fragments. Letters become phonetic
    /// words, and each digit run is grouped for FAA or spelled digit by digit otherwise. "AB123"
    /// gives "alpha bravo 1 twenty-three" under FAA and "alpha bravo 1 2 3" under ICAO. Characters
    /// that are neither letters nor digits are skipped, and where grouping keeps digits they stay
    /// as numerals.
    /// </summary>
    public static string ParseFlightNumberToSpoken(string input, Phraseology region)
    {
        if (string.IsNullOrEmpty(input))
        {
            EventLogger.Log($"[Utility] ParseFlightNumberToSpoken: empty input received | region={region}", true);
            return input;
        }

        var spokenFlightNumberBuilder = new StringBuilder();
        var numberOfCharacters = input.Length;
        int characterIndex = 0;

        while (characterIndex < numberOfCharacters)
        {
            char character = input[characterIndex];

            if (char.IsLetter(character))
            {
                AppendSpokenFragment(spokenFlightNumberBuilder, ConvertToPhonetic(character));
                characterIndex++;
                continue;
            }

            if (!char.IsDigit(character))
            {
                characterIndex++;
                continue;
            }

            int digitStartIndex = characterIndex;
            // The inner loop consumes the whole digit run, so characterIndex already points past
            // it when the outer loop goes on.
            while (characterIndex < numberOfCharacters && char.IsDigit(input[characterIndex]))
            {
                characterIndex++;
            }

            string digits = input.Substring(digitStartIndex, characterIndex - digitStartIndex);

            AppendSpokenFragment(
                spokenFlightNumberBuilder,
                region == Phraseology.FAA
                    ? ReturnDigitsAsGroupForm(digits)
                    : ReturnDigitsAsSeparateCharacters(digits)
            );
        }

        return spokenFlightNumberBuilder.ToString();
    }

    /// <summary>
    /// Joins fragments with a single space and skips null or empty ones, so no leading, doubled or
    /// trailing spaces appear.
    /// </summary>
    private static void AppendSpokenFragment(StringBuilder builder, string fragment)
    {
        if (string.IsNullOrEmpty(fragment))
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.Append(' ');
        }

        builder.Append(fragment);
    }

    /// <summary>
    /// Spaces out the digits as numerals: "123" gives "1 2 3".
    /// </summary>
    private static string ReturnDigitsAsSeparateCharacters(string digits)
    {
        var spokenDigitsBuilder = new StringBuilder(digits.Length * 2);

        for (int digitIndex = 0; digitIndex < digits.Length; digitIndex++)
        {
            if (digitIndex > 0)
            {
                spokenDigitsBuilder.Append(' ');
            }

            spokenDigitsBuilder.Append(digits[digitIndex]);
        }

        return spokenDigitsBuilder.ToString();
    }

    /// <summary>
    /// Groups a digit run for FAA flight numbers. A leading zero or a single digit is spelled out,
    /// and two digits form one number ("47" gives "forty-seven"). Three digits are the first digit
    /// plus the last two ("123" gives "1 twenty-three"), except that "x00" gives "x hundred" and
    /// "105" gives "1 0 5". Longer runs go in pairs from the left, with a leftover last digit on
    /// its own: "12345" gives "twelve thirty-four 5". Its only caller passes at least one digit.
    /// </summary>
    private static string ReturnDigitsAsGroupForm(string digits)
    {
        if (digits[0] == '0')
        {
            return ReturnDigitsAsSeparateCharacters(digits);
        }

        if (digits.Length == 1)
        {
            return ReturnDigitsAsSeparateCharacters(digits);
        }

        if (digits.Length == 2)
        {
            return NumberToWords(int.Parse(digits));
        }

        if (digits.Length == 3)
        {
            int lastTwoDigits = int.Parse(digits.Substring(1, 2));

            if (lastTwoDigits == 0)
            {
                return $"{digits[0]} hundred";
            }

            if (lastTwoDigits < 10)
            {
                return ReturnDigitsAsSeparateCharacters(digits);
            }

            return $"{digits[0]} {NumberToWords(lastTwoDigits)}";
        }

        // Four or more digits go in pairs
        var spokenDigitsBuilder = new StringBuilder();

        for (int startIndex = 0; startIndex < digits.Length; startIndex += 2)
        {
            // If the final digit is odd and leftover, say it as a single digit
            if (startIndex + 1 >= digits.Length)
            {
                AppendSpokenFragment(
                    spokenDigitsBuilder,
                    ReturnDigitsAsSeparateCharacters(digits.Substring(startIndex, 1))
                );
                break;
            }

            string twoDigits = digits.Substring(startIndex, 2);
            // A pair that starts with zero is spelled, so "1205" gives "twelve 0 5".
            string spokenPair = twoDigits[0] == '0'
                ? ReturnDigitsAsSeparateCharacters(twoDigits)
                : NumberToWords(int.Parse(twoDigits));

            AppendSpokenFragment(spokenDigitsBuilder, spokenPair);
        }

        return spokenDigitsBuilder.ToString();
    }

    /// <summary>
    /// Letters become phonetic words and digits stay numerals, one space apart; other characters
    /// are dropped, so "N12-A" gives "november 1 2 alpha".
    /// </summary>
    public static string ParseRegistrationToSpoken(string input)
    {
        var spokenRegistrationBuilder = new StringBuilder();

        foreach (var character in input)
        {
            if (!char.IsLetterOrDigit(character))
                continue;

            AppendSpokenFragment(
                spokenRegistrationBuilder,
                char.IsDigit(character)
                    ? character.ToString()
                    : ConvertToPhonetic(character)
            );
        }

        return spokenRegistrationBuilder.ToString();
    }

    /// <summary>
    /// Looks up the comm entry for a frequency at an airport and returns it as text plus speech. A
    /// missing CommonData, airport code, airport or comm value gives an empty pair. The text keeps
    /// the trimmed value ("118.000" becomes "118.0"). The speech may be turned into FAA shorthand
    /// at random by ParseRadioShorthandToWords, and each '.' becomes the region's word from
    /// WordConverter.PointDecimal.
    /// </summary>
    public static TextSpeakPhrase ReturnTextSpeakFrequencyByAirport(string airportIcao, Frequency targetFrequency, Phraseology region, CommonData commonData, string targetRunway, bool parseAsShorthand = false)
    {
        if (commonData?.AirportData == null || string.IsNullOrEmpty(airportIcao) ||
            !commonData.AirportData.AirportsByIcao.TryGetValue(airportIcao, out var targetAirport) ||
            targetAirport == null)
        {
            return new TextSpeakPhrase(string.Empty, string.Empty);
        }

        var commDetails = targetAirport.ReturnCommDetailsByFrequency(targetFrequency, targetRunway);
        if (commDetails == null || string.IsNullOrEmpty(commDetails.commValue))
        {
            return new TextSpeakPhrase(string.Empty, string.Empty);
        }
        
        var frequencyFormatted = RemoveAllButOneTrailingZero(commDetails.commValue);

        // With shorthand on, every "121" substring is removed before text and speech are built, so
        // "121.9" shows as ".9".
        if (parseAsShorthand)
            frequencyFormatted = frequencyFormatted.Replace("121", string.Empty);
        
        var textFrequency = frequencyFormatted;
        frequencyFormatted = ParseRadioShorthandToWords(frequencyFormatted, region);
        frequencyFormatted = frequencyFormatted.Replace(".", WordConverter.PointDecimal(region));
        var spokenFrequency = frequencyFormatted;

        return new TextSpeakPhrase(textFrequency, spokenFrequency);
    }
    
    /// <summary>
    /// Formats a value the caller already holds in the same way: trailing zeros trimmed for the
    /// text, then the random shorthand and the region's decimal word for the speech.
    /// </summary>
    public static TextSpeakPhrase ReturnTextSpeakFrequencyByComm(string commValue, Phraseology region)
    {
        var finalCommFormatted = commValue;
        finalCommFormatted = RemoveAllButOneTrailingZero(finalCommFormatted);
        var spokenFrequency = ParseRadioShorthandToWords(finalCommFormatted, region);
        spokenFrequency = spokenFrequency.Replace(".", WordConverter.PointDecimal(region));
        return new TextSpeakPhrase(finalCommFormatted, spokenFrequency);
    }
    
    /// <summary>
    /// Joins the route and the first hold-short with capitalised punctuation, giving text like "A,
    /// B.  Hold short runway 27L". The route is built without a region, so a runway stretch inside
    /// it is spelled like a taxiway.
    /// </summary>
    public static TextSpeakPhrase ParseTaxiRouteFull(TaxiReadback taxiReadback, Phraseology region, CommonData commonData)
    {
        var taxiRoute = ParseTaxiRoute(taxiReadback, commonData);
        var taxiHoldShort = ParseTaxiHoldShort(taxiReadback, true, region);
        var text = taxiRoute.text + taxiHoldShort.text;
        var speak = taxiRoute.speak + taxiHoldShort.speak;
        return new TextSpeakPhrase(text, speak);
    }

    /// <summary>
    /// Overload without a region: runway tokens in the route are treated as taxiway names.
    /// </summary>
    public static TextSpeakPhrase ParseTaxiRoute(TaxiReadback taxiReadback, CommonData commonData)
    {
        return ParseTaxiRoute(taxiReadback, commonData, null);
    }

    /// <summary>
    /// The taxiways of the route in order, comma-separated and spoken phonetically ("A3" gives
    /// "Alpha 3"); "XRW" crossings are left to ParseTaxiCrossings. With a region, a stretch along
    /// a runway ("27L") is named as the runway the way that region says it; without one it is
    /// spelled like a taxiway.
    /// </summary>
    public static TextSpeakPhrase ParseTaxiRoute(TaxiReadback taxiReadback, CommonData commonData, Phraseology? region)
    {
        var outputText = new StringBuilder();
        var outputSpeak = new StringBuilder();

        foreach (var token in taxiReadback.taxiIcao)
        {
            // Empty tokens and XRW crossing markers are skipped before the separator is written,
            // so they leave no stray comma.
            if (string.IsNullOrEmpty(token) || token.StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
                continue;

            if (outputText.Length > 0)
            {
                outputText.Append(", ");
                outputSpeak.Append(", ");
            }

            // A token of one or two digits with an optional L, R or C counts as a runway; "A3"
            // fails because it starts with a letter, and "123" fails because it has three digits.
            if (region.HasValue && Regex.IsMatch(token, @"^\d{1,2}[LRC]?$"))
            {
                string runway = RunwayRemoveLeadingZeroForRegion(token, region.Value);
                outputText.Append("runway " + runway);
                outputSpeak.Append("runway " + FormatRunwayIdSpoken(runway));
                continue;
            }

            outputText.Append(token);
            // A taxiway name is spelled character by character with the alphabet, and unmapped
            // characters are kept as written.
            outputSpeak.Append(ParsePhoneticAlphabet(token, commonData.PhoneticAlphabet));
        }

        return new TextSpeakPhrase(outputText.ToString(), outputSpeak.ToString());
    }

    /// <summary>
    /// Collects only the XRW crossing markers, in route order and comma-separated, as "cross runway
    /// 27L" and "cross runway two seven Left". A route with none gives an empty pair.
    /// </summary>
    public static TextSpeakPhrase ParseTaxiCrossings(TaxiReadback taxiReadback)
    {
        var outputText = new StringBuilder();
        var outputSpeak = new StringBuilder();

        foreach (var token in taxiReadback.taxiIcao)
        {
            // XRW{runwayId} is a crossing anchor — phraseology emits its own "cross runway X" segment.
            if (!token.StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
                continue;

            // Substring(3) keeps everything after the three-letter marker, whatever its case was.
            string runwayId = token.Substring(3); // strip "XRW" prefix

            // Build text version: "cross runway 17L"
            string runwayIdForText = runwayId;

            // Build spoken version: "cross runway one seven left"
            string runwayIdForSpeak = FormatRunwayIdSpoken(runwayId);

            // Separate crossings with commas
            if (outputText.Length > 0)
            {
                outputText.Append(", ");
                outputSpeak.Append(", ");
            }

            outputText.Append("cross runway " + runwayIdForText);
            outputSpeak.Append("cross runway " + runwayIdForSpeak);
        }

        return new TextSpeakPhrase(outputText.ToString(), outputSpeak.ToString());
    }

    // Formats a runway identifier like "17L" into spoken form: "one seven Left"
    private static string FormatRunwayIdSpoken(string runwayId)
    {
        // Digits are spoken one by one with spaces, and L, R and C add " Left", " Right" or "
        // Center"; any other character is dropped, so "09R" gives "zero niner Right".
        var builder = new StringBuilder();
        foreach (char c in runwayId)
        {
            if (char.IsDigit(c))
            {
                if (builder.Length > 0) builder.Append(' ');
                builder.Append(ToSpokenNumber(c));
            }
            else if (c == 'L') builder.Append(" Left");
            else if (c == 'R') builder.Append(" Right");
            else if (c == 'C') builder.Append(" Center");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Builds a spoken gate label. Name and suffix are lower-cased and stripped of "_", "none",
    /// "gate", "ramp" and "parking" as substrings, then a single remaining letter is spelled with
    /// the phonetic alphabet. A one-letter suffix also has "Lima" and "Romeo" swapped for "Left"
    /// and "Right", which only applies if the alphabet spells L and R that way. Longer names stay
    /// lower case, and an empty name or suffix leaves extra spaces.
    /// </summary>
    public static string ParseGateNameSpoken(GateDetails.GateType gateType, int gateNumber, string gateName,
        string gateSuffix, CommonData commonData)
    {
        string name = gateName.ToLower();
        name = name.Replace("_", string.Empty);
        name = name.Replace("none", string.Empty);
        name = name.Replace("gate", string.Empty);
        name = name.Replace("ramp", string.Empty);
        name = name.Replace("parking", string.Empty);

        string suffix = gateSuffix.ToLower();
        suffix = suffix.Replace("_", string.Empty);
        suffix = suffix.Replace("none", string.Empty);
        suffix = suffix.Replace("gate", string.Empty);
        suffix = suffix.Replace("ramp", string.Empty);
        suffix = suffix.Replace("parking", string.Empty);
        // Only the suffix is upper-cased here; ParsePhoneticAlphabet upper-cases the name itself.
        suffix = suffix.ToUpper();

        if (name.Length == 1)
        {
            name = ParsePhoneticAlphabet(name, commonData.PhoneticAlphabet);
        }

        if (suffix.Length == 1)
        {
            suffix = ParsePhoneticAlphabet(suffix, commonData.PhoneticAlphabet);
            suffix = suffix.Replace("Lima", "Left");
            suffix = suffix.Replace("Romeo", "Right");
        }

        // The gate type's enum name goes through CapitalizeFirstInSentence, which only raises its
        // first letter.
        string gateTypeName = CapitalizeFirstInSentence(gateType.ToString());

        string output = $"{gateTypeName} {name} {gateNumber} {suffix}";
        return output;
    }

    /// <summary>
    /// Compact form with no spaces: name "Gate_A", number 12 and suffix "L" give "A12L", because
    /// "gate" and "_" are removed and the rest is upper-cased.
    /// </summary>
    public static string ParseGateSampleName(int gateNumber, string gateName, string gateSuffix)
    {
        string name = gateName.ToLower();
        name = name.Replace("_", string.Empty);
        name = name.Replace("none", string.Empty);
        name = name.Replace("gate", string.Empty);
        name = name.Replace("ramp", string.Empty);
        name = name.Replace("parking", string.Empty);
        name = name.ToUpper(); // example A

        string suffix = gateSuffix.ToLower();
        suffix = suffix.Replace("_", string.Empty);
        suffix = suffix.Replace("none", string.Empty);
        suffix = suffix.Replace("gate", string.Empty);
        suffix = suffix.Replace("ramp", string.Empty);
        suffix = suffix.Replace("parking", string.Empty);
        suffix = suffix.ToUpper(); // example A Left

        string output = $"{name}{gateNumber}{suffix}";
        return output;
    }

    /// <summary>
    /// Works like ParseGateSampleName, with the capitalised gate type name and a space in front,
    /// e.g. "&lt;Type&gt; A12L".
    /// </summary>
    public static string ParseGateName(GateDetails.GateType gateType, int gateNumber, string gateName,
        string gateSuffix)
    {
        // 1) Trim out repeated tokens like "Gate", "Ramp", "Parking", "None", etc.
        string name = gateName.ToLower();
        name = name.Replace("_", string.Empty);
        name = name.Replace("none", string.Empty);
        name = name.Replace("gate", string.Empty);
        name = name.Replace("ramp", string.Empty);
        name = name.Replace("parking", string.Empty);
        name = name.ToUpper();

        string suffix = gateSuffix.ToLower();
        suffix = suffix.Replace("_", string.Empty);
        suffix = suffix.Replace("none", string.Empty);
        suffix = suffix.Replace("gate", string.Empty);
        suffix = suffix.Replace("ramp", string.Empty);
        suffix = suffix.Replace("parking", string.Empty);
        suffix = suffix.ToUpper();

        string gateTypeName = CapitalizeFirstInSentence(gateType.ToString());

        string output = $"{gateTypeName} {name}{gateNumber}{suffix}";
        return output;
    }

    /// <summary>
    /// Removes "Gate", "Ramp" and "Cargo" anywhere in the name, ignoring case, then trims the ends;
    /// any inner spaces a removal leaves stay.
    /// </summary>
    public static string TrimGateName(string gateName)
    {
        // Removes common suffixes from gate names to return a cleaner name.
        gateName = gateName.Replace("Gate", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Replace("Ramp", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Replace("Cargo", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Replace("Cargo Ramp", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Trim();
        return gateName;
    }
    
    /// <summary>
    /// Only the first hold-short runway is used, and with none both strings are empty. With
    /// punctuation the text is ".  Hold short runway 27L": a period, then the phrase with its own
    /// leading space. Without punctuation it is " hold short runway 27L". The spoken copy expands
    /// the side letter: " Hold short runway 27 Left".
    /// </summary>
    public static TextSpeakPhrase ParseTaxiHoldShort(TaxiReadback taxiReadback, bool addPunctuation, Phraseology region)
    {
        var outputHoldShortString = new StringBuilder();
        var outputHoldShortUsableString = new StringBuilder();
        if (taxiReadback.runwayHoldShorts.Count > 0)
        {
            if (addPunctuation)
            {
                outputHoldShortString.Append(". ");
                outputHoldShortUsableString.Append(". ");
            }

            var outputHoldShortStringExtra = new StringBuilder();
            var outputHoldShortUsableStringExtra = new StringBuilder();

            if (addPunctuation)
            {
                outputHoldShortStringExtra.Append(" Hold short runway ");
                outputHoldShortUsableStringExtra.Append(" Hold short runway ");
            }
            else
            {
                outputHoldShortStringExtra.Append(" hold short runway ");
                outputHoldShortUsableStringExtra.Append(" hold short runway ");
            }

            // The runway gets the region's leading-zero rule before both copies are built, so
            // "09L" reads "9L" outside ICAO.
            var runway = RunwayRemoveLeadingZeroForRegion(taxiReadback.runwayHoldShorts[0].RunwayIdentifier, region);
            outputHoldShortStringExtra.Append(runway);
            outputHoldShortUsableStringExtra.Append(runway);
            // StringBuilder.Replace is case-sensitive and the fixed words hold no capital L, C or
            // R, so only the runway's side letter is expanded.
            outputHoldShortUsableStringExtra.Replace("L", " Left");
            outputHoldShortUsableStringExtra.Replace("C", " Center");
            outputHoldShortUsableStringExtra.Replace("R", " Right");
            
            outputHoldShortString.Append(outputHoldShortStringExtra);
            outputHoldShortUsableString.Append(outputHoldShortUsableStringExtra);
        }

        var holdShortsOnlyText = outputHoldShortString.ToString();
        var holdShortsOnlySpeak = outputHoldShortUsableString.ToString();
        return new TextSpeakPhrase(holdShortsOnlyText, holdShortsOnlySpeak);
    }
    
    /// <summary>
    /// Finds the pressure group in a METAR and returns a label ("Altimeter" or "QNH") with the
    /// value as text and speech. If the requested form is missing but the other one is present, the
    /// region switches: an FAA request on a METAR with only "Q1013" yields "QNH" and "QNH 1013".
    /// ICAO values under 1000 get " hectopascals", and FAA speech is "altimeter 2992" with no
    /// decimal.
    /// </summary>
    public static (string finalAltimeter, TextSpeakPhrase phonetics) ReturnAltimeterParsed(string metarRaw, Phraseology region)
    {
        // 1) If METAR is FAILED, treat as empty => triggers fallback
        if (metarRaw == "FAILED")
        {
            // "FAILED" is treated as no METAR at all, which leads to the label-only return.
            metarRaw = string.Empty;
        }
        
        // 2) Try the user’s chosen region first; if missing, automatically switch
        var (altimeterString, regionToUse) = GetQNHOrAltimeterFromMetar(region, metarRaw, false);
        region = regionToUse; // adopt whichever was found

        // 3) If STILL empty => returns only the label
        if (string.IsNullOrEmpty(altimeterString))
        {
            var returnedStringEmpty = region == Phraseology.FAA ? "Altimeter" : "QNH";
            return (returnedStringEmpty, new TextSpeakPhrase(string.Empty, string.Empty));
        }

        string returnedString;
        TextSpeakPhrase pair;

        // 4) Now we actually produce final strings with the chosen region
        if (region == Phraseology.FAA)
        {
            string speakString = $"altimeter {altimeterString}";
            returnedString = "Altimeter";
            pair = new TextSpeakPhrase(altimeterString, speakString);
        }
        else
        {
            var hPa = AppendHectopascalsIfLow(altimeterString);
            var text  = $"QNH {hPa}";
            var speak = $"QNH {hPa}";
            returnedString = "QNH";
            pair = new TextSpeakPhrase(text, speak);
        }

        return (returnedString, pair);
    }

    /// <summary>
    /// Speaks the first valid temperature group with signs, keeping the numbers as digits: "M01/05"
    /// gives "temperature minus 1, dew point plus 5", and "00" is "zero". A group without a dew
    /// point leaves that part out; with no group at all the result is ("", false).
    /// </summary>
    public static (string phonetics, bool found) ReturnTemperatureDewPointParsed(string metarRaw)
    {
        var tempDew = FindMetarTemperatureGroup(metarRaw);
        if (tempDew == null) return (string.Empty, false);

        var text = "temperature " + SignedTemperatureWords(tempDew[0]);
        if (tempDew.Length == 2)
            text += ", dew point " + SignedTemperatureWords(tempDew[1]);
        return (text, true);
    }

    // Signed integer Celsius of the METAR's temperature group
    // (the "M01" in "M01/M05"), or false if the METAR has no temperature in use.
    public static bool TryGetMetarTemperatureCelsius(string metarRaw, out int celsius)
    {
        // celsius stays 0 on every false return.
        celsius = 0;
        var tempDew = FindMetarTemperatureGroup(metarRaw);
        if (tempDew == null) return false;

        string raw = tempDew[0];
        bool negative = raw.StartsWith("M");
        // 'M' is the METAR minus sign, so "M05" gives -5.
        if (!int.TryParse(negative ? raw.Substring(1) : raw, out int magnitude)) return false;
        celsius = negative ? -magnitude : magnitude;
        return true;
    }

    // Scans METAR chunks for the temperature/dewpoint group, stopping at the
    // remarks (RMK), trend lines (TEMPO/BECMG/PROB) and rejecting fractional
    // visibility tokens ("1/4SM"). Returns null if no temperature is in use.
    private static string[] FindMetarTemperatureGroup(string metarRaw)
    {
        if (string.IsNullOrEmpty(metarRaw) || metarRaw == "FAILED") return null;
        var chunks = ReturnWordsInStringAsList(metarRaw);
        // Stop at the remarks section (RMK) and ignore any trend lines
        // (TEMPO/BECMG/PROB30/PROB40); the bare METAR is the current conditions.
        var rmkIndex = chunks.FindIndex(c => c.Contains("RMK"));
        // A chunk that contains RMK anywhere cuts the list, not only an exact "RMK" chunk.
        if (rmkIndex >= 0) chunks = chunks.GetRange(0, rmkIndex);
        TruncateMetarChunksAtTrend(chunks);
        foreach (var chunk in chunks)
        {
            // These checks skip chunks without '/', visibility chunks with "SM", runway groups
            // starting with 'R' and groups starting with '/'.
            if (!chunk.Contains("/") || chunk.Contains("SM") || chunk.StartsWith("R") || chunk.StartsWith("/"))
                continue;
            // Empty pieces are dropped, so "15/" gives one part and "M02/M04" gives two;
            // IsMetarTemperatureValue then rejects anything that is not one or two digits with an
            // optional 'M'.
            var split = chunk.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (split.Length >= 1 && split.Length <= 2 &&
                IsMetarTemperatureValue(split[0]) && (split.Length != 2 || IsMetarTemperatureValue(split[1])))
                return split;
        }
        return null;
    }

    // Density altitude is advised when the temperature is hot for the field elevation
    // (ISA is 15C at sea level, losing about 2C per 1,000 ft).
    public static bool ShouldAdviseDensityAltitude(int fieldElevationFeetMsl, int temperatureCelsius)
    {
        // Fields under 2000 ft never get the advice. Each 1000 ft band above that has a lower
        // threshold: a 4500 ft field advises from 24 C, and a field at 7000 ft or higher from 16
        // C.
        if (fieldElevationFeetMsl < 2000) return false;
        int hotThresholdCelsius =
            fieldElevationFeetMsl < 3000 ? 29 :
            fieldElevationFeetMsl < 4000 ? 27 :
            fieldElevationFeetMsl < 5000 ? 24 :
            fieldElevationFeetMsl < 6000 ? 21 :
            fieldElevationFeetMsl < 7000 ? 18 : 16;
        return temperatureCelsius >= hotThresholdCelsius;
    }

    public static bool ShouldAdviseDensityAltitude(int fieldElevationFeetMsl, string metarRaw)
    {
        // A METAR with no usable temperature gives false without the elevation being looked at.
        return TryGetMetarTemperatureCelsius(metarRaw, out int temperatureCelsius) &&
               ShouldAdviseDensityAltitude(fieldElevationFeetMsl, temperatureCelsius);
    }

    /// <summary>
    /// "M03" gives "minus 3" and "12" gives "plus 12"; "00" and "M00" give "zero", and unparsable
    /// text gives an empty string.
    /// </summary>
    private static string SignedTemperatureWords(string value)
    {
        bool negative = value.StartsWith("M");
        if (!int.TryParse(negative ? value.Substring(1) : value, out int magnitude)) return string.Empty;
        if (magnitude == 0) return "zero";
        return negative ? $"minus {magnitude}" : $"plus {magnitude}";
    }

    // Values below 1000 (e.g. 998) are easily misread, so say "hectopascals".
    public static string AppendHectopascalsIfLow(string hPaDigits)
    {
        // Non-numeric input and values of 1000 or more come back unchanged.
        return int.TryParse(hPaDigits, out int value) && value < 1000 ? hPaDigits + " hectopascals" : hPaDigits;
    }

    /// <summary>
    /// Approximates QFE from QNH and field elevation.
    /// Algorithm: QFE = QNH - (elevation ft MSL / 27)
    /// </summary>
    public static TextSpeakPhrase CalculateQFE(string qnhString, int elevationFeet, bool qnhIsInches = false)
    {
        // guard against garbage QNH
        if (!int.TryParse(qnhString, out int qnhHPa)) return new TextSpeakPhrase("QFE 1013", "Q F E 1013");

        // Unparsable input has already returned a fixed "QFE 1013" pair. Inches input is
        // hundredths of inHg, so 2992 becomes 29.92 × 33.8639 = 1013.2, rounded to 1013 hPa.
        if (qnhIsInches)
        {
            // raw value is HUNDREDTHS of inHg (e.g. 2998 = 29.98inHg)
            float hPa = qnhHPa / 100f * 33.8639f;
            qnhHPa = Mathf.RoundToInt(hPa);
        }

        // QFE approximation: about 1 hPa per 27 ft of elevation
        int qfe = Mathf.RoundToInt((qnhHPa - elevationFeet / 27f));

        // Example: 1013 hPa at 2700 ft gives 1013 - 100 = 913, which then gets " hectopascals".
        // Mathf.RoundToInt sends exact halves to the even value.
        var text = AppendHectopascalsIfLow(qfe.ToString());
        return new TextSpeakPhrase("QFE " + text, "Q F E " + text);
    }

    public static bool ReturnIsLLMQuestion(string input)
    {
        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)Do I", RegexOptions.IgnoreCase)) return true;

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)May I", RegexOptions.IgnoreCase)) return true;

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)What is", RegexOptions.IgnoreCase)) return true;

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)Can you tell me", RegexOptions.IgnoreCase)) return true;

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)What if", RegexOptions.IgnoreCase)) return true;

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)Am I", RegexOptions.IgnoreCase)) return true;

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)When can", RegexOptions.IgnoreCase)) return true;

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)When am", RegexOptions.IgnoreCase)) return true;

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)When may", RegexOptions.IgnoreCase)) return true;

        if (Regex.IsMatch(input, @"(^|[\.\!\?,]\s?)Did I", RegexOptions.IgnoreCase)) return true;

        return false;
    }

    /// <summary>
    /// Upper-cases the input and replaces each character that has an alphabet entry with its word,
    /// with single spaces between; characters without an entry are kept as they are. An unmapped
    /// '-' stops the conversion and appends the rest verbatim, so if only letters are mapped "A3-B"
    /// gives "&lt;A&gt; 3 -B", where &lt;A&gt; is the alphabet's word. Null or empty input gives an
    /// empty string.
    /// </summary>
    public static string ParsePhoneticAlphabet(string input, PhoneticAlphabet phoneticAlphabet)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        input = input.ToUpper();
        StringBuilder sb = new StringBuilder();

        for (int i = 0; i < input.Length; i++)
        {
            string mapping = input[i].ToString();
            if (!phoneticAlphabet.Alphabet.ContainsKey(mapping))
            {
                if (mapping == "-")
                {
                    sb.Append(input.Substring(i));
                    return sb.ToString();
                }

                sb.Append(mapping); // Append the character as is
                if (i < input.Length - 1) // Avoid trailing space after the last word
                    sb.Append(" ");
                continue;
            }

            sb.Append(phoneticAlphabet.Alphabet[mapping]);
            if (i < input.Length - 1) // Avoid trailing space after the last word
                sb.Append(" ");
        }

        return sb.ToString();
    }

    // Replaces anything between and including the first tag pair with whatever is inside the tags,
    // and removes anything between and including the second tag pair.
    public static string ParseReplacementTags(string input, string tag1Start, string tag1End, string tag2Start, string tag2End)
    {
        // Each round takes the first start tag and the first end tag, then removes the first tag-2
        // block if there is one. With tags "<a>","</a>" and "<b>","</b>", "<a>X</a> <b>Y</b>"
        // becomes "X ". string.Replace swaps every identical copy of a block at once, and the loop
        // ends when no tag-1 start is left or its end tag is missing.
        if (!input.Contains(tag1Start)) return input;
        string output = input;
        while (output.Contains(tag1Start))
        {
            if (!output.Contains(tag1End)) break;
            var destinationString = GetStringBetweenTags(output, tag1Start, tag1End);
            var stringPlusTags = GetStringWithTags(output, tag1Start, tag1End);
            output = output.Replace(stringPlusTags, destinationString);

            // Check if there's a second tag pattern in the same string
            if (output.Contains(tag2Start) && output.Contains(tag2End))
            {
                stringPlusTags = GetStringWithTags(output, tag2Start, tag2End);
                output = output.Replace(stringPlusTags, string.Empty);
            }
        }

        return output;
    }

     /// <summary>
     /// Names the eight-point compass sector of a bearing in degrees. The bearing is first wrapped
     /// into 0..360, so -10 becomes 350 and 370 becomes 10, both "north". Each named sector spans
     /// 45 degrees centred on its point, so 100 is "east".
     /// </summary>
     public static string GetCompassDirectionCardinal(float bearing)
    {
        bearing %= 360f;
        if (bearing < 0) bearing += 360f;
        
        if (bearing > 337.5 || bearing < 22.5) return "north";
        if (bearing is > 22.5f and < 67.5f) return "northeast";
        if (bearing is > 67.5f and < 112.5f) return "east";
        if (bearing is > 112.5f and < 157.5f) return "southeast";
        if (bearing is > 157.5f and < 202.5f) return "south";
        if (bearing is > 202.5f and < 247.5f) return "southwest";
        if (bearing is > 247.5f and < 292.5f) return "west";

        return "northwest";
    }

    /// <summary>
    /// Uses four 90-degree sectors centred on the cardinal points, after the same wrapping: 44.9 is
    /// "north", 45 is "east", and -46 wraps to 314, which is "west".
    /// </summary>
    public static string GetCompassDirectionCardinalPrimaryPoints(float bearing)
    {
        bearing %= 360f;
        if (bearing < 0) bearing += 360f;

        if (bearing >= 315f || bearing < 45f) return "north";
        if (bearing is >= 45f and < 135f) return "east";
        if (bearing is >= 135f and < 225f) return "south";
        if (bearing is >= 225f and < 315f) return "west";
        return "north";
    }

    /// <summary>
    /// Listening-tolerant spellings of a compass cardinal — "northwest" is also said "north west" and
    /// "nw", so the player's transcription must be accepted in any of them.
    /// </summary>
    public static List<string> ReturnCompassSpokenVariants(string cardinal)
    {
        // Any value other than the eight lower-case names, including "North", gives an empty list.
        var variants = new List<string>();
        switch (cardinal)
        {
            case "north":
                variants.Add("n"); variants.Add("north"); break;
            case "northeast":
                variants.Add("ne"); variants.Add("northeast"); variants.Add("north east"); break;
            case "northwest":
                variants.Add("nw"); variants.Add("northwest"); variants.Add("north west"); break;
            case "south":
                variants.Add("s"); variants.Add("south"); break;
            case "southeast":
                variants.Add("se"); variants.Add("southeast"); variants.Add("south east"); break;
            case "southwest":
                variants.Add("sw"); variants.Add("southwest"); variants.Add("south west"); break;
            case "east":
                variants.Add("e"); variants.Add("east"); break;
            case "west":
                variants.Add("w"); variants.Add("west"); break;
        }
        return variants;
    }

    /// <summary>
    /// Maps a bearing to a clock position, with 30-degree sectors centred on each hour: 100 gives 3
    /// o'clock and 350 gives 12. The bearing is not wrapped, so any value of 345 or more, or below
    /// 15 (negative values included), reads as 12 o'clock.
    /// </summary>
    public static TextSpeakPhrase GetCompassDirectionClock(float bearing)
    {
        if (bearing is >= 345f or < 15f) return new TextSpeakPhrase("12 o' clock", "twelve o' clock");
        if (bearing is >= 15f and < 45f) return new TextSpeakPhrase("1 o' clock", "one o' clock");
        if (bearing is >= 45f and < 75f) return new TextSpeakPhrase("2 o' clock", "two o' clock");
        if (bearing is >= 75f and < 105f) return new TextSpeakPhrase("3 o' clock", "three o' clock");
        if (bearing is >= 105f and < 135f) return new TextSpeakPhrase("4 o' clock", "four o' clock");
        if (bearing is >= 135f and < 165f) return new TextSpeakPhrase("5 o' clock", "five o' clock");
        if (bearing is >= 165f and < 195f) return new TextSpeakPhrase("6 o' clock", "six o' clock");
        if (bearing is >= 195f and < 225f) return new TextSpeakPhrase("7 o' clock", "seven o' clock");
        if (bearing is >= 225f and < 255f) return new TextSpeakPhrase("8 o' clock", "eight o' clock");
        if (bearing is >= 255f and < 285f) return new TextSpeakPhrase("9 o' clock", "nine o' clock");
        if (bearing is >= 285f and < 315f) return new TextSpeakPhrase("10 o' clock", "ten o' clock");
        return new TextSpeakPhrase("11 o clock", "eleven o' clock");
    }

    /// <summary>
    /// Feet to a rounded metre value for readback.
    /// Below 1000m round to 50m; 1000m and above round to 100m (e.g. 4,599 ft → 1,400m).
    /// </summary>
    public static int FeetToDisplayMeters(int feet)
    {
        // 4599 ft is 1401.8 m, which the 100 m step rounds to 1400; 2000 ft is 609.6 m, which the
        // 50 m step rounds to 600. Mathf.RoundToInt sends exact halves to the even value.
        float m = feet * 0.3048f;
        if (m >= 1000f)
            return Mathf.RoundToInt(m / 100f) * 100;

        return Mathf.RoundToInt(m / 50f) * 50;
    }

    /// <summary>
    /// Turns feet into a three-digit flight level by integer division by 100, so 35000 gives text
    /// "FL350" and speech "flight level 350", and 3750 gives "FL037". Under ICAO a level that is a
    /// multiple of 100 is spoken in words, so 10000 gives "flight level one hundred".
    /// </summary>
    public static TextSpeakPhrase ReturnAltitudeAsFlightLevel(int altitude, Phraseology region)
    {
        var fl = new TextSpeakPhrase();
        int fl_int = altitude / 100;
        bool spellOut = (region == Phraseology.ICAO && (fl_int % 100 == 0));
        string fl_vocalize = fl_int.ToString("000"); //300, 037, etc
        fl.speak = spellOut
            ? $"flight level {NumberToWords(fl_int)}"
            : $"flight level {fl_vocalize}";
        fl.text = "FL" + fl_vocalize;
        return fl;
    }
    
    /// <summary>
    /// Renders an altitude below the transition. With useMeters, 4599 ft gives "1,400m" and "one
    /// thousand four hundred meters". Otherwise the text is the grouped number ("11,500"), and the
    /// speech depends on region and a coin flip. For FAA, half the time it is words with no "feet"
    /// ("1 1 thousand five hundred", or "five thousand" under 10000). In every other case,
    /// five-digit altitudes read as two digits plus thousand with "feet", and shorter ones as words
    /// plus "feet".
    /// </summary>
    public static TextSpeakPhrase ReturnAltitudeBelowFlightLevel(int altitude, Phraseology region, bool useMeters = false)
    {
        if (useMeters)
        {
            int metres = FeetToDisplayMeters(altitude);
            return new TextSpeakPhrase(metres.ToString("N0") + "m", NumberToWords(metres) + " meters");
        }

        var altitudeString = altitude.ToString("N0");
        var altitudeStringRaw = altitude.ToString();
        altitudeStringRaw = altitudeStringRaw.Replace(",", string.Empty);
        TextSpeakPhrase altitudeSpeakPhrase = new TextSpeakPhrase();
        altitudeSpeakPhrase.text = altitudeString;
        
        // Random.Range with int bounds excludes the upper bound, so this is 0 or 1 with even odds,
        // and the wording differs between calls.
        var randomSelection = UnityEngine.Random.Range(0, 2);
        
        if (region == Phraseology.FAA && randomSelection == 0)
        {
            var altitudeUnhyphenated = NumberToWords(altitude);
            // FAA word form with 10000-99999 speaks the first two digits then thousand: 11500
            // becomes "1 1 thousand five hundred".
            if (altitude is >= 10000 and < 100000)
            {
                // Above ten thousand, prefix the first two digits
                var altitudeRawOne = altitudeStringRaw.Substring(0, 1);
                var altitudeRawTwo = altitudeStringRaw.Substring(1, 1);
                var altitudeRemainder = altitude % 1000;
                altitudeSpeakPhrase.speak = altitudeRemainder == 0
                    ? $"{altitudeRawOne} {altitudeRawTwo} thousand"
                    : $"{altitudeRawOne} {altitudeRawTwo} thousand {NumberToWords(altitudeRemainder)}";
            }
            else
            {
                altitudeSpeakPhrase.speak = altitudeUnhyphenated;
            }
        }
        else if (altitudeStringRaw.Length >= 5)
        {
            var altitudeRawOne = altitudeStringRaw.Substring(0, 1); // ten thousand
            var altitudeRawTwo = altitudeStringRaw.Substring(1, 1); // one thousand
            // Substring(2, 3) reads the last three digits of a five-digit string: "11500" gives
            // "500", spoken "five hundred"; "000" adds no words.
            var altitudeRawRemainder = altitudeStringRaw.Substring(2, 3); // five hundred
            var extraWords = string.Empty;
            if (altitudeRawRemainder != "000")
            {
                extraWords = NumberToWords(int.Parse(altitudeRawRemainder));
            }

            altitudeSpeakPhrase.speak = $"{altitudeRawOne} {altitudeRawTwo} thousand {extraWords} feet";
        }
        // Below ten thousand
        else
        {
            var altitudeUnhyphenated = NumberToWords(altitude);
            altitudeSpeakPhrase.speak = $"{altitudeUnhyphenated} feet";
        }
        
        return altitudeSpeakPhrase;
    }

    /// <summary>
    /// Chooses flight-level or feet wording by comparing against a transition altitude. FAA always
    /// uses 18000 and counts 18000 itself as a flight level; ICAO uses transAlt (6000 when 0) and
    /// needs the altitude to be strictly above it. Under ICAO with 6000, 6000 ft gives text "6,000"
    /// and speech "six thousand feet", while 7000 ft gives "FL070". belowFl reports the choice even
    /// on the metre path, which ignores it and always gives metres.
    /// </summary>
    public static TextSpeakPhrase ReturnAltitudeDynamic(int altitude, int transAlt, Phraseology region, out bool belowFl, bool parseAsSimpleNumbers, bool useMeters = false)
    {
        // ICAO transition altitudes vary, american FAA is 18000 flat - So check the region first, before parsing out to the altitude readbacks
        if (region == Phraseology.FAA)
        {
            transAlt = 18000;
        }
        else
        {
            if (transAlt == 0)
            {
                transAlt = 6000;
            }
        }
        
        var isFlightLevel = region == Phraseology.FAA ? altitude >= transAlt : altitude > transAlt;
        belowFl = !isFlightLevel;

        if (useMeters)
        {
            if (parseAsSimpleNumbers)
            {
                // parseAsSimpleNumbers gives bare digits, grouped in the text and plain in the
                // speech, e.g. "1,400" and "1400".
                int metres = FeetToDisplayMeters(altitude);
                return new TextSpeakPhrase(metres.ToString("N0"), metres.ToString());
            }

            return ReturnAltitudeBelowFlightLevel(altitude, region, true);
        }
        
        if (!isFlightLevel)
        {
            if (!parseAsSimpleNumbers) { return ReturnAltitudeBelowFlightLevel(altitude, region); }
            return new TextSpeakPhrase(altitude.ToString("N0"), altitude.ToString());
        }
        return ReturnAltitudeAsFlightLevel(altitude, region);
    }
    
    public static string AddSpacesBetweenCharacters(string input)
    {
        // Appends a space after every character, the last one included: "27" gives "2 7 ".
        return input.Aggregate(string.Empty, (current, i) => current + i + " ");
    }

    /// <summary>
    /// Extension that returns the text between the first start tag and the first end tag in the
    /// string: "[a]b]" with "[" and "]" gives "a". It returns null if either tag is absent or the
    /// first end tag does not come after the start tag.
    /// </summary>
    public static string GetStringBetweenTags(this string value, string startTag, string endTag)
    {
        if (value.Contains(startTag) && value.Contains(endTag))
        {
            int index = value.IndexOf(startTag) + startTag.Length;
            int endPos = value.IndexOf(endTag);

            if (endPos <= index)
            {
                return null;
            }
            return value.Substring(index, endPos - index);
        }
        return null;
    }

    /// <summary>
    /// Creates a TextSpeakPhrase containing an HH:MM time and its spoken equivalent.
    /// </summary>
    /// <param name="startHour">0-23</param>
    /// <param name="startMinute">0-59</param>
    /// <param name="addMinutes">The amount of time to add to the original time</param>
    public static TextSpeakPhrase ReturnTextSpeakTime(int startHour, int startMinute, int addMinutes = 0)
    {
        // Normalize into 24-hour clock
        var addMinute = startMinute + addMinutes;
        // Minutes past 59 carry into hours, and hours wrap at 24. 23:50 plus 20 gives "00:10",
        // spoken "zero ten", and 14:00 gives "14:00", spoken "fourteen hundred".
        int extraHours = addMinute / 60;
        int endHour = (startHour + extraHours) % 24;
        int endMinute = addMinute % 60;

        // Colon format
        string colonTime = $"{endHour:D2}:{endMinute:D2}";

        // Spoken hour
        string hourWord = NumberToWords(endHour);

        // Spoken minutes: "hundred" only if exactly 0
        string minuteWord;
        if (endMinute == 0)
        {
            minuteWord = "hundred";
        }
        else
        {
            // e.g. "ten", "fifteen", "thirty", "fifty-five", etc.
            minuteWord = NumberToWords(endMinute);
        }

        // e.g. "eleven ten"
        string spokenTime = $"{hourWord} {minuteWord}";

        return new TextSpeakPhrase(colonTime, spokenTime);
    }

    /// <summary>
    /// Regex evaluator form: lower-cases the whole match, then replaces every number-word substring
    /// with its value in NumberWords order; digits and other text stay.
    /// </summary>
    private static string ReplaceWordWithNumber(Match match)
    {
        var input = match.Value.ToLower();
        foreach (var entry in NumberWords)
        {
            if (input.Contains(entry.Key))
            {
                input = input.Replace(entry.Key, entry.Value.ToString());
            }
        }
        return input;
    }
    
    /// <summary>
    /// String form of the same replacement, used on single captured words, so "niner" gives "9".
    /// </summary>
    private static string ReplaceWordWithNumber(string input)
    {
        input = input.ToLower();
        foreach (var entry in NumberWords)
        {
            if (input.Contains(entry.Key))
            {
                input = input.Replace(entry.Key, entry.Value.ToString());
            }
        }

        return input;
    }
    
    /// <summary>
    /// Turns digit words zero to nine that have no letter directly before or after into digits,
    /// together with an optional digit run or single space on either side: "2 seven 0" gives "2 7
    /// 0". The second alternative matches decimals such as "1.5" whole; they hold no words, so the
    /// evaluator returns them unchanged.
    /// </summary>
    public static string RemoveWordNumbersNextToActualNumber(string input)
    {
        // Create a string pattern to grab any number that has a number word preceding it.
        const string pattern =
            @"(\d+| )?(?<![a-zA-Z])(zero|one|two|three|four|five|six|seven|eight|nine)(?![a-zA-Z])(\d+| )?|\d+\.\d+";

        // This will be handled by the MatchEvaluator to convert the number words to decimals
        return Regex.Replace(input, pattern, ReplaceWordWithNumber);
    }

    /// <summary>
    /// Glues a spaced decimal point to its neighbours, then joins pairs of numbers separated only
    /// by whitespace: "118 . 275" gives "118.275" and "2 7" gives "27".
    /// </summary>
    public static string RemoveSpacesBetweenNumbersWithDecimal(string input)
    {
        // Step 1: Clean up specific anomalies
        input = input.Replace(" . ", "."); // Handles the issue of localizer 2.. 3 0
        input = input.Replace(". ", ".");
        input = input.Replace(" .", ".");

        // Step 2: Use regex to remove spaces between numbers that are part of a decimal
        return new Regex(@"(\d+(\.\d+)?)\s+(\d+(\.\d+)?)").Replace(input, "$1$3");
    }

    public static string RemoveSpacesBetweenNumbers(string input)
    {
        // The lookarounds are zero-width, so the digits are not part of any match and a whole
        // chain collapses: "1 2 3" gives "123", and "2 5, 4 1 8" gives "25, 418". Only whitespace
        // with a whole number on both sides is removed, so the space after "25," stays.
        return Regex.Replace(input, @"(?<=\b\d+)\s+(?=\d+\b)", "");
    }
    
    // This will handle things like the heading 100.9 being heard as 100 for 9
    public static string RemoveLettersInMiddleOfDecimalNumber(string input)
    {
        // Drops exactly one non-digit between a digit run and a ".digits" part, so "100x.9" and
        // "100 .9" both give "100.9".
        return Regex.Replace(input, @"(\d+)\D(\.\d+)", "$1$2");
    }
    
    /// <summary>
    /// Extension that returns the first start tag through the end of the first end tag, tags
    /// included: "x&lt;a&gt;y&lt;/a&gt;z" gives "&lt;a&gt;y&lt;/a&gt;". It returns null when a tag
    /// is missing or the end tag comes before the start tag.
    /// </summary>
    public static string GetStringWithTags(this string value, string startTag, string endTag)
    {
        if (value.Contains(startTag) && value.Contains(endTag))
        {
            int startPosition = value.IndexOf(startTag);
            int endPosition = value.IndexOf(endTag);

            if (endPosition < startPosition)
            {
                return null;
            }

            return value.Substring(startPosition, endTag.Length + endPosition - startPosition);
        }
        return null;
    }

    /// <summary>
    /// Splits on spaces, carriage returns and line feeds and drops empty pieces. Unlike
    /// CountWordsInString, it treats newlines as separators; neither method treats tabs as one.
    /// </summary>
    public static int ReturnNumberOfWordsInPhrase(string input)
    {
        char[] delimiters = new char[] { ' ', '\r', '\n' };
        return input.Split(delimiters, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// For a STAR name that contains digits and ends in a letter, replaces the trailing letter with its
    /// phonetic word as a separate space-separated token. Names without digits are unchanged.
    /// </summary>
    public static string ParseStarNamePhoneticSpoken(string input, PhoneticAlphabet alphabet)
    {
        if (string.IsNullOrEmpty(input)) return input;
        if (!ReturnHasNumbersInString(input)) return input;

        char lastChar = input.Last();
        if (!char.IsLetter(lastChar))
            return input;

        // The letter is looked up exactly as written, so a lower-case last letter misses if the
        // alphabet is keyed by capitals. A miss is logged and the letter is kept. "ABC1D" gives
        // "ABC1 " plus the alphabet's word for D.
        if (!alphabet.Alphabet.TryGetValue(lastChar.ToString(), out var spokenLetter))
        {
            EventLogger.Log($"[Utility] ParseStarNamePhoneticSpoken: no phonetic mapping for '{lastChar}' in '{input}'", true);
            spokenLetter = lastChar.ToString();
        }
        return input[..^1] + " " + spokenLetter;
    }

    /// <summary>
    /// Splits on single spaces only and drops empty pieces, so repeated spaces are harmless but
    /// tabs and newlines stay inside words. Null input throws.
    /// </summary>
    public static List<string> ReturnWordsInStringAsList(string input)
    {
        var words = new List<string>();
        var splitString = input.Split(' ');
        foreach (var word in splitString)
        {
            if (string.IsNullOrEmpty(word)) continue;
            words.Add(word);
        }
        
        return words;
    }
    
    public static int CountWordsInString(string input)
    {
        var words = ReturnWordsInStringAsList(input);
        return words.Count;
    }

    /// <summary>
    /// Removes each '.' that lacks a digit before it or after it: "5." and ".5" lose the point,
    /// while "1.5" keeps it.
    /// </summary>
    public static string RemoveDecimalsNotWithinDigits(string input)
    {
        return Regex.Replace(input, @"(?<!\d)\.|\.(?!\d)", "");
    }

    /// <summary>
    /// Returns only the digit characters, in order, so "RWY 27L" gives "27"; null or empty gives an
    /// empty string.
    /// </summary>
    public static string ReturnNumbersInString(string input, bool includeDecimal = false)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var sb = new StringBuilder();
        for (var i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (!Char.IsDigit(c)) 
                continue;

            if (!includeDecimal || c == '.' || Char.IsDigit(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
    
    /// <summary>
    /// Drops every digit and keeps the rest, so "27L" gives "L"; null or empty gives an empty
    /// string.
    /// </summary>
    public static string ReturnStringWithoutNumbers(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var sb = new StringBuilder();
        for (var i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (Char.IsDigit(c))
                continue;

            sb.Append(c);
        }
        return sb.ToString();
    }

    public static bool ReturnHasNumbersInString(string input)
    {
        if (string.IsNullOrEmpty(input))
            return false;

        for (var i = 0; i < input.Length; i++)
        {
            if (Char.IsDigit(input[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// Sometimes shortens an FAA frequency by keeping only its digits and dropping the leading '1':
    /// "118.275" can become "18275". The input comes back unchanged for ICAO, for fewer than five
    /// digits, when the part before the point contains "20", and on nine calls in ten through
    /// Random.Range(0, 10).
    /// </summary>
    public static string ParseRadioShorthandToWords(string commValue, Phraseology region)
    {
        if (string.IsNullOrEmpty(commValue)) return commValue;

        // Only parse short hand to values if it's FAA
        if (region == Phraseology.ICAO) return commValue;

        if (ReturnNumbersInString(commValue).Length < 5) return commValue;
        
        // Skip frequencies whose whole-number part contains "20"
        if (commValue.Contains('.') && commValue.Split(".")[0].Contains("20")) return commValue;

        // Only apply this format to some frequencies to help aid LLM dynamic speech variation
        if (UnityEngine.Random.Range(0, 10) != 0) return commValue;

        commValue = ReturnNumbersInString(commValue, true);

        if (commValue[0] == '1')
            commValue = commValue.Remove(0, 1);
        
        commValue = commValue.Replace(".", " ");
        commValue = commValue.Replace("  ", " ");
        return commValue;
    }
    
    /// <summary>
    /// Keeps digits only; when the first digit is '1', it puts a space after the third digit and
    /// drops the '1', so "121.900" gives "21 900". Null or empty input is logged and returned, and
    /// input with no digits gives an empty string.
    /// </summary>
    public static string ReturnCommAsShorthand(string commValue, CommonData commonData)
    {
        if (string.IsNullOrEmpty(commValue))
        {
            EventLogger.Log("[Utility] ReturnCommAsShorthand: empty commValue received", true);
            return commValue;
        }

        commValue = ReturnNumbersInString(commValue, true);
        if (string.IsNullOrEmpty(commValue))
        {
            return string.Empty;
        }

        if (commValue[0] == '1')
        {
            commValue = commValue.Insert(3, " ");
            commValue = commValue.Remove(0, 1);
        }

        commValue = commValue.Replace(".", " ");
        commValue = commValue.Replace("  ", " ");
        return commValue;
    }

    /// <summary>
    /// Extension that replaces whole-word matches, ignoring case by default. wordToFind goes into
    /// the pattern unescaped, so characters such as '.' or '+' act as regex syntax, and replacement
    /// is a regex replacement string in which '$' has meaning.
    /// </summary>
    public static string ReplaceWholeWord(this string original, string wordToFind, string replacement,
        RegexOptions regexOptions = RegexOptions.IgnoreCase)
    {
        var pattern = string.Format(@"\b{0}\b", wordToFind);
        return Regex.Replace(original, pattern,
            replacement,
            regexOptions);
    }

    /// <summary>
    /// Lower-cases the input and replaces each phonetic-alphabet word with its letter wherever it
    /// occurs as a substring, also accepting "gulf", "leema" and "xray": "Alpha three" gives "a
    /// three" and "x-ray" gives "x".
    /// </summary>
    public static string ReturnPhoneticLetter(string input)
    {
        var phonetic = input.ToLower();

        if (phonetic.Contains("alpha")) phonetic = phonetic.Replace("alpha", "a");
        if (phonetic.Contains("bravo")) phonetic = phonetic.Replace("bravo", "b");
        if (phonetic.Contains("charlie")) phonetic = phonetic.Replace("charlie", "c");
        if (phonetic.Contains("delta")) phonetic = phonetic.Replace("delta", "d");
        if (phonetic.Contains("echo")) phonetic = phonetic.Replace("echo", "e");
        if (phonetic.Contains("foxtrot")) phonetic = phonetic.Replace("foxtrot", "f");
        if (phonetic.Contains("golf")) phonetic = phonetic.Replace("golf", "g");
        if (phonetic.Contains("gulf")) phonetic = phonetic.Replace("gulf", "g");
        if (phonetic.Contains("hotel")) phonetic = phonetic.Replace("hotel", "h");
        if (phonetic.Contains("india")) phonetic = phonetic.Replace("india", "i");
        if (phonetic.Contains("juliet")) phonetic = phonetic.Replace("juliet", "j");
        if (phonetic.Contains("kilo")) phonetic = phonetic.Replace("kilo", "k");
        if (phonetic.Contains("lima")) phonetic = phonetic.Replace("lima", "l");
        if (phonetic.Contains("leema")) phonetic = phonetic.Replace("leema", "l");
        if (phonetic.Contains("mike")) phonetic = phonetic.Replace("mike", "m");
        if (phonetic.Contains("november")) phonetic = phonetic.Replace("november", "n");
        if (phonetic.Contains("oscar")) phonetic = phonetic.Replace("oscar", "o");
        if (phonetic.Contains("papa")) phonetic = phonetic.Replace("papa", "p");
        if (phonetic.Contains("quebec")) phonetic = phonetic.Replace("quebec", "q");
        if (phonetic.Contains("romeo")) phonetic = phonetic.Replace("romeo", "r");
        if (phonetic.Contains("sierra")) phonetic = phonetic.Replace("sierra", "s");
        if (phonetic.Contains("tango")) phonetic = phonetic.Replace("tango", "t");
        if (phonetic.Contains("uniform")) phonetic = phonetic.Replace("uniform", "u");
        if (phonetic.Contains("victor")) phonetic = phonetic.Replace("victor", "v");
        if (phonetic.Contains("whiskey")) phonetic = phonetic.Replace("whiskey", "w");
        if (phonetic.Contains("x-ray")) phonetic = phonetic.Replace("x-ray", "x");
        if (phonetic.Contains("xray")) phonetic = phonetic.Replace("xray", "x");
        if (phonetic.Contains("yankee")) phonetic = phonetic.Replace("yankee", "y");
        if (phonetic.Contains("zulu")) phonetic = phonetic.Replace("zulu", "z");

        return phonetic;
    }
    
    /// <summary>
    /// Lower-cases the input and shortens "left" and "right" substrings to "l" and "r", so "two
    /// seven Left" gives "two seven l".
    /// </summary>
    public static string ReturnLeftRightLetter(string input)
    {
        var left = input.ToLower();

        if (left.Contains("left")) left = left.Replace("left", "l");
        if (left.Contains("right")) left = left.Replace("right", "r");
        
        return left;
    }

    /// <summary>
    /// Upper-cases the input only when it is exactly one lower-case ASCII letter; anything else,
    /// "ab" included, comes back as is.
    /// </summary>
    public static string CapitalizeIndividualLetters(string input)
    {
        if (input == "a") input = "A";
        if (input == "b") input = "B";
        if (input == "c") input = "C";
        if (input == "d") input = "D";
        if (input == "e") input = "E";
        if (input == "f") input = "F";
        if (input == "g") input = "G";
        if (input == "h") input = "H";
        if (input == "i") input = "I";
        if (input == "j") input = "J";
        if (input == "k") input = "K";
        if (input == "l") input = "L";
        if (input == "m") input = "M";
        if (input == "n") input = "N";
        if (input == "o") input = "O";
        if (input == "p") input = "P";
        if (input == "q") input = "Q";
        if (input == "r") input = "R";
        if (input == "s") input = "S";
        if (input == "t") input = "T";
        if (input == "u") input = "U";
        if (input == "v") input = "V";
        if (input == "w") input = "W";
        if (input == "x") input = "X";
        if (input == "y") input = "Y";
        if (input == "z") input = "Z";

        return input;
    }

    /// <summary>
    /// Upper-cases letters that directly follow digits: "27l" gives "27L", while "a3" is unchanged.
    /// </summary>
    public static string CapitalizeLettersGroupedWithNumbers(string input)
    {
        var pattern = @"(\d+)([a-zA-Z]+)";
        return Regex.Replace(input, pattern, m =>
        {
            var firstGroup = m.Groups[1].Value;
            var secondGroup = m.Groups[2].Value;
            return firstGroup + secondGroup.ToUpper();
        });
    }

    /// <summary>
    /// Walks the runs of capital letters or digits and puts a space between each run and the text
    /// before it; runs that touch stay joined, so "abc12DEF" gives "abc 12DEF". Text after the last
    /// run is added after a space, and the result is trimmed, so "12ab" gives "12 ab".
    /// </summary>
    public static string ConcatenateNumbersAndCapitalLetters(string text)
    {
        Regex regex = new Regex("([A-Z]+|\\d+)");
        MatchCollection matches = regex.Matches(text);
        int startIndex = 0;
        string concatenatedText = "";

        foreach (Match match in matches)
        {
            if (startIndex != match.Index)
            {
                concatenatedText += text.Substring(startIndex, match.Index - startIndex) + " ";
            }

            concatenatedText += match.Value;
            startIndex = match.Index + match.Length;
        }

        if (startIndex != text.Length)
        {
            concatenatedText += " " + text.Substring(startIndex);
        }

        return concatenatedText.Trim();
    }

    /// <summary>
    /// Joins every digit run and drops everything else: "A1 B23" gives "123".
    /// </summary>
    public static string ConcatenateNumbers(string text)
    {
        Regex regex = new Regex(@"\d+");
        MatchCollection matches = regex.Matches(text);
        string concatenatedNumbers = "";

        foreach (Match match in matches)
        {
            concatenatedNumbers += match.Value;
        }

        return concatenatedNumbers;
    }

    /// <summary>
    /// Returns the phonetic word for A to Z, ignoring case; any other character, digits included,
    /// gives the literal "unknown".
    /// </summary>
    public static string ConvertToPhonetic(char inputChar)
    {
        switch (char.ToUpper(inputChar))
        {
            case 'A':
                return "alpha";
            case 'B':
                return "bravo";
            case 'C':
                return "charlie";
            case 'D':
                return "delta";
            case 'E':
                return "echo";
            case 'F':
                return "foxtrot";
            case 'G':
                return "golf";
            case 'H':
                return "hotel";
            case 'I':
                return "india";
            case 'J':
                return "juliet";
            case 'K':
                return "kilo";
            case 'L':
                return "lima";
            case 'M':
                return "mike";
            case 'N':
                return "november";
            case 'O':
                return "oscar";
            case 'P':
                return "papa";
            case 'Q':
                return "quebec";
            case 'R':
                return "romeo";
            case 'S':
                return "sierra";
            case 'T':
                return "tango";
            case 'U':
                return "uniform";
            case 'V':
                return "victor";
            case 'W':
                return "whiskey";
            case 'X':
                return "x-ray";
            case 'Y':
                return "yankee";
            case 'Z':
                return "zulu";
            default:
                return "unknown"; // for characters that are not A-Z
        }
    }

    /// <summary>
    /// Lower-cases only an upper-case first character, so "Tower" gives "tower".
    /// </summary>
    public static string FirstCharToLowerCase(this string input)
    {
        if (!string.IsNullOrEmpty(input) && char.IsUpper(input[0]))
            return char.ToLower(input[0]) + input[1..];
        return input;
    }

    /// <summary>
    /// Checks shape only: letters, digits and _ . + - before the '@', then a domain label, a dot
    /// and more labels. Null input makes Regex.IsMatch throw.
    /// </summary>
    public static bool IsValidEmail(string email)
    {
        // Define a regex pattern for validating email addresses
        var pattern = @"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$";
        return Regex.IsMatch(email, pattern);
    }
    
    /// <summary>
    /// Extracts the altimeter (FAA) or QNH (ICAO) value from a metar, falling back to the other form if missing.
    /// </summary>
    /// <returns>The pressure value found and the region whose form it is in</returns>
    public static (string firstParsedString, Phraseology regionUsed) GetQNHOrAltimeterFromMetar(Phraseology region, string metar, bool addDecimal = false)
    {
        // With region FAA, a METAR that has "Q1013" but no altimeter group returns ("1013", ICAO);
        // with neither group the result is an empty string and the requested region.
        string returnedString;
        Phraseology regionUsed = region;
        if (region == Phraseology.FAA)
        {
            returnedString = GetAltimeterFromMetar(metar, addDecimal);
        }
        else
        {
            returnedString = GetQNHFromMetar(metar);
        }

        // Try the flip, see if it has inches or hectopascals instead
        if (string.IsNullOrEmpty(returnedString))
        {
            var altimeterString = region == Phraseology.FAA ? GetQNHFromMetar(metar) : GetAltimeterFromMetar(metar, addDecimal);
            if (!string.IsNullOrEmpty(altimeterString))
            {
                regionUsed = region == Phraseology.FAA ? Phraseology.ICAO : Phraseology.FAA;
                returnedString = region == Phraseology.FAA ? GetQNHFromMetar(metar) : GetAltimeterFromMetar(metar, addDecimal);
            }
        }
        return (returnedString, regionUsed);
    }

    /// <summary>
    /// The letters before the first digit: "A3" gives "A", "AB12" gives "AB". A name without
    /// leading letters, or without digits, is returned unchanged.
    /// </summary>
    private static string ExtractTaxiwayPrefix(string taxiway)
    {
        if (string.IsNullOrEmpty(taxiway)) return taxiway;

        int firstDigit = 0;
        while (firstDigit < taxiway.Length && !char.IsDigit(taxiway[firstDigit])) firstDigit++;

        return firstDigit == 0 ? taxiway : taxiway.Substring(0, firstDigit);
    }

    /// <summary>
    /// Merges consecutive segments of one taxiway into its base name: ["A", "A3", "A5", "B"] gives
    /// ["A", "B"], and ["A3", "A5"] gives ["A"]. XRW crossing markers always stay in place. A later
    /// segment of the same taxiway rewrites the entry before the crossing, not the crossing, so
    /// ["A3", "XRW27", "A5"] gives ["A", "XRW27"]. Null or empty input gives a new empty list.
    /// </summary>
    public static List<string> CollateTaxiPath(List<string> taxiPath)
    {
        if (taxiPath == null || taxiPath.Count == 0) return new List<string>();
        
        List<string> collatedPath = new List<string>();
        // currentPrefix holds the last taxiway item seen, in full (for example "A5"), not just its
        // base; crossings leave it unchanged.
        string currentPrefix = null;
        
        foreach (var item in taxiPath)
        {
            // If it's a runway crossing, add it directly
            if (item.StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
            {
                collatedPath.Add(item);
                continue;
            }
            
            // Skip duplicates of the exact same item
            if (item == currentPrefix) continue; 
            
            string itemNoParent = ExtractTaxiwayPrefix(item);
            
            // Example item = A3, itemNoParent = A. 
            // If the last item added in our collated path shares the same base prefix, update it instead of adding a new node.
            if (collatedPath.Count > 0 && currentPrefix != null)
            {
                // The merge needs the item to have a number part, so a bare "A" after "A3" fails
                // the test and is appended as a new node.
                string currentPrefixNoParent = ExtractTaxiwayPrefix(currentPrefix);
                
                // If they share the same base prefix (e.g. target A3, and we just passed current A)
                if (itemNoParent == currentPrefixNoParent && item != itemNoParent)
                {
                    // Don't overwrite runway crossings that were added directly to the path
                    string lastItem = collatedPath[collatedPath.Count - 1];
                    bool lastItemIsCrossing = lastItem.StartsWith("XRW", StringComparison.OrdinalIgnoreCase);

                    // Check the item before the crossing instead
                    if (lastItemIsCrossing)
                    {
                        // Walks back past crossings to the nearest taxiway entry and rewrites it
                        // to the base name, unless it already is the base name.
                        for (int i = collatedPath.Count - 2; i >= 0; i--)
                        {
                            if (!collatedPath[i].StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
                            {
                                if (collatedPath[i] == itemNoParent)
                                {
                                    break;
                                }

                                // Replace it with the base prefix
                                collatedPath[i] = itemNoParent;
                                break;
                            }
                        }
                    }
                    else if (lastItem != itemNoParent)
                    {
                        // Replace it with the base prefix
                        collatedPath[collatedPath.Count - 1] = itemNoParent;
                    }
                    
                    currentPrefix = item;
                    continue;
                }
            }
            
            // Otherwise, it's a new taxiway node!
            collatedPath.Add(item);
            currentPrefix = item;
        }

        return collatedPath;
    }

    /// <summary>
    /// Remove duplicate entries from a list of strings while preserving order.
    /// </summary>
    /// <param name="input">The input list.</param>
    /// <returns>A new list containing only unique strings.</returns>
    public static List<string> RemoveDuplicateEntriesFromStringList(List<string> input)
    {
        // HashSet uses the default case-sensitive string comparer, so "A" and "a" both stay, and
        // the first copy of each keeps its place.
        var seen = new HashSet<string>();
        var result = new List<string>();

        foreach (var s in input)
        {
            if (seen.Add(s))
                result.Add(s);
        }

        return result;
    }

    /// <summary>
    /// Returns the digits of the first chunk that starts with 'Q' before an exact "RMK" chunk, or
    /// an empty string: "Q1013" gives "1013" and "Q0998" gives "0998".
    /// </summary>
    private static string GetQNHFromMetar(string metar)
    {
        if (string.IsNullOrEmpty(metar)) return string.Empty;
        var metarWords = ReturnWordsInStringAsList(metar);
        foreach (var chunk in metarWords)
        {
            if (chunk == "RMK") break;
            if (chunk.StartsWith("Q")) return ReturnNumbersInString(chunk);
        }

        return string.Empty;
    }

    /// <summary>
    /// Takes the first five-character chunk before an exact "RMK" that starts with 'A', is not
    /// "AUTO" and holds at least three digits: "A2992" gives "2992", or "29.92" with addDecimal.
    /// </summary>
    private static string GetAltimeterFromMetar(string metar, bool addDecimal)
    {
        var metarWords = ReturnWordsInStringAsList(metar);
        foreach (var chunk in metarWords)
        {
            if (chunk == "RMK") break;
            if (!chunk.StartsWith("A") || chunk == "AUTO" || chunk.Length != 5) continue;
            var returnedChunkString = ReturnNumbersInString(chunk);

            if (returnedChunkString.Length >= 3)
            {
                if (addDecimal)
                    returnedChunkString = returnedChunkString.Insert(2, ".");
                return returnedChunkString;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Converts an LLM response into display text (spoken numbers collapsed into digits)
    /// and a speakable version for TTS.
    /// </summary>
    public static TextSpeakPhrase ParseLLMResponse(string input, bool speaksTree, Phraseology region, CommonData commonData)
    {
        // response becomes the display text and returnedDialog the spoken text. Both start from
        // the same input but change independently, so the speech never sees the digit collapsing
        // done to the text.
        var response = input;
        var returnedDialog = input;
        var exclusions = new List<string>();

        // Every active aircraft's callsign text and the player's callsign digits go into
        // exclusions and are passed to ConvertPhoneticToLettersExcludingCallSigns below.
        List<string> allAircraftCallsigns = commonData.ActiveAircraftRuntimeSet.Items
            .Select(x => x.AircraftData.CallsignText)
            .ToList();
        allAircraftCallsigns.Add(ReturnNumbersInString(commonData.PlayerData.playerAircraft.AircraftData.CallsignText));
        exclusions.AddRange(allAircraftCallsigns);

        // Each captured group is a single word, so these patterns need exactly three or four
        // separate number words. "point" and "decimal" can fill a slot, but they are not
        // NumberWords keys and stay as words.
        string numberWordPattern =
            @"(?:zero|one|two|three|four|five|six|seven|eight|niner|nine|point|decimal)";

        // "flight level three five zero" becomes "FL350"; "niner" turns into "9" because
        // ReplaceWordWithNumber tries it before "nine".
        response = new Regex(
            @"\bflight level\s+(" + numberWordPattern + @")\s+(" + numberWordPattern + @")\s+(" + numberWordPattern + @")\b",
            RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(response, match =>
        {
            var firstGroup = ReplaceWordWithNumber(match.Groups[1].Value);
            var secondGroup = ReplaceWordWithNumber(match.Groups[2].Value);
            var thirdGroup = ReplaceWordWithNumber(match.Groups[3].Value);
            var groupConcat = firstGroup + secondGroup + thirdGroup;
            exclusions.Add(groupConcat);
            var finalHeading = $"FL{groupConcat}";
            return finalHeading;
        });

        // For FAA a '.' goes after the first two digits, so "QNH one zero one three" gives "QNH
        // 10.13", while other regions give "QNH 1013". The Altimeter pattern below does the same,
        // so "Altimeter two niner niner two" gives "Altimeter 29.92" under FAA.
        response = new Regex(@"QNH\s*(?:is\s*)?(" + numberWordPattern + @")\s+(" + numberWordPattern + @")\s+(" + numberWordPattern
            + @")\s+(" + numberWordPattern + @")", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(response, match =>
        {
            var decimal1 = region == Phraseology.FAA ? "." : "";
            var firstGroup = ReplaceWordWithNumber(match.Groups[1].Value);
            var secondGroup = ReplaceWordWithNumber(match.Groups[2].Value);
            var thirdGroup = ReplaceWordWithNumber(match.Groups[3].Value);
            var fourthGroup = ReplaceWordWithNumber(match.Groups[4].Value);
            var thirdGroupConcat = firstGroup + secondGroup + thirdGroup + fourthGroup;
            exclusions.Add(thirdGroupConcat);
            var groupConcat = firstGroup + secondGroup + decimal1 + thirdGroup + fourthGroup;
            var finalStringOutput = $"QNH {groupConcat}";
            return finalStringOutput;
        });
        
        response = new Regex(@"Altimeter\s*(?:is\s*)?(" + numberWordPattern + @")\s+(" + numberWordPattern + @")\s+(" + numberWordPattern
            + @")\s+(" + numberWordPattern + @")", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(response, match =>
        {
            var decimal1 = region == Phraseology.FAA ? "." : "";
            var firstGroup = ReplaceWordWithNumber(match.Groups[1].Value);
            var secondGroup = ReplaceWordWithNumber(match.Groups[2].Value);
            var thirdGroup = ReplaceWordWithNumber(match.Groups[3].Value);
            var fourthGroup = ReplaceWordWithNumber(match.Groups[4].Value);
            var thirdGroupConcat = firstGroup + secondGroup + thirdGroup + fourthGroup;
            exclusions.Add(thirdGroupConcat);
            var groupConcat = firstGroup + secondGroup + decimal1 + thirdGroup + fourthGroup;
            var finalStringOutput = $"Altimeter {groupConcat}";
            return finalStringOutput;
        });
        
        // Four number words before Zulu or Local become a four-digit time: "one four three zero
        // Zulu" gives "1430 Zulu", and the Zulu or Local word keeps its case.
        response = new Regex(
            @"\b(" + numberWordPattern + @")\s+(" + numberWordPattern + @")\s+(" + numberWordPattern + @")\s+(" +
            numberWordPattern + @")\s+(Zulu|Local)\b",
            RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(response, match =>
        {
            var group1 = ReplaceWordWithNumber(match.Groups[1].Value);
            var group2 = ReplaceWordWithNumber(match.Groups[2].Value);
            var group3 = ReplaceWordWithNumber(match.Groups[3].Value);
            var group4 = ReplaceWordWithNumber(match.Groups[4].Value);
            var group5 = match.Groups[5].Value;
            var groupConcat = group1 + group2 + group3 + group4;
            exclusions.Add(groupConcat);
            return $"{groupConcat} {group5}";
        });

        // "Squawk seven seven zero zero" gives "Squawk 7700"; like the QNH and Altimeter patterns,
        // the label is rewritten in a fixed case.
        response = new Regex(@"Squawk\s*(?:is\s*)?(" + numberWordPattern + @")\s+(" + numberWordPattern + @")\s+(" + numberWordPattern
                              + @")\s+(" + numberWordPattern + @")", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(response, match =>
        {
            var firstGroup = ReplaceWordWithNumber(match.Groups[1].Value);
            var secondGroup = ReplaceWordWithNumber(match.Groups[2].Value);
            var thirdGroup = ReplaceWordWithNumber(match.Groups[3].Value);
            var fourthGroup = ReplaceWordWithNumber(match.Groups[4].Value);
            var groupConcat = firstGroup + secondGroup + thirdGroup + fourthGroup;
            exclusions.Add(groupConcat);
            var finalStringOutput = $"Squawk {groupConcat}";
            return finalStringOutput;
        });
        
        // There may be cases where the AI hyphenates, for example "F-18" - As we've just parsed this out, we need to remove the hyphen if it exists
        response = response.Replace("-", " ");
        // Runs after dashes have become spaces, and needs a digit on each side, so "2 point 5"
        // gives "2.5" while "two point five" stays.
        response = Regex.Replace(response, @"(?<=\d) decimal (?=\d)", ".", RegexOptions.IgnoreCase);
        response = Regex.Replace(response, @"(?<=\d) point (?=\d)", ".", RegexOptions.IgnoreCase);
        response = WordConverter.ConvertRunwayFullToShorthand(response);
        response = WordConverter.ConvertPhoneticToLettersExcludingCallSigns(response, false, allAircraftCallsigns);
        
        // Do the SID/STAR names separately on the spoken version only
        if (commonData.PlayerData.playerAircraft?.FlightPlan != null)
        {
            // A name is replaced only if it occurs as a whole word in the original input; the
            // replacement ignores case and happens once per list entry, and empty names are
            // skipped.
            var fp = commonData.PlayerData.playerAircraft.FlightPlan;
            List<string> flightPlanSTARDNames = new List<string> { fp.plannedSid, fp.plannedSidX, fp.plannedStar, fp.plannedStarX, fp.approachName.text, fp.plannedApproachX};
            foreach (var procedure in flightPlanSTARDNames)
            {
                if (string.IsNullOrEmpty(procedure)) continue;

                // Trigger only if name is found in response
                if (!Regex.IsMatch(returnedDialog, @"\b" + Regex.Escape(procedure) + @"\b", RegexOptions.IgnoreCase)) continue;

                var speakName = (ParseProcedureName(procedure, commonData, default)).speak;
                returnedDialog = returnedDialog.Replace(procedure, speakName, StringComparison.OrdinalIgnoreCase);  // Call ONCE per procedure!
            }
        }
        
        returnedDialog = WordConverter.ConvertAirframeTypeToSpoken(returnedDialog);
        returnedDialog = WordConverter.ConvertCallsignTextToSpoken(returnedDialog, commonData);
        returnedDialog = WordConverter.ConvertRunwayShorthandToFull(returnedDialog);
        returnedDialog = WordConverter.ConvertFullStringNouns(returnedDialog, commonData);
        // Only whole parts of three or more digits before "feet" are spelled here, so "50 feet"
        // reaches the later decimal converter still in digits.
        returnedDialog = NumberInputToWordsForFeet(returnedDialog);
        returnedDialog = NumberInputToWordsForOClock(returnedDialog);
        returnedDialog = WordConverter.ConvertOutputStringNumberDecimals(returnedDialog, region);
        returnedDialog = WordConverter.ConvertAbbreviationsToPhonetic(returnedDialog);
        returnedDialog = WordConverter.ConvertAirportIcaoToSpoken(returnedDialog, commonData);
        returnedDialog = returnedDialog.Replace("  ", " ");
        
        EventLogger.Log($"[Utility] ParseResponse: input: {input}\n text: {response}\n speak: {returnedDialog}", true);
        
        return new TextSpeakPhrase(response, returnedDialog);
    }

    /// <summary>
    /// Parses one METAR wind group such as "01009KT", "16006KT", "15008G15KT", "18020G40KT".
    /// Handles variable direction ("VRB01005KT"), metric ("15005MPS") and gusts ("18020G40KT").
    /// </summary>
    public static bool TryParseMetarWindGroup(string chunk, out int directionTrue, out bool isVariable,
        out int speedRaw, out int gustRaw, out bool isMps)
    {
        // Every output is zeroed first, so each false return leaves them at 0 or false.
        directionTrue = 0;
        isVariable = false;
        speedRaw = 0;
        gustRaw = 0;
        isMps = false;
        if (string.IsNullOrEmpty(chunk)) return false;
        var match = metarWindRegex.Match(chunk);
        if (!match.Success) return false;
        var dir = match.Groups["dir"].Value;
        isVariable = dir == "VRB";
        // "27015G25KT" gives direction 270, speed 15 and gust 25; "VRB03KT" sets the variable flag
        // and leaves the direction at 0.
        if (!isVariable) directionTrue = int.Parse(dir);
        speedRaw = int.Parse(match.Groups["spd"].Value);
        if (match.Groups["gst"].Success) gustRaw = int.Parse(match.Groups["gst"].Value);
        string unit = match.Groups["unit"].Value;
        isMps = unit == "MPS";
        // KMH values are converted to knots and isMps stays false, so callers treat them as knots:
        // 18 km/h becomes 9.7, rounded to 10.
        if (unit == "KMH") // km/h -> knots
        {
            speedRaw = Mathf.RoundToInt(speedRaw * 0.539957f);
            gustRaw = Mathf.RoundToInt(gustRaw * 0.539957f);
        }
        return true;
    }

    /// <summary>
    /// Parses a METAR visibility chunk ("10SM", "1/2SM", "M1/4SM", or "1/2SM" following a "1" chunk).
    /// Returns total statute miles and whether the preceding chunk was folded in as whole miles,
    /// so the caller can treat both chunks as one visibility group.
    /// </summary>
    public static bool TryParseMetarVisibilitySM(string chunk, string previousChunk, out float miles, out bool usedPreviousChunk)
    {
        miles = -1f;
        usedPreviousChunk = false;
        if (string.IsNullOrEmpty(chunk) || !chunk.EndsWith("SM")) return false;
        string core = chunk.Substring(0, chunk.Length - 2);
        // The M (less than) and P (more than) prefixes are dropped here, so callers must read them
        // from the chunk itself: "M1/4SM" gives 0.25 and "P6SM" gives 6.
        if (core.StartsWith("M") || core.StartsWith("P")) core = core.Substring(1);
        if (core.Length == 0) return false;
        if (core.Contains("/"))
        {
            var parts = core.Split('/');
            if (parts.Length != 2) return false;
            if (!int.TryParse(parts[0], out int n) || !int.TryParse(parts[1], out int d)) return false;
            // Only the common METAR fractions; anything else is a malformed chunk.
            if (d != 2 && d != 4 && d != 8 && d != 16) return false;
            miles = (float)n / d;
            // Whole miles carried in the previous chunk ("1 1/2SM").
            if (!string.IsNullOrEmpty(previousChunk) && previousChunk.Length <= 2 && int.TryParse(previousChunk, out int w))
            {
                miles += w;
                usedPreviousChunk = true;
            }
            return true;
        }
        if (!int.TryParse(core, out int whole)) return false;
        miles = whole;
        return true;
    }

    /// <summary>
    /// Spoken METAR visibility as words: "ten", "one and one half", "three quarters", "five".
    /// </summary>
    public static string ReturnVisibilityMilesSpoken(float miles)
    {
        // The 0.001 nudge stops a float just under a whole number, such as 2.9999, from flooring
        // to the mile below.
        int whole = Mathf.FloorToInt(miles + 0.001f);
        // The fraction is rounded to sixteenths: 1.5 gives 8/16, reduced to 1/2, "one and one
        // half"; 0.75 gives 12/16, reduced to 3/4, "three quarters".
        int sixteenths = Mathf.RoundToInt((miles - whole) * 16f);
        if (sixteenths >= 16) // roll over into the next whole mile
        {
            whole += 1;
            sixteenths = 0;
        }
        if (sixteenths <= 0) return NumberToWords(whole);

        int numerator = sixteenths;
        int denominator = 16;
        // sixteenths lies between 1 and 15 here, so halving always ends at an odd numerator.
        while (numerator % 2 == 0) // reduce (8/16 -> 1/2 "half", 6/16 -> 3/8, 4/16 -> 1/4 "quarter")
        {
            numerator /= 2;
            denominator /= 2;
        }
        string fraction = denominator switch
        {
            8 => numerator == 1 ? "eighth" : "eighths",
            4 => numerator == 1 ? "quarter" : "quarters",
            2 => numerator == 1 ? "half" : "halves",
            _ => numerator == 1 ? "sixteenth" : "sixteenths"
        };
        string fractionWords = $"{NumberToWords(numerator)} {fraction}";
        return whole == 0 ? fractionWords : $"{NumberToWords(whole)} and {fractionWords}";
    }

    /// <summary>
    /// Parses the metar and returns the speakable wind as well as direction and speed
    /// </summary>
    public static (string windSpokenResponse, string windDirection, string windSpeed, string windGust)
        GetWindFromMetar(string metarChunk, int magneticDeclination, CommonData commonData,
            Phraseology region = Phraseology.FAA)
    {
        // "000" stays in any field that is not filled; callers compare windGust with "000" to tell
        // whether there are gusts.
        string directionDegrees = "000";
        string speed = "000";
        string windGust = "000";
        // FAA wording is "wind 270 at 15, gusts 25"; other regions read "surface wind 270 degrees,
        // 15 knots, gusting 25 knots".
        bool lowerToUpperString = region == Phraseology.FAA;
        string windString = lowerToUpperString ? "wind" : "surface wind";

        var sb = new StringBuilder();

        bool wasWindGroup = TryParseMetarWindGroup(metarChunk, out int directionRaw, out bool isVariable, out int speedRaw, out int gustRaw, out bool isMps);
        // isMps is false for KMH groups, which TryParseMetarWindGroup has already converted, so
        // their unit is spoken as knots.
        string speedUnit = isMps ? "meters per second" : "knots";

        if (wasWindGroup && isVariable)
        {
            if (speedRaw > 0)
            {
                sb.Append(lowerToUpperString
                    ? $"{windString} variable at {speedRaw}"
                    : $"{windString} variable, {speedRaw} {speedUnit}");
                speed = speedRaw.ToString();
            }
            else
            {
                sb.Append(windString + " variable");
                speed = "variable";
            }
        }
        else if (!wasWindGroup)
        {
            // A chunk that is not a wind group is reported as variable wind rather than as an
            // error.
            sb.Append(windString + " variable");
            speed = "variable";
        }
        else
        {
            // A non-empty debug override replaces the METAR direction or speed, and an override
            // speed has its leading zeros trimmed; gusts always come from the METAR.
            string debugDir = string.IsNullOrEmpty(commonData.DebugData.WindDirection) ? directionRaw.ToString("D3") : commonData.DebugData.WindDirection;
            string debugSpeed = string.IsNullOrEmpty(commonData.DebugData.WindSpeed) ? speedRaw.ToString() : commonData.DebugData.WindSpeed.TrimStart('0');
        
            // The true direction is corrected by the airport's declination and rounded to tens,
            // and a result of 0 is written as "360"; the value is always three digits.
            var windHeadingAdjusted = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(int.Parse(debugDir), magneticDeclination));
            var windHeadingAdjustedTens = windHeadingAdjusted.RoundToNearestTen();
            if (windHeadingAdjustedTens == 0) windHeadingAdjustedTens = 360;
            var windDirAdjusted = windHeadingAdjustedTens.ToString("D3");
            // An override speed that is not a number falls back to the METAR speed. A speed of 0
            // reads "calm" and leaves the direction at "000".
            if (!int.TryParse(debugSpeed, out int windSpeedAdjusted)) { windSpeedAdjusted = speedRaw; }
            if (windSpeedAdjusted == 0)
            {
                sb.Append(windString + " calm");
                speed = "calm";
            }
            else
            {
                if (lowerToUpperString)
                {
                    sb.Append(windString + " " + windDirAdjusted + " at " + debugSpeed);
                }
                else
                {
                    sb.Append(windString + " " + windDirAdjusted + " degrees, " + debugSpeed + " " + speedUnit);
                }
                
                if (gustRaw > 0)
                {
                    if (lowerToUpperString)
                    {
                        sb.Append($", gusts {gustRaw}");
                    }
                    else
                    {
                        sb.Append($", gusting {gustRaw} {speedUnit}");
                    }
                    
                    windGust = gustRaw.ToString();
                }
                
                directionDegrees = windDirAdjusted;
                speed = debugSpeed;
            }
        }

        var speakString = sb.ToString();
        return (speakString, directionDegrees, speed, windGust);
    }

    public static (string formattedAltitude, string speakableString)
        ReturnOperativeAltitude(List<string> words, string callsignNumber)
    {
        // Rebuilds a cleaned string after each word and calls PhoneticMatcher.FindAltitude on the
        // growing text; only the result after the last word is returned, together with that final
        // string. An empty list returns two empty strings.
        if (words.Count == 0) return (string.Empty, string.Empty);
        var sb = new StringBuilder();
        string returnAltitude = string.Empty;
        string concatString = string.Empty;
        foreach (var word in words)
        {
            var unSpacedString = word;
            // Skip single-digit fields as these are not part of the altitude
            if (unSpacedString == "1" || unSpacedString == "2" || unSpacedString == "3" || unSpacedString == "4" || unSpacedString == "5" || unSpacedString == "6" || unSpacedString == "7" || unSpacedString == "8" || unSpacedString == "9") continue;
            // Words "1" to "9" were skipped just above. "FL350" becomes "Flight Level 350", while
            // "FL" with no digits is kept as is.
            if (unSpacedString.Contains("FL", StringComparison.OrdinalIgnoreCase) && ReturnHasNumbersInString(word))
                unSpacedString = unSpacedString.Replace("FL", "Flight Level ", StringComparison.OrdinalIgnoreCase);

            sb.Append(unSpacedString);
            sb.Append(" ");
            
            concatString = sb.ToString();
            if (string.IsNullOrEmpty(concatString)) return (string.Empty, string.Empty);
            concatString = concatString.Replace(",", string.Empty, StringComparison.OrdinalIgnoreCase);
            concatString = concatString.Replace("climb 2 ", "climb to", StringComparison.OrdinalIgnoreCase);
            concatString = concatString.Replace("descend 2 ", "descend to", StringComparison.OrdinalIgnoreCase);
            concatString = concatString.Replace("descent 2 ", "descent to", StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(callsignNumber))
            {
                // The callsign number is removed only when it has a space on each side, so one at
                // the very start of the text stays.
                concatString = concatString.Replace(" " + callsignNumber + " ", string.Empty);
            }

            concatString = RemoveCommaAnomalies(concatString);

            returnAltitude = PhoneticMatcher.FindAltitude(concatString);
        }

        return (returnAltitude, concatString);
    }

    /// <summary>
    /// Upper-cases the first letter of the string and the first letter after each '.', '!' or '?',
    /// skipping any spaces or digits between: "hi. 2 ok" gives "Hi. 2 Ok". All other letters are
    /// left alone.
    /// </summary>
    public static string CapitalizeFirstInSentence(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }

        // Firstly do a pass to capitalise standard sentence format
        bool newSentence = true;
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (newSentence && Char.IsLetter(s[i]))
            {
                sb.Append(Char.ToUpper(s[i]));
                newSentence = false;
            }
            else
            {
                sb.Append(s[i]);
            }

            if (s[i] == '!' || s[i] == '?' || s[i] == '.')
            {
                newSentence = true;
            }
        }

        return sb.ToString();        
    }

    /// <summary>
    /// Upper-cases the first character and lower-cases all the others: "hELLO wORLD" gives "Hello
    /// world". Null input throws.
    /// </summary>
    public static string CapitalizeFirstInString(string s)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            if (i == 0)
            {
                sb.Append(char.ToUpper(s[i]));
            }
            else
            {
                sb.Append(char.ToLower(s[i]));
            }
        }

        return sb.ToString();
    }

    public static string CapitalizeFirstLetterInAllWords(string s)
    {
        // Lower-cases first because ToTitleCase leaves all-capital words as they are; it uses the
        // current culture, so "RUNWAY two" gives "Runway Two".
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower());
    }

    // This function is used when passing the input to the LLM to reduce capitalization complexity
    // It will change words like "TAXI" to "taxi", and keep single capitals as they are
    public static string RemoveCapitalsUnlessIsolated(string input)
    {
        // Lower-cases each whole word of two or more capitals: "TAXI to A3" gives "taxi to A3". A
        // capital run joined to digits, as in "RWY27", has no word boundary after it and stays
        // upper case.
        return Regex.Replace(input, @"\b[A-Z]{2,}\b|(?<!\b)[A-Z]", match =>
        {
            return match.Value.Length == 1 ? match.Value : match.Value.ToLower();
        });
    }

    /// <summary>
    /// Computes edit distance with unit-cost insertion, deletion and substitution, keeping only two
    /// rows of the table, so "kitten" to "sitting" is 3. Equal strings, two nulls included, give 0,
    /// and any other pair with a null or empty side gives 100.
    /// </summary>
    public static int GetDamerauLevenshteinDistance(string s, string t)
    {
        if (string.Equals(s, t)) return 0;                  // ❶ fast path
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(t))
            return 100;                              // ❷ huge penalty

        int n = s.Length, m = t.Length;
        if (n == 0) return m;
        if (m == 0) return n;

        // Rows are indexed by position in s; the swap after each column leaves the finished row in
        // prev, so prev[n] holds the answer.
        var prev = new int[n + 1];
        var curr = new int[n + 1];

        for (int i = 0; i <= n; i++) prev[i] = i;

        for (int j = 1; j <= m; j++)
        {
            char tj = t[j - 1];
            curr[0] = j;

            for (int i = 1; i <= n; i++)
            {
                int cost = (s[i - 1] == tj) ? 0 : 1;
                curr[i] = Mathf.Min(
                    Mathf.Min(curr[i - 1] + 1,       // insertion
                        prev[i] + 1),          //   deletion
                    prev[i - 1] + cost);        //   substitution
            }
            (prev, curr) = (curr, prev);          // swap rows instead of copy
        }
        return prev[n];
    }

    /// <summary>
    /// Deletes a space directly before each digit: "runway 27 left" gives "runway27 left".
    /// </summary>
    public static string RemoveSpacesBeforeNumbers(string input)
    {
        const string pattern = @" \d";
        return Regex.Replace(input, pattern, m => m.Value.TrimStart());
    }

    /// <summary>
    /// Parses and prints with the current culture, always to three decimals: "121.9" gives
    /// "121.900". Non-numeric input throws.
    /// </summary>
    public static string TrimFrequency(string frequencyIn)
    {
        if (string.IsNullOrEmpty(frequencyIn))
            return string.Empty;

        return float.Parse(frequencyIn).ToString("0.000");
    }

    /// <summary>
    /// Converts a METAR into a speakable automated weather report.
    /// Handles visibility normalisation and reports every present‑weather phenomenon it finds.
    /// </summary>
    /// <param name="metar">Raw METAR text.</param>
    /// <param name="airport">Current airport (for name/ICAO).</param>
    /// <param name="commonData">Shared state.</param>
    /// <param name="auStyle">Use the automated weather information service wording.</param>
    /// <returns>Formatted report ready for TTS / UI.</returns>
    public static AirportATIS ParseMetarToAwos(string metar, Airport airport, CommonData commonData, bool auStyle = false)
    {
        var airportName = WordConverter.ParseAirportName(airport.name);
        var metarChunks = string.IsNullOrEmpty(metar) || metar == "FAILED" ? new List<string>() : ReturnWordsInStringAsList(metar);

        // Rainfall is carried as an "RF00.8/" chunk; keep it for the speakable report.
        string rainfallMillimetresRaw = null;
        if (auStyle)
        {
            foreach (var chunk in metarChunks)
            {
                if (!chunk.StartsWith("RF") || !chunk.Contains("/") || chunk.Length < 6) continue;
                var mmString = chunk.Substring(2, chunk.IndexOf('/') - 2);
                if (float.TryParse(mmString, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    rainfallMillimetresRaw = mmString;
                break;
            }
        }

        // Cut at the remarks section (RMK): remarks are not speakable METAR content.
        var rmkIndex = metarChunks.FindIndex(c => c.Contains("RMK"));
        if (rmkIndex >= 0) metarChunks = metarChunks.GetRange(0, rmkIndex);

        TruncateMetarChunksAtTrend(metarChunks);

        // Observation time: the first ddhhmmZ group in the bare METAR.
        string observationTime = null;
        foreach (var chunk in metarChunks)
        {
            if (chunk.Length == 7 && chunk.EndsWith("Z") && long.TryParse(chunk.Substring(0, 6), out _))
            {
                observationTime = chunk.Substring(2, 4);
                break;
            }
        }

        // Fall back to sim Zulu time when the report omits a parseable time.
        if (string.IsNullOrEmpty(observationTime))
        {
            observationTime = TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hhmm");
        }

        // ------------------------------------------------------------------
        // 1) Wind
        // ------------------------------------------------------------------
        string primaryWindReport = "Wind MISSING";
        string windMetarText = "Wind missing";
        string windSpeech = "Wind currently not available";
        
        for (var i = 0; i < metarChunks.Count; i++)
        {
            var chunk = metarChunks[i];
            if (chunk.EndsWith("KT") || chunk.EndsWith("MPS"))
            {
                // Skip the airport identifier itself
                if (chunk == airport.icaoId) continue;
                if (ReturnHasNumbersInString(chunk) || chunk.StartsWith("VRB"))
                {
                    var (windChunkSpokenResponse, windDirection, windSpeed, windVelocityGust) =
                        GetWindFromMetar(chunk, airport.magneticDeclination, commonData, airport.region);

                    var speed = chunk.EndsWith("MPS") ? "MPS" : "KT";
                    if (windChunkSpokenResponse.Contains("calm"))
                        primaryWindReport = "Wind calm";
                    else if (windChunkSpokenResponse.Contains("variable"))
                    {
                        primaryWindReport = "Wind VRB" + windSpeed.PadLeft(2, '0') + speed;
                    }
                    else
                    {
                        if (windVelocityGust != "000")
                        {
                            primaryWindReport = "Wind " + windDirection.PadLeft(3, '0') + windSpeed.PadLeft(2, '0') + "G" +
                                             windVelocityGust.PadLeft(2, '0') + speed;
                        }
                        else
                        {
                            primaryWindReport = "Wind " + windDirection.PadLeft(3, '0') + windSpeed.PadLeft(2, '0') + speed;
                        }
                    }
                    
                    if (auStyle)
                    {
                        if (windChunkSpokenResponse.Contains("calm"))
                            windChunkSpokenResponse = "Wind calm";
                        else if (windChunkSpokenResponse.Contains("variable"))
                        {
                            windChunkSpokenResponse = windSpeed != "variable" && windSpeed != "000"
                                ? "Wind variable at " + windSpeed + " knots"
                                : "Wind variable";
                        }
                        else
                        {
                            windChunkSpokenResponse =
                                "Wind " + windDirection.PadLeft(3, '0') + " degrees magnetic at " + windSpeed + " knots";
                            if (windVelocityGust != "000")
                            {
                                windChunkSpokenResponse += ".. Maximum " + windVelocityGust + " knots";
                            }
                        }
                    }

                    // Handle variable wind if present
                    if (i + 1 < metarChunks.Count)
                    {
                        var next = metarChunks[i + 1];
                        if (next.Length == 7 && next.IndexOf('V') == 3 && !next.Contains("VRB"))
                        {
                            var bits = next.Split('V');
                            if (bits.Length == 2 && int.TryParse(bits[0], out var v1) && int.TryParse(bits[1], out var v2))
                            {
                                // True To Magnetic Conversion
                                var windHeadingAdjusted1 = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(v1, airport.magneticDeclination));
                                var windHeadingAdjusted2 = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(v2, airport.magneticDeclination));
                                
                                var windHeadingAdjustedTens1 = windHeadingAdjusted1.RoundToNearestTen();
                                var windHeadingAdjustedTens2 = windHeadingAdjusted2.RoundToNearestTen();
                                
                                // Headings that round to 0 are reported as 360
                                if (windHeadingAdjustedTens1 == 0) windHeadingAdjustedTens1 = 360;
                                if (windHeadingAdjustedTens2 == 0) windHeadingAdjustedTens2 = 360;

                                var winDirAdjusted1 = windHeadingAdjustedTens1.ToString("D3");
                                var winDirAdjusted2 = windHeadingAdjustedTens2.ToString("D3");
                                
                                primaryWindReport += $" {winDirAdjusted1}V{winDirAdjusted2}";
                                
                                if (airport.region == Phraseology.FAA)
                                    windChunkSpokenResponse += $", wind variable between {winDirAdjusted1} and {winDirAdjusted2}";
                                else
                                    windChunkSpokenResponse += $", varying between {winDirAdjusted1} degrees and {winDirAdjusted2} degrees";
                            }
                        }
                    }

                    if (auStyle) windSpeech = windChunkSpokenResponse.Replace("..", ".");
                    windMetarText = SpeakWindPhraseDigits(windChunkSpokenResponse).Replace("Wind", "Weend");
                    break;
                }
            }
        }

        // ------------------------------------------------------------------
        // 2) Visibility
        // ------------------------------------------------------------------
        string primaryVisibilityReport = "Visibility MISSING";
        string visibilityMetarText     = "Visibility missing";
        string visibilitySpeech        = "Visibility currently not available";

        var isCavok      = metarChunks.Contains("CAVOK");
        
        if (isCavok)
        {
            primaryVisibilityReport =
                auStyle ? "Visibility 25KM" : "Visibility 10KM or more";
            visibilityMetarText = auStyle ? "Visibility two five kilometres" : "Visibility one zero kilometers or more";
            visibilitySpeech = "Visibility 25 kilometres";
        }

        else
        {
            for (int i = 0; i < metarChunks.Count; i++)
            {
                var chunk = metarChunks[i];

                // Statute miles form (e.g. "7SM" or "M1/4SM")
                if (chunk.EndsWith("SM") && chunk.Length > 2)
                {
                    var vis = chunk.Substring(0, chunk.Length - 2);
                    string prefix = vis.StartsWith("M") ? "less than " : vis.StartsWith("P") ? "greater than " : string.Empty;
                    var core = vis.TrimStart('P', 'M');

                    string spokenCore;
                    if (core.Contains("/"))
                    {
                        // Fraction: check previous chunk for whole miles
                        switch (core)
                        {
                            case "1/4": spokenCore = "one quarter"; break;
                            case "1/2": spokenCore = "one half"; break;
                            case "3/4": spokenCore = "three quarters"; break;
                            case "1/8": spokenCore = "one eighth"; break;
                            case "3/8": spokenCore = "three eighths"; break;
                            case "5/8": spokenCore = "five eighths"; break;
                            case "7/8": spokenCore = "seven eighths"; break;
                            default: spokenCore = SpeakDigitGroup(core.Replace("/", " ").Replace(" ", "")); break;
                        }
                        if (i > 0 && metarChunks[i - 1].Length <= 2 && int.TryParse(metarChunks[i - 1], out int whole))
                        {
                            // space-separated form, e.g. "1 1/2SM" -> "one and one half"
                            spokenCore = SpeakDigitGroup(whole.ToString()) + " and " + spokenCore;
                            core = whole + " " + core;
                        }
                    }
                    else
                    {
                        spokenCore = SpeakDigitGroup(core);
                    }

                    primaryVisibilityReport = "Visibility " + prefix + core;
                    visibilityMetarText = "Visibility " + prefix + spokenCore;
                    break;
                }

                // 4‑digit metre form (e.g. 1500 , 9999)
                if (chunk.Length == 4 && int.TryParse(chunk, out var metres) && i > 0)
                {
                    if (auStyle)
                    {
                        if (metres == 9999)
                        {
                            primaryVisibilityReport = "Visibility 25KM";
                            visibilityMetarText = "Visibility two five kilometres";
                            visibilitySpeech = "Visibility 25 kilometres";
                            break;
                        }

                        if (metres == 0)
                        {
                            primaryVisibilityReport = "Visibility less than 50 metres";
                            visibilityMetarText = "Visibility less than five zero metres";
                            visibilitySpeech = primaryVisibilityReport;
                            break;
                        }

                        if (metres >= 1000)
                        {
                            var kms = metres / 1000;
                            var decimalMetres = Mathf.RoundToInt((metres % 1000) / 100.0f);
                            if (decimalMetres >= 10)
                            {
                                kms++;
                                decimalMetres = 0;
                            }

                            if (decimalMetres == 0)
                            {
                                primaryVisibilityReport = $"Visibility {kms}KM";
                                visibilityMetarText = "Visibility " + SpeakDigitGroup(kms.ToString()) + " kilometres";
                                visibilitySpeech = $"Visibility {kms} kilometres";
                            }
                            else
                            {
                                primaryVisibilityReport = $"Visibility {kms}.{decimalMetres}KM";
                                visibilityMetarText = "Visibility " + SpeakDigitGroup(kms.ToString()) + " decimal " +
                                               SpeakDigitGroup(decimalMetres.ToString()) + " kilometres";
                                visibilitySpeech = $"Visibility {kms}.{decimalMetres} kilometres";
                            }

                            break;
                        }

                        primaryVisibilityReport = $"Visibility {metres} metres";
                        visibilityMetarText = "Visibility " + SpeakDigitGroup(metres.ToString()) + " metres";
                        visibilitySpeech = primaryVisibilityReport;
                        break;
                    }

                    if (metres == 9999)
                    {
                        primaryVisibilityReport = "Visibility 10KM or more";
                        visibilityMetarText = "Visibility one zero kilometers or more";
                        break;
                    }

                    if (metres == 0)
                    {
                        primaryVisibilityReport = "Visibility less than 50 meters";
                        visibilityMetarText = "Visibility less than five zero meters";
                        break;
                    }

                    if (metres >= 5000 && metres % 1000 == 0)
                    {
                        primaryVisibilityReport = $"Visibility {metres / 1000}KM";
                        visibilityMetarText = "Visibility " + NumberToWords(metres / 1000) + " kilometers";
                    }
                    else
                    {
                        primaryVisibilityReport = $"Visibility {metres} meters";
                        visibilityMetarText = "Visibility " + NumberToWords(metres) + " meters";
                    }

                    break;
                }
            }
        }

        // ------------------------------------------------------------------
        // 3) Present‑weather (rain, TS, BR, etc.)
        // ------------------------------------------------------------------
        var presentWeatherCodes = new List<string>();
        var presentWeatherSpeak = new List<string>();

        foreach (var chunk in metarChunks)
        {
            if (chunk == airport.icaoId || chunk == "METAR" || chunk == "SPECI" ||
                chunk == "COR"  || chunk == "AMD"  || chunk == "AUTO" || chunk == "NOSIG" ||
                chunk == "NIL") continue;
            if (chunk.EndsWith("KT") || chunk.EndsWith("MPS") || chunk.EndsWith("SM")) continue;
            if (chunk.StartsWith("R") && chunk.Contains("/") && chunk.Length > 5) continue;

            if (IsPresentWeatherGroup(chunk))
            {
                var spoken = ParsePresentWeatherPhrase(chunk);
                if (!string.IsNullOrEmpty(spoken))
                {
                    presentWeatherCodes.Add(chunk.ToUpper());
                    presentWeatherSpeak.Add(spoken);
                }
            }
        }

        string presentWeatherWritten = presentWeatherCodes.Count > 0
            ? string.Join(" ", presentWeatherCodes) + ". "
            : string.Empty;

        // Spoken present weather
        var presentWeatherCodesSpoken = string.Empty;
        if (presentWeatherSpeak.Count > 0)
        {
            var presentWeatherSpoken = string.Join(", ", presentWeatherSpeak); 
            presentWeatherCodesSpoken = auStyle
                ? "Present weather " + presentWeatherSpoken + ".. "
                : $"{char.ToUpper(presentWeatherSpoken[0])}{presentWeatherSpoken.Substring(1)}.. ";
        }
        else if (auStyle)
        {
            presentWeatherCodesSpoken = "Present weather no significant weather.. ";
        }

        // ------------------------------------------------------------------
        // 4) Cloud / sky condition
        // ------------------------------------------------------------------
        var skyConditionTexts = new List<string>();
        var skyConditionSpeech = new List<string>();
        bool ceilingFound = false;
        bool skyClear = isCavok || metarChunks.Contains("SKC") || metarChunks.Contains("CLR") || metarChunks.Contains("NSC") || metarChunks.Contains("NCD");

        foreach (var chunk in metarChunks)
        {
            string cloudType = null;
            bool isCeiling = false;
            if (chunk.StartsWith("FEW"))
            {
                cloudType = "few clouds";
            }
            else if (chunk.StartsWith("SCT"))
            {
                cloudType = "scattered";
            }
            else if (chunk.StartsWith("BKN"))
            {
                cloudType = "broken";
                isCeiling = true;
            }
            else if (chunk.StartsWith("OVC"))
            {
                cloudType = "overcast";
                isCeiling = true;
            }
            else if (chunk.StartsWith("VV") && chunk.Length >= 5)
            {
                cloudType = "indefinite ceiling";
            }

            if (cloudType != null)
            {
                var numbersOnly = ReturnNumbersInString(chunk);
                // Vertical visibility / indefinite layers often omit height ("VV///")
                if (string.IsNullOrEmpty(numbersOnly))
                {
                    var missingHeight = auStyle && cloudType == "few clouds" ? "few" : cloudType;
                    skyConditionTexts.Add(missingHeight + " height unavailable");
                    skyConditionSpeech.Add(missingHeight + " height unavailable");
                    continue;
                }
                var height = int.Parse(numbersOnly) * 100; // METAR cloud bases are coded in hundreds of feet

                var suffix = chunk.Contains("TCU") ? " towering cumulus"
                           : chunk.Contains("CB")  ? " cumulonimbus"
                           : string.Empty;

                if (auStyle)
                {
                    var auCloudType = cloudType == "few clouds" ? "few" : cloudType;
                    skyConditionTexts.Add($"{auCloudType}{suffix} {height}");
                    skyConditionSpeech.Add(auCloudType + suffix + " " + SpeakCloudHeight(height) + " feet");
                    continue;
                }

                if (cloudType == "indefinite ceiling")
                {
                    skyConditionTexts.Add($"indefinite ceiling {height}");
                    skyConditionSpeech.Add("indefinite ceiling " + SpeakCloudHeight(height));
                    ceilingFound = true;
                    continue;
                }

                if (isCeiling && !ceilingFound)
                {
                    skyConditionTexts.Add($"ceiling {height} {cloudType}{suffix}");
                    skyConditionSpeech.Add("ceiling " + SpeakCloudHeight(height) + " " + cloudType + suffix);
                    ceilingFound = true;
                }
                else
                {
                    skyConditionTexts.Add($"{cloudType}{suffix} at {height}");
                    skyConditionSpeech.Add(cloudType + suffix + " at " + SpeakCloudHeight(height));
                }
            }
        }

        var skyPrefix = auStyle ? "Cloud" : "Sky condition";
        string skyConditionText;
        string skyConditionSpoken;
        if (skyConditionTexts.Count > 0)
        {
            skyConditionText = skyPrefix + " " + string.Join(", ", skyConditionTexts);
            skyConditionSpoken = skyPrefix + " " + string.Join(", ", skyConditionSpeech);
        }
        else if (skyClear)
        {
            if (auStyle)
            {
                skyConditionText = "Cloud clear below 10000";
                skyConditionSpoken = "Cloud clear below one zero thousand feet";
            }
            else if (metarChunks.Contains("CLR"))
            {
                skyConditionText = "Sky clear below 12000";
                skyConditionSpoken = "Sky clear below one two thousand";
            }
            else if (metarChunks.Contains("NSC"))
            {
                skyConditionText = "No significant cloud";
                skyConditionSpoken = "No significant cloud";
            }
            else if (metarChunks.Contains("NCD"))
            {
                skyConditionText = "No cloud detected";
                skyConditionSpoken = "No cloud detected";
            }
            else
            {
                skyConditionText = "Sky clear";
                skyConditionSpoken = "Sky clear";
            }
        }
        else
        {
            skyConditionText = skyPrefix + " MISSING";
            skyConditionSpoken = skyPrefix + " missing";
        }

        // ------------------------------------------------------------------
        // 5) Temperature / Dew‑point
        // ------------------------------------------------------------------
        string tempText = "Temperature MISSING";
        string tempMetarText = "Temperature missing";
        string dewpointText = "Dew point MISSING";
        string dewpointMetarText = "Dew point missing";
        
        foreach (var chunk in metarChunks)
        {
            if (chunk.Contains("/") && !chunk.Contains("SM") && !chunk.StartsWith("R") && !chunk.StartsWith("/"))
            {
                string[] tempDew = chunk.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // A METAR group is "TT/TD". Anything that lacks a digit on either side (e.g. the
                // no-reading placeholder "///") would hand SpeakMetarTemperature an empty string.
                if (tempDew.Length >= 1 && tempDew.Length <= 2 && IsMetarTemperatureValue(tempDew[0]) &&
                    (tempDew.Length != 2 || IsMetarTemperatureValue(tempDew[1])))
                {
                    (tempText, tempMetarText) = SpeakMetarTemperature("Temperature", tempDew[0], auStyle);
                    if (tempDew.Length == 2)
                    {
                        (dewpointText, dewpointMetarText) = SpeakMetarTemperature("Dew point", tempDew[1], auStyle);
                    }
                    break;
                }
            }
        }

        // ------------------------------------------------------------------
        // 6) Altimeter / QNH
        // ------------------------------------------------------------------
        string altimeterText = "Altimeter MISSING";
        string altimeterMetarText = "Altimeter missing";
        
        foreach (var chunk in metarChunks)
        {
            if (chunk.Length == 5 && chunk.StartsWith("A") && int.TryParse(chunk.Substring(1), out var inchesOfMercury))
            {
                altimeterText = "Altimeter " + chunk.Substring(1);
                altimeterMetarText = "Altimeter " + SpeakDigitGroup(chunk.Substring(1));
                break;
            }

            if (chunk.Length == 5 && chunk.StartsWith("Q") && int.TryParse(chunk.Substring(1), out var hectopascals))
            {
                altimeterText = "QNH " + chunk.Substring(1);
                if (auStyle)
                {
                    altimeterMetarText = "Q N H " + SpeakDigitGroup(chunk.Substring(1)) + " hectopascals";
                }
                else
                {
                    var hpaDigits = chunk.Substring(1).TrimStart('0');
                    if (hpaDigits.Length == 0) hpaDigits = "0";
                    altimeterMetarText = "Q N H " + SpeakDigitGroup(hpaDigits) + (hectopascals < 1000 ? " hectopascals" : "");
                }
                break;
            }
        }
        
        if (auStyle)
        {
            var temperatureSpeech = tempMetarText.Replace(" Celsius", string.Empty);
            var dewpointMetar = dewpointMetarText.Replace(" Celsius", string.Empty);

            var airportSpeech = airportName != null && airportName.EndsWith("Airport", StringComparison.OrdinalIgnoreCase) ? airportName : airportName + " Airport";
            string rainfallLine = null, rainfallSpeech = null;
            if (rainfallMillimetresRaw != null)
            {
                float rainMm = float.Parse(rainfallMillimetresRaw, CultureInfo.InvariantCulture);
                if (rainMm <= 0f)
                {
                    rainfallLine = "Rainfall last 10 minutes nil";
                    rainfallSpeech = "Rainfall last ten minutes nil";
                }
                else
                {
                    int wholeMm = (int)rainMm;
                    int tenths = Mathf.RoundToInt((rainMm - wholeMm) * 10f);
                    rainfallLine = $"Rainfall last 10 minutes {wholeMm}.{tenths} millimetres";
                    rainfallSpeech = "Rainfall last ten minutes " + SpeakDigitGroup(wholeMm.ToString()) + " decimal "
                                   + SpeakDigitGroup(tenths.ToString()) + " millimetres";
                }
            }

            var rainfallForCombined = rainfallLine != null ? " " + rainfallLine + "." : string.Empty;
            var rainfallForSpeech = rainfallSpeech != null ? " " + rainfallSpeech + ".." : string.Empty;

            var broadcastLabel = airport.icaoId.StartsWith("NZ")
                ? "Aerodrome and weather information broadcast"
                : "Automated weather information service";

            var presentWeatherPhrase = presentWeatherSpeak.Count > 0
                ? "Present weather " + string.Join(", ", presentWeatherSpeak) + "."
                : "Present weather no significant weather.";

            string cloudPhrase;
            if (skyConditionTexts.Count > 0)
            {
                var heights = new List<string>();
                foreach (var layer in skyConditionTexts)
                {
                    var lastSpace = layer.LastIndexOf(' ');
                    var heightToken = lastSpace >= 0 ? layer.Substring(lastSpace + 1) : string.Empty;
                    heights.Add(int.TryParse(heightToken, out var heightFeet)
                        ? $"{layer.Substring(0, lastSpace)} {heightFeet:N0} feet"
                        : layer + " feet");
                }
                cloudPhrase = "Cloud " + string.Join(", ", heights) + ".";
            }
            else if (skyClear)
            {
                cloudPhrase = "Cloud clear below 10,000 feet.";
            }
            else
            {
                cloudPhrase = skyConditionText + ".";
            }

            var tempForCombined = tempText.Replace(" Celsius", string.Empty).Replace(" MISSING", " currently not available");
            var dewForCombined = dewpointText.Replace(" Celsius", string.Empty).Replace(" MISSING", " currently not available");
            var altimeterForCombined = altimeterText.StartsWith("QNH ") ? altimeterText + " hectopascals" : "QNH currently not available";

            var combinedSentenceReport = broadcastLabel + ". " + airportSpeech + ". " + $"Time {observationTime} zulu. " + windSpeech + ". " + visibilitySpeech + ". " + presentWeatherPhrase + " " + cloudPhrase + " " + tempForCombined + ". " + dewForCombined + ". " + altimeterForCombined + "." + rainfallForCombined;

            var combinedSpeechSingular = broadcastLabel + ".. " + airportSpeech + ".." + " Time " + SpeakDigitGroup(observationTime) + " zulu.. " + windMetarText + ".. " + visibilityMetarText + ".. " + presentWeatherCodesSpoken + skyConditionSpoken + ".. " + temperatureSpeech + ".. " + dewpointMetar + ".. " + altimeterMetarText + ".." + rainfallForSpeech;
            combinedSpeechSingular = combinedSpeechSingular.Replace(" missing..", " currently not available..");
            
            return new AirportATIS(combinedSentenceReport, combinedSpeechSingular);
        }
        else
        {
            var combinedSentenceReport = airport.icaoId + " automated weather observation " + observationTime + "Z. " + primaryWindReport + ". " +
                                         primaryVisibilityReport + ". " + presentWeatherWritten + skyConditionText + ". " +
                                         tempText + ". " + dewpointText + ". " + altimeterText + ".";

            var combinedSpeechSingular = airportName + " automated weather observation, " + SpeakDigitGroup(observationTime) + " zulu.. " + windMetarText + ".. " +
                                         visibilityMetarText + ".. " +
                                         presentWeatherCodesSpoken + skyConditionSpoken + ".. " + tempMetarText + ".. " + dewpointMetarText + ".. " +
                                         altimeterMetarText + "..";

            return new AirportATIS(combinedSentenceReport, combinedSpeechSingular);
        }
    }

    // "29", "M01" etc. are real readings; 1-2 digits keeps codes like "AUTO" out.
    private static bool IsMetarTemperatureValue(string value)
    {
        string digits = value.StartsWith("M") ? value.Substring(1) : value;
        return digits.Length > 0 && digits.Length <= 2 && int.TryParse(digits, out _);
    }

    private static (string text, string speak) SpeakMetarTemperature(string label, string value,
        bool dropLeadingZero = false)
    {
        bool negative = value.StartsWith("M");
        string digits = negative ? value.Substring(1) : value;
        var number = int.Parse(digits); // also drops leading zeros
        string minusText = negative ? "minus " : "";
        string spokenDigits = SpeakDigitGroup(dropLeadingZero ? number.ToString() : digits);
        return ($"{label} {minusText}{number} Celsius", $"{label} {minusText}{spokenDigits} Celsius");
    }
    
    public static void TruncateMetarChunksAtTrend(List<string> chunks)
    {
        var trendIndex = chunks.FindIndex(c => c == "TEMPO" || c == "BECMG" || c.StartsWith("PROB"));
        if (trendIndex >= 0)
            chunks.RemoveRange(trendIndex, chunks.Count - trendIndex);
    }

    public static bool IsPresentWeatherGroup(string chunk)
    {
        if (chunk.StartsWith("RE") && chunk.Length > 2) return false;
        // Colour state tokens ("BLU", "WHT", "BLACK...") carry no weather codes,
        // so the element scan below would otherwise treat the "RA"-like letters inside them as weather.
        if (chunk == "BLU" || chunk == "WHT" || chunk == "GRN" || chunk == "YLO" || chunk == "AMB") return false;
        if (chunk.StartsWith("BLACK")) return false;
        return chunk.Contains("TS") ||
               chunk.Contains("BR") ||
               chunk.Contains("RA") ||
               chunk.Contains("SN") ||
               chunk.Contains("HZ") ||
               chunk.Contains("FG") ||
               chunk.Contains("DZ") ||
               chunk.Contains("GR") ||
               chunk.Contains("SQ") ||
               chunk.Contains("SS") ||
               chunk.Contains("DS") ||
               chunk.Contains("PL") ||
               chunk.Contains("PE") ||
               chunk.Contains("IC") ||
               chunk.Contains("SG") ||
               chunk.Contains("FC") ||
               chunk.Contains("GS") ||
               chunk.Contains("UP") ||
               chunk.Contains("FU") ||
               chunk.Contains("VA") ||
               chunk.Contains("DU") ||
               chunk.Contains("SA") ||
               chunk.Contains("PO") ||
               (chunk.Contains("SH") && chunk.Length > 2);
    }

    public static string ParsePresentWeatherPhrase(string chunk)
    {
        bool inVicinity = chunk.StartsWith("VC");
        var body = ParsePresentWeatherCore(inVicinity ? chunk.Substring(2) : chunk);
        if (string.IsNullOrEmpty(body) || !inVicinity) return body;
        // "VC" = in the vicinity, not at the aerodrome
        return body + " in the vicinity";
    }

    private static string ParsePresentWeatherCore(string chunk)
    {
        string intensity = string.Empty;
        if (chunk.Contains("-")) intensity = "light ";
        if (chunk.Contains("+")) intensity = "heavy ";

        string descriptor = string.Empty;
        if (chunk.Contains("MI")) descriptor = "shallow ";
        else if (chunk.Contains("BC")) descriptor = "patches of ";
        else if (chunk.Contains("PR")) descriptor = "partial ";
        else if (chunk.Contains("FZ")) descriptor = "freezing ";
        else if (chunk.Contains("BL")) descriptor = "blowing ";
        else if (chunk.Contains("DR")) descriptor = "drifting ";

        // "SH" is a shower qualifier, not a phenomenon; dust storms never read as showers
        string showerSuffix = chunk.Contains("SH") && !chunk.Contains("DS") ? " showers" : "";

        // Thunderstorm variations first (descriptor may be absent)
        if (chunk.Contains("TS"))
        {
            if (chunk.Contains("RA")) return $"thunderstorm with {intensity}rain";
            if (chunk.Contains("SN")) return $"thunderstorm with {intensity}snow";
            if (chunk.Contains("GR")) return $"thunderstorm with {intensity}hail";
            return "thunderstorm";
        }

        // Generic mapping
        if (chunk.Contains("FG")) return $"{intensity}{descriptor}fog";
        if (chunk.Contains("BR")) return $"{intensity}mist";
        if (chunk.Contains("RA")) return $"{intensity}{descriptor}rain{showerSuffix}";
        if (chunk.Contains("SN")) return $"{intensity}{descriptor}snow{showerSuffix}";
        if (chunk.Contains("DZ")) return $"{intensity}{descriptor}drizzle";
        if (chunk.Contains("HZ")) return $"{intensity}haze";
        if (chunk.Contains("GR")) return $"{intensity}hail";
        if (chunk.Contains("SQ")) return $"{intensity}squall";
        if (chunk.Contains("SS")) return $"{intensity}sandstorm";
        if (chunk.Contains("DS")) return $"{intensity}dust storm";
        if (chunk.Contains("PL") || chunk.Contains("PE")) return $"{intensity}ice pellets";
        if (chunk.Contains("IC")) return $"{intensity}ice crystals";
        if (chunk.Contains("SG")) return $"{intensity}snow grains";
        if (chunk.Contains("FC")) return $"{intensity}funnel cloud";
        if (chunk.Contains("GS")) return $"{intensity}small hail{showerSuffix}";
        if (chunk.Contains("UP")) return $"{intensity}unknown precipitation";
        if (chunk.Contains("FU")) return $"{intensity}smoke";
        if (chunk.Contains("VA")) return $"{intensity}volcanic ash";
        if (chunk.Contains("DU")) return $"{intensity}{descriptor}widespread dust";
        if (chunk.Contains("SA")) return $"{intensity}{descriptor}sand";
        if (chunk.Contains("PO")) return $"{intensity}dust whirls";
        return string.Empty;         // should not reach here
    }

    private static string SpeakCloudHeight(int feet)
    {
        if (feet < 10000) return NumberToWords(feet);

        // e.g. 28000 → "two eight thousand"  |  28600 → "two eight thousand six hundred"
        string digitString = feet.ToString();
        string prefix = $"{ToSpokenNumber(digitString[0])} {ToSpokenNumber(digitString[1])} thousand";
        int remainder = feet % 1000;
        if (remainder == 0) return prefix;                // no extra words for round levels
        return $"{prefix} {NumberToWords(remainder)}";
    }

    // Speaks each digit on its own ("320" -> "three two zero") so TTS does not group it into words.
    private static string SpeakDigitGroup(string digits)
    {
        var sb = new StringBuilder();
        foreach (var c in digits)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(ToSpokenNumber(c));
        }
        return sb.ToString();
    }
    
    public static string SpeakWindPhraseDigits(string windPhrase)
    {
        if (string.IsNullOrEmpty(windPhrase)) return windPhrase;
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < windPhrase.Length)
        {
            if (!char.IsDigit(windPhrase[i])) { sb.Append(windPhrase[i]); i++; continue; }
            int start = i;
            while (i < windPhrase.Length && char.IsDigit(windPhrase[i])) i++;
            sb.Append(SpeakDigitGroup(windPhrase.Substring(start, i - start)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts raw METAR into ATIS text and a spoken sentence for TTS, plus LLM-ready weather values.
    /// </summary>
    /// <param name="metar">Raw METAR string.</param>
    /// <param name="cycle">Zero‑based cycle index, chooses the information letter.</param>
    /// <param name="atisTime">Timestamp slice.</param>
    /// <param name="notices">Supplementary codes like bird activity.</param>
    /// <param name="airport">Target airport.</param>
    /// <param name="alphabet">Phonetic alphabet instance.</param>
    /// <param name="commonData">Global toggles / state.</param>
    public static (AirportATIS ATISText, LLMFormattedMetar llmFormattedMetar) ParseMetarToAtis(string metar, int cycle, string atisTime, List<int> notices, Airport airport, PhoneticAlphabet alphabet, CommonData commonData)
    {
        var llmFormattedMetar = new LLMFormattedMetar();
        var metarWords = ReturnWordsInStringAsList(metar);
        TruncateMetarChunksAtTrend(metarWords);

        var atisReportTxt = new StringBuilder();
        var atisReportSpk = new StringBuilder();

        var phoneticLetter = alphabet.Alphabet.ElementAt(cycle).Value;
        var airportName = WordConverter.ParseAirportName(airport.name);
        var qnhValue = string.Empty;
        
        atisReportTxt.Append(airport.icaoId + " ATIS " + airport.atisInformationLetter);
        atisReportTxt.Append(" ");
        atisReportSpk.Append(airportName + " Airport information " + phoneticLetter + "..");
        atisReportSpk.Append(" ");
        
        var metarTime = ReturnNumbersInString(atisTime);
        atisReportTxt.Append(metarTime + "Z");
        atisReportTxt.Append(" ");
        atisReportSpk.Append(metarTime + " zulu..");
        atisReportSpk.Append(" ");
        llmFormattedMetar.weatherTime = metarTime;

        // Locate the lowest OVC / BKN layer - If found, it is the ceiling
        var ceilingOvcBkn = new List<CeilingByAlt>();
        foreach (var chunk in metarWords)
        {
            if (chunk.Contains("OVC"))
            {
                if (ReturnHasNumbersInString(chunk))
                {
                    var finalAltitude = int.Parse(ReturnNumbersInString(chunk)) * 100;
                    ceilingOvcBkn.Add(new CeilingByAlt()
                    {
                        chunkKey = chunk,
                        altitude = finalAltitude
                    });
                }
            }
            else if (chunk.Contains("BKN"))
            {
                if (ReturnHasNumbersInString(chunk))
                {
                    var finalAltitude = int.Parse(ReturnNumbersInString(chunk)) * 100;
                    ceilingOvcBkn.Add(new CeilingByAlt()
                    {
                        chunkKey = chunk,
                        altitude = finalAltitude
                    });
                }
            }
        }

        var ceilingText = string.Empty;
        if (ceilingOvcBkn.Count > 0)
        {
            ceilingOvcBkn.Sort((x, y) => x.altitude.CompareTo(y.altitude));
            ceilingText = ceilingOvcBkn[0].chunkKey;
        }
        
        var localiserUsesMetres = false;
        if (airport.usesMetricAltitude)
        {
            localiserUsesMetres = commonData.VersionMaster.BuildVersion.EnableMetricAltitude;
        }
        
        for (var i = 0; i < metarWords.Count; i++)
        {
            var chunk = metarWords[i];
            if (chunk.Equals(airport.icaoId) || chunk.Equals("METAR") || chunk.Equals("SPECI") ||
                chunk.Equals("COR") || chunk.Equals("AMD") || chunk.Equals("NOSIG") || chunk.Equals("AUTO") || chunk.Equals("NIL")) continue;
            if (chunk.Contains("RMK")) break;
            if (chunk.StartsWith("R") && chunk.Contains("/") && chunk.Length > 5) continue;
            if (chunk.StartsWith("WS")) continue; // ATIS doesn't support Wind Shear Information
            
            if ((chunk.EndsWith("KT") || chunk.EndsWith("MPS")) && airport.icaoId != chunk)
            {
                var (windSpokenResponse, windDirection, windSpeed, windVelocityGust) = GetWindFromMetar(chunk, airport.magneticDeclination, commonData, airport.region);

                var speed = chunk.EndsWith("MPS") ? "MPS" : "KT";  // retain original unit
                if (windSpokenResponse.Contains("calm"))
                    atisReportTxt.Append("WIND CALM ");
                else if (windSpokenResponse.Contains("variable"))
                {
                    atisReportTxt.Append(windSpeed != "variable" && windSpeed != "000"
                                     ? "VRB" + windSpeed.PadLeft(2, '0') + speed + " "
                                     : "VRB ");
                }
                else
                {
                    atisReportTxt.Append(windVelocityGust != "000"
                                     ? windDirection.PadLeft(3, '0') + windSpeed.PadLeft(2, '0') + "G" +
                                       windVelocityGust.PadLeft(2, '0') + speed + " "
                                     : windDirection.PadLeft(3, '0') + windSpeed.PadLeft(2, '0') + speed + " ");
                }

                windSpokenResponse = windSpokenResponse.Replace("Wind", "Weend");
                
                // Add the variable wind if present
                if (i + 1 < metarWords.Count)
                {
                    var nextChunk = metarWords[i + 1];
                    if (nextChunk.Length == 7 && nextChunk.IndexOf('V') == 3 && !nextChunk.Contains("VRB"))
                    {
                        var splitChunk = nextChunk.Split('V');
                        if (splitChunk.Length == 2)
                        {
                            var gotSuccess1 = int.TryParse(splitChunk[0], out var v1);
                            var gotSuccess2 = int.TryParse(splitChunk[1], out var v2);
                            if (gotSuccess1 && gotSuccess2)
                            {
                                // True To Magnetic Conversion
                                var windHeadingAdjusted1 = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(v1, airport.magneticDeclination));
                                var windHeadingAdjusted2 = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(v2, airport.magneticDeclination));
                                
                                var windHeadingAdjustedTens1 = windHeadingAdjusted1.RoundToNearestTen();
                                var windHeadingAdjustedTens2 = windHeadingAdjusted2.RoundToNearestTen();
                                
                                // Headings that round to 0 are reported as 360
                                if (windHeadingAdjustedTens1 == 0) windHeadingAdjustedTens1 = 360;
                                if (windHeadingAdjustedTens2 == 0) windHeadingAdjustedTens2 = 360;

                                var winDirAdjusted1 = windHeadingAdjustedTens1.ToString("D3");
                                var winDirAdjusted2 = windHeadingAdjustedTens2.ToString("D3");
                                
                                atisReportTxt.Append($"{winDirAdjusted1}V{winDirAdjusted2} ");
                                
                                if (airport.region == Phraseology.FAA)
                                    windSpokenResponse += $", variable between {winDirAdjusted1} and {winDirAdjusted2}";
                                else
                                    windSpokenResponse += $", varying between {winDirAdjusted1} degrees and {winDirAdjusted2} degrees";
                                i++;
                            }
                        }
                    }
                }

                windSpokenResponse += ". ";
                atisReportSpk.Append(SpeakWindPhraseDigits(windSpokenResponse));
                llmFormattedMetar.windDirectionDegrees = windDirection;
                llmFormattedMetar.windSpeed = windSpeed;
                continue;
            }

            if (chunk.EndsWith("SM"))
            {
                // "1/2SM" after a whole-number chunk is read as 1.5sm
                var visPrevChunk = i > 0 ? metarWords[i - 1] : null;
                if (TryParseMetarVisibilitySM(chunk, visPrevChunk, out float visibilityMiles, out bool visUsedPrevChunk))
                {
                    var finalChunk = visUsedPrevChunk ? $"{visPrevChunk} {chunk}" : chunk;
                    var visibilityChunkPrefixMetar = chunk.StartsWith("M") ? "less than " : string.Empty;
                    var visibilityChunkPrefixSpoken = chunk.StartsWith("P") ? "greater than " : string.Empty;

                    atisReportTxt.Append($"{finalChunk} ");
                    atisReportSpk.Append($"Visibility {visibilityChunkPrefixSpoken}{visibilityChunkPrefixMetar}" +
                                       $"{ReturnVisibilityMilesSpoken(visibilityMiles)}..");
                    atisReportSpk.Append(" ");
                    llmFormattedMetar.visibilitySM = finalChunk.Replace("SM", "");
                }
                continue;
            }
            if (chunk.EndsWith("9999"))
            {
                atisReportTxt.Append("9999 "); //print to output, no unit text until conversion performed
                atisReportSpk.Append("Visibility one zero kilometers or more..");
                atisReportSpk.Append(" ");
                llmFormattedMetar.visibilitySM = "10+";
                continue;
            }
            // Handle metres report 
            if (chunk.Length == 4 && ReturnNumbersInString(chunk).Length == 4 && !chunk.EndsWith("Z") 
                                  && !chunk.StartsWith("Q") && !chunk.StartsWith("A") && int.TryParse(chunk, out var meterVisibility) && meterVisibility < 9999)
            {

                string spk; 
                if (meterVisibility == 0)
                {
                    spk = "Visibility less than five zero meters..";
                }
                // Visibilities from 5000 are spoken in kilometers
                else if (meterVisibility >= 5000)
                {
                    var kms = meterVisibility / 1000;
                    spk = "Visibility " + NumberToWords(kms) + " kilometers..";
                }
                else
                {
                    spk = "Visibility " + NumberToWords(meterVisibility) + " meters..";
                }
                atisReportTxt.Append($"{chunk} ");
                atisReportSpk.Append(spk);
                atisReportSpk.Append(" ");
                continue;
            }

            if (IsPresentWeatherGroup(chunk))
            {
                var spoken = ParsePresentWeatherPhrase(chunk);
                if (!string.IsNullOrEmpty(spoken))
                {
                    spoken = $"{char.ToUpper(spoken[0])}{spoken.Substring(1)}..";
                    atisReportTxt.Append(chunk.ToUpper());
                    atisReportTxt.Append(" ");
                    atisReportSpk.Append(spoken);
                    atisReportSpk.Append(" ");
                }
                continue;
            }

            if (chunk.Contains("CAVOK"))
            {
                atisReportTxt.Append("CAVOK");
                atisReportTxt.Append(" ");
                atisReportSpk.Append("Ceiling and visibility OK..");
                atisReportSpk.Append(" ");
                continue;
            }

            if (chunk.Contains("NCD"))
            {
                atisReportTxt.Append("NCD");
                atisReportTxt.Append(" ");
                atisReportSpk.Append("No clouds detected..");
                atisReportSpk.Append(" ");
                continue;
            }
            
            if (chunk.Contains("CLR") || chunk.Contains("SKC"))
            {
                atisReportTxt.Append("CLR");
                atisReportTxt.Append(" ");
                atisReportSpk.Append("Sky condition clear..");
                atisReportSpk.Append(" ");
                continue;
            }
            
            if (chunk.Contains("NSC"))
            {
                atisReportTxt.Append("NSC");
                atisReportTxt.Append(" ");
                atisReportSpk.Append("No significant cloud..");
                atisReportSpk.Append(" ");
                continue;
            }
            
            // Vertical visibility due to fog
            if (chunk.StartsWith("VV") && ReturnHasNumbersInString(chunk))
            {
                var finalAltitude = int.Parse(ReturnNumbersInString(chunk)) * 100;
                atisReportTxt.Append($"{chunk.ToUpper()} ");
                
                if (localiserUsesMetres)
                {
                    var spokenAlt = NumberToWords(FeetToDisplayMeters(finalAltitude));
                    atisReportSpk.Append($"Vertical visibility {spokenAlt} meters..");
                }
                else
                {
                    var spokenAlt = NumberToWords(finalAltitude);
                    atisReportSpk.Append($"Vertical visibility {spokenAlt}..");
                }
                
                atisReportSpk.Append(" ");
            }
            
            if (chunk.Contains("FEW"))
            {
                if (ReturnHasNumbersInString(chunk))
                {
                    var finalAltitude = int.Parse(ReturnNumbersInString(chunk)) * 100;
                    atisReportTxt.Append("FEW" + ReturnNumbersInString(chunk));
                    atisReportTxt.Append(" ");
                    if (airport.region == Phraseology.FAA)
                    {
                        var spokenAlt = NumberToWords(finalAltitude);
                        atisReportSpk.Append($"Few clouds at {spokenAlt}..");
                    }
                    else if (localiserUsesMetres)
                    {
                        var spokenAlt = NumberToWords(FeetToDisplayMeters(finalAltitude));
                        atisReportSpk.Append($"Few clouds {spokenAlt} meters..");
                    }
                    else
                    {
                        var spokenAlt = NumberToWords(finalAltitude);
                        atisReportSpk.Append($"Few clouds {spokenAlt} feet..");
                    }

                    atisReportSpk.Append(" ");
                }
                continue;
            }

            if (chunk.Contains("SCT"))
            {
                if (ReturnHasNumbersInString(chunk))
                {
                    var finalAltitude = int.Parse(ReturnNumbersInString(chunk)) * 100;
                    atisReportTxt.Append("SCT" + ReturnNumbersInString(chunk));
                    atisReportTxt.Append(" ");
                    if (airport.region == Phraseology.FAA)
                    {
                        var spokenAlt = NumberToWords(finalAltitude);
                        atisReportSpk.Append($"Scattered at {spokenAlt}..");
                    }
                    else if (localiserUsesMetres)
                    {
                        var spokenAlt = NumberToWords(FeetToDisplayMeters(finalAltitude));
                        atisReportSpk.Append($"Scattered {spokenAlt} meters..");
                    }
                    else
                    {
                        var spokenAlt = NumberToWords(finalAltitude);
                        atisReportSpk.Append($"Scattered {spokenAlt} feet..");
                    }

                    atisReportSpk.Append(" ");
                }
                continue;
            }

            if (chunk.Contains("OVC"))
            {
                if (ReturnHasNumbersInString(chunk))
                {
                    var isCeiling = !string.IsNullOrEmpty(ceilingText) && ceilingText == chunk;
                    var finalAltitude = int.Parse(ReturnNumbersInString(chunk)) * 100;
                    atisReportTxt.Append("OVC" + ReturnNumbersInString(chunk));
                    atisReportTxt.Append(" ");
                    if (airport.region == Phraseology.FAA)
                    {
                        var spokenAlt = NumberToWords(finalAltitude);
                        if (isCeiling)
                        {
                            atisReportSpk.Append($"Ceiling {spokenAlt} overcast..");
                        }
                        else
                        {
                            atisReportSpk.Append($"{spokenAlt} overcast..");
                        }
                    }
                    else if (localiserUsesMetres)
                    {
                        var spokenAlt = NumberToWords(FeetToDisplayMeters(finalAltitude));
                        atisReportSpk.Append($"Overcast {spokenAlt} meters..");
                    }
                    else
                    {
                        var spokenAlt = NumberToWords(finalAltitude);
                        atisReportSpk.Append($"Overcast {spokenAlt} feet..");
                    }

                    atisReportSpk.Append(" ");
                }
                continue;
            }

            if (chunk.Contains("BKN"))
            {
                if (ReturnHasNumbersInString(chunk))
                {
                    var isCeiling = !string.IsNullOrEmpty(ceilingText) && ceilingText == chunk;
                    var finalAltitude = int.Parse(ReturnNumbersInString(chunk)) * 100;
                    atisReportTxt.Append("BKN" + ReturnNumbersInString(chunk));
                    atisReportTxt.Append(" ");
                    if (airport.region == Phraseology.FAA)
                    {
                        var spokenAlt = NumberToWords(finalAltitude);
                        if (isCeiling)
                        {
                            atisReportSpk.Append($"Ceiling {spokenAlt} broken..");
                        }
                        else
                        {
                            atisReportSpk.Append($"{spokenAlt} broken..");
                        }
                    }
                    else if (localiserUsesMetres)
                    {
                        var spokenAlt = NumberToWords(FeetToDisplayMeters(finalAltitude));
                        atisReportSpk.Append($"Broken {spokenAlt} meters..");
                    }
                    else
                    {
                        var spokenAlt = NumberToWords(finalAltitude);
                        atisReportSpk.Append($"Broken {spokenAlt} feet..");
                    }

                    atisReportSpk.Append(" ");
                }
                continue;
            }

            if (!chunk.EndsWith("SM") && chunk.Contains("/") && !chunk.Contains("//") && !chunk.Contains("///") && chunk.Length <= 7) // 02/M06?
            {
                var temperatureDewPointChunk = chunk.Split('/');

                string temperatureChunkSplit = "0";
                string dewpointChunkSplit = "0";

                if (temperatureDewPointChunk.Length == 2)
                {
                    temperatureChunkSplit = ReturnNumbersInString(temperatureDewPointChunk[0]);
                    dewpointChunkSplit = ReturnNumbersInString(temperatureDewPointChunk[1]);
                }

                if (chunk.Contains("M"))
                {
                    if (chunk.Count(t => t == 'M') == 1)
                    {
                        if (chunk.IndexOf("M") == 0)
                            temperatureChunkSplit = "minus " + temperatureChunkSplit;
                        else
                            dewpointChunkSplit = "minus " + dewpointChunkSplit;
                    }
                    else
                    {
                        temperatureChunkSplit = "minus " + temperatureChunkSplit;
                        dewpointChunkSplit = "minus " + dewpointChunkSplit;
                    }
                }
                else
                {
                    temperatureChunkSplit ??= "";
                    dewpointChunkSplit ??= "";
                }
                
                atisReportTxt.Append(temperatureChunkSplit.Replace("minus ", "-") + "/" + dewpointChunkSplit.Replace("minus ", "-"));
                atisReportTxt.Append(" ");

                if (airport.region == Phraseology.FAA)
                {
                    atisReportSpk.Append("Temperature " + temperatureChunkSplit + ".. Dewpoint " + dewpointChunkSplit + "..");
                }
                else
                {
                    atisReportSpk.Append("Temperature " + temperatureChunkSplit + " degrees.. Dewpoint " + dewpointChunkSplit + " degrees..");
                }
                
                atisReportSpk.Append(" ");

                if (ReturnHasNumbersInString(chunk))
                    llmFormattedMetar.temperature = temperatureChunkSplit;
                continue;
            }

            if (chunk.StartsWith("A") && chunk != "AUTO" && chunk.Length == 5)
            {
                var ihp = chunk.Substring(1);
                if (!float.TryParse(ihp, out float ihpFloat))
                {
                    ihp = "2992";
                    ihpFloat = 2992f;
                }
                atisReportTxt.Append(ihp);
                atisReportTxt.Append(" ");
                atisReportSpk.Append($"Altimeter {ihp}..");
                atisReportSpk.Append(" ");
                llmFormattedMetar.QNH = ihp;
                llmFormattedMetar.qnhIsInches = true;
                var ihpFloatAdjusted = ihpFloat > 100 ? (ihpFloat / 100) : ihpFloat;
                var ihpFloatConvertedToHpa = Mathf.RoundToInt(ihpFloatAdjusted * 33.8639f);
                llmFormattedMetar.altimeterConverted = ihpFloatConvertedToHpa.ToString();
                continue;
            }

            if (chunk.StartsWith("Q") && chunk.Length == 5)
            {
                qnhValue = chunk.Substring(1);
                if (!float.TryParse(qnhValue, out float ihpFloat))
                {
                    qnhValue = "1013";
                    ihpFloat = 1013f;
                }
                atisReportTxt.Append("Q" + qnhValue);
                atisReportTxt.Append(" ");
                atisReportSpk.Append(ihpFloat < 1000f ? $"QNH {qnhValue}.." : $"QNH {qnhValue.TrimStart('0')} hectopascals..");
                atisReportSpk.Append(" ");
                llmFormattedMetar.QNH = qnhValue;
                llmFormattedMetar.qnhIsInches = false;
                var ihpFloatConvertedToIhp = ihpFloat * 0.02953f;
                llmFormattedMetar.altimeterConverted = ihpFloatConvertedToIhp.ToString("F2");
                continue;
            }
        }

        if (metar.Contains("isVFR"))
        {
            atisReportTxt.Append("VFR");
            atisReportTxt.Append(" ");
            atisReportSpk.Append("VFR conditions..");
            atisReportSpk.Append(" ");
        }
        
        var landingCombined = new List<string>();
        var landingArrivals = new List<string>();
        var takeOffsCombined = new List<string>();
        var takeOffsDepartures = new List<string>();

        var skipRunwayTypes = new[] { "light_prop", "light_turboprop" };

        foreach (var runway in airport.runways)
        {
            string runwayIdentifier = runway.runwayIdentifier;
            if (runway.isActiveDeparture)
            {
                var isActiveDepartureTypeContraints = runway.isActiveDepartureTypeContraints;
                bool constrained = isActiveDepartureTypeContraints != null &&
                                   isActiveDepartureTypeContraints.Count > 0;
                if (constrained &&
                    isActiveDepartureTypeContraints.SequenceEqual(skipRunwayTypes))
                {
                    takeOffsCombined.Add(runwayIdentifier);
                }
                else
                {
                    landingCombined.Add(runwayIdentifier);
                }
            }

            if (runway.isActiveArrival)
            {
                var isActiveArrivalTypeContraints = runway.isActiveArrivalTypeContraints;
                bool constrained = isActiveArrivalTypeContraints != null &&
                                   isActiveArrivalTypeContraints.Count > 0;
                if (constrained &&
                    isActiveArrivalTypeContraints.SequenceEqual(skipRunwayTypes))
                {
                    landingArrivals.Add(runwayIdentifier);
                }
                else
                {
                    takeOffsDepartures.Add(runwayIdentifier);
                }
            }
        }

        // Same runways are being used for landing and departures, print a single runway list
        if (landingCombined.Count > 0 && takeOffsDepartures.Count > 0 && landingCombined.SequenceEqual(takeOffsDepartures))
        {
            var isPlural = landingCombined.Count > 1 ? "s" : "";
            atisReportTxt.Append("RWY ");
            atisReportSpk.Append($"Landing and departing runway{isPlural} ");
            var lastRunway = landingCombined.Last();
            foreach (var runway in landingCombined)
            {
                atisReportTxt.Append($"{ParseSpokenRunway(runway)} ");
                atisReportSpk.Append($"{ParseSpokenRunway(runway, true)}");
                if (runway == lastRunway)
                {
                    atisReportSpk.Append("..");
                }
                else
                {
                    atisReportSpk.Append(", ");
                }
            }

            atisReportTxt.Append("IN USE ");
            atisReportSpk.Append(" ");
        }

        // Print the arrival and departure runways separately
        else 
        {
            if (takeOffsDepartures.Count > 0)
            {
                var isPlural = takeOffsDepartures.Count > 1 ? "s" : "";
                atisReportTxt.Append("ARR RWY ");
                atisReportSpk.Append($"Landing runway{isPlural} ");
                var lastRunway = takeOffsDepartures.Last();
                foreach (var runway in takeOffsDepartures)
                {
                    atisReportTxt.Append($"{ParseSpokenRunway(runway)} ");
                    atisReportSpk.Append($"{ParseSpokenRunway(runway, true)}");
                    if (runway == lastRunway)
                    {
                        atisReportSpk.Append("..");
                    }
                    else
                    {
                        atisReportSpk.Append(", ");
                    }
                }

                atisReportSpk.Append(" ");
            }

            if (landingCombined.Count > 0)
            {
                var isPlural = landingCombined.Count > 1 ? "s" : "";
                atisReportTxt.Append("DEP RWY ");
                atisReportSpk.Append($"Departing runway{isPlural} ");
                var lastRunway = landingCombined.Last();
                foreach (var runway in landingCombined)
                {
                    atisReportTxt.Append($"{ParseSpokenRunway(runway)} ");
                    atisReportSpk.Append($"{ParseSpokenRunway(runway, true)}");
                    if (runway == lastRunway)
                    {
                        atisReportSpk.Append("..");
                    }
                    else
                    {
                        atisReportSpk.Append(", ");
                    }
                }
                atisReportSpk.Append(" ");
            }
        }
        
        // Same general aviation runways are being used for landing and departures, print a single runway list
        if (takeOffsCombined.Count > 0 && landingArrivals.Count > 0 && takeOffsCombined.SequenceEqual(landingArrivals))
        {
            var isPlural = takeOffsCombined.Count > 1 ? "s" : "";
            atisReportTxt.Append("GA RWY ");
            atisReportSpk.Append($"General aviation landing and departing runway{isPlural} ");
            var lastRunway = takeOffsCombined.Last();
            foreach (var runway in takeOffsCombined)
            {
                atisReportTxt.Append($"{ParseSpokenRunway(runway)}");
                atisReportSpk.Append($"{ParseSpokenRunway(runway, true)}");
                if (runway == lastRunway)
                {
                    atisReportSpk.Append("..");
                }
                else
                {
                    atisReportSpk.Append(", ");
                }
            }

            atisReportTxt.Append("IN USE ");
            atisReportSpk.Append(" ");
        }

        // Print the general aviation arrival and departure runways separately
        else
        {
            if (landingArrivals.Count > 0)
            {
                var isPlural = landingArrivals.Count > 1 ? "s" : "";
                atisReportTxt.Append("GA ARR RWY ");
                atisReportSpk.Append($"General Aviation landing runway{isPlural} ");
                var lastRunway = landingArrivals.Last();
                foreach (var runway in landingArrivals)
                {
                    atisReportTxt.Append($"{ParseSpokenRunway(runway)}");
                    atisReportSpk.Append($"{ParseSpokenRunway(runway, true)}");
                    if (runway == lastRunway)
                    {
                        atisReportSpk.Append("..");
                    }
                    else
                    {
                        atisReportSpk.Append(", ");
                    }
                }

                atisReportSpk.Append(" ");
            }

            if (takeOffsCombined.Count > 0)
            {
                var isPlural = takeOffsCombined.Count > 1 ? "s" : "";
                atisReportTxt.Append("GA DEP RWY ");
                atisReportSpk.Append($"General Aviation departing runway{isPlural} ");
                var lastRunway = takeOffsCombined.Last();
                foreach (var runway in takeOffsCombined)
                {
                    atisReportTxt.Append($"{ParseSpokenRunway(runway)}");
                    atisReportSpk.Append($"{ParseSpokenRunway(runway, true)}");
                    if (runway == lastRunway)
                    {
                        atisReportSpk.Append("..");
                    }
                    else
                    {
                        atisReportSpk.Append(", ");
                    }
                }

                atisReportSpk.Append(" ");
            }
        }
        
        // Region specific
        if (airport.region == Phraseology.ICAO)
        {
            var transitionAltitude = 0;
            var appTransAlt = commonData.AirportTransLevels.ReturnTransLevelByIcao(airport.icaoId);
            if (appTransAlt > 0)
            {
                airport.transitionLevel = appTransAlt;
                transitionAltitude = appTransAlt / 100;
            }
            else
            {
                var transAlt = commonData.AirportTransLevels.ReturnTransAltByIcao(airport.icaoId);
                if (transAlt > 0 && !string.IsNullOrEmpty(qnhValue))
                {
                    transitionAltitude = ((transAlt + (28 * (1013 - int.Parse(qnhValue)))) / 100).RoundUpToNearestTen();
                    airport.transitionLevel = transitionAltitude * 100;
                }
            }

            if (transitionAltitude > 0)
            {
                if (localiserUsesMetres)
                {
                    var transLevelMeters = FeetToDisplayMeters(transitionAltitude * 100);
                    var spokenAlt = NumberToWords(transLevelMeters);
                    atisReportTxt.Append($"TRANSITION-LEVEL {transLevelMeters}M");
                    atisReportTxt.Append(" ");
                    atisReportSpk.Append($"Transition level {spokenAlt} meters..");
                    atisReportSpk.Append(" ");
                    llmFormattedMetar.transitionLevel = transLevelMeters.ToString();
                }
                else
                {
                    var spokenAltString = "";
                    var altString = "";
                    var altitudeStringRaw = transitionAltitude.ToString("000");
                    for (var index = 0; index < altitudeStringRaw.Length; index++)
                    {
                        var character = altitudeStringRaw[index];
                        if (char.IsDigit(character))
                        {
                            spokenAltString += ToSpokenNumber(character);
                            altString += character.ToString();
                        }

                        spokenAltString += " ";
                    }

                    atisReportTxt.Append($"TRANSITION-LEVEL FL{altString.TrimEnd()}");
                    atisReportTxt.Append(" ");
                    atisReportSpk.Append($"Transition level {spokenAltString.TrimEnd()}..");
                    atisReportSpk.Append(" ");
                    llmFormattedMetar.transitionLevel = altString;
                }
            }
        }

        for (var index = 0; index < notices.Count; index++)
        {
            if (notices[index] == (int)BirdStrikeMediator.FluidMinorIncident.Bird)
            {
                atisReportTxt.Append("BIRD ACTIVITY REPORTED");
                atisReportTxt.Append(" ");
                atisReportSpk.Append("Bird activity in vicinity of airport..");
                atisReportSpk.Append(" ");
            }
            
            if (notices[index] == (int)BirdStrikeMediator.ClosureMinorIncident.OEWReadbackHoldShorts)
            {
                atisReportTxt.Append("READBACK ALL HOLD SHORT INSTRUCTIONS");
                atisReportTxt.Append(" ");
                atisReportSpk.Append("Readback all hold short instructions..");
                atisReportSpk.Append(" ");
            }
            
            if (notices[index] == (int)ClosureIncident.CraneOperations)
            {
                atisReportTxt.Append($"CRANES IN OPERATION AROUND {airport.icaoId}");
                atisReportTxt.Append(" ");
                atisReportSpk.Append($"Numerous cranes in operation around {airportName}..");
                atisReportSpk.Append(" ");
            }
            
            if (notices[index] == (int)ClosureIncident.UnauthorisedAirspaceIncursion)
            {
                atisReportTxt.Append($"TEMP FLIGHT RESTRICTIONS IN EFFECT FOR {airport.icaoId}");
                atisReportTxt.Append(" ");
                atisReportSpk.Append($"Temporary flight restrictions are in effect for {airportName}..");
                atisReportSpk.Append(" ");
            }
            
            if (notices[index] == (int)ClosureIncident.RectificationChecks || notices[index] == (int)BirdStrikeMediator.ClosureMajorIncident.RunwayClosureChecks)
            {
                atisReportTxt.Append("READBACK ALL HOLD SHORT INSTRUCTIONS");
                atisReportTxt.Append(" ");
                atisReportSpk.Append("Read back all hold short instructions..");
                atisReportSpk.Append(" ");
            }
        }

        if (airport != null && airport.region == Phraseology.ICAO &&
            ShouldAdviseDensityAltitude(airport.elevationFeet, metar))
        {
            atisReportTxt.Append("CHECK DENSITY ALTITUDE");
            atisReportTxt.Append(" ");
            atisReportSpk.Append("Check density altitude..");
            atisReportSpk.Append(" ");
        }

        atisReportTxt.Append($"ACKNOWLEDGE RECEIPT OF INFORMATION {airport.atisInformationLetter} AND ADVISE AIRCRAFT TYPE ON FIRST CONTACT");
        atisReportTxt.Append(" ");
        atisReportSpk.Append("Advise on initial contact you have information " + phoneticLetter + "..");
        atisReportSpk.Append(" ");

        var atisSpokenTxt = WordConverter.ConvertNumericsToWords(atisReportSpk.ToString(), true);
        atisSpokenTxt = atisSpokenTxt.Replace("..", ","); //Replace all double-dot ".." with comma (short pause)
        atisSpokenTxt = System.Text.RegularExpressions.Regex.Replace(atisSpokenTxt, " {2,}", " "); //Regex.Replace replaces multiple spaces with just 1
        atisSpokenTxt = atisSpokenTxt.TrimEnd(' ', ','); //Trim just in case we have the ending space and comma from the prior double-dot logic
        atisSpokenTxt = atisSpokenTxt + "."; //Finally, add a closing sentence period for the full stop after the contents of the ATIS

        AirportATIS combinedATIS = new AirportATIS();
        combinedATIS.text = atisReportTxt.ToString().ToUpper();
        combinedATIS.speak = atisSpokenTxt;

        return (combinedATIS, llmFormattedMetar);
    }

    public static PlayerData.TimeOfDay MapDaySecondsToTimeOfDay(int secondsInDay)
    {
        var hourOfDay = secondsInDay / 3600;
        
        if (hourOfDay < 0 || hourOfDay > 23)
            return PlayerData.TimeOfDay.Day;

        if (hourOfDay >= 2 && hourOfDay < 10)
            return PlayerData.TimeOfDay.Morning;
        if (hourOfDay >= 10 && hourOfDay < 14)
            return PlayerData.TimeOfDay.Day;
        if (hourOfDay >= 14 && hourOfDay < 18)
            return PlayerData.TimeOfDay.Afternoon;

        return PlayerData.TimeOfDay.Evening;
    }

    public static string CapitalizeSentences(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return input;

        // This regex matches:
        // 1) The first character of the string if it's lowercase (^[a-z])
        // 2) Or characters immediately following punctuation ([.!?])
        // If found, it's replaced with an uppercase equivalent.
        return System.Text.RegularExpressions.Regex.Replace(
            input,
            @"(^[a-z])|(?<=[\.!\?]\s+)([a-z])",
            m => m.Value.ToUpper()
        );
    }

    /// <summary>
    /// Removes leading zeros from the numeric part of a callsign, e.g. "ABC007" → "ABC7".
    /// </summary>
    public static string NormaliseCallsign(string callsign)
    {
        if (string.IsNullOrEmpty(callsign))
            return callsign;

        // Find the first digit
        int digitIndex = -1;
        for (int i = 0; i < callsign.Length; i++)
        {
            if (char.IsDigit(callsign[i]))
            {
                digitIndex = i;
                break;
            }
        }

        if (digitIndex < 0)
        {
            // no digits
            return callsign;
        }
        
        // Everything before the first digit is kept as is
        string prefix = callsign.Substring(0, digitIndex);

        // Remove leading zeros from the rest of the string from the digit onwards
        string rest = callsign.Substring(digitIndex).TrimStart('0');

        // If that leaves an empty substring, default to "0"
        if (string.IsNullOrEmpty(rest))
        {
            rest = "0";
        }

        return prefix + rest;
    }
    
    /// <summary>
    /// Shortens a registration callsign for ICAO radio use.
    /// VH-prefixed registrations keep their last three characters, N-registrations become N plus the last three,
    /// and others become the first character plus the last two (optionally hyphenated for text).
    /// </summary>
    public static string ShortenCallsignICAO(string callsign, bool addHyphenForText = false)
    {
        if (string.IsNullOrWhiteSpace(callsign) || callsign.Length < 3)
            return callsign;

        string cleaned = callsign.Replace("-", string.Empty);
        // VH-prefixed airframes: keep only the last three dash-less characters.
        if (cleaned.Length >= 3 && cleaned.StartsWith("VH", StringComparison.OrdinalIgnoreCase))
            return cleaned[^3..];

        // American airframes use the N + last three form.
        if (cleaned.Length >= 4
            && cleaned.StartsWith("N", StringComparison.OrdinalIgnoreCase)
            && char.IsDigit(cleaned[1]))
        {
            return "N" + cleaned[^3..];
        }

        if (!addHyphenForText)
            return cleaned[..1] + cleaned[^2..];

        return cleaned[..1] + "-" + cleaned[^2..];
    }

    /// <summary>
    /// Truncates the callsign to its last three characters, after dropping a leading N.
    /// Scenario: N700 => 700.
    /// </summary>
    public static string ShortenCallsignFAA(string callsign)
    {
        if (string.IsNullOrWhiteSpace(callsign))
            return callsign;

        if (callsign.StartsWith("N", StringComparison.OrdinalIgnoreCase))
            callsign = callsign.Substring(1);

        if (callsign.Length < 3)
        {
            EventLogger.Log("[Utility] Cannot shorten FAA callsign " + callsign + " as it is too short", true);
            return callsign;
        }

        return callsign[^3..];
    }

    private static readonly string[] facilityTypeSuffixWords =
    {
        "approach", "departure", "center", "centre", "control", "tower", "radar", "ground"
    };
    private static readonly Regex metarWindRegex = new Regex(
        @"^(?<dir>\d{3}|VRB)/?(?<spd>\d{1,3})(?:G(?<gst>\d{1,3}))?(?<unit>KT|MPS|KMH)$",
        RegexOptions.Compiled);
    private struct CeilingByAlt { public int altitude; public string chunkKey; }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class PhoneticMatcher
{
    private const int MaxCodeLen = 4;
    /// <summary>
    /// Group 2 is the word after "direct", with an optional "to" skipped, e.g. "direct to BOSCO"
    /// gives "BOSCO".
    /// </summary>
    static Regex regexDirectPattern = new Regex(@"\b(direct)\s+(?:to\s+)?(\w+)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 2 is either a 1-5 digit number or a run of number words, e.g. "climb to one five
    /// thousand" gives "one five thousand".
    /// </summary>
    static Regex regexAltitudePattern = new Regex(@"\b(request altitude|request new altitude|flight level|request|can we get|climb|descend|descent|request climb|request descend|request descent|climb to|descend to|descent to)\s+((\d{1,5})|(\b(?:zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety|hundred|thousand)\b\s*)+)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Only a whole-input number with digits, commas and spaces matches, e.g. " 12,000 " gives
    /// "12,000".
    /// </summary>
    static Regex regexNumbersOnly = new Regex(@"^\s*(\d[\d,\s]*\d|\d)\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 2 allows an optional letter, digits and an optional letter, e.g. "gate B 12" or "stand
    /// 4A".
    /// </summary>
    static Regex regexGatePattern = new Regex(@"\b(gate|stand|cargo ramp|cargo|ramp|parking|ram)\s+([A-Za-z]?\s?[0-9]+\s?[A-Za-z]?)\b", RegexOptions.IgnoreCase);
    // Group 1 is the runway number, group 2 the optional left/right/center suffix.
    static string regexRunwayPattern = @"(?:runway\s*)?(\d{1,3})(?:\s(left|right|center))?";

    // Precompute phonetic representations of fixnames
    private Dictionary<string, (string, string)> fixNamesToPhonetic = new Dictionary<string, (string, string)>();

    /// <summary>
    /// Duplicate names overwrite each other; the key stays the name as given, not upper-cased.
    /// </summary>
    public PhoneticMatcher(List<string> fixNames)
    {
        foreach (var fixName in fixNames)
        {
            var metaphone = ComputeMetaphone(fixName);

            fixNamesToPhonetic[fixName] = (metaphone.Item1, metaphone.Item2);
        }
    }

    /// <summary>
    /// Find the best match from the list of fix names (pre-computed)
    /// </summary>
    /// <param name="input">The input string to match</param>
    /// <returns>Best matching fix name</returns>
    public string FindBestMatch(string input)
    {
        // ToUpper is culture-sensitive; ComputeMetaphone upper-cases again invariantly, but the
        // similarity score uses this copy.
        input = input.ToUpper();
        var inputMetaphone = ComputeMetaphone(input);

        // Step 1: Find all matches where either phonetic code is the same
        var strongMatches = new List<string>();

        foreach (var fix in fixNamesToPhonetic)
        {
            // A match on primary OR secondary code counts as strong; any name sharing the code
            // with the input is kept.
            if (fix.Value.Item1 == inputMetaphone.Item1 || fix.Value.Item2 == inputMetaphone.Item2)
            {
                strongMatches.Add(fix.Key);
            }
        }

        // Step 2 & 3: If no strong matches, find best partial matches
        if (strongMatches.Count == 0)
        {
            // Calculate similarity scores for each fix name
            return fixNamesToPhonetic.Keys
                .OrderByDescending(name => StringSimilarity(input, name))
                .FirstOrDefault();
        }

        // Return the best among the strong matches
        return strongMatches
            .OrderByDescending(name => StringSimilarity(input, name))
            .FirstOrDefault();
    }

    /// <summary>
    /// Calculate similarity between two strings (Jaro-Winkler distance).
    /// </summary>
    private double StringSimilarity(string input, string candidate)
    {
        return JaroWinklerDistance(input, candidate);
    }

    /// <summary>
    /// Converts an English string into Metaphone phonetic representations.
    /// </summary>
    /// <param name="input">The input string to be converted into Metaphone codes.</param>
    /// <returns>
    /// A tuple containing two strings:
    /// - Primary: The standard Metaphone encoding.
    /// - Secondary: The alternative encoding, which may differ based on pronunciation variations.
    /// </returns>
    public static (string Priamry, string Secondary) ComputeMetaphone(string input)
    {
        if (string.IsNullOrEmpty(input))
            return (string.Empty, string.Empty);

        StringBuilder primary = new StringBuilder();
        StringBuilder secondary = new StringBuilder();

        input = input.ToUpperInvariant();
        int i = 0;

        // Initial character handling
        if (input.StartsWith("GN") || input.StartsWith("KN") || input.StartsWith("PN") ||
            input.StartsWith("WR") || input.StartsWith("PS"))
        {
            i++; // Skip initial silent letter
        }

        // Loops until both codes reach MaxCodeLen or the input ends; the longer one is cut below.
        while (i < input.Length && (primary.Length < MaxCodeLen || secondary.Length < MaxCodeLen))
        {
            char c = input[i];
            switch (c)
            {
                case 'A':
                case 'E':
                case 'I':
                case 'O':
                case 'U':
                case 'Y':
                    // A vowel only adds a code at the start of the word, as 'A'; inside a word it
                    // is dropped.
                    if (i == 0)
                    {
                        primary.Append('A');
                        secondary.Append('A');
                    }
                    i++;
                    break;

                case 'B':
                    primary.Append('P');
                    secondary.Append('P');
                    // A doubled B yields a single P.
                    if (input.Length > i + 1 && input[i + 1] == 'B') i++;
                    i++;
                    break;

                case 'Ç':
                    primary.Append('S');
                    secondary.Append('S');
                    i++;
                    break;

                // C codes as S before E, I or Y, otherwise as K.
                case 'C':
                    char cCode = (input.Length > i + 1 && "EIY".Contains(input[i + 1])) ? 'S' : 'K';
                    primary.Append(cCode);
                    secondary.Append(cCode);
                    i++;
                    break;

                case 'D':
                    // "DG" before I, E or Y codes as J and consumes all three letters, e.g. "DGE"
                    // gives J.
                    if (input.Length > i + 2 && input[i + 1] == 'G' && "IEY".Contains(input[i + 2]))
                    {
                        primary.Append('J');
                        secondary.Append('J');
                        i += 3;
                    }
                    else
                    {
                        primary.Append('T');
                        secondary.Append('T');
                        i++;
                    }
                    break;

                default:
                    if (char.IsLetter(c))
                    {
                        primary.Append(c);
                        secondary.Append(c);
                    }
                    i++;
                    break;
            }
        }

        // Codes are padded with spaces and cut to exactly four characters, e.g. "BD" gives "PT  ".
        return (primary.ToString().PadRight(MaxCodeLen, ' ').Substring(0, MaxCodeLen),
                secondary.ToString().PadRight(MaxCodeLen, ' ').Substring(0, MaxCodeLen));
    }

    /// <summary>
    /// Computes the Jaro similarity between two strings.
    /// </summary>
    /// <param name="s1">First string.</param>
    /// <param name="s2">Second string.</param>
    /// <returns>A similarity score between 0.0 (completely different) and 1.0 (identical).</returns>
    public static double JaroDistance(string s1, string s2)
    {
        // Check for null or empty strings
        if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            return 0.0;

        // Calculate lengths
        int len1 = s1.Length;
        int len2 = s2.Length;

        // Calculate match window
        int matchWindow = Mathf.Max(len1, len2) / 2 - 1;

        // Arrays to track matching characters
        bool[] s1Matches = new bool[len1];
        bool[] s2Matches = new bool[len2];

        int matches = 0;

        // Find matching characters
        for (int i = 0; i < len1; i++)
        {
            // Determine match window
            int startIdx = Mathf.Max(0, i - matchWindow);
            int endIdx = Mathf.Min(i + matchWindow + 1, len2);

            for (int j = startIdx; j < endIdx; j++)
            {
                // Skip already matched characters
                if (s2Matches[j] || s1[i] != s2[j])
                    continue;

                // Mark as matched
                s1Matches[i] = true;
                s2Matches[j] = true;
                matches++;
                break;
            }
        }

        // No matches found
        if (matches == 0)
            return 0.0;

        // Count transpositions
        int transpositions = 0;
        int k = 0;
        for (int i = 0; i < len1; i++)
        {
            if (!s1Matches[i])
                continue;

            // Walks s2's matched characters in order; both strings hold the same number of
            // matches, so k stays in range.
            while (!s2Matches[k])
                k++;

            if (s1[i] != s2[k])
                transpositions++;

            k++;
        }

        // Jaro distance formula
        return ((double)matches / len1 +
                (double)matches / len2 +
                (matches - transpositions / 2.0) / matches) / 3.0;
    }

    /// <summary>
    /// Computes the Jaro-Winkler similarity between two strings.
    /// </summary>
    /// <param name="s1">First string.</param>
    /// <param name="s2">Second string.</param>
    /// <param name="scalingFactor">Scaling factor for the common prefix length bonus (default 0.1).</param>
    /// <returns>A similarity score between 0.0 (completely different) and 1.0 (identical).</returns>
    public static double JaroWinklerDistance(string s1, string s2, double scalingFactor = 0.1)
    {
        // Calculate the Jaro similarity
        double jaroSimilarity = JaroDistance(s1, s2);

        // Determine the length of the common prefix (up to 4 characters)
        int prefixLength = 0;
        // s1 or s2 null reaches here after JaroDistance returned 0 and throws on Length.
        int maxPrefixLength = Mathf.Min(s1.Length, s2.Length);

        for (int i = 0; i < maxPrefixLength; i++)
        {
            if (s1[i] != s2[i])
                break;

            prefixLength++;
        }

        // Limit prefix length to 4 (standard for Jaro-Winkler)
        prefixLength = Mathf.Min(4, prefixLength);

        // Apply Jaro-Winkler formula
        return jaroSimilarity + (prefixLength * scalingFactor * (1.0 - jaroSimilarity));
    }

    public static string FindOperativeWord(string input)
    {
        Match match = regexDirectPattern.Match(input);

        if (match.Success)
        {
            return match.Groups[2].Value;
        }

        // If no match found
        return string.Empty;
    }

    public static string FindAltitude(string input)
    {
        Match match = regexAltitudePattern.Match(input);

        if (match.Success)
        {
            return match.Groups[2].Value;
        }

       // fallback: numbers only
        match = regexNumbersOnly.Match(input);
        if (match.Success)
        {
            // clean commas & spaces
            return match.Groups[1].Value.Replace(",", "").Replace(" ", "");
        }

        // If no match found
        return string.Empty;
    }

    public static string FindGate(string input)
    {
        Match match = regexGatePattern.Match(input);

        if (match.Success)
        {
            // Normalize spaces
            return System.Text.RegularExpressions.Regex.Replace(match.Value, @"\s+", " ");
        }

        return string.Empty;
    }

    public static string FindRunway(string input)
    {
        // Number words become digits and split digits are joined first, so the pattern sees e.g.
        // "27 left".
        input = StringUtilities.WordsToNumbers(input);
        input = StringUtilities.RemoveSpacesBetweenNumbers(input);

        Match match = System.Text.RegularExpressions.Regex.Match(input, regexRunwayPattern, RegexOptions.IgnoreCase);

        if (match.Success)
        {
            string numberPart = match.Groups[1].Value;  // "2"
            string letterPart = match.Groups[2].Value;  // "left"

            // The suffix is lower-cased first, so "Left" maps the same as "left".
            string letter = letterPart.ToLowerInvariant() switch
            {
                "left" => "L",
                "right" => "R",
                "center" => "C",
                _ => ""
            };

            string result = numberPart + letter;

            // A lone digit is zero-padded, e.g. "9" gives "09".
            if (result.Length == 1 && char.IsNumber(result[0]))
            {
                return "0" + result;
            }

            // A single digit with a suffix is padded too, e.g. "4L" gives "04L".
            if (result.Length > 1 && char.IsNumber(result[0]) && char.IsLetter(result[1]))
            {
                return "0" + result;
            }

            // More than two digits drops the first character, e.g. "127" gives "27".
            if (StringUtilities.ReturnNumbersInString(result).Length > 2)
            {
                result = result.Substring(1);
            }

            return result;
        }

        return string.Empty;
    }
}

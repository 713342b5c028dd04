using System.Collections.Generic;
using System.Linq;

public static class SpeechParser
{
    /// <summary>
    /// Its entries are removed as they match, so each list from Initialize is used up by a parse.
    /// That list is copied, so the caller's list is unchanged.
    /// </summary>
    private static List<string> ExpectedStrings = new();
    public static List<string> NotMatchedStrings = new();
    public static List<string> MatchedStrings = new();
    public static bool AnyMatched { get => MatchedStrings.Count > 0; }
    public static bool AllMatched { get => NotMatchedStrings.Count == 0; }

    public static void Initialize(List<string> strings)
    {
        ExpectedStrings.Clear();
        ExpectedStrings = strings.ToList();
    }

    /// <summary>
    /// Returns the number of keywords not found and refills both result lists. Empty input returns
    /// 0 and leaves the previous results untouched.
    /// </summary>
    public static int ComparisonParse(string input)
    {
        if (string.IsNullOrEmpty(input))
            return 0;
        MatchedStrings.Clear();
        NotMatchedStrings.Clear();
        string inputLower = input.ToLower();

        // Walks backwards so RemoveAt does not shift entries still to be visited.
        for (int i = ExpectedStrings.Count - 1; i >= 0; i--)
        {
            if (inputLower.Contains(ExpectedStrings[i], System.StringComparison.OrdinalIgnoreCase))
            {
                MatchedStrings.Add(ExpectedStrings[i]);
                ExpectedStrings.RemoveAt(i);
            }
            else
            {
                NotMatchedStrings.Add(ExpectedStrings[i]);
            }
        }

        return NotMatchedStrings.Count;
    }

    /*
        formats = the length of each number string we are looking for.
        for our purpose the runway headings will eb 3 char, and QNH will be 4
        formats = { "xxx", "xxxx" }

        inputWords        = The words after we have pulled out each believed word
        formats           = the format the numbers need to be in
        excludeStrings    = Strings that we want to exclude, like "Runway" (Contains x)
    */
    public static bool FormatParse(List<string> inputWords, List<string> formats, List<string> excludeStrings)
    {
        // Modifies the caller's list in place.
        for (int i = 0; i < inputWords.Count; i++) { inputWords[i] = StringUtilities.RemovePunctuation(inputWords[i]); }

        var tmpInWords = inputWords.ToList();
        foreach (string excludeString in excludeStrings)
        {
            // Only the first exact, case-sensitive occurrence of each exclude string is removed.
            if (tmpInWords.Contains(excludeString))
                tmpInWords.Remove(excludeString);
        }


        // check the format list
        foreach (string format in formats)
        {
            int formatLength = format.Length;

            // try to match every input word
            foreach (string inString in tmpInWords)
            {
                string numberString = StringUtilities.ReturnNumbersInString(inString, false);
                if (numberString.Length == 0)
                    continue;

                // Returns true on the first word of any format length. Example: "270" matches
                // "xxx". Only the length of the format matters, not its characters.
                if (numberString.Length == formatLength)
                {
                    // If the current string contains xxx in format xxx, or xxxx in format xxxx
                    return true;
                }
            }
        }

        return false;
    }
}

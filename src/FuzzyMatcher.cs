using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
/// <summary>
/// Class used for fuzzy matching. Great for LLM performance
/// </summary>
public static class FuzzyMatcher
{
    /// <summary>
    /// Finds the closest match from a list
    /// </summary>
    /// <param name="input"></param>
    /// <param name="operativeWords"></param>
    /// <returns></returns>
    public static string FindClosestMatch(string input, List<string> operativeWords)
    {
        // Matching is on whole words only, so misspelled words score nothing.
        string normalizedInput = Normalize(input);
        string closestWord = null;
        double maxScore = 0;

        foreach (string word in operativeWords)
        {
            string normalizedWord = Normalize(word);
            double score = CalculateSimilarity(normalizedInput, normalizedWord);

            // The comparison is strict, so the first word with the top score wins, and null is
            // returned when nothing shares a word.
            if (score > maxScore)
            {
                maxScore = score;
                closestWord = word; // Return the ORIGINAL word from the list
            }
        }

        return closestWord;
    }

    private static string Normalize(string input)
    {
        // 1. Collapse whitespace and punctuation into single spaces
        // 2. Trim and lowercase
        return Regex.Replace(input, @"[\s\p{P}]+", " ").Trim().ToLower();
    }

    private static double CalculateSimilarity(string a, string b)
    {
        // Using HashSet of words for a "Set Similarity" (Jaccard) approach
        // This handles word order and different lengths well
        var setA = a.Split(' ').ToHashSet();
        var setB = b.Split(' ').ToHashSet();

        int intersection = setA.Intersect(setB).Count();
        int union = setA.Union(setB).Count();

        // Score equals shared words divided by all distinct words, e.g. "climb to five" against
        // "climb five" gives 2/3.
        return union == 0 ? 0 : (double)intersection / union;
    }
}

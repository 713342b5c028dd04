using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Defines the table that contains runway conversions etc.
/// Example "3 5 left" value will be converted to output 035L
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Speech Conversion Table Asset")]
public class SpeechConversionTable : ScriptableObject
{
    /// <summary>
    /// Contains the data, ready for serializing
    /// </summary>
    [field: SerializeField]
    public List<ConversionEntry> ConversionData { get; private set; } = new();

    /// <summary>
    /// Dictionary containing whether to parse the popular term as a whole, or just one element of a complex sentence
    /// ie. checking understood transmission, we have "Taxiway Charlie" so want to parse this as a whole sentence to see if it exists
    /// if it didn't, we'd want to check the individual words
    /// </summary>
    public Dictionary<string, bool> ParseAsWholeWordTable { get; private set; } = new();

    /// <summary>
    /// Contains the conversions, ie. converting "3,5 left" (raw data transcription) into "035L"
    /// Used when we want to convert what is said to a useful format for comparing
    /// </summary>
    public Dictionary<string, string> ConversionTable { get; private set; } = new();

    /// <summary>
    /// Contains the reverse conversions ie. converting "035L" into "3,5 left"
    /// Used when we want to convert from a format into a string we can say. I.e. "This airport has a runway called <3,5 left>, with no further context.
    /// Now we'd have a SpeakPhrase with a TextSpeakPhrase containing the string "3,5 left"
    /// </summary>
    public Dictionary<string, string> ConversionTableReversed { get; private set; } = new();

    /// <summary>
    /// Function to convert the speech transcription into a strict format with no punctuation etc.
    /// i.e.Converting"3,5 left" into"035L"
    /// Checking the ConversionTable to see if special case conversions are needed. For example "Bravo 5" vs "B5"
    /// Will convert and replace all in the string that match.
    /// </summary>
    /// <param name="input"> Input from the speech transcription</param>
    /// <returns></returns>
    public string ConvertSpeech(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }
        string currStr = input;

        //Find the conversions that the raw string contains

        //First check for any complex conversions i.e "3 5 left" or "heavy"
        foreach (string key in ConversionTable.Keys)
        {
            // If we have found a literal term, and want to parse as just a word and not any compound sentence
            if (!ParseAsWholeWordTable[key])
            {
                // Matches against the original input while replacing into currStr, so earlier
                // replacements do not stop later keys from matching.
                if (input.Contains(key, System.StringComparison.OrdinalIgnoreCase))
                {
                    currStr = currStr.Replace(key, ConversionTable[key], System.StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        //Now try individual words
        string[] splitInput = input.Split(' ');
        foreach (string rawStr in splitInput)
        {
            // Individual words are looked up with an exact, case-sensitive key, but replaced
            // ignoring case.
            if (ConversionTable.ContainsKey(rawStr))
            {
                if (!ParseAsWholeWordTable.ContainsKey(rawStr) || ParseAsWholeWordTable[rawStr])
                {
                    currStr = currStr.Replace(rawStr, ConversionTable[rawStr], System.StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        return currStr;
    }

    private void Awake()
    {
        BuildDictionary();
    }

    private void OnValidate()
    {
        BuildDictionary();
    }

    /// <summary>
    /// Runs on Awake and on every inspector change. A duplicate rawSpeech makes Add throw and
    /// leaves the tables half-built.
    /// </summary>
    private void BuildDictionary()
    {
        ParseAsWholeWordTable.Clear();
        ConversionTable.Clear();
        ConversionTableReversed.Clear();

        foreach (var item in ConversionData)
        {
            ParseAsWholeWordTable.Add(item.rawSpeech, item.parseAsWholeWord);
            ConversionTable.Add(item.rawSpeech, item.conversionOutput);

            // When several entries share an output, the first one listed wins the reverse lookup.
            if (!ConversionTableReversed.ContainsKey(item.conversionOutput))
            {
                ConversionTableReversed.Add(item.conversionOutput, item.rawSpeech);
            }
        }
    }

    private void ReverseList()
    {
        ConversionData.Reverse();
    }

    private void ClearList()
    {
        ConversionTable.Clear();
        ConversionTableReversed.Clear();
    }

    /// <summary>
    /// Contains data for a conversion of one string into a normalised other
    /// Contains whether to parse as only a whole sentence or if we should break down with spaces and search for the word
    /// </summary>
    [System.Serializable]
    public struct ConversionEntry
    {
        public bool parseAsWholeWord;
        public string rawSpeech;
        public string conversionOutput;
    }
}

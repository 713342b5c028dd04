/*
 * Describes one radio communication entry: its frequency, names, type, runways and shared
 * frequencies. The constructor sets only commValue; every other field is assigned afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class CommDetails
{
    public Frequency frequency;

    public string commValue;
    public string commName;
    public string commNameTitle;

    public string frequencyTypeAsString;
    public string automatedStationType;

    public bool preferred;
    public bool fromOperations;

    public List<string> runwayIds;
    public List<Frequency> sharedFrequencies = new List<Frequency>();

    /// <summary>
    /// The value is trimmed first, so NormalizeTruncatedName works on the trimmed text.
    /// </summary>
    public CommDetails(string commValue)
    {
        var tempCommName = StringUtilities.TrimFrequency(commValue);
        this.commValue = FrequencyChannel.NormalizeTruncatedName(tempCommName);
    }
}

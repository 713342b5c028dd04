/*
 * Holds per-runway threshold and length data in a serialized list filled from a JSON file.
 * LoadRunwayThresholdLengths clears the list, deserializes an array of RunwayThresholdLengthsJson
 * objects with Newtonsoft.Json and copies each into a RunwayThresholdLengthsData entry.
 * ClearRunwayThresholdLengths empties the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;


[CreateAssetMenu(menuName = "TorriLio/Runway Threshold Lengths Asset")]
public class RunwayThresholdLengths : ScriptableObject
{
    [field: SerializeField]
    
    public List<RunwayThresholdLengthsData> RunwayThresholdLengthsList { get; private set; } = new List<RunwayThresholdLengthsData>();

    [Serializable]
    public struct RunwayThresholdLengthsData
    {
        public string icaoId;
        public string runwayId;
        public float centerLat;
        public float centerLon;
        public int thresholdLengthFeet;
        public int runwayLengthFeet;
    }

    #region Json Methods
    private void LoadRunwayThresholdLengths()
    {
        // Cleared first, so a reload replaces the list instead of appending to it.
        RunwayThresholdLengthsList.Clear();
        
        string json = File.ReadAllText(Constants.rawRunwayThresholdLengthsPath);
        // JSON property names must match RunwayThresholdLengthsJson's properties; Newtonsoft
        // matches them case-insensitively by default.
        List<RunwayThresholdLengthsJson> thresholdLengthIndex = JsonConvert.DeserializeObject<List<RunwayThresholdLengthsJson>>(json);
        
        
        foreach (RunwayThresholdLengthsJson jsonItem in thresholdLengthIndex)
        {
            // thresholdLength and runwayLength are copied unchanged into the Feet fields, so the
            // file must already give them in feet.
            RunwayThresholdLengthsData item = new RunwayThresholdLengthsData()
            {
                icaoId = jsonItem.icaoId,
                runwayId = jsonItem.runwayId,
                centerLat = jsonItem.centerLat, 
                centerLon = jsonItem.centerLon, 
                thresholdLengthFeet = jsonItem.thresholdLength, 
                runwayLengthFeet = jsonItem.runwayLength
            };
            RunwayThresholdLengthsList.Add(item);
        }
    }
    private void ClearRunwayThresholdLengths()
    {
        RunwayThresholdLengthsList.Clear();
    }

    #endregion
}

[System.Serializable]
public class RunwayThresholdLengthsJson
{
    public string icaoId { get; set; }
    public string runwayId { get; set; }
    public float centerLat { get; set; }
    public float centerLon { get; set; }
    public int thresholdLength { get; set; }
    public int runwayLength { get; set; }
}

/*
 * Holds one aircraft-type record as read from the raw JSON file. The runway and flight-level
 * limits stay strings here, while radius and length arrive already typed.
 */
using System;
using Newtonsoft.Json;

// Raw JSON DB entry for actually defined aircraft types 
[Serializable]
public class AircraftTypeJson
{
    public string icaotype { get; set; }
    /// <summary>
    /// Parsed with int.Parse when copied into AircraftTypeData, so a non-numeric value throws
    /// during loading.
    /// </summary>
    public string flightlevelmax { get; set; }
    public string minrunwaylengthtakeoff { get; set; }
    public string minrunwaylengthlanding { get; set; }
    public string wtc { get; set; }
    public int radius { get; set; }
    public string performanceprofile { get; set; }
    public string fallbackType { get; set; }
    public float length { get; set; }
    public string airframename { get; set; }
}

using System;

[Serializable]
public class LiveryRegistrationOverrideRaw
{
    public string registration { get; set; }
    // Optional - empty means the override applies to any aircraft type for this reg.
    public string icaotype { get; set; }
    // Optional - ICAO operator code that must appear in the chosen paint's airline names.
    public string paintOperator { get; set; }
    // Optional - true/false to force cargo or passenger; null/missing means "no override".
    public bool? cargo { get; set; }
    // Free-text annotation, ignored by the matching pipeline.
    public string notes { get; set; }
}

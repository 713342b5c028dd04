/// <summary>
/// Weather values taken from a METAR while it is turned into ATIS, kept as plain strings for the
/// LLM's weather context and the VFR scripts.
/// </summary>
public struct LLMFormattedMetar
{
    public string weatherTime;
    public string windDirectionDegrees;
    public string windSpeed;
    public string visibilitySM;
    public string temperature;
    // Inches of mercury ("2992") when qnhIsInches is set, otherwise hectopascals ("1013").
    public string QNH;
    public bool qnhIsInches;
    // QNH in the other unit: hectopascals for an inches altimeter, inches for a hectopascal QNH.
    public string altimeterConverted;
    public string transitionLevel;
}

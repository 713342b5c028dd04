/// <summary>
/// Holds one centre frequency's identity, position, tuned value and codes; it counts as empty
/// whenever CallSign is null or empty.
/// </summary>
public struct FrequencyCenter
{
    public string FIR;
    public string RemoteName;
    public string CallSign;
    public WorldCoordinate Coords;
    public float Frequency;
    public string AreaCode;
    public string CpdlcLogonCode;

    public bool IsEmpty => string.IsNullOrEmpty(CallSign);
}

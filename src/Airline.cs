/// <summary>
/// Holds one airline's name; gates read these names as allowed airline codes.
/// </summary>
public class Airline
{
    public string AirlineName { get; set; }
}

/// <summary>
/// A simple position with longitude and latitude, both in degrees.
/// </summary>
public class Pos
{
    public double Longitude { get; }
    public double Latitude { get; }
    public double Altitude { get; set; }

    public Pos(double lon, double lat)
    {
        Longitude = lon;
        Latitude = lat;
    }

    /// <summary>Any position is accepted; the grid lookup wraps out-of-range
    /// coordinates.</summary>
    public bool IsValid() => true;
}

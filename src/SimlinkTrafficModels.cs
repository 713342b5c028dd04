/*
 * Plain data classes that System.Text.Json maps to and from a traffic record: a key plus aircraft
 * data, which nests objects for position, altitude, speed, heading and attitude. Non-nullable
 * doubles are always written and read as 0 when the JSON omits them. Nullable members tagged
 * WhenWritingNull are left out of the output while null.
 */
using System.Text.Json.Serialization;

public class SimlinkTrafficPosition
{
    [JsonPropertyName("key")]      public string                 Key      { get; set; }
    [JsonPropertyName("aircraft")] public SimlinkTrafficAircraftData Aircraft { get; set; }
}

public class SimlinkTrafficAircraftData
{
    [JsonPropertyName("callsign")]  public string Callsign { get; set; }
    [JsonPropertyName("type")]      public string Type     { get; set; }

    [JsonPropertyName("position")]  public SimlinkPosition Position { get; set; }
    [JsonPropertyName("altitude")]  public SimlinkAltitude Altitude { get; set; }
    [JsonPropertyName("speed")]     public SimlinkSpeed    Speed    { get; set; }

    /// <summary>
    /// Nullable, so a missing value stays null on read and is not mistaken for zero.
    /// </summary>
    [JsonPropertyName("vertical_speed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? VerticalSpeed { get; set; }

    [JsonPropertyName("heading")]
    public SimlinkHeading Heading { get; set; }

    [JsonPropertyName("attitude")]
    public SimlinkAttitude Attitude { get; set; }

    [JsonPropertyName("transponder"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Transponder { get; set; }
}

public class SimlinkPosition
{
    [JsonPropertyName("latitude")]  public double Latitude  { get; set; }
    [JsonPropertyName("longitude")] public double Longitude { get; set; }
}

public class SimlinkAltitude
{
    [JsonPropertyName("true")] public double True { get; set; }
}

public class SimlinkSpeed
{
    /// <summary>
    /// Unlike Ias and Tas, this is never omitted when writing.
    /// </summary>
    [JsonPropertyName("gs")] public double Gs { get; set; }       // ground speed
    [JsonPropertyName("ias"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Ias { get; set; }
    [JsonPropertyName("tas"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Tas { get; set; }
}

public class SimlinkHeading
{
    [JsonPropertyName("true")] public double True { get; set; }
    /// <summary>
    /// Null means no magnetic heading was given; the true heading is always written.
    /// </summary>
    [JsonPropertyName("magnetic"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Magnetic { get; set; }
}

public class SimlinkAttitude
{
    /// <summary>
    /// With both angles null, the attitude object serializes as {}.
    /// </summary>
    [JsonPropertyName("bank"),  JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Bank  { get; set; }
    [JsonPropertyName("pitch"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Pitch { get; set; }
}

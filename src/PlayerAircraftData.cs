using System.Runtime.InteropServices;

/// <summary>
/// The player aircraft's state as the simulator library's getAircraftData returns it. Filled by
/// sequential marshalling, so field order and sizes are the native layout.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PlayerAircraftData
{
    public double latitude;
    public double longitude;
    // Indicated altitude in feet; the pressure and true altitudes follow.
    public double altitude;
    public double altitude_pressure;
    public double altitude_true;
    public double heading;
    public double heading_magnetic;
    public double airspeed;
    public double groundspeed;
    public double groundaltitude;
    public double wind_direction;
    public double wind_velocity;
    // Active COM frequencies in MHz.
    public double com1;
    public double com2;
    public float com1vol;
    public float com2vol;
    // 0 means the radio is working.
    public int com1status;
    public int com2status;
    public int com1transmit;
    public int com2transmit;
    public int com1receive;
    public int com2receive;
    public double xpndr;
    public int xpndr_state;
    public int xpndr_ident;
    // Seconds of the day.
    public int zulu_time;
    public int local_time;
    public int day_of_week;
    public int day_of_year;
    // Seconds since 0001-01-01 UTC, or -1 when the sim clock could not be read.
    public long absolute_time;
    public int camera;
    public int on_ground;
    public int engine_1_on;
    public int engine_2_on;
    public float wing_span;
}

using System.Runtime.InteropServices;

/// <summary>
/// An injected simulator object's ground altitude, altitude and ground speed as
/// the simulator library's getTrafficData returns them; all zero when the simulator has no data.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SimObjectData
{
    public double groundAltitude;
    public double planeAltitude;
    public double groundVelocity;
}

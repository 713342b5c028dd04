using System.Runtime.InteropServices;

/// <summary>
/// Control surfaces, engines and lights of a natively animated traffic model, passed by reference
/// to the simulator library's updateNativeTrafficState. Sequential layout, so field order and
/// sizes are the native layout.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeTrafficAnimState
{
    // Sim percent, 0 to 100.
    public double flapsLeft;
    public double flapsRight;
    public double slatsLeft;
    public double slatsRight;
    public double spoilersLeft;
    public double spoilersRight;
    public double n1_1;
    public double n1_2;
    public double n1_3;
    public double n1_4;
    public double n2_1;
    public double n2_2;
    public double n2_3;
    public double n2_4;
    public double thr1;
    public double thr2;
    public double thr3;
    public double thr4;
    public double jetThrust1;
    public double jetThrust2;
    public double jetThrust3;
    public double jetThrust4;
    // 1 on, 0 off.
    public int lightNav;
    public int lightBeacon;
    public int lightLanding;
    public int lightTaxi;
    public int lightStrobe;
    public int eng1Combustion;
    public int eng2Combustion;
    public int eng3Combustion;
    public int eng4Combustion;
}

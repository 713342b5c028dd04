// Stand-in for Unity.Burst: the BurstCompile marker (code runs as ordinary .NET here) and the v128 intrinsic register type.
using System;
using System.Runtime.InteropServices;

namespace Unity.Burst
{
    public enum FloatMode { Default = 0, Strict = 1, Deterministic = 2, Fast = 3 }
    public enum FloatPrecision { Standard = 0, High = 1, Medium = 2, Low = 3 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute() { }
        public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode) { FloatPrecision = floatPrecision; FloatMode = floatMode; }
        public FloatMode FloatMode { get; set; }
        public FloatPrecision FloatPrecision { get; set; }
        public bool CompileSynchronously { get; set; }
        public bool Debug { get; set; }
        public bool DisableSafetyChecks { get; set; }
        public bool DisableDirectCall { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class BurstDiscardAttribute : Attribute { }
}

namespace Unity.Burst.Intrinsics
{
    [StructLayout(LayoutKind.Explicit)]
    public struct v128
    {
        [FieldOffset(0)] public byte Byte0;
        [FieldOffset(0)] public int SInt0;
        [FieldOffset(4)] public int SInt1;
        [FieldOffset(8)] public int SInt2;
        [FieldOffset(12)] public int SInt3;
        [FieldOffset(0)] public float Float0;
        [FieldOffset(4)] public float Float1;
        [FieldOffset(8)] public float Float2;
        [FieldOffset(12)] public float Float3;
        [FieldOffset(0)] public long SLong0;
        [FieldOffset(8)] public long SLong1;
        [FieldOffset(0)] public double Double0;
        [FieldOffset(8)] public double Double1;

        public v128(int a, int b, int c, int d) : this() { SInt0 = a; SInt1 = b; SInt2 = c; SInt3 = d; }
        public v128(float a, float b, float c, float d) : this() { Float0 = a; Float1 = b; Float2 = c; Float3 = d; }
        public v128(long a, long b) : this() { SLong0 = a; SLong1 = b; }
        public v128(double a, double b) : this() { Double0 = a; Double1 = b; }
    }
}

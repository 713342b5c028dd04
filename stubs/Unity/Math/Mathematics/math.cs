// Stand-in for Unity.Mathematics.math: the static maths library over scalars, vectors and quaternions.
using System;
#pragma warning disable CS8981

namespace Unity.Mathematics
{
    public static partial class math
    {
        public const float FLT_MIN_NORMAL = 1.175494351e-38F;

        // float
        public static float abs(float x) => Math.Abs(x);
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float rsqrt(float x) => 1f / (float)Math.Sqrt(x);
        public static float sin(float x) => (float)Math.Sin(x);
        public static float cos(float x) => (float)Math.Cos(x);
        public static float acos(float x) => (float)Math.Acos(x);
        public static float floor(float x) => (float)Math.Floor(x);
        public static float ceil(float x) => (float)Math.Ceiling(x);
        public static float frac(float x) => x - (float)Math.Floor(x);
        public static float rcp(float x) => 1f / x;
        public static float min(float x, float y) => x < y ? x : y;
        public static float max(float x, float y) => x > y ? x : y;
        public static float pow(float x, float y) => (float)Math.Pow(x, y);
        public static float clamp(float valueToClamp, float lowerBound, float upperBound) => max(lowerBound, min(upperBound, valueToClamp));
        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float dot(float4 x, float4 y) => x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;
        public static float3 select(float3 falseValue, float3 trueValue, bool test) => test ? trueValue : falseValue;
        public static float lerp(float start, float end, float t) => start + t * (end - start);
        public static bool isfinite(float x) => float.IsFinite(x);
        public static float length(float3 x) => sqrt(dot(x, x));
        public static float lengthsq(float3 x) => dot(x, x);
        public static float distance(float3 x, float3 y) => length(y - x);
        public static float3 normalize(float3 x) => rsqrt(dot(x, x)) * x;
        public static float3 normalizesafe(float3 x, float3 defaultvalue = default) { float len = dot(x, x); return select(defaultvalue, x * rsqrt(len), len > FLT_MIN_NORMAL); }
        public static float4 normalize(float4 x) => rsqrt(dot(x, x)) * x;
        public static float3 cross(float3 x, float3 y) => (x * y.yzx - x.yzx * y).yzx;
        public static void sincos(float x, out float s, out float c) { s = sin(x); c = cos(x); }

        // int
        public static int min(int x, int y) => x < y ? x : y;
        public static int max(int x, int y) => x > y ? x : y;
        public static int clamp(int valueToClamp, int lowerBound, int upperBound) => max(lowerBound, min(upperBound, valueToClamp));
    }
}

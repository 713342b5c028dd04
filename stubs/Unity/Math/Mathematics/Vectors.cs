// Stand-in for Unity.Mathematics vector types (float2-4, double2-4, int2-4, bool2-4): component-wise operators and swizzles.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float2 : IEquatable<float2>, IFormattable
    {
        public float x; public float y;
        public static readonly float2 zero;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = v; y = v; }
        public static implicit operator float2(float v) => new float2(v);
        public static implicit operator float2(int2 v) => new float2(v.x, v.y);
        public static explicit operator float2(double2 v) => new float2((float)v.x, (float)v.y);
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);
        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public float2 xx => new float2(x, x);
        public float2 xy { get => new float2(x, y); set { x = value.x; y = value.y; } }
        public float2 yx { get => new float2(y, x); set { y = value.x; x = value.y; } }
        public float2 yy => new float2(y, y);
        public float3 xxx => new float3(x, x, x);
        public float3 xxy => new float3(x, x, y);
        public float3 xyx => new float3(x, y, x);
        public float3 xyy => new float3(x, y, y);
        public float3 yxx => new float3(y, x, x);
        public float3 yxy => new float3(y, x, y);
        public float3 yyx => new float3(y, y, x);
        public float3 yyy => new float3(y, y, y);
        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator +(float2 a, float b) => new float2(a.x + b, a.y + b);
        public static float2 operator +(float a, float2 b) => new float2(a + b.x, a + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 a, float b) => new float2(a.x - b, a.y - b);
        public static float2 operator -(float a, float2 b) => new float2(a - b.x, a - b.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);
        public static float2 operator *(float a, float2 b) => new float2(a * b.x, a * b.y);
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);
        public static float2 operator /(float2 a, float b) => new float2(a.x / b, a.y / b);
        public static float2 operator /(float a, float2 b) => new float2(a / b.x, a / b.y);
        public static float2 operator %(float2 a, float2 b) => new float2(a.x % b.x, a.y % b.y);
        public static float2 operator %(float2 a, float b) => new float2(a.x % b, a.y % b);
        public static float2 operator %(float a, float2 b) => new float2(a % b.x, a % b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator +(float2 a) => a;
        public static float2 operator ++(float2 a) => new float2(a.x + 1, a.y + 1);
        public static float2 operator --(float2 a) => new float2(a.x - 1, a.y - 1);
        public static bool2 operator <(float2 a, float2 b) => new bool2(a.x < b.x, a.y < b.y);
        public static bool2 operator <(float2 a, float b) => new bool2(a.x < b, a.y < b);
        public static bool2 operator <(float a, float2 b) => new bool2(a < b.x, a < b.y);
        public static bool2 operator <=(float2 a, float2 b) => new bool2(a.x <= b.x, a.y <= b.y);
        public static bool2 operator <=(float2 a, float b) => new bool2(a.x <= b, a.y <= b);
        public static bool2 operator <=(float a, float2 b) => new bool2(a <= b.x, a <= b.y);
        public static bool2 operator >(float2 a, float2 b) => new bool2(a.x > b.x, a.y > b.y);
        public static bool2 operator >(float2 a, float b) => new bool2(a.x > b, a.y > b);
        public static bool2 operator >(float a, float2 b) => new bool2(a > b.x, a > b.y);
        public static bool2 operator >=(float2 a, float2 b) => new bool2(a.x >= b.x, a.y >= b.y);
        public static bool2 operator >=(float2 a, float b) => new bool2(a.x >= b, a.y >= b);
        public static bool2 operator >=(float a, float2 b) => new bool2(a >= b.x, a >= b.y);
        public static bool2 operator ==(float2 a, float2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator ==(float2 a, float b) => new bool2(a.x == b, a.y == b);
        public static bool2 operator ==(float a, float2 b) => new bool2(a == b.x, a == b.y);
        public static bool2 operator !=(float2 a, float2 b) => new bool2(a.x != b.x, a.y != b.y);
        public static bool2 operator !=(float2 a, float b) => new bool2(a.x != b, a.y != b);
        public static bool2 operator !=(float a, float2 b) => new bool2(a != b.x, a != b.y);
        public bool Equals(float2 rhs) => x == rhs.x && y == rhs.y;
        public override bool Equals(object o) => o is float2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format("float2({0}f, {1}f)", x, y);
        public string ToString(string format, IFormatProvider formatProvider) => string.Format("float2({0}f, {1}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct float3 : IEquatable<float3>, IFormattable
    {
        public float x; public float y; public float z;
        public static readonly float3 zero;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = v; y = v; z = v; }
        public float3(float2 xy, float z) { x = xy.x; y = xy.y; this.z = z; }
        public float3(float x, float2 yz) { this.x = x; y = yz.x; z = yz.y; }
        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(int3 v) => new float3(v.x, v.y, v.z);
        public static explicit operator float3(double3 v) => new float3((float)v.x, (float)v.y, (float)v.z);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public float2 xx => new float2(x, x);
        public float2 xy { get => new float2(x, y); set { x = value.x; y = value.y; } }
        public float2 xz { get => new float2(x, z); set { x = value.x; z = value.y; } }
        public float2 yx { get => new float2(y, x); set { y = value.x; x = value.y; } }
        public float2 yy => new float2(y, y);
        public float2 yz { get => new float2(y, z); set { y = value.x; z = value.y; } }
        public float2 zx { get => new float2(z, x); set { z = value.x; x = value.y; } }
        public float2 zy { get => new float2(z, y); set { z = value.x; y = value.y; } }
        public float2 zz => new float2(z, z);
        public float3 xxx => new float3(x, x, x);
        public float3 xxy => new float3(x, x, y);
        public float3 xxz => new float3(x, x, z);
        public float3 xyx => new float3(x, y, x);
        public float3 xyy => new float3(x, y, y);
        public float3 xyz { get => new float3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public float3 xzx => new float3(x, z, x);
        public float3 xzy { get => new float3(x, z, y); set { x = value.x; z = value.y; y = value.z; } }
        public float3 xzz => new float3(x, z, z);
        public float3 yxx => new float3(y, x, x);
        public float3 yxy => new float3(y, x, y);
        public float3 yxz { get => new float3(y, x, z); set { y = value.x; x = value.y; z = value.z; } }
        public float3 yyx => new float3(y, y, x);
        public float3 yyy => new float3(y, y, y);
        public float3 yyz => new float3(y, y, z);
        public float3 yzx { get => new float3(y, z, x); set { y = value.x; z = value.y; x = value.z; } }
        public float3 yzy => new float3(y, z, y);
        public float3 yzz => new float3(y, z, z);
        public float3 zxx => new float3(z, x, x);
        public float3 zxy { get => new float3(z, x, y); set { z = value.x; x = value.y; y = value.z; } }
        public float3 zxz => new float3(z, x, z);
        public float3 zyx { get => new float3(z, y, x); set { z = value.x; y = value.y; x = value.z; } }
        public float3 zyy => new float3(z, y, y);
        public float3 zyz => new float3(z, y, z);
        public float3 zzx => new float3(z, z, x);
        public float3 zzy => new float3(z, z, y);
        public float3 zzz => new float3(z, z, z);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator +(float3 a, float b) => new float3(a.x + b, a.y + b, a.z + b);
        public static float3 operator +(float a, float3 b) => new float3(a + b.x, a + b.y, a + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a, float b) => new float3(a.x - b, a.y - b, a.z - b);
        public static float3 operator -(float a, float3 b) => new float3(a - b.x, a - b.y, a - b.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => new float3(a * b.x, a * b.y, a * b.z);
        public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public static float3 operator /(float a, float3 b) => new float3(a / b.x, a / b.y, a / b.z);
        public static float3 operator %(float3 a, float3 b) => new float3(a.x % b.x, a.y % b.y, a.z % b.z);
        public static float3 operator %(float3 a, float b) => new float3(a.x % b, a.y % b, a.z % b);
        public static float3 operator %(float a, float3 b) => new float3(a % b.x, a % b.y, a % b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator +(float3 a) => a;
        public static float3 operator ++(float3 a) => new float3(a.x + 1, a.y + 1, a.z + 1);
        public static float3 operator --(float3 a) => new float3(a.x - 1, a.y - 1, a.z - 1);
        public static bool3 operator <(float3 a, float3 b) => new bool3(a.x < b.x, a.y < b.y, a.z < b.z);
        public static bool3 operator <(float3 a, float b) => new bool3(a.x < b, a.y < b, a.z < b);
        public static bool3 operator <(float a, float3 b) => new bool3(a < b.x, a < b.y, a < b.z);
        public static bool3 operator <=(float3 a, float3 b) => new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static bool3 operator <=(float3 a, float b) => new bool3(a.x <= b, a.y <= b, a.z <= b);
        public static bool3 operator <=(float a, float3 b) => new bool3(a <= b.x, a <= b.y, a <= b.z);
        public static bool3 operator >(float3 a, float3 b) => new bool3(a.x > b.x, a.y > b.y, a.z > b.z);
        public static bool3 operator >(float3 a, float b) => new bool3(a.x > b, a.y > b, a.z > b);
        public static bool3 operator >(float a, float3 b) => new bool3(a > b.x, a > b.y, a > b.z);
        public static bool3 operator >=(float3 a, float3 b) => new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z);
        public static bool3 operator >=(float3 a, float b) => new bool3(a.x >= b, a.y >= b, a.z >= b);
        public static bool3 operator >=(float a, float3 b) => new bool3(a >= b.x, a >= b.y, a >= b.z);
        public static bool3 operator ==(float3 a, float3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator ==(float3 a, float b) => new bool3(a.x == b, a.y == b, a.z == b);
        public static bool3 operator ==(float a, float3 b) => new bool3(a == b.x, a == b.y, a == b.z);
        public static bool3 operator !=(float3 a, float3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator !=(float3 a, float b) => new bool3(a.x != b, a.y != b, a.z != b);
        public static bool3 operator !=(float a, float3 b) => new bool3(a != b.x, a != b.y, a != b.z);
        public bool Equals(float3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is float3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format("float3({0}f, {1}f, {2}f)", x, y, z);
        public string ToString(string format, IFormatProvider formatProvider) => string.Format("float3({0}f, {1}f, {2}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct float4 : IEquatable<float4>, IFormattable
    {
        public float x; public float y; public float z; public float w;
        public static readonly float4 zero;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float v) { x = v; y = v; z = v; w = v; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public float4(float2 xy, float2 zw) { x = xy.x; y = xy.y; z = zw.x; w = zw.y; }
        public static implicit operator float4(float v) => new float4(v);
        public static implicit operator float4(int4 v) => new float4(v.x, v.y, v.z, v.w);
        public static explicit operator float4(double4 v) => new float4((float)v.x, (float)v.y, (float)v.z, (float)v.w);
        public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);
        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public float2 xx => new float2(x, x);
        public float2 xy { get => new float2(x, y); set { x = value.x; y = value.y; } }
        public float2 xz { get => new float2(x, z); set { x = value.x; z = value.y; } }
        public float2 xw { get => new float2(x, w); set { x = value.x; w = value.y; } }
        public float2 yx { get => new float2(y, x); set { y = value.x; x = value.y; } }
        public float2 yy => new float2(y, y);
        public float2 yz { get => new float2(y, z); set { y = value.x; z = value.y; } }
        public float2 yw { get => new float2(y, w); set { y = value.x; w = value.y; } }
        public float2 zx { get => new float2(z, x); set { z = value.x; x = value.y; } }
        public float2 zy { get => new float2(z, y); set { z = value.x; y = value.y; } }
        public float2 zz => new float2(z, z);
        public float2 zw { get => new float2(z, w); set { z = value.x; w = value.y; } }
        public float2 wx { get => new float2(w, x); set { w = value.x; x = value.y; } }
        public float2 wy { get => new float2(w, y); set { w = value.x; y = value.y; } }
        public float2 wz { get => new float2(w, z); set { w = value.x; z = value.y; } }
        public float2 ww => new float2(w, w);
        public float3 xxx => new float3(x, x, x);
        public float3 xxy => new float3(x, x, y);
        public float3 xxz => new float3(x, x, z);
        public float3 xxw => new float3(x, x, w);
        public float3 xyx => new float3(x, y, x);
        public float3 xyy => new float3(x, y, y);
        public float3 xyz { get => new float3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public float3 xyw { get => new float3(x, y, w); set { x = value.x; y = value.y; w = value.z; } }
        public float3 xzx => new float3(x, z, x);
        public float3 xzy { get => new float3(x, z, y); set { x = value.x; z = value.y; y = value.z; } }
        public float3 xzz => new float3(x, z, z);
        public float3 xzw { get => new float3(x, z, w); set { x = value.x; z = value.y; w = value.z; } }
        public float3 xwx => new float3(x, w, x);
        public float3 xwy { get => new float3(x, w, y); set { x = value.x; w = value.y; y = value.z; } }
        public float3 xwz { get => new float3(x, w, z); set { x = value.x; w = value.y; z = value.z; } }
        public float3 xww => new float3(x, w, w);
        public float3 yxx => new float3(y, x, x);
        public float3 yxy => new float3(y, x, y);
        public float3 yxz { get => new float3(y, x, z); set { y = value.x; x = value.y; z = value.z; } }
        public float3 yxw { get => new float3(y, x, w); set { y = value.x; x = value.y; w = value.z; } }
        public float3 yyx => new float3(y, y, x);
        public float3 yyy => new float3(y, y, y);
        public float3 yyz => new float3(y, y, z);
        public float3 yyw => new float3(y, y, w);
        public float3 yzx { get => new float3(y, z, x); set { y = value.x; z = value.y; x = value.z; } }
        public float3 yzy => new float3(y, z, y);
        public float3 yzz => new float3(y, z, z);
        public float3 yzw { get => new float3(y, z, w); set { y = value.x; z = value.y; w = value.z; } }
        public float3 ywx { get => new float3(y, w, x); set { y = value.x; w = value.y; x = value.z; } }
        public float3 ywy => new float3(y, w, y);
        public float3 ywz { get => new float3(y, w, z); set { y = value.x; w = value.y; z = value.z; } }
        public float3 yww => new float3(y, w, w);
        public float3 zxx => new float3(z, x, x);
        public float3 zxy { get => new float3(z, x, y); set { z = value.x; x = value.y; y = value.z; } }
        public float3 zxz => new float3(z, x, z);
        public float3 zxw { get => new float3(z, x, w); set { z = value.x; x = value.y; w = value.z; } }
        public float3 zyx { get => new float3(z, y, x); set { z = value.x; y = value.y; x = value.z; } }
        public float3 zyy => new float3(z, y, y);
        public float3 zyz => new float3(z, y, z);
        public float3 zyw { get => new float3(z, y, w); set { z = value.x; y = value.y; w = value.z; } }
        public float3 zzx => new float3(z, z, x);
        public float3 zzy => new float3(z, z, y);
        public float3 zzz => new float3(z, z, z);
        public float3 zzw => new float3(z, z, w);
        public float3 zwx { get => new float3(z, w, x); set { z = value.x; w = value.y; x = value.z; } }
        public float3 zwy { get => new float3(z, w, y); set { z = value.x; w = value.y; y = value.z; } }
        public float3 zwz => new float3(z, w, z);
        public float3 zww => new float3(z, w, w);
        public float3 wxx => new float3(w, x, x);
        public float3 wxy { get => new float3(w, x, y); set { w = value.x; x = value.y; y = value.z; } }
        public float3 wxz { get => new float3(w, x, z); set { w = value.x; x = value.y; z = value.z; } }
        public float3 wxw => new float3(w, x, w);
        public float3 wyx { get => new float3(w, y, x); set { w = value.x; y = value.y; x = value.z; } }
        public float3 wyy => new float3(w, y, y);
        public float3 wyz { get => new float3(w, y, z); set { w = value.x; y = value.y; z = value.z; } }
        public float3 wyw => new float3(w, y, w);
        public float3 wzx { get => new float3(w, z, x); set { w = value.x; z = value.y; x = value.z; } }
        public float3 wzy { get => new float3(w, z, y); set { w = value.x; z = value.y; y = value.z; } }
        public float3 wzz => new float3(w, z, z);
        public float3 wzw => new float3(w, z, w);
        public float3 wwx => new float3(w, w, x);
        public float3 wwy => new float3(w, w, y);
        public float3 wwz => new float3(w, w, z);
        public float3 www => new float3(w, w, w);
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator +(float4 a, float b) => new float4(a.x + b, a.y + b, a.z + b, a.w + b);
        public static float4 operator +(float a, float4 b) => new float4(a + b.x, a + b.y, a + b.z, a + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator -(float4 a, float b) => new float4(a.x - b, a.y - b, a.z - b, a.w - b);
        public static float4 operator -(float a, float4 b) => new float4(a - b.x, a - b.y, a - b.z, a - b.w);
        public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static float4 operator *(float a, float4 b) => new float4(a * b.x, a * b.y, a * b.z, a * b.w);
        public static float4 operator /(float4 a, float4 b) => new float4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);
        public static float4 operator /(float4 a, float b) => new float4(a.x / b, a.y / b, a.z / b, a.w / b);
        public static float4 operator /(float a, float4 b) => new float4(a / b.x, a / b.y, a / b.z, a / b.w);
        public static float4 operator %(float4 a, float4 b) => new float4(a.x % b.x, a.y % b.y, a.z % b.z, a.w % b.w);
        public static float4 operator %(float4 a, float b) => new float4(a.x % b, a.y % b, a.z % b, a.w % b);
        public static float4 operator %(float a, float4 b) => new float4(a % b.x, a % b.y, a % b.z, a % b.w);
        public static float4 operator -(float4 a) => new float4(-a.x, -a.y, -a.z, -a.w);
        public static float4 operator +(float4 a) => a;
        public static float4 operator ++(float4 a) => new float4(a.x + 1, a.y + 1, a.z + 1, a.w + 1);
        public static float4 operator --(float4 a) => new float4(a.x - 1, a.y - 1, a.z - 1, a.w - 1);
        public static bool4 operator <(float4 a, float4 b) => new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w);
        public static bool4 operator <(float4 a, float b) => new bool4(a.x < b, a.y < b, a.z < b, a.w < b);
        public static bool4 operator <(float a, float4 b) => new bool4(a < b.x, a < b.y, a < b.z, a < b.w);
        public static bool4 operator <=(float4 a, float4 b) => new bool4(a.x <= b.x, a.y <= b.y, a.z <= b.z, a.w <= b.w);
        public static bool4 operator <=(float4 a, float b) => new bool4(a.x <= b, a.y <= b, a.z <= b, a.w <= b);
        public static bool4 operator <=(float a, float4 b) => new bool4(a <= b.x, a <= b.y, a <= b.z, a <= b.w);
        public static bool4 operator >(float4 a, float4 b) => new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w);
        public static bool4 operator >(float4 a, float b) => new bool4(a.x > b, a.y > b, a.z > b, a.w > b);
        public static bool4 operator >(float a, float4 b) => new bool4(a > b.x, a > b.y, a > b.z, a > b.w);
        public static bool4 operator >=(float4 a, float4 b) => new bool4(a.x >= b.x, a.y >= b.y, a.z >= b.z, a.w >= b.w);
        public static bool4 operator >=(float4 a, float b) => new bool4(a.x >= b, a.y >= b, a.z >= b, a.w >= b);
        public static bool4 operator >=(float a, float4 b) => new bool4(a >= b.x, a >= b.y, a >= b.z, a >= b.w);
        public static bool4 operator ==(float4 a, float4 b) => new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w);
        public static bool4 operator ==(float4 a, float b) => new bool4(a.x == b, a.y == b, a.z == b, a.w == b);
        public static bool4 operator ==(float a, float4 b) => new bool4(a == b.x, a == b.y, a == b.z, a == b.w);
        public static bool4 operator !=(float4 a, float4 b) => new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w);
        public static bool4 operator !=(float4 a, float b) => new bool4(a.x != b, a.y != b, a.z != b, a.w != b);
        public static bool4 operator !=(float a, float4 b) => new bool4(a != b.x, a != b.y, a != b.z, a != b.w);
        public bool Equals(float4 rhs) => x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
        public override bool Equals(object o) => o is float4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format("float4({0}f, {1}f, {2}f, {3}f)", x, y, z, w);
        public string ToString(string format, IFormatProvider formatProvider) => string.Format("float4({0}f, {1}f, {2}f, {3}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct double2 : IEquatable<double2>, IFormattable
    {
        public double x; public double y;
        public static readonly double2 zero;
        public double2(double x, double y) { this.x = x; this.y = y; }
        public double2(double v) { x = v; y = v; }
        public static implicit operator double2(double v) => new double2(v);
        public static implicit operator double2(float2 v) => new double2(v.x, v.y);
        public static implicit operator double2(int2 v) => new double2(v.x, v.y);
        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public double2 xx => new double2(x, x);
        public double2 xy { get => new double2(x, y); set { x = value.x; y = value.y; } }
        public double2 yx { get => new double2(y, x); set { y = value.x; x = value.y; } }
        public double2 yy => new double2(y, y);
        public double3 xxx => new double3(x, x, x);
        public double3 xxy => new double3(x, x, y);
        public double3 xyx => new double3(x, y, x);
        public double3 xyy => new double3(x, y, y);
        public double3 yxx => new double3(y, x, x);
        public double3 yxy => new double3(y, x, y);
        public double3 yyx => new double3(y, y, x);
        public double3 yyy => new double3(y, y, y);
        public static double2 operator +(double2 a, double2 b) => new double2(a.x + b.x, a.y + b.y);
        public static double2 operator +(double2 a, double b) => new double2(a.x + b, a.y + b);
        public static double2 operator +(double a, double2 b) => new double2(a + b.x, a + b.y);
        public static double2 operator -(double2 a, double2 b) => new double2(a.x - b.x, a.y - b.y);
        public static double2 operator -(double2 a, double b) => new double2(a.x - b, a.y - b);
        public static double2 operator -(double a, double2 b) => new double2(a - b.x, a - b.y);
        public static double2 operator *(double2 a, double2 b) => new double2(a.x * b.x, a.y * b.y);
        public static double2 operator *(double2 a, double b) => new double2(a.x * b, a.y * b);
        public static double2 operator *(double a, double2 b) => new double2(a * b.x, a * b.y);
        public static double2 operator /(double2 a, double2 b) => new double2(a.x / b.x, a.y / b.y);
        public static double2 operator /(double2 a, double b) => new double2(a.x / b, a.y / b);
        public static double2 operator /(double a, double2 b) => new double2(a / b.x, a / b.y);
        public static double2 operator %(double2 a, double2 b) => new double2(a.x % b.x, a.y % b.y);
        public static double2 operator %(double2 a, double b) => new double2(a.x % b, a.y % b);
        public static double2 operator %(double a, double2 b) => new double2(a % b.x, a % b.y);
        public static double2 operator -(double2 a) => new double2(-a.x, -a.y);
        public static double2 operator +(double2 a) => a;
        public static double2 operator ++(double2 a) => new double2(a.x + 1, a.y + 1);
        public static double2 operator --(double2 a) => new double2(a.x - 1, a.y - 1);
        public static bool2 operator <(double2 a, double2 b) => new bool2(a.x < b.x, a.y < b.y);
        public static bool2 operator <(double2 a, double b) => new bool2(a.x < b, a.y < b);
        public static bool2 operator <(double a, double2 b) => new bool2(a < b.x, a < b.y);
        public static bool2 operator <=(double2 a, double2 b) => new bool2(a.x <= b.x, a.y <= b.y);
        public static bool2 operator <=(double2 a, double b) => new bool2(a.x <= b, a.y <= b);
        public static bool2 operator <=(double a, double2 b) => new bool2(a <= b.x, a <= b.y);
        public static bool2 operator >(double2 a, double2 b) => new bool2(a.x > b.x, a.y > b.y);
        public static bool2 operator >(double2 a, double b) => new bool2(a.x > b, a.y > b);
        public static bool2 operator >(double a, double2 b) => new bool2(a > b.x, a > b.y);
        public static bool2 operator >=(double2 a, double2 b) => new bool2(a.x >= b.x, a.y >= b.y);
        public static bool2 operator >=(double2 a, double b) => new bool2(a.x >= b, a.y >= b);
        public static bool2 operator >=(double a, double2 b) => new bool2(a >= b.x, a >= b.y);
        public static bool2 operator ==(double2 a, double2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator ==(double2 a, double b) => new bool2(a.x == b, a.y == b);
        public static bool2 operator ==(double a, double2 b) => new bool2(a == b.x, a == b.y);
        public static bool2 operator !=(double2 a, double2 b) => new bool2(a.x != b.x, a.y != b.y);
        public static bool2 operator !=(double2 a, double b) => new bool2(a.x != b, a.y != b);
        public static bool2 operator !=(double a, double2 b) => new bool2(a != b.x, a != b.y);
        public bool Equals(double2 rhs) => x == rhs.x && y == rhs.y;
        public override bool Equals(object o) => o is double2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format("double2({0}, {1})", x, y);
        public string ToString(string format, IFormatProvider formatProvider) => string.Format("double2({0}, {1})", x.ToString(format, formatProvider), y.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct double3 : IEquatable<double3>, IFormattable
    {
        public double x; public double y; public double z;
        public static readonly double3 zero;
        public double3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double3(double v) { x = v; y = v; z = v; }
        public double3(double2 xy, double z) { x = xy.x; y = xy.y; this.z = z; }
        public double3(double x, double2 yz) { this.x = x; y = yz.x; z = yz.y; }
        public static implicit operator double3(double v) => new double3(v);
        public static implicit operator double3(float3 v) => new double3(v.x, v.y, v.z);
        public static implicit operator double3(int3 v) => new double3(v.x, v.y, v.z);
        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public double2 xx => new double2(x, x);
        public double2 xy { get => new double2(x, y); set { x = value.x; y = value.y; } }
        public double2 xz { get => new double2(x, z); set { x = value.x; z = value.y; } }
        public double2 yx { get => new double2(y, x); set { y = value.x; x = value.y; } }
        public double2 yy => new double2(y, y);
        public double2 yz { get => new double2(y, z); set { y = value.x; z = value.y; } }
        public double2 zx { get => new double2(z, x); set { z = value.x; x = value.y; } }
        public double2 zy { get => new double2(z, y); set { z = value.x; y = value.y; } }
        public double2 zz => new double2(z, z);
        public double3 xxx => new double3(x, x, x);
        public double3 xxy => new double3(x, x, y);
        public double3 xxz => new double3(x, x, z);
        public double3 xyx => new double3(x, y, x);
        public double3 xyy => new double3(x, y, y);
        public double3 xyz { get => new double3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public double3 xzx => new double3(x, z, x);
        public double3 xzy { get => new double3(x, z, y); set { x = value.x; z = value.y; y = value.z; } }
        public double3 xzz => new double3(x, z, z);
        public double3 yxx => new double3(y, x, x);
        public double3 yxy => new double3(y, x, y);
        public double3 yxz { get => new double3(y, x, z); set { y = value.x; x = value.y; z = value.z; } }
        public double3 yyx => new double3(y, y, x);
        public double3 yyy => new double3(y, y, y);
        public double3 yyz => new double3(y, y, z);
        public double3 yzx { get => new double3(y, z, x); set { y = value.x; z = value.y; x = value.z; } }
        public double3 yzy => new double3(y, z, y);
        public double3 yzz => new double3(y, z, z);
        public double3 zxx => new double3(z, x, x);
        public double3 zxy { get => new double3(z, x, y); set { z = value.x; x = value.y; y = value.z; } }
        public double3 zxz => new double3(z, x, z);
        public double3 zyx { get => new double3(z, y, x); set { z = value.x; y = value.y; x = value.z; } }
        public double3 zyy => new double3(z, y, y);
        public double3 zyz => new double3(z, y, z);
        public double3 zzx => new double3(z, z, x);
        public double3 zzy => new double3(z, z, y);
        public double3 zzz => new double3(z, z, z);
        public static double3 operator +(double3 a, double3 b) => new double3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static double3 operator +(double3 a, double b) => new double3(a.x + b, a.y + b, a.z + b);
        public static double3 operator +(double a, double3 b) => new double3(a + b.x, a + b.y, a + b.z);
        public static double3 operator -(double3 a, double3 b) => new double3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static double3 operator -(double3 a, double b) => new double3(a.x - b, a.y - b, a.z - b);
        public static double3 operator -(double a, double3 b) => new double3(a - b.x, a - b.y, a - b.z);
        public static double3 operator *(double3 a, double3 b) => new double3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static double3 operator *(double3 a, double b) => new double3(a.x * b, a.y * b, a.z * b);
        public static double3 operator *(double a, double3 b) => new double3(a * b.x, a * b.y, a * b.z);
        public static double3 operator /(double3 a, double3 b) => new double3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static double3 operator /(double3 a, double b) => new double3(a.x / b, a.y / b, a.z / b);
        public static double3 operator /(double a, double3 b) => new double3(a / b.x, a / b.y, a / b.z);
        public static double3 operator %(double3 a, double3 b) => new double3(a.x % b.x, a.y % b.y, a.z % b.z);
        public static double3 operator %(double3 a, double b) => new double3(a.x % b, a.y % b, a.z % b);
        public static double3 operator %(double a, double3 b) => new double3(a % b.x, a % b.y, a % b.z);
        public static double3 operator -(double3 a) => new double3(-a.x, -a.y, -a.z);
        public static double3 operator +(double3 a) => a;
        public static double3 operator ++(double3 a) => new double3(a.x + 1, a.y + 1, a.z + 1);
        public static double3 operator --(double3 a) => new double3(a.x - 1, a.y - 1, a.z - 1);
        public static bool3 operator <(double3 a, double3 b) => new bool3(a.x < b.x, a.y < b.y, a.z < b.z);
        public static bool3 operator <(double3 a, double b) => new bool3(a.x < b, a.y < b, a.z < b);
        public static bool3 operator <(double a, double3 b) => new bool3(a < b.x, a < b.y, a < b.z);
        public static bool3 operator <=(double3 a, double3 b) => new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static bool3 operator <=(double3 a, double b) => new bool3(a.x <= b, a.y <= b, a.z <= b);
        public static bool3 operator <=(double a, double3 b) => new bool3(a <= b.x, a <= b.y, a <= b.z);
        public static bool3 operator >(double3 a, double3 b) => new bool3(a.x > b.x, a.y > b.y, a.z > b.z);
        public static bool3 operator >(double3 a, double b) => new bool3(a.x > b, a.y > b, a.z > b);
        public static bool3 operator >(double a, double3 b) => new bool3(a > b.x, a > b.y, a > b.z);
        public static bool3 operator >=(double3 a, double3 b) => new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z);
        public static bool3 operator >=(double3 a, double b) => new bool3(a.x >= b, a.y >= b, a.z >= b);
        public static bool3 operator >=(double a, double3 b) => new bool3(a >= b.x, a >= b.y, a >= b.z);
        public static bool3 operator ==(double3 a, double3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator ==(double3 a, double b) => new bool3(a.x == b, a.y == b, a.z == b);
        public static bool3 operator ==(double a, double3 b) => new bool3(a == b.x, a == b.y, a == b.z);
        public static bool3 operator !=(double3 a, double3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator !=(double3 a, double b) => new bool3(a.x != b, a.y != b, a.z != b);
        public static bool3 operator !=(double a, double3 b) => new bool3(a != b.x, a != b.y, a != b.z);
        public bool Equals(double3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is double3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format("double3({0}, {1}, {2})", x, y, z);
        public string ToString(string format, IFormatProvider formatProvider) => string.Format("double3({0}, {1}, {2})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct double4 : IEquatable<double4>, IFormattable
    {
        public double x; public double y; public double z; public double w;
        public static readonly double4 zero;
        public double4(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public double4(double v) { x = v; y = v; z = v; w = v; }
        public double4(double3 xyz, double w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public double4(double2 xy, double2 zw) { x = xy.x; y = xy.y; z = zw.x; w = zw.y; }
        public static implicit operator double4(double v) => new double4(v);
        public static implicit operator double4(float4 v) => new double4(v.x, v.y, v.z, v.w);
        public static implicit operator double4(int4 v) => new double4(v.x, v.y, v.z, v.w);
        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public double2 xx => new double2(x, x);
        public double2 xy { get => new double2(x, y); set { x = value.x; y = value.y; } }
        public double2 xz { get => new double2(x, z); set { x = value.x; z = value.y; } }
        public double2 xw { get => new double2(x, w); set { x = value.x; w = value.y; } }
        public double2 yx { get => new double2(y, x); set { y = value.x; x = value.y; } }
        public double2 yy => new double2(y, y);
        public double2 yz { get => new double2(y, z); set { y = value.x; z = value.y; } }
        public double2 yw { get => new double2(y, w); set { y = value.x; w = value.y; } }
        public double2 zx { get => new double2(z, x); set { z = value.x; x = value.y; } }
        public double2 zy { get => new double2(z, y); set { z = value.x; y = value.y; } }
        public double2 zz => new double2(z, z);
        public double2 zw { get => new double2(z, w); set { z = value.x; w = value.y; } }
        public double2 wx { get => new double2(w, x); set { w = value.x; x = value.y; } }
        public double2 wy { get => new double2(w, y); set { w = value.x; y = value.y; } }
        public double2 wz { get => new double2(w, z); set { w = value.x; z = value.y; } }
        public double2 ww => new double2(w, w);
        public double3 xxx => new double3(x, x, x);
        public double3 xxy => new double3(x, x, y);
        public double3 xxz => new double3(x, x, z);
        public double3 xxw => new double3(x, x, w);
        public double3 xyx => new double3(x, y, x);
        public double3 xyy => new double3(x, y, y);
        public double3 xyz { get => new double3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public double3 xyw { get => new double3(x, y, w); set { x = value.x; y = value.y; w = value.z; } }
        public double3 xzx => new double3(x, z, x);
        public double3 xzy { get => new double3(x, z, y); set { x = value.x; z = value.y; y = value.z; } }
        public double3 xzz => new double3(x, z, z);
        public double3 xzw { get => new double3(x, z, w); set { x = value.x; z = value.y; w = value.z; } }
        public double3 xwx => new double3(x, w, x);
        public double3 xwy { get => new double3(x, w, y); set { x = value.x; w = value.y; y = value.z; } }
        public double3 xwz { get => new double3(x, w, z); set { x = value.x; w = value.y; z = value.z; } }
        public double3 xww => new double3(x, w, w);
        public double3 yxx => new double3(y, x, x);
        public double3 yxy => new double3(y, x, y);
        public double3 yxz { get => new double3(y, x, z); set { y = value.x; x = value.y; z = value.z; } }
        public double3 yxw { get => new double3(y, x, w); set { y = value.x; x = value.y; w = value.z; } }
        public double3 yyx => new double3(y, y, x);
        public double3 yyy => new double3(y, y, y);
        public double3 yyz => new double3(y, y, z);
        public double3 yyw => new double3(y, y, w);
        public double3 yzx { get => new double3(y, z, x); set { y = value.x; z = value.y; x = value.z; } }
        public double3 yzy => new double3(y, z, y);
        public double3 yzz => new double3(y, z, z);
        public double3 yzw { get => new double3(y, z, w); set { y = value.x; z = value.y; w = value.z; } }
        public double3 ywx { get => new double3(y, w, x); set { y = value.x; w = value.y; x = value.z; } }
        public double3 ywy => new double3(y, w, y);
        public double3 ywz { get => new double3(y, w, z); set { y = value.x; w = value.y; z = value.z; } }
        public double3 yww => new double3(y, w, w);
        public double3 zxx => new double3(z, x, x);
        public double3 zxy { get => new double3(z, x, y); set { z = value.x; x = value.y; y = value.z; } }
        public double3 zxz => new double3(z, x, z);
        public double3 zxw { get => new double3(z, x, w); set { z = value.x; x = value.y; w = value.z; } }
        public double3 zyx { get => new double3(z, y, x); set { z = value.x; y = value.y; x = value.z; } }
        public double3 zyy => new double3(z, y, y);
        public double3 zyz => new double3(z, y, z);
        public double3 zyw { get => new double3(z, y, w); set { z = value.x; y = value.y; w = value.z; } }
        public double3 zzx => new double3(z, z, x);
        public double3 zzy => new double3(z, z, y);
        public double3 zzz => new double3(z, z, z);
        public double3 zzw => new double3(z, z, w);
        public double3 zwx { get => new double3(z, w, x); set { z = value.x; w = value.y; x = value.z; } }
        public double3 zwy { get => new double3(z, w, y); set { z = value.x; w = value.y; y = value.z; } }
        public double3 zwz => new double3(z, w, z);
        public double3 zww => new double3(z, w, w);
        public double3 wxx => new double3(w, x, x);
        public double3 wxy { get => new double3(w, x, y); set { w = value.x; x = value.y; y = value.z; } }
        public double3 wxz { get => new double3(w, x, z); set { w = value.x; x = value.y; z = value.z; } }
        public double3 wxw => new double3(w, x, w);
        public double3 wyx { get => new double3(w, y, x); set { w = value.x; y = value.y; x = value.z; } }
        public double3 wyy => new double3(w, y, y);
        public double3 wyz { get => new double3(w, y, z); set { w = value.x; y = value.y; z = value.z; } }
        public double3 wyw => new double3(w, y, w);
        public double3 wzx { get => new double3(w, z, x); set { w = value.x; z = value.y; x = value.z; } }
        public double3 wzy { get => new double3(w, z, y); set { w = value.x; z = value.y; y = value.z; } }
        public double3 wzz => new double3(w, z, z);
        public double3 wzw => new double3(w, z, w);
        public double3 wwx => new double3(w, w, x);
        public double3 wwy => new double3(w, w, y);
        public double3 wwz => new double3(w, w, z);
        public double3 www => new double3(w, w, w);
        public static double4 operator +(double4 a, double4 b) => new double4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static double4 operator +(double4 a, double b) => new double4(a.x + b, a.y + b, a.z + b, a.w + b);
        public static double4 operator +(double a, double4 b) => new double4(a + b.x, a + b.y, a + b.z, a + b.w);
        public static double4 operator -(double4 a, double4 b) => new double4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static double4 operator -(double4 a, double b) => new double4(a.x - b, a.y - b, a.z - b, a.w - b);
        public static double4 operator -(double a, double4 b) => new double4(a - b.x, a - b.y, a - b.z, a - b.w);
        public static double4 operator *(double4 a, double4 b) => new double4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static double4 operator *(double4 a, double b) => new double4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static double4 operator *(double a, double4 b) => new double4(a * b.x, a * b.y, a * b.z, a * b.w);
        public static double4 operator /(double4 a, double4 b) => new double4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);
        public static double4 operator /(double4 a, double b) => new double4(a.x / b, a.y / b, a.z / b, a.w / b);
        public static double4 operator /(double a, double4 b) => new double4(a / b.x, a / b.y, a / b.z, a / b.w);
        public static double4 operator %(double4 a, double4 b) => new double4(a.x % b.x, a.y % b.y, a.z % b.z, a.w % b.w);
        public static double4 operator %(double4 a, double b) => new double4(a.x % b, a.y % b, a.z % b, a.w % b);
        public static double4 operator %(double a, double4 b) => new double4(a % b.x, a % b.y, a % b.z, a % b.w);
        public static double4 operator -(double4 a) => new double4(-a.x, -a.y, -a.z, -a.w);
        public static double4 operator +(double4 a) => a;
        public static double4 operator ++(double4 a) => new double4(a.x + 1, a.y + 1, a.z + 1, a.w + 1);
        public static double4 operator --(double4 a) => new double4(a.x - 1, a.y - 1, a.z - 1, a.w - 1);
        public static bool4 operator <(double4 a, double4 b) => new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w);
        public static bool4 operator <(double4 a, double b) => new bool4(a.x < b, a.y < b, a.z < b, a.w < b);
        public static bool4 operator <(double a, double4 b) => new bool4(a < b.x, a < b.y, a < b.z, a < b.w);
        public static bool4 operator <=(double4 a, double4 b) => new bool4(a.x <= b.x, a.y <= b.y, a.z <= b.z, a.w <= b.w);
        public static bool4 operator <=(double4 a, double b) => new bool4(a.x <= b, a.y <= b, a.z <= b, a.w <= b);
        public static bool4 operator <=(double a, double4 b) => new bool4(a <= b.x, a <= b.y, a <= b.z, a <= b.w);
        public static bool4 operator >(double4 a, double4 b) => new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w);
        public static bool4 operator >(double4 a, double b) => new bool4(a.x > b, a.y > b, a.z > b, a.w > b);
        public static bool4 operator >(double a, double4 b) => new bool4(a > b.x, a > b.y, a > b.z, a > b.w);
        public static bool4 operator >=(double4 a, double4 b) => new bool4(a.x >= b.x, a.y >= b.y, a.z >= b.z, a.w >= b.w);
        public static bool4 operator >=(double4 a, double b) => new bool4(a.x >= b, a.y >= b, a.z >= b, a.w >= b);
        public static bool4 operator >=(double a, double4 b) => new bool4(a >= b.x, a >= b.y, a >= b.z, a >= b.w);
        public static bool4 operator ==(double4 a, double4 b) => new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w);
        public static bool4 operator ==(double4 a, double b) => new bool4(a.x == b, a.y == b, a.z == b, a.w == b);
        public static bool4 operator ==(double a, double4 b) => new bool4(a == b.x, a == b.y, a == b.z, a == b.w);
        public static bool4 operator !=(double4 a, double4 b) => new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w);
        public static bool4 operator !=(double4 a, double b) => new bool4(a.x != b, a.y != b, a.z != b, a.w != b);
        public static bool4 operator !=(double a, double4 b) => new bool4(a != b.x, a != b.y, a != b.z, a != b.w);
        public bool Equals(double4 rhs) => x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
        public override bool Equals(object o) => o is double4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format("double4({0}, {1}, {2}, {3})", x, y, z, w);
        public string ToString(string format, IFormatProvider formatProvider) => string.Format("double4({0}, {1}, {2}, {3})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct int2 : IEquatable<int2>, IFormattable
    {
        public int x; public int y;
        public static readonly int2 zero;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public int2(int v) { x = v; y = v; }
        public static implicit operator int2(int v) => new int2(v);
        public static explicit operator int2(float2 v) => new int2((int)v.x, (int)v.y);
        public static explicit operator int2(double2 v) => new int2((int)v.x, (int)v.y);
        public int this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int2 xx => new int2(x, x);
        public int2 xy { get => new int2(x, y); set { x = value.x; y = value.y; } }
        public int2 yx { get => new int2(y, x); set { y = value.x; x = value.y; } }
        public int2 yy => new int2(y, y);
        public int3 xxx => new int3(x, x, x);
        public int3 xxy => new int3(x, x, y);
        public int3 xyx => new int3(x, y, x);
        public int3 xyy => new int3(x, y, y);
        public int3 yxx => new int3(y, x, x);
        public int3 yxy => new int3(y, x, y);
        public int3 yyx => new int3(y, y, x);
        public int3 yyy => new int3(y, y, y);
        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator +(int2 a, int b) => new int2(a.x + b, a.y + b);
        public static int2 operator +(int a, int2 b) => new int2(a + b.x, a + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);
        public static int2 operator -(int2 a, int b) => new int2(a.x - b, a.y - b);
        public static int2 operator -(int a, int2 b) => new int2(a - b.x, a - b.y);
        public static int2 operator *(int2 a, int2 b) => new int2(a.x * b.x, a.y * b.y);
        public static int2 operator *(int2 a, int b) => new int2(a.x * b, a.y * b);
        public static int2 operator *(int a, int2 b) => new int2(a * b.x, a * b.y);
        public static int2 operator /(int2 a, int2 b) => new int2(a.x / b.x, a.y / b.y);
        public static int2 operator /(int2 a, int b) => new int2(a.x / b, a.y / b);
        public static int2 operator /(int a, int2 b) => new int2(a / b.x, a / b.y);
        public static int2 operator %(int2 a, int2 b) => new int2(a.x % b.x, a.y % b.y);
        public static int2 operator %(int2 a, int b) => new int2(a.x % b, a.y % b);
        public static int2 operator %(int a, int2 b) => new int2(a % b.x, a % b.y);
        public static int2 operator -(int2 a) => new int2(-a.x, -a.y);
        public static int2 operator +(int2 a) => a;
        public static int2 operator ++(int2 a) => new int2(a.x + 1, a.y + 1);
        public static int2 operator --(int2 a) => new int2(a.x - 1, a.y - 1);
        public static bool2 operator <(int2 a, int2 b) => new bool2(a.x < b.x, a.y < b.y);
        public static bool2 operator <(int2 a, int b) => new bool2(a.x < b, a.y < b);
        public static bool2 operator <(int a, int2 b) => new bool2(a < b.x, a < b.y);
        public static bool2 operator <=(int2 a, int2 b) => new bool2(a.x <= b.x, a.y <= b.y);
        public static bool2 operator <=(int2 a, int b) => new bool2(a.x <= b, a.y <= b);
        public static bool2 operator <=(int a, int2 b) => new bool2(a <= b.x, a <= b.y);
        public static bool2 operator >(int2 a, int2 b) => new bool2(a.x > b.x, a.y > b.y);
        public static bool2 operator >(int2 a, int b) => new bool2(a.x > b, a.y > b);
        public static bool2 operator >(int a, int2 b) => new bool2(a > b.x, a > b.y);
        public static bool2 operator >=(int2 a, int2 b) => new bool2(a.x >= b.x, a.y >= b.y);
        public static bool2 operator >=(int2 a, int b) => new bool2(a.x >= b, a.y >= b);
        public static bool2 operator >=(int a, int2 b) => new bool2(a >= b.x, a >= b.y);
        public static int2 operator &(int2 a, int2 b) => new int2(a.x & b.x, a.y & b.y);
        public static int2 operator |(int2 a, int2 b) => new int2(a.x | b.x, a.y | b.y);
        public static int2 operator ^(int2 a, int2 b) => new int2(a.x ^ b.x, a.y ^ b.y);
        public static int2 operator ~(int2 a) => new int2(~a.x, ~a.y);
        public static bool2 operator ==(int2 a, int2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator ==(int2 a, int b) => new bool2(a.x == b, a.y == b);
        public static bool2 operator ==(int a, int2 b) => new bool2(a == b.x, a == b.y);
        public static bool2 operator !=(int2 a, int2 b) => new bool2(a.x != b.x, a.y != b.y);
        public static bool2 operator !=(int2 a, int b) => new bool2(a.x != b, a.y != b);
        public static bool2 operator !=(int a, int2 b) => new bool2(a != b.x, a != b.y);
        public bool Equals(int2 rhs) => x == rhs.x && y == rhs.y;
        public override bool Equals(object o) => o is int2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format("int2({0}, {1})", x, y);
        public string ToString(string format, IFormatProvider formatProvider) => string.Format("int2({0}, {1})", x.ToString(format, formatProvider), y.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct int3 : IEquatable<int3>, IFormattable
    {
        public int x; public int y; public int z;
        public static readonly int3 zero;
        public int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public int3(int v) { x = v; y = v; z = v; }
        public int3(int2 xy, int z) { x = xy.x; y = xy.y; this.z = z; }
        public int3(int x, int2 yz) { this.x = x; y = yz.x; z = yz.y; }
        public static implicit operator int3(int v) => new int3(v);
        public static explicit operator int3(float3 v) => new int3((int)v.x, (int)v.y, (int)v.z);
        public static explicit operator int3(double3 v) => new int3((int)v.x, (int)v.y, (int)v.z);
        public int this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int2 xx => new int2(x, x);
        public int2 xy { get => new int2(x, y); set { x = value.x; y = value.y; } }
        public int2 xz { get => new int2(x, z); set { x = value.x; z = value.y; } }
        public int2 yx { get => new int2(y, x); set { y = value.x; x = value.y; } }
        public int2 yy => new int2(y, y);
        public int2 yz { get => new int2(y, z); set { y = value.x; z = value.y; } }
        public int2 zx { get => new int2(z, x); set { z = value.x; x = value.y; } }
        public int2 zy { get => new int2(z, y); set { z = value.x; y = value.y; } }
        public int2 zz => new int2(z, z);
        public int3 xxx => new int3(x, x, x);
        public int3 xxy => new int3(x, x, y);
        public int3 xxz => new int3(x, x, z);
        public int3 xyx => new int3(x, y, x);
        public int3 xyy => new int3(x, y, y);
        public int3 xyz { get => new int3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public int3 xzx => new int3(x, z, x);
        public int3 xzy { get => new int3(x, z, y); set { x = value.x; z = value.y; y = value.z; } }
        public int3 xzz => new int3(x, z, z);
        public int3 yxx => new int3(y, x, x);
        public int3 yxy => new int3(y, x, y);
        public int3 yxz { get => new int3(y, x, z); set { y = value.x; x = value.y; z = value.z; } }
        public int3 yyx => new int3(y, y, x);
        public int3 yyy => new int3(y, y, y);
        public int3 yyz => new int3(y, y, z);
        public int3 yzx { get => new int3(y, z, x); set { y = value.x; z = value.y; x = value.z; } }
        public int3 yzy => new int3(y, z, y);
        public int3 yzz => new int3(y, z, z);
        public int3 zxx => new int3(z, x, x);
        public int3 zxy { get => new int3(z, x, y); set { z = value.x; x = value.y; y = value.z; } }
        public int3 zxz => new int3(z, x, z);
        public int3 zyx { get => new int3(z, y, x); set { z = value.x; y = value.y; x = value.z; } }
        public int3 zyy => new int3(z, y, y);
        public int3 zyz => new int3(z, y, z);
        public int3 zzx => new int3(z, z, x);
        public int3 zzy => new int3(z, z, y);
        public int3 zzz => new int3(z, z, z);
        public static int3 operator +(int3 a, int3 b) => new int3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static int3 operator +(int3 a, int b) => new int3(a.x + b, a.y + b, a.z + b);
        public static int3 operator +(int a, int3 b) => new int3(a + b.x, a + b.y, a + b.z);
        public static int3 operator -(int3 a, int3 b) => new int3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static int3 operator -(int3 a, int b) => new int3(a.x - b, a.y - b, a.z - b);
        public static int3 operator -(int a, int3 b) => new int3(a - b.x, a - b.y, a - b.z);
        public static int3 operator *(int3 a, int3 b) => new int3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static int3 operator *(int3 a, int b) => new int3(a.x * b, a.y * b, a.z * b);
        public static int3 operator *(int a, int3 b) => new int3(a * b.x, a * b.y, a * b.z);
        public static int3 operator /(int3 a, int3 b) => new int3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static int3 operator /(int3 a, int b) => new int3(a.x / b, a.y / b, a.z / b);
        public static int3 operator /(int a, int3 b) => new int3(a / b.x, a / b.y, a / b.z);
        public static int3 operator %(int3 a, int3 b) => new int3(a.x % b.x, a.y % b.y, a.z % b.z);
        public static int3 operator %(int3 a, int b) => new int3(a.x % b, a.y % b, a.z % b);
        public static int3 operator %(int a, int3 b) => new int3(a % b.x, a % b.y, a % b.z);
        public static int3 operator -(int3 a) => new int3(-a.x, -a.y, -a.z);
        public static int3 operator +(int3 a) => a;
        public static int3 operator ++(int3 a) => new int3(a.x + 1, a.y + 1, a.z + 1);
        public static int3 operator --(int3 a) => new int3(a.x - 1, a.y - 1, a.z - 1);
        public static bool3 operator <(int3 a, int3 b) => new bool3(a.x < b.x, a.y < b.y, a.z < b.z);
        public static bool3 operator <(int3 a, int b) => new bool3(a.x < b, a.y < b, a.z < b);
        public static bool3 operator <(int a, int3 b) => new bool3(a < b.x, a < b.y, a < b.z);
        public static bool3 operator <=(int3 a, int3 b) => new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static bool3 operator <=(int3 a, int b) => new bool3(a.x <= b, a.y <= b, a.z <= b);
        public static bool3 operator <=(int a, int3 b) => new bool3(a <= b.x, a <= b.y, a <= b.z);
        public static bool3 operator >(int3 a, int3 b) => new bool3(a.x > b.x, a.y > b.y, a.z > b.z);
        public static bool3 operator >(int3 a, int b) => new bool3(a.x > b, a.y > b, a.z > b);
        public static bool3 operator >(int a, int3 b) => new bool3(a > b.x, a > b.y, a > b.z);
        public static bool3 operator >=(int3 a, int3 b) => new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z);
        public static bool3 operator >=(int3 a, int b) => new bool3(a.x >= b, a.y >= b, a.z >= b);
        public static bool3 operator >=(int a, int3 b) => new bool3(a >= b.x, a >= b.y, a >= b.z);
        public static int3 operator &(int3 a, int3 b) => new int3(a.x & b.x, a.y & b.y, a.z & b.z);
        public static int3 operator |(int3 a, int3 b) => new int3(a.x | b.x, a.y | b.y, a.z | b.z);
        public static int3 operator ^(int3 a, int3 b) => new int3(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z);
        public static int3 operator ~(int3 a) => new int3(~a.x, ~a.y, ~a.z);
        public static bool3 operator ==(int3 a, int3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator ==(int3 a, int b) => new bool3(a.x == b, a.y == b, a.z == b);
        public static bool3 operator ==(int a, int3 b) => new bool3(a == b.x, a == b.y, a == b.z);
        public static bool3 operator !=(int3 a, int3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator !=(int3 a, int b) => new bool3(a.x != b, a.y != b, a.z != b);
        public static bool3 operator !=(int a, int3 b) => new bool3(a != b.x, a != b.y, a != b.z);
        public bool Equals(int3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is int3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format("int3({0}, {1}, {2})", x, y, z);
        public string ToString(string format, IFormatProvider formatProvider) => string.Format("int3({0}, {1}, {2})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct int4 : IEquatable<int4>, IFormattable
    {
        public int x; public int y; public int z; public int w;
        public static readonly int4 zero;
        public int4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public int4(int v) { x = v; y = v; z = v; w = v; }
        public int4(int3 xyz, int w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public int4(int2 xy, int2 zw) { x = xy.x; y = xy.y; z = zw.x; w = zw.y; }
        public static implicit operator int4(int v) => new int4(v);
        public static explicit operator int4(float4 v) => new int4((int)v.x, (int)v.y, (int)v.z, (int)v.w);
        public static explicit operator int4(double4 v) => new int4((int)v.x, (int)v.y, (int)v.z, (int)v.w);
        public int this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int2 xx => new int2(x, x);
        public int2 xy { get => new int2(x, y); set { x = value.x; y = value.y; } }
        public int2 xz { get => new int2(x, z); set { x = value.x; z = value.y; } }
        public int2 xw { get => new int2(x, w); set { x = value.x; w = value.y; } }
        public int2 yx { get => new int2(y, x); set { y = value.x; x = value.y; } }
        public int2 yy => new int2(y, y);
        public int2 yz { get => new int2(y, z); set { y = value.x; z = value.y; } }
        public int2 yw { get => new int2(y, w); set { y = value.x; w = value.y; } }
        public int2 zx { get => new int2(z, x); set { z = value.x; x = value.y; } }
        public int2 zy { get => new int2(z, y); set { z = value.x; y = value.y; } }
        public int2 zz => new int2(z, z);
        public int2 zw { get => new int2(z, w); set { z = value.x; w = value.y; } }
        public int2 wx { get => new int2(w, x); set { w = value.x; x = value.y; } }
        public int2 wy { get => new int2(w, y); set { w = value.x; y = value.y; } }
        public int2 wz { get => new int2(w, z); set { w = value.x; z = value.y; } }
        public int2 ww => new int2(w, w);
        public int3 xxx => new int3(x, x, x);
        public int3 xxy => new int3(x, x, y);
        public int3 xxz => new int3(x, x, z);
        public int3 xxw => new int3(x, x, w);
        public int3 xyx => new int3(x, y, x);
        public int3 xyy => new int3(x, y, y);
        public int3 xyz { get => new int3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public int3 xyw { get => new int3(x, y, w); set { x = value.x; y = value.y; w = value.z; } }
        public int3 xzx => new int3(x, z, x);
        public int3 xzy { get => new int3(x, z, y); set { x = value.x; z = value.y; y = value.z; } }
        public int3 xzz => new int3(x, z, z);
        public int3 xzw { get => new int3(x, z, w); set { x = value.x; z = value.y; w = value.z; } }
        public int3 xwx => new int3(x, w, x);
        public int3 xwy { get => new int3(x, w, y); set { x = value.x; w = value.y; y = value.z; } }
        public int3 xwz { get => new int3(x, w, z); set { x = value.x; w = value.y; z = value.z; } }
        public int3 xww => new int3(x, w, w);
        public int3 yxx => new int3(y, x, x);
        public int3 yxy => new int3(y, x, y);
        public int3 yxz { get => new int3(y, x, z); set { y = value.x; x = value.y; z = value.z; } }
        public int3 yxw { get => new int3(y, x, w); set { y = value.x; x = value.y; w = value.z; } }
        public int3 yyx => new int3(y, y, x);
        public int3 yyy => new int3(y, y, y);
        public int3 yyz => new int3(y, y, z);
        public int3 yyw => new int3(y, y, w);
        public int3 yzx { get => new int3(y, z, x); set { y = value.x; z = value.y; x = value.z; } }
        public int3 yzy => new int3(y, z, y);
        public int3 yzz => new int3(y, z, z);
        public int3 yzw { get => new int3(y, z, w); set { y = value.x; z = value.y; w = value.z; } }
        public int3 ywx { get => new int3(y, w, x); set { y = value.x; w = value.y; x = value.z; } }
        public int3 ywy => new int3(y, w, y);
        public int3 ywz { get => new int3(y, w, z); set { y = value.x; w = value.y; z = value.z; } }
        public int3 yww => new int3(y, w, w);
        public int3 zxx => new int3(z, x, x);
        public int3 zxy { get => new int3(z, x, y); set { z = value.x; x = value.y; y = value.z; } }
        public int3 zxz => new int3(z, x, z);
        public int3 zxw { get => new int3(z, x, w); set { z = value.x; x = value.y; w = value.z; } }
        public int3 zyx { get => new int3(z, y, x); set { z = value.x; y = value.y; x = value.z; } }
        public int3 zyy => new int3(z, y, y);
        public int3 zyz => new int3(z, y, z);
        public int3 zyw { get => new int3(z, y, w); set { z = value.x; y = value.y; w = value.z; } }
        public int3 zzx => new int3(z, z, x);
        public int3 zzy => new int3(z, z, y);
        public int3 zzz => new int3(z, z, z);
        public int3 zzw => new int3(z, z, w);
        public int3 zwx { get => new int3(z, w, x); set { z = value.x; w = value.y; x = value.z; } }
        public int3 zwy { get => new int3(z, w, y); set { z = value.x; w = value.y; y = value.z; } }
        public int3 zwz => new int3(z, w, z);
        public int3 zww => new int3(z, w, w);
        public int3 wxx => new int3(w, x, x);
        public int3 wxy { get => new int3(w, x, y); set { w = value.x; x = value.y; y = value.z; } }
        public int3 wxz { get => new int3(w, x, z); set { w = value.x; x = value.y; z = value.z; } }
        public int3 wxw => new int3(w, x, w);
        public int3 wyx { get => new int3(w, y, x); set { w = value.x; y = value.y; x = value.z; } }
        public int3 wyy => new int3(w, y, y);
        public int3 wyz { get => new int3(w, y, z); set { w = value.x; y = value.y; z = value.z; } }
        public int3 wyw => new int3(w, y, w);
        public int3 wzx { get => new int3(w, z, x); set { w = value.x; z = value.y; x = value.z; } }
        public int3 wzy { get => new int3(w, z, y); set { w = value.x; z = value.y; y = value.z; } }
        public int3 wzz => new int3(w, z, z);
        public int3 wzw => new int3(w, z, w);
        public int3 wwx => new int3(w, w, x);
        public int3 wwy => new int3(w, w, y);
        public int3 wwz => new int3(w, w, z);
        public int3 www => new int3(w, w, w);
        public static int4 operator +(int4 a, int4 b) => new int4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static int4 operator +(int4 a, int b) => new int4(a.x + b, a.y + b, a.z + b, a.w + b);
        public static int4 operator +(int a, int4 b) => new int4(a + b.x, a + b.y, a + b.z, a + b.w);
        public static int4 operator -(int4 a, int4 b) => new int4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static int4 operator -(int4 a, int b) => new int4(a.x - b, a.y - b, a.z - b, a.w - b);
        public static int4 operator -(int a, int4 b) => new int4(a - b.x, a - b.y, a - b.z, a - b.w);
        public static int4 operator *(int4 a, int4 b) => new int4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static int4 operator *(int4 a, int b) => new int4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static int4 operator *(int a, int4 b) => new int4(a * b.x, a * b.y, a * b.z, a * b.w);
        public static int4 operator /(int4 a, int4 b) => new int4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);
        public static int4 operator /(int4 a, int b) => new int4(a.x / b, a.y / b, a.z / b, a.w / b);
        public static int4 operator /(int a, int4 b) => new int4(a / b.x, a / b.y, a / b.z, a / b.w);
        public static int4 operator %(int4 a, int4 b) => new int4(a.x % b.x, a.y % b.y, a.z % b.z, a.w % b.w);
        public static int4 operator %(int4 a, int b) => new int4(a.x % b, a.y % b, a.z % b, a.w % b);
        public static int4 operator %(int a, int4 b) => new int4(a % b.x, a % b.y, a % b.z, a % b.w);
        public static int4 operator -(int4 a) => new int4(-a.x, -a.y, -a.z, -a.w);
        public static int4 operator +(int4 a) => a;
        public static int4 operator ++(int4 a) => new int4(a.x + 1, a.y + 1, a.z + 1, a.w + 1);
        public static int4 operator --(int4 a) => new int4(a.x - 1, a.y - 1, a.z - 1, a.w - 1);
        public static bool4 operator <(int4 a, int4 b) => new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w);
        public static bool4 operator <(int4 a, int b) => new bool4(a.x < b, a.y < b, a.z < b, a.w < b);
        public static bool4 operator <(int a, int4 b) => new bool4(a < b.x, a < b.y, a < b.z, a < b.w);
        public static bool4 operator <=(int4 a, int4 b) => new bool4(a.x <= b.x, a.y <= b.y, a.z <= b.z, a.w <= b.w);
        public static bool4 operator <=(int4 a, int b) => new bool4(a.x <= b, a.y <= b, a.z <= b, a.w <= b);
        public static bool4 operator <=(int a, int4 b) => new bool4(a <= b.x, a <= b.y, a <= b.z, a <= b.w);
        public static bool4 operator >(int4 a, int4 b) => new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w);
        public static bool4 operator >(int4 a, int b) => new bool4(a.x > b, a.y > b, a.z > b, a.w > b);
        public static bool4 operator >(int a, int4 b) => new bool4(a > b.x, a > b.y, a > b.z, a > b.w);
        public static bool4 operator >=(int4 a, int4 b) => new bool4(a.x >= b.x, a.y >= b.y, a.z >= b.z, a.w >= b.w);
        public static bool4 operator >=(int4 a, int b) => new bool4(a.x >= b, a.y >= b, a.z >= b, a.w >= b);
        public static bool4 operator >=(int a, int4 b) => new bool4(a >= b.x, a >= b.y, a >= b.z, a >= b.w);
        public static int4 operator &(int4 a, int4 b) => new int4(a.x & b.x, a.y & b.y, a.z & b.z, a.w & b.w);
        public static int4 operator |(int4 a, int4 b) => new int4(a.x | b.x, a.y | b.y, a.z | b.z, a.w | b.w);
        public static int4 operator ^(int4 a, int4 b) => new int4(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z, a.w ^ b.w);
        public static int4 operator ~(int4 a) => new int4(~a.x, ~a.y, ~a.z, ~a.w);
        public static bool4 operator ==(int4 a, int4 b) => new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w);
        public static bool4 operator ==(int4 a, int b) => new bool4(a.x == b, a.y == b, a.z == b, a.w == b);
        public static bool4 operator ==(int a, int4 b) => new bool4(a == b.x, a == b.y, a == b.z, a == b.w);
        public static bool4 operator !=(int4 a, int4 b) => new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w);
        public static bool4 operator !=(int4 a, int b) => new bool4(a.x != b, a.y != b, a.z != b, a.w != b);
        public static bool4 operator !=(int a, int4 b) => new bool4(a != b.x, a != b.y, a != b.z, a != b.w);
        public bool Equals(int4 rhs) => x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
        public override bool Equals(object o) => o is int4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format("int4({0}, {1}, {2}, {3})", x, y, z, w);
        public string ToString(string format, IFormatProvider formatProvider) => string.Format("int4({0}, {1}, {2}, {3})", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider), w.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct bool2 : IEquatable<bool2>, IFormattable
    {
        public bool x; public bool y;
        public static readonly bool2 zero;
        public bool2(bool x, bool y) { this.x = x; this.y = y; }
        public bool2(bool v) { x = v; y = v; }
        public static implicit operator bool2(bool v) => new bool2(v);
        public bool this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool2 xx => new bool2(x, x);
        public bool2 xy { get => new bool2(x, y); set { x = value.x; y = value.y; } }
        public bool2 yx { get => new bool2(y, x); set { y = value.x; x = value.y; } }
        public bool2 yy => new bool2(y, y);
        public bool3 xxx => new bool3(x, x, x);
        public bool3 xxy => new bool3(x, x, y);
        public bool3 xyx => new bool3(x, y, x);
        public bool3 xyy => new bool3(x, y, y);
        public bool3 yxx => new bool3(y, x, x);
        public bool3 yxy => new bool3(y, x, y);
        public bool3 yyx => new bool3(y, y, x);
        public bool3 yyy => new bool3(y, y, y);
        public static bool2 operator &(bool2 a, bool2 b) => new bool2(a.x & b.x, a.y & b.y);
        public static bool2 operator &(bool2 a, bool b) => new bool2(a.x & b, a.y & b);
        public static bool2 operator &(bool a, bool2 b) => new bool2(a & b.x, a & b.y);
        public static bool2 operator |(bool2 a, bool2 b) => new bool2(a.x | b.x, a.y | b.y);
        public static bool2 operator |(bool2 a, bool b) => new bool2(a.x | b, a.y | b);
        public static bool2 operator |(bool a, bool2 b) => new bool2(a | b.x, a | b.y);
        public static bool2 operator ^(bool2 a, bool2 b) => new bool2(a.x ^ b.x, a.y ^ b.y);
        public static bool2 operator ^(bool2 a, bool b) => new bool2(a.x ^ b, a.y ^ b);
        public static bool2 operator ^(bool a, bool2 b) => new bool2(a ^ b.x, a ^ b.y);
        public static bool2 operator !(bool2 a) => new bool2(!a.x, !a.y);
        public static bool2 operator ==(bool2 a, bool2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator ==(bool2 a, bool b) => new bool2(a.x == b, a.y == b);
        public static bool2 operator ==(bool a, bool2 b) => new bool2(a == b.x, a == b.y);
        public static bool2 operator !=(bool2 a, bool2 b) => new bool2(a.x != b.x, a.y != b.y);
        public static bool2 operator !=(bool2 a, bool b) => new bool2(a.x != b, a.y != b);
        public static bool2 operator !=(bool a, bool2 b) => new bool2(a != b.x, a != b.y);
        public bool Equals(bool2 rhs) => x == rhs.x && y == rhs.y;
        public override bool Equals(object o) => o is bool2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format("bool2({0}, {1})", x, y);
        public string ToString(string format, IFormatProvider formatProvider) => ToString();
    }

    [Serializable]
    public partial struct bool3 : IEquatable<bool3>, IFormattable
    {
        public bool x; public bool y; public bool z;
        public static readonly bool3 zero;
        public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
        public bool3(bool v) { x = v; y = v; z = v; }
        public bool3(bool2 xy, bool z) { x = xy.x; y = xy.y; this.z = z; }
        public bool3(bool x, bool2 yz) { this.x = x; y = yz.x; z = yz.y; }
        public static implicit operator bool3(bool v) => new bool3(v);
        public bool this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool2 xx => new bool2(x, x);
        public bool2 xy { get => new bool2(x, y); set { x = value.x; y = value.y; } }
        public bool2 xz { get => new bool2(x, z); set { x = value.x; z = value.y; } }
        public bool2 yx { get => new bool2(y, x); set { y = value.x; x = value.y; } }
        public bool2 yy => new bool2(y, y);
        public bool2 yz { get => new bool2(y, z); set { y = value.x; z = value.y; } }
        public bool2 zx { get => new bool2(z, x); set { z = value.x; x = value.y; } }
        public bool2 zy { get => new bool2(z, y); set { z = value.x; y = value.y; } }
        public bool2 zz => new bool2(z, z);
        public bool3 xxx => new bool3(x, x, x);
        public bool3 xxy => new bool3(x, x, y);
        public bool3 xxz => new bool3(x, x, z);
        public bool3 xyx => new bool3(x, y, x);
        public bool3 xyy => new bool3(x, y, y);
        public bool3 xyz { get => new bool3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public bool3 xzx => new bool3(x, z, x);
        public bool3 xzy { get => new bool3(x, z, y); set { x = value.x; z = value.y; y = value.z; } }
        public bool3 xzz => new bool3(x, z, z);
        public bool3 yxx => new bool3(y, x, x);
        public bool3 yxy => new bool3(y, x, y);
        public bool3 yxz { get => new bool3(y, x, z); set { y = value.x; x = value.y; z = value.z; } }
        public bool3 yyx => new bool3(y, y, x);
        public bool3 yyy => new bool3(y, y, y);
        public bool3 yyz => new bool3(y, y, z);
        public bool3 yzx { get => new bool3(y, z, x); set { y = value.x; z = value.y; x = value.z; } }
        public bool3 yzy => new bool3(y, z, y);
        public bool3 yzz => new bool3(y, z, z);
        public bool3 zxx => new bool3(z, x, x);
        public bool3 zxy { get => new bool3(z, x, y); set { z = value.x; x = value.y; y = value.z; } }
        public bool3 zxz => new bool3(z, x, z);
        public bool3 zyx { get => new bool3(z, y, x); set { z = value.x; y = value.y; x = value.z; } }
        public bool3 zyy => new bool3(z, y, y);
        public bool3 zyz => new bool3(z, y, z);
        public bool3 zzx => new bool3(z, z, x);
        public bool3 zzy => new bool3(z, z, y);
        public bool3 zzz => new bool3(z, z, z);
        public static bool3 operator &(bool3 a, bool3 b) => new bool3(a.x & b.x, a.y & b.y, a.z & b.z);
        public static bool3 operator &(bool3 a, bool b) => new bool3(a.x & b, a.y & b, a.z & b);
        public static bool3 operator &(bool a, bool3 b) => new bool3(a & b.x, a & b.y, a & b.z);
        public static bool3 operator |(bool3 a, bool3 b) => new bool3(a.x | b.x, a.y | b.y, a.z | b.z);
        public static bool3 operator |(bool3 a, bool b) => new bool3(a.x | b, a.y | b, a.z | b);
        public static bool3 operator |(bool a, bool3 b) => new bool3(a | b.x, a | b.y, a | b.z);
        public static bool3 operator ^(bool3 a, bool3 b) => new bool3(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z);
        public static bool3 operator ^(bool3 a, bool b) => new bool3(a.x ^ b, a.y ^ b, a.z ^ b);
        public static bool3 operator ^(bool a, bool3 b) => new bool3(a ^ b.x, a ^ b.y, a ^ b.z);
        public static bool3 operator !(bool3 a) => new bool3(!a.x, !a.y, !a.z);
        public static bool3 operator ==(bool3 a, bool3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator ==(bool3 a, bool b) => new bool3(a.x == b, a.y == b, a.z == b);
        public static bool3 operator ==(bool a, bool3 b) => new bool3(a == b.x, a == b.y, a == b.z);
        public static bool3 operator !=(bool3 a, bool3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator !=(bool3 a, bool b) => new bool3(a.x != b, a.y != b, a.z != b);
        public static bool3 operator !=(bool a, bool3 b) => new bool3(a != b.x, a != b.y, a != b.z);
        public bool Equals(bool3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is bool3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format("bool3({0}, {1}, {2})", x, y, z);
        public string ToString(string format, IFormatProvider formatProvider) => ToString();
    }

    [Serializable]
    public partial struct bool4 : IEquatable<bool4>, IFormattable
    {
        public bool x; public bool y; public bool z; public bool w;
        public static readonly bool4 zero;
        public bool4(bool x, bool y, bool z, bool w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public bool4(bool v) { x = v; y = v; z = v; w = v; }
        public bool4(bool3 xyz, bool w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public bool4(bool2 xy, bool2 zw) { x = xy.x; y = xy.y; z = zw.x; w = zw.y; }
        public static implicit operator bool4(bool v) => new bool4(v);
        public bool this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public bool2 xx => new bool2(x, x);
        public bool2 xy { get => new bool2(x, y); set { x = value.x; y = value.y; } }
        public bool2 xz { get => new bool2(x, z); set { x = value.x; z = value.y; } }
        public bool2 xw { get => new bool2(x, w); set { x = value.x; w = value.y; } }
        public bool2 yx { get => new bool2(y, x); set { y = value.x; x = value.y; } }
        public bool2 yy => new bool2(y, y);
        public bool2 yz { get => new bool2(y, z); set { y = value.x; z = value.y; } }
        public bool2 yw { get => new bool2(y, w); set { y = value.x; w = value.y; } }
        public bool2 zx { get => new bool2(z, x); set { z = value.x; x = value.y; } }
        public bool2 zy { get => new bool2(z, y); set { z = value.x; y = value.y; } }
        public bool2 zz => new bool2(z, z);
        public bool2 zw { get => new bool2(z, w); set { z = value.x; w = value.y; } }
        public bool2 wx { get => new bool2(w, x); set { w = value.x; x = value.y; } }
        public bool2 wy { get => new bool2(w, y); set { w = value.x; y = value.y; } }
        public bool2 wz { get => new bool2(w, z); set { w = value.x; z = value.y; } }
        public bool2 ww => new bool2(w, w);
        public bool3 xxx => new bool3(x, x, x);
        public bool3 xxy => new bool3(x, x, y);
        public bool3 xxz => new bool3(x, x, z);
        public bool3 xxw => new bool3(x, x, w);
        public bool3 xyx => new bool3(x, y, x);
        public bool3 xyy => new bool3(x, y, y);
        public bool3 xyz { get => new bool3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public bool3 xyw { get => new bool3(x, y, w); set { x = value.x; y = value.y; w = value.z; } }
        public bool3 xzx => new bool3(x, z, x);
        public bool3 xzy { get => new bool3(x, z, y); set { x = value.x; z = value.y; y = value.z; } }
        public bool3 xzz => new bool3(x, z, z);
        public bool3 xzw { get => new bool3(x, z, w); set { x = value.x; z = value.y; w = value.z; } }
        public bool3 xwx => new bool3(x, w, x);
        public bool3 xwy { get => new bool3(x, w, y); set { x = value.x; w = value.y; y = value.z; } }
        public bool3 xwz { get => new bool3(x, w, z); set { x = value.x; w = value.y; z = value.z; } }
        public bool3 xww => new bool3(x, w, w);
        public bool3 yxx => new bool3(y, x, x);
        public bool3 yxy => new bool3(y, x, y);
        public bool3 yxz { get => new bool3(y, x, z); set { y = value.x; x = value.y; z = value.z; } }
        public bool3 yxw { get => new bool3(y, x, w); set { y = value.x; x = value.y; w = value.z; } }
        public bool3 yyx => new bool3(y, y, x);
        public bool3 yyy => new bool3(y, y, y);
        public bool3 yyz => new bool3(y, y, z);
        public bool3 yyw => new bool3(y, y, w);
        public bool3 yzx { get => new bool3(y, z, x); set { y = value.x; z = value.y; x = value.z; } }
        public bool3 yzy => new bool3(y, z, y);
        public bool3 yzz => new bool3(y, z, z);
        public bool3 yzw { get => new bool3(y, z, w); set { y = value.x; z = value.y; w = value.z; } }
        public bool3 ywx { get => new bool3(y, w, x); set { y = value.x; w = value.y; x = value.z; } }
        public bool3 ywy => new bool3(y, w, y);
        public bool3 ywz { get => new bool3(y, w, z); set { y = value.x; w = value.y; z = value.z; } }
        public bool3 yww => new bool3(y, w, w);
        public bool3 zxx => new bool3(z, x, x);
        public bool3 zxy { get => new bool3(z, x, y); set { z = value.x; x = value.y; y = value.z; } }
        public bool3 zxz => new bool3(z, x, z);
        public bool3 zxw { get => new bool3(z, x, w); set { z = value.x; x = value.y; w = value.z; } }
        public bool3 zyx { get => new bool3(z, y, x); set { z = value.x; y = value.y; x = value.z; } }
        public bool3 zyy => new bool3(z, y, y);
        public bool3 zyz => new bool3(z, y, z);
        public bool3 zyw { get => new bool3(z, y, w); set { z = value.x; y = value.y; w = value.z; } }
        public bool3 zzx => new bool3(z, z, x);
        public bool3 zzy => new bool3(z, z, y);
        public bool3 zzz => new bool3(z, z, z);
        public bool3 zzw => new bool3(z, z, w);
        public bool3 zwx { get => new bool3(z, w, x); set { z = value.x; w = value.y; x = value.z; } }
        public bool3 zwy { get => new bool3(z, w, y); set { z = value.x; w = value.y; y = value.z; } }
        public bool3 zwz => new bool3(z, w, z);
        public bool3 zww => new bool3(z, w, w);
        public bool3 wxx => new bool3(w, x, x);
        public bool3 wxy { get => new bool3(w, x, y); set { w = value.x; x = value.y; y = value.z; } }
        public bool3 wxz { get => new bool3(w, x, z); set { w = value.x; x = value.y; z = value.z; } }
        public bool3 wxw => new bool3(w, x, w);
        public bool3 wyx { get => new bool3(w, y, x); set { w = value.x; y = value.y; x = value.z; } }
        public bool3 wyy => new bool3(w, y, y);
        public bool3 wyz { get => new bool3(w, y, z); set { w = value.x; y = value.y; z = value.z; } }
        public bool3 wyw => new bool3(w, y, w);
        public bool3 wzx { get => new bool3(w, z, x); set { w = value.x; z = value.y; x = value.z; } }
        public bool3 wzy { get => new bool3(w, z, y); set { w = value.x; z = value.y; y = value.z; } }
        public bool3 wzz => new bool3(w, z, z);
        public bool3 wzw => new bool3(w, z, w);
        public bool3 wwx => new bool3(w, w, x);
        public bool3 wwy => new bool3(w, w, y);
        public bool3 wwz => new bool3(w, w, z);
        public bool3 www => new bool3(w, w, w);
        public static bool4 operator &(bool4 a, bool4 b) => new bool4(a.x & b.x, a.y & b.y, a.z & b.z, a.w & b.w);
        public static bool4 operator &(bool4 a, bool b) => new bool4(a.x & b, a.y & b, a.z & b, a.w & b);
        public static bool4 operator &(bool a, bool4 b) => new bool4(a & b.x, a & b.y, a & b.z, a & b.w);
        public static bool4 operator |(bool4 a, bool4 b) => new bool4(a.x | b.x, a.y | b.y, a.z | b.z, a.w | b.w);
        public static bool4 operator |(bool4 a, bool b) => new bool4(a.x | b, a.y | b, a.z | b, a.w | b);
        public static bool4 operator |(bool a, bool4 b) => new bool4(a | b.x, a | b.y, a | b.z, a | b.w);
        public static bool4 operator ^(bool4 a, bool4 b) => new bool4(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z, a.w ^ b.w);
        public static bool4 operator ^(bool4 a, bool b) => new bool4(a.x ^ b, a.y ^ b, a.z ^ b, a.w ^ b);
        public static bool4 operator ^(bool a, bool4 b) => new bool4(a ^ b.x, a ^ b.y, a ^ b.z, a ^ b.w);
        public static bool4 operator !(bool4 a) => new bool4(!a.x, !a.y, !a.z, !a.w);
        public static bool4 operator ==(bool4 a, bool4 b) => new bool4(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w);
        public static bool4 operator ==(bool4 a, bool b) => new bool4(a.x == b, a.y == b, a.z == b, a.w == b);
        public static bool4 operator ==(bool a, bool4 b) => new bool4(a == b.x, a == b.y, a == b.z, a == b.w);
        public static bool4 operator !=(bool4 a, bool4 b) => new bool4(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w);
        public static bool4 operator !=(bool4 a, bool b) => new bool4(a.x != b, a.y != b, a.z != b, a.w != b);
        public static bool4 operator !=(bool a, bool4 b) => new bool4(a != b.x, a != b.y, a != b.z, a != b.w);
        public bool Equals(bool4 rhs) => x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
        public override bool Equals(object o) => o is bool4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format("bool4({0}, {1}, {2}, {3})", x, y, z, w);
        public string ToString(string format, IFormatProvider formatProvider) => ToString();
    }
}

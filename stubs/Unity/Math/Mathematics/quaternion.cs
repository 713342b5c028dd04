// Stand-in for Unity.Mathematics.quaternion, float3x3 and float4x4 with the math functions over them.
using System;
#pragma warning disable CS8981

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct quaternion : IEquatable<quaternion>, IFormattable
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0.0f, 0.0f, 0.0f, 1.0f);

        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }

        public quaternion(float3x3 m)
        {
            float3 u = m.c0, v = m.c1, w = m.c2;
            float m00 = u.x, m10 = u.y, m20 = u.z, m01 = v.x, m11 = v.y, m21 = v.z, m02 = w.x, m12 = w.y, m22 = w.z;
            float trace = m00 + m11 + m22;
            float4 q;
            if (trace > 0f)
            {
                float s = math.sqrt(trace + 1f) * 2f;
                q = new float4((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = math.sqrt(1f + m00 - m11 - m22) * 2f;
                q = new float4(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = math.sqrt(1f + m11 - m00 - m22) * 2f;
                q = new float4((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = math.sqrt(1f + m22 - m00 - m11) * 2f;
                q = new float4((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            value = math.normalize(q);
        }

        public quaternion(float4x4 m) : this(new float3x3(math.normalizesafe(m.c0.xyz), math.normalizesafe(m.c1.xyz), math.normalizesafe(m.c2.xyz))) { }

        public static implicit operator quaternion(float4 v) => new quaternion(v);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);

        public static quaternion AxisAngle(float3 axis, float angle)
        {
            math.sincos(0.5f * angle, out float sina, out float cosa);
            return new quaternion(new float4(axis * sina, cosa));
        }

        public static quaternion EulerXYZ(float3 xyz)
        {
            math.sincos(0.5f * xyz, out float3 s, out float3 c);
            return new quaternion(
                s.x * c.y * c.z - s.y * s.z * c.x,
                s.y * c.x * c.z + s.x * s.z * c.y,
                s.z * c.x * c.y - s.x * s.y * c.z,
                c.x * c.y * c.z + s.y * s.z * s.x);
        }
        public static quaternion EulerXYZ(float x, float y, float z) => EulerXYZ(new float3(x, y, z));

        // Unity's transform order: Z first, then X, then Y.
        public static quaternion EulerZXY(float3 xyz)
        {
            math.sincos(0.5f * xyz, out float3 s, out float3 c);
            return new quaternion(
                s.x * c.y * c.z + s.y * s.z * c.x,
                s.y * c.x * c.z - s.x * s.z * c.y,
                s.z * c.x * c.y - s.x * s.y * c.z,
                c.x * c.y * c.z + s.y * s.z * s.x);
        }
        public static quaternion EulerZXY(float x, float y, float z) => EulerZXY(new float3(x, y, z));
        public static quaternion Euler(float3 xyz) => EulerZXY(xyz);
        public static quaternion Euler(float x, float y, float z) => EulerZXY(new float3(x, y, z));

        public static quaternion RotateX(float angle) { math.sincos(0.5f * angle, out float s, out float c); return new quaternion(s, 0.0f, 0.0f, c); }
        public static quaternion RotateY(float angle) { math.sincos(0.5f * angle, out float s, out float c); return new quaternion(0.0f, s, 0.0f, c); }
        public static quaternion RotateZ(float angle) { math.sincos(0.5f * angle, out float s, out float c); return new quaternion(0.0f, 0.0f, s, c); }

        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 f = math.normalizesafe(forward, new float3(0, 0, 1));
            float3 t = math.cross(up, f);
            if (math.lengthsq(t) < 1e-12f)
                t = math.cross(math.abs(f.y) < 0.99f ? new float3(0, 1, 0) : new float3(1, 0, 0), f);
            t = math.normalize(t);
            return new quaternion(new float3x3(t, math.cross(f, t), f));
        }

        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float forwardLengthSq = math.dot(forward, forward);
            float upLengthSq = math.dot(up, up);
            forward *= math.rsqrt(forwardLengthSq);
            up *= math.rsqrt(upLengthSq);
            float3 t = math.cross(up, forward);
            float tLengthSq = math.dot(t, t);
            t *= math.rsqrt(tLengthSq);
            float mn = math.min(math.min(forwardLengthSq, upLengthSq), tLengthSq);
            float mx = math.max(math.max(forwardLengthSq, upLengthSq), tLengthSq);
            bool accept = mn > 1e-35f && mx < 1e35f && math.isfinite(forwardLengthSq) && math.isfinite(upLengthSq) && math.isfinite(tLengthSq);
            return accept ? new quaternion(new float3x3(t, math.cross(forward, t), forward)) : identity;
        }

        public bool Equals(quaternion x) => value.x == x.value.x && value.y == x.value.y && value.z == x.value.z && value.w == x.value.w;
        public override bool Equals(object x) => x is quaternion q && Equals(q);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => string.Format("quaternion({0}f, {1}f, {2}f, {3}f)", value.x, value.y, value.z, value.w);
        public string ToString(string format, IFormatProvider formatProvider)
            => string.Format("quaternion({0}f, {1}f, {2}f, {3}f)", value.x.ToString(format, formatProvider), value.y.ToString(format, formatProvider), value.z.ToString(format, formatProvider), value.w.ToString(format, formatProvider));
    }

    [Serializable]
    public partial struct float3x3 : IEquatable<float3x3>
    {
        public float3 c0, c1, c2;

        public static readonly float3x3 identity = new float3x3(new float3(1, 0, 0), new float3(0, 1, 0), new float3(0, 0, 1));
        public static readonly float3x3 zero;

        public float3x3(float3 c0, float3 c1, float3 c2) { this.c0 = c0; this.c1 = c1; this.c2 = c2; }
        public float3x3(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22)
        {
            c0 = new float3(m00, m10, m20); c1 = new float3(m01, m11, m21); c2 = new float3(m02, m12, m22);
        }
        public float3x3(quaternion q)
        {
            float4 v = q.value;
            float x = v.x, y = v.y, z = v.z, w = v.w;
            c0 = new float3(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y));
            c1 = new float3(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x));
            c2 = new float3(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y));
        }
        public float3x3(float4x4 m) { c0 = m.c0.xyz; c1 = m.c1.xyz; c2 = m.c2.xyz; }

        public float3 this[int index]
        {
            get { switch (index) { case 0: return c0; case 1: return c1; case 2: return c2; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: c0 = value; break; case 1: c1 = value; break; case 2: c2 = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public static float3x3 operator *(float3x3 a, float b) => new float3x3(a.c0 * b, a.c1 * b, a.c2 * b);
        public static float3x3 operator +(float3x3 a, float3x3 b) => new float3x3(a.c0 + b.c0, a.c1 + b.c1, a.c2 + b.c2);
        public static float3x3 operator -(float3x3 a, float3x3 b) => new float3x3(a.c0 - b.c0, a.c1 - b.c1, a.c2 - b.c2);

        public bool Equals(float3x3 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2);
        public override bool Equals(object o) => o is float3x3 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2);
        public override string ToString() => $"float3x3({c0.x}f, {c1.x}f, {c2.x}f,  {c0.y}f, {c1.y}f, {c2.y}f,  {c0.z}f, {c1.z}f, {c2.z}f)";
    }

    [Serializable]
    public partial struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0, c1, c2, c3;

        public static readonly float4x4 identity = new float4x4(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0), new float4(0, 0, 1, 0), new float4(0, 0, 0, 1));
        public static readonly float4x4 zero;

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public float4x4(float3x3 rotation, float3 translation)
        {
            c0 = new float4(rotation.c0, 0f); c1 = new float4(rotation.c1, 0f); c2 = new float4(rotation.c2, 0f); c3 = new float4(translation, 1f);
        }
        public float4x4(quaternion rotation, float3 translation) : this(new float3x3(rotation), translation) { }

        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            float3x3 r = new float3x3(rotation);
            return new float4x4(new float4(r.c0 * scale.x, 0f), new float4(r.c1 * scale.y, 0f), new float4(r.c2 * scale.z, 0f), new float4(translation, 1f));
        }
        public static float4x4 Translate(float3 vector) => new float4x4(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0), new float4(0, 0, 1, 0), new float4(vector, 1f));
        public static float4x4 Scale(float3 s) => new float4x4(new float4(s.x, 0, 0, 0), new float4(0, s.y, 0, 0), new float4(0, 0, s.z, 0), new float4(0, 0, 0, 1));

        public static implicit operator UnityEngine.Matrix4x4(float4x4 m) => new UnityEngine.Matrix4x4(m.c0, m.c1, m.c2, m.c3);
        public static implicit operator float4x4(UnityEngine.Matrix4x4 m) => new float4x4(m.GetColumn(0), m.GetColumn(1), m.GetColumn(2), m.GetColumn(3));

        public float4 this[int index]
        {
            get { switch (index) { case 0: return c0; case 1: return c1; case 2: return c2; case 3: return c3; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: c0 = value; break; case 1: c1 = value; break; case 2: c2 = value; break; case 3: c3 = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(float4x4 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2) && c3.Equals(rhs.c3);
        public override bool Equals(object o) => o is float4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
    }

    public static partial class math
    {
        public static quaternion quaternion(float x, float y, float z, float w) => new quaternion(x, y, z, w);
        public static quaternion quaternion(float4 value) => new quaternion(value);
        public static quaternion quaternion(float3x3 m) => new quaternion(m);
        public static float3x3 float3x3(quaternion rotation) => new float3x3(rotation);
        public static float3x3 float3x3(float3 c0, float3 c1, float3 c2) => new float3x3(c0, c1, c2);
        public static float4x4 float4x4(float4 c0, float4 c1, float4 c2, float4 c3) => new float4x4(c0, c1, c2, c3);
        public static float4x4 float4x4(quaternion rotation, float3 translation) => new float4x4(rotation, translation);

        public static quaternion conjugate(quaternion q) => new quaternion(q.value * new float4(-1.0f, -1.0f, -1.0f, 1.0f));
        public static quaternion inverse(quaternion q) { float4 x = q.value; return new quaternion(rcp(dot(x, x)) * x * new float4(-1.0f, -1.0f, -1.0f, 1.0f)); }
        public static float dot(quaternion a, quaternion b) => dot(a.value, b.value);
        public static float length(quaternion q) => sqrt(dot(q.value, q.value));
        public static float lengthsq(quaternion q) => dot(q.value, q.value);
        public static quaternion normalize(quaternion q) { float4 x = q.value; return new quaternion(rsqrt(dot(x, x)) * x); }
        public static quaternion normalizesafe(quaternion q)
        {
            float4 x = q.value;
            float len = dot(x, x);
            return len > FLT_MIN_NORMAL ? new quaternion(x * rsqrt(len)) : Mathematics.quaternion.identity;
        }

        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value, q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y + p.y * q.w + p.z * q.x - p.x * q.z,
                p.w * q.z + p.z * q.w + p.x * q.y - p.y * q.x,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }
        public static float3 mul(quaternion q, float3 v)
        {
            float3 t = 2 * cross(q.value.xyz, v);
            return v + q.value.w * t + cross(q.value.xyz, t);
        }
        public static float3 rotate(quaternion q, float3 v) => mul(q, v);
        public static quaternion nlerp(quaternion q1, quaternion q2, float t)
        {
            float d = dot(q1, q2);
            if (d < 0.0f) q2.value = -q2.value;
            return normalize(new quaternion(lerp(q1.value, q2.value, t)));
        }
        public static quaternion slerp(quaternion q1, quaternion q2, float t)
        {
            float d = dot(q1, q2);
            if (d < 0.0f) { d = -d; q2.value = -q2.value; }
            if (d < 0.9995f)
            {
                float angle = acos(d);
                float w1 = sin(angle * (1.0f - t));
                float w2 = sin(angle * t);
                float invSinAngle = rcp(sin(angle));
                return new quaternion(q1.value * (w1 * invSinAngle) + q2.value * (w2 * invSinAngle));
            }
            return nlerp(q1, q2, t);
        }
        public static float angle(quaternion q1, quaternion q2)
        {
            float diff = asin(length(normalize(mul(conjugate(q1), q2)).value.xyz));
            return diff + diff;
        }

        public static float3 forward() => new float3(0f, 0f, 1f);
        public static float3 back() => new float3(0f, 0f, -1f);
        public static float3 up() => new float3(0f, 1f, 0f);
        public static float3 down() => new float3(0f, -1f, 0f);
        public static float3 right() => new float3(1f, 0f, 0f);
        public static float3 left() => new float3(-1f, 0f, 0f);
        public static float3 forward(quaternion q) => mul(q, new float3(0, 0, 1));
        public static float3 up(quaternion q) => mul(q, new float3(0, 1, 0));
        public static float3 right(quaternion q) => mul(q, new float3(1, 0, 0));

        public static float3 mul(float3x3 a, float3 b) => a.c0 * b.x + a.c1 * b.y + a.c2 * b.z;
        public static float3x3 mul(float3x3 a, float3x3 b) => new float3x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2));
        public static float4 mul(float4x4 a, float4 b) => a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3 * b.w;
        public static float4x4 mul(float4x4 a, float4x4 b) => new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));
        public static float3 transform(float4x4 a, float3 b) => (a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3).xyz;
        public static float3 rotate(float4x4 a, float3 b) => (a.c0 * b.x + a.c1 * b.y + a.c2 * b.z).xyz;
        public static float3x3 transpose(float3x3 v)
            => new float3x3(new float3(v.c0.x, v.c1.x, v.c2.x), new float3(v.c0.y, v.c1.y, v.c2.y), new float3(v.c0.z, v.c1.z, v.c2.z));
        public static float4x4 transpose(float4x4 v)
            => new float4x4(new float4(v.c0.x, v.c1.x, v.c2.x, v.c3.x), new float4(v.c0.y, v.c1.y, v.c2.y, v.c3.y), new float4(v.c0.z, v.c1.z, v.c2.z, v.c3.z), new float4(v.c0.w, v.c1.w, v.c2.w, v.c3.w));
        public static float4x4 inverse(float4x4 m)
        {
            UnityEngine.Matrix4x4 u = m;
            return UnityEngine.Matrix4x4.Inverse(u);
        }
        public static float3x3 inverse(float3x3 m)
        {
            float3 c0 = m.c0, c1 = m.c1, c2 = m.c2;
            float3 t0 = cross(c1, c2), t1 = cross(c2, c0), t2 = cross(c0, c1);
            float det = dot(c0, t0);
            float inv = 1f / det;
            return transpose(new float3x3(t0 * inv, t1 * inv, t2 * inv));
        }
    }
}

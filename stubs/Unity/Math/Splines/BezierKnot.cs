// Stand-in for UnityEngine.Splines BezierKnot, BezierCurve, TangentMode, BezierTangent, PathIndexUnit and SplineRange.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public enum TangentMode { AutoSmooth = 0, Linear = 1, Mirrored = 2, Continuous = 3, Broken = 4 }

    public enum BezierTangent { In = 0, Out = 1 }

    public enum PathIndexUnit { Distance = 0, Normalized = 1, Knot = 2 }

    public enum SliceDirection { Forward, Backward }

    /// <summary>
    /// A control point: position, rotation, and tangents given in the knot's own rotated space
    /// (TangentIn usually points down -z, TangentOut down +z).
    /// </summary>
    [Serializable]
    public struct BezierKnot : IEquatable<BezierKnot>
    {
        public float3 Position;
        public float3 TangentIn;
        public float3 TangentOut;
        public quaternion Rotation;

        public BezierKnot(float3 position) : this(position, float3.zero, float3.zero, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut) : this(position, tangentIn, tangentOut, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation)
        {
            Position = position;
            TangentIn = tangentIn;
            TangentOut = tangentOut;
            Rotation = rotation;
        }

        public BezierKnot Transform(float4x4 matrix)
        {
            quaternion rotation = math.mul(new quaternion(matrix), Rotation);
            quaternion invRotation = math.inverse(rotation);
            // Tangents are scaled with the matrix but stay in the rotated knot space.
            return new BezierKnot(
                math.transform(matrix, Position),
                math.rotate(invRotation, math.rotate(matrix, math.rotate(Rotation, TangentIn))),
                math.rotate(invRotation, math.rotate(matrix, math.rotate(Rotation, TangentOut))),
                rotation);
        }

        // Turns the tangents into +/- z of a rotation that points along the main tangent.
        internal BezierKnot BakeTangentDirectionToRotation(bool mirrored, BezierTangent main = BezierTangent.Out)
        {
            float3 worldUp = math.mul(Rotation, math.up());
            float3 direction = main == BezierTangent.In ? -math.rotate(Rotation, TangentIn) : math.rotate(Rotation, TangentOut);
            if (math.lengthsq(direction) == 0f)
                direction = main == BezierTangent.In ? math.rotate(Rotation, TangentOut) : -math.rotate(Rotation, TangentIn);
            quaternion rotation = math.lengthsq(direction) == 0f ? Rotation : SplineUtility.GetKnotRotation(direction, worldUp);
            if (mirrored)
            {
                float lead = math.length(main == BezierTangent.In ? TangentIn : TangentOut);
                return new BezierKnot(Position, new float3(0f, 0f, -lead), new float3(0f, 0f, lead), rotation);
            }
            return new BezierKnot(Position, new float3(0f, 0f, -math.length(TangentIn)), new float3(0f, 0f, math.length(TangentOut)), rotation);
        }

        public bool Equals(BezierKnot other)
            => Position.Equals(other.Position) && TangentIn.Equals(other.TangentIn) && TangentOut.Equals(other.TangentOut) && Rotation.Equals(other.Rotation);
        public override bool Equals(object obj) => obj is BezierKnot other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Position, TangentIn, TangentOut, Rotation);
        public override string ToString() => $"{{{Position}, {TangentIn}, {TangentOut}, {Rotation}}}";
    }

    /// <summary>A cubic Bezier segment given by its four control points.</summary>
    [Serializable]
    public struct BezierCurve : IEquatable<BezierCurve>
    {
        public float3 P0;
        public float3 P1;
        public float3 P2;
        public float3 P3;

        public float3 Tangent0 { get => P1 - P0; set => P1 = P0 + value; }
        public float3 Tangent1 { get => P2 - P3; set => P2 = P3 + value; }

        public BezierCurve(float3 p0, float3 p1, float3 p2, float3 p3) { P0 = p0; P1 = p1; P2 = p2; P3 = p3; }
        public BezierCurve(BezierKnot a, BezierKnot b)
            : this(a.Position, a.Position + math.rotate(a.Rotation, a.TangentOut), b.Position + math.rotate(b.Rotation, b.TangentIn), b.Position) { }

        public bool Equals(BezierCurve other) => P0.Equals(other.P0) && P1.Equals(other.P1) && P2.Equals(other.P2) && P3.Equals(other.P3);
        public override bool Equals(object obj) => obj is BezierCurve other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(P0, P1, P2, P3);
    }

    /// <summary>A run of knot indices, forward or backward from Start.</summary>
    [Serializable]
    public struct SplineRange : IEnumerable<int>
    {
        public int Start;
        public int Count;
        public SliceDirection Direction;

        public SplineRange(int start, int count) : this(start, count, count < 0 ? SliceDirection.Backward : SliceDirection.Forward) { }
        public SplineRange(int start, int count, SliceDirection direction)
        {
            Start = start;
            Count = Math.Abs(count);
            Direction = direction;
        }

        public int this[int index] => Direction == SliceDirection.Backward ? Start - index : Start + index;
        public int End => this[Count - 1];

        public IEnumerator<int> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"{{{Start}..{End}}}";
    }
}

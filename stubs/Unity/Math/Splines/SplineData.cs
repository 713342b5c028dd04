// Stand-in for UnityEngine.Splines SplineData<T>, DataPoint<T> and IInterpolator<T>: values keyed along a spline and interpolated between keys.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public interface IInterpolator<T>
    {
        T Interpolate(T from, T to, float t);
    }

    [Serializable]
    public struct DataPoint<TDataType> : IComparable<DataPoint<TDataType>>, IComparable<float>
    {
        [SerializeField] private float m_Index;
        [SerializeField] private TDataType m_Value;

        public DataPoint(float index, TDataType value)
        {
            m_Index = index;
            m_Value = value;
        }

        public float Index { get => m_Index; set => m_Index = value; }
        public TDataType Value { get => m_Value; set => m_Value = value; }

        public int CompareTo(DataPoint<TDataType> other) => Index.CompareTo(other.Index);
        public int CompareTo(float other) => Index.CompareTo(other);
        public override string ToString() => $"{Index} {Value}";
    }

    [Serializable]
    public class SplineData<T> : IEnumerable<DataPoint<T>>
    {
        [SerializeField] private PathIndexUnit m_IndexUnit = PathIndexUnit.Knot;
        [SerializeField] private List<DataPoint<T>> m_DataPoints = new List<DataPoint<T>>();
        [NonSerialized] private bool m_NeedsSort;

        public event Action changed;

        public SplineData() { }

        public DataPoint<T> this[int index]
        {
            get => m_DataPoints[index];
            set => SetDataPoint(index, value);
        }

        public PathIndexUnit PathIndexUnit { get => m_IndexUnit; set { m_IndexUnit = value; SetDirty(); } }
        public int Count => m_DataPoints.Count;

        void SetDirty()
        {
            changed?.Invoke();
        }

        public void Add(float t, T data) => Add(new DataPoint<T>(t, data));

        public int Add(DataPoint<T> dataPoint)
        {
            int index = m_DataPoints.BinarySearch(0, Count, dataPoint, DataPointComparer.Instance);
            index = index < 0 ? ~index : index + 1;
            // Keep insertion order among equal indices: step past every point at the same index.
            while (index < Count && m_DataPoints[index].Index == dataPoint.Index) index++;
            m_DataPoints.Insert(index, dataPoint);
            SetDirty();
            return index;
        }

        public void RemoveAt(int index)
        {
            m_DataPoints.RemoveAt(index);
            SetDirty();
        }

        public void SetDataPoint(int index, DataPoint<T> value)
        {
            if (index >= Count) throw new ArgumentOutOfRangeException(nameof(index), "Attempting to set a DataPoint outside the range of the collection.");
            RemoveAt(index);
            Add(value);
        }

        public void SortIfNecessary()
        {
            if (!m_NeedsSort) return;
            m_NeedsSort = false;
            m_DataPoints.Sort(DataPointComparer.Instance);
            SetDirty();
        }

        // Surrounding points of t and the blend between them; t outside the keys clamps to the end ones.
        (int, int, float) GetIndex(float t)
        {
            int count = m_DataPoints.Count;
            if (count == 0) return (-1, -1, 0f);
            if (t <= m_DataPoints[0].Index) return (0, 0, 0f);
            if (t >= m_DataPoints[count - 1].Index) return (count - 1, count - 1, 0f);
            int lo = 0, hi = count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (m_DataPoints[mid].Index <= t) lo = mid;
                else hi = mid;
            }
            float a = m_DataPoints[lo].Index, b = m_DataPoints[hi].Index;
            return (lo, hi, b > a ? (t - a) / (b - a) : 0f);
        }

        public T Evaluate<TSpline, TInterpolator>(TSpline spline, float t, PathIndexUnit indexUnit, TInterpolator interpolator)
            where TSpline : ISpline
            where TInterpolator : IInterpolator<T>
        {
            if (indexUnit == m_IndexUnit) return Evaluate(spline, t, interpolator);
            return Evaluate(spline, SplineUtility.ConvertIndexUnit(spline, t, indexUnit, m_IndexUnit), interpolator);
        }

        public T Evaluate<TSpline, TInterpolator>(TSpline spline, float t, TInterpolator interpolator)
            where TSpline : ISpline
            where TInterpolator : IInterpolator<T>
        {
            if (spline.Count < 1 || m_DataPoints.Count == 0) return default;
            SortIfNecessary();
            var (a, b, blend) = GetIndex(t);
            if (a == b) return m_DataPoints[a].Value;
            return interpolator.Interpolate(m_DataPoints[a].Value, m_DataPoints[b].Value, blend);
        }

        public IEnumerator<DataPoint<T>> GetEnumerator()
        {
            for (int i = 0; i < m_DataPoints.Count; i++) yield return m_DataPoints[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        sealed class DataPointComparer : IComparer<DataPoint<T>>
        {
            public static readonly DataPointComparer Instance = new DataPointComparer();
            public int Compare(DataPoint<T> x, DataPoint<T> y) => x.Index.CompareTo(y.Index);
        }
    }
}

namespace UnityEngine.Splines.Interpolators
{
    public struct LerpFloat : IInterpolator<float>
    {
        public float Interpolate(float a, float b, float t) => math.lerp(a, b, t);
    }
}

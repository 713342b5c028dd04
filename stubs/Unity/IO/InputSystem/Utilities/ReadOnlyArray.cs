// Stand-in for UnityEngine.InputSystem.Utilities.ReadOnlyArray: a read-only view of (part of) an array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        internal readonly TValue[] m_Array;
        internal readonly int m_StartIndex;
        internal readonly int m_Length;

        public ReadOnlyArray(TValue[] array)
        {
            m_Array = array;
            m_StartIndex = 0;
            m_Length = array?.Length ?? 0;
        }

        public int Count => m_Length;

        public TValue this[int index]
        {
            get
            {
                if (index < 0 || index >= m_Length) throw new ArgumentOutOfRangeException(nameof(index));
                return m_Array[m_StartIndex + index];
            }
        }

        public TValue[] ToArray()
        {
            var result = new TValue[m_Length];
            if (m_Length > 0) Array.Copy(m_Array, m_StartIndex, result, 0, m_Length);
            return result;
        }

        public Enumerator GetEnumerator() => new Enumerator(m_Array, m_StartIndex, m_Length);
        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);

        public struct Enumerator : IEnumerator<TValue>
        {
            readonly TValue[] m_Array;
            readonly int m_Start, m_End;
            int m_Index;

            internal Enumerator(TValue[] array, int start, int length)
            {
                m_Array = array;
                m_Start = start;
                m_End = start + length;
                m_Index = start - 1;
            }

            public bool MoveNext() => ++m_Index < m_End;
            public void Reset() => m_Index = m_Start - 1;
            public TValue Current => m_Array[m_Index];
            object IEnumerator.Current => Current;
            public void Dispose() { }
        }
    }
}

// Stand-in for Unity.Collections.NativeArray<T> and Allocator: a fixed-length buffer that must be disposed, backed by a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6, FirstUserIndex = 64 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        // Shared by every copy of the struct, as the native buffer would be.
        private sealed class Buffer
        {
            public T[] items;
            public Allocator allocator;
        }

        private Buffer m_Buffer;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            m_Buffer = new Buffer { items = new T[length], allocator = allocator };
        }

        private T[] Items
        {
            get
            {
                if (m_Buffer == null || m_Buffer.items == null) throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
                return m_Buffer.items;
            }
        }

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public void Dispose()
        {
            if (m_Buffer == null || m_Buffer.items == null) throw new ObjectDisposedException("The NativeArray is already disposed or was never allocated");
            m_Buffer.items = null;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer);
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => m_Buffer == null ? 0 : m_Buffer.GetHashCode();
    }
}

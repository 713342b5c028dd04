// Stand-in for Unity.Collections.NativeArray<T> and Allocator: a fixed-length buffer that must be disposed, backed by a managed array.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6, FirstUserIndex = 64 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DeallocateOnJobCompletionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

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

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Buffer = new Buffer { items = (T[])array.Clone(), allocator = allocator };
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            m_Buffer = new Buffer { items = (T[])array.Items.Clone(), allocator = allocator };
        }

        private T[] Items
        {
            get
            {
                if (m_Buffer == null || m_Buffer.items == null) throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
                return m_Buffer.items;
            }
        }

        public bool IsCreated => m_Buffer != null && m_Buffer.items != null;
        public int Length => Items.Length;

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

        public JobHandle Dispose(JobHandle inputDeps)
        {
            inputDeps.Complete();
            Dispose();
            return default;
        }

        public void CopyFrom(T[] array) => Copy(array, this);
        public void CopyFrom(NativeArray<T> array) => Copy(array, this);
        public void CopyTo(T[] array) => Copy(this, array);
        public void CopyTo(NativeArray<T> array) => Copy(this, array);
        public T[] ToArray() => (T[])Items.Clone();

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Array.Copy(src.Items, dst.Items, CheckLength(src.Length, dst.Length));
        public static void Copy(T[] src, NativeArray<T> dst) => Array.Copy(src, dst.Items, CheckLength(src.Length, dst.Length));
        public static void Copy(NativeArray<T> src, T[] dst) => Array.Copy(src.Items, dst, CheckLength(src.Length, dst.Length));
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Array.Copy(src.Items, dst.Items, length);
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src.Items, srcIndex, dst.Items, dstIndex, length);

        private static int CheckLength(int src, int dst)
        {
            if (src != dst) throw new ArgumentException("source and destination length must be the same");
            return src;
        }

        public NativeArray<T> GetSubArray(int start, int length)
        {
            var sub = new NativeArray<T>(length, m_Buffer?.allocator ?? Allocator.Temp);
            Array.Copy(Items, start, sub.Items, 0, length);
            return sub;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer);
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => m_Buffer == null ? 0 : m_Buffer.GetHashCode();
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);
    }
}

// Stand-in for Unity.Profiling and UnityEngine.Profiling: markers that really time their scopes, and recorders that read them per frame
// (src only imports UnityEngine.Profiling: it holds its Profiler so that it exists).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly ushort m_Id;
        ProfilerCategory(ushort id, string name) { m_Id = id; Name = name; }
        public string Name { get; }
        public static ProfilerCategory Scripts => new ProfilerCategory(1, "Scripts");
        public static ProfilerCategory Memory => new ProfilerCategory(32, "Memory");
        public static ProfilerCategory Internal => new ProfilerCategory(16, "Internal");
        public override string ToString() => Name;
    }

    // Nanoseconds and sample counts per marker name, for the current and the last finished frame.
    internal static class ProfilerCounters
    {
        sealed class Counter { public long CurrentNs, CurrentCount, LastNs, LastCount; }
        static readonly Dictionary<string, Counter> s_Counters = new Dictionary<string, Counter>();
        static long s_LastAllocated = GC.GetTotalAllocatedBytes(false);
        static int s_LastCollections = GC.CollectionCount(0);
        static long s_AllocatedInFrame;
        static int s_CollectionsInFrame;

        static Counter Get(string name)
        {
            lock (s_Counters)
            {
                if (!s_Counters.TryGetValue(name, out var c)) s_Counters[name] = c = new Counter();
                return c;
            }
        }

        public static void Add(string name, long ns)
        {
            var c = Get(name);
            Interlocked.Add(ref c.CurrentNs, ns);
            Interlocked.Increment(ref c.CurrentCount);
        }

        public static void EndFrame()
        {
            lock (s_Counters)
                foreach (var c in s_Counters.Values)
                {
                    c.LastNs = Interlocked.Exchange(ref c.CurrentNs, 0);
                    c.LastCount = Interlocked.Exchange(ref c.CurrentCount, 0);
                }
            long alloc = GC.GetTotalAllocatedBytes(false);
            s_AllocatedInFrame = alloc - s_LastAllocated;
            s_LastAllocated = alloc;
            int gcs = GC.CollectionCount(0);
            s_CollectionsInFrame = gcs - s_LastCollections;
            s_LastCollections = gcs;
        }

        public static long LastValue(string name)
        {
            switch (name)
            {
                case "GC Allocated In Frame": return s_AllocatedInFrame;
                case "GC Used Memory": return GC.GetTotalMemory(false);
                case "GC Reserved Memory": return GC.GetGCMemoryInfo().HeapSizeBytes;
                case "System Used Memory": return Environment.WorkingSet;
                case "GC.Collect": return s_CollectionsInFrame;
            }
            var c = Get(name);
            return Interlocked.Read(ref c.LastNs);
        }
    }

    public readonly struct ProfilerMarker
    {
        readonly string m_Name;

        public ProfilerMarker(string name) { m_Name = name; }

        public AutoScope Auto() => new AutoScope(m_Name);

        public struct AutoScope : IDisposable
        {
            readonly string m_Name;
            readonly long m_Start;
            internal AutoScope(string name) { m_Name = name; m_Start = Stopwatch.GetTimestamp(); }
            public void Dispose()
            {
                if (m_Name == null) return;
                long elapsed = Stopwatch.GetTimestamp() - m_Start;
                ProfilerCounters.Add(m_Name, (long)(elapsed * (1e9 / Stopwatch.Frequency)));
            }
        }
    }

    public enum ProfilerRecorderOptions { None = 0, WrapAroundWhenCapacityReached = 1, SumAllSamplesInFrame = 2, StartImmediately = 4, KeepAliveDuringDomainReload = 8, CollectOnlyOnCurrentThread = 16, GpuRecorder = 64, Default = 24 }

    public struct ProfilerRecorder : IDisposable
    {
        string m_Name;
        bool m_Running;
        bool m_Valid;

        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            m_Name = statName;
            m_Valid = statName != null;
            m_Running = (options & ProfilerRecorderOptions.StartImmediately) != 0;
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder(category, statName, capacity, options | ProfilerRecorderOptions.StartImmediately);

        public bool Valid => m_Valid;
        public bool IsRunning => m_Valid && m_Running;
        public long LastValue => IsRunning ? ProfilerCounters.LastValue(m_Name) : 0;

        public void Dispose() { m_Running = false; m_Valid = false; }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
    }
}

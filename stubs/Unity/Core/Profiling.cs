// Stand-in for Unity.Profiling and UnityEngine.Profiling: markers that really time their scopes, and recorders that read them per frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly ushort m_Id;
        public ProfilerCategory(string categoryName) { m_Id = (ushort)(Math.Abs(categoryName?.GetHashCode() ?? 0) % 1000 + 100); Name = categoryName; }
        ProfilerCategory(ushort id, string name) { m_Id = id; Name = name; }
        public string Name { get; }
        public static ProfilerCategory Render => new ProfilerCategory(0, "Render");
        public static ProfilerCategory Scripts => new ProfilerCategory(1, "Scripts");
        public static ProfilerCategory Gui => new ProfilerCategory(4, "GUI");
        public static ProfilerCategory Physics => new ProfilerCategory(5, "Physics");
        public static ProfilerCategory Animation => new ProfilerCategory(6, "Animation");
        public static ProfilerCategory Ai => new ProfilerCategory(7, "AI");
        public static ProfilerCategory Audio => new ProfilerCategory(8, "Audio");
        public static ProfilerCategory Video => new ProfilerCategory(11, "Video");
        public static ProfilerCategory Particles => new ProfilerCategory(12, "Particles");
        public static ProfilerCategory Lighting => new ProfilerCategory(13, "Lighting");
        public static ProfilerCategory Network => new ProfilerCategory(14, "Network");
        public static ProfilerCategory Loading => new ProfilerCategory(15, "Loading");
        public static ProfilerCategory Vr => new ProfilerCategory(22, "VR");
        public static ProfilerCategory Input => new ProfilerCategory(30, "Input");
        public static ProfilerCategory Memory => new ProfilerCategory(32, "Memory");
        public static ProfilerCategory VirtualTexturing => new ProfilerCategory(33, "Virtual Texturing");
        public static ProfilerCategory FileIO => new ProfilerCategory(34, "File IO");
        public static ProfilerCategory Internal => new ProfilerCategory(16, "Internal");
        public override string ToString() => Name;
        public static implicit operator ushort(ProfilerCategory category) => category.m_Id;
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

        public static long CurrentValue(string name)
        {
            var c = Get(name);
            return Interlocked.Read(ref c.CurrentNs);
        }

        public static long LastCount(string name) => Interlocked.Read(ref Get(name).LastCount);
    }

    public readonly struct ProfilerMarker
    {
        readonly string m_Name;
        [ThreadStatic] static Stack<long> t_Starts;

        public ProfilerMarker(string name) { m_Name = name; }
        public ProfilerMarker(ProfilerCategory category, string name) { m_Name = name; }
        public ProfilerMarker(ProfilerCategory category, string name, MarkerFlags flags) { m_Name = name; }

        public IntPtr Handle => IntPtr.Zero;

        public void Begin() { (t_Starts ??= new Stack<long>()).Push(Stopwatch.GetTimestamp()); }
        public void Begin(UnityEngine.Object contextUnityObject) => Begin();

        public void End()
        {
            if (t_Starts == null || t_Starts.Count == 0) return;
            long elapsed = Stopwatch.GetTimestamp() - t_Starts.Pop();
            if (m_Name != null) ProfilerCounters.Add(m_Name, (long)(elapsed * (1e9 / Stopwatch.Frequency)));
        }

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

    [Flags]
    public enum MarkerFlags : ushort { Default = 0, Script = 2, ScriptInvoke = 32, ScriptDeepProfiler = 64, AvailabilityEditor = 4, Warning = 16, Counter = 128, SampleGPU = 256 }

    public enum ProfilerRecorderOptions { None = 0, WrapAroundWhenCapacityReached = 1, SumAllSamplesInFrame = 2, StartImmediately = 4, KeepAliveDuringDomainReload = 8, CollectOnlyOnCurrentThread = 16, GpuRecorder = 64, Default = 24 }
    public enum ProfilerMarkerDataUnit : byte { Undefined = 0, TimeNanoseconds = 1, Bytes = 2, Count = 3, Percent = 4, FrequencyHz = 5 }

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

        public ProfilerRecorder(string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(ProfilerCategory.Scripts, statName, capacity, options) { }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder(category, statName, capacity, options | ProfilerRecorderOptions.StartImmediately);

        public bool Valid => m_Valid;
        public bool IsRunning => m_Valid && m_Running;
        public ProfilerMarkerDataUnit UnitType => m_Name != null && (m_Name.StartsWith("GC ") || m_Name.Contains("Memory")) ? ProfilerMarkerDataUnit.Bytes : m_Name == "GC.Collect" ? ProfilerMarkerDataUnit.Count : ProfilerMarkerDataUnit.TimeNanoseconds;
        public long LastValue => IsRunning ? ProfilerCounters.LastValue(m_Name) : 0;
        public double LastValueAsDouble => LastValue;
        public long CurrentValue => IsRunning ? ProfilerCounters.CurrentValue(m_Name) : 0;
        public double CurrentValueAsDouble => CurrentValue;
        public int Count => IsRunning ? (int)Math.Min(1, ProfilerCounters.LastCount(m_Name)) : 0;
        public int Capacity => 1;
        public bool WrappedAround => false;

        public void Start() { if (m_Valid) m_Running = true; }
        public void Stop() { m_Running = false; }
        public void Reset() { }
        public void Dispose() { m_Running = false; m_Valid = false; }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static bool supported => true;
        public static string logFile { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static int maxUsedMemory { get; set; }

        [ThreadStatic] static Stack<KeyValuePair<string, long>> t_Samples;

        public static void BeginSample(string name) { (t_Samples ??= new Stack<KeyValuePair<string, long>>()).Push(new KeyValuePair<string, long>(name, Stopwatch.GetTimestamp())); }
        public static void BeginSample(string name, Object targetObject) => BeginSample(name);
        public static void EndSample()
        {
            if (t_Samples == null || t_Samples.Count == 0) return;
            var s = t_Samples.Pop();
            Unity.Profiling.ProfilerCounters.Add(s.Key, (long)((Stopwatch.GetTimestamp() - s.Value) * (1e9 / Stopwatch.Frequency)));
        }

        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetTotalUnusedReservedMemoryLong() => Math.Max(0, GC.GetGCMemoryInfo().HeapSizeBytes - GC.GetTotalMemory(false));
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
        public static long usedHeapSizeLong => GC.GetTotalMemory(false);
    }
}

// Stand-in for Unity.Jobs (IJob, IJobParallelFor, JobHandle): Schedule runs the job at once on the calling thread.
using System;
using Unity.Collections;

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public interface IJobFor
    {
        void Execute(int index);
    }

    public struct JobHandle : IEquatable<JobHandle>
    {
        // Jobs run to completion when scheduled, so every handle is already complete.
        public bool IsCompleted => true;
        public void Complete() { }

        public static void ScheduleBatchedJobs() { }
        public static void CompleteAll(ref JobHandle job0, ref JobHandle job1) { job0.Complete(); job1.Complete(); }
        public static void CompleteAll(ref JobHandle job0, ref JobHandle job1, ref JobHandle job2) { job0.Complete(); job1.Complete(); job2.Complete(); }
        public static void CompleteAll(NativeArray<JobHandle> jobs) { for (int i = 0; i < jobs.Length; i++) jobs[i].Complete(); }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) { job0.Complete(); job1.Complete(); return default; }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) { job0.Complete(); job1.Complete(); job2.Complete(); return default; }
        public static JobHandle CombineDependencies(NativeArray<JobHandle> jobs) { CompleteAll(jobs); return default; }
        public static bool CheckFenceIsDependencyOrDidSyncFence(JobHandle jobHandle, JobHandle dependsOn) => true;

        public bool Equals(JobHandle other) => true;
        public override bool Equals(object obj) => obj is JobHandle;
        public override int GetHashCode() => 0;
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            dependsOn.Complete();
            jobData.Execute();
            return default;
        }
        public static void Run<T>(this T jobData) where T : struct, IJob => jobData.Execute();
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }
        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
        }
    }

    public static class IJobForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, JobHandle dependency) where T : struct, IJobFor
        {
            dependency.Complete();
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }
        public static JobHandle ScheduleParallel<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependency) where T : struct, IJobFor
            => Schedule(jobData, arrayLength, dependency);
        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
        }
    }
}

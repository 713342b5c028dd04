// Stand-in for Unity.Jobs (IJobParallelFor, JobHandle): Schedule runs the job at once on the calling thread.
using System;

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public struct JobHandle : IEquatable<JobHandle>
    {
        // Jobs run to completion when scheduled, so every handle is already complete.
        public void Complete() { }

        public bool Equals(JobHandle other) => true;
        public override bool Equals(object obj) => obj is JobHandle;
        public override int GetHashCode() => 0;
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }
    }
}

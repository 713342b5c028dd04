using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Splines;
using UnityEngine.Splines.Interpolators;

public static class SplineUtils {
    // 高效计算每段的时间消耗
    // 公式：Time = Distance * (1/Speed)
    public static SplineData<float> GenerateTravelTime(Spline spline, SplineData<float> speed, float delta = 1f) {
        var timeData = new SplineData<float> {
            PathIndexUnit = PathIndexUnit.Distance,
        };
        var splineLength = spline.GetLength();
        // Sample spacing is delta times 0.1; a length of 50 with delta 1 gives 500 samples.
        var sampleCount = Mathf.CeilToInt(splineLength / (delta * 0.1f));

        // 1. 准备数据容器 (这些是 Unmanaged，效率极高)
        var distances = new NativeArray<float>(sampleCount, Allocator.TempJob);
        var speeds = new NativeArray<float>(sampleCount, Allocator.TempJob);
        var travelTimes = new NativeArray<float>(sampleCount, Allocator.TempJob);

        // 准备一个 Float 插值器 (假设速度描述的是数值，如果是 Vector 也可以)
        LerpFloat floatInterpolator = default;

        // --- 阶段 A: 采样 (Sampling) ---
        // 遍历弧线，获取每个点的距离和速度
        for (var i = 0; i < sampleCount; i++) {
            // 沿弧线走的距离
            var d = (float)i / (sampleCount - 1) * splineLength;
            distances[i] = d;

            // 获取该处的速度
            speeds[i] = speed.Evaluate(spline, d, PathIndexUnit.Distance, floatInterpolator);
        }

        // 2. 创建 Job 实例
        var job = new TravelTimeJob {
            distances = distances,
            speeds = speeds,
            delta = delta,
            shrinkScale = 0.1f,
            travelTimes = travelTimes,
        };

        // 3. 调度 (Schedule)
        // 第一个参数：Job 数量 (我们有 numSamples 次计算)
        // 第二个参数：Batch Size (累加依赖前一个点，整个范围作为一个批次按顺序执行)
        JobHandle handle = job.Schedule(sampleCount, sampleCount);

        // 4. 等待完成 (Complete)
        // 这会挂起主线程，直到 Job 算完
        handle.Complete();

        // 写入 Spline Data
        for (int i = 0; i < sampleCount; i++) {
            timeData.Add(distances[i], travelTimes[i]);
        }

        // 5. 清理
        distances.Dispose();
        speeds.Dispose();
        travelTimes.Dispose();
        return timeData;
    }
}

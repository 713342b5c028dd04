using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

// 这个 Job 负责计算每个采样点的累计旅行时间
public struct TravelTimeJob : IJobParallelFor {
  // 输入：只读数据
  [ReadOnly] public NativeArray<float> distances;
  [ReadOnly] public NativeArray<float> speeds;
  [ReadOnly] public float delta;
  [ReadOnly] public float shrinkScale;

  // 输出：写入
  public NativeArray<float> travelTimes;

  /// <summary>
  /// Each index reads travelTimes[index - 1], so the whole range must run in order within one
  /// batch.
  /// </summary>
  public void Execute(int index) {
    // 边界情况：第一个点
    if (index == 0) {
      travelTimes[index] = 0;
      return;
    }

    // 获取前一个点的距离和当前点的距离
    var distPrev = distances[index - 1];
    var distCurr = distances[index];
    var deltaDistance = distCurr - distPrev;

    // 获取速度 (通常取中点或后点的速度表示该区间的平均速度)
    var speed = speeds[index];
    // The clamp keeps a stop from dividing by zero but turns it into a very long segment time.
    if (speed < 0.0001f) speed = 0.0001f; // 避免除零

    // 核心计算：时间 = 距离 / 速度
    // 注意：这里的 speed 单位必须是 "每单位长度的变化量" (dSpeed/dLength)
    var deltaTime = deltaDistance / speed;

    // 累加时间：当前总时间 = 上一个总时间 + 这一段的时间
    travelTimes[index] = travelTimes[index - 1] + deltaTime;
  }
}

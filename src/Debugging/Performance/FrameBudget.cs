using UnityEngine;

namespace Debugging.Performance
{
/// <summary>
/// Cooperative frame budget for the main-thread work queues (World.Tasks,
/// aircraft.Controller.Tasks, InjectionTasks).
///
/// The aim is to not stall the main thread for more than 50ms (~20HZ) per frame.
///
/// <see cref="FrameBudgetPump"/> snapshots the PREVIOUS frame's
/// Time.unscaledDeltaTime into <see cref="Exhausted"/> at the very start of its
/// execution order (-10000), so by the time the per-frame drain queues run, the
/// flag reflects how long the previous frame took: a frame over
/// <see cref="ThresholdMs"/> (e.g. a pathfinding or spline-gen spike) makes every
/// queue drain stop early for the next frame.
///
/// <para>
/// Some work runs BEFORE the pump in the same execution order (e.g. InjectionManager.Update
/// at order -10000), so the very first work of the frame isn't budget-gated; only drains
/// queues that consult <see cref="Exhausted"/> stop early, mid-iteration, and the
/// leftover items stay enqueued for the next frame.
/// </para>
///
/// <para>
/// The flag never stays set for more than <see cref="MaxConsecutiveSkips"/> frames in a
/// row: once the cap is reached, <see cref="BeginFrame"/> clears it even if the frame was
/// over threshold, so the queues always get to do real work again. Without this cap a
/// constant multi-task backlog could keep every frame skipping and the queues would
/// never drain.
/// </para>
/// </summary>
public static class FrameBudget
{
    /// <summary>
    /// Frame duration in milliseconds above which the following frame's queue drains
    /// are asked to stop early.
    /// </summary>
    public static float ThresholdMs = 50f;

    /// <summary>
    /// Cap on back-to-back budget-gated frames. Three consecutive gated frames already
    /// defer a burst across several frames instead of letting the whole drain land together.
    /// </summary>
    public static int MaxConsecutiveSkips = 3;

    /// <summary>
    /// True for a frame following one that took longer than <see cref="ThresholdMs"/>,
    /// as long as fewer than <see cref="MaxConsecutiveSkips"/> frames in a row have
    /// already been gated.
    /// </summary>
    public static bool Exhausted { get; private set; }

    /// <summary>
    /// How many drain-gated frames in a row the current streak has reached
    /// (at most <see cref="MaxConsecutiveSkips"/>).
    /// </summary>
    public static int ConsecutiveSkips { get; private set; }

    /// <summary>
    /// How many frames the queues were asked to make a drain-skipping frame since the
    /// last <see cref="Reset"/>. Unlike <see cref="Exhausted"/> (a per-frame flag that
    /// may read false again by the time anything samples it) this accumulates, so
    /// the field logger's CSV can show HOW OFTEN queues get deferred instead of only the
    /// single frame that happens to have <see cref="Exhausted"/> set at sample time.
    /// </summary>
    public static int TotalSkipsSinceReset { get; private set; }

    /// <summary>
    /// How many over-threshold spike frames the cap has ALLOWED through since the last
    /// <see cref="Reset"/>: the cap only asks for a drain-skip below
    /// <see cref="MaxConsecutiveSkips"/> consecutive spike frames (a longer spike run
    /// still skips its first few frames, it just stops deferring once the cap is hit),
    /// so a field aggregate reads it together with <see cref="TotalSkipsSinceReset"/> to
    /// see queues starving instead of a 400ms spike frame looking identical to a clean one.
    /// </summary>
    public static int StarvationEventsSinceReset { get; private set; }

    /// <summary>
    /// Called exactly once per frame by <see cref="FrameBudgetPump"/>, BEFORE any
    /// queue is drained. Latches the PREVIOUS frame's measured duration into the budget
    /// flag for the queues that run after this point.
    ///
    /// <para>
    /// The flag is capped, not sticky: a spiking frame sets it, but after
    /// <see cref="MaxConsecutiveSkips"/> gated frames in a row it is cleared here even if
    /// the frame was over threshold. This is what keeps the queues FLOWING under
    /// back-to-back spike frames instead of compounding them.
    /// </para>
    /// </summary>
    public static void BeginFrame(float lastFrameMs)
    {
        // The comparison is strictly greater than: a frame of exactly ThresholdMs counts as within
        // budget.
        bool thresholdExceeded = lastFrameMs > ThresholdMs;
        // With the cap at 3, a run of 5 spike frames gates the next 3 frames, counts the 4th as
        // starvation, and then starts a new streak on the 5th.
        if (thresholdExceeded && ConsecutiveSkips < MaxConsecutiveSkips)
        {
            Exhausted = true;
            ConsecutiveSkips++;
            TotalSkipsSinceReset++;
            // Returning early leaves the streak counter running; only a clean or capped frame
            // resets it.
            return;
        }
        if (thresholdExceeded)
        {
            // Over threshold and over the cap: a starvation event the aggregate should
            // count, otherwise it would read like a clean frame.
            StarvationEventsSinceReset++;
        }
        // Both a clean frame and a capped spike frame end the streak, so a capped spike frame also
        // gives the queues one full frame.
        Exhausted = false;
        ConsecutiveSkips = 0;
    }

    /// <summary>
    /// Returns the static class to its initial state.
    /// </summary>
    public static void Reset()
    {
        Exhausted = false;
        ConsecutiveSkips = 0;
        TotalSkipsSinceReset = 0;
        StarvationEventsSinceReset = 0;
    }
}

/// <summary>
/// Tiny MonoBehaviour that exists only to run <see cref="FrameBudget.BeginFrame"/>
/// first thing every frame (execution order -10000).
/// Auto-spawned by [RuntimeInitializeOnLoadMethod] so no scene has to be edited.
/// </summary>
[DefaultExecutionOrder(-10000)]
public class FrameBudgetPump : MonoBehaviour
{
    /// <summary>
    /// AfterSceneLoad runs once per app start, and DontDestroyOnLoad keeps the single pump alive
    /// across scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void AutoSpawn()
    {
        var go = new GameObject("[FrameBudgetPump]");
        DontDestroyOnLoad(go);
        go.AddComponent<FrameBudgetPump>();
    }

    private void Update()
    {
        if (!Application.isPlaying) return;
        // Unscaled delta is used so that pausing or changing the time scale does not hide real
        // frame stalls.
        FrameBudget.BeginFrame(Time.unscaledDeltaTime * 1000f);
    }
}
}

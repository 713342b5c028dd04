/*
 * Extension helpers of three kinds: integer rounding to fixed steps, copying a Vector3 or Color
 * with selected components replaced, and adapting a Task into a Unity coroutine. The coroutine
 * adapters poll the task once per frame and rethrow its failure.
 */
using System.Collections;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using UnityEngine;

public static class ExtensionMethods
{
    /// <summary>
    /// Mathf.Round sends exact halves to the even integer, so for example 12.5 / 5 = 2.5 gives 2,
    /// which returns 10.
    /// </summary>
    public static int RoundToNearestFive(this int i)
    {
        return (int)Mathf.Round(i / 5f) * 5;
    }
    public static int RoundToNearestTen(this int i)
    {
        // Halves go to the even multiple: 25 gives 20, while 35 gives 40.
        return (int)Mathf.Round(i / 10f) * 10;
    }
    public static int RoundUpToNearestTen(this int i)
    {
        // Any remainder rounds up: 41 gives 50, and 40 stays 40.
        return Mathf.CeilToInt(i / 10f) * 10;
    }
    public static int RoundToNearestHundred(this int i)
    {
        return (int) Mathf.Round(i / 100f) * 100;
    }
    public static int RoundToNearestFiveHundred(this int i)
    {
        return (int)Mathf.Round(i / 500f) * 500;
    }
    public static int RoundUpToNearestFiveHundred(this int i)
    {
        return Mathf.CeilToInt(i / 500f) * 500;
    }

    /// <summary>
    /// Uses the integer remainder, and halves go down: 1500 gives 1000, while 1501 gives 2000.
    /// </summary>
    public static int RoundToNearestThousand(this int x)
    {
        int fraction = x % 1000;

        if (fraction> 500)
            return x + (1000 - fraction);
        else
            return x - fraction;
    }

    /// <summary>
    /// Adds what is missing to reach the next thousand: 1001 gives 2000, and 3000 is returned
    /// unchanged.
    /// </summary>
    public static int RoundUpToNearestThousand(this int x)
    {
        int fraction = x % 1000;

        if (fraction != 0)
            return x + (1000 - fraction);
        else
            return x;
    }

    public static bool HasNaN(this Vector3 v)
    {
        return float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z);
    }

    /// <summary>
    /// Any argument left null keeps the original component, so v.ReturnWith(y: 0) flattens only the
    /// height.
    /// </summary>
    public static Vector3 ReturnWith(this Vector3 vector, float? x = default, float? y = default, float? z = default)
    {
        return new Vector3(x.GetValueOrDefault(vector.x), y.GetValueOrDefault(vector.y), z.GetValueOrDefault(vector.z));
    }

    public static Color ReturnWith(this Color color, float? r = default, float? g = default, float? b = default, float? a = default)
    {
        return new Color(r.GetValueOrDefault(color.r), g.GetValueOrDefault(color.g), b.GetValueOrDefault(color.b), a.GetValueOrDefault(color.a));
    }

    /// <summary>
    /// Yields null each frame until the task completes. A faulted task rethrows from the iterator,
    /// a cancelled one ends without calling resultHandler, and only a successful one passes
    /// task.Result on.
    /// </summary>
    public static IEnumerator AsCoroutine<T>(this Task<T> task, System.Action<T> resultHandler = null)
    {
        while (!task.IsCompleted)
            yield return null;

        if (task.IsFaulted)
        {
            // When flattening leaves exactly one exception, the task's direct inner exception is
            // rethrown instead of the AggregateException wrapper.
            var ex = task.Exception?.Flatten().InnerExceptions.Count == 1 ? task.Exception.InnerException : task.Exception;
            // ExceptionDispatchInfo keeps the original stack trace; the exception surfaces from
            // MoveNext to whatever is stepping this coroutine.
            ExceptionDispatchInfo.Capture(ex ?? task.Exception).Throw();
            yield break;
        }

        // Reading Result on a cancelled task would throw, so the coroutine ends quietly here.
        if (task.IsCanceled)
            yield break;

        resultHandler?.Invoke(task.Result);
    }

    /// <summary>
    /// Same polling and rethrow rules as the generic version, but on success it only calls
    /// onCompleted.
    /// </summary>
    public static IEnumerator AsCoroutine(this Task task, System.Action onCompleted = null)
    {
        while (!task.IsCompleted)
            yield return null;

        if (task.IsFaulted)
        {
            var ex = task.Exception?.Flatten().InnerExceptions.Count == 1 ? task.Exception.InnerException : task.Exception;
            ExceptionDispatchInfo.Capture(ex ?? task.Exception).Throw();
            yield break;
        }

        if (task.IsCanceled)
            yield break;

        onCompleted?.Invoke();
    }
}

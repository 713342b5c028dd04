/*
 * Hands out SplineContainer objects from a stack of deactivated ones, creating new GameObjects
 * when the stack is empty. Returned containers are cleared, renamed and deactivated before going
 * back on the stack. RentCount and ReturnCount count calls, and ClearAll destroys only containers
 * currently in the pool, not rented ones.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

/// <summary>
/// Pools SplineContainer + FlightSplineUpdater GameObjects to avoid AddComponent/Destroy GC spikes.
/// </summary>
public class SplineContainerPool
{
    private readonly Stack<SplineContainer> available = new Stack<SplineContainer>(32);
    private readonly Transform poolParent;
    private readonly CommonData commonData;

    public int RentCount { get; private set; }
    public int ReturnCount { get; private set; }
    public int AvailableCount => available.Count;

    public SplineContainerPool(Transform parent, CommonData commonData)
    {
        poolParent = parent;
        this.commonData = commonData;
    }

    public SplineContainer Get(string name)
    {
        RentCount++;
        SplineContainer sc;
        if (available.Count > 0)
        {
            sc = available.Pop();
            // A pooled object destroyed elsewhere compares equal to null through Unity's
            // overloaded ==, so a fresh one replaces it.
            if (sc == null || sc.gameObject == null)
            {
                sc = CreateNew(name);
            }
            else
            {
                sc.gameObject.SetActive(true);
                sc.gameObject.name = name;
                // Reused containers resync their FlightSplineUpdater with the current CommonData,
                // as CreateNew does for new ones.
                if (commonData != null)
                {
                    var updater = sc.GetComponent<FlightSplineUpdater>();
                    if (updater != null)
                        updater.Sync(commonData, sc);
                }
            }
        }
        else
        {
            sc = CreateNew(name);
        }

        // Clearing on every path means callers always receive an empty spline.
        sc.Spline.Clear();
        return sc;
    }

    public void Return(SplineContainer container)
    {
        // Null or destroyed containers are ignored and do not raise ReturnCount.
        if (container == null || container.gameObject == null) return;
        ReturnCount++;

        container.Spline.Clear();
        container.gameObject.name = "Spline_(pooled)";
        container.gameObject.SetActive(false);
        available.Push(container);
    }

    public void ClearAll()
    {
        while (available.Count > 0)
        {
            var sc = available.Pop();
            if (sc != null && sc.gameObject != null)
                Object.Destroy(sc.gameObject);
        }
    }

    private SplineContainer CreateNew(string name)
    {
        var go = new GameObject(name);
        if (poolParent != null)
            go.transform.SetParent(poolParent);

        var sc = go.AddComponent<SplineContainer>();
        // A FlightSplineUpdater is added only when CommonData was supplied.
        if (commonData != null)
        {
            var updater = go.AddComponent<FlightSplineUpdater>();
            updater.Sync(commonData, sc);
        }

        return sc;
    }
}

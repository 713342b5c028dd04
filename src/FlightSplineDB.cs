/*
 * Keeps a list of FlightSpline references that callers add and remove; Clear empties the list
 * without clearing the splines themselves.
 */
using System.Collections.Generic;
using UnityEngine;

public class FlightSplineDB : Singleton<FlightSplineDB>
{
    List<FlightSpline> splines = new();

    public void AddSpline(FlightSpline spline)
    {
        splines.Add(spline);
    }

    public void RemoveSpline(FlightSpline spline)
    {
        splines.Remove(spline);
    }

    public void Clear()
    {
        splines.Clear();
    }
}

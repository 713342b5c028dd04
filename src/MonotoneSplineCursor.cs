/*
 * Evaluates positions and knot indices along an open spline for non-decreasing queries, resuming
 * the walk over curves where the last query stopped. Both methods share curveIndex and start, the
 * distance where the current curve begins; closed splines and queries below that method's previous
 * value use the full library lookup instead.
 */
using System;

using Unity.Mathematics;

using UnityEngine.Splines;



public struct MonotoneSplineCursor {



  private readonly Spline spline;

  private readonly float length;

  private readonly int curveCount;



  private int curveIndex;

  private float start;

  private float lastT;

  private float lastDistance;



  public MonotoneSplineCursor(Spline spline) {

    this.spline = spline;

    // Total arc length; it stays zero with fewer than two knots, so every distance then scales to
    // zero.
    length = spline.Count > 1 ? spline.GetLength() : 0f;

    curveCount = math.max(0, spline.Count - 1);

    curveIndex = 0;

    start = 0f;

    // Negative infinity makes the first query of each method take the incremental path.
    lastT = float.NegativeInfinity;

    lastDistance = float.NegativeInfinity;

  }



  public float3 EvaluatePosition(float t) {

    if (spline == null || spline.Count < 1) {

      return new float3(float.PositiveInfinity);

    }



    if (spline.Count == 1) {

      return CurveUtility.EvaluatePosition(spline.GetCurve(0), 0f);

    }



    if (spline.Closed || t < lastT) {

      return SplineUtility.EvaluatePosition(spline, t);

    }



    lastT = t;

    float distance = math.clamp(t, 0f, 1f) * length;

    while (curveIndex < curveCount) {

      float curveLength = spline.GetCurveLength(curveIndex);

      // Example: curves of length 4 and 6 at distance 5: curve 0 fails, start becomes 4, and curve
      // 1 matches at local distance 1.
      if (distance <= start + curveLength) {

        float curveT = spline.GetCurveInterpolation(curveIndex, distance - start);

        return CurveUtility.EvaluatePosition(spline.GetCurve(curveIndex), curveT);

      }



      start += curveLength;

      curveIndex += 1;

    }



    // Reached once the walk has passed every curve, for instance through rounding at t = 1;
    // returns the last curve's end.
    return CurveUtility.EvaluatePosition(spline.GetCurve(curveCount - 1), 1f);

  }



  public float DistanceToKnotUnit(float d) {
    if (spline == null || spline.Count <= 1f) {
      return 0;
    }

    if (spline.Closed || d < lastDistance) {
      return spline.ConvertIndexUnit(d, PathIndexUnit.Distance, PathIndexUnit.Knot);
    }

    lastDistance = d;

    float t = math.clamp(length > 0f ? d / length : (float) 0, (float) 0, (float) 1);
    float distance = math.clamp(t, 0f, 1f) * length;
    if (distance < start) {
      return spline.ConvertIndexUnit(d, PathIndexUnit.Distance, PathIndexUnit.Knot);
    }

    while (curveIndex < curveCount) {
      float curveLength = spline.GetCurveLength(curveIndex);
      if (distance <= start + curveLength) {
        // Curve index plus the curve's interpolation at the distance within it.
        return curveIndex + spline.GetCurveInterpolation(curveIndex, distance - start);
      }

      start += curveLength;
      curveIndex += 1;
    }

    return curveCount;
  }
}

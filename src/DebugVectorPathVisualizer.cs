/*
 * Each frame, in edit mode as well, builds a list of points that runs from a local zero point
 * through a gate placed baseDist ahead on z and ends at the origin transform. The origin's side
 * and distance pick one of several quadrant helpers, and each helper appends corner points to
 * segments. The finished local list is then rotated about the world origin by destinationHeading
 * plus 180 degrees into outputSegments. GizmoColoBlock is a separate helper that scopes Gizmos
 * colors.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class DebugVectorPathVisualizer : MonoBehaviour
{
    /// <summary>
    /// When false, origins behind the gate never take the Quadrant4 route and the z-distance test
    /// is skipped, so the choice is only between Quadrant3 and Quadrant6.
    /// </summary>
    [SerializeField]
    private bool includeQuadrant4 = true;
    [SerializeField]
    private float baseDist = 8f;
    [SerializeField]
    private float gateDist = 10f;
    /// <summary>
    /// Sideways offset, signed by Sign, used for the lateral points added in Quadrant3, Quadrant4
    /// and Quadrant6.
    /// </summary>
    [SerializeField]
    private float width = 6f;
    [SerializeField]
    private float destinationHeading;

    [SerializeField]
    private Transform origin;

    [SerializeField]
    private Vector3 gate;

    [SerializeField]
    private Vector3 gateOffset;

    private Vector3 fromTargetOffsetToOrigin;
    private Vector3 fromTargetToOrigin;
    private float frontBackDot;
    private float leftRightDot;

    List<Vector3> outputSegments = new List<Vector3>();
    List<Vector3> segments = new List<Vector3>();

    /// <summary>
    /// -1 when the origin lies on the negative-x side; 1 otherwise, including x exactly 0.
    /// </summary>
    private int Sign
    {
        get
        {
            if (leftRightDot < 0f) return -1;
            else return 1;
        }
    }

    private void Update()
    {
        // Rebuilt from baseDist and gateDist every frame, so values typed into the gate and
        // gateOffset fields are overwritten.
        gate = new Vector3(0, 0, baseDist);
        gateOffset = new Vector3(0, 0, gateDist);

        float conformableAngle = 30f;

        float widthSampleXMargin = 6;
        float sampleZMargin = 10;

        float xDistFromCentre = Mathf.Abs(origin.position.x);
        float zDist = Mathf.Abs(origin.position.z);

        fromTargetOffsetToOrigin = (origin.position - gate).normalized;
        // An origin exactly at zero gives a zero vector, so both dot products are 0, which counts
        // as behind and as the positive side.
        fromTargetToOrigin = origin.position.normalized;
        //? start -> base -> gate -> x
        #region Debug SPline
        segments.Clear();


        // The start point and the gate are each optional; when either distance is not above zero,
        // that point is left out and the path begins with the next point added.
        if (baseDist > 0)
        {
            segments.Add(Vector3.zero);
        }

        if (gateDist > 0)
        {
            segments.Add(gate);
        }
        #endregion
        //Found via Dot

        frontBackDot = Vector3.Dot(Vector3.forward, fromTargetToOrigin);
        leftRightDot = Vector3.Dot(Vector3.right, fromTargetToOrigin);

        // An origin ahead (positive z), or any origin when includeQuadrant4 is off, goes through
        // the z and x margin tests; an origin behind with includeQuadrant4 on takes Quadrant4.
        if (frontBackDot > 0 || !includeQuadrant4)
        {
            if (zDist > sampleZMargin && includeQuadrant4) //quadrant 1 or 2
            {
                // An origin within 30 degrees of straight ahead of the gate is joined by a single
                // direct leg; a wider angle adds a corner first.
                if (Vector3.Angle(Vector3.forward, fromTargetOffsetToOrigin) < conformableAngle)
                {
                    Quadrant1(this.origin.position);
                }
                else
                {
                    Quadrant2(this.origin.position);
                }
            }
            else if (xDistFromCentre > widthSampleXMargin)
            {
                Quadrant3(this.origin.position);
            }
            else
            {
                Quadrant6(this.origin.position);
            }
        }
        else
        {
            Quadrant4();
        }

        // Create Segment Objects
        GameObject tempParent = new GameObject("PARENT");
        tempParent.transform.position = Vector3.zero;
        for (int i = 0; i < segments.Count; i++)
        {
            GameObject nobj = new GameObject(string.Format("Segment {0}", i + 1));
            nobj.transform.SetParent(tempParent.transform, true);
            nobj.transform.position = segments[i];
        }
        // The parent sits at the world origin, so rotating it swings every child position about
        // the y axis through zero.
        Quaternion r = Quaternion.Euler(0, destinationHeading + 180f, 0);
        tempParent.transform.rotation = r;
        outputSegments.Clear();
        // Children enumerate in sibling order, which follows creation order, so outputSegments
        // keeps the order of segments.
        foreach (Transform t in tempParent.transform)
        {
            outputSegments.Add(t.position);
        }
        // DestroyImmediate is used because Destroy cannot be called in edit mode, where this
        // Update also runs.
        DestroyImmediate(tempParent.gameObject);
    }


    #region Quadrant Functions
    private void Quadrant1(Vector3 samplePos)
    {
        segments.Add(samplePos);
    }

    private void Quadrant2(Vector3 samplePos)
    {
        float zOrigin = samplePos.z;
        float difference = zOrigin - gate.z;
        //120 = 60 * 2
        //(√3/2)(2x) = x√3
        //, .5 (2x)
        float getAngleSegment = 1.73f * Sign;
        // For example, with the origin at z 18, gate z 8 and Sign 1, the difference 10 divided by
        // 1.73 (about √3) gives x ≈ 5.78, so the corner (5.78, 0, 18) is added before the origin.
        float quotient = difference / getAngleSegment;
        segments.Add(new Vector3(quotient, 0f, zOrigin));
        segments.Add(samplePos);
    }

    private void Quadrant3(Vector3 samplePos)
    {
        // For example, with width 6, gateDist 10, baseDist 8 and Sign 1, this adds (1.16, 0, 10)
        // and (6, 0, 10) before samplePos.
        Quadrant2(new Vector3(width * Sign, 0f, gateOffset.z));
        segments.Add(samplePos);
    }

    private void Quadrant4()
    {
        // For an origin behind, this adds the Quadrant3 corner, the lateral point at gateOffset z,
        // the lateral point at z 0, and then the origin.
        Vector3 offsetFromGate = new Vector3(width * Sign, 0f, 0f);
        Quadrant3(offsetFromGate);
        segments.Add(origin.position);
    }

    private void Quadrant6(Vector3 samplePos)
    {
        // Keeps the origin's z but moves x out to the signed width, giving a lateral leg alongside
        // the gate before the origin itself is added.
        samplePos = new Vector3(width * Sign, 0f, samplePos.z);
        Quadrant3(samplePos);
        segments.Add(origin.position);
    }
    #endregion
}

/// <summary>
/// Scopes a Gizmos color inside a using block: the constructor saves the current color and applies
/// the new one, and Dispose puts the saved color back, so nested blocks unwind in order.
/// </summary>
public class GizmoColoBlock : System.IDisposable
{
    private Color cache;

    public GizmoColoBlock(Color color)
    {
        cache = Gizmos.color;
        Gizmos.color = color;
    }

    public void Dispose()
    {
        Gizmos.color = cache;
    }
}

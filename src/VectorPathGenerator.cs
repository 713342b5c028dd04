using System.Collections.Generic;
using UnityEngine;

public class VectorPathGenerator : MonoBehaviour
{
    [SerializeField] private PathGenerationEvent onReturnVectorPath;
    [SerializeField] private CommonData commonData;

    const float angle = 30; // Degrees from north (image left) we'll dogleg for R quadrant

    // In Degrees, Magnitude & direction = 1
    // Imagine the world rotated by this amount, where screen-left = north & screen-up = east
    Vector3 originWorking;
    Vector3 destOffsetBase;
    Vector3 destOffsetExtended;
    Vector3 fromTargetOffsetToOrigin;
    Vector3 fromTargetToOrigin;
    List<Vector3> segments = new();

    float finalLegDist;
    float baseLegDist;

    float totalLength = 0.0f; // Nautical Miles

    // Quadrant Testing Values
    float frontBackDot;  // Are we in front or behind the airport? 1 = in front of airport, -1 = behind the airport
    float leftRightDot; // Are we to the left of right of the airport? 1 = to the right of airport, -1 = the left of airport, 0 = same ______ as the airport

    int Sign =>  leftRightDot < 0 ? -1 : 1;

    // optionally append the base->final segment to the path (does not apply to holds)
    bool includeQuadrant4 = false;
    /// <summary>
    /// Works in a frame centered on destPos and rotated by -heading, so +z runs outbound along the
    /// final course. The quadrant is chosen from the origin's position in that frame, segments are
    /// built there, and they are turned back into world space. The first waypoint is destPos when
    /// finalLegDist is over zero, and the second is then flagged as the IF and final.
    /// </summary>
    public List<Waypoint> GenerateVectorPath(string vectorName,
        Vector3 originPos,
        Vector3 destPos,
        float heading,
        float finalLegDist,
        float angleLegDist,
        float baseLegDist,
        bool includeQuadrant4,
        bool cullBaseLegIfBehind,
        float requiredFinalLegDist = 0.0f)
    {
        // Nautical Miles
        this.finalLegDist = finalLegDist;
        this.baseLegDist = baseLegDist;
        this.includeQuadrant4 = includeQuadrant4;

        GameObject parentTransform = new GameObject("PARENT");
        parentTransform.transform.position = destPos;
        Quaternion rotation = Quaternion.Euler(0, heading, 0);
        parentTransform.transform.rotation = rotation;

        GameObject originTransform = new GameObject("Origin Transform");
        originTransform.transform.SetParent(parentTransform.transform, true);
        originTransform.transform.position = originPos;

        // Resetting the parent while the child keeps world space is the point: the child's new
        // world position is originPos in the destination-relative, heading-aligned frame.
        parentTransform.transform.position = Vector3.zero;
        parentTransform.transform.rotation = Quaternion.identity;

        originWorking = originTransform.transform.position;
        fromTargetToOrigin = originWorking.normalized;
        frontBackDot = Vector3.Dot(Vector3.forward, fromTargetToOrigin);
        leftRightDot = Vector3.Dot(Vector3.right, fromTargetToOrigin);

        // Behind the airport the final leg is cut to requiredFinalLegDist, never below zero.
        if (cullBaseLegIfBehind && frontBackDot < 0)
        {
            this.finalLegDist = Mathf.Max(0, requiredFinalLegDist);
        }

        Destroy(parentTransform);

        // The angled leg is measured from the destination, past the end of the final leg.
        angleLegDist = this.finalLegDist + angleLegDist;

        // Convert from nautical miles to meters
        destOffsetBase = new Vector3(0.0f, 0.0f, TransformUtilities.NauticalMilesToMeters(this.finalLegDist));

        // Convert from nautical miles to meters
        destOffsetExtended = new Vector3(0.0f, 0.0f, TransformUtilities.NauticalMilesToMeters(angleLegDist));

        // Absolute values so both sides use the same tests.
        float xDist = Mathf.Abs(originWorking.x);
        float zDist = Mathf.Abs(originWorking.z);

        fromTargetOffsetToOrigin = (originWorking - destOffsetBase).normalized;

        segments.Clear();

        if(this.finalLegDist > 0)
        {
            segments.Add(Vector3.zero);
        }

        if (angleLegDist > 0)
        {
            segments.Add(destOffsetBase);
        }

        if (frontBackDot > 0.0)
        {
            // Front Of Airport

            if (zDist > TransformUtilities.NauticalMilesToMeters(angleLegDist))  // X nm north of our seperation line (x axis) our protracted y axis
            {
                // Quadrants 1 & 2
                if (Vector3.Angle(Vector3.forward, fromTargetOffsetToOrigin) < angle)
                {
                    Quadrant1(originWorking);
                }
                else
                {
                    Quadrant2(originWorking);
                }
            }
            else // Below our Quadrant 1 & 2 Delineation Line
            {
                // The 6 nm cutoff is fixed and does not scale with baseLegDist.
                if (xDist > TransformUtilities.NauticalMilesToMeters(6.0f) || !includeQuadrant4)
                { // 2x as far from the airport as the base leg (don't dogleg inside the base leg)
                    Quadrant3(originWorking);
                }
                else
                {
                    Quadrant5(originWorking);
                }
            }
        }
        else // Below the x-axis
        {
            if(includeQuadrant4)
            {
                Quadrant4();
            }
            else
            {
                Quadrant3(originWorking);
            }
        }

        parentTransform = new GameObject("PARENT");
        parentTransform.transform.position = Vector3.zero;

        for (int i = 0; i < segments.Count; i++)
        {
            GameObject childObj = new GameObject($"Segment {i + 1}");
            childObj.transform.SetParent(parentTransform.transform, true);
            childObj.transform.position = segments[i];
        }

        rotation = Quaternion.Euler(0, heading, 0);
        parentTransform.transform.position = destPos;
        parentTransform.transform.rotation = rotation;

        List<Vector3> offsets = new List<Vector3>();
        foreach (Transform child in parentTransform.transform)
        {
            offsets.Add(child.position);
        }

        Destroy(parentTransform.gameObject);

        List<Waypoint> wpts = new List<Waypoint>();

        int index = 0;

        foreach (Vector3 position in offsets)
        {
            WorldPosition wppos = new WorldPosition(TransformUtilities.InverseTransformCoord(position, commonData.PlayerData), commonData.PlayerData);
            Waypoint wpt = new Waypoint(wppos, false);
            wpt.SetVectorName(vectorName, index);
            
            if(this.finalLegDist > 0 && index == 1)
            {
                wpt.isIF = true;
                wpt.isFinal = true;
            }
            
            wpts.Add(wpt);

            index++;
        }
        return wpts;
    }

    private void Quadrant1(Vector3 samplePos)
    {
        segments.Add(samplePos);
    }

    private void Quadrant2(Vector3 samplePos)
    {
        float oldPosZ = samplePos.z;
        float distance = oldPosZ - destOffsetBase.z;
        // 1.73 is about tan 60°, so the dogleg point's x is the z distance past the final-leg end
        // divided by 1.73, on the origin's side. Example: 1730 m beyond gives x of 1000 m. The
        // constructor puts this value in x despite its name.
        float newX = 1.73f * Sign;

        float newZ = distance / newX;
        segments.Add(new Vector3(newZ, 0.0f, oldPosZ));
        segments.Add(samplePos);
    }

    private void Quadrant3(Vector3 samplePos)
    {
        // Quadrant 3: Off to the base leg of the pattern is getting long.

        Quadrant2(new Vector3(TransformUtilities.NauticalMilesToMeters(baseLegDist) * Sign, 0.0f, destOffsetExtended.z));
        segments.Add(samplePos);
    }

    private void Quadrant4()
    {
        // Builds the base-leg turn at the runway's z, then the standard pattern, then flies from
        // the origin.
        Vector3 offset = new Vector3(TransformUtilities.NauticalMilesToMeters(baseLegDist) * Sign, 0.0f, 0.0f);
        Quadrant3(offset);
        segments.Add(originWorking);
    }

    private void Quadrant5(Vector3 samplePos)
    {
        // Keeps the origin's z but moves x out to the base-leg distance.
        samplePos = new Vector3(TransformUtilities.NauticalMilesToMeters(baseLegDist) * Sign, 0.0f, samplePos.z);
        Quadrant3(samplePos);
        segments.Add(originWorking);
    }

    private void OnEnable()
    {
        onReturnVectorPath.OnEvent += GenerateVectorPath;
    }

    private void OnDisable()
    {
        onReturnVectorPath.OnEvent -= GenerateVectorPath;
    }
}

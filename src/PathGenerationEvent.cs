/*
 * ScriptableObject request channel that asks a subscriber to build a waypoint list from an origin
 * to a destination at a heading. Leg lengths, includeQuadrant4, culling and the required final-leg
 * distance default to the same values on the delegate and on Invoke.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Path Generation Event")]
public class PathGenerationEvent : ScriptableObject
{
    public delegate List<Waypoint> EventHandler(string vectorName, Vector3 originPos, Vector3 destPos, float heading, float finalLegDist = 8f, float angleLegDist = 2f, float baseLegDist = 6f, bool includeQuadrant4 = true, bool cullFinalLegIfBehind = true, float requiredFinalLegDist = 0f);
    public event EventHandler OnEvent;

    public List<Waypoint> Invoke(string vectorName, Vector3 originPos, Vector3 destPos, float heading, float finalLegDist = 8f, float angleLegDist = 2f, float baseLegDist = 6f, bool includeQuadrant4 = true, bool cullFinalLegIfBehind = true, float requiredFinalLegDist = 0f)
    {
        // With no subscriber an empty list is returned instead of null; with several subscribers
        // only the last handler's list comes back.
        return OnEvent?.Invoke(vectorName, originPos, destPos, heading, finalLegDist, angleLegDist, baseLegDist, includeQuadrant4, cullFinalLegIfBehind, requiredFinalLegDist) ?? new List<Waypoint>();
    }
}

/*
 * ScriptableObject request channel that asks a subscriber for a list of transforms built from a
 * runway's start and end positions and a width value.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Runway Turnaround Generation Event")]
public class RunwayBacktrackGenerationEvent : ScriptableObject
{
    public delegate List<Transform> EventHandler(Vector3 runwayStartPos, Vector3 runwayEndPos, float runwayWidthFt);
    public event EventHandler OnEvent;

    public List<Transform> Invoke(Vector3 runwayStartPos, Vector3 runwayEndPos, float runwayWidthFt)
    {
        // Returns an empty list rather than null when nothing is subscribed.
        return OnEvent?.Invoke(runwayStartPos, runwayEndPos, runwayWidthFt) ?? new List<Transform>();
    }
}

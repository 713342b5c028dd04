/*
 * Holds inspector-set options for a vector path setup, with no behaviour of its own: a runway
 * heading of 0–359, airplane and airport transforms, shared data, three toggles, final, angle and
 * base leg distances of 0–20 defaulting to 8, 2 and 2, and a waypoint list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Debugging
{
    public class DebugVectorPathTester : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] bool updateInRealTime;

        [SerializeField] bool includeQuadrant4;
        [SerializeField] bool cullFinalLegIfBehind;

        [Header("Angle")]
        [Range(0, 359)]
        [SerializeField] float runwayHeading;

        [Header("References")]
        [SerializeField] Transform airplane;
        [SerializeField] Transform airport;
        [SerializeField] CommonData commonData;

        [Header("Distances")]
        [SerializeField] [Range(0, 20)] float finalLegDist = 8;
        [SerializeField] [Range(0, 20)] float angleLegDist = 2;
        [SerializeField] [Range(0, 20)] float baseLegDist = 2;

        List<Waypoint> segmentResults = new List<Waypoint>();
    }
}

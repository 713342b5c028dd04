/*
 * Positions and scales a turnaround marker rig at a runway end when the backtrack event fires.
 * ReturnTurnaroundPoints places this object at the runway start, turns it to face back along the
 * runway, scales circleScaler by the clamped width, and returns the configured turnaround
 * Transforms. Its gizmos draw those points as a closed loop and the circle at circlePivot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class RunwayBacktrackGenerator : MonoBehaviour
{
    [SpaceAttribute]
    [SerializeField] private List<Transform> turnaroundPoints = new List<Transform>();
    [SerializeField] private Transform circlePivot;
    [SerializeField] private Transform circleScaler;
    [SerializeField] private bool drawPoints = true;
    [SerializeField] private RunwayBacktrackGenerationEvent onGenerateRunwayBacktrackPoints;

    [SerializeField] private Transform debugRunwayStart;
    [SerializeField] private Transform debugRunwayEnd;
    [SerializeField] private float debugRunwayWidthFt = 46.84045f;

    const float minFeetClamp = 30f;
    const float maxFeetClamp = 60f;

    public List<Transform> ReturnTurnaroundPoints(Vector3 runwayStartPos, Vector3 runwayEndPos, float runwayWidthFt)
    {
        // Width is clamped to 30–60 ft and scaled against 60 ft. For example, 46.84045 ft gives a
        // scale of about 0.78, and a 20 ft runway is raised to 30 ft, giving 0.5.
        runwayWidthFt = Mathf.Clamp(runwayWidthFt, minFeetClamp, maxFeetClamp);
        const float referenceWidthFt = maxFeetClamp;
        // The look direction is negated, so forward points from the runway end back toward the
        // start.
        Quaternion alignment = Quaternion.LookRotation(-(runwayEndPos - runwayStartPos).normalized, Vector3.up);
        transform.position = runwayStartPos;
        transform.rotation = alignment;
        float scaleAmount = runwayWidthFt / referenceWidthFt;
        circleScaler.localScale = Vector3.one * scaleAmount;

        // The new list holds the same Transform objects, not position snapshots, so callers read
        // positions at the time they use them.
        return turnaroundPoints.ToList();
    }

    private void TestAlignToDebug()
    {
        if (!debugRunwayStart)
        { 
            return; 
        }
        if (!debugRunwayEnd)
        {
            return;
        }
        ReturnTurnaroundPoints(debugRunwayStart.position, debugRunwayEnd.position, debugRunwayWidthFt);
    }

    private void ResetDebugAlign()
    {
        transform.position = Vector3.zero;
        transform.rotation = Quaternion.identity;
        circlePivot.localPosition = Vector3.zero;
        circleScaler.localScale = Vector3.one;
    }

    private void OnEnable()
    {
        // Subscribing in OnEnable and removing in OnDisable means a disabled generator does not
        // answer the event.
        onGenerateRunwayBacktrackPoints.OnEvent += ReturnTurnaroundPoints;
    }

    private void OnDisable()
    {
        onGenerateRunwayBacktrackPoints.OnEvent -= ReturnTurnaroundPoints;
    }

    private void OnDrawGizmos()
    {
        if (!drawPoints)
        {
            return;
        }

        // At least two points are needed for the loop of lines below.
        if (turnaroundPoints.Count < 2)
        {
            return;
        }


        Gizmos.color = Color.green;
        for (int i = 0; i < turnaroundPoints.Count; i++)
        {
            Gizmos.DrawSphere(turnaroundPoints[i].position, 0.5f);

            if (i != 0)
            {
                Gizmos.DrawLine(turnaroundPoints[i - 1].position, turnaroundPoints[i].position);
            }
        }
        Gizmos.DrawLine(turnaroundPoints[turnaroundPoints.Count - 1].position, turnaroundPoints[0].position);

        Gizmos.color = Color.red;
        Gizmos.DrawSphere(circlePivot.position, 0.5f);
        // The wire circle's radius equals circleScaler's x scale, so it shrinks with narrower
        // runways.
        Gizmos.DrawWireSphere(circlePivot.position, circleScaler.localScale.x);
    }
}

/*
 * Tests whether a line between two scene transforms crosses a named runway. PrintIntersectionTest
 * looks up the runway by airport ICAO and runway id. It flattens the runway's start and end and
 * both transforms onto the XZ plane, then logs MathUtilities.ReturnLinesIntersect. OnDrawGizmos
 * draws the test line in green.
 */
using UnityEngine;

public class DebugRunwayIntersection : MonoBehaviour
{
    /// <summary>
    /// Exactly two transforms are read: index 0 is the line's start and index 1 its end.
    /// </summary>
    [SerializeField] private Transform[] startEndPoints = new Transform[2];
    [SerializeField] private string airportIcao;
    [SerializeField] private string targetRunwayId;

    [SerializeField] private CommonData commonData;
    
    private void PrintIntersectionTest()
    {
        var runwayByOrigin = commonData.AirportData.ReturnAirportByIcao(airportIcao)
            .runwaysById[targetRunwayId];
        var startPos = runwayByOrigin.ReturnStartPos(commonData.PlayerData, true);
        var endPos = runwayByOrigin.ReturnEndPos(commonData.PlayerData);

        var a = new Vector2(startPos.x, startPos.z);
        var b = new Vector2(endPos.x, endPos.z);

        var startPosVector = new Vector2(startEndPoints[0].position.x, startEndPoints[0].position.z);
        var endPosVector = new Vector2(startEndPoints[1].position.x, startEndPoints[1].position.z);

        var intersect = MathUtilities.ReturnLinesIntersect(a, b, startPosVector, endPosVector);
        Debug.Log($"RUNWAY INTERSECTION: {intersect}");
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(startEndPoints[0].position, 1);
        Gizmos.DrawWireSphere(startEndPoints[1].position, 1);
        Gizmos.DrawLine(startEndPoints[0].position, startEndPoints[1].position);
    }
}

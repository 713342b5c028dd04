using System.Collections.Generic;
using UnityEngine;

namespace Debugging
{
    public class DebugOrthogonalPathTester : MonoBehaviour
    {
        //Test to see hoow an orthogonal path would look like when working
        //with global world variables.
        [SerializeField]
        private float      outboundHeadingDeg;
        [SerializeField]
        private float      minTrackMiles;
        [SerializeField]
        private Transform  startPos;
        [SerializeField]
        private Transform  endPos;
        private List<Vector3>  path = new List<Vector3>();

        // Call this from a button to generate the path.
        public void GeneratePath()
        {
            path.Clear();
            // Miles are taken as nautical miles (1852 m) and then scaled by 0.1, so 5 miles gives
            // 926 m instead of 9260 m.
            float minTrackMeters = minTrackMiles * 1852f * 0.1f;
            // The out argument replaces the list that was cleared above, so the result is always a
            // list returned by the builder or the fresh empty list from the failure branch.
            if (
                PositionUtilities.TryBuildOrthogonalPathXZ(
                    startPos.position, 
                    endPos.position,
                    minTrackMeters,
                    out path,   
                    initialHeadingDegrees: outboundHeadingDeg)
                )
            {
                Debug.Log($"Generated path with {path.Count} points.");
            }
            else
            {
                Debug.LogWarning("Failed to generate path. Check parameters.");
                path = new List<Vector3>(); // clear on failure
            }
        }

        /// <summary>
        /// The path is rebuilt every frame, so moving startPos, endPos or changing the serialized
        /// values shows up at once during Play mode.
        /// </summary>
        private void Update()
        {
            GeneratePath();
        }


        // Optional: draw path in Scene view (so you can see what was generated)
        private void OnDrawGizmos()
        {
            Gizmos.color = Color.red;
            if (startPos)
                Gizmos.DrawSphere(startPos.position, 8);
            if (endPos)
                Gizmos.DrawSphere(endPos.position, 8);

            // Does not run in edit mode before GeneratePath has been called, so only the end
            // spheres are drawn until then.
            if (path == null) return;

            Gizmos.color = Color.green;
            // Stops at Count - 1 because each step draws a segment to the next point; with fewer
            // than two points nothing green is drawn.
            for (int i = 0; i < path.Count - 1; i++)
            {
                Gizmos.DrawLine(path[i], path[i + 1]);
                Gizmos.DrawSphere(path[i], 1);
                Gizmos.DrawSphere(path[i+1], 1);
            }
        }
    }
}

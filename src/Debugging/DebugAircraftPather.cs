/*
 * Moves this object along the synced aircraft's waypoint path for testing, stepping toward a
 * target at 5 units per second. Update does nothing until Sync supplies an aircraft, while
 * isActive is off, or once the path is complete. When the last waypoint is a terminus, the object
 * coasts along its previous movement direction.
 */
using UnityEngine;


namespace Debugging
{
    /// <summary>
    /// A script to be used solely to test / debug aircraft pathing.
    /// </summary>
    public class DebugAircraftPather : MonoBehaviour
    {
        [SerializeField]
        private bool isActive = true;

        private Vector3 lastPos = Vector3.zero;
        private Vector3 headingDir = Vector3.zero;

        private Aircraft aircraft;

        public void Sync(Aircraft aircraft)
        {
            this.aircraft = aircraft;
        }

        void Update()
        {
            if (!aircraft) return;
            if (!isActive) return;
            if (aircraft.WaypointPath.PathComplete) return;

            Vector3 targetPos;
            if (aircraft.WaypointPath.LastWaypoint.isTerminus)
            {
                targetPos = transform.position + (headingDir * 2);
            }
            else if (aircraft.WaypointPath.PathHasStarted || aircraft.WaypointPath.IsAtLastWaypoint(transform.position))
            {
                targetPos = aircraft.WaypointPath.CurrentWaypoint.worldPos.Position;
            }
            else
            {
                targetPos = aircraft.WaypointPath.LastWaypoint.worldPos.Position;
            }

            transform.position = Vector3.MoveTowards(transform.position, targetPos, 5 * Time.deltaTime);
            // The heading is recomputed from the actual step each frame. A frame with no movement
            // gives a zero heading, which then keeps the object still in the terminus branch.
            headingDir = (transform.position - lastPos).normalized;
            lastPos = transform.position;
        }
    }
}

/*
 * Attaches a Waypoint to a scene object through one public field.
 */
using UnityEngine;

namespace Debugging
{
    public class DebugWaypoint : MonoBehaviour
    {
        public Waypoint waypoint;
    }
}

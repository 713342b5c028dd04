/*
 * Exposes three Inspector-assigned Transforms as points and declares no methods.
 */
using UnityEngine;
using static Debugging.DebugPlaneIntersectionTest;

namespace Debugging
{
    public class DebugPlaneIntersectionTest : MonoBehaviour
    {
        public Transform pointA;
        public Transform pointB;
        public Transform pointC;
    }
}

/*
 * Holds a 0 to 1 slider value and four Inspector-assigned Transforms (three points and an
 * airplane); it declares no methods.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Debugging
{
    public class DebugSplineBuilder : MonoBehaviour
    {
        [Range(0, 1)]
        [SerializeField]
        private float       tValue;
        [SerializeField]
        private Transform   p0T;
        [SerializeField]
        private Transform   p1T;
        [SerializeField]
        private Transform   p2T;
        [SerializeField]
        private Transform   airplane;
    }
}

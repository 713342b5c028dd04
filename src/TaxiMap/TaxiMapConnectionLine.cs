/*
 * Draws a two-point line between a pair of taxi points and keeps it in step with them while the
 * taxi map is active.
 */
namespace TaxiMap
{
    using UnityEngine;
    using Pathing;

    /// <summary>
    /// Logic for the lines connecting our onscreen taxi nodes.
    /// </summary>
    public class TaxiMapConnectionLine : MonoBehaviour
    {
        [SerializeField] 
        private BoolValue isTaxiMapActive;
        [SerializeField] 
        private LineRenderer lineRenderer;

        private Vector3 lastPosition;
        private TaxiPoint startPoint, endPoint;

        public void Sync(TaxiPoint startPoint, TaxiPoint endPoint)
        {
            this.startPoint = startPoint;
            this.endPoint = endPoint;

            lineRenderer.SetPosition(0, startPoint.Position);
            lineRenderer.SetPosition(1, endPoint.Position);
            // Recording the start position here lets Update skip redrawing until that point moves.
            lastPosition = startPoint.Position;
        }

        private void Update()
        {
            if (!isTaxiMapActive.Value) return;
            // Only the start point is compared, so if it has not moved since the last write,
            // neither end is rewritten this frame.
            if (startPoint.Position == lastPosition) return;

            lineRenderer.SetPosition(0, startPoint.Position);
            lineRenderer.SetPosition(1, endPoint.Position);
            lastPosition = startPoint.Position;
        }
    }
}

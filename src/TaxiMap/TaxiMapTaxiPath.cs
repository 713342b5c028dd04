/*
 * Draws a taxi route as a polyline through a list of taxi points. While the map is active it
 * rereads every point's position each frame, so moving points drag the line with them.
 */
namespace TaxiMap
{
    using System.Collections.Generic;
    using UnityEngine;
    using Pathing;

    /// <summary>
    /// Logic for the onscreen taxi paths.
    /// </summary>
    public class TaxiMapTaxiPath : MonoBehaviour
    {
        [SerializeField] 
        private LineRenderer lineRenderer;
        [SerializeField] 
        private BoolValue isTaxiMapActive;

        private List<TaxiPoint> taxiPath = new List<TaxiPoint>();

        public void Sync(List<TaxiPoint> taxiPath)
        {
            this.taxiPath = taxiPath;
            // The position count must match the list before RefreshTaxiPath runs, because it
            // writes one position per index.
            lineRenderer.positionCount = taxiPath.Count;

            RefreshTaxiPath();
        }

        private void Update()
        {
            if (!isTaxiMapActive.Value) return;

            RefreshTaxiPath();
        }

        private void RefreshTaxiPath()
        {
            // Assign position taxi path.
            for (int i = 0; i < taxiPath.Count; i++)
            {
                Vector3 adjustedTaxiPath = taxiPath[i].Position;
                // Height is forced to 3 so the whole path lies in one flat plane whatever each
                // point's own height.
                adjustedTaxiPath = new Vector3(adjustedTaxiPath.x, 3, adjustedTaxiPath.z);
                lineRenderer.SetPosition(i, adjustedTaxiPath);
            }
        }
    }
}

namespace TaxiMap
{
    using UnityEngine;

    /// <summary>
    /// Logic for the gate nodes (node where the user parks their aircraft).
    /// </summary>
    public class TaxiMapGateNode : MonoBehaviour
    {
        [SerializeField] 
        private Transform gateMesh;

        public void Sync(GateDetails gateDetails)
        {
            // Example: a radius of 20 gives a mesh scale of 2; Z scale is 0 to keep the mesh flat.
            float scalar = gateDetails.radius * 0.1f;
            gateMesh.localScale = new Vector3(scalar, scalar, 0);
        }
    }
}

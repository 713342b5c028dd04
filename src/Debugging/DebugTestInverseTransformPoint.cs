using UnityEngine;

namespace Debugging
{
    public class DebugTestInverseTransformPoint : MonoBehaviour
    {
        //Tester class to see what values the different 
        //variables would get
        [SerializeField]
        private PlayerData playerData;

        private void Update()
        {
            // Converts this object's world position into latitude/longitude relative to the
            // assigned playerData; this runs and logs on every frame.
            WorldCoordinate curCoordinate =
               TransformUtilities.InverseTransformCoord(
                   transform.position, playerData);
            
            Debug.Log($"Lat: {curCoordinate.latitude}, Long: {curCoordinate.longitude}");
        }
    }
}

/*
 * Mirrors a Unity-side pushback tug onto a sim object. Once UpdateTugObjectId gives it a positive
 * id, Update sends the GameObject's position and heading to the SimInjector every frame while the
 * sim is connected, and OnDestroy removes that object. Outside the editor the local mesh is
 * destroyed at start, leaving only the transform to drive the sim object.
 */
using UnityEngine;
using TrafficAI;

public class PushbackTugController : MonoBehaviour
{
    [SerializeField] GameObject meshContent;
    [SerializeField] CommonData commonData;
    [Space]
    [SerializeField] SimInjector simInjector;
    [SerializeField] public int tugObjectId = -1;

    [SerializeField] public string tugModel;

    public void DestroySelf()
    {
        Destroy(gameObject);
    }

private void Update()
    {
        // Move SimObject to the Game's current transform
        if (!ServerCommunicator.exists)
        {
            return;
        }

        if (!ServerCommunicator.main.IsSimConnected)
        {
            return;
        }

        // Ids of zero or below mean no sim object has been assigned yet, so nothing is moved.
        if (tugObjectId <= 0)
        {
            return;
        }

        // The Unity position is converted back to world coordinates relative to the player's data.
        WorldCoordinate worldCoordinate = TransformUtilities.InverseTransformCoord(transform.position, commonData.PlayerData);
        float heading = PositionUtilities.ReturnHeadingFromVector(transform.forward, 0);
        simInjector.UpdateObject(tugObjectId, worldCoordinate, heading);
    }

    public void UpdateTugObjectId(int objectId)
    {
        tugObjectId = objectId;
        return;
    }

    private void Start()
    {
        // Destroy the 3D Game Mesh
        if (meshContent && !Application.isEditor)
        {
            Destroy(meshContent);
        }
    }

    private void OnDestroy()
    {
        // Exit early if needed
        if (!ServerCommunicator.exists)
        {
            return;
        }

        if (!ServerCommunicator.main.IsSimConnected)
        {
            return;
        }

        // Removal additionally requires direct SimConnect to be initialised.
        if (!ServerCommunicator.main.isInitializedDirectSimmconnect)
        {
            return;
        }

        if (tugObjectId <= 0)
        {
            return;
        }

        // Try to remove the correct SimObject
        simInjector.RemoveObject(tugObjectId);
    }

    private void OnDrawGizmos()
    {
        // Draw a ray matching the tug's forward direction
        Gizmos.color = Color.cyan;
        Gizmos.DrawRay(transform.position, transform.forward * 3f);
    }
}

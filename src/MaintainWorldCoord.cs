/*
 * Records the object's starting scene position as a world coordinate in Awake, then every frame
 * moves the object to the scene position that WorldPosition reports for it.
 */
using UnityEngine;

public class MaintainWorldCoord : MonoBehaviour
{
    [SerializeField] private CommonData commonData;
    private WorldPosition worldPos;
    private bool isInitialized;

    /// <summary>
    /// commonData must be assigned in the inspector before Awake runs; if the conversion throws,
    /// isInitialized stays false and Update does nothing.
    /// </summary>
    void Awake()
    {
        // Computing world coordinate
        var coord = TransformUtilities.InverseTransformCoord(this.transform.position, commonData.PlayerData);
        worldPos = new WorldPosition(coord, commonData.PlayerData);
        isInitialized = true;
    }

    // Update is called once per frame
    void Update()
    {
        if (!isInitialized) return;

        // Update position
        this.transform.position = worldPos.Position;
    }
}

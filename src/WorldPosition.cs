using UnityEngine;

/// <summary>
/// A world coordinate paired with the PlayerData used to turn it into a scene position, so the
/// returned Vector3 follows whatever that PlayerData currently holds.
/// </summary>
[System.Serializable]
public class WorldPosition
{
    public WorldCoordinate worldCoord;

    [HideInInspector]
    private PlayerData playerData; // The playerData from which the absolutePosition is being drawn from.

    /// <summary>
    /// Returns a Vector3 position based from the PlayerData absolute position, your worldCoord, and the shifting world.
    /// </summary>
    public Vector3 Position { get => TransformUtilities.TransformCoord(worldCoord, playerData); }

    /// <summary>
    /// Sets the worldCoord based based from converting the given position based on PlayerData's absolute position and the shifting world values.
    /// </summary>
    public WorldCoordinate SetWorldCoordToPosition(Vector3 position)
    {
         // The coordinate is derived from playerData; the Vector3 constructor sets playerData
         // first so that this conversion has it.
         worldCoord = TransformUtilities.InverseTransformCoord(position, playerData);
         return worldCoord;
    }

    /// <summary>
    /// Sets the WorldCoord based on a WorldCoordinate instance. Also returns a position that is the same as the Position property.
    /// </summary>
    public Vector3 SetPositionToWorldCoord(WorldCoordinate worldCoord)
    {
        this.worldCoord = worldCoord;
        // Computed from the argument, which was just stored, so it equals Position at the moment
        // of the call.
        return TransformUtilities.TransformCoord(worldCoord, playerData);
    }

    public WorldPosition(WorldCoordinate worldCoord, PlayerData playerData)
    {
        this.worldCoord = worldCoord;
        this.playerData = playerData;
    }

    public WorldPosition(Vector3 position, PlayerData playerData)
    {
        this.playerData = playerData;
        SetWorldCoordToPosition(position);
    }
}

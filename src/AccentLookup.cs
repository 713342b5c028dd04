using UnityEngine;

/// <summary>
/// UI ACCENTLOOKUP
/// This class reports back a hardcoded value from the accent map image pixel data using a world coordinates.
/// </summary>
public class AccentLookup : MonoBehaviour
{
    [SerializeField] private Texture2D accentMap;

    double latitudeConversionFactor;
    double longitudeConversionFactor;

    public int ReturnAccentIndexFromCoord(WorldCoordinate worldCoord)
    {
        return ReturnAccentIndexFromCoord(worldCoord.latitude, worldCoord.longitude);
    }

    // looks up accent map index per area using world coordinates
    public int ReturnAccentIndexFromCoord(double latitude, double longitude)
    {
        // Worked out again on every call, so a map swapped in at runtime is used without waiting
        // for Awake.
        latitudeConversionFactor = accentMap.height / 180.0f;
        longitudeConversionFactor = accentMap.width / 360.0f;

        //Convert coordinates to indices
        int imgX = (int)((longitude + (180.0)) * longitudeConversionFactor);
        // Row 0 is at 90°S here, the reverse of the terrain grid, which matches Unity's bottom-up
        // pixel rows.
        int imgY = (int)((latitude + (90.0)) * latitudeConversionFactor);

        // Only the red channel is read, scaled back to a whole number 0..255; the texture must be
        // readable or GetPixel fails.
        return Mathf.RoundToInt(accentMap.GetPixel(imgX, imgY).r * 255.0f); //Get value from image and interpret as a single integer
    }

    private void Awake()
    {
        latitudeConversionFactor = accentMap.height / 180.0f;
        longitudeConversionFactor = accentMap.width / 360.0f;
    }
}

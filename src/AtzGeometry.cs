/*
 * Works out a circular air traffic zone for an airport and tests whether a position and altitude
 * fall inside it. The zone is centred on the longest runway and capped at a fixed height above the
 * airport's elevation. Contains gets the shape from TryGet, then checks altitude before horizontal
 * distance.
 */
using UnityEngine;

public static class AtzGeometry
{
    public static float DefaultRadiusNm = 2.5f;
    public const float CeilingAglFeet = 2000f;

    public static bool TryGet(Airport airport, out WorldCoordinate center, out float radiusNm, out float ceilingFeetMsl, float radiusOverrideNm = -1f)
    {
        center = default;
        // The override is used only when it is positive; the default of -1 falls back to
        // DefaultRadiusNm.
        radiusNm = radiusOverrideNm > 0 ? radiusOverrideNm : DefaultRadiusNm;
        ceilingFeetMsl = 0;

        if (airport == null || airport.runways == null || airport.runways.Count == 0)
            return false;

        // On equal lengths the earlier runway is kept.
        var longest = airport.runways[0];
        for (int i = 1; i < airport.runways.Count; i++)
            if (airport.runways[i].lengthFeet > longest.lengthFeet)
                longest = airport.runways[i];

        center = new WorldCoordinate(longest.latitudeCenter, longest.longitudeCenter);
        // An airport at 500 feet gets a ceiling of 2500 feet MSL.
        ceilingFeetMsl = airport.elevationFeet + CeilingAglFeet;
        return true;
    }

    public static bool Contains(Airport airport, WorldCoordinate position, float altitudeFeetMsl, float radiusOverrideNm = -1f)
    {
        if (!TryGet(airport, out WorldCoordinate center, out float radiusNm, out float ceilingFeetMsl, radiusOverrideNm))
            return false;

        if (altitudeFeetMsl > ceilingFeetMsl)
            return false;

        // Converts statute miles to nautical miles, so 2.8 miles becomes about 2.43 nm, which is
        // inside the default 2.5 nm radius.
        float distNm = TransformUtilities.WorldCoordDistanceMilesFloat(center, position) * 0.868976f;
        return distNm <= radiusNm;
    }
}

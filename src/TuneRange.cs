using UnityEngine;

/// <summary>
/// Service-frequency tune range (nm): how far a listening aircraft may be from an
/// airport and still count as within range of its services.
/// </summary>
public static class TuneRange
{
    /// <summary>Default tune range for every frequency class.</summary>
    public const float DefaultNm = 250f;

    /// <summary>Shorter range used for UNICOM when matching a plan airport.</summary>
    public const float UnicomPlanPreferenceNm = 15f;

    /// <summary>Tune range in nm for a frequency class; currently
    /// <see cref="DefaultNm"/> for all classes.</summary>
    public static float ForFrequency(Frequency frequency) => DefaultNm;

    /// <summary>
    /// Whether the aircraft is within the comm's tune range of the airport; UNICOM uses
    /// <see cref="UnicomPlanPreferenceNm"/>.
    /// </summary>
    public static bool WithinPlanAirportRange(Aircraft aircraft, Airport airport, CommDetails comm)
    {
        if (aircraft == null || airport == null || comm == null) return false;
        float nm = TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, aircraft.WorldPosition.worldCoord);
        // UNICOM uses 15nm instead of 250nm, so an aircraft 20nm out is in range of the airport's
        // tower but not of its UNICOM.
        float threshold = comm.frequency == Frequency.UNICOM
            ? UnicomPlanPreferenceNm
            : ForFrequency(comm.frequency);
        return nm <= threshold;
    }
}

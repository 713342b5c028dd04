using UnityEngine;

/// <summary>
/// Shared service-frequency precedence: one rank function for centre assignment and
/// default-frequency resolution. Airborne, services of a relevant airport (planned
/// departure or destination) rank above those of an unrelated airport.
/// </summary>
public static class FrequencyPrecedence
{
    /// <summary>Rank of a centre frequency (lower = more authoritative): higher
    /// priority when airborne than on the ground.</summary>
    public static int CenterRank(bool onGround)
    {
        // These values match Center's slot in Rank: 40 on the ground and 20 airborne.
        if (onGround) return 40;
        return 20;
    }

    /// <summary>
    /// Service-class authority for a default pick: clearance first, then ground, tower
    /// and the approach/departure family; everything else is 0.
    /// Distinct from <see cref="Rank"/>'s ordering.
    /// </summary>
    public static int ServiceAuthorityRank(Frequency frequency)
    {
        switch (frequency)
        {
            case Frequency.Clearance: return 1;
            case Frequency.Ground: return 2;
            case Frequency.Tower: return 3;
            // Departure, Approach and ApproachDeparture share the top value of 4.
            case Frequency.Departure: return 4;
            case Frequency.Approach:
            case Frequency.ApproachDeparture: return 4;
            default: return 0;
        }
    }

    /// <summary>
    /// Lower ranks win. Unknown classes get 99 so that they always sort last.
    /// </summary>
    public static int Rank(Frequency frequency, bool onGround, bool relevantAirport)
    {
        // On the ground the airport services rank above the advisory group,
        // approach/departure and centre; ATIS/AWOS come last.
        if (onGround)
        {
            switch (frequency)
            {
                case Frequency.Tower: return 10;
                case Frequency.Ground: return 11;
                case Frequency.Clearance: return 12;
                case Frequency.UNICOM: return 20;
                case Frequency.FlightService: return 21;
                case Frequency.Radio: return 22;
                case Frequency.Information: return 23;
                case Frequency.ApproachDeparture: return 30;
                case Frequency.Approach: return 30;
                case Frequency.Departure: return 31;
                case Frequency.Center: return 40;
                case Frequency.ATIS: return 50;
                case Frequency.AWOS: return 51;
                default: return 99;
            }
        }
        // At a relevant airport approach scores 10 and tower 11, above Center at 20; at an
        // unrelated airport they drop to 30 and 31, below Center.
        int sevenHundredBucket = relevantAirport ? 10 : 30;
        switch (frequency)
        {
            case Frequency.ApproachDeparture: return sevenHundredBucket;
            case Frequency.Approach: return sevenHundredBucket;
            case Frequency.Tower: return sevenHundredBucket + 1;
            case Frequency.Departure: return sevenHundredBucket + 2;
            // A foreign aerodrome's Ground/Clearance ranks below the airborne services.
            case Frequency.Ground: return relevantAirport ? 21 : 33;
            case Frequency.Clearance: return relevantAirport ? 22 : 34;
            case Frequency.Center: return 20;
            case Frequency.UNICOM: return 40;
            case Frequency.FlightService: return 41;
            case Frequency.Radio: return 42;
            case Frequency.Information: return 43;
            case Frequency.ATIS: return 45;
            case Frequency.AWOS: return 46;
            default: return 99;
        }
    }

    /// <summary>
    /// True when the airport is the aircraft's planned departure or destination, or the
    /// player's own airport for the player aircraft.
    /// </summary>
    public static bool IsRelevantAirport(Aircraft aircraft, Airport airport)
    {
        if (aircraft == null || airport == null) return false;
        // Without an ICAO id, no plan can match, and even the player's own airport is reported as
        // not relevant.
        if (string.IsNullOrEmpty(airport.icaoId)) return false;
        var fp = aircraft.FlightPlan;
        if (fp != null)
        {
            // Comparison ignores case, so "egll" matches "EGLL".
            if (airport.icaoId.Equals(fp.planDepartureIcao, System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (airport.icaoId.Equals(fp.planDestinationIcao, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return aircraft.IsPlayer && airport.isPlayerAirport;
    }
}

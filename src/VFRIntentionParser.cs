using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns the words heard from a pilot into a VFR intention and sets the matching aircraft flags.
/// Order matters: a full "vfr flight to" phrase wins, then touch-and-go or cross-country, then
/// single words.
/// </summary>
public static class VFRIntentionParser
{
    public static VFRIntentionResult ValidateVFRIntention(Aircraft aircraft, List<string> cachedWords)
    {
        // With nothing heard, the intention already on the aircraft is reported and no flag is
        // changed. Circuits take precedence when both flags are set.
        if (cachedWords.Count == 0)
        {
            if (aircraft.AircraftStateFlags.lookingForVFRCircuits || aircraft.AircraftStateFlags.lookingForVFRDeparture)
            {
                if (!aircraft.AircraftStateFlags.lookingForVFRCircuits)
                {
                    return VFRIntentionResult.Departure;
                }
                else
                {
                    return VFRIntentionResult.Circuits;
                }
            }
            return VFRIntentionResult.None;
        }

        // Heard a full phrase such as "VFR flight to {destination} and so forth".
        // If the words do not contain terms related to parking, "vfr flight to" represents a departure.
        string cachedWordsString = string.Join(" ", cachedWords).ToLower();
        if (cachedWordsString.Contains("vfr flight to"))
        {
            // Only whole-word "gate"/"stand" or parking-related substrings count as a parking request.
            bool foundCircuitParking = false;
            // The parking test is repeated here so that a phrase like "vfr flight to the apron"
            // falls through to the parking branch rather than becoming a departure.
            foreach (var word in cachedWords)
            {
                string lower = word.ToLower();
                if (lower.Contains("parking") || lower == "gate" || lower.Contains("ramp")
                    || lower.Contains("apron") || lower == "stand" || lower.Contains("hangar"))
                {
                    foundCircuitParking = true;
                    break;
                }
            }
            if (!foundCircuitParking)
            {
                // Only the departure flag is set here; a circuits flag set earlier is not cleared,
                // so the fallback at the end would still report circuits.
                aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
                CaptureDepartureRouting(aircraft, cachedWords);
                return VFRIntentionResult.Departure;
            }
        }

        // These flight requests are recognized on the joined phrase, so both
        // "cross country" and "crosscountry" are found. A cross-country flight
        // always denotes a departure request.
        if (cachedWordsString.Contains("touch and go")
            || cachedWordsString.Contains("touch & go")
            || cachedWordsString.Contains("cross country")
            || cachedWordsString.Contains("crosscountry")
        )
        {
            // Touch and go requests are circuits
            if (cachedWordsString.Contains("touch"))
            {
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                return VFRIntentionResult.Circuits;
            }

            // Otherwise it is a cross country flight, which denotes a departure request
            aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
            CaptureDepartureRouting(aircraft, cachedWords);
            return VFRIntentionResult.Departure;
        }

        // A parking term is remembered; a circuit or departure term returns at once.

        // In cases where we want parking, disengage from the VFR Departure/Circuit intention.

        bool parkingRequested = false;;
        foreach (var word in cachedWords)
        {
            string lower = word.ToLower();
            if (lower.Contains("parking") || lower == "gate" || lower.Contains("ramp")
                || lower.Contains("apron") || lower == "stand" || lower.Contains("hangar"))
            {
                parkingRequested = true;
                continue;
            }

            // "closed" counts as a circuit word, as in "closed pattern". Words are tested in
            // spoken order, so the first circuit or departure word returns at once, even if a
            // parking word comes later.
            if (lower.Contains("circuit") || lower.Contains("pattern") || lower.Contains("closed"))
            {
                // Circuit active
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                return VFRIntentionResult.Circuits;
            }

            if (lower.Contains("depart") || lower.Contains("leaving") || lower.Contains("transit"))
            {
                // Departure active
                aircraft.AircraftStateFlags.SetLookingForVFRDeparture(true);
                CaptureDepartureRouting(aircraft, cachedWords);
                return VFRIntentionResult.Departure;
            }
        }

        // Parking is reported only when no circuit or departure word was heard. It clears both
        // flags, so the earlier intention is dropped.
        if (parkingRequested)
        {
            aircraft.AircraftStateFlags.SetLookingForVFRCircuits(false);
            aircraft.AircraftStateFlags.SetLookingForVFRDeparture(false);
            return VFRIntentionResult.Parking;
        }

        // No terms heard; keep the intention the aircraft already has.
        if (aircraft.AircraftStateFlags.lookingForVFRCircuits || aircraft.AircraftStateFlags.lookingForVFRDeparture)
        {
            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits)
            {
                return VFRIntentionResult.Departure;
            }
            else
            {
                return VFRIntentionResult.Circuits;
            }
        }
        return VFRIntentionResult.None;
    }

    // Reads the heard words and stores the routing request for the tower:
    // a named VFR reporting point with its direction, otherwise a bare direction,
    // or leaving it unset.
    private static void CaptureDepartureRouting(Aircraft aircraft, List<string> cachedWords)
    {
        // The airport is null when no controller is tuned; a named reporting point overrides a
        // bare direction word.
        AirportVRP displayed = VRPRouting.FindVrpInWords(aircraft.TunedControllerAI != null ? aircraft.TunedControllerAI.Airport : null, cachedWords);
        if (displayed != null)
        {
            aircraft.AircraftStateFlags.requestedVfrDepartureVrp = displayed.DisplayName;
            aircraft.AircraftStateFlags.requestedVfrDepartureDirection = displayed.cardinalFromAirport;
            return;
        }
        string directionWord = VRPRouting.ParseDirectionFromWords(cachedWords);
        // An empty or missing direction leaves any earlier requested direction in place.
        if (!string.IsNullOrEmpty(directionWord))
        {
            aircraft.AircraftStateFlags.requestedVfrDepartureDirection = directionWord;
        }
    }
}

/*
 * Builds the list of next stations, each as a name, frequency text and spoken frequency, that a
 * controller can pass a VFR aircraft on to. CollectNextStations fills one results list in three
 * passes: other player airports, FIS units in range, then the nearest non-player airports with
 * approach or information service. A shared seenComms set, keyed by frequency value and seeded
 * with the controller's own frequency, keeps any frequency from appearing twice across passes. The
 * first two passes stop at maxNextStations entries, while the radar pass adds up to
 * maxNearbyRadarStations beyond that cap. A non-positive maxAirportDistanceNm drops the radius
 * check on player airports, a non-positive nearbyRadarDistanceNm skips the radar pass, and fisOnly
 * skips both non-FIS passes.
 */
using System;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR {
    public static class VFR_NextStationDirectory {
        /// <summary>
        /// This cap applies to entries added by the player-airport and FIS passes; the radar pass
        /// may go past it.
        /// </summary>
        const int maxNextStations = 6;
        /// <summary>
        /// Converts statute miles to nautical miles; e.g. 10 miles from the distance helper becomes
        /// about 8.69 nm before it is compared with a radius.
        /// </summary>
        const float milesToNauticalMiles = 0.868976f;
        /// <summary>
        /// This is the most entries the radar pass adds, counted separately from maxNextStations.
        /// </summary>
        const int maxNearbyRadarStations = 4;

        public static List<(string stationName, string freqText, string freqPhonetic)> CollectNextStations(
            ControllerAI atcAI, CommonData commonData, float maxAirportDistanceNm = -1f, bool fisOnly = false,
            float nearbyRadarDistanceNm = -1f) {
            var results = new List<(string, string, string)>();
            // Seeding the set with the controller's own frequency keeps that frequency out of
            // every pass.
            var seenComms = new HashSet<string>();
            if (atcAI.CommDetails != null && !string.IsNullOrEmpty(atcAI.CommDetails.commValue))
                seenComms.Add(atcAI.CommDetails.commValue);

            // Other player airports: approach (or tower) first, then information/radio/flight service,
            // limited to a radius when one is supplied
            if (!fisOnly && commonData?.AirportData?.Airports != null) {
                foreach (Airport airport in commonData.AirportData.Airports) {
                    if (results.Count >= maxNextStations)
                        break;
                    if (airport == null || !airport.isPlayerAirport || airport.comms == null)
                        continue;
                    if (atcAI.Airport != null && airport == atcAI.Airport)
                        continue;
                    // The radius filter applies only when a positive radius is given and a player
                    // aircraft exists; otherwise every other player airport is considered.
                    if (maxAirportDistanceNm > 0f) {
                        Aircraft playerAircraft = commonData.PlayerData?.playerAircraft;
                        if (playerAircraft != null) {
                            float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(playerAircraft.WorldPosition.worldCoord, airport.WorldCoord);
                            if (distanceMiles * milesToNauticalMiles > maxAirportDistanceNm)
                                continue;
                        }
                    }
                    // Approach is tried first, then approach/departure, then tower. Each airport
                    // can contribute up to two entries, this one and an information-type one, and
                    // TryAddStation ignores a null pick.
                    CommDetails detail = PickAirportComm(airport, Frequency.Approach)
                                         ?? PickAirportComm(airport, Frequency.ApproachDeparture)
                                         ?? PickAirportComm(airport, Frequency.Tower);
                    TryAddStation(results, seenComms, airport, detail, atcAI.Region);

                    CommDetails information = PickAirportComm(airport, Frequency.Information)
                                              ?? PickAirportComm(airport, Frequency.Radio)
                                              ?? PickAirportComm(airport, Frequency.FlightService);
                    TryAddStation(results, seenComms, airport, information, atcAI.Region);
                }
            }

            // Registered FIS units in range
            if (commonData?.FisUnitData != null) {
                foreach (FisUnit unit in commonData.FisUnitData.InRangeUnits) {
                    if (results.Count >= maxNextStations)
                        break;
                    if (unit == null || string.IsNullOrEmpty(unit.frequency))
                        continue;
                    if (atcAI.CommDetails != null && unit.frequency == atcAI.CommDetails.commValue)
                        continue;
                    // HashSet.Add returns false for a frequency already listed, so this one call
                    // both checks for and records the frequency.
                    if (!seenComms.Add(unit.frequency))
                        continue;

                    // The raw frequency string is used when the converter returns empty text or
                    // empty speech.
                    TextSpeakPhrase spoken = StringUtilities.ReturnTextSpeakFrequencyByComm(unit.frequency, atcAI.Region);
                    results.Add((
                        unit.radioCallsign,
                        string.IsNullOrEmpty(spoken.text) ? unit.frequency : spoken.text,
                        string.IsNullOrEmpty(spoken.speak) ? unit.frequency : spoken.speak));
                }
            }

            AddNearbyRadarStations(results, seenComms, atcAI, commonData, nearbyRadarDistanceNm, fisOnly);
            return results;
        }

        /// <summary>
        /// Appends controlled (non-player) airports offering approach/radar within a radius when results
        /// still have room — any approach service counts, not just one named as "Radar".
        /// </summary>
        static void AddNearbyRadarStations(List<(string stationName, string freqText, string freqPhonetic)> results,
            HashSet<string> seenComms, ControllerAI atcAI, CommonData commonData, float maxDistanceNm, bool fisOnly) {
            // The pass needs a positive radius and a player aircraft position to measure distances
            // from.
            if (fisOnly || maxDistanceNm <= 0f)
                return;
            if (commonData?.AirportData?.Airports == null)
                return;
            Aircraft playerAircraft = commonData.PlayerData?.playerAircraft;
            if (playerAircraft == null)
                return;

            string currentFrequency = atcAI.CommDetails?.commValue;
            string currentFrequencyName = atcAI.CommDetails?.commName;
            var candidates = new List<(float distanceNm, Airport airport, CommDetails comm)>();
            foreach (Airport airport in commonData.AirportData.Airports) {
                if (airport == null || airport.comms == null || airport.isPlayerAirport)
                    continue;
                if (atcAI.Airport != null && airport == atcAI.Airport)
                    continue;
                // An airport that carries the controller's current frequency anywhere in its comm
                // list is skipped entirely.
                if (!string.IsNullOrEmpty(currentFrequency) && AirportCarriesComm(airport, currentFrequency))
                    continue;

                CommDetails comm = PickAirportComm(airport, Frequency.Approach)
                                   ?? PickAirportComm(airport, Frequency.ApproachDeparture)
                                   ?? PickAirportComm(airport, Frequency.Information)
                                   ?? PickAirportComm(airport, Frequency.Radio);
                // This seenComms check is read-only; TryAddStation records the frequency later,
                // when the entry is actually added.
                if (comm == null || seenComms.Contains(comm.commValue))
                    continue;

                float distanceNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                    playerAircraft.WorldPosition.worldCoord, airport.WorldCoord) * milesToNauticalMiles;
                if (distanceNm > maxDistanceNm)
                    continue;
                // The name comparison ignores case, so a candidate announced under the same
                // station name as the current frequency is dropped even if its frequency differs.
                if (!string.IsNullOrEmpty(currentFrequencyName)) {
                    string candidateName = WordConverter.ConvertFrequencyName(comm.commName, airport, comm, atcAI.Region, false);
                    if (string.Equals(candidateName, currentFrequencyName, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                candidates.Add((distanceNm, airport, comm));
            }

            // Candidates are sorted nearest first; e.g. candidates at 12, 5 and 30 nm are tried in
            // the order 5, 12, 30, so the cap keeps the closest.
            candidates.Sort((a, b) => a.distanceNm.CompareTo(b.distanceNm));
            int added = 0;
            foreach ((float distanceNm, Airport airport, CommDetails comm) in candidates) {
                if (added >= maxNearbyRadarStations)
                    break;
                // Only entries that TryAddStation actually appends count toward the cap, so a
                // candidate dropped for an empty name does not use a slot. ignoreCap lets these
                // entries go past maxNextStations.
                int countBefore = results.Count;
                TryAddStation(results, seenComms, airport, comm, atcAI.Region, true);
                if (results.Count > countBefore)
                    added++;
            }
        }

        /// <summary>
        /// Scans every comm of the airport, skipping null entries, and returns true on the first
        /// equal frequency value.
        /// </summary>
        static bool AirportCarriesComm(Airport airport, string commValue) {
            foreach (CommDetails comm in airport.comms) {
                if (comm != null && comm.commValue == commValue)
                    return true;
            }
            return false;
        }

        /// <summary>Best frequency of a given type at an airport (prefers the marked-preferred entry).</summary>
        static CommDetails PickAirportComm(Airport airport, Frequency frequency) {
            // The first preferred match returns at once; otherwise the first non-preferred match
            // seen is kept. E.g. with two Approach entries where only the second is preferred, the
            // second is returned; null means no usable frequency of that type.
            CommDetails fallback = null;
            foreach (CommDetails comm in airport.comms) {
                if (comm == null || comm.frequency != frequency || string.IsNullOrEmpty(comm.commValue))
                    continue;
                if (comm.preferred)
                    return comm;
                if (fallback == null)
                    fallback = comm;
            }
            return fallback;
        }

        static void TryAddStation(List<(string stationName, string freqText, string freqPhonetic)> results,
            HashSet<string> seenComms, Airport airport, CommDetails comm, Phraseology region, bool ignoreCap = false) {
            // The frequency is recorded in seenComms before the name check, so a comm rejected for
            // an empty station name still counts as seen in later passes.
            if (comm == null)
                return;
            // ignoreCap is set only by the radar pass, which enforces its own limit.
            if (!ignoreCap && results.Count >= maxNextStations)
                return;
            if (!seenComms.Add(comm.commValue))
                return;

            string stationName = WordConverter.ConvertFrequencyName(comm.commName, airport, comm, region, false);
            if (string.IsNullOrEmpty(stationName))
                return;

            TextSpeakPhrase spoken = StringUtilities.ReturnTextSpeakFrequencyByComm(comm.commValue, region);
            results.Add((
                stationName,
                string.IsNullOrEmpty(spoken.text) ? comm.commValue : spoken.text,
                string.IsNullOrEmpty(spoken.speak) ? comm.commValue : spoken.speak));
        }
    }
}

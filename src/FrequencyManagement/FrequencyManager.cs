/*
 * Resolves what an aircraft's tuned radio frequency reaches and keeps one live ControllerAI per
 * center, airport or FIS key. Requests arrive through ScriptableObject events subscribed in
 * OnEnable. ReturnControllerByComm tries center sectors first, then airports in a fixed order
 * (flight-following handoff, closest, destination, departure, player recovery), and settles a
 * duplicate center/airport match by precedence rank; failing those it tries FIS units, then
 * broadcast frequencies. The Create methods instantiate prefabs and cache them in liveControllers
 * under formatted names, and the underscore-split parts of those names drive lookup and
 * despawning. Per-aircraft center history in AircraftStateFlags damps hopping between neighbouring
 * sectors.
 */
using AICommunicationSystem;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FrequencyManagement
{
    public class FrequencyManager : MonoBehaviour
    {
        /// <summary>
        /// Inspector pairing of a frequency kind with the prefab instantiated for it;
        /// ReturnControllerPrefabByFrequency takes the first match in list order.
        /// </summary>
        [Serializable]
        public struct ControllerFrequency
        {
            public Frequency frequency;
            public AICommunicationSystem.ControllerAI controllerAI;

            public ControllerFrequency(Frequency frequency, ControllerAI controllerAI)
            {
                this.frequency = frequency;
                this.controllerAI = controllerAI;
            }
        }

        [SerializeField] private CommonData commonData;
        [SerializeField] private ReturnControllerByCommEvent onFrequencyRequestByComm;
        [SerializeField] private ReturnCenterByCoordEvent onReturnCenterByCoord;
        [SerializeField] private VoidEvent onRestoreAllDefaults;
        [SerializeField] private StringEvent onAirportUnloading;

        [Space]
        [SerializeField] private List<ControllerFrequency> controllerAIs = new List<ControllerFrequency>();

        /// <summary>
        /// Cache of instantiated controllers keyed by the name formats below. The key also becomes
        /// the GameObject name, which the center-history comparisons match against. Entries leave
        /// through UnregisterController or are cleared wholesale on restore-defaults.
        /// </summary>
        private Dictionary<string, ControllerAI> liveControllers = new Dictionary<string, ControllerAI>();

        // Reference to the currently enabled FrequencyManager.
        public static FrequencyManager Main { get; private set; }

        // Name formats
        private const string centerControllerNameFormat    = "ControllerAI_Center_{0}_{1}";
        /// <summary>
        /// Split on '_', airport keys carry the upper-cased ICAO at index 1, which
        /// DespawnControllersForAirport matches. Center keys carry "Center" there and, when the
        /// callsign has no underscore, the F3 frequency at index 3.
        /// </summary>
        private const string airportControllerNameFormat   = "ControllerAI_{0}_{1}_{2}"; // ICAO, Frequency, CommValue
        private const string fisControllerNameFormat       = "ControllerAI_Fis_{0}_{1}";   // RadioCallsign, Frequency

        // Center-oscillation guard: a return to the prior-previous center is only suppressed
        // while the aircraft is within this distance of the last center handoff.
        private const float OscillationSuppressRadiusKm = 10f;

        /// <summary>
        /// Returns a controller for the tuned comm value, or null. Center lookup fills
        /// controllerAI, and airport lookup fills airport and commDetails. When both resolve,
        /// precedence ranks pick one; otherwise whichever exists is returned, then FIS, then
        /// broadcast handling. Returning a center also rolls the aircraft's center history.
        /// </summary>
        public ControllerAI ReturnControllerByComm(Aircraft aircraft, string commValue)
        {
            // An empty or whitespace result after trimming yields null without logging.
            commValue = StringUtilities.TrimFrequency(commValue);
            if (string.IsNullOrWhiteSpace(commValue))
            {
                return null;
            }

            // Invariant culture makes the parse independent of the system locale; a failure is
            // logged and yields null.
            if (!double.TryParse(commValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double tunedFrequency))
            {
                EventLogger.Log("[Comms] Ignored un-parseable frequency '" + commValue + "' for " + aircraft.FlightPlan.planCallsign + " — no tune attempted", aircraft.IsPlayer);
                return null;
            }

            WorldCoordinate aircraftWorldCoord = aircraft.WorldPosition.worldCoord;

            // From here controllerAI holds the center candidate; null means no center resolved.
            ControllerAI controllerAI = null;
            bool centerFromNearFallback = false;

            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // First pass: the sector containing the aircraft's position and altitude that carries
            // the exact tuned frequency.
            FrequencyCenter controllerCenter = AirspaceData.GetCenterFrequencyAt(aircraftWorldCoord, aircraft.AircraftData.Altitude, tunedFrequency);

            if (controllerCenter.IsEmpty)
            {
                // Retries each channel alternate from FrequencyChannel in order; the first
                // non-empty match stops the loop.
                foreach (string alt in FrequencyChannel.GetAlternates(commValue))
                {
                    // Alternates go through double.Parse rather than TryParse, so they must be
                    // invariant-culture numeric strings.
                    controllerCenter = AirspaceData.GetCenterFrequencyAt(aircraftWorldCoord, aircraft.AircraftData.Altitude, double.Parse(alt, System.Globalization.CultureInfo.InvariantCulture));
                    if (!controllerCenter.IsEmpty)
                    {
                        EventLogger.Log("[Comms] Tuned " + commValue + " matched center " + alt + " via 25/8.33 channel equivalence", true);
                        break;
                    }
                }
            }

            // No sector covers the point, but a nearby center may own this frequency (player only)
            if (controllerCenter.IsEmpty && aircraft.IsPlayer)
            {
                // Player-only fallback searching with 250 as the range, exact value first and then
                // alternates. The centerFromNearFallback flag only feeds the duplicate-frequency
                // log.
                controllerCenter = AirspaceData.GetCenterFrequencyNear(aircraftWorldCoord, tunedFrequency, 250f);

                if (controllerCenter.IsEmpty)
                {
                    foreach (string nearAlt in FrequencyChannel.GetAlternates(commValue))
                    {
                        controllerCenter = AirspaceData.GetCenterFrequencyNear(aircraftWorldCoord, double.Parse(nearAlt, CultureInfo.InvariantCulture), 250f);
                        if (!controllerCenter.IsEmpty)
                        {
                            break;
                        }
                    }
                }

                if (!controllerCenter.IsEmpty)
                {
                    centerFromNearFallback = true;
                    EventLogger.Log("[Comms] Tuned " + commValue + " matched center " + controllerCenter.CallSign +
                                    " via near-sector tune range", true);
                }
            }

            if (!controllerCenter.IsEmpty)
            {
                // Same key format as CreateCenterControllerAI, so a frequency of 128.6 becomes
                // "128.600" and an existing controller under that key is reused.
                string centerControllerKey = string.Format(centerControllerNameFormat, controllerCenter.CallSign, controllerCenter.Frequency.ToString("F3"));

                if (liveControllers.ContainsKey(centerControllerKey))
                {
                    controllerAI = liveControllers[centerControllerKey];
                }

                // Check if previous center controller (current frequency it would handoff to) is the same center controller
                // Check prior previous to smooth out oscillation between adjacant high sectors - only suppress when transitioning between
                // sectors relatively close to each other
                if (flags.previousCenterController != null && flags.priorPreviousCenterController != null)
                {
                    // This block only runs once two centers have been recorded. A match on the
                    // previous key keeps that instance. A match on the prior-previous key is
                    // remapped to the previous controller only while IsPriorPreviousOscillation
                    // holds.
                    if (centerControllerKey == flags.previousCenterController.name)
                    {
                        controllerAI = flags.previousCenterController;
                    }
                    else if (centerControllerKey == flags.priorPreviousCenterController.name
                          && IsPriorPreviousOscillation(aircraft))
                    {
                        controllerAI = flags.previousCenterController;
                    }
                }

                // Last resort, check for duplicate active frequencies (like tech ops 128.600 on final to runway, the comm name would be wrong)
                // without this check the comm would be either tower or the far off high altitude center, depending on list order
                if (flags.previousCenterController != null)
                {
                    // Runs after the history checks and overrides them: a previous center whose
                    // comm value lies within 0.005 of this center's frequency wins, whatever its
                    // callsign.
                    if (SameFrequency(flags.previousCenterController.CommDetails.commValue, controllerCenter.Frequency))
                    {
                        controllerAI = flags.previousCenterController;
                    }
                }

                // CreateCenterControllerAI returns null when no Center prefab is configured,
                // leaving the center unresolved.
                if (controllerAI == null)
                {
                    controllerAI = CreateCenterControllerAI(controllerCenter);
                }
            }
            else
            {
                // No sector covers the point: look for an already live center controller on the
                // tuned frequency (or one of its channel alternates) within range, nearest first.
                List<string> tunedNameForms = new List<string> { tunedFrequency.ToString("F3") };
                tunedNameForms.AddRange(FrequencyChannel.GetAlternates(commValue));

                // A center key with a single-token callsign splits into 4 parts, part 3 being the
                // F3 frequency; callsigns containing '_' give more parts and are skipped. Only
                // controllers within 250 miles qualify, and nothing new is created here.
                List<ControllerAI> liveCenterCandidates = liveControllers
                    .Where(kvp =>
                    {
                        string[] keyParts = kvp.Key.Split('_');
                        return keyParts.Length == 4 && keyParts[1] == "Center" && tunedNameForms.Contains(keyParts[3]);
                    })
                    .Select(kvp => kvp.Value)
                    .Where(c => c != null && TransformUtilities.WorldCoordDistanceMilesFloat(c.WorldPos.worldCoord, aircraftWorldCoord) <= 250f)
                    .ToList();

                if (liveCenterCandidates.Count > 0)
                {
                    if (liveCenterCandidates.Count == 1)
                    {
                        controllerAI = liveCenterCandidates[0];
                    }
                    else
                    {
                        // Only a strictly smaller distance replaces the best, so ties keep the
                        // first candidate in dictionary enumeration order.
                        double closestDistance = double.MaxValue;

                        foreach (ControllerAI candidate in liveCenterCandidates)
                        {
                            // Several candidates are compared in kilometres, while the filter
                            // above used miles.
                            double distance = TransformUtilities.WorldCoordDistanceKilometers(candidate.WorldPos.worldCoord, aircraftWorldCoord);
                            if (distance < closestDistance)
                            {
                                closestDistance = distance;
                                controllerAI = candidate;
                            }
                        }
                    }
                }
            }

            // Airport & FIS Controllers
            Airport airport = null;
            // Each airport stage below sets airport and commDetails together.
            CommDetails commDetails = null;
            CommDetails candidateComm;

            // if im on an active flight following handoff freq just use the handoff airport
            if (aircraft.IsPlayer && flags.isVfr && !string.IsNullOrEmpty(flags.vfrFfHandoffToIcao)
                && flags.vfrFfHandoffToCommValue == commValue)
            {
                // Only a real airport frequency counts. UNKNOWN and Center comm entries are
                // rejected here and at every later airport stage, so center tunes never bind to an
                // airport.
                Airport ffAirport = commonData.AirportData.ReturnAirportByIcao(flags.vfrFfHandoffToIcao);
                // An unknown handoff ICAO gives a null airport, hence a null comm, and leaves
                // airport unset.
                CommDetails ffComm = ffAirport?.ReturnCommDetailsByComm(commValue);
                if (ffComm != null && ffComm.frequency != Frequency.UNKNOWN && ffComm.frequency != Frequency.Center)
                {
                    airport = ffAirport;
                    commDetails = ffComm;
                }
            }

            // When the handoff airport matched, clearing closestAirport skips this stage so it
            // cannot overwrite that binding.
            Airport closestAirport = aircraft.ReturnClosestAirport();
            if (airport != null) { 
                closestAirport = null;
            }
            if (closestAirport != null)
            {
                candidateComm = closestAirport.ReturnCommDetailsByComm(commValue);
                if (candidateComm != null && candidateComm.frequency != Frequency.UNKNOWN && candidateComm.frequency != Frequency.Center)
                {
                    // AI aircraft accept any plan-airport match; the player's match must also pass
                    // TuneRange.WithinPlanAirportRange.
                    if (!aircraft.IsPlayer || TuneRange.WithinPlanAirportRange(aircraft, closestAirport, candidateComm))
                    {
                        airport = closestAirport;
                        commDetails = candidateComm;
                    }
                }
            }

            // Then the destination station
            if (airport == null)
            {
                // Destination and then departure are each tried only if no earlier stage bound an
                // airport, with the same filters as the closest airport.
                Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);
                if (destinationAirport != null)
                {
                    candidateComm = destinationAirport.ReturnCommDetailsByComm(commValue);
                    if (candidateComm != null && candidateComm.frequency != Frequency.UNKNOWN && candidateComm.frequency != Frequency.Center)
                    {
                        if (!aircraft.IsPlayer || TuneRange.WithinPlanAirportRange(aircraft, destinationAirport, candidateComm))
                        {
                            airport = destinationAirport;
                            commDetails = candidateComm;
                        }
                    }
                }
            }

            // Lastly, use the departure station comm
            if (airport == null)
            {
                Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);
                if (departureAirport != null)
                {
                    candidateComm = departureAirport.ReturnCommDetailsByComm(commValue);
                    if (candidateComm != null && candidateComm.frequency != Frequency.UNKNOWN && candidateComm.frequency != Frequency.Center)
                    {
                        if (!aircraft.IsPlayer || TuneRange.WithinPlanAirportRange(aircraft, departureAirport, candidateComm))
                        {
                            airport = departureAirport;
                            commDetails = candidateComm;
                        }
                    }
                }
            }

            FisUnit candidateFis;
            // Evaluated before recovery so that a tunable VFR FIS unit disables the recovery
            // search; the FIS lookup itself is repeated in the FIS stage below.
            bool vfrFisTunable = aircraft.IsPlayer && flags.isVfr && commonData.FisUnitData != null &&
                                 commonData.FisUnitData.TryGetTunableUnitByFrequency(commValue, out candidateFis);

            // Player tune recovery: when no plan airport holds the tuned frequency, the nearest
            // airport broadcasting it within that frequency's tune range serves the call.
            if (airport == null && aircraft.IsPlayer && !vfrFisTunable)
            {
                // Starting at float.MaxValue lets the first qualifying airport become the initial
                // best.
                float closestRecoveryKm = float.MaxValue;

                foreach (Airport recoveryCandidate in commonData.AirportData.Airports)
                {
                    if (recoveryCandidate == null) { continue; }
                    // Skips airports that already have a scene instance unless they are the
                    // player's airport.
                    if (!recoveryCandidate.isPlayerAirport && recoveryCandidate.airportInstance != null) { continue; }

                    CommDetails recoveryComm = recoveryCandidate.ReturnCommDetailsByComm(commValue);
                    if (recoveryComm == null || recoveryComm.frequency == Frequency.UNKNOWN || recoveryComm.frequency == Frequency.Center) { continue; }

                    float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(recoveryCandidate.WorldCoord, aircraftWorldCoord);
                    // Two distance gates apply: the frequency's tune range in miles, and for
                    // non-player airports 250 miles as well. The nearest survivor in kilometres
                    // wins, with ties keeping the first.
                    if (distanceMiles > TuneRange.ForFrequency(recoveryComm.frequency)) { continue; }
                    if (!recoveryCandidate.isPlayerAirport && distanceMiles > 250f) { continue; }

                    float distanceKm = (float)TransformUtilities.WorldCoordDistanceKilometers(recoveryCandidate.WorldCoord, aircraftWorldCoord);
                    if (distanceKm >= closestRecoveryKm) { continue; }

                    closestRecoveryKm = distanceKm;
                    airport = recoveryCandidate;
                    commDetails = recoveryComm;
                }

                // A recovery airport with no instance and no VFR data gets its data loaded, then
                // the comm is looked up again. If that lookup returns null, the recovery match is
                // dropped.
                if (airport != null && airport.airportInstance == null && !airport.vfrDataReady)
                {
                    AirportLoader.Main?.EnsureVfrDataReady(airport);
                    commDetails = airport.ReturnCommDetailsByComm(commValue);
                    if (commDetails == null)
                    {
                        airport = null;
                    }
                }
            }

            // If both airport AND center resolved, decide which one this tune belongs to using
            // the frequency precedence ranks; lower rank wins.
            if (airport != null && controllerAI != null)
            {
                // A flight-following handoff binding forces the airport; otherwise the airport
                // needs a strictly lower rank than the center's for the same ground state.
                bool ffHandoffBind = flags.isVfr
                    && flags.vfrFfHandoffToCommValue == commValue
                    && airport.icaoId == flags.vfrFfHandoffToIcao;
                bool acOnGroundForDefeat = aircraft.AircraftData.IsOnGround;
                bool nearAirport = FrequencyPrecedence.IsRelevantAirport(aircraft, airport);

                int airportRank = FrequencyPrecedence.Rank(commDetails.frequency, acOnGroundForDefeat, nearAirport);

                // Example: if Rank gives 2 and CenterRank gives 3, the airport wins; equal ranks
                // go to the center.
                bool airportWins = ffHandoffBind || airportRank < FrequencyPrecedence.CenterRank(acOnGroundForDefeat);

                EventLogger.Log($"[Comms] Duplicate frequency {commValue}:" +
                    $" {airport.icaoId} {commDetails.frequency} vs center {controllerAI.CommDetails?.commName}" +
                    $" -> " + (airportWins ? "airport" : "center") + " wins" +
                    $" (onGround={acOnGroundForDefeat}, relevantAirport={nearAirport}, centerFromNearFallback={centerFromNearFallback}" +
                    (ffHandoffBind ? ", ffHandoffBind" : "") + ")", true);

                if (airportWins)
                {
                    WorldPosition worldPos = new WorldPosition(airport.WorldCoord, commonData.PlayerData);

                    ControllerAI airportControllerAI = CreateAirportControllerAI(commDetails, airport, worldPos);

                    // If airport creation returns null here, neither of the next two blocks
                    // matches, because both airport and controllerAI are set, so the FIS and
                    // broadcast stages decide.
                    if (airportControllerAI != null)
                    {
                        return airportControllerAI;
                    }
                }
                else
                {
                    // Only center results update the history, so airport and FIS tunes leave it
                    // untouched.
                    ShiftCenterHistory(flags, controllerAI, aircraftWorldCoord);

                    return controllerAI;
                }
            }

            // Airport only
            if (airport != null && controllerAI == null)
            {
                // The controller is positioned at the airport coordinate; a null creation falls
                // through to the FIS and broadcast stages.
                WorldPosition worldPos = new WorldPosition(airport.WorldCoord, commonData.PlayerData);

                ControllerAI airportControllerAI = CreateAirportControllerAI(commDetails, airport, worldPos);

                if (airportControllerAI != null)
                {
                    return airportControllerAI;
                }
            }

            // No airport, but center was found
            if (airport == null && controllerAI != null)
            {
                // A center found with no competing airport is returned after rolling the history.
                ShiftCenterHistory(flags, controllerAI, aircraftWorldCoord);

                return controllerAI;
            }

            // Tunable FIS unit for VFR players
            FisUnit fisUnit;
            // Reached only when neither an airport nor a center controller was returned above.
            if (aircraft.IsPlayer && flags.isVfr && commonData.FisUnitData != null &&
                commonData.FisUnitData.TryGetTunableUnitByFrequency(commValue, out fisUnit))
            {
                ControllerAI fisControllerAI = CreateFisControllerAI(fisUnit);

                if (fisControllerAI != null)
                {
                    return fisControllerAI;
                }
            }

            // AI aircraft never get a reply on a broadcast frequency, and neither does the player
            // on the one named GUARD.
            if (BroadcastFrequencies.IsBroadcastFrequency(commValue))
            {
                if (!aircraft.IsPlayer)
                {
                    return null; // AI aircraft in a Broadcast comm — no response
                }

                if (BroadcastFrequencies.TryGetDisplayName(commValue, out string broadcastName) && broadcastName == "GUARD")
                {
                    return null;
                }

                // Answer as the nearest airport's UNICOM when close enough
                Airport nearestAirport = null;
                float nearestAirportMiles = float.MaxValue;

                foreach (Airport broadcastCandidate in commonData.AirportData.Airports)
                {
                    if (broadcastCandidate == null || string.IsNullOrEmpty(broadcastCandidate.icaoId)) { continue; }

                    float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(broadcastCandidate.WorldCoord, aircraftWorldCoord);
                    if (distanceMiles >= nearestAirportMiles) { continue; }

                    nearestAirportMiles = distanceMiles;
                    nearestAirport = broadcastCandidate;
                }

                // The 15 is in miles, the unit of WorldCoordDistanceMilesFloat; farther airports
                // leave the call unanswered.
                if (nearestAirport != null && nearestAirportMiles <= 15f)
                {
                    // The synthetic comm reuses the tuned value, so the cache key becomes
                    // ControllerAI_<ICAO>_UNICOM_<value> and later tunes reuse the same
                    // controller.
                    CommDetails broadcastComm = new CommDetails(commValue)
                    {
                        frequency = Frequency.UNICOM,
                        commName = !string.IsNullOrEmpty(nearestAirport.name) ? nearestAirport.name : nearestAirport.icaoId
                    };

                    WorldPosition broadcastPos = new WorldPosition(nearestAirport.WorldCoord, commonData.PlayerData);

                    ControllerAI broadcastControllerAI = CreateAirportControllerAI(broadcastComm, nearestAirport, broadcastPos);

                    if (broadcastControllerAI != null)
                    {
                        return broadcastControllerAI;
                    }
                }

                return null;
            }

            // Every unresolved, non-broadcast tune ends here; AI traffic is identified in the log
            // by its external id.
            EventLogger.Log("[Comms] " + commValue + " not found. Aircraft: " + (aircraft.IsPlayer ? "Player" : aircraft.AircraftData.TrafficExternalId), true);
            return null;
        }

        //Called when an airport unloads (see onAirportUnloading)
        public void DespawnControllersForAirport(string icao){
            if (string.IsNullOrEmpty(icao)){ return; }

            // Airport keys store the ICAO upper-cased, so an ICAO passed in lower case still
            // matches. Center and FIS keys hold "Center" or "Fis" at part 1 and never equal an
            // upper-cased value.
            string icaoUpper = icao.ToUpper();

            // ToList snapshots the matches first, so the dictionary can change during
            // DespawnCleanup without invalidating this enumeration.
            foreach(ControllerAI controllerAI in liveControllers.Where(kvp => {
                    var key = kvp.Key.Split('_');
                    return key.Length >= 2 && key[1] == icaoUpper;
                } ).Select(kvp => kvp.Value).ToList())
            {
                if(controllerAI != null){
                    controllerAI.DespawnCleanup();
                }
            }
        }

        //Forget the entry for a controller that is going away
        public void UnregisterController(ControllerAI controller){
            // The lookup is a linear scan by reference; if the controller sits under several keys,
            // only the last matching key found is removed.
            string targetKey = string.Empty;

            foreach(string key in liveControllers.Keys)
            {
                if(controller == liveControllers[key])
                {
                    targetKey = key;
                }
            }

            // An empty targetKey means the controller was not in the cache, and nothing changes.
            if (string.IsNullOrEmpty(targetKey)){ return; }

            liveControllers.Remove(targetKey);
        }

        /// <summary>
        /// Returns the center for the aircraft's current sector, passing 0.0 instead of a tuned
        /// frequency. It applies the same history rules as ReturnControllerByComm but returns early
        /// and never rolls the history.
        /// </summary>
        private ControllerAI ReturnCenterControllerByCoord(Aircraft aircraft)
        {
            FrequencyCenter controllerCenter = AirspaceData.GetCenterFrequencyAt(aircraft.WorldPosition.worldCoord, aircraft.AircraftData.Altitude, 0.0);
            if (controllerCenter.IsEmpty)
            {
                return null;
            }

            string centerControllerKey = string.Format(centerControllerNameFormat, controllerCenter.CallSign, controllerCenter.Frequency.ToString("F3"));

            AircraftStateFlags centerFlags = aircraft.AircraftStateFlags;

            // Check if previous center controller (current frequency it would handoff to) is the same center controller
            // Check prior previous to smooth out oscillation between adjacant high sectors - only suppress when transitioning between
            // sectors relatively close to each other
            if (centerFlags.previousCenterController != null && centerFlags.priorPreviousCenterController != null)
            {
                if (centerControllerKey == centerFlags.previousCenterController.name)
                {
                    return centerFlags.previousCenterController;
                }
                else if (centerControllerKey == centerFlags.priorPreviousCenterController.name
                       && IsPriorPreviousOscillation(aircraft))
                {
                    // Close enough that we were considered transitioning from previous center controller, return that controller instead
                    return centerFlags.previousCenterController;
                }
            }

            // Same 0.005 comm-value match as in ReturnControllerByComm, checked before the cache.
            if(centerFlags.previousCenterController != null)
            {
                if (SameFrequency(centerFlags.previousCenterController.CommDetails.commValue, controllerCenter.Frequency))
                {
                    return centerFlags.previousCenterController;
                }
            }

            // The cache comes after the history and same-frequency checks, so those take priority
            // over the sector's own controller.
            if (liveControllers.ContainsKey(centerControllerKey))
            {
                return liveControllers[centerControllerKey];
            }

            return CreateCenterControllerAI(controllerCenter);
        }

        /// <summary>
        /// Parses the comm string invariantly, and a parse failure gives false. Example: "128.600"
        /// against 128.6f differs by far less than 0.005, so true; "128.610" differs by 0.01, so
        /// false.
        /// </summary>
        private static bool SameFrequency(string commValue, float frequency)
        {
            return float.TryParse(commValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value)
                && Mathf.Abs(value - frequency) < 0.005f;
        }

        // Roll the two-slot center history, skipping the current controller so 2-way hopping
        // (current ↔ previous) doesn't promote the current center into the lag slot and defeat
        // the suppression.
        private static void ShiftCenterHistory(AircraftStateFlags flags, ControllerAI centerController, WorldCoordinate coord)
        {
            // Re-selecting the previous controller changes nothing, and the handoff coordinate
            // keeps its earlier value.
            if (centerController == flags.previousCenterController)
            {
                return;
            }

            // Trace through ReturnControllerByComm: tuning A sets previous=A. Tuning B then sets
            // prior=A, previous=B and records the coordinate. Tuning A again matches the prior
            // slot and, near that coordinate, maps back to B.
            flags.priorPreviousCenterController = flags.previousCenterController;
            flags.previousCenterController = centerController;
            flags.lastCenterHandoffCoord = coord;
        }

        // Build a ControllerAI for a center frequency, cached by callsign+frequency.
        private ControllerAI CreateCenterControllerAI(FrequencyCenter center)
        {
            // The prefab check precedes the cache lookup, so a missing Center prefab yields null
            // even when a cached controller exists.
            ControllerAI centerControllerPrefab = ReturnControllerPrefabByFrequency(Frequency.Center);

            if (centerControllerPrefab == null)
            {
                EventLogger.LogError("Trying to find Controller AI for frequency Center but it is not defined!");

                return null;
            }

            string controllerName = string.Format(centerControllerNameFormat, center.CallSign, center.Frequency.ToString("F3"));

            if (liveControllers.ContainsKey(controllerName))
            {
                return liveControllers[controllerName];
            }

            // The comm value uses the frequency's default ToString, not the F3 form used in the
            // key.
            CommDetails commVariables = new CommDetails(center.Frequency.ToString());

            commVariables.commName = center.CallSign;
            commVariables.frequency = Frequency.Center;

            WorldPosition worldPos = new WorldPosition(center.Coords, commonData.PlayerData);

            // Jurisdiction comes from the sector covering the center's coordinates
            FrequencyCenter covering = AirspaceData.GetFrequencyCenter(center.Coords, 0.0);
            string fir = covering.RemoteName;

            // Falls back to the center's own remote name when the covering sector has none.
            if (string.IsNullOrEmpty(fir))
            {
                fir = center.RemoteName;
            }

            // An FIR starting with K or P selects FAA phraseology; any other selects ICAO.
            Phraseology phraseology = fir.StartsWith('K') || fir.StartsWith('P') ? Phraseology.FAA : Phraseology.ICAO;

            ControllerAI centerControllerAI = Instantiate(centerControllerPrefab);

            centerControllerAI.gameObject.name = controllerName;
            // The CPDLC logon code prefers the center's own, then the covering sector's.
            centerControllerAI.CPDLCLogonCode = string.IsNullOrEmpty(center.CpdlcLogonCode)
                ? covering.CpdlcLogonCode
                : center.CpdlcLogonCode;
            centerControllerAI.Initialize(commVariables, null, worldPos, phraseology, this, fir);

            // The boundary polygon is set only when a region exists at the center's coordinates.
            IRegion region = AirspaceData.GetRegion(center.Coords);
            if (region != null)
            {
                centerControllerAI.SetBoundaryPolygon(region.Coords);
            }

            // The earlier ContainsKey return guarantees this key is new, so Add does not throw on
            // a duplicate.
            liveControllers.Add(controllerName, centerControllerAI);

            return centerControllerAI;
        }

        // Recent-oscillation guard for the lag-slot comparisons above. With enroute sectors
        // off the prior-previous lift is always suppressed.
        //
        // With sectors on: suppress the prior-previous-slot lift only when the aircraft
        // is within OscillationSuppressRadiusKm of where the last center handoff fired.
        // Orbits, holds, and small steering corrections sit well inside the radius and
        // stay blocked.
        //
        // Returns true when the cached handoff coord is uninitialized (0,0), so the
        // original "suppress and reuse" behavior is preserved.
        private static bool IsPriorPreviousOscillation(Aircraft aircraft)
        {
            if (!AirspaceData.UseEnrouteSectors)
            {
                return true;
            }

            WorldCoordinate lastHandoff = aircraft.AircraftStateFlags.lastCenterHandoffCoord;

            // Example with the 10 km radius: an aircraft 6 km from the last handoff point is
            // treated as oscillating; at 12 km the prior-previous center is allowed.
            if (lastHandoff.latitude == 0.0 && lastHandoff.longitude == 0.0)
            {
                return true;
            }

            return TransformUtilities.WorldCoordDistanceKilometers(lastHandoff, aircraft.WorldPosition.worldCoord)
                < OscillationSuppressRadiusKm;
        }

        // Build a ControllerAI for a tuned FIS unit. Cached by callsign+frequency inside
        // liveControllers, exactly like center/airport AIs.
        private ControllerAI CreateFisControllerAI(FisUnit unit)
        {
            ControllerAI fisPrefab = ReturnControllerPrefabByFrequency(Frequency.FIS);

            if (fisPrefab == null)
            {
                EventLogger.LogError("Trying to find Controller AI for frequency FIS but it is not defined!");

                return null;
            }

            // The FIS key uses the unit's frequency string as stored, unlike the F3 formatting of
            // center keys.
            string controllerName = string.Format(fisControllerNameFormat, unit.radioCallsign, unit.frequency);

            if (liveControllers.ContainsKey(controllerName))
            {
                return liveControllers[controllerName];
            }

            CommDetails commVariables = new CommDetails(unit.frequency);

            commVariables.commName = unit.radioCallsign;
            commVariables.frequency = Frequency.FIS;

            // A FIS unit occupies a single point — radiate from its own position.
            WorldPosition worldPos = new WorldPosition(unit.Position, commonData.PlayerData);

            // An empty associated ICAO falls back to the fixed "EG" value passed to Initialize as
            // the region.
            string fisRegion = string.IsNullOrEmpty(unit.associatedIcao) ? "EG" : unit.associatedIcao;

            ControllerAI fisControllerAI = Instantiate(fisPrefab);

            fisControllerAI.gameObject.name = controllerName;

            fisControllerAI.Initialize(commVariables, null, worldPos, Phraseology.ICAO, this, fisRegion);
            // The provider and reference squawk are applied after Initialize, and so are the
            // boundary calls below.
            fisControllerAI.SetFisProvider(unit.provider, unit.fisoReferenceSquawk);

            // Chart polygon where the unit ships one, otherwise a coverage circle
            if (unit.HasChartBoundary)
            {
                fisControllerAI.SetBoundaryPolygon(unit.CoverageRegion.Coords);
            }
            else
            {
                fisControllerAI.SetBoundaryCircle(unit.coverageRadiusNm);
            }

            // FIS keys hold "Fis" at part 1, so ICAO-based despawning never removes them.
            liveControllers.Add(controllerName, fisControllerAI);

            return fisControllerAI;
        }

        private ControllerAI CreateAirportControllerAI(CommDetails commDetails, Airport airport, WorldPosition worldPos)
        {
            Frequency frequency = commDetails.frequency;

            // UNKNOWN is rejected before the prefab lookup, so no error is logged for it.
            if (frequency == Frequency.UNKNOWN)
            {
                return null;
            }

            ControllerAI controllerAIByFrequency = ReturnControllerPrefabByFrequency(frequency);

            if (controllerAIByFrequency == null)
            {
                EventLogger.LogError(string.Format("Trying to find Controller AI for frequency {0} but it is not defined!", frequency));

                return null;
            }

            // The ICAO is upper-cased so that DespawnControllersForAirport's upper-case comparison
            // finds the key.
            string controllerName = string.Format(airportControllerNameFormat, airport.icaoId.ToUpper(), frequency, commDetails.commValue);

            if (liveControllers.ContainsKey(controllerName))
            {
                ControllerAI cachedController = liveControllers[controllerName];

                // Unity's overloaded null check also catches destroyed controllers; those are
                // returned as they are, without a rebind.
                if (cachedController != null)
                {
                    // Rebind in case the Airport instance was repopulated
                    cachedController.RebindAirport(airport);
                }

                return cachedController;
            }

            ControllerAI controllerAI = Instantiate(controllerAIByFrequency);

            controllerAI.gameObject.name = controllerName;
            // Airport controllers take their phraseology from airport.region and their
            // jurisdiction from the area code.
            controllerAI.Initialize(commDetails, airport, worldPos, airport.region, this, airport.areaCode);
            liveControllers.Add(controllerName, controllerAI);

            return controllerAI;
        }

        private ControllerAI ReturnControllerPrefabByFrequency(Frequency frequency)
        {
            // AWOS has no prefab entry of its own and uses the ATIS prefab.
            if (frequency == Frequency.AWOS)
            {
                frequency = Frequency.ATIS;
            }

            // When several entries share a frequency, the first in list order wins.
            foreach (ControllerFrequency fm in controllerAIs)
            {
                if (fm.frequency == frequency) { return fm.controllerAI; }
            }

            return null;
        }

        /// <summary>
        /// Only the cache is emptied; the controller objects themselves are not destroyed here.
        /// </summary>
        private void OnRestoreAllDefaults()
        {
            liveControllers.Clear();
        }

        // Bind every existing controller for this airport's ICAO to the new Airport instance.
        public void RebindControllersToAirport(Airport newAirport){
            if (newAirport == null){ return; }

            foreach(ControllerAI controllerAI in liveControllers.Values)
            {
                if (controllerAI == null){ continue; }
                if (controllerAI.Airport == null){ continue; }
                // Matching is by ICAO, so controllers still pointing at a replaced Airport
                // instance move to the new one.
                if (controllerAI.Airport.icaoId != newAirport.icaoId){ continue; }
                if (controllerAI.Airport == newAirport){ continue; }   // already bound

                controllerAI.RebindAirport(newAirport);
            }
        }

        // A live Airport's active runways were redefined: refresh the runway title of every
        // controller bound to that airport, then the player's radio titles.
        private void OnActiveRunwaysRedefined(Airport airport){
            if (airport == null){ return; }

            // Player radio titles refresh only if at least one controller was bound to this exact
            // Airport instance, compared by reference rather than ICAO.
            bool refreshed = false;

            foreach(ControllerAI controllerAI in liveControllers.Values)
            {
                if (controllerAI == null || controllerAI.Airport != airport){ continue; }

                controllerAI.RefreshRunwayTitle();
                refreshed = true;
            }

            if (!refreshed){ return; }

            // The null-conditionals make this a no-op when there is no player data or player
            // aircraft.
            commonData.PlayerData?.playerAircraft?.RefreshRadioTitles();
        }

        private void OnEnable()
        {
            // The most recently enabled instance becomes Main; OnDisable clears Main only if it
            // still points at this instance.
            Main = this;

            // Each subscription is mirrored in OnDisable, so a disabled manager stops answering
            // requests and the static Airport event does not keep it referenced.
            onFrequencyRequestByComm.OnEvent += ReturnControllerByComm;
            onReturnCenterByCoord.OnEvent += ReturnCenterControllerByCoord;
            onRestoreAllDefaults.OnEvent += OnRestoreAllDefaults;
            onAirportUnloading.OnEvent += DespawnControllersForAirport;
            Airport.OnActiveRunwaysRedefined += OnActiveRunwaysRedefined;
        }

        private void OnDisable()
        {
            if (Main == this)
            {
                Main = null;
            }

            onFrequencyRequestByComm.OnEvent -= ReturnControllerByComm;
            onReturnCenterByCoord.OnEvent -= ReturnCenterControllerByCoord;
            onRestoreAllDefaults.OnEvent -= OnRestoreAllDefaults;
            onAirportUnloading.OnEvent -= DespawnControllersForAirport;
            Airport.OnActiveRunwaysRedefined -= OnActiveRunwaysRedefined;
        }
    }
}

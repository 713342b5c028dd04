using System.Collections.Generic;
using AICommunicationSystem.VFR;
using UnityEngine;

/// <summary>
/// Evaluates the pilot's response to the "What are your intentions?" request.
/// 
/// This script checks if the pilot's response (parsedWords) contained valid intentions
/// keywords (circuits, touch and go, landing, etc.). If valid intentions were provided,
/// it pushes either a join hold (when a delay is expected) or the join clearance
/// (UK_VFR_JoinClearanceWithAlternativesScript). If no valid intentions were detected,
/// it pushes the UK_VFR_SayJoinIntentionsScript to ask again.
/// </summary>
namespace AICommunicationSystem.VFR {
/// <summary>
/// Works out the pilot's intention, then either holds the join while approach is busy, clears the
/// join, or asks for intentions again.
/// </summary>
public class UK_VFR_IntentionEvaluatorScript : ScriptGenerator {
    /// <summary>
    /// Constructor for the intention evaluator script.
    /// </summary>
    /// <param name="targetAircraft">The aircraft receiving the evaluation logic.</param>
    /// <param name="controllerAI">The ATC controller giving the clearance.</param>
    /// <param name="isProxy">Defines if this script proxies to another communication system.</param>
    public UK_VFR_IntentionEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

    public override Script GenerateScript() {
        CommonData commonData = this.ControllerAI.CommonData;
        Script script = new Script(OnScriptComplete);
        
        // Use live words if non-empty, otherwise fall back to the words cached when the pilot's
        // original utterance was processed.
        List<string> cachedWords = commonData.SpeechTranscription.Words;
        if (cachedWords.Count == 0) cachedWords = commonData.SpeechTranscription.LastWords;
        // Sets the landing-intention flags as a side effect.
        bool isValidIntention = ValidateIntention(TargetAircraft, cachedWords);

        if (isValidIntention) {
            Airport apt = this.ControllerAI.Airport;

            // Resolve the VRP (if any) to route the join via.
            AirportVRP routingVrp = ResolveRoutingVrp(TargetAircraft, apt, cachedWords);

            // The controller assigns exactly one join type here; the pilot may request a
            // different type in reply to UK_VFR_JoinClearanceWithAlternativesScript.
            VFRJoinType assignedJoinType = VFR_RequestJoinScriptBase.DetermineBestJoinType(
                TargetAircraft, apt, this.ControllerAI);

            // A delay is estimated only on an approach frequency. Any other frequency clears at
            // once.
            int estimatedDelaySecs = (this.ControllerAI.CommDetails != null && (this.ControllerAI.CommDetails.frequency == Frequency.Approach || this.ControllerAI.CommDetails.frequency == Frequency.ApproachDeparture))
                ? AirspaceCongestion.EstimateJoinDelaySeconds(this.ControllerAI)
                : 0;

            if (estimatedDelaySecs > 0)
            {
                AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
                af.vfrJoinHolding = true;
                af.vfrJoinHoldJoinType = (int)assignedJoinType;
                af.vfrJoinHoldVrpName = routingVrp != null ? routingVrp.DisplayName : string.Empty;
                af.vfrJoinHoldRevised = false;
                af.vfrJoinHoldStartTime = Time.time;
                // CommDetails cannot be null here, because a positive delay needs the approach
                // check above to pass.
                af.vfrJoinHoldCommValue = this.ControllerAI.CommDetails.commValue;

                // The hold keeps the join type and VRP name in the flags, so the join can go ahead
                // later without asking again.
                script.NewEvaluatorCommunication(false).pushScriptOnStart =
                    new UK_VFR_JoinHoldScript(TargetAircraft, this.ControllerAI, IsProxy, estimatedDelaySecs, af.vfrJoinHoldVrpName, false, false);
            }
            else
            {
                script.NewEvaluatorCommunication(false).pushScriptOnStart =
                    new UK_VFR_JoinClearanceWithAlternativesScript(
                        TargetAircraft, this.ControllerAI, IsProxy, assignedJoinType, routingVrp);
            }
        } else {
            // Re-ask for intentions (do not set ready for join)
            script.NewEvaluatorCommunication(false).pushScriptOnStart = new UK_VFR_SayJoinIntentionsScript(TargetAircraft, this.ControllerAI, IsProxy, false);
        }
        
        return script;
    }

    /// <summary>
    /// Resolves the AirportVRP (if any) to use for join routing.
    /// Returns null when the airport has no VRPs.
    /// </summary>
    internal static AirportVRP ResolveRoutingVrp(Aircraft aircraft, Airport airport, List<string> cachedWords)
    {
        // Returns null when there are no VRPs at all. The fallback step is skipped too.
        if (airport == null || airport.VRPs == null || airport.VRPs.Count == 0) return null;

        // 1. If already named on the aircraft, reuse it.
        string named = aircraft.AircraftStateFlags.requestedJoinVrpName;
        if (!string.IsNullOrEmpty(named))
        {
            foreach (AirportVRP vrp in airport.VRPs)
            {
                // Entries with no VRP are skipped, since their coordinates would be read later.
                if (vrp == null || vrp.VRP == null) continue;
                if (string.Equals(vrp.DisplayName, named, System.StringComparison.OrdinalIgnoreCase)) return vrp;
            }
        }

        // 2. Otherwise scan the pilot's most recent utterance for a VRP name.
        if (cachedWords != null && cachedWords.Count > 0)
        {
            AirportVRP found = VRPRouting.FindVrpInWords(airport, cachedWords);
            if (found != null) return found;
        }

        // 3. Fall back to the join-routing VRP resolved by UK_VFR_JoinClearanceScript.
        return UK_VFR_JoinClearanceScript.GetJoinRoutingVrp(aircraft, airport);
    }

    // Validate the intention string processed
    private static bool ValidateIntention(Aircraft aircraft, List<string> cachedWords) {
        // With no words the intention is invalid, and the caller asks again.
        if (cachedWords.Count == 0) return false;

        foreach (string word in cachedWords) {
            string w = word.ToLower();
            // The first word that matches decides, in the order circuit, touch, then landing.
            // Circuits clear the landing intention but leave lastVfrLandingIntention as it was.
            if (w.Contains("circuit")) {
                aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.None;
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                return true;
            } else if (w.Contains("touch")) {
                aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                return true;
            } else if (w.Contains("landing") || w.Contains("full") || w.Contains("stop") || StringUtilities.RemovePunctuation(w) == "land") {
                aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                return true;
            }
        }
        return false;
    }
}
}

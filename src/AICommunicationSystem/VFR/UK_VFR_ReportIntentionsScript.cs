/*
 * Handles an aircraft reporting its intentions or its position in the circuit, and uses this
 * file's phrasing inside a shared base flow. ValidateIntention settles the VFR landing intention
 * from the aircraft flags or from transcribed words. CreateQueryIntentionsScript supplies the
 * script that asks for intentions. BuildCircuitLegCommunication writes the controller reply for
 * the sequencing decision it receives: number one with VFR priority, continue downwind or orbit
 * when holding for other traffic, or report final with an optional follow-traffic clause. Each
 * branch adds one pilot readback and sets pending flags that the base class reads.
 */
using System.Linq;
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ReportIntentionsScript : VFR_ReportCircuitLegScriptBase
    {
        public UK_VFR_ReportIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI,
            bool isProxy, bool skipCallsignCheck, bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            // The callsign check returns this single fixed request with no callsign in it.
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        /// <summary>
        /// Returns true once an intention is known and copies it into lastVfrLandingIntention.
        /// Returns false when no intention is set and no word matches.
        /// </summary>
        protected override bool ValidateIntention(Aircraft aircraft, System.Collections.Generic.List<string> cachedWords)
        {
            var stateFlags = aircraft.AircraftStateFlags;

            // An intention already set on the flags takes precedence over any cached words.
            if (stateFlags.vfrLandingIntention != AircraftStateFlags.VFRLandingIntention.None)
            {
                stateFlags.lastVfrLandingIntention = stateFlags.vfrLandingIntention;
                return true;
            }

            if (cachedWords.Count == 0) return false;

            // Words are checked in order and the first match wins. Within a word the order is
            // touch, then low, then full/stop/land. Example: ["full", "touch"] gives
            // FullStopLanding, because "full" comes first.
            foreach (string word in cachedWords)
            {
                string w = word.ToLower();
                if (w.Contains("touch"))
                {
                    stateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                    stateFlags.lastVfrLandingIntention = stateFlags.vfrLandingIntention;
                    return true;
                }
                // "low" has to be the whole word once punctuation is removed, so "low," matches
                // but "below" does not. The other keywords match anywhere inside a word, so
                // "landing" matches "land".
                if (StringUtilities.RemovePunctuation(w) == "low")
                {
                    stateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.LowApproach;
                    stateFlags.lastVfrLandingIntention = stateFlags.vfrLandingIntention;
                    return true;
                }
                if (w.Contains("full") || w.Contains("stop") || w.Contains("land"))
                {
                    stateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                    stateFlags.lastVfrLandingIntention = stateFlags.vfrLandingIntention;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Supplies this file's query script for cases where the base flow needs to ask for
        /// intentions.
        /// </summary>
        protected override ScriptGenerator CreateQueryIntentionsScript()
        {
            return new UK_VFR_QueryIntentionsScript(TargetAircraft, ControllerAI, IsProxy);
        }

        /// <summary>
        /// Exactly one of three branches runs, chosen by decision: VfrPriority, then Hold or
        /// IfrPriority, then everything else, which gets report final.
        /// </summary>
        protected override void BuildCircuitLegCommunication(Script script, CommonData commonData,
            IfrSequencingDecision decision, string trafficInfo, int queuePos, string numberText, string followTraffic,
            string runwayId, TextSpeakPhrase tsRunway)
        {
            atcComm = script.NewAtcCommunication(false);

            if (decision == IfrSequencingDecision.VfrPriority)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", roger, report final runway " + tsRunway.text + ", number one.",
                    callsignSpoken + ", roger, report final runway " + tsRunway.speak + ", number one.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", "Number one");
                atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
                atcComm.infoBoxItemData.additive = false;

                // The pending flag is set while the script is being built; the effect comes later,
                // through whatever reads it.
                pendingVfrPriority = true;
                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Report final runway " + tsRunway.text + ", number one, " + callsignText + ".",
                    "Report final runway " + tsRunway.speak + ", number one, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true);
                return;
            }

            if (decision == IfrSequencingDecision.Hold || decision == IfrSequencingDecision.IfrPriority)
            {
                // isFarOut starts true only when ifrDistNm is above 0 and no more than 3. Example:
                // 2.5 gives true; 0 or 4 gives false.
                bool isFarOut = ifrDistNm > 0f && ifrDistNm <= 3f;

                bool hasDepartureTraffic = trafficInfo == "traffic on the runway" ||
                              trafficInfo == "traffic departing the runway";
                // The departure check only runs when the distance test failed, the traffic is on
                // or departing the runway, and this is the player airport.
                if (isFarOut == false && hasDepartureTraffic == true && ControllerAI.Airport.isPlayerAirport)
                {
                    AirportRunwayController runwayController =
                        ControllerAI.Airport.airportInstance.RunwayController;
                    int departureCount = runwayController.ReturnWaitingDepartureCount(runwayId);
                    // Example: 1 waiting departure makes isFarOut true, so the aircraft continues
                    // downwind; 2 or more leave it false, so it orbits.
                    isFarOut = departureCount < 2;
                }

                // "traffic departing the runway" does not contain "on the runway", so it counts as
                // named traffic. "traffic on the runway" and an empty trafficInfo do not.
                bool hasNamedTraffic = !string.IsNullOrEmpty(trafficInfo) && trafficInfo.Contains("on the runway") == false;
                string reportTraffic = hasNamedTraffic ? " Report traffic in sight." : "";

                if (isFarOut)
                {
                    atcComm.transmission.NewPhrase(
                        callsignText + ", roger, number " + numberText + followTraffic + ", continue downwind, " + trafficInfo + "." + reportTraffic,
                        callsignSpoken + ", roger, number " + numberText + followTraffic + ", continue downwind, " + trafficInfo + "." + reportTraffic);
                    atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", "Number " + numberText);
                    atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Continue downwind");
                    atcComm.infoBoxItemData.additive = false;

                    pilotComm = script.NewPilotCommunication(false);
                    action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                        "Continue downwind, number " + numberText + ", " + callsignText + ".",
                        "Continue downwind, number " + numberText + ", " + callsignSpoken + ".");

                    // Continue downwind sets pendingExtend, and the orbit branch below sets its
                    // own flag instead.
                    pendingExtend = true;
                }
                else
                {
                    string breakoutDir = ControllerAI.Airport.GetCircuitDirection(runwayId);
                    // The orbit turns away from the circuit direction: "left" gives "right", and
                    // any other value, including "right", gives "left".
                    string orbitDir = breakoutDir == "left" ? "right" : "left";
                    atcComm.transmission.NewPhrase(
                        callsignText + ", roger, number " + numberText + followTraffic + ", orbit " + orbitDir + ", " + trafficInfo + "." + reportTraffic,
                        callsignSpoken + ", roger, number " + numberText + followTraffic + ", orbit " + orbitDir + ", " + trafficInfo + "." + reportTraffic);
                    atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", "Number " + numberText);
                    
                    atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Orbit " + orbitDir);
                    atcComm.infoBoxItemData.additive = false;

                    pilotComm = script.NewPilotCommunication(false);
                    action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                        "Orbit " + orbitDir + ", number " + numberText + ", " + callsignText + ".",
                        "Orbit " + orbitDir + ", number " + numberText + ", " + callsignSpoken + ".");

                    ady = true;
                }

                if (hasNamedTraffic)
                {
                    // Only named traffic asks the pilot to report it in sight, and only then is
                    // pendingTrafficInSight set.
                    pendingTrafficInSight = true;
                }
                // One evaluator is added here after either branch, because action already holds
                // that branch's readback.
                evaluator = action.parseEntry.NewEvaluator(true);
                return;
            }

            // Report final: advise the closest incoming traffic to follow when it is on a close final.
            string displayTraffic = followTraffic;
            // The follow clause is only worked out for the player airport and when the aircraft is
            // not first in the queue. Otherwise the followTraffic passed in is used unchanged.
            if (ControllerAI.Airport.isPlayerAirport && queuePos > 1)
            {
                var (closestAircraft, distance) = ControllerAI.Airport.airportInstance.RunwayController.ReturnClosestIncomingAircraft(runwayId, TargetAircraft);

                // The clause replaces followTraffic only when the lead aircraft is between 0
                // (exclusive) and 10 (inclusive) miles out, has an airframe name, and its distance
                // rounds to at least 1. Example: 4.3 rounds to 4, giving ", follow the <airframe>
                // on a four mile final"; 0.4 rounds to 0 and is skipped.
                if (closestAircraft != null && distance > 0)
                {
                    if (distance <= 10f)
                    {
                        string leadAirframeName = closestAircraft.AircraftData.AirframeName;
                        int roundedDistance = Mathf.RoundToInt(distance);

                        if (!string.IsNullOrEmpty(leadAirframeName) && roundedDistance > 0)
                        {
                            displayTraffic = ", follow the " + leadAirframeName + 
                                             " on a " + StringUtilities.NumberToWords(roundedDistance) + 
                                             " mile final";
                        }
                    }
                }
            }

            // Five alternative wordings of the same report-final instruction, all built from the
            // same number, traffic clause and runway.
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, number " + numberText + displayTraffic + ", report final runway " + tsRunway.text + ".",
                callsignSpoken + ", roger, number " + numberText + displayTraffic + ", report final runway " + tsRunway.speak + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", thank you, number " + numberText + displayTraffic + ", report final runway " + tsRunway.text + ".",
                callsignSpoken + ", thank you, number " + numberText + displayTraffic + ", report final runway " + tsRunway.speak + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, report final runway " + tsRunway.text + ", number " + numberText + displayTraffic + ".",
                callsignSpoken + ", roger, report final runway " + tsRunway.speak + ", number " + numberText + displayTraffic + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", copied, number " + numberText + displayTraffic + ", report final runway " + tsRunway.text + ".",
                callsignSpoken + ", copied, number " + numberText + displayTraffic + ", report final runway " + tsRunway.speak + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", roger that, number " + numberText + displayTraffic + ", advise on final runway " + tsRunway.text + ".",
                callsignSpoken + ", roger that, number " + numberText + displayTraffic + ", advise on final runway " + tsRunway.speak + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Sequence", "Number " + numberText);
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The readback has no traffic clause, only the runway, the sequence number and the
            // callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Report final runway " + tsRunway.text + ", number " + numberText + ", " + callsignText + ".",
                "Report final runway " + tsRunway.speak + ", number " + numberText + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true);
        }
    }
}

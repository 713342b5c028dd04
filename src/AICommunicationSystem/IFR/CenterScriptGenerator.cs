/*
 * Builds scripted radio exchanges between a controller AI and an aircraft: a notice that the
 * destination lacks a frequency service, refusals for a missing flight plan or a mismatched
 * departure airport, a direct-to-destination clearance, a handoff to the next center by voice and
 * by CPDLC, and a check-in reply that can carry radar contact and a vector instruction. Each
 * generator extends ScriptGenerator and fills its inherited atcComm, pilotComm, action and
 * evaluator fields in turn: an ATC transmission of candidate phrases in text and spoken form,
 * usually followed by a pilot action with readbacks and an evaluator that judges the player's
 * reply. Some generators change the aircraft's AircraftStateFlags while building, and the
 * OnScriptComplete they hand to each Script retunes the radio, refreshes actions or stores the
 * vector instruction once the exchange ends.
 */
using System;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The context-scoped script being created when no appropriate frequency is available.
    /// </summary>
    public class GenericNoFrequencyScript : ScriptGenerator
    {
        /// <summary>
        /// Service label put into the notice, as in "no {frequencyName} services available at" the
        /// destination; set once by the constructor and read only by GenerateScript.
        /// </summary>
        private string frequencyName;
        public GenericNoFrequencyScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string frequencyName) : base(targetAircraft, controllerAI, isProxy) 
        {
            this.frequencyName = frequencyName;
        }

        /// <summary>
        /// Builds one ATC phrase saying the destination has no such service and approving a
        /// frequency change, then a handoff readback that any response satisfies. The destination
        /// name is looked up in AirportsByIcao by the flight plan's destination ICAO, so that ICAO
        /// needs to be a key there.
        /// </summary>
        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);

            string arrivalIcao = TargetAircraft.FlightPlan.planDestinationIcao;
            string arrivalAirportName = WordConverter.FormatAirportName(commonData.AirportData.AirportsByIcao[arrivalIcao].name);
            // The controller's sign-off follows the controller's region and the pilot's follows
            // the aircraft's region, so each side closes in its own phraseology.
            string signoff = ScriptCommon.Signoff(ControllerAI.Region, commonData);
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData);
            string controllerName = ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, no {frequencyName} services available at {arrivalAirportName}, frequency change approved{signoff}.",
                $"{callsignSpoken}, no {frequencyName} services available at {arrivalAirportName}, frequency change approved{signoff}.");
            atcComm.infoBoxItemData.ClearInfoBoxes();

            pilotComm = script.NewPilotCommunication();
            // The pilot side is a handoff action, unlike the acknowledge action the two refusal
            // scripts below use.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true);
            action.transmission.NewPhrase(
                "Frequency change approved, " + callsignText + pilotSignoff + ".",
                "Frequency change approved, " + callsignSpoken + pilotSignoff + ".");

            // With passOnAnyResponse set, whatever the player reads back completes the exchange,
            // so no keywords are registered.
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;
            return script;
        }
    }

    /// <summary>
    /// Refuses service because no flight plan is on file and asks the pilot to file and call back;
    /// GenerateScript sets no aircraft flags.
    /// </summary>
    public class NoFlightPlanScript : ScriptGenerator
    {
        public NoFlightPlanScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);

            string controllerName = ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication();
            // Each NewPhrase call adds one candidate wording as a display text and a spoken text
            // that differ only in the callsign form; two ATC candidates are given here.
            atcComm.transmission.NewPhrase(callsignText + ", " + controllerName +
                                           ", looks like I don't have a flight plan filed for you. Please file your flight plan before contacting me.", callsignSpoken + ", " + controllerName +
                                           ", looks like I don't have a flight plan filed for you. Please file your flight plan before contacting me.");
            atcComm.transmission.NewPhrase(callsignText + ", " + controllerName +
                                           ", I don't seem to have a flight plan on file for you. Please file your flight plan and contact me again.", callsignSpoken + ", " + controllerName +
                                           ", I don't seem to have a flight plan on file for you. Please file your flight plan and contact me again.");

            pilotComm = script.NewPilotCommunication();
            // Three acknowledgement readbacks are offered, and the evaluator below accepts any
            // response, so the player cannot fail this exchange.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase(
                "Roger, " + callsignText + ".", 
                "Roger, " + callsignSpoken + ".");
            action.transmission.NewPhrase(
                "Wilco, " + callsignText + ".", 
                "Wilco, " + callsignSpoken + ".");
            action.transmission.NewPhrase(
                "Roger, " + callsignText + ". Speak to you in a bit.",
                "Roger, " + callsignSpoken + ". Speak to you in a bit.");

            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;
            return script;
        }
    }

    /// <summary>
    /// Tells the pilot that the flight plan's departure airport and the controller's airport
    /// differ, naming both, and asks for the plan to be filed again.
    /// </summary>
    public class WrongAirportScript : ScriptGenerator
    {
        public WrongAirportScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);

            string controllerName = ControllerAI.CommDetails.commName;
            string icaoDeparture = TargetAircraft.FlightPlan.planDepartureIcao;
            string icao = ControllerAI.Airport.icaoId;
            // Both names come from ReturnAirportNameFromDb and ParseAirportName rather than from
            // CommonData.AirportsByIcao and FormatAirportName as in the other generators; the
            // first is the plan's departure ICAO, the second the controller's own airport.
            string parsedFlightPlanAirportName = WordConverter.ParseAirportName(AirportDataExtractorLocal.ReturnAirportNameFromDb(icaoDeparture));
            string parsedAirportName = WordConverter.ParseAirportName(AirportDataExtractorLocal.ReturnAirportNameFromDb(icao));

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + controllerName +
                                           ", your flight plan is filed for " + parsedFlightPlanAirportName +
                                           ", you're at " + parsedAirportName + ". Try filing your flight plan again and call me back.", callsignSpoken + ", " + controllerName +
                                           ", your flight plan is filed for " + parsedFlightPlanAirportName +
                                           ", you're at " + parsedAirportName + ". Try filing your flight plan again and call me back.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase(
                "Roger, " + callsignText + ".",
                "Roger, " + callsignSpoken + ".");
            action.transmission.NewPhrase(
                "Wilco, " + callsignText + ".", 
                "Wilco, " + callsignSpoken + ".");
            action.transmission.NewPhrase(
                "Roger, " + callsignText + ". Speak to you in a bit.", 
                "Roger, " + callsignSpoken + ". Speak to you in a bit.");

            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;
            return script;
        }
    }

    /// <summary>
    /// The center script to signal a direct to airport command.
    /// </summary>
    public class CenterDirectToAirportScript : ScriptGenerator
    {
        /// <summary>
        /// Fix after which the aircraft proceeds direct; Waypoint.invalidWaypoint here, or
        /// EnableStageBNonStarArrival being off, selects the legacy cleared-direct wording.
        /// </summary>
        private readonly Waypoint leaveFix;

        public CenterDirectToAirportScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint leaveFix) : base(targetAircraft, controllerAI, isProxy) 
        { 
            this.leaveFix = leaveFix;
        }

        /// <summary>
        /// Chooses between two wordings. The fix-based one sets the direct-to flags and an expected
        /// time for the direct instruction, and its evaluator checks for destination and fix
        /// keywords; the legacy one only marks the direct-to call and accepts any readback.
        /// </summary>
        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);

            string icao = TargetAircraft.FlightPlan.planDestinationIcao;
            string destName = WordConverter.FormatAirportName(commonData.AirportData.AirportsByIcao[icao].name);

            // When this is false the method returns before any flag below is touched, so only the
            // legacy path's hasCalledDirectToAirport gets set.
            bool hasLeaveFixWaypoint = (Constants.EnableStageBNonStarArrival) && !leaveFix.Equals(Waypoint.invalidWaypoint);
            if (!hasLeaveFixWaypoint)
            {
                return GenerateLegacyScript(script, commonData, destName);
            }
            
            TextSpeakPhrase leaveFixPhrase = new TextSpeakPhrase(leaveFix.nameId, leaveFix.nameSpoken);
            // These flags are written while the script is built, not in OnScriptComplete, so they
            // already hold when TryRefreshActions runs at the end.
            var flags = TargetAircraft.AircraftStateFlags;
            flags.hasCalledDirectToAirport = true;
            flags.suppressInitialVectorAfterDirect = true;
            float remainingNm = TargetAircraft.WaypointPath.DistanceToSegmentEndMiles;
            float gs = TargetAircraft.AircraftData.GroundSpeedKnots;
            // Time to the end of the current path segment in seconds: nautical miles over knots
            // gives hours, times 3600; e.g. 25 nm at 300 kt gives 0.0833 h, about 300 s. A zero or
            // negative distance or ground speed yields 0, which avoids dividing by zero and leaves
            // directInstructionTime at Time.time.
            float etaSec = remainingNm > 0f && gs > 0f ? (remainingNm / gs) * 3600f : 0f;
            // Adds the ETA to Time.time, which already runs at the current time scale; e.g. 300 s
            // becomes Time.time + 300.
            flags.directInstructionTime = Time.time + etaSec;

            atcComm = script.NewAtcCommunication();
            // FAA phraseology says "after" the fix and any other region "after passing"; the
            // capitalised pilot forms open the readback and the info box title.
            bool isFaa = ControllerAI.Region == Phraseology.FAA;
            string atcAfter = isFaa ? "after" : "after passing";
            string pilotAfter = isFaa ? "After" : "After passing";
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {atcAfter} {leaveFixPhrase.text}, proceed direct {destName}.",
                $"{callsignSpoken}, {atcAfter} {leaveFixPhrase.speak}, proceed direct {destName}.");
            atcComm.infoBoxItemData.NewInfoBoxItem($"{pilotAfter} {leaveFixPhrase.text}", $"Direct {destName}");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase($"{pilotAfter} {leaveFixPhrase.text}, proceed direct {destName}, {callsignText}.",
                $"{pilotAfter} {leaveFixPhrase.speak}, proceed direct {destName}, {callsignSpoken}.");

            // Unlike the legacy path, this evaluator does not pass on any response: it holds an
            // exact keyword for the direct-to phrase and one for the fix, whose null text or
            // spoken name is replaced by an empty string.
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.NewKeyword($"direct {destName}", KeywordParseRule.Exact);
            evaluator.NewKeyword(leaveFixPhrase.text ?? "", KeywordParseRule.Exact, "", leaveFixPhrase.speak ?? "");
            evaluator.atcResponse.NewPhrase($"direct {destName}", $"direct {destName}");

            return script;
        }

        /// <summary>
        /// The fallback wording: only hasCalledDirectToAirport is set, three ATC wordings and three
        /// readbacks are offered, and any response completes it. It fills the Script that
        /// GenerateScript created, to which nothing has been added yet.
        /// </summary>
        private Script GenerateLegacyScript(Script script, CommonData commonData, string destName)
        {
            TargetAircraft.AircraftStateFlags.hasCalledDirectToAirport = true;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, cleared direct {destName}, expect further clearance closer to destination.",
                $"{callsignSpoken}, cleared direct {destName}, expect further clearance closer to destination.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, cleared direct {destName}, expect further instructions closer to destination.",
                $"{callsignSpoken}, cleared direct {destName}, expect further instructions closer to destination.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, cleared direct {destName}, expect further closer to destination.",
                $"{callsignSpoken}, cleared direct {destName}, expect further closer to destination.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", $"{destName}");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase($"Wilco, cleared direct {destName}, {callsignText}.", 
                $"Wilco, cleared direct {destName}, {callsignSpoken}.");
            action.transmission.NewPhrase($"Wilco, cleared direct {destName}, expecting further upon closer, {callsignText}.", 
                $"Wilco, cleared direct {destName}, expecting further upon closer, {callsignSpoken}.");
            action.transmission.NewPhrase($"Wilco, cleared direct {destName}, {callsignText}. Speak to you in a bit.", 
                $"Wilco, cleared direct {destName}, {callsignSpoken}. Speak to you in a bit.");

            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        /// <summary>
        /// Runs after either wording completes and asks the controller to refresh the aircraft
        /// through TryRefreshActions, by which time the flags set during generation are in place.
        /// </summary>
        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
    
    /// <summary>
    /// A generic center handoff script after arrival tower is done with the handoff.
    /// </summary>
    public class CenterHandoffScript : ScriptGenerator
    {
        /// <summary>
        /// Frequency of the next center in text and spoken forms; GenerateScript sets it and
        /// OnScriptComplete reads it to tune the radio, so GenerateScript has to run before
        /// completion.
        /// </summary>
        private TextSpeakPhrase centerComm;
        public CenterHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Builds the datalink version of the handoff. The next center comes from the
        /// OnReturnCenterByCoord callback and needs to be a controller, while the tuned controller
        /// may be null. A CONTACT message needing a WU reply always comes first; if the two logon
        /// codes differ, a HANDOVER follows when the next center has a code, otherwise END SERVICE
        /// and LOGOFF. E.g. tuned code A and next code B give CONTACT then HANDOVER; tuned A and a
        /// next center without a code give CONTACT, END SERVICE, LOGOFF; equal codes, both null
        /// included, give CONTACT alone.
        /// </summary>
        public override CPDLCScript GenerateCpdlcScript()
        {
            CPDLCScript script = new CPDLCScript();
            ControllerAI receivingCenter = TargetAircraft.TunedControllerAI;
            ControllerAI nextCenter = ControllerAI.CommonData.OnReturnCenterByCoord.Invoke(TargetAircraft);

            // A null tuned controller gives a null code, which differs from any non-null next code
            // and so leads into the handover branch.
            string receivingCenterLogonCode = receivingCenter?.CPDLCLogonCode;
            string nextCenterLogonCode = nextCenter.CPDLCLogonCode;

            script.AddCPDLCMessageToScript($"CONTACT @{nextCenter.CPDLCLogonCode}@ {nextCenter.CommDetails.commName.ToUpper()} ON @{nextCenter.CommDetails.commValue}@", CPDLCSystem.CPDLCHeader.ResponseRequired.WU);
            
            if (nextCenterLogonCode != receivingCenterLogonCode)
            {
                if (!string.IsNullOrEmpty(nextCenter.CPDLCLogonCode))
                {
                    script.AddCPDLCMessageToScript($"HANDOVER @{nextCenter.CPDLCLogonCode}", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                }
                else
                {
                    script.AddCPDLCMessageToScript("END SERVICE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                    script.AddCPDLCMessageToScript("LOGOFF", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                    // The player's CPDLC login is cleared here, while the script is built, not
                    // when the LOGOFF message is delivered.
                    CPDLCSystem.CPDLC_Server.PlayerLoggedIntoCPDLC = false;
                }
            }
        
            return script;
        }
        
        /// <summary>
        /// Voice version: the next center is looked up again through the same callback, its
        /// frequency is turned into text and spoken forms for that center's region, and the
        /// readback's evaluator checks for the frequency.
        /// </summary>
        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            ControllerAI nextCenter = ControllerAI.CommonData.OnReturnCenterByCoord.Invoke(TargetAircraft);
            string controllerName = nextCenter.CommDetails.commName ?? "";
            centerComm = StringUtilities.ReturnTextSpeakFrequencyByComm(nextCenter.CommDetails.commValue, nextCenter.Region);
            
            var script = new Script(OnScriptComplete);
            string signoff = ScriptCommon.Signoff(ControllerAI.Region, commonData);
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData);
            
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, contact {controllerName} {centerComm.text}{signoff}.",
                                           $"{callsignSpoken}, contact {controllerName} {centerComm.speak}{signoff}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Center Frequency", centerComm.text);
            
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true);
            // When the controller's comms are free two longer readbacks are offered; when they are
            // busy only the short "Center" form remains.
            if (!ControllerAI.AreCommsBusy())
            {
                action.transmission.NewPhrase($"Contact {controllerName} {centerComm.text}, {callsignText}{pilotSignoff}.",
                    $"Contact {controllerName} {centerComm.speak}, {callsignSpoken}{pilotSignoff}.");
                
                action.transmission.NewPhrase($"Center on {centerComm.text}, {callsignText}{pilotSignoff}.",
                    $"Center on {centerComm.speak}, {callsignSpoken}{pilotSignoff}.");
            }
            else  // More likely to choose short phrase if queued communication.
            {
                action.transmission.NewPhrase($"Center {centerComm.text}, {callsignText}{pilotSignoff}.",
                    $"Center {centerComm.speak}, {callsignSpoken}{pilotSignoff}.");
            }

            evaluator = action.parseEntry.NewEvaluator(true);
            // The RadioExact keyword is the frequency text, with null replaced by an empty string;
            // the atcResponse below pairs the controller name with the same frequency.
            evaluator.NewKeyword(centerComm.text ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase($"{controllerName} on {centerComm.text}",
                                            $"{controllerName} on {centerComm.speak}");
            
            return script;
        }

        /// <summary>
        /// Tunes to the frequency saved by GenerateScript, then clears a runway left over from
        /// departure. Only a runway equal to planDepartRunway is cleared, and only before any
        /// descent instruction; e.g. once descent was given, or when a different runway is
        /// assigned, assignedRunway is kept.
        /// </summary>
        public override void OnScriptComplete()
        {
            ControllerAI.TryAutoTuneRadio(TargetAircraft, centerComm.text);
            var flags = TargetAircraft.AircraftStateFlags;
            // Clear departure-assigned runway
            if (!flags.hasDescentInstruction && flags.assignedRunway == TargetAircraft.FlightPlan.planDepartRunway)
            {
                flags.assignedRunway = string.Empty;
            }
        }
    }
    
    /// <summary>
    /// When a request is made to the center to try to say "radar contact" again after missing it during the transition.
    /// </summary>
    public class CenterWithYouScript : ScriptGenerator
    {
        public CenterWithYouScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }
        
        /// <summary>
        /// Unless a descent was instructed, it first re-derives the assigned altitude and queries
        /// altitude and speed instructions. It then asks ScriptCommon.ReturnVectorInstruction for
        /// an instruction and either speaks it with radar contact or identified and a readback, or,
        /// when there is none or the case below applies, gives a short reply and restores the
        /// spoken-state flags.
        /// </summary>
        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var script = new Script(OnScriptComplete);
            // Stays -1 when a descent was instructed, so isAssignedAltUnchanged is then false
            // unless assignedAltitude itself is -1.
            int originalAssignedAltitude = -1;
            var flags = TargetAircraft.AircraftStateFlags;
            if (!flags.hasDescentInstruction)
            {
                originalAssignedAltitude = flags.assignedAltitude;
                int departingAlt = TargetAircraft.FlightPlan.planDepartureAltFeet;
                // Without an assigned altitude the departure altitude is the floor. E.g. no
                // assignment and departure 4000: 4000 <= 4000, so 4000 is assigned unless the
                // first test passes; an assigned 10000 with departure 5000 and the first test
                // failing stays 10000.
                int assignedMinAlt = flags.HasAssignedAlt ? flags.assignedAltitude : departingAlt;
                // ReturnAboveAltitude is given the rounded current altitude, the floor and 3100;
                // when it returns true the flight plan's cruise level is assigned.
                if (AltitudeUtilities.ReturnAboveAltitude(Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude), assignedMinAlt, 3100))
                {
                    // planCruiseLevelFeet is read with int.Parse, so it has to hold an integer
                    // string or a FormatException is thrown.
                    flags.SetAssignedAltitude(int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet), useMetricAltitude, TargetAircraft.ReturnRouteBearing());
                }
                else if (assignedMinAlt <= departingAlt)
                {
                    flags.SetAssignedAltitude(departingAlt, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
                }
                flags.currentVectorInstruction.QueryAltInstruction();
                flags.currentVectorInstruction.QuerySpeedInstruction();
            }
            
            var region = ControllerAI.Region;
            int flightPlanTransitionAlt = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
            string controllerName = ControllerAI.CommDetails.commName ?? "";
            string radarComm = string.Empty;
            string greeting = ScriptCommon.Greeting(commonData);
            bool isAssignedAltUnchanged = originalAssignedAltitude == flags.assignedAltitude;
            ArrivalDescentRegime descentRegime = TargetAircraft.FlightPlan.arrivalDescentRegime;
            bool isRestrictedStarOrPilotsDiscretion = descentRegime == ArrivalDescentRegime.ViaStarRestricted
                || descentRegime == ArrivalDescentRegime.StarPilotsDiscretion;
            
            // True only for FAA phraseology after a descent instruction, on a restricted STAR or
            // pilot's-discretion descent regime, and not yet on approach; then no vector
            // instruction is spoken even if one was returned.
            bool empty = flags.hasDescentInstruction 
                       && region == Phraseology.FAA 
                       && isRestrictedStarOrPilotsDiscretion 
                       && !TargetAircraft.AircraftStateFlags.isOnApproach;
            
            // Snapshot of the spoken-state flags taken before ReturnVectorInstruction runs; the
            // else branch writes them back, undoing any change made for an instruction that is
            // never spoken.
            int lastSpokenSpeed = flags.lastSpokenSpeed;
            int lastSpokenAlt = flags.lastSpokenAltitude;
            string lastSpokenAltimeter = flags.lastSpokenAltimeter;
            bool hasSpokenClearedLocalizer = flags.hasSpokenClearedLocalizer;
            bool hasEnteredSpeedRestriction = flags.hasEnteredSpeedRestriction;
            
            ScriptCommon.TsVectorInstruction returnedInstruction = ScriptCommon.ReturnVectorInstruction(TargetAircraft, this.ControllerAI,
                flags.currentVectorInstruction,
                true, true, false, false,
                isAssignedAltUnchanged);
            TextSpeakPhrase vectorInstruction = returnedInstruction.instruction;
            
            if (!empty && returnedInstruction.hasInstruction)
            {
                // wasInVectorInstruction is set only when the instruction holds more than an
                // altitude.
                if (!returnedInstruction.onlyAltInstruction)
                {
                    flags.wasInVectorInstruction = true;
                }

                // FAA says radar contact once per aircraft, guarded by hasSpokenRadarContact; ICAO
                // says identified on every check-in.
                if (!flags.hasSpokenRadarContact || region == Phraseology.ICAO)
                {
                    flags.hasSpokenRadarContact = true;
                    radarComm = region == Phraseology.FAA ? "radar contact, " : "identified, ";
                }
                
                // space1 follows the comma when there is no greeting but there is a radar phrase,
                // space2 when both are empty; with a greeting no space is added, so the spacing
                // after the comma comes from the greeting string. E.g. FAA, no greeting, first
                // contact: "callsign, name, radar contact, " then the instruction.
                string space1 = (string.IsNullOrEmpty(greeting) && !string.IsNullOrEmpty(radarComm)) ? " " : string.Empty;
                string space2 = (string.IsNullOrEmpty(greeting) && string.IsNullOrEmpty(radarComm)) ? " " : string.Empty;
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, {controllerName}," + greeting + space1 + radarComm + space2 + vectorInstruction.text + ".",
                    $"{callsignSpoken}, {controllerName}," + greeting + space1 + radarComm + space2 + vectorInstruction.speak + ".");
                foreach (var infoData in returnedInstruction.infoBoxItems.infoBoxItems)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(infoData.title, infoData.info);
                }

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
                action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(vectorInstruction.text) + ", "  + callsignText + ".",
                    StringUtilities.CapitalizeFirstInSentence(vectorInstruction.speak)  + ", " + callsignSpoken + ".");
                // The readback is judged by the evaluators returned with the instruction, not by
                // passing on any response.
                action.parseEntry.parseEvaluators = returnedInstruction.evaluators.ToList();
            }
            else
            {
                flags.lastSpokenSpeed = lastSpokenSpeed;
                flags.lastSpokenAltitude = lastSpokenAlt;
                flags.lastSpokenAltimeter = lastSpokenAltimeter;
                flags.hasSpokenClearedLocalizer = hasSpokenClearedLocalizer;
                flags.hasEnteredSpeedRestriction = hasEnteredSpeedRestriction;
                if (!flags.hasSpokenRadarContact || region == Phraseology.ICAO)
                {
                    flags.hasSpokenRadarContact = true;
                    radarComm = region == Phraseology.FAA ? "radar contact" : "identified";
                }
                else
                {
                    // Random.Range with int bounds excludes the upper bound, so each of the four
                    // entries is equally likely; an empty greeting or the empty entry gives the
                    // bare "callsign, name." form.
                    string[] retort = { "roger", "copy", greeting, string.Empty };
                    radarComm = retort[UnityEngine.Random.Range(0, retort.Length)];
                }
                // This branch adds no pilot communication, so the script holds only the
                // controller's reply.
                atcComm = script.NewAtcCommunication();
                if (string.IsNullOrEmpty(radarComm))
                {
                    atcComm.transmission.NewPhrase($"{callsignText}, {controllerName}.",
                        $"{callsignSpoken}, {controllerName}.");
                }
                else
                {
                    atcComm.transmission.NewPhrase($"{callsignText}, {controllerName}, {radarComm}.",
                        $"{callsignSpoken}, {controllerName}, {radarComm}.");
                }
            }
            return script;
        }

        /// <summary>
        /// If the current vector instruction is in a vector segment once the exchange ends, the
        /// aircraft is marked as having been vectored and the instruction is copied into
        /// lastVectorInstruction.
        /// </summary>
        public override void OnScriptComplete()
        {
            var flags = TargetAircraft.AircraftStateFlags;
            if (flags.currentVectorInstruction.IsInVectorSegment)
            {
                flags.wasInVectorInstruction = true;
                flags.lastVectorInstruction.CopyInstruction(flags.currentVectorInstruction);
            }
        }
    }
}

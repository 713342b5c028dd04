/*
 * Produces three US VFR arrival exchanges, each as a ScriptGenerator: an arrival clearance, a
 * handoff to tower, and a redirect to approach for sequencing. Each GenerateScript builds a Script
 * bound to its own OnScriptComplete, adds an ATC transmission with info box items, then adds a
 * pilot action whose evaluator decides whether the readback is accepted. The arrival clearance
 * splits on surface class: Class Bravo gets an altitude-limited clearance and returns early, and
 * every other class falls through to a plain expect-runway call. The two handoff classes store
 * their formatted frequency in a field during GenerateScript, and OnScriptComplete reuses it to
 * auto-tune the radio, so generation must come before completion.
 */
using System.Linq;
using UnityEngine;
using AICommunicationSystem;
using static StringUtilities;
using static AICommunicationSystem.ScriptCommon;
using UnityEngine.UIElements;

namespace AICommunicationSystem.VFR
{
    // ================= US ARRIVAL CLEARANCE =================
    //   Phase B1 -- identify the inbound if pop-up (alreadyIdentified == false)
    //   Phase B2 -- surface-class entry branch:
    //     B2A (None)    -- no restrictions -- EXPECT {rwy}{seq}
    //     B2B (Bravo)   -- cleared into Class Bravo -- MAINTAIN VFR AT OR BELOW {N}, EXPECT {rwy}{seq}
    //
    // Pilot reciprocal (readback):
    //   B2A: "Expect runway {rwy}, {callsign}"   -- keyword: {rwy.speak}
    public class US_VFR_ArrivalClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// Only Bravo selects the altitude-limited branch; every other value takes the plain
        /// expect-runway path.
        /// </summary>
        private readonly UsSurfaceClass surfaceClass;
        /// <summary>
        /// The sequence text is inserted straight after the runway number with no separator added,
        /// so any leading punctuation must be part of the value; an empty value omits the sequence.
        /// </summary>
        private readonly string  sequenceText;
        private readonly string  sequenceSpeak;
        /// <summary>
        /// When false, a "radar contact" lead with the aircraft's present position opens the
        /// transmission.
        /// </summary>
        private readonly bool    alreadyIdentified;

        public US_VFR_ArrivalClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            UsSurfaceClass surfaceClass, string sequenceText, string sequenceSpeak, bool alreadyIdentified = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.surfaceClass      = surfaceClass;
            this.sequenceText      = sequenceText;
            this.sequenceSpeak     = sequenceSpeak;
            this.alreadyIdentified = alreadyIdentified;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // The runway comes from the runway already assigned in the aircraft's state flags, not
            // from a choice made here.
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(
                TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);
            (string commPosition, string vocPosition) = VFR_PassMessageForServiceAction.ResolvePresentPosition(TargetAircraft);

            (string authClause, string autoReadback, string infoBoxLabel, string infoBoxValue) =
                ScriptCommon.ReturnAltimeterClause(ControllerAI.Airport);

            string lead     = alreadyIdentified ? "" : $"radar contact, {commPosition}, ";
            string leadSpk  = alreadyIdentified ? "" : $"radar contact, {vocPosition}, ";

            // Include surface wind when the airport has no ATIS (pop-up inbound without current ATIS info).
            string window = "", wovoc = "";
            Airport ap = ControllerAI.Airport;
            if (ap != null)
            {
                // ATIS counts as active only with both an ATIS frequency and a non-empty
                // information letter; otherwise the surface wind is read out directly.
                bool atisActive = ap.hasAtisFrequency && !string.IsNullOrEmpty(ap.atisInformationLetter);
                if (!atisActive)
                {
                    string wind = ScriptCommon.ReturnWindAtAirport(ap, commonData);
                    // The text and spoken wind fragments are identical and end in ", " so they
                    // slot in before "expect runway".
                    if (!string.IsNullOrEmpty(wind)) { window = wind + ", "; wovoc = wind + ", "; }
                }
            }

            // ----- B2B: cleared into Class Bravo -----
            if (surfaceClass == UsSurfaceClass.Bravo)
            {
                string surfName = UsAirspaceClassification.SpokenSurfaceName(ControllerAI.Airport);
                // The current altitude is rounded up to the next multiple of 500 ft; for example
                // 2,340 ft gives 2340/500 = 4.68, ceiling 5, so 2,500 ft, while exactly 2,500 ft
                // stays 2,500.
                int rawAlt = Mathf.CeilToInt(TargetAircraft.AircraftData.Altitude / 500f) * 500;
                string spokenAlt = StringUtilities.NumberToWords(rawAlt);

                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {lead}cleared into the Class Bravo airspace, maintain VFR at or below {rawAlt}, {window}expect runway {tsRunway.text}{sequenceText}{authClause}.",
                    $"{callsignSpoken}, {leadSpk}cleared into the Class Bravo airspace, maintain VFR at or below {spokenAlt}, {wovoc}expect runway {tsRunway.speak}{sequenceSpeak}{autoReadback}.");
                // The info box values contain a <br> tag, which splits each value over two lines.
                atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", $"Cleared into<br>{surfName} Bravo");
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"VFR at or below<br>{rawAlt} ft");
                atcComm.infoBoxItemData.NewInfoBoxItem("Expect Runway", tsRunway.text);
                if (infoBoxLabel != null) atcComm.infoBoxItemData.NewInfoBoxItem(infoBoxLabel, infoBoxValue);
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Cleared into the Bravo, VFR at or below {rawAlt}, expect runway {tsRunway.text}, {callsignText}.",
                    $"Cleared into the Bravo, VFR at or below {spokenAlt}, expect runway {tsRunway.speak}, {callsignSpoken}.");
                // The readback must contain the word "bravo" and the same rounded altitude as a
                // number; the runway is not checked in this branch.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("bravo",          KeywordParseRule.Exact,        "", "");
                evaluator.NewKeyword($"{rawAlt}",      KeywordParseRule.NumericExact, "", "");
                evaluator.atcResponse.NewPhrase(
                    $"readback cleared into the Bravo, at or below {rawAlt}",
                    $"readback cleared into the Bravo, at or below {spokenAlt}");
                // The early return keeps the plain expect-runway communications from also being
                // added to a Bravo script.
                return script;
            }

            // ----- B2A: no surface-class restrictions -----
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {lead}{window}expect runway {tsRunway.text}{sequenceText}{authClause}.",
                $"{callsignSpoken}, {leadSpk}{wovoc}expect runway {tsRunway.speak}{sequenceSpeak}{autoReadback}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Expect Runway", tsRunway.text);
            if (infoBoxLabel != null) atcComm.infoBoxItemData.NewInfoBoxItem(infoBoxLabel, infoBoxValue);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The pilot readback carries the same altimeter clause as the ATC call, with the text
            // clause in text and the spoken readback clause in speech.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Expect runway {tsRunway.text}{authClause}, {callsignText}.",
                $"Expect runway {tsRunway.speak}{autoReadback}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // Only the spoken runway is matched; "?? """ keeps a null speak form out of
            // NewKeyword.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase($"expect runway {tsRunway.text}", $"expect runway {tsRunway.speak}");
            return script;
        }

        public override void OnScriptComplete()
        {
            // Completion only asks the controller to refresh the aircraft's available actions; no
            // state flags change here.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }

    // ================= US ARRIVAL HANDOFF TO TOWER =================
    // Hands the arriving aircraft over to the tower frequency.
    public class US_VFR_ArrivalTowerHandoffScript : ScriptGenerator
    {
        /// <summary>
        /// Kept unformatted so that OnScriptComplete can store it in the aircraft's flags.
        /// </summary>
        private readonly string towerFreq;
        private readonly string towerNameOverride;
        /// <summary>
        /// Set in GenerateScript and read in OnScriptComplete for auto-tuning.
        /// </summary>
        private TextSpeakPhrase tsTowerFreq;

        public US_VFR_ArrivalTowerHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            string towerFreq, string towerNameOverride = null)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.towerFreq         = towerFreq;
            this.towerNameOverride = towerNameOverride;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Without an override, the name is the airport's name followed by " Tower".
            string towerName = towerNameOverride ?? $"{ControllerAI.Airport.name} Tower";
            tsTowerFreq = StringUtilities.ReturnTextSpeakFrequencyByComm(towerFreq, ControllerAI.Region);

            atcComm = script.NewAtcCommunication(false);
            // Two ATC variants are added, with and without "on" before the frequency.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, contact {towerName} {tsTowerFreq.text}.",
                $"{callsignSpoken}, contact {towerName} {tsTowerFreq.speak}.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, contact {towerName} on {tsTowerFreq.text}.",
                $"{callsignSpoken}, contact {towerName} on {tsTowerFreq.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", tsTowerFreq.text);

            pilotComm = script.NewPilotCommunication(false);
            // The action is created with empty phrases, and its pilot phrasings are then added as
            // separate transmissions.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true, "", "");
            action.transmission.NewPhrase(
                $"Contact tower {tsTowerFreq.text}, {callsignText}.",
                $"Contact tower {tsTowerFreq.speak}, {callsignSpoken}.");
            action.transmission.NewPhrase(
                $"Tower on {tsTowerFreq.text}, {callsignText}.",
                $"Tower on {tsTowerFreq.speak}, {callsignSpoken}.");
            // The extra phrasing with the shortened name is added only when stripping actually
            // changes the name, which avoids adding the same phrase twice.
            string strippedName = StringUtilities.StripFacilityTypeWord(towerName);
            if (strippedName != towerName)
            {
                action.transmission.NewPhrase(
                    $"Contact {strippedName} {tsTowerFreq.text}, {callsignText}.",
                    $"Contact {strippedName} {tsTowerFreq.speak}, {callsignSpoken}.");
            }
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The readback is matched on the text form of the frequency, not its spoken form.
            evaluator.NewKeyword(tsTowerFreq.text ?? "", KeywordParseRule.RadioExact, "", "");
            evaluator.atcResponse.NewPhrase($"tower on {tsTowerFreq.text}", $"tower on {tsTowerFreq.speak}");

            return script;
        }

        public override void OnScriptComplete()
        {
            // The flight-service and VFR intent flags are cleared, and the tower frequency is
            // recorded, before HandoffAircraft runs, so that the handoff sees the arrival state
            // already reset.
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            flags.ResetFlightServiceState();
            flags.usArrivalSatelliteIcao = string.Empty;
            flags.hasVFRClearance = false;
            flags.lookingForVFRDeparture = false;
            flags.lookingForVFRCircuits = false;
            flags.usArrivalTowerCommValue = towerFreq;

            ControllerAI.HandoffAircraft(TargetAircraft);
            // The radio is tuned with the same formatted text used in the transmissions.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, tsTowerFreq.text);
        }
    }

    // ================= US CONTACT APPROACH REDIRECT =================
    // Sends the aircraft to the approach frequency for sequencing.
    public class US_VFR_ContactApproachRedirectScript : ScriptGenerator
    {
        private TextSpeakPhrase tsApproachFreq;

        public US_VFR_ContactApproachRedirectScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // If the airport has no Approach frequency, the combined Approach/Departure frequency
            // is tried next; if both are empty, an empty string is formatted.
            string approachFreq = ControllerAI.Airport.ReturnFrequencyByType(Frequency.Approach, commonData, "");
            if (string.IsNullOrEmpty(approachFreq))
                approachFreq = ControllerAI.Airport.ReturnFrequencyByType(Frequency.ApproachDeparture, commonData, "");
            tsApproachFreq = StringUtilities.ReturnTextSpeakFrequencyByComm(approachFreq, ControllerAI.Region);
            string approachName = $"{ControllerAI.Airport.name} Approach";

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, contact {approachName} {tsApproachFreq.text} for sequencing.",
                $"{callsignSpoken}, contact {approachName} {tsApproachFreq.speak} for sequencing.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Approach Frequency", tsApproachFreq.text);

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true, "", "");
            action.transmission.NewPhrase(
                $"Contact approach {tsApproachFreq.text}, {callsignText}.",
                $"Contact approach {tsApproachFreq.speak}, {callsignSpoken}.");
            // No keywords are added; passOnAnyResponse is set instead, and the evaluator is
            // Standalone rather than Join.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            // The circuit flag and landing intention are cleared before tuning the radio to the
            // approach frequency.
            flags.SetLookingForVFRCircuits(false);
            flags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.None;
            ControllerAI.TryAutoTuneRadio(TargetAircraft, tsApproachFreq.text);
        }
    }
}

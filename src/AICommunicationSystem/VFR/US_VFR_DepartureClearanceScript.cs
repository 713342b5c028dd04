/*
 * Builds a US VFR departure clearance exchange in this order: the ATC clearance, then the pilot
 * readback, then an ATC acknowledgement, and sometimes a pilot acknowledgement of a handoff to
 * ground. The readback is checked for the altitude, the squawk and, in Bravo airspace, the word
 * bravo. GenerateScript also sets departure flags on the aircraft and may assign a service squawk.
 * When the pilot is handed off to ground or shown its frequency, that frequency is stored in
 * closeGroundFreqText. OnScriptComplete then auto-tunes to it before refreshing the controller's
 * actions.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US/CA VFR departure clearance: "cleared out of the <field> Bravo airspace [if Bravo]",
    /// "maintain VFR at or below <field elevation + 1,900 ft>",
    /// "departure frequency <frequency> [if any]",
    /// "squawk <code>".
    /// </summary>
    public class US_VFR_DepartureClearanceScript : ScriptGenerator
    {
        private readonly bool wantsFlightFollowing;
        private readonly UsSurfaceClass surfaceClass;
        /// <summary>
        /// Set only on the two branches that hand the pilot to ground or show its frequency. It
        /// stays null otherwise, so no auto-tune happens.
        /// </summary>
        private string closeGroundFreqText;

        public US_VFR_DepartureClearanceScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            UsSurfaceClass surfaceClass,
            bool wantsFlightFollowing) : base(targetAircraft, controllerAI, isProxy)
        {
            this.surfaceClass = surfaceClass;
            this.wantsFlightFollowing = wantsFlightFollowing;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Airport airport = ControllerAI.Airport;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

            Script script = new Script(OnScriptComplete);

            string planDepartRunway = TargetAircraft.AircraftStateFlags.hasFlightPlan
                ? TargetAircraft.FlightPlan.planDepartRunway
                : string.Empty;

            // Departure frequency (empty if none)
            TextSpeakPhrase tsDepFreq = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                airport.icaoId, airport.GetDepartureFrequencyType(), ControllerAI.Region, commonData, planDepartRunway);
            // When this is false, every departure-frequency phrase below is empty, so the
            // clearance goes straight from altitude to squawk.
            bool hasDepFreq = !string.IsNullOrEmpty(tsDepFreq.text);

            // Occasionally phrase the departure frequency as "will be"
            bool saysFrequencyWillChange = hasDepFreq && Random.value < 0.5f;
            // The plain and spoken clearance forms share the same "will be" choice, and the
            // readback forms below never include it. Each form ends in ", " so it fits directly
            // before "squawk".
            string freqPhrasePlain = hasDepFreq
                ? "departure frequency " + (saysFrequencyWillChange ? "will be " : "") + tsDepFreq.text + ", "
                : string.Empty;
            string freqPhraseSpeak = hasDepFreq
                ? "departure frequency " + (saysFrequencyWillChange ? "will be " : "") + tsDepFreq.speak + ", "
                : string.Empty;
            string freqPhraseReadback = hasDepFreq
                ? "departure " + tsDepFreq.text + ", "
                : string.Empty;
            string freqPhraseReadbackSpeak = hasDepFreq
                ? "departure " + tsDepFreq.speak + ", "
                : string.Empty;

            // Squawk
            if (!flags.HasAssignedSquawk || FrequencyManagement.FlightServiceSquawkPool.IsConspicuityCode(flags.assignedSquawk))
            {
                // A new code is drawn when none is assigned or the current one is a conspicuity
                // code. An aircraft that already holds any other code keeps it across repeated
                // clearances.
                flags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool.GetServiceSquawk(ControllerAI.VFRAIRegion);
            }
            string squawk = flags.assignedSquawk;

            // Altitude restriction: departure field elevation + 1,900 ft, rounded to next 500 ft
            int restrictionFeet = ResolveDepartureRestrictionFeet(airport);
            // Spoken form of the same number, so text and speech agree.
            string restrictionWords = StringUtilities.NumberToWords(restrictionFeet);

            // Only Bravo airspace adds the "cleared out of" wording, the Airspace info box item,
            // the readback prefix and the bravo keyword.
            bool isClassBin = surfaceClass == UsSurfaceClass.Bravo;
            string airspaceName = UsAirspaceClassification.SpokenSurfaceName(airport);
            string airspacePhrasePrefix = isClassBin
                ? "cleared out of the " + airspaceName + " Bravo airspace, "
                : string.Empty;

            // Arm flight-following timing for this departure
            flags.usVfrDepartureClearanceIssued = true;
            // Recorded on the aircraft's flags, so the choice outlives this script.
            flags.usVfrDepartureWantsFF = wantsFlightFollowing;
            // An aircraft already flagged for circuits is not switched to departure.
            if (!flags.lookingForVFRCircuits)
            {
                flags.SetLookingForVFRDeparture(true);
            }

            // Departure frequency given: pilot is expected to check in on departure
            if (hasDepFreq)
            {
                // Set only when a departure frequency was read out.
                flags.vfrGroundFlightFollowingRequested = true;
            }

            atcComm = script.NewAtcCommunication(false);
            // For example, with no Bravo and no departure frequency the text is "<callsign>,
            // maintain VFR at or below 2500, squawk <code>."
            atcComm.transmission.NewPhrase(
                string.Format("{0}, {1}maintain VFR at or below {2}, {3}squawk {4}.",
                    callsignText, airspacePhrasePrefix, restrictionFeet, freqPhrasePlain, squawk),
                callsignSpoken + ", " + airspacePhrasePrefix + "maintain VFR at or below " + restrictionWords + ", "
                + freqPhraseSpeak + "squawk " + squawk + ".");
            if (isClassBin)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", "Cleared out of<br>" + airspaceName + " Bravo");
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", string.Format("VFR at or below<br>{0} ft", restrictionFeet));
            if (hasDepFreq)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Departure", tsDepFreq.text);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);
            if (wantsFlightFollowing)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Flight Following", "After departure");
            }
            atcComm.infoBoxItemData.additive = false;

            string readbackPrefix = isClassBin
                ? "Cleared out of the " + airspaceName + " Bravo, "
                : string.Empty;
            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                string.Format("{0}VFR at or below {1}, {2}squawk {3}, {4}.",
                    readbackPrefix, restrictionFeet, freqPhraseReadback, squawk, callsignText),
                readbackPrefix + "VFR at or below " + restrictionWords + ", " + freqPhraseReadbackSpeak
                + "squawk " + squawk + ", " + callsignSpoken + ".");
            // The numbers are matched NumericExact, so the readback must contain the exact
            // restriction number and the squawk digits. atcResponse is the phrase ATC uses to ask
            // for them again.
            evaluator = action.parseEntry.NewEvaluator();
            if (isClassBin)
            {
                evaluator.NewKeyword("bravo");
            }
            // Formatting with "{0}" gives plain digits with no thousands separator, e.g. 2500,
            // which matches the number in the clearance text.
            evaluator.NewKeyword(string.Format("{0}", restrictionFeet), KeywordParseRule.NumericExact, "", "");
            evaluator.NewKeyword(squawk ?? "", KeywordParseRule.NumericExact, "", "");
            evaluator.atcResponse.NewPhrase(
                string.Format("readback squawk {0} and altitude {1}", squawk, restrictionFeet),
                "readback squawk " + squawk + " and altitude " + StringUtilities.NumberToWords(restrictionFeet));

            // After readback, optionally send the pilot to ground (same facility) for taxi.
            // Skipped for airports with no ground frequency.
            TextSpeakPhrase tsGround = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                airport.icaoId, Frequency.Ground, ControllerAI.Region, commonData, planDepartRunway);
            bool hasGroundFreq = !string.IsNullOrEmpty(tsGround.text);
            // When the controller's comm is of ground type the pilot is already on ground, so no
            // handoff is needed.
            bool alreadyOnGround = ControllerAI.CommDetails != null
                && ControllerAI.CommDetails.frequency == Frequency.Ground;

            AtcCommunication atcAck = script.NewAtcCommunication(false);
            // Exactly one of four replies is built: on ground already (call back when ready), no
            // ground frequency, a 35% chance of only confirming while the ground frequency is
            // shown, and otherwise a spoken handoff to ground with a pilot acknowledgement.
            if (alreadyOnGround)
            {
                atcAck.transmission.NewPhrase(
                    callsignText + ", readback correct. Call me back when ready to taxi.",
                    callsignSpoken + ", reedback correct. Call me back when ready to taxi.");
                atcAck.transmission.NewPhrase(
                    callsignText + ", readback correct.",
                    callsignSpoken + ", reedback correct.");
            }
            else if (!hasGroundFreq)
            {
                atcAck.transmission.NewPhrase(
                    callsignText + ", readback correct.",
                    callsignSpoken + ", reedback correct.");
            }
            else if (Random.value < 0.35f)
            {
                // Sometimes ATC only confirms the readback and the ground frequency is shown
                atcAck.transmission.NewPhrase(
                    callsignText + ", readback correct.",
                    callsignSpoken + ", reedback correct.");
                // The frequency is not read aloud on this branch, but it is shown and then
                // auto-tuned on completion.
                atcAck.infoBoxItemData.NewInfoBoxItem("Ground Frequency", tsGround.text);
                atcAck.infoBoxItemData.additive = true;
                closeGroundFreqText = tsGround.text;
            }
            else
            {
                atcAck.transmission.NewPhrase(
                    callsignText + ", readback correct. Contact ground " + tsGround.text + " when ready to taxi.",
                    callsignSpoken + ", reedback correct. Contact ground " + tsGround.speak + " when ready to taxi.");
                atcAck.transmission.NewPhrase(
                    callsignText + ", readback correct, contact ground " + tsGround.text + " for taxi.",
                    callsignSpoken + ", reedback correct, contact ground " + tsGround.speak + " for taxi.");
                atcAck.infoBoxItemData.NewInfoBoxItem("Ground Frequency", tsGround.text);
                atcAck.infoBoxItemData.additive = true;

                string signoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);
                // Reassigns the pilotComm and action fields. The readback action above was already
                // added to the script and is unaffected.
                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(
                    TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
                action.transmission.NewPhrase(
                    "Ground " + tsGround.text + " when ready, " + callsignText + signoff + ".",
                    "Ground " + tsGround.speak + " when ready, " + callsignSpoken + signoff + ".");
                action.transmission.NewPhrase(
                    "Over to ground when ready to taxi, " + callsignText + signoff + ".",
                    "Over to ground when ready to taxi, " + callsignSpoken + signoff + ".");

                closeGroundFreqText = tsGround.text;
            }

            return script;
        }

        private static int ResolveDepartureRestrictionFeet(Airport airport)
        {
            // A null airport counts as field elevation 0, which gives a restriction of 2000 ft.
            int fieldElevation = airport != null ? airport.elevationFeet : 0;
            // Adding 499 before integer division rounds up to the next 500 ft. Elevation 620 gives
            // 620+1900=2520, +499=3019, /500=6, *500=3000. Elevation 100 gives exactly 2000 and
            // stays at 2000.
            return ((fieldElevation + 1900 + 499) / 500) * 500; // ceiling to 500 ft increment
        }

        public override void OnScriptComplete()
        {
            // Tuning happens only when a ground frequency was stored. The refresh runs in every
            // case.
            if (!string.IsNullOrEmpty(closeGroundFreqText))
            {
                ControllerAI.TryAutoTuneRadio(TargetAircraft, closeGroundFreqText);
            }
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

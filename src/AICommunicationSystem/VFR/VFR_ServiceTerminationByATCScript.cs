/*
 * Builds the controller-initiated end of a flight service, worded by the controller's VFR region,
 * along with the matching pilot readback. GenerateScript draws a conspicuity code, stores it as
 * the assigned squawk and captures the service type. A region switch then picks the release
 * wording; the US branch may hand the pilot to a named contact frequency or approve an advisory or
 * plain frequency change. OnScriptComplete logs and resets the service, clears the VFR clearance
 * and intent flags, and unannounces the aircraft. After a US contact handoff it also tunes the
 * radio.
 */
using AICommunicationSystem;
using UnityEngine;
using static StringUtilities;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// The ATC-initiated (radar) service release — e.g. exiting the zone or handing off
    /// to a tower/area. For the pilot-initiated "terminate service now" request, see
    /// <see cref="VFR_TerminateServiceScript"/>.
    /// </summary>
    public class VFR_ServiceTerminationByATCScript : ScriptGenerator
    {
        /// <summary>
        /// contactName, contactFreq and advisoryRelease are set only by the second constructor. The
        /// first leaves them at their defaults, so a US release built with it takes the plain
        /// "frequency change approved" branch.
        /// </summary>
        private readonly string contactName;
        private readonly string contactFreq;
        private readonly bool advisoryRelease;

        /// <summary>
        /// Assigned only in the US branch when contactFreq is given. Its text then selects the
        /// frequency readback and the radio auto-tune in OnScriptComplete.
        /// </summary>
        private TextSpeakPhrase tsContactFreq;

        // UK releases leave out the conspicuity squawk one time in ten.
        private bool saidConspicuity = true;

        public VFR_ServiceTerminationByATCScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public VFR_ServiceTerminationByATCScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            string contactName,
            string contactFreq,
            bool advisoryRelease = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.contactName = contactName;
            this.contactFreq = contactFreq;
            this.advisoryRelease = advisoryRelease;
        }

        public override Script GenerateScript()
        {
            string squawk = FrequencyManagement.FlightServiceSquawkPool.GetConspicuityCode(ControllerAI.VFRAIRegion);
            bool isUK = ControllerAI.VFRAIRegion == AICommunicationSystem.ControllerAI.AIRegion.UK;
            // UK readbacks say the word "conspicuity"; other regions read back the drawn code
            // itself.
            string conspicuityToken = isUK ? "conspicuity" : squawk;
            // Only the UK branch reads this. With comms it gives a single release sentence;
            // without them it offers leaving-coverage wordings.
            bool atcHasComms = !ControllerAI.AreCommsEmpty();

            // Capture the service type before it is reset.
            AircraftStateFlags.FlightServiceType releasedServiceType =
                TargetAircraft.AircraftStateFlags.flightServiceType;

            // Set during GenerateScript, so the assigned squawk already holds the conspicuity code
            // before the pilot reads it back.
            TargetAircraft.AircraftStateFlags.assignedSquawk = squawk;

            var script = new Script(OnScriptComplete);

            string atcSignoff = ScriptCommon.Signoff(ControllerAI.Region, ControllerAI.CommonData, false, false);
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, ControllerAI.CommonData, false, false);

            atcComm = script.NewAtcCommunication(false);
            // Any region other than UK, US and AU takes the generic "service terminated" wording
            // in the default case.
            switch (ControllerAI.VFRAIRegion)
            {
                case AICommunicationSystem.ControllerAI.AIRegion.UK:
                    // UK release with the service release clause.
                    ScriptCommon.ReturnServiceReleaseClause(ControllerAI, TargetAircraft,
                        out string rTextClause, out string rSpeakClause);
                    // Random.value lies between 0 and 1, so values below 0.1 drop the squawk
                    // clause. Outside the UK saidConspicuity stays true, so only UK releases can
                    // omit it.
                    saidConspicuity = UnityEngine.Random.value >= 0.1f;
                    string ukConspicuity = saidConspicuity ? ", squawk conspicuity" : "";

                    // Traffic and radar control services get their own release sentence.
                    string ukReleasePhrase = ScriptCommon.UkServiceTerminated(releasedServiceType);
                    // Other service types, including None, fall back to the generic "service
                    // terminated" or to wordings that name no service at all.
                    bool ukMatchedReleaseType =
                        releasedServiceType == AircraftStateFlags.FlightServiceType.Traffic
                        || releasedServiceType == AircraftStateFlags.FlightServiceType.RadarControl;

                    if (atcHasComms)
                    {
                        string release = ukMatchedReleaseType ? ukReleasePhrase : "service terminated";
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, {release}{ukConspicuity}{rTextClause}{atcSignoff}.",
                            $"{callsignSpoken}, {release}{ukConspicuity}{rSpeakClause}{atcSignoff}.");
                    }
                    else
                    {
                        if (ukMatchedReleaseType)
                        {
                            // A matched type gets three coverage wordings plus one "heading out of
                            // my area now" wording, each followed by the type-specific release
                            // phrase.
                            string[] ukCoveragePhrases =
                            {
                                "leaving my radar coverage",
                                "leaving radar coverage",
                                "leaving my coverage",
                            };
                            foreach (string cov in ukCoveragePhrases)
                            {
                                atcComm.transmission.NewPhrase(
                                    $"{callsignText}, {cov}, {ukReleasePhrase}{ukConspicuity}{rTextClause}{atcSignoff}.",
                                    $"{callsignSpoken}, {cov}, {ukReleasePhrase}{ukConspicuity}{rSpeakClause}{atcSignoff}.");
                            }
                            atcComm.transmission.NewPhrase(
                                $"{callsignText}, heading out of my area now, {ukReleasePhrase}{ukConspicuity}{rTextClause}{atcSignoff}.",
                                $"{callsignSpoken}, heading out of my area now, {ukReleasePhrase}{ukConspicuity}{rSpeakClause}{atcSignoff}.");
                        }
                        else
                        {
                            // An unmatched type gets three leaving wordings with no release
                            // phrase, only the optional conspicuity clause, the release clause and
                            // the signoff.
                            string[] ukLeavePhrases =
                            {
                                "leaving my area",
                                "leaving my coverage",
                                "heading out of my area now",
                            };
                            foreach (string phrase in ukLeavePhrases)
                            {
                                atcComm.transmission.NewPhrase(
                                    $"{callsignText}, {phrase}{ukConspicuity}{rTextClause}{atcSignoff}.",
                                    $"{callsignSpoken}, {phrase}{ukConspicuity}{rSpeakClause}{atcSignoff}.");
                            }
                        }
                    }
                    break;

                case AICommunicationSystem.ControllerAI.AIRegion.US:
                    // With a contact frequency, keep it for the readback and for
                    // tuning the radio once the script completes.
                    if (!string.IsNullOrEmpty(contactFreq))
                    {
                        // The contact frequency is formatted for the controller's region. The text
                        // form goes into the written phrase and the info box, the speak form into
                        // the spoken phrase.
                        tsContactFreq = StringUtilities.ReturnTextSpeakFrequencyByComm(contactFreq, ControllerAI.Region);
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, radar service terminated, squawk {squawk}, contact {contactName} {tsContactFreq.text}{atcSignoff}.",
                            $"{callsignSpoken}, radar service terminated, squawk {squawk}, contact {contactName} {tsContactFreq.speak}{atcSignoff}.");
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, squawk {squawk}, radar service terminated, contact {contactName} {tsContactFreq.text}{atcSignoff}.",
                            $"{callsignSpoken}, squawk {squawk}, radar service terminated, contact {contactName} {tsContactFreq.speak}{atcSignoff}.");
                        atcComm.infoBoxItemData.NewInfoBoxItem("Contact", $"{contactName}<br>{tsContactFreq.text}");
                    }
                    else if (advisoryRelease)
                    {
                        // Advisory release without a frequency.
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, radar service terminated, squawk {squawk}, change to advisory frequency approved{atcSignoff}.",
                            $"{callsignSpoken}, radar service terminated, squawk {squawk}, change to advisory frequency approved{atcSignoff}.");
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, squawk {squawk}, radar service terminated, change to advisory frequency approved{atcSignoff}.",
                            $"{callsignSpoken}, squawk {squawk}, radar service terminated, change to advisory frequency approved{atcSignoff}.");
                    }
                    else
                    {
                        // Plain "frequency change approved" when we have no
                        // one to hand the pilot off to.
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, radar service terminated, squawk {squawk}, frequency change approved{atcSignoff}.",
                            $"{callsignSpoken}, radar service terminated, squawk {squawk}, frequency change approved{atcSignoff}.");
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, squawk {squawk}, radar service terminated, frequency change approved{atcSignoff}.",
                            $"{callsignSpoken}, squawk {squawk}, radar service terminated, frequency change approved{atcSignoff}.");
                    }
                    break;

                case AICommunicationSystem.ControllerAI.AIRegion.AU:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, surveillance service terminated, squawk {squawk}{atcSignoff}.",
                        $"{callsignSpoken}, surveillance service terminated, squawk {squawk}{atcSignoff}.");
                    break;

                default:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, service terminated, squawk {squawk}{atcSignoff}.",
                        $"{callsignSpoken}, service terminated, squawk {squawk}{atcSignoff}.");
                    break;
            }
            // The Squawk item is added in every region, including a UK release that left the
            // conspicuity squawk unspoken.
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The readback is chosen in order: a US contact frequency first, then a UK release
            // without conspicuity, then the plain squawk readback for every other case.
            if (!string.IsNullOrEmpty(tsContactFreq.text))
            {
                // US frequency-change readback — parrots the assigned frequency and
                // contact name rather than just the squawk.
                action = pilotComm.NewAction(
                    TargetAircraft,
                    ControllerAI.CommonData,
                    "Readback",
                    true,
                    $"Squawk {conspicuityToken}, {contactName} on {tsContactFreq.text}, {callsignText}{pilotSignoff}.",
                    $"Squawk {conspicuityToken}, {contactName} on {tsContactFreq.speak}, {callsignSpoken}{pilotSignoff}.");
            }
            else if (!saidConspicuity)
            {
                // Only a UK release can reach this branch, because saidConspicuity stays true
                // elsewhere.
                action = pilotComm.NewAction(
                    TargetAircraft,
                    ControllerAI.CommonData,
                    "Readback",
                    true,
                    $"Roger, {callsignText}{pilotSignoff}.",
                    $"Roger, {callsignSpoken}{pilotSignoff}.");
            }
            else
            {
                action = pilotComm.NewAction(
                    TargetAircraft,
                    ControllerAI.CommonData,
                    "Readback",
                    true,
                    $"Squawk {conspicuityToken}, {callsignText}{pilotSignoff}.",
                    $"Squawk {conspicuityToken}, {callsignSpoken}{pilotSignoff}.");
            }
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // This mirrors the readback choice above. With no conspicuity spoken, any reply
            // passes; otherwise "squawk" is required, plus the numeric code outside the UK. A US
            // contact readback therefore needs the code but not the frequency.
            if (!saidConspicuity)
            {
                evaluator.passOnAnyResponse = true;
            }
            else
            {
                evaluator.NewKeyword("squawk", KeywordParseRule.Exact, "", "");
                if (!isUK)
                {
                    evaluator.NewKeyword(squawk, KeywordParseRule.NumericExact, "", "");
                }
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            var f = TargetAircraft.AircraftStateFlags;
            // The log runs before ResetFlightServiceState, so the message reads the service type
            // that is being ended.
            EventLogger.Log("[VFR - Debug] Service terminated by ATC: "
                            + TargetAircraft.AircraftData.CallsignText
                            + " " + $"{f.flightServiceType} on {ControllerAI.CommDetails.commValue}"
                            , true);
            f.ResetFlightServiceState();
            f.hasVFRClearance = false;
            f.lookingForVFRDeparture = false;
            f.lookingForVFRCircuits = false;
            // An advisory release, or one without a contact frequency, leaves
            // usArrivalTowerCommValue unchanged.
            if (!advisoryRelease && !string.IsNullOrEmpty(contactFreq))
            {
                f.usArrivalTowerCommValue = contactFreq;  // Track destination tower frequency
            }
            ControllerAI.UnannounceAircraft(TargetAircraft);
            ControllerAI.TryRefreshActions(TargetAircraft);
            // The radio is tuned last, after the aircraft is unannounced and its actions
            // refreshed, and only after a US contact-frequency release.
            if (!string.IsNullOrEmpty(tsContactFreq.text))
            {
                ControllerAI.TryAutoTuneRadio(TargetAircraft, tsContactFreq.text);
            }
        }
    }
}

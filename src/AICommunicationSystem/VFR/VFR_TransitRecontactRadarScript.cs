/*
 * Tells a transiting aircraft its crossing is complete and sends it back to the radar unit
 * recorded in its flags; on completion it transfers the aircraft to that frequency. The radar name
 * comes from vfrTransitRadarCommName and the frequency from vfrTransitCommValue. The same comm
 * value drives the spoken frequency, the readback keyword and the transfer.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>VFR zone transit: post-crossing outbound handoff to radar.</summary>
    public class VFR_TransitRecontactRadarScript : ScriptGenerator
    {
        public VFR_TransitRecontactRadarScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            Script script = new Script(OnScriptComplete);

            // An empty stored radar name is replaced by the word "Radar".
            string radarName = !string.IsNullOrEmpty(flags.vfrTransitRadarCommName)
                ? flags.vfrTransitRadarCommName
                : "Radar";
            TextSpeakPhrase tsRadar = StringUtilities.ReturnTextSpeakFrequencyByComm(
                flags.vfrTransitCommValue, ControllerAI.Region);
            // The controller sign-off uses the controller's region and the pilot's uses the
            // aircraft's region, so the two can differ.
            string signoff = ScriptCommon.Signoff(ControllerAI.Region, commonData, false, false);
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false, false);
            // Chosen once per script with even odds, and reused in the evaluator's ATC response so
            // every phrase uses the same verb.
            string contactVerb = Random.value < 0.5f ? "recontact" : "contact";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", crossing complete, " + contactVerb + " " + radarName + " " + tsRadar.text + signoff + ".",
                callsignSpoken + ", crossing complete, " + contactVerb + " " + radarName + " " + tsRadar.speak + signoff + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", " + contactVerb + " " + radarName + " " + tsRadar.text + signoff + ".",
                callsignSpoken + ", " + contactVerb + " " + radarName + " " + tsRadar.speak + signoff + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Contact", radarName + "<br>" + tsRadar.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Readback",
                true,
                radarName + " " + tsRadar.text + ", " + callsignText + pilotSignoff + ".",
                radarName + " " + tsRadar.speak + ", " + callsignSpoken + pilotSignoff + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The readback is keyed on the spoken radar frequency with the radio-exact rule; a
            // null speak form becomes an empty keyword.
            evaluator.NewKeyword(tsRadar.speak ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase(
                contactVerb + " " + radarName + " " + tsRadar.text,
                contactVerb + " " + radarName + " " + tsRadar.speak);

            return script;
        }

        public override void OnScriptComplete()
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            // Without a stored comm value, no transfer, handoff or tuning happens.
            if (string.IsNullOrEmpty(flags.vfrTransitCommValue))
            {
                return;
            }

            // The frequency is recomputed from the flags at completion. The transfer and handoff
            // come before auto-tuning with its display text.
            TextSpeakPhrase tsRadar = StringUtilities.ReturnTextSpeakFrequencyByComm(
                flags.vfrTransitCommValue, ControllerAI.Region);
            ControllerAI.TransferShortenedCallsign(TargetAircraft, flags.vfrTransitCommValue);
            ControllerAI.HandoffAircraft(TargetAircraft);
            ControllerAI.TryAutoTuneRadio(TargetAircraft, tsRadar.text);
        }
    }
}

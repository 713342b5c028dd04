/*
 * Hands a flight-following aircraft to the next facility. A constructor captures the next
 * facility's name, frequency and phraseology region, either from another controller or given
 * directly. GenerateScript formats the frequency, builds the ATC contact instruction and several
 * accepted pilot wordings, and requires the frequency in the readback. On completion the current
 * controller hands the aircraft off and then tries to tune its radio to the new frequency.
 */
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US: hands a flight-following aircraft off to the next facility. ATC issues the
    /// contact instruction with the frequency; the pilot reads back the frequency,
    /// then the aircraft is handed off and its radio tuned.
    /// </summary>
    public class US_VFR_FFHandoffScript : ScriptGenerator
    {
        private readonly string nextName;
        private readonly string nextCommValue;
        private readonly Phraseology nextRegion;
        /// <summary>
        /// Assigned in GenerateScript and read again in OnScriptComplete, so the script must be
        /// generated before it completes.
        /// </summary>
        private TextSpeakPhrase nextComm;

        public US_VFR_FFHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ControllerAI nextController)
            : base(targetAircraft, controllerAI, isProxy)
        {
            nextName = nextController.CommDetails.commName;
            nextCommValue = nextController.CommDetails.commValue;
            nextRegion = nextController.Region;
        }
        /// <summary>Handoff to a declared outside transfer target — name/freq given directly, no controller reference.</summary>
        public US_VFR_FFHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
                                      string facilityName, string facilityFreq)
            : base(targetAircraft, controllerAI, isProxy)
        {
            nextName = facilityName;
            nextCommValue = facilityFreq;
            // With no next controller, the frequency is formatted using the current controller's
            // region.
            nextRegion = controllerAI.Region;
        }

        public override Script GenerateScript()
        {
            CommonData cd = this.ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            nextComm = StringUtilities.ReturnTextSpeakFrequencyByComm(nextCommValue, nextRegion);

            // Both sign-offs are forced on, but the controller's uses the controller's region and
            // the pilot's uses the aircraft's own region, so the two sides can word them
            // differently.
            string signoffCtrl = ScriptCommon.Signoff(this.ControllerAI.Region, cd, alwaysSignoff: true);
            string signoffAircraft = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, cd, alwaysSignoff: true);

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, contact {nextName} {nextComm.text}" + signoffCtrl + ".",
                $"{callsignSpoken}, contact {nextName} {nextComm.speak}" + signoffCtrl + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Contact", $"{nextName}<br>{nextComm.text}");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, cd, ScriptCommon.handoff, true, "", "");
            action.transmission.NewPhrase(
                $"Contact {nextName} on {nextComm.text}, {callsignText}" + signoffAircraft + ".",
                $"Contact {nextName} on {nextComm.speak}, {callsignSpoken}" + signoffAircraft + ".");
            action.transmission.NewPhrase(
                $"On {nextComm.text}, {callsignText}" + signoffAircraft + ".",
                $"On {nextComm.speak}, {callsignSpoken}" + signoffAircraft + ".");
            // Facility names are often spoken without the facility-type suffix.
            string short_ = StringUtilities.StripFacilityTypeWord(nextName);
            // Shortened variants are added only when stripping changed the name, so they never
            // duplicate the full-name wording.
            if (short_ != nextName)
            {
                action.transmission.NewPhrase(
                    $"Contact {short_} {nextComm.text}, {callsignText}" + signoffAircraft + ".",
                    $"Contact {short_} {nextComm.speak}, {callsignSpoken}" + signoffAircraft + ".");
                action.transmission.NewPhrase(
                    $"Over to {short_} on {nextComm.text}, {callsignText}" + signoffAircraft + ".",
                    $"Over to {short_} on {nextComm.speak}, {callsignSpoken}" + signoffAircraft + ".");
            }
            // Join rule with one radio-frequency keyword; a null formatted frequency becomes an
            // empty keyword.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(nextComm.text ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase($"{nextName} on {nextComm.text}", $"{nextName} on {nextComm.speak}");

            return script;
        }

        public override void OnScriptComplete()
        {
            // Handoff comes before radio tuning, which uses the frequency text formatted during
            // generation.
            this.ControllerAI.HandoffAircraft(TargetAircraft);
            this.ControllerAI.TryAutoTuneRadio(TargetAircraft, nextComm.text);
        }
    }
}

/*
 * Builds the controller's reply when the aircraft asks for a service outside this controller's
 * area, optionally naming another station to call. A UK controller first searches the next-station
 * directory. If that finds nothing, or the controller is outside the UK, the centre returned for
 * the aircraft's position is tried instead. A suggestion goes into both refusal wordings and into
 * a "Suggest" info-box item. No service is ended: OnScriptComplete clears the requested service
 * type, unless a squawk is still awaited, and hides the flight-service submenu.
 */
using UnityEngine;
using static StringUtilities;

namespace AICommunicationSystem.VFR
{
    public class VFR_ServiceOutOfCoverageScript : ScriptGenerator
    {
        public VFR_ServiceOutOfCoverageScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var script = new Script(OnScriptComplete);

            string textHandoff = "";
            string speakHandoff = "";
            string infoBoxSuggest = "";

            // UK: suggest the first station from the directory that is on
            // another frequency.
            if (ControllerAI.VFRAIRegion == AICommunicationSystem.ControllerAI.AIRegion.UK)
            {
                // The first entry whose frequency differs from this controller's own wins. The
                // loop breaks at once, so later entries are never used.
                foreach ((string callsignDisplay, string frequency, string frequencySpoken)
                         in VFR_NextStationDirectory.CollectNextStations(
                             ControllerAI, ControllerAI.CommonData,
                             -1f,
                             true,
                             -1f))
                {
                    if (string.IsNullOrEmpty(frequency)) continue;
                    // The directory frequency is trimmed before it is compared with commValue, so
                    // a station on this controller's own frequency is skipped rather than
                    // suggested.
                    if (StringUtilities.TrimFrequency(frequency)
                        == ControllerAI.CommDetails.commValue) continue;

                    textHandoff = $", suggest you call {callsignDisplay}, {frequency}";
                    speakHandoff = $", suggest you call {callsignDisplay}, {frequencySpoken}";
                    infoBoxSuggest = $"{callsignDisplay}<br>{frequency}";
                    break;
                }
            }

            // An empty textHandoff means no UK station was chosen, which is always the case
            // outside the UK.
            if (string.IsNullOrEmpty(textHandoff))
            {
                // The null-conditional calls leave nextATC null when CommonData or its
                // OnReturnCenterByCoord callback is missing, and the block below is then skipped.
                ControllerAI nextATC = ControllerAI.CommonData?.OnReturnCenterByCoord?.Invoke(TargetAircraft);
                // Every check must hold: comm details with a name, a flight-service frequency per
                // VFR_FlightServiceListener, and a comm value different from this controller's.
                // Otherwise no suggestion is made and the refusal ends after the airspace clause.
                if (nextATC != null && nextATC.CommDetails != null
                    && !string.IsNullOrEmpty(nextATC.CommDetails.commName)
                    && VFR_FlightServiceListener.IsFlightServiceFrequency(nextATC)
                    && nextATC.CommDetails.commValue != ControllerAI.CommDetails?.commValue)
                {
                    string nextName = StringUtilities.CapitalizeFirstLetterInAllWords(
                        nextATC.CommDetails.commName);
                    TextSpeakPhrase tsFreq = StringUtilities.ReturnTextSpeakFrequencyByComm(
                        nextATC.CommDetails.commValue, nextATC.Region);
                    textHandoff = $", suggest you call {nextName}, {tsFreq.text}";
                    speakHandoff = $", suggest you call {nextName}, {tsFreq.speak}";
                    infoBoxSuggest = $"{nextName}<br>{tsFreq.text}";
                }
            }

            // Say we're out of range but don't confirm any ending.
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, you're outside my area of responsibility{textHandoff}.",
                $"{callsignSpoken}, you're outside my area of responsibility{speakHandoff}.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, unable, you're outside my airspace{textHandoff}.",
                $"{callsignSpoken}, unable, you're outside my airspace{speakHandoff}.");
            // Without a suggestion no info-box item is added, and additive keeps whatever value it
            // had.
            if (!string.IsNullOrEmpty(infoBoxSuggest))
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Suggest", infoBoxSuggest);
                atcComm.infoBoxItemData.additive = true;
            }

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft,
                ControllerAI.CommonData,
                "Readback",
                true,
                $"Roger, {callsignText}.",
                $"Roger, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            var f = TargetAircraft.AircraftStateFlags;

            // Keep the requested service while a squawk is still awaited.
            if (!f.vfrServiceAwaitingSquawk)
            {
                f.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;
            }

            f.showFlightServiceSubMenu = false;

            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

/*
 * Tells a VFR aircraft that the airport is very busy with no set delay, and suggests leaving and
 * coming back later. Three equivalent ATC phrasings and one info box item are built. The pilot
 * side has a single acknowledge action with empty expected text. Its evaluator has
 * passOnAnyResponse set, so it does not depend on matching particular words.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_AirportBusyAdvisoryScript : VFR_AirportBusyAdvisoryScriptBase
    {
        public US_VFR_AirportBusyAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        protected override void BuildAdvisoryCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", airport very busy, delay is not determined. You may want to depart the area and come back at another time.", callsignSpoken + ", airport very busy, delay is not determined. You may want to depart the area and come back at another time.");
            atcComm.transmission.NewPhrase(callsignText + ", extended delay due to traffic volume. You may wish to exit the pattern and return later.", callsignSpoken + ", extended delay due to traffic volume. You may wish to exit the pattern and return later.");
            atcComm.transmission.NewPhrase(callsignText + ", traffic volume is high, expect continued delay. Consider departing the area and returning at another time.", callsignSpoken + ", traffic volume is high, expect continued delay. Consider departing the area and returning at another time.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Advisory", "Airport busy, delay undetermined");

            pilotComm = script.NewPilotCommunication(false);
            // Expected text and spoken forms are empty, because the evaluator below is set to pass
            // on any response rather than on a readback.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Acknowledge", true, "", "");
            action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;
        }
    }
}

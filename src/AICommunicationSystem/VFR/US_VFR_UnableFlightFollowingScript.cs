/*
 * Builds a refusal of flight following in two wordings and a pilot "roger" with no keywords
 * checked. Its completion handler changes no service state and only refreshes the aircraft's
 * actions.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Denies a flight-following request; the pilot acknowledges with "roger".
    /// </summary>
    public class US_VFR_UnableFlightFollowingScript : ScriptGenerator
    {
        public US_VFR_UnableFlightFollowingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, unable flight following at this time.",
                $"{callsignSpoken}, unable flight following at this time.");
            // The second wording adds a ten-minute retry hint; nothing here schedules a retry or
            // records the refusal on the aircraft.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, unable flight following at this time, try again in one zero minutes.",
                $"{callsignSpoken}, unable flight following at this time, try again in one zero minutes.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Roger, {callsignText}.", $"Roger, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

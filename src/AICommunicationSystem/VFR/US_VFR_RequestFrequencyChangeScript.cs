/*
 * Answers a US/Canada VFR request to change frequency by choosing at random between "approved" and
 * "at your discretion". It then registers the matching pilot readback, using sign-offs drawn from
 * the controller's and the aircraft's regions.
 */
namespace AICommunicationSystem.VFR
{
    using UnityEngine;

    /// <summary>
    /// US/Canada frequency change approval.
    /// </summary>
    public class US_VFR_RequestFrequencyChangeScript : VFR_RequestFrequencyChangeScriptBase
    {
        public US_VFR_RequestFrequencyChangeScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool skipCallsign
        ) : base(targetAircraft, controllerAI, isProxy, skipCallsign) { }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling tower, say callsign.");
        }

        protected override void BuildFrequencyChangeCommunication(Script script, CommonData commonData)
        {
            string controllerSignoff = ScriptCommon.Signoff(ControllerAI.Region, commonData);
            string aircraftSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData);

            // Unity's integer Random.Range excludes its upper bound, so it returns 0 or 1 and each
            // reply is roughly equally likely.
            bool approved = Random.Range(0, 2) == 0;

            atcComm = script.NewAtcCommunication();
            if (approved)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", frequency change approved" + controllerSignoff + ".",
                    callsignSpoken + ", frequency change approved" + controllerSignoff + ".");
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", frequency change at your discretion" + controllerSignoff + ".",
                    callsignSpoken + ", frequency change at your discretion" + controllerSignoff + ".");
            }

            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // The same flag picks the readback, so the readback always matches the ATC phrase.
            if (approved)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Frequency change approved" + aircraftSignoff + ", " + callsignText + ".",
                    "Frequency change approved" + aircraftSignoff + ", " + callsignSpoken + "."
                );
            }
            else
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    "Frequency change my discretion" + aircraftSignoff + ", " + callsignText + ".",
                    "Frequency change my discretion" + aircraftSignoff + ", " + callsignSpoken + "."
                );
            }
            // The evaluator gets no keywords and leaves passOnAnyResponse untouched.
            evaluator = action.parseEntry.NewEvaluator();
        }
    }
}

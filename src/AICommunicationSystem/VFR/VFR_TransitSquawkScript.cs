/*
 * Builds a single exchange in which ATC gives the squawk code already stored in the aircraft's
 * state flags, adding "and ident" when a US ident was requested, and the pilot reads it back. The
 * code is not generated here, so assignedSquawk must be set before GenerateScript runs.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// ATC assigns a first squawk to an aircraft entering controlled airspace without one.
    /// Pilot reads it back.
    /// </summary>
    public class VFR_TransitSquawkScript : ScriptGenerator
    {
        public VFR_TransitSquawkScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            string assignedCode  = TargetAircraft.AircraftStateFlags.assignedSquawk;
            // The same suffix is used in the ATC instruction and the pilot readback, so both carry
            // the ident request or neither does.
            string identSuffix   = TargetAircraft.AircraftStateFlags.usIdentRequested ? " and ident" : string.Empty;
            Script script        = new Script(OnScriptComplete);

            // ATC assigns squawk
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, squawk {assignedCode}{identSuffix}.",
                $"{callsignSpoken}, squawk {assignedCode}{identSuffix}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", assignedCode);
            // Setting additive to false presents the squawk box on its own.
            atcComm.infoBoxItemData.additive = false;

            // Pilot readback
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
                $"Squawk {assignedCode}{identSuffix}, {callsignText}.",
                $"Squawk {assignedCode}{identSuffix}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Any pilot reply is accepted as the readback.
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}

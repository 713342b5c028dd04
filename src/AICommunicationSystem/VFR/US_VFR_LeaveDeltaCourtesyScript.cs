/*
 * Approves a frequency change for a US/Canada VFR aircraft leaving class D airspace. There are two
 * alternative phrasings, and one of them names the exit direction, worked out from the bearing of
 * the aircraft relative to the airport. On completion, the aircraft's VFR frequency-change flags
 * are cleared and it is removed from the airport's circuit manager if one exists. It is then
 * handed off, and its available actions are refreshed.
 */
namespace AICommunicationSystem.VFR
{

    /// <summary>
    /// US/Canada VFR frequency change approval when leaving a delta airspace.
    /// On completion the aircraft leaves the circuit and is handed off.
    /// </summary>
    public class US_VFR_LeaveDeltaCourtesyScript : ScriptGenerator
    {
        public US_VFR_LeaveDeltaCourtesyScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            // The bearing runs from the airport to the aircraft's position when the script is
            // generated, and is reduced to a cardinal direction.
            string exitDir = StringUtilities.GetCompassDirectionCardinal(
                TransformUtilities.WorldCoordBearingBetween(
                    ControllerAI.Airport.WorldCoord, TargetAircraft.WorldPosition.worldCoord));

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", leaving the Class Delta, frequency change approved.",
                callsignSpoken + ", leaving the Class Delta, frequency change approved.");
            atcComm.transmission.NewPhrase(
                callsignText + ", leaving my airspace to the " + exitDir + ", frequency change approved.",
                callsignSpoken + ", leaving my airspace to the " + exitDir + ", frequency change approved.");

            pilotComm = script.NewPilotCommunication();
            // A single readback is accepted for both ATC phrasings.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Frequency change, so long, " + callsignText + ".",
                "Frequency change, so long, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.ClearVFRForFrequencyChange();
            // The null-conditional chain skips unregistering when the airport, its instance or its
            // circuit manager is missing.
            if (ControllerAI.Airport?.airportInstance?.CircuitManager != null)
                ControllerAI.Airport.airportInstance.CircuitManager.UnregisterCircuitAircraft(TargetAircraft);
            ControllerAI.HandoffAircraft(TargetAircraft);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

/*
 * GenerateScript returns only an ATC "roger" with no pilot action. The holding flag is set on
 * completion, not at generation. AerodromeServiceDepartureResponseScript clears that flag when it
 * generates and records a takeoff only while the flag is false.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// ATC acknowledgement of a pilot holding position; marks the aircraft as holding position.
    /// </summary>
    public class AerodromeServiceHoldingPositionScript : ScriptGenerator
    {
        public AerodromeServiceHoldingPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, roger.", $"{callsignSpoken}, roger.");

            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.aerodromeServiceHoldingPosition = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

/*
 * Acknowledges that an aircraft has cancelled its zone transit request. On completion it clears
 * the transit state and refreshes the controller's actions. Two acknowledgement phrasings are
 * added, and no pilot readback is built.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>VFR zone transit: radar acknowledges transit request cancellation.</summary>
    public class VFR_TransitCancelAckScript : ScriptGenerator
    {
        public VFR_TransitCancelAckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", roger.",
                callsignSpoken + ", roger.");
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, transit request cancelled.",
                callsignSpoken + ", roger, transit request cancelled.");

            return script;
        }

        public override void OnScriptComplete()
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            flags.ResetZoneTransitState();
            // A pending service request survives the cancel while the aircraft still awaits a
            // squawk for a VFR service; otherwise the request is reset to None.
            if (!flags.vfrServiceAwaitingSquawk)
            {
                flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;
            }
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

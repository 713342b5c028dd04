/*
 * Assigns the Flight Following service. The base class is given that service type, and the
 * override turns the aircraft's present position into text and spoken forms for one controller
 * transmission.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_AssignFlightFollowingScript : VFR_AssignServiceScriptBase
    {
        public AU_VFR_AssignFlightFollowingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, AircraftStateFlags.FlightServiceType.FlightFollowing)
        {
        }

        protected override void BuildAssignServiceCommunication(Script script)
        {
            var (posText, posSpoken) = VFR_PassMessageForServiceAction.ResolvePresentPosition(TargetAircraft);
            BuildIdentifiedStage(script, posText, posSpoken);
        }

        void BuildIdentifiedStage(Script script, string posText, string posSpoken)
        {
            // Only the controller side is built here: an 'identified, position' phrase and a
            // Service info-box entry. This override adds no pilot communication.
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText   + ", identified, " + posText + ".",
                callsignSpoken + ", identified, " + posSpoken + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem("Service", "Flight Following");
        }
    }
}

/*
 * Assigns flight-following service by building one ATC transmission with radar contact, the
 * aircraft's present position and an optional altimeter clause. It also adds info-box items for
 * the service and, when a label is returned, the altimeter.
 */
using System.Text.Json;
using Newtonsoft.Json;
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US: assigns flight-following service. The ATC transmission gives radar contact,
    /// the aircraft's present position and, where available, the altimeter setting.
    /// </summary>
    public class US_VFR_AssignFlightFollowingScript : VFR_AssignServiceScriptBase
    {
        public US_VFR_AssignFlightFollowingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy, AircraftStateFlags.FlightServiceType.FlightFollowing) { }

        /// <summary>
        /// The present position is resolved first and passed on as ready-made text and spoken
        /// strings.
        /// </summary>
        protected override void BuildAssignServiceCommunication(Script script)
        {
            var (posText, posSpoken) = VFR_PassMessageForServiceAction.ResolvePresentPosition(TargetAircraft);
            BuildRadarContactStage(script, posText, posSpoken);
        }

        private void BuildRadarContactStage(Script script, string posText, string posSpoken)
        {
            var (altimText, altimSpoken, altimLabel, altimValue) =
                ScriptCommon.ReturnAltimeterClauseForFacility(this.ControllerAI, TargetAircraft);

            // The altimeter clause is appended straight after the position with no separator, so
            // any leading punctuation must come from the clause itself; a null label means no
            // altimeter item.
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", radar contact, " + posText + altimText + ".",
                callsignSpoken + ", radar contact, " + posSpoken + altimSpoken + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Service", "Flight Following");
            if (altimLabel != null)
                atcComm.infoBoxItemData.NewInfoBoxItem(altimLabel, altimValue);
        }
    }
}

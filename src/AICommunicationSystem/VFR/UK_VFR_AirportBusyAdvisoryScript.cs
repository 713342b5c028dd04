using Newtonsoft.Json;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Airport Busy Advisory — ATC contact stacking for VFR circuit operations.
    /// Informs the aircraft that the airport is very busy and delay is undetermined.
    /// Advises them to leave the circuit and come back at another time.
    /// UK-specific: "undetermined" delay, "depart the circuit and return" phrasing.
    /// </summary>
    public class UK_VFR_AirportBusyAdvisoryScript : VFR_AirportBusyAdvisoryScriptBase
    {
        public UK_VFR_AirportBusyAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        /// <summary>
        /// A UK advisory with three interchangeable wordings; none of them asks for a fixed
        /// readback.
        /// </summary>
        protected override void BuildAdvisoryCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication();

            atcComm.transmission.NewPhrase(
                callsignText + ", airport very busy, delay is not determined. You may want to leave the circuit and come back at another time.",
                callsignSpoken + ", airport very busy, delay is not determined. You may want to leave the circuit and come back at another time.");
            atcComm.transmission.NewPhrase(
                callsignText + ", extended delay due to traffic volume. You may wish to depart the circuit and return later.",
                callsignSpoken + ", extended delay due to traffic volume. You may wish to depart the circuit and return later.");
            atcComm.transmission.NewPhrase(
                callsignText + ", traffic volume is high, expect continued delay. Consider departing the circuit and returning at another time.",
                callsignSpoken + ", traffic volume is high, expect continued delay. Consider departing the circuit and returning at another time.");

            // additive is not set here, so this item is added with whatever default the box uses.
            atcComm.infoBoxItemData.NewInfoBoxItem("Advisory", "Airport busy, delay undetermined");

            pilotComm = script.NewPilotCommunication();
            // Empty expected text; passOnAnyResponse means any pilot reply, even one that matches
            // nothing, counts as an acknowledgement.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Acknowledge", true, "", "");
            action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join).passOnAnyResponse = true;
        }
    }
}

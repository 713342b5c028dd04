/*
 * Sends a VFR aircraft around and tells it which traffic pattern to fly afterwards. Two ATC
 * wordings are built, one adding "fly runway heading". Both insert trafficClause before the
 * pattern direction and append reportTraffic. The info box shows the go-around and the pattern,
 * and the pilot readback repeats the circuit direction.
 */
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_GoAroundScript : VFR_GoAroundScriptBase
    {
        /// <summary>
        /// circuitDirection is used verbatim both in speech and in the info box, so its case shows
        /// in the display.
        /// </summary>
        public US_VFR_GoAroundScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            string circuitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, circuitDirection, trafficInfo)
        {
        }

        protected override void BuildGoAroundCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", go around" + trafficClause + ", make " + circuitDirection + " traffic." + reportTraffic,
                callsignSpoken + ", go around" + trafficClause + ", make " + circuitDirection + " traffic." + reportTraffic);
            atcComm.transmission.NewPhrase(
                callsignText + ", go around, fly runway heading" + trafficClause + ", make " + circuitDirection + " traffic." + reportTraffic,
                callsignSpoken + ", go around, fly runway heading" + trafficClause + ", make " + circuitDirection + " traffic." + reportTraffic);
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Go around");
            atcComm.infoBoxItemData.NewInfoBoxItem("Traffic Pattern", circuitDirection + " traffic");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The readback includes the circuit direction but not runway heading, so it fits
            // either ATC wording.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Going around, " + circuitDirection + " traffic, " + callsignText + ".",
                "Going around, " + circuitDirection + " traffic, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true);
        }
    }
}

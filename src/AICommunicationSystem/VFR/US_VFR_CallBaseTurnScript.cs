/*
 * Instructs a VFR aircraft in the pattern to turn base, giving three alternative wordings. Each
 * one has the trafficClause field appended before the closing period, so an empty clause leaves
 * just the bare instruction. The expected pilot readback is "Turning base" and the callsign, with
 * no traffic clause. The base class supplies the surrounding script flow and calls this builder.
 */
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_CallBaseTurnScript : VFR_CallBaseTurnScriptBase
    {
        /// <summary>
        /// trafficInfo defaults to empty and is handed on unchanged.
        /// </summary>
        public US_VFR_CallBaseTurnScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildBaseTurnCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", turn base" + trafficClause + ".",
                callsignSpoken + ", turn base" + trafficClause + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", make your base turn" + trafficClause + ".",
                callsignSpoken + ", make your base turn" + trafficClause + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", turn base leg" + trafficClause + ".",
                callsignSpoken + ", turn base leg" + trafficClause + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Turn base");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The readback does not repeat the traffic clause, so the pilot can read back
            // correctly whatever traffic was mentioned.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Turning base, " + callsignText + ".",
                "Turning base, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true);
        }
    }
}

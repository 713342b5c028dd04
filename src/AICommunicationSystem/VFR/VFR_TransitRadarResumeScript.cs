/*
 * Hands a transiting aircraft back to radar after its crossing, or answers its recontact, and asks
 * for the next report. The message is built from the exit VRP stored in the flags. The pilot
 * replies with a wilco that is accepted whatever is said, and completion refreshes the
 * controller's actions.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR zone transit: post-crossing inbound handoff to radar and resume VRP reporting.
    /// Verbs mirror VFR service endings: clear of zone (after call-in) or radar recontact (after recontact).
    /// </summary>
    public class VFR_TransitRadarResumeScript : ScriptGenerator
    {
        /// <summary>
        /// True for a recontact: adds a one-time greeting and "radar control service" before the
        /// report request.
        /// </summary>
        private readonly bool isRecontact;

        public VFR_TransitRadarResumeScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool isRecontact)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isRecontact = isRecontact;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            Script script = new Script(OnScriptComplete);

            string exitNote = !string.IsNullOrEmpty(flags.transitVrpExitName)
                ? ", report overhead " + flags.transitVrpExitName
                : ", report clear of the zone";

            string greeting = isRecontact
                ? ScriptCommon.GreetingOnce(commonData, TargetAircraft)
                : "";
            string greetingPart = !string.IsNullOrEmpty(greeting)
                ? " " + greeting.Trim()
                : "";

            // exitNote always begins with ", ", so Substring(2) drops that for the plain case; ",
            // report clear of the zone" becomes "report clear of the zone".
            string phrase = isRecontact
                ? "radar control service" + exitNote
                : exitNote.Substring(2);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + "," + greetingPart + " " + phrase + ".",
                callsignSpoken + "," + greetingPart + " " + phrase + ".");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Readback",
                true,
                "Wilco, " + callsignText + ".",
                "Wilco, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Any pilot response passes, so the readback text is never checked.
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

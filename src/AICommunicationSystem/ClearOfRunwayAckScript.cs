/*
 * Builds the controller's reply to a pilot who reports clear of the runway. The
 * turnaroundAvailable flag, fixed at construction, chooses between two replies. One asks the
 * pilot's intentions and shows a flight-complete info box telling the player how to start another
 * flight; the other is a plain roger. When the script completes, the controller refreshes the
 * target aircraft's actions so the player's choices match its new state.
 */
using AICommunicationSystem;

namespace AICommunicationSystem
{
    public class ClearOfRunwayAckScript : ScriptGenerator
    {
        /// <summary>
        /// Defaults to false, which gives the plain roger with no info box.
        /// </summary>
        readonly bool turnaroundAvailable;

        public ClearOfRunwayAckScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool turnaroundAvailable = false) :
            base(targetAircraft, controllerAI, isProxy)
        {
            this.turnaroundAvailable = turnaroundAvailable;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);

            if (turnaroundAvailable)
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, roger, say intentions.",
                    $"{callsignSpoken}, roger, say intentions.");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, roger, say your intentions.",
                    $"{callsignSpoken}, roger, say your intentions.");
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, roger.",
                    $"{callsignSpoken}, roger.");
            }

            // Tests the same flag as above, so the intentions question and the info box always
            // appear together.
            if (turnaroundAvailable)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Flight Complete",
                    "Start another by requesting Taxi<br>or pressing Escape");
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

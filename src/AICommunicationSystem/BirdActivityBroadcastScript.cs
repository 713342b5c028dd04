/*
 * Builds a broadcast to all aircraft about bird activity near the airport: one ATC communication
 * with two phrases plus an info box item marked additive.
 */
namespace AICommunicationSystem
{
    public class BirdActivityBroadcastScript : ScriptGenerator
    {
        public BirdActivityBroadcastScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy) :
            base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(true);

            // These phrases use the one-string NewPhrase form and carry no callsign, since the
            // call is addressed to all aircraft.
            atcComm.transmission.NewPhrase("All aircraft be advised, bird activity in vicinity of airport.");
            atcComm.transmission.NewPhrase("All aircraft be advised, bird activity in vicinity of airport. Exercise caution.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Birds", "We got 'em");
            atcComm.infoBoxItemData.additive = true;

            return script;
        }
    }
}

/*
 * GenerateScript builds one ATC reply and one pilot acknowledgement that passes on any reply, with
 * the constructor's touchAndGo flag choosing the wording. At an information aerodrome, the reply
 * leaves the landing or touch and go to the pilot and fills info box items, and the pilot repeats
 * it. Otherwise traffic and wind are passed and the pilot answers "Roger". OnScriptComplete sets
 * the stage to InCircuit for a touch and go and to Final for a landing.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// ATC response to a final report for landing or touch and go.  At an information aerodrome the landing or touch and go is at the pilot's discretion with the wind; otherwise traffic and wind are given.  On completion the aircraft's stage is set to Final or TouchAndGo.
    /// </summary>
    public class AerodromeServiceFinalResponseScript : ScriptGenerator
    {
        /// <summary>
        /// False by default, which selects the landing wording.
        /// </summary>
        private readonly bool touchAndGo;

        public AerodromeServiceFinalResponseScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool touchAndGo = false) : base(targetAircraft, controllerAI, isProxy)
        {
            this.touchAndGo = touchAndGo;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            bool info = AerodromeServicePhrases.IsInformation(ControllerAI);
            string wind = AerodromeServicePhrases.SurfaceWind(ControllerAI);
            string windSeg = !string.IsNullOrEmpty(wind) ? ", " + wind : "";

            atcComm = script.NewAtcCommunication();
            if (info)
            {
                string reply = touchAndGo ? "touch and go at your discretion" : "land at your discretion";
                atcComm.transmission.NewPhrase($"{callsignText}, {reply}{windSeg}.", $"{callsignSpoken}, {reply}{windSeg}.");

                // The info box title follows touchAndGo; a wind item is added only when a wind is
                // known.
                atcComm.infoBoxItemData.NewInfoBoxItem(touchAndGo ? "Touch and Go" : "Landing", "At your discretion");
                if (!string.IsNullOrEmpty(wind))
                    atcComm.infoBoxItemData.NewInfoBoxItem("Wind", wind);

                atcComm.infoBoxItemData.additive = false;
            }
            else
            {
                // Traffic is requested with its third argument true here, whereas the join,
                // departure and airfield info scripts pass false.
                TextSpeakPhrase traffic = AerodromeServicePhrases.Traffic(ControllerAI, TargetAircraft, true);
                atcComm.transmission.NewPhrase($"{callsignText}, {traffic.text}{windSeg}.", $"{callsignSpoken}, {traffic.speak}{windSeg}.");
            }

            string reply2 = touchAndGo ? "touch and go" : "landing";
            pilotComm = script.NewPilotCommunication();
            // For example, a touch and go at an information aerodrome reads back "Roger, touch and
            // go, callsign."; elsewhere the reply is just "Roger, callsign."
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, touchAndGo ? "Touch and Go" : "Landing", true, info ? $"Roger, {reply2}, {callsignText}." : $"Roger, {callsignText}.", info ? $"Roger, {reply2}, {callsignSpoken}." : $"Roger, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.aerodromeServiceStage = touchAndGo ? AircraftStateFlags.AerodromeServiceStage.InCircuit : AircraftStateFlags.AerodromeServiceStage.Final;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

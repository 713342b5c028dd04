/*
 * Gives aerodrome traffic information. When the aircraft has no runway information yet, it appends
 * the runway in use, and possibly the QNH, to the same transmission. GenerateScript records in two
 * fields what it actually included, and OnScriptComplete later copies these into the aircraft's
 * state flags. The flags therefore change only once the exchange completes, after which the
 * controller refreshes its actions. The pilot's roger passes on any response.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Aerodrome traffic information, with the active runway and QNH added when the
    /// aircraft has not yet received them.
    /// </summary>
    public class AerodromeServiceTrafficInfoScript : ScriptGenerator
    {
        public AerodromeServiceTrafficInfoScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) {}

        /// <summary>
        /// Carries what GenerateScript included over to OnScriptComplete, which marks only those
        /// items as received.
        /// </summary>
        bool gaveQnh;
        bool gaveRunway;

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            TextSpeakPhrase trafficPhrase =
                AerodromeServicePhrases.Traffic(ControllerAI, TargetAircraft, includeDeparting: true);

            AircraftStateFlags flags   = TargetAircraft.AircraftStateFlags;
            string              runwayText  = "";
            string              runwaySpoken = "";

            // Also gives active runway and QNH on a first approach.
            if (!flags.hasReceivedRunwayInfo)
            {
                gaveRunway = true;

                TextSpeakPhrase runway = AerodromeServicePhrases.ActiveRunway(ControllerAI, TargetAircraft);
                // Example: with runway text '27', runwayText becomes ', runway in use 27', and any
                // QNH is appended after a further comma.
                runwayText   = ", runway in use " + runway.text;
                runwaySpoken = ", runway in use " + runway.speak;

                var (qnhText, qnhSpoken, includeQnh) = AerodromeServicePhrases.Qnh(ControllerAI);
                // QNH is added only when the QNH source says to include it and the aircraft has
                // not already had it. It is considered only inside the runway branch, so an
                // aircraft that already has runway information gets no QNH here.
                gaveQnh = includeQnh && !flags.hasReceivedQNH;
                if (gaveQnh)
                {
                    runwayText   += ", " + qnhText;
                    runwaySpoken += ", " + qnhSpoken;
                }
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText   + ", " + trafficPhrase.text  + runwayText   + ".",
                callsignSpoken + ", " + trafficPhrase.speak + runwaySpoken + ".");

            pilotComm          = script.NewPilotCommunication();

            action             = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Roger", true,
                "Roger, " + callsignText + ".",
                "Roger, " + callsignSpoken + ".");

            evaluator               = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            if (gaveRunway) flags.hasReceivedRunwayInfo = true;
            if (gaveQnh)    flags.hasReceivedQNH        = true;

            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

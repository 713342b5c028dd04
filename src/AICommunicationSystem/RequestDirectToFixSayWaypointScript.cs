/*
 * Asks the pilot for the fix name of a direct-to request. It offers one pilot action for each
 * eligible flight-plan waypoint, plus a cancel action. failureToUnderstand selects the say-again
 * wording. A closing evaluator looks for "cancel": success pushes CancelDirectToFixScript, and
 * failure pushes the request evaluator again with the callsign check skipped and isRepeat set.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class RequestDirectToFixSayWaypointScript : ScriptGenerator
    {
        private bool failureToUnderstand;

        public RequestDirectToFixSayWaypointScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool failureToUnderstand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.failureToUnderstand = failureToUnderstand;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // The say-again branch adds two phrase variants, where the first-time branch adds a
            // single "roger, say fix name".
            if (failureToUnderstand)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    callsignText + ", you broke up, say again fix name.",
                    callsignSpoken + ", you broke up, say again fix name."
                );

                atcComm.transmission.NewPhrase(
                    callsignText + ", I didn't get the fix name, say again.",
                    callsignSpoken + ", I didn't get the fix name, say again."
                );
            }
            else
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    callsignText + ", roger, say fix name.",
                    callsignSpoken + ", roger, say fix name."
                );
            }

            pilotComm = script.NewPilotCommunication();
            pilotComm.suppressAutoRespond = true;
            // This uses the same filter as MatchWaypointFromTranscription (in the flight plan, not
            // go-around, not runway), so the offered options line up with the names the matcher
            // can return.
            List<Waypoint> eligibleWaypoints = new List<Waypoint>();

            WaypointPath wptPath = TargetAircraft.FlightPlan.ReturnCompletePath();
            foreach (Waypoint wpt in wptPath.Waypoints)
            {
                if (wpt.isInFlightPlan && !wpt.isGoAround && !wpt.isRunway)
                {
                    eligibleWaypoints.Add(wpt);
                }
            }

            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Cancel Direct Request",
                true,
                $"Cancel direct to request, {callsignText}.",
                $"Cancel direct to request, {callsignSpoken}."
            );
            // Each action caches its transcription and gets an evaluator with no keywords. The
            // request evaluator pushed on failure below reads the transcription again to find the
            // fix.
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();

            foreach (Waypoint wpt in eligibleWaypoints)
            {
                // Each option is labelled with the waypoint's nameId, while the spoken line uses
                // nameSpoken.
                action = pilotComm.NewAction(
                    TargetAircraft,
                    commonData,
                    wpt.nameId,
                    true,
                    $"Request direct to {wpt.nameId}, {callsignText}.",
                    $"Request direct to {wpt.nameSpoken}, {callsignSpoken}."
                );
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator();
            }

            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
            evaluator = evalComm.NewEvaluator(appendRule:ElementAppendRule.Join);
            evaluator.NewKeyword("cancel", KeywordParseRule.Exact);

            evaluator.pushScriptOnSuccess = new CancelDirectToFixScript(
                TargetAircraft,
                ControllerAI,
                IsProxy
            );

            // Because isRepeat is true, a second failed match pushes the say-waypoint script with
            // failureToUnderstand set, which gives the "broke up" wording.
            evaluator.pushScriptOnFailure = new RequestDirectToFixEvaluatorScript(
                TargetAircraft,
                ControllerAI,
                IsProxy,
                skipCallsign:true,
                isRepeat:true
            );

            return script;
        }
    }
}

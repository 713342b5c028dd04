/*
 * Offers intersection departures for the planned departure runway. ATC asks which intersection the
 * pilot can accept, and one pilot action is added per offered point. An evaluator then pushes
 * VFR_IntersectionChoiceResultScript with the same list; that script reads the transcription and
 * issues the taxi clearance. With a null or empty list, ATC only says none are available and
 * nothing is pushed. The result script defaults to the first point when no word matches, so list
 * order decides the fallback.
 */
using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// ATC offers the list of available intersection departures and asks which one the pilot
    /// can accept. The pilot names the intersection and the choice is resolved by
    /// VFR_IntersectionChoiceResultScript.
    /// </summary>
    public class VFR_IntersectionChoiceScript : ScriptGenerator
    {
        private readonly List<IntersectionDeparturePoint> intersections;

        public VFR_IntersectionChoiceScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            List<IntersectionDeparturePoint> intersections) : base(targetAircraft, controllerAI, isProxy)
        {
            this.intersections = intersections;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            TextSpeakPhrase rwSpeakName = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.FlightPlan.planDepartRunway, ControllerAI.Region);

            // Null and empty lists are handled alike, so the result script is never pushed with
            // nothing to choose from.
            if (intersections == null || intersections.Count == 0)
            {
                // No intersections to offer
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    callsignText + ", no intersection departures available for runway " + rwSpeakName.text + ".",
                    callsignSpoken + ", no intersection departures available for runway " + rwSpeakName.speak + ".");
                return script;
            }

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", runway " + rwSpeakName.text + ", advise which intersection you can accept.",
                callsignSpoken + ", runway " + rwSpeakName.speak + ", advise which intersection you can accept.");

            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;

            // Build a pilot action (evaluator) for each available intersection
            foreach (IntersectionDeparturePoint ip in intersections)
            {
                IntersectionDeparturePoint capturedIp = ip;
                // The action label lists the taxiway ident and the remaining length, e.g.
                // "Intersection A3 (5000 feet available)".
                string avail = string.Format("{0} feet available", capturedIp.RemainingLengthFeet);

                action = pilotComm.NewAction(TargetAircraft, commonData,
                    "Intersection " + capturedIp.TaxiwayIcao + " (" + avail + ")",
                    true,
                    "We'll take intersection " + capturedIp.TaxiwayIcao + ", " + callsignText + ".",
                    "We'll take intersection " + capturedIp.TaxiwayName.speak + ", " + callsignSpoken + ".");
                // The transcription is cached so the result script can read the pilot's words from
                // Words or LastWords after this exchange.
                action.cacheTranscription = true;
                // These evaluators carry no keywords. The choice is resolved later by word
                // matching in the result script, not here.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }

            // Attempt to match the pilot's spoken/typed intersection and push the result
            EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication();
            // Gets the same list instance, so the matching and the first-point fallback use
            // exactly what was offered.
            evaluatorComm.pushScriptOnStart = new VFR_IntersectionChoiceResultScript(
                TargetAircraft, ControllerAI, IsProxy, intersections);

            return script;
        }
    }
}

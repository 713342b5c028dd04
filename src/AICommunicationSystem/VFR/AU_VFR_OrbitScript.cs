/*
 * Builds the Australian orbit instruction: two controller phrasings carrying orbitDirection and
 * optional traffic text, then a readback action with an evaluator; no info-box items are set here.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_OrbitScript : VFR_OrbitScriptBase
    {
        public AU_VFR_OrbitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string orbitDirection, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy, orbitDirection, trafficInfo)
        {
        }

        protected override void BuildOrbitCommunication(Script script)
        {
            // With orbitDirection "left" and both trafficClause and reportTraffic empty, the first
            // phrasing is the callsign followed by ", orbit left.".
            atcComm = script.NewAtcCommunication();

            // AU: standard orbit instructions
            atcComm.transmission.NewPhrase(
                $"{callsignText}, orbit {orbitDirection}{trafficClause}." + reportTraffic,
                $"{callsignSpoken}, orbit {orbitDirection}{trafficClause}." + reportTraffic);

            atcComm.transmission.NewPhrase(
                $"{callsignText}, make an orbit {orbitDirection}{trafficClause}." + reportTraffic,
                $"{callsignSpoken}, make an orbit {orbitDirection}{trafficClause}." + reportTraffic);

            pilotComm = script.NewPilotCommunication();
            // The readback puts the direction first, e.g. "Orbit left, " then the callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Orbit {orbitDirection}, " + callsignText + ".",
                $"Orbit {orbitDirection}, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator();
        }
    }
}

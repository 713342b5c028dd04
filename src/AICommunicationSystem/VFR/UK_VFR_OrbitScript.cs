/*
 * Builds the UK orbit instruction: two phrasings with orbitDirection and the optional traffic
 * text, then a readback action and an evaluator. Like the Australian version, it adds no info-box
 * items.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_OrbitScript : VFR_OrbitScriptBase
    {
        public UK_VFR_OrbitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string orbitDirection, string trafficInfo = "") : base(targetAircraft, controllerAI, isProxy, orbitDirection, trafficInfo)
        {
        }

        protected override void BuildOrbitCommunication(Script script)
        {
            // With orbitDirection "right" and no traffic text, the second variant is the callsign
            // followed by ", make an orbit right.".
            atcComm = script.NewAtcCommunication();

            // UK: "make orbit" and "orbit" — slightly more explicit instruction
            atcComm.transmission.NewPhrase(
                $"{callsignText}, orbit {orbitDirection}{trafficClause}." + reportTraffic,
                $"{callsignSpoken}, orbit {orbitDirection}{trafficClause}." + reportTraffic);

            atcComm.transmission.NewPhrase(
                $"{callsignText}, make an orbit {orbitDirection}{trafficClause}." + reportTraffic,
                $"{callsignSpoken}, make an orbit {orbitDirection}{trafficClause}." + reportTraffic);

            pilotComm = script.NewPilotCommunication();
            // The readback starts with the direction, e.g. "Orbit right, " then the callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Orbit {orbitDirection}, " + callsignText + ".",
                $"Orbit {orbitDirection}, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator();
        }
    }
}

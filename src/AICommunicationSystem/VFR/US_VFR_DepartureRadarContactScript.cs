/*
 * Builds a single controller transmission confirming radar contact, with an optional greeting
 * between the callsign and "radar contact". It adds no pilot readback and does not override the
 * completion handler.
 */
using System;
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Radar contact acknowledgment opening a controller-followed VFR departure:
    /// "callsign, greeting radar contact".
    /// </summary>
    public class US_VFR_DepartureRadarContactScript : ScriptGenerator
    {
        public US_VFR_DepartureRadarContactScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            string response = ScriptCommon.Greeting(ControllerAI.CommonData);
            // A null or empty greeting drops out entirely; otherwise it is trimmed and given one
            // leading space, so "good morning " gives "N123, good morning radar contact." where an
            // empty greeting gives "N123, radar contact."
            string responseForText = !string.IsNullOrEmpty(response) ? $" {response.Trim()}" : "";

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText},{responseForText} radar contact.",
                $"{callsignSpoken},{responseForText} radar contact.");

            return script;
        }
    }
}

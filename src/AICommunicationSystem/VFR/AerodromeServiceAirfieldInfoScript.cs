/*
 * GenerateScript collects each phrase part from AerodromeServicePhrases, turns absent parts into
 * empty segments, and composes one ATC transmission plus one pilot readback that passes on any
 * reply. When a chained script is supplied, it is attached to the readback as the script pushed on
 * success. The aircraft's runway and QNH flags are set during generation rather than on
 * completion. OnScriptComplete passes the aircraft to ControllerAI.TryRefreshActions.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// ATC response to a pilot request for airfield information.  Gives the runway in use, wind, temperature and dew point when known, QNH when known, traffic and any density altitude advisory.  Issues a readback action that continues with the chained script, if any.
    /// </summary>
    public class AerodromeServiceAirfieldInfoScript : ScriptGenerator
    {
        /// <summary>
        /// Script pushed after a successful readback; null ends the exchange here.
        /// </summary>
        private readonly ScriptGenerator chainNext;
        private bool gaveQnh;

        public AerodromeServiceAirfieldInfoScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ScriptGenerator chainNext = null) : base(targetAircraft, controllerAI, isProxy)
        {
            this.chainNext = chainNext;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            TextSpeakPhrase runway = AerodromeServicePhrases.ActiveRunway(ControllerAI, TargetAircraft);
            (string qnhText, string qnhSpeak, bool qnhKnown) = AerodromeServicePhrases.Qnh(ControllerAI);
            // Kept so the QNH flag below matches what this transmission actually contained.
            gaveQnh = qnhKnown;
            string wind = AerodromeServicePhrases.SurfaceWind(ControllerAI);
            string greeting = ScriptCommon.GreetingOnce(ControllerAI.CommonData, TargetAircraft);
            // Empty when no greeting is returned; otherwise it is trimmed and led by one space so
            // it follows the comma after the callsign.
            string greetingSeg = !string.IsNullOrEmpty(greeting) ? " " + greeting.Trim() : "";
            // Each optional segment carries its own leading comma, so an absent value drops out
            // without leaving stray punctuation.
            string activityAppend = qnhKnown ? $", {qnhText}" : "";
            string activitySpeak = qnhKnown ? $", {qnhSpeak}" : "";
            string windSeg = !string.IsNullOrEmpty(wind) ? ", " + wind : "";
            TextSpeakPhrase traffic = AerodromeServicePhrases.Traffic(ControllerAI, TargetAircraft, false);
            string dp = AerodromeServicePhrases.TemperatureDewPoint(ControllerAI);
            string denAlt = AerodromeServicePhrases.DensityAltitudeAdvisory(ControllerAI);
            string denAltSeg = !string.IsNullOrEmpty(denAlt) ? ", " + denAlt : "";

            atcComm = script.NewAtcCommunication();
            // With a temperature and dew point, the QNH follows them after the wind; without them,
            // the QNH comes straight after the runway, before the wind.
            if (!string.IsNullOrEmpty(dp))
            {
                atcComm.transmission.NewPhrase($"{callsignText},{greetingSeg} runway in use {runway.text}{windSeg}, {dp}{activityAppend}, {traffic.text}{denAltSeg}.", $"{callsignSpoken},{greetingSeg} runway in use {runway.speak}{windSeg}, {dp}{activitySpeak}, {traffic.speak}{denAltSeg}.");
            }
            else
            {
                atcComm.transmission.NewPhrase($"{callsignText},{greetingSeg} runway in use {runway.text}{activityAppend}{windSeg}, {traffic.text}{denAltSeg}.", $"{callsignSpoken},{greetingSeg} runway in use {runway.speak}{activitySpeak}{windSeg}, {traffic.speak}{denAltSeg}.");
            }

            pilotComm = script.NewPilotCommunication();
            // The readback repeats only the runway and, when given, the QNH.
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true, $"Runway {runway.text}{activityAppend}, {callsignText}.", $"Runway {runway.speak}{activitySpeak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;

            if (chainNext != null)
                action.pushScriptOnSuccess = chainNext;

            TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
            if (gaveQnh)
                TargetAircraft.AircraftStateFlags.hasReceivedQNH = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

/*
 * Builds the US-style traffic advisory as a paired display and spoken string. If any target is a
 * RiskAlert, only the first such target is described, in an urgent "TRAFFIC ALERT" phrase.
 * Otherwise every target is described in order within one transmission, joined by ". Also
 * traffic". Each body gives clock position, distance, crossing movement and absolute altitude,
 * with no aircraft type, side hint or speed.
 */
using System.Collections.Generic;
using System.Text;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US-style VFR traffic callout: all targets in one ATC transmission with clock
    /// position, miles, relative movement and altitude in feet.
    /// </summary>
    public class US_VFR_TrafficCalloutScript : VFR_TrafficCalloutScriptBase
    {
        public US_VFR_TrafficCalloutScript(Aircraft targetAircraft, ControllerAI controllerAI,
                                           bool isProxy, IList<Target> targets)
            : base(targetAircraft, controllerAI, isProxy, targets) { }

        protected override TextSpeakPhrase BuildPhrase()
        {
            // RiskAlert: urgent standalone phrase.
            for (int i = 0; i < targets.Count; ++i)
            {
                if (targets[i].severity == Severity.RiskAlert) return BuildRiskAlertPhrase(targets[i]);
            }

            StringBuilder txt = new StringBuilder();
            StringBuilder spk = new StringBuilder();
            txt.Append(callsignText).Append(", ");
            spk.Append(callsignSpoken).Append(", ");

            // With no targets the result is just the callsign, a comma and a full stop.
            for (int i = 0; i < targets.Count; ++i)
            {
                Target t = targets[i];
                if (i == 0)
                {
                    txt.Append("traffic ");
                    spk.Append("traffic ");
                }
                else
                {
                    txt.Append(". Also traffic ");
                    spk.Append(". Also traffic ");
                }
                AppendBody(txt, spk, t);
            }

            txt.Append(".");
            spk.Append(".");
            return new TextSpeakPhrase(txt.ToString(), spk.ToString());
        }

        /// <summary>
        /// Urgent form: the alert words come before the callsign and the fields match the standard
        /// body, with no ahead/behind qualifier added for crossing traffic.
        /// </summary>
        private TextSpeakPhrase BuildRiskAlertPhrase(Target t)
        {
            string oclock = $"{t.clockPosition} o'clock";
            string oclockSpoken = StringUtilities.NumberToWords(t.clockPosition) + " o'clock";
            string dist = $"{t.distanceNm} miles";
            string distSpoken = StringUtilities.NumberToWords(t.distanceNm) + " miles";
            string move = CrossingPhrase(t.movement);
            // Altitude is the absolute figure with no "feet" word, e.g. altitudeFeet 3500 gives
            // "3500" in the text.
            string altTxt = $"{t.altitudeFeet}";
            string altSpk = StringUtilities.NumberToWords(t.altitudeFeet);
            string txt = $"TRAFFIC ALERT, {callsignText}, {oclock}, {dist}, {move}, {altTxt}.";
            string spk = $"traffic alert, {callsignSpoken}, {oclockSpoken}, {distSpoken}, {move}, {altSpk}.";
            return new TextSpeakPhrase(txt, spk);
        }

        private static void AppendBody(StringBuilder text, StringBuilder speak, Target t)
        {
            string oclock = $"{t.clockPosition} o'clock";
            string oclockSpoken = StringUtilities.NumberToWords(t.clockPosition) + " o'clock";
            string dist = $"{t.distanceNm} miles";
            string distSpoken = StringUtilities.NumberToWords(t.distanceNm) + " miles";
            // The movement wording is the same string in text and speech.
            string move = CrossingPhrase(t.movement);
            string altTxt = $"{t.altitudeFeet}";
            string altSpk = StringUtilities.NumberToWords(t.altitudeFeet);
            text.Append(oclock).Append(", ").Append(dist).Append(", ").Append(move).Append(", ").Append(altTxt);
            speak.Append(oclockSpoken).Append(", ").Append(distSpoken).Append(", ").Append(move).Append(", ").Append(altSpk);
        }
    }
}

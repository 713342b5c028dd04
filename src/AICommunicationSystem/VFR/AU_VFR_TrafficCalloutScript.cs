/*
 * Builds a traffic callout from the targets held by the base class. BuildPhrase first scans for a
 * risk-alert target and, if it finds one, hands it to BuildRiskAlertPhrase and ignores the rest.
 * Otherwise it walks every target in order, and AppendBody writes each one's clock position,
 * range, crossing and altitude into paired text and speech builders. The two outputs stay in step
 * because every separator is appended to both builders.
 */
using System.Collections.Generic;
using System.Text;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Spoken traffic callout. A risk-alert target is called alone with the fixed
    /// "Traffic" shape; otherwise every target is listed with clock position, range,
    /// crossing movement and altitude.
    /// </summary>
    public class AU_VFR_TrafficCalloutScript : VFR_TrafficCalloutScriptBase
    {
        public AU_VFR_TrafficCalloutScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
                                           IList<Target> targets)
            : base(targetAircraft, controllerAI, isProxy, targets)
        {
        }

        /// <summary>
        /// The scan stops at the first target with RiskAlert severity, so with several risk targets
        /// only the earliest one in list order is called.
        /// </summary>
        protected override TextSpeakPhrase BuildPhrase()
        {
            // Risk alert wins when any target is a risk and speaks alone.
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i].severity == Severity.RiskAlert)
                    return BuildRiskAlertPhrase(targets[i]);
            }

            // "[callsign], traffic ... . Also traffic ... ."
            StringBuilder text  = new StringBuilder();
            StringBuilder speak = new StringBuilder();
            text.Append(callsignText).Append(", ");
            speak.Append(callsignSpoken).Append(", ");
            // Worked case with two ordinary targets: the first is introduced with 'traffic ', the
            // second with '. Also traffic ', and a single final period closes the sentence. This
            // gives 'CS, traffic 2 o'clock, 3 miles, X, 1500. Also traffic 10 o'clock, 5 miles, Y,
            // 2500.'
            for (int i = 0; i < targets.Count; i++)
            {
                Target t = targets[i];
                if (i == 0)
                {
                    text.Append("traffic ");
                    speak.Append("traffic ");
                }
                else
                {
                    text.Append(". Also traffic ");
                    speak.Append(". Also traffic ");
                }
                AppendBody(text, speak, t);
            }
            text.Append(".");
            speak.Append(".");
            return new TextSpeakPhrase(text.ToString(), speak.ToString());
        }

        /// <summary>
        /// Risk-alert shape: "[callsign], TRAFFIC, [clock], [miles], [crossing], [altitude]."
        /// </summary>
        TextSpeakPhrase BuildRiskAlertPhrase(Target t)
        {
            string tText = string.Format("{0} o'clock", t.clockPosition);
            string tSpoken = StringUtilities.NumberToWords(t.clockPosition) + " o'clock";

            string dText = t.distanceNm + " miles";
            string dSpoken = StringUtilities.NumberToWords(t.distanceNm) + " miles";

            string relativeSpoken = CrossingPhrase(t.movement);

            // The text form shows TRAFFIC in capitals and the altitude as raw digits. The spoken
            // form uses lowercase 'traffic' and words for every number, while the crossing phrase
            // is the same string in both.
            string text = string.Format("{0}, TRAFFIC, {1}, {2}, {3}, {4}.",
                callsignText, tText, dText, relativeSpoken, t.altitudeFeet);
            string speak = callsignSpoken + ", traffic, " + tSpoken + ", " + dSpoken
                           + ", " + relativeSpoken + ", " + StringUtilities.NumberToWords(t.altitudeFeet) + ".";
            return new TextSpeakPhrase(text, speak);
        }

        /// <summary>
        /// Writes one target with no leading or trailing punctuation, so the caller owns the
        /// 'traffic' and 'Also traffic' prefixes and the closing period. Being static, it can only
        /// call static helpers such as CrossingPhrase.
        /// </summary>
        static void AppendBody(StringBuilder text, StringBuilder speak, Target t)
        {
            string tText = string.Format("{0} o'clock", t.clockPosition);
            string tSpoken = StringUtilities.NumberToWords(t.clockPosition) + " o'clock";

            string dText = t.distanceNm + " miles";
            string dSpoken = StringUtilities.NumberToWords(t.distanceNm) + " miles";

            string relativeSpoken = CrossingPhrase(t.movement);

            string fText = string.Format("{0}", t.altitudeFeet);
            string fSpoken = StringUtilities.NumberToWords(t.altitudeFeet);

            text.Append(tText).Append(", ").Append(dText).Append(", ")
                .Append(relativeSpoken).Append(", ").Append(fText);
            speak.Append(tSpoken).Append(", ").Append(dSpoken).Append(", ")
                 .Append(relativeSpoken).Append(", ").Append(fSpoken);
        }
    }
}

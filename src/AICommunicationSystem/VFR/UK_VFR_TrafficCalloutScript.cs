/*
 * Builds the UK-style VFR traffic information phrase as a matching pair of display text and spoken
 * text. BuildPhrase first looks for a RiskAlert target. If it finds one, it returns an urgent
 * phrase for that target alone. Otherwise it writes the callsign and then every target into the
 * same two StringBuilders, choosing each body by whether the aircraft is under Basic Service or
 * some other service. Every helper appends to text and speech in step, so both strings keep the
 * same structure and punctuation. The RiskAlert and standard paths share the altitude helper,
 * while the speed helper is used only by the standard non-Basic body.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// British/ICAO-style VFR callout: single ATC communication with a 12-point clock,
    /// distance in miles, relative altitude, and an optional aircraft-type hint.
    /// Basic Service gets a position-by-cardinal-direction description instead.
    /// </summary>
    public class UK_VFR_TrafficCalloutScript : VFR_TrafficCalloutScriptBase
    {
        public UK_VFR_TrafficCalloutScript(Aircraft targetAircraft, ControllerAI controllerAI,
                                           bool isProxy, IList<Target> targets)
            : base(targetAircraft, controllerAI, isProxy, targets) { }

        /// <summary>
        /// Only the first RiskAlert target in list order is described; any other targets, alerted
        /// or not, are left out of that transmission.
        /// </summary>
        protected override TextSpeakPhrase BuildPhrase()
        {
            // RiskAlert: urgent standalone phrase.
            for (int i = 0; i < targets.Count; ++i)
            {
                if (targets[i].severity == Severity.RiskAlert)
                    return BuildRiskAlertPhrase(targets[i]);
            }

            // Decided once for the whole transmission, so every target gets the same style: Basic
            // gets the position-by-direction body, any other service type gets the clock-position
            // body.
            bool isBasic = TargetAircraft.AircraftStateFlags.flightServiceType == AircraftStateFlags.FlightServiceType.Basic;

            // Standard (non-urgent): all targets in one transmission.
            StringBuilder txt = new StringBuilder();
            StringBuilder spk = new StringBuilder();
            txt.Append(callsignText).Append(", ");
            spk.Append(callsignSpoken).Append(", ");

            // With an empty target list the result is just the callsign, a comma and a full stop.
            for (int i = 0; i < targets.Count; ++i)
            {
                Target t = targets[i];
                // The first target gets the opening words; each later one gets a sentence break
                // and "Further", so two targets read "traffic ... . Further traffic ...".
                if (i == 0)
                    AppendFirstPrefix(txt, spk, isBasic, t.isReannounce);
                else
                    AppendCombinedSeparator(txt, spk, isBasic);

                if (isBasic)
                    AppendBasicBody(txt, spk, t);
                else
                    AppendTrafficServiceBody(txt, spk, t);
            }

            // One closing full stop for the whole transmission; neither bodies nor separators end
            // with their own.
            txt.Append(".");
            spk.Append(".");
            return new TextSpeakPhrase(txt.ToString(), spk.ToString());
        }

        /// <summary>
        /// Same fields as the standard body, but with "TRAFFIC" capitalised in the display text,
        /// movement always included and no speed descriptor.
        /// </summary>
        private TextSpeakPhrase BuildRiskAlertPhrase(Target t)
        {
            // A side hint, when present, goes before the clock number with a trailing space, so an
            // absent hint leaves just "N o'clock".
            string side = !string.IsNullOrEmpty(t.sideHint) ? t.sideHint + " " : "";
            string oclock = $"{side}{t.clockPosition} o'clock";
            string oclockSpoken = side + StringUtilities.NumberToWords(t.clockPosition) + " o'clock";
            string dist = $"{t.distanceNm} miles";
            string distSpk = StringUtilities.NumberToWords(t.distanceNm) + " miles";

            string move = VFR_TrafficCalloutScriptBase.CrossingPhrase(t.movement);
            // Only crossing traffic gets an ahead/behind qualifier, worked out from the clock
            // position.
            if (t.movement == PositionUtilities.RelativeMovement.CrossingRightToLeft ||
                t.movement == PositionUtilities.RelativeMovement.CrossingLeftToRight)
            {
                move = move + " " + VFR_TrafficCalloutScriptBase.AheadOrBehind(t.clockPosition);
            }

            // The type string is used unchanged in both text and speech, and a missing type falls
            // back to "aircraft".
            string acType = !string.IsNullOrEmpty(t.aircraftType) ? t.aircraftType : "aircraft";
            var (altTxt, altSpk) = AltitudePhrase(t);

            string txt = $"{callsignText}, TRAFFIC, {oclock}, {dist}, {acType}, {move}, {altTxt}.";
            string spk = $"{callsignSpoken}, traffic, {oclockSpoken}, {distSpk}, {acType}, {move}, {altSpk}.";
            return new TextSpeakPhrase(txt, spk);
        }

        // ── Txt/Spk interleaved helpers ───────────────────────────────────────

        private static void AppendFirstPrefix(StringBuilder text, StringBuilder speak,
                                               bool isBasic, bool isReannounce)
        {
            // Basic Service adds no prefix because AppendBasicBody opens with its own "traffic is
            // a", so the reannounce wording is not used under Basic Service.
            if (isBasic) return;
            // A reannounced target is introduced as previously reported, so the pilot can link it
            // to the earlier call.
            if (isReannounce)
            {
                text.Append("previously reported traffic now ");
                speak.Append("previously reported traffic now ");
            }
            else
            {
                text.Append("traffic ");
                speak.Append("traffic ");
            }
        }

        private static void AppendCombinedSeparator(StringBuilder text, StringBuilder speak, bool isBasic)
        {
            // Basic leaves out "traffic" here for the same reason as the first prefix: its body
            // supplies it.
            if (isBasic)
            {
                text.Append(". Further ");
                speak.Append(". Further ");
            }
            else
            {
                text.Append(". Further traffic ");
                speak.Append(". Further traffic ");
            }
        }

        /// <summary>
        /// Appends clock position, distance, type and altitude, then an optional movement clause
        /// and an optional speed word, each preceded by ", ".
        /// </summary>
        private static void AppendTrafficServiceBody(StringBuilder text, StringBuilder speak, Target t)
        {
            string side            = !string.IsNullOrEmpty(t.sideHint) ? t.sideHint + " " : "";
            string oclock          = $"{side}{t.clockPosition} o'clock";
            string oclockSpoken    = side + StringUtilities.NumberToWords(t.clockPosition) + " o'clock";
            string dist            = $"{t.distanceNm} miles";
            string distSpk         = StringUtilities.NumberToWords(t.distanceNm) + " miles";
            string acType          = !string.IsNullOrEmpty(t.aircraftType) ? t.aircraftType : "aircraft";

            var (altTxt, altSpk) = AltitudePhrase(t);
            text.Append(oclock).Append(", ").Append(dist).Append(", ").Append(acType).Append(", ").Append(altTxt);
            speak.Append(oclockSpoken).Append(", ").Append(distSpk).Append(", ").Append(acType).Append(", ").Append(altSpk);

            // Movement — shown on reannounce, otherwise only occasionally to sound natural.
            if (t.isReannounce || Random.value < 0.3f)
            {
                // Random.value lies in [0,1], so a first-time call includes movement about 30% of
                // the time while a reannounce always does; two builds for the same target can
                // therefore differ.
                string move = VFR_TrafficCalloutScriptBase.CrossingPhrase(t.movement);
                if (t.movement == PositionUtilities.RelativeMovement.CrossingRightToLeft ||
                    t.movement == PositionUtilities.RelativeMovement.CrossingLeftToRight)
                {
                    move = move + " " + VFR_TrafficCalloutScriptBase.AheadOrBehind(t.clockPosition);
                }
                text.Append(", ").Append(move);
                speak.Append(", ").Append(move);
            }

            // Appended only when SpeedDescriptor returns a word.
            string speed = SpeedDescriptor(t.speedKnots);
            if (!string.IsNullOrEmpty(speed))
            {
                text.Append(", ").Append(speed);
                speak.Append(", ").Append(speed);
            }
        }

        // ── Altitude formatting ───────────────────────────────────────────────

        private static (string txt, string spk) AltitudePhrase(Target t)
        {
            // Traced: rel 1500 gives "indicating <altitudeFeet> feet", the absolute figure; rel 0
            // gives "same level"; rel -500 gives "500 feet below"; rel exactly 1000 still takes
            // the relative branch because the test is strictly greater.
            int rel = t.relativeAltitudeFeet;
            if (Mathf.Abs(rel) > 1000)
                return ($"indicating {t.altitudeFeet} feet", "indicating " + StringUtilities.NumberToWords(t.altitudeFeet) + " feet");
            if (rel == 0)
                return ("same level", "same level");
            // A positive relative altitude means the traffic is higher than the aircraft.
            string dir = rel > 0 ? "above" : "below";
            int abs = Mathf.Abs(rel);
            return ($"{abs} feet {dir}", StringUtilities.NumberToWords(abs) + " feet " + dir);
        }

        /// <summary>
        /// Basic Service body: type, distance, a direction from the aircraft and absolute altitude,
        /// with no clock position, movement or speed.
        /// </summary>
        private static void AppendBasicBody(StringBuilder text, StringBuilder speak, Target t)
        {
            string acType      = !string.IsNullOrEmpty(t.aircraftType)    ? t.aircraftType    : "aircraft";
            // Without a cardinal direction the fallback "your area" is placed in the same "to the
            // ... of your position" frame.
            string cardinal    = !string.IsNullOrEmpty(t.cardinalDirection) ? t.cardinalDirection
                                                                            : "your area";

            string dist    = $"{t.distanceNm} miles";
            string distSpk = StringUtilities.NumberToWords(t.distanceNm) + " miles";
            string alt     = $"indicating {t.altitudeFeet} feet";
            string altSpk  = "indicating " + StringUtilities.NumberToWords(t.altitudeFeet) + " feet";

            text.Append("traffic is a ").Append(acType).Append(", ")
                .Append(dist).Append(" to the ").Append(cardinal).Append(" of your position, ")
                .Append(alt);
            speak.Append("traffic is a ").Append(acType).Append(", ")
                 .Append(distSpk).Append(" to the ").Append(cardinal).Append(" of your position, ")
                 .Append(altSpk);
        }

        /// <summary>
        /// 200 kt or more gives "fast moving"; 1 to 110 kt gives "slow moving"; 0, negative values
        /// and 111 to 199 kt give an empty string, which the caller skips. For example, 90 kt gives
        /// "slow moving" and 150 kt gives nothing.
        /// </summary>
        private static string SpeedDescriptor(int speedKnots)
        {
            if (speedKnots >= 200) return "fast moving";
            if (speedKnots <= 110 && speedKnots > 0) return "slow moving";
            return string.Empty;
        }
    }
}

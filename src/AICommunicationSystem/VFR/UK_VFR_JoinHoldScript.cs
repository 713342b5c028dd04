/*
 * Produces three kinds of UK hold transmission for an aircraft waiting to join: a reminder, a
 * revision with a later time, and an initial instruction to remain outside controlled airspace.
 * The constructor fixes which kind and the delay, and isReminder is tested before isRevision. The
 * expected joining time is the current sim Zulu time plus the delay, rounded up to the next
 * multiple of 300 seconds. It is written to the aircraft flags as vfrJoinHoldExpectZuluSecs, or as
 * -1 when no time is spoken, so later reminders can repeat it. Times are given only as two-digit
 * minutes past the hour.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK: instruct aircraft to hold outside CAS, notify of joining time (initial),
    /// update with a later expected delay (revision), or repeat the hold instruction (reminder).
    /// </summary>
    public class UK_VFR_JoinHoldScript : ScriptGenerator
    {
        /// <summary>
        /// Joining times are rounded up to a multiple of 300 seconds.
        /// </summary>
        private const int etaRoundingSeconds = 300;
        /// <summary>
        /// An initial hold with a delay under 180 seconds gives "shortly" instead of a time;
        /// revisions always give a time.
        /// </summary>
        private const int speakEtaMinimumSeconds = 180;

        private readonly int delaySeconds;
        private readonly string vrpName;
        private readonly bool isRevision;
        private readonly bool isReminder;

        public UK_VFR_JoinHoldScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, int delaySeconds, string vrpName, bool isRevision, bool isReminder)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.delaySeconds = delaySeconds;
            // A null VRP name is stored as empty, so the routing checks below only need
            // IsNullOrEmpty on a non-null string.
            this.vrpName = vrpName ?? string.Empty;
            this.isRevision = isRevision;
            this.isReminder = isReminder;
        }

        public override Script GenerateScript()
        {
            var flags = this.TargetAircraft.AircraftStateFlags;

            var script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);

            int nowZuluSecs = ControllerAI.CommonData.PlayerData.simZuluSecondsOfDay;

            if (isReminder)
            {
                // A reminder reuses the time stored by an earlier initial or revision script. A
                // negative stored value, including the -1 written for short delays, gives
                // "shortly". The reminder path adds no info box items.
                string etaText = flags.vfrJoinHoldExpectZuluSecs >= 0 ? " at time " + MinutesText(flags.vfrJoinHoldExpectZuluSecs) : " shortly";
                string etaSpeakText = flags.vfrJoinHoldExpectZuluSecs >= 0 ? " at time " + MinutesSpoken(flags.vfrJoinHoldExpectZuluSecs) : " shortly";
                atcComm.transmission.NewPhrase(callsignText + ", hold as instructed, expect joining clearance" + etaText + ".",
                                               callsignSpoken + ", hold as instructed, expect joining clearance" + etaSpeakText + ".");

                BuildWilcoReadback(script);
                return script;
            }

            // This is ceiling division. With now 36130 (10:02:10) and a delay of 240, the sum is
            // 36370; adding 299 and dividing by 300 gives 122, and 122 times 300 is 36600, which
            // is 10:10:00.
            int expectZuluSecs = ((nowZuluSecs + delaySeconds + etaRoundingSeconds - 1) / etaRoundingSeconds) * etaRoundingSeconds;
            // Wraps past midnight: now 86200 plus a delay of 300 rounds to 86700, which becomes
            // 300 and is read as minute 05.
            expectZuluSecs %= 86400;

            bool speakEta = isRevision || delaySeconds >= speakEtaMinimumSeconds;
            // The reminder path tests this value for >= 0, so -1 marks an expected time that was
            // never announced.
            flags.vfrJoinHoldExpectZuluSecs = speakEta ? expectZuluSecs : -1;

            if (isRevision)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", expect further delay, joining clearance now expected at time " + MinutesText(expectZuluSecs) + ".",
                    callsignSpoken + ", expect further delay, joining clearance now expected at time " + MinutesSpoken(expectZuluSecs) + ".");

                BuildWilcoReadback(script);
                return script;
            }

            string routeText = string.IsNullOrEmpty(vrpName) ? "" : ", route via " + vrpName;

            // Only the initial hold also states the current time; both times are given as minutes
            // only.
            if (speakEta)
            {
                atcComm.transmission.NewPhrase(callsignText + ", remain outside controlled airspace" + routeText + ", expect joining clearance at time "
                                               + MinutesText(expectZuluSecs) + ". Time is " + MinutesText(nowZuluSecs) + ".",
                                               callsignSpoken + ", remain outside controlled airspace" + routeText + ", expect joining clearance at time "
                                               + MinutesSpoken(expectZuluSecs) + ". Time is " + MinutesSpoken(nowZuluSecs) + ".");
            }
            else
            {
                atcComm.transmission.NewPhrase(callsignText + ", remain outside controlled airspace" + routeText + ", expect joining clearance shortly.",
                                               callsignSpoken + ", remain outside controlled airspace" + routeText + ", expect joining clearance shortly.");
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Hold", speakEta
                ? "Outside CAS<br>expect :" + MinutesText(expectZuluSecs)
                : "Outside CAS");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            string readbackRoute = string.IsNullOrEmpty(vrpName) ? "" : ", route via " + vrpName;
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
                "Remain outside controlled airspace" + readbackRoute + ", wilco, " + callsignText + ".",
                "Remain outside controlled airspace" + readbackRoute + ", wilco, " + callsignSpoken + ".");

            // This evaluator has no keywords and has passOnAnyResponse set, the same as the one
            // built by BuildWilcoReadback.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        /// <summary>
        /// Adds the wilco readback shared by the reminder and revision paths; neither path adds
        /// info box items.
        /// </summary>
        private void BuildWilcoReadback(Script script)
        {
            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
                "Wilco, " + callsignText + ".",
                "Wilco, " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;
        }

        private static string MinutesText(int secondsOfDay)
        {
            // Keeps only the minutes: 36600 seconds is 610 minutes, and 610 mod 60 gives 10,
            // formatted as "10". Hours are dropped.
            int mm = (secondsOfDay / 60) % 60;
            return mm.ToString("D2");
        }

        private static string MinutesSpoken(int secondsOfDay)
        {
            // D2 formatting of a value from 0 to 59 always yields two characters, so both indexes
            // exist. Each digit is spoken on its own, so "05" is read as two digit words.
            string digits = MinutesText(secondsOfDay);
            return StringUtilities.ToSpokenNumber(digits[0]) + " " + StringUtilities.ToSpokenNumber(digits[1]);
        }
    }
}

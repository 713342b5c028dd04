/*
 * Holds the shared base for traffic-callout scripts and a script that reports earlier traffic as
 * no longer relevant. Subclasses of VFR_TrafficCalloutScriptBase receive a list of Target records
 * and return one phrase from BuildPhrase. GenerateScript places that phrase in a single ATC
 * communication with no pilot readback, and OnScriptComplete refreshes actions only for a player
 * aircraft. AheadOrBehind and CrossingPhrase are static helpers that turn a clock position and a
 * relative movement into words.
 */
using AICommunicationSystem;
using System.Collections.Generic;
using static PositionUtilities;
using static StringUtilities;

namespace AICommunicationSystem.VFR
{
    public abstract class VFR_TrafficCalloutScriptBase : ScriptGenerator
    {
        /// <summary>
        /// How urgent a traffic call is.
        /// </summary>
        public enum Severity { Routine, RiskAlert }

        /// <summary>
        /// A value type, so reading a Target out of the list yields a copy; changing that copy
        /// leaves the list entry unchanged.
        /// </summary>
        public struct Target
        {
            public Aircraft aircraft;
            public int distanceNm;
            public int clockPosition;
            public PositionUtilities.RelativeMovement movement;
            public int altitudeFeet;
            public int relativeAltitudeFeet;
            public int speedKnots;
            public bool isReannounce;

            public string sideHint;

            public string aircraftType;

            public string cardinalDirection;

            public Severity severity;
        }

        /// <summary>
        /// The caller's list reference is stored as passed, so later changes to that list are seen
        /// by BuildPhrase.
        /// </summary>
        protected readonly IList<Target> targets;

        protected VFR_TrafficCalloutScriptBase(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            IList<Target> targets)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.targets = targets;
        }

        public override Script GenerateScript()
        {
            var script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication(true);

            TextSpeakPhrase tsPhrase = BuildPhrase();
            atcComm.transmission.NewPhrase(tsPhrase.text, tsPhrase.speak);

            return script;
        }

        protected abstract TextSpeakPhrase BuildPhrase();

        public override void OnScriptComplete()
        {
            // Both conditions are required: callouts to a null or non-player aircraft finish
            // without refreshing actions.
            if (TargetAircraft != null && TargetAircraft.IsPlayer)
            {
                ControllerAI.TryRefreshActions(TargetAircraft);
            }
        }

        /// <summary>
        /// Clock positions 10 through 2 read "ahead" and 4 through 8 read "behind". Of the beam
        /// positions, 3 counts as ahead and 9 as behind. Values outside 1 to 12 pass through the
        /// same tests, so 0 and 13 both give "ahead".
        /// </summary>
        protected static string AheadOrBehind(int clockPosition)
        {
            if (clockPosition <= 2 || clockPosition >= 10)
            {
                return "ahead";
            }
            if (clockPosition >= 4 && clockPosition <= 8)
            {
                return "behind";
            }
            return clockPosition == 3 ? "ahead" : "behind";
        }

        /// <summary>
        /// Any RelativeMovement value without its own case reads "converging".
        /// </summary>
        protected static string CrossingPhrase(PositionUtilities.RelativeMovement movement)
        {
            switch (movement)
            {
                case PositionUtilities.RelativeMovement.SameDirection:
                    return "same direction";
                case PositionUtilities.RelativeMovement.Opposite:
                    return "opposite direction";
                case PositionUtilities.RelativeMovement.CrossingRightToLeft:
                    return "crossing right to left";
                case PositionUtilities.RelativeMovement.CrossingLeftToRight:
                    return "crossing left to right";
                default:
                    return "converging";
            }
        }
    }

    
    /// <summary>
    /// Tells the pilot that traffic called earlier no longer matters: the UK gets one wording,
    /// other regions three, and there is no pilot readback. OnScriptComplete refreshes actions for
    /// any aircraft, unlike the callout base, which does so only for the player.
    /// </summary>
    public class VFR_TrafficNoLongerFactorScript : ScriptGenerator
    {
        public VFR_TrafficNoLongerFactorScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            var script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication(false);
            if (ControllerAI.VFRAIRegion == AICommunicationSystem.ControllerAI.AIRegion.UK)
            {
                // UK wording.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, previously reported traffic is clear.",
                    $"{callsignSpoken}, previously reported traffic is clear.");
            }
            else
            {
                // "No longer a factor" wording elsewhere.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, traffic no longer a factor.",
                    $"{callsignSpoken}, traffic no longer a factor.");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, previously reported traffic no longer a factor.",
                    $"{callsignSpoken}, previously reported traffic no longer a factor.");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, clear of traffic.",
                    $"{callsignSpoken}, clear of traffic.");
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

/*
 * Builds the controller's refusal of a VFR zone entry or transition, followed by a pilot readback
 * that passes on any response. The reason chosen at construction selects between two branches. The
 * out-of-range branch tells the pilot to call back when closer, mentioning the distance when one
 * is known. The congestion branch cites controller workload or high traffic and names the zone to
 * remain outside. When the script completes, the aircraft's zone transit state is reset and its
 * available actions are refreshed.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Rejection for a VFR entry / transition attempt: declines, instructs the aircraft to remain
    /// outside the (Class B / C / D / surface) zone and call the controller when ready.
    /// Covers the classic "capacity" rejection plus "you're some distance from my airspace, call me
    /// back when you're closer."
    /// </summary>
    public class VFR_TransitRejectionScript : ScriptGenerator
    {
        /// <summary>
        /// Congestion is the default, so constructing the script without a reason produces the
        /// workload/traffic refusal.
        /// </summary>
        public enum Reason { Congestion, OutOfRange }

        private readonly Reason reason;
        /// <summary>
        /// A value of zero, the default, or any negative value suppresses the distance-specific
        /// phrase.
        /// </summary>
        private readonly int distToZoneNm;
        /// <summary>
        /// Only read on the congestion path. The default, Uncontrolled, gives the generic
        /// "controlled airspace" and "zone transit" wording.
        /// </summary>
        private readonly UsSurfaceClass usClass;

        public VFR_TransitRejectionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            Reason reason = Reason.Congestion, int distToZoneNm = 0, UsSurfaceClass usClass = UsSurfaceClass.Uncontrolled)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.reason = reason;
            this.distToZoneNm = distToZoneNm;
            this.usClass = usClass;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();

            if (reason == Reason.OutOfRange)
            {
                // Distance-specific variant only when a distance is known.
                if (distToZoneNm > 0)
                {
                    string distSpk = StringUtilities.NumberToWords(distToZoneNm);
                    // The text form keeps digits while the spoken form uses NumberToWords. For
                    // example, 12 becomes "12 miles" in text and the word form of 12 in speech.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, you're still {distToZoneNm} miles from my airspace, call me back when you're closer.",
                        $"{callsignSpoken}, you're still {distSpk} miles from my airspace, call me back when you're closer.");
                }

                // Added on every out-of-range call, so with a known distance the transmission
                // holds both the specific and the generic phrase.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, you're some distance from my airspace, call me back when you're closer.",
                    $"{callsignSpoken}, you're some distance from my airspace, call me back when you're closer.");

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
                    $"Wilco, will call when closer, {callsignText}.",
                    $"Wilco, will call when closer, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // Any pilot reply is accepted, so the readback never fails the script.
                evaluator.passOnAnyResponse = true;

                return script;
            }

            // Zone words differ for the class-specific phraseology (US).
            string zone;
            // Bravo, Charlie and Delta get named zones. Uncontrolled and any other value fall to
            // "controlled airspace".
            switch (usClass)
            {
                case UsSurfaceClass.Bravo: zone = "the Bravo airspace"; break;
                case UsSurfaceClass.Charlie: zone = "Class Charlie airspace"; break;
                case UsSurfaceClass.Delta: zone = "Class Delta airspace"; break;
                default: zone = "controlled airspace"; break;
            }
            string zoneText = zone;
            // For example, usClass Charlie gives "unable transition at this time due to controller
            // workload, remain outside Class Charlie airspace".
            string what = (usClass == UsSurfaceClass.Uncontrolled) ? "zone transit" : "transition";

            atcComm.transmission.NewPhrase(
                $"{callsignText}, unable {what} at this time due to controller workload, remain outside {zoneText}.",
                $"{callsignSpoken}, unable {what} at this time due to controller workload, remain outside {zoneText}.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, unable {what} at this time due to high traffic, remain outside {zoneText}.",
                $"{callsignSpoken}, unable {what} at this time due to high traffic, remain outside {zoneText}.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
                $"Remaining outside {zoneText}, {callsignText}.",
                $"Remaining outside {zoneText}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            var flags = TargetAircraft.AircraftStateFlags;

            // Runs for both reasons, so even a distance-only refusal ends the current transit
            // attempt.
            flags.ResetZoneTransitState();

            // Only clear the service type if we weren't waiting on it for IFR squawk
            if (!flags.vfrServiceAwaitingSquawk)
                flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;

            // Refreshing last lets the offered actions reflect the reset transit and service
            // flags.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

using UnityEngine;

namespace AICommunicationSystem
{
    // ATC informs an IFR aircraft of nearby VFR traffic. Four categories:
    //   Circuit — target VFR in the traffic pattern of a runway at this airport, with leg.
    //   Transit — target VFR transiting the zone.
    //   Inbound — target VFR inbound to join on zone clearance.
    //   Leaving — target VFR leaving the zone after checking in with approach.
    // ATC reports the traffic; a randomly picked pilot acknowledgement may follow.
    public class IfrVfrTrafficAdvisoryScript : ScriptGenerator
    {
        /// <summary>
        /// The explicit values 1 to 4 are stored as ints in vfrTrafficAdvisoryCategory, so they
        /// must not be renumbered. Zero stays free to mean that no advisory has been given.
        /// </summary>
        public enum VfrCategory { Circuit = 1, Transit = 2, Inbound = 3, Leaving = 4 }
        private readonly Aircraft vfrAircraft;
        private readonly VfrCategory category;

        public IfrVfrTrafficAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Aircraft vfrAircraft, VfrCategory category) : base(targetAircraft, controllerAI, isProxy)
        {
            this.vfrAircraft = vfrAircraft;
            this.category = category;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            // DescribeVfr is the same helper that TryGetEmbed uses, so a standalone advisory and
            // an embedded one read the same way.
            var (text, speak) = DescribeVfr(vfrAircraft, category, ControllerAI);
            string airframe = vfrAircraft.AircraftData.AirframeName;

            // Controller phrase (ATC speaking alone).
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, traffic is a {airframe}, {text}.",
                $"{callsignSpoken}, traffic is a {airframe}, {speak}.");

            // Roger — IFR pilot acknowledging with a randomly picked phrase, if any.
            string ackPhrase = PickAiAckPhrase(TargetAircraft, vfrAircraft);
            if (!string.IsNullOrEmpty(ackPhrase))
            {
                // This capitalises only the first letter, because the pool entries are lower case.
                // A non-empty phrase has already been checked, so ackPhrase[0] is safe.
                string cap = char.ToUpperInvariant(ackPhrase[0]) + ackPhrase.Substring(1);
                trafficComm = script.NewTrafficCommunication();
                trafficComm.transmission.NewPhrase(
                    $"{cap}, {callsignText}.",
                    $"{(callsignSpoken == null ? cap : cap)}, {callsignSpoken}.");
            }

            return script;
        }

        // Random roger response, distance-aware: within 5 miles a "traffic in sight" reply
        // is possible; further out we offer "looking for traffic" or a generic reply
        // ("understood", "we'll be on the lookout"). ~1/3 chance of none.
        public static string PickAiAckPhrase(Aircraft recipient, Aircraft vfrTarget)
        {
            // Random.Range with ints excludes the upper bound, so this gives 0, 1 or 2, a
            // one-in-three chance of returning an empty string.
            if (Random.Range(0, 3) == 0) return string.Empty;
            // With no target, the distance becomes float.MaxValue so the far-away pool is used.
            float milesApart = vfrTarget != null
                ? TransformUtilities.WorldCoordDistanceMilesFloat(recipient.WorldPosition.worldCoord, vfrTarget.WorldPosition.worldCoord)
                : float.MaxValue;
            // The 5 mile limit is inclusive. Only the near pool contains "traffic in sight".
            string[] pool = milesApart <= 5f
                ? new[] { "traffic in sight", "looking for traffic", "roger", "we'll be on the lookout" }
                : new[] { "looking for traffic", "roger", "understood", "we'll be on the lookout" };
            return pool[Random.Range(0, pool.Length)];
        }

        // Category is resolved from the target VFR aircraft's state flags, only while airborne.
        // Precedence: Circuit > Transit > Leaving > Inbound.
        public static bool TryResolveCategory(Aircraft player, ControllerAI atcAI, out VfrCategory category)
        {
            AircraftStateFlags flags = player.AircraftStateFlags;
            bool airborne = !player.AircraftData.IsOnGround;

            // Circuit needs a known leg and a runway that exists at this controller's airport. A
            // stale runway id from another field falls through to the later checks.
            if (airborne && flags.lastKnownCircuitLeg != CircuitLeg.None
                && !string.IsNullOrEmpty(flags.vfrCircuitRunway) && atcAI.Airport.runwaysById != null
                && atcAI.Airport.runwaysById.ContainsKey(flags.vfrCircuitRunway))
            {
                category = VfrCategory.Circuit;
                return true;
            }

            if (airborne && flags.isTransitingZone && flags.transitZoneEntered)
            {
                category = VfrCategory.Transit;
                return true;
            }

            // Leaving is tested before Inbound, so an aircraft that is departing and still holds
            // zone clearance is reported as leaving.
            if (airborne && flags.vfrDepartureCheckedInWithApproach
                && !flags.hasReportedDepartureZoneBoundary && flags.flightServiceType == AircraftStateFlags.FlightServiceType.RadarControl)
            {
                category = VfrCategory.Leaving;
                return true;
            }

            if (airborne && flags.hasVfrZoneClearance)
            {
                category = VfrCategory.Inbound;
                return true;
            }

            // The out value is just a placeholder when the method returns false. Callers must
            // check the result first.
            category = VfrCategory.Circuit;
            return false;
        }

        // Builds the traffic embed for a read-back. Returns false when no VFR player under
        // this controller resolves to a category, or when the recipient has already been
        // advised of that VFR's category (so the read-back doesn't repeat the same advisory).
        // The recipient's advised category is stamped as a side effect.
        public static bool TryGetEmbed(ControllerAI atcAI, Aircraft recipient, out string embedText, out string embedSpeak)
        {
            embedText = string.Empty;
            embedSpeak = string.Empty;
            // Only AI recipients get the embed, because a player recipient is never advised
            // through a read-back.
            if (recipient == null || recipient.IsPlayer) return false;
            if (!recipient.AircraftStateFlags.isIfr) return false;

            Frequency? station = atcAI.CommDetails?.frequency;
            bool radiotelephonyStation = station == Frequency.Tower
                || station == Frequency.Approach || station == Frequency.ApproachDeparture;
            if (!radiotelephonyStation || atcAI.Airport == null) return false;

            // Only the first VFR player that resolves to a category is considered. If the
            // recipient already has that category, the loop stops rather than trying other VFR
            // aircraft.
            for (int j = 0; j < atcAI.AllControlledAircraft.Count; j++)
            {
                Aircraft vfr = atcAI.AllControlledAircraft[j];
                if (vfr == null || !vfr.IsPlayer) continue;
                if (!vfr.AircraftStateFlags.isVfr) continue;
                if (!TryResolveCategory(vfr, atcAI, out VfrCategory cat)) continue;
                // Only the category is remembered, not which aircraft it was. A second VFR
                // aircraft in the same category therefore gets no advisory, and a category change
                // triggers a new one.
                if (recipient.AircraftStateFlags.vfrTrafficAdvisoryCategory == (int)cat) return false;
                recipient.AircraftStateFlags.vfrTrafficAdvisoryCategory = (int)cat;

                var (t, s) = DescribeVfr(vfr, cat, atcAI);
                string airframe = vfr.AircraftData.AirframeName;
                // The leading comma is there because the embed is added straight after the
                // read-back text.
                embedText = $", traffic is a {airframe}, {t}";
                embedSpeak = $", traffic is a {airframe}, {s}";
                return true;
            }
            return false;
        }

        public static (string text, string speak) DescribeVfr(Aircraft vfrAircraft, VfrCategory category, ControllerAI atcAI)
        {
            AircraftStateFlags vfrFlags = vfrAircraft.AircraftStateFlags;
            // Altitude is rounded to the nearest hundred feet and kept at zero or above. For
            // example, 2449.7 becomes 2400 and -30 becomes 0.
            int altRounded = Mathf.Max(0, Mathf.RoundToInt(vfrAircraft.AircraftData.Altitude / 100f) * 100);
            string altText = StringUtilities.NumberToWords(altRounded);

            switch (category)
            {
                case VfrCategory.Circuit:
                {
                    string rwy = vfrFlags.vfrCircuitRunway;
                    string dir = vfrFlags.overrideCircuitDirection;
                    if (string.IsNullOrEmpty(dir) && atcAI.Airport != null)
                        dir = atcAI.Airport.GetCircuitDirection(rwy);
                    // Only a direction starting with r or R gives "right". An empty or unknown
                    // direction gives "left".
                    string handText  = !string.IsNullOrEmpty(dir) && char.ToLowerInvariant(dir[0]) == 'r' ? "right" : "left";
                    string legText   = vfrFlags.lastKnownCircuitLeg == CircuitLeg.Final
                        ? "final"
                        : vfrFlags.lastKnownCircuitLeg.ToString().ToLowerInvariant();
                    TextSpeakPhrase rwyPhr = ScriptCommon.ReturnTextSpeakRunway(rwy, atcAI.Region);
                    return ($"{handText} hand {legText}, runway {rwyPhr.text}",
                            $"{handText} hand {legText}, runway {rwyPhr.speak}");
                }

                case VfrCategory.Transit:
                    return ($"transiting the zone, altitude {altRounded} feet",
                            $"transiting the zone, altitude {altText} feet");

                // Inbound has no case of its own and uses this default branch. The Leaving case
                // after it is still reached, because switch order does not matter.
                default:
                    return ($"inbound to join, altitude {altRounded} feet",
                            $"inbound to join, altitude {altText} feet");
                case VfrCategory.Leaving:
                    string cardinal = StringUtilities.GetCompassDirectionCardinal(vfrAircraft.AircraftData.HeadingTrue);
                    return ($"leaving the zone to the {cardinal}, altitude {altRounded} feet",
                            $"leaving the zone to the {cardinal}, altitude {altText} feet");
            }
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// AITasks listener that finds controlled aircraft with identical or similar callsigns and
    /// issues a similar-callsign advisory targeted at one player aircraft, as a
    /// <see cref="SimilarCallsignAdvisoryScript"/>. When several callsign pairs exist, one
    /// advisory fires per check tick until each involved player has been advised once.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Common/Similar Callsign Listener")]
    public class SimilarCallsignListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Player aircraft are the advised side; AI aircraft only take part as the similar
            // partner.
            for (int i = 0; i < atcAI.AllControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.AllControlledAircraft[i];
                if (aircraft == null || !aircraft.IsPlayer)
                {
                    continue;
                }

                ////Bail out early if the player is not currently announced with this ATC
                if (!atcAI.ReturnAircraftAnnouncedAndNotHandedOff(aircraft))
                {
                    continue;
                }

                // Only the first match is used, so a player with several look-alikes gets one
                // advisory.
                Aircraft similar = FindSimilar(atcAI, aircraft);
                if (similar == null)
                {
                    continue;
                }

                ////Both aircraft of the pair stop using shortened callsigns.
                atcAI.RemoveAircraftFromShortenedCallsignList(aircraft);
                // Shortened callsigns are removed before the already-advised and busy checks. This
                // runs on every tick while the pair exists, even when no advisory goes out.
                atcAI.RemoveAircraftFromShortenedCallsignList(similar);

                if (atcAI.HasSimilarCallsignAdvisory(aircraft))
                {
                    continue;
                }

                // A busy frequency skips the aircraft without marking it, so it is advised on a
                // later tick.
                if (atcAI.AreCommsBusy())
                {
                    continue;
                }

                ////Mark before issuing so repeated OnEvaluate calls during the gap
                ////between generation and execution do not generate duplicates.
                atcAI.MarkSimilarCallsignAdvised(aircraft);

                var script = new SimilarCallsignAdvisoryScript(aircraft, atcAI, isProxy);
                return (true, script, aircraft);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            ////Advisory only - no response options for the pilot.
            return null;
        }

        // Returns the first controlled aircraft sharing a similar callsign with
        // the given player, or null if no match was found.
        private static Aircraft FindSimilar(ControllerAI atcAI, Aircraft player)
        {
            AircraftData playerData = player.AircraftData;

            for (int j = 0; j < atcAI.AllControlledAircraft.Count; j++)
            {
                Aircraft other = atcAI.AllControlledAircraft[j];
                if (other == null || other == player)
                {
                    continue;
                }

                if (AreSimilar(playerData, other.AircraftData))
                {
                    // The first match in list order wins; a null entry or the player itself is
                    // never returned.
                    return other;
                }
            }

            return null;
        }

        // Similar when the short forms match, or when both full callsigns carry the
        // same run of at least two digits.
        private static bool AreSimilar(AircraftData a, AircraftData b)
        {
            string phoneticA = a.CallsignShortForm;
            // Two empty or null short forms don't count as a match, so aircraft without a short
            // form aren't grouped together.
            if (!string.IsNullOrEmpty(phoneticA) && phoneticA == b.CallsignShortForm)
            {
                return true;
            }

            string numbersA = StringUtilities.ReturnNumbersInString(a.CallsignTextFull ?? string.Empty, false);
            // A single digit is too common to mean anything. For example, "1" is rejected, while
            // "23" must equal the other callsign's whole digit string.
            if (string.IsNullOrEmpty(numbersA) || numbersA.Length < 2)
            {
                return false;
            }

            // The whole digit string must be equal, not just a run inside it: "123" against "1234"
            // is not a match.
            return numbersA == StringUtilities.ReturnNumbersInString(b.CallsignTextFull ?? string.Empty, false);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// When a VFR player is on the tower / approach / approach-departure frequency, IFR
    /// aircraft close to the field (or waiting to depart) are told about the VFR traffic.
    ///
    /// Shaped like <see cref="SimilarCallsignListener"/>: scan every controlled aircraft,
    /// find a qualifying player, bail early if the report cannot be given right now
    /// (busy / no relevant pilot) - so the advisory is retried on a later tick instead of
    /// being dropped - and return one <see cref="IfrVfrTrafficAdvisoryScript"/> addressed
    /// to a single recipient.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Common/IFR VFR Traffic Advisory Listener")]
    public class IfrVfrTrafficAdvisoryListener : AITaskBase
    {
        [Tooltip("AI IFR arrivals within this range of the field (NM) receive the advisory.")]
        [SerializeField, Range(5f, 30f)] private float recipientRangeNm = 15f;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Only tower, approach and approach-departure frequencies give traffic advisories.
            if (atcAI.CommDetails?.frequency is not (Frequency.Tower or Frequency.Approach or Frequency.ApproachDeparture))
                return (false, null, null);
            // IsRelevantRecipient reads Airport.WorldCoord, so the scan can't run without an
            // airport.
            if (atcAI.Airport == null) return (false, null, null);

            // No alert over an open mic; the condition holds and the report is retried later.
            if (atcAI.AreCommsBusy()) return (false, null, null);

            // Pick the first qualifying player on this facility's screen.
            Aircraft traffic = null;
            // This placeholder never leaves the method: traffic stays null unless
            // TryResolveCategory succeeds, and that call overwrites category.
            var category = IfrVfrTrafficAdvisoryScript.VfrCategory.Circuit;
            for (int i = 0; i < atcAI.AllControlledAircraft.Count; i++)
            {
                Aircraft ac = atcAI.AllControlledAircraft[i];
                if (ac == null || !ac.IsPlayer) continue;
                if (!ac.AircraftStateFlags.isVfr) continue;
                // The out parameter is written on every call, even on failure, so category is only
                // meaningful once traffic is set.
                if (!IfrVfrTrafficAdvisoryScript.TryResolveCategory(ac, atcAI, out category)) continue;
                traffic = ac;
                break;
            }
            if (traffic == null) return (false, null, null);

            // The targeted report calls out one aircraft; for several simultaneous players give
            // each advisory cycle its best single traffic - the first on screen - and let the
            // cooldown roll the rest across subsequent cycles.
            for (int i = 0; i < atcAI.AllControlledAircraft.Count; i++)
            {
                Aircraft ai = atcAI.AllControlledAircraft[i];
                if (ai == null || ai.IsPlayer) continue;

                AircraftStateFlags flags = ai.AircraftStateFlags;
                if (!flags.isIfr) continue;

                // Already told about this classification.
                if (flags.vfrTrafficAdvisoryCategory == (int)category) continue;
                // The category check comes first, so an aircraft that was already advised skips
                // the distance calculation.
                if (!IsRelevantRecipient(ai, atcAI)) continue;

                // Persist the classification before handing back the script.
                flags.vfrTrafficAdvisoryCategory = (int)category;

                // One recipient per call; other IFR aircraft are picked up on later evaluations,
                // since this one now holds the category.
                return (true, new IfrVfrTrafficAdvisoryScript(ai, atcAI, isProxy, traffic, category), ai);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Proactive advisories only, no response options.
            return null;
        }

        // Who is this report for? Airborne IFR arrivals close to the field, plus IFR aircraft
        // still on the ground awaiting departure (a VFR on the pattern matters to them too).
        private bool IsRelevantRecipient(Aircraft ai, ControllerAI atcAI)
        {
            if (ai.AircraftData.IsOnGround)
                return ai.AircraftStateFlags.isInDepartureQueue;

            // Both the comparison and recipientRangeNm use the unit returned by
            // WorldCoordDistanceMilesFloat. For example, 12 against 15 qualifies.
            return TransformUtilities.WorldCoordDistanceMilesFloat(atcAI.Airport.WorldCoord, ai.WorldPosition.worldCoord)
                <= recipientRangeNm;
        }
    }
}

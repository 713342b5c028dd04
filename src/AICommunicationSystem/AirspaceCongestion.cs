namespace AICommunicationSystem
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Read-only snapshot of how occupied a controlled airport's airspace currently is, from
    /// approach counts, assigned aircraft and departure queues on each runway. Used to scale
    /// approach-hold delays.
    /// </summary>
    public static class AirspaceCongestion
    {
        public enum Tier { Quiet, Moderate, Busy, Saturated }

        private const float moderateScoreThreshold = 2f;
        private const float busyScoreThreshold = 4f;
        private const float saturatedScoreThreshold = 7f;
        private const int forecastHorizonSeconds = 1800;
        private const int busyForecastMovements = 6;

        // Base hold once busy, plus a further per-overload-point amount past busyScoreThreshold.
        private const float baseHoldSeconds = 120f;
        private const float holdSecondsPerOverloadPoint = 90f;

        public static Tier CurrentTier(ControllerAI atcAI)
        {
            var score = CurrentLoadScore(atcAI);

            // Checks run highest tier first; each threshold is inclusive, so a score of exactly 7
            // is Saturated.
            if (score >= saturatedScoreThreshold) return Tier.Saturated;
            if (score >= busyScoreThreshold) return Tier.Busy;
            if (score >= moderateScoreThreshold) return Tier.Moderate;
            return Tier.Quiet;
        }

        /// <summary>
        /// Both a currently-congested state (busy tier or above) AND enough scheduled movements
        /// within the forecast horizon, so a momentary clump that's about to clear on its own
        /// doesn't count.
        /// </summary>
        public static bool IsSustainedBusy(ControllerAI atcAI)
        {
            // Tier is checked first so the feeder lookup only runs when the current load is
            // already Busy or Saturated.
            if (CurrentTier(atcAI) < Tier.Busy)
            {
                return false;
            }

            var feeder = TrafficAI.TrafficDataFeeder.Main;
            if (feeder == null || atcAI.Airport == null)
            {
                return false;
            }

            // The horizon is 1800 s (30 min); six or more scheduled movements in it are needed.
            return feeder.CountScheduledMovements(atcAI.Airport.icaoId, forecastHorizonSeconds) >= busyForecastMovements;
        }

        /// <summary>
        /// 0 below the busy threshold, otherwise a linearly-growing hold.
        /// </summary>
        public static int EstimateJoinDelaySeconds(ControllerAI atcAI)
        {
            var score = CurrentLoadScore(atcAI);
            // The hold rule uses the busy threshold directly, so the delay starts at the same
            // score as Tier.Busy.
            if (score < busyScoreThreshold)
            {
                return 0;
            }

            // Example: a score of 6 gives 120 + (6 - 4) × 90 = 300 s. Score 4 exactly gives the
            // 120 s base hold.
            return Mathf.RoundToInt(baseHoldSeconds + (score - busyScoreThreshold) * holdSecondsPerOverloadPoint);
        }

        /// <summary>
        /// Sums, per runway (each runway and its reverse counted once), the approaching aircraft,
        /// the weighted score of aircraft assigned to it, and its departure queue length.
        /// </summary>
        public static float CurrentLoadScore(ControllerAI atcAI)
        {
            var airport = atcAI != null ? atcAI.Airport : null;
            // A null controller, airport or instance yields 0, which CurrentTier reads as Quiet
            // and the delay estimate as no hold.
            if (airport == null || airport.airportInstance == null)
            {
                return 0f;
            }

            var runwayController = airport.airportInstance.RunwayController;
            if (runwayController == null || airport.runways == null)
            {
                return 0f;
            }

            var score = 0f;
            var seenRunways = new HashSet<string>();

            foreach (var runwayDetails in airport.runways)
            {
                if (runwayDetails == null || string.IsNullOrEmpty(runwayDetails.runwayIdentifier))
                {
                    continue;
                }

                // Adding both identifiers marks the runway pair as counted, so when the reverse
                // end comes up later in the list it is skipped and the pair's traffic is not
                // doubled.
                if (seenRunways.Contains(runwayDetails.runwayIdentifier))
                {
                    continue;
                }

                seenRunways.Add(runwayDetails.runwayIdentifier);
                if (!string.IsNullOrEmpty(runwayDetails.reverseRunwayIdentifier))
                {
                    seenRunways.Add(runwayDetails.reverseRunwayIdentifier);
                }

                // Counts are queried only under the identifier first seen for the pair; traffic
                // filed under the reverse identifier is not added.
                score += runwayController.ReturnAircraftApproachingCount(runwayDetails.runwayIdentifier, null);
                score += runwayController.ReturnAircraftAssignedToRunwayWeightedScore(runwayDetails.runwayIdentifier, airport.WorldCoord);

                var departureQueue = runwayController.ReturnDepartureQueueList(runwayDetails.runwayIdentifier);
                if (departureQueue != null)
                {
                    score += departureQueue.Count;
                }
            }

            return score;
        }
    }
}

using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// Learns the actual reaction + bank delay for an aircraft/pilot pair by
    /// observing when the aircraft begins responding to a new heading instruction,
    /// then reaching that heading. Uses exponential moving average to smooth estimates.
    /// </summary>
    public class ReactionTimeTracker
    {
        // Configuration
        private const float HeadingChangeDetectionDeg = 3f;  // heading change that signals reaction start
        /// <summary>
        /// Must stay above HeadingChangeDetectionDeg. Otherwise a target within 3 degrees of the
        /// starting heading could count as settled before any reaction is seen.
        /// </summary>
        private const float HeadingSettledDeg = 5f;           // how close to target heading counts as "arrived"
        /// <summary>
        /// Measured from the instruction time, not the reaction start, so the reaction and the bank
        /// together must finish within 30 s.
        /// </summary>
        private const float TimeoutSeconds = 30f;             // if no response in this time, reset
        /// <summary>
        /// Each new sample gets 25% weight. For example, a smoothed value of 8 s followed by a 12 s
        /// sample becomes 0.25*12 + 0.75*8 = 9 s.
        /// </summary>
        private const float EmaAlpha = 0.25f;                 // smoothing factor (lower = slower adaptation)
        private const float DefaultReactionSeconds = 8f;      // fallback before first sample
        private const float DefaultBankSeconds = 6f;          // fallback before first sample

        // State
        private Phase currentPhase;
        /// <summary>
        /// The reaction sample runs from this time to the first movement of more than 3 degrees.
        /// </summary>
        private float instructionTime;
        /// <summary>
        /// The bank sample runs from this time to settling within 5 degrees of the target, so it
        /// excludes the reaction delay.
        /// </summary>
        private float reactionStartTime;
        private float headingAtInstruction;
        private int targetHeading;

        // Smoothed estimates
        private float smoothedReactionSeconds = DefaultReactionSeconds;
        private float smoothedBankSeconds = DefaultBankSeconds;
        /// <summary>
        /// Counts only completed reaction-and-bank cycles. A reaction seen without a later settle
        /// leaves this at zero.
        /// </summary>
        private int validSamples = 0;

        public float ReactionSeconds => smoothedReactionSeconds;
        public float BankSeconds => smoothedBankSeconds;
        public float TotalDelaySeconds => smoothedReactionSeconds + smoothedBankSeconds;
        /// <summary>
        /// Requires two completed cycles, so the estimate has blended at least one sample beyond
        /// the first.
        /// </summary>
        public bool HasValidEstimate => validSamples >= 2;

        private enum Phase
        {
            Idle,
            WaitingForReaction,
            WaitingForBank
        }

        /// <summary>
        /// Called when a new heading instruction is issued to the aircraft.
        /// </summary>
        public void OnInstructionIssued(int heading, float currentHeading, float currentTime)
        {
            // A new instruction restarts the cycle even mid-measurement, and the earlier partial
            // sample is dropped.
            currentPhase = Phase.WaitingForReaction;
            instructionTime = currentTime;
            headingAtInstruction = currentHeading;
            targetHeading = heading;
        }

        /// <summary>
        /// Called each frame (or at interval) to update the tracker's state machine.
        /// </summary>
        public void OnTick(float currentHeading, float currentTime)
        {
            if (currentPhase == Phase.Idle) return;

            // Timeout check
            if (currentTime - instructionTime > TimeoutSeconds)
            {
                // A timeout discards the partial cycle. A reaction estimate already blended in
                // this cycle stays blended.
                currentPhase = Phase.Idle;
                return;
            }

            switch (currentPhase)
            {
                case Phase.WaitingForReaction:
                    // Detect first heading movement
                    float headingDelta = Mathf.Abs(Mathf.DeltaAngle(headingAtInstruction, currentHeading));
                    if (headingDelta > HeadingChangeDetectionDeg)
                    {
                        float sampleReaction = currentTime - instructionTime;
                        reactionStartTime = currentTime;
                        // The first sample replaces the default outright instead of blending with
                        // it.
                        if (validSamples == 0)
                            smoothedReactionSeconds = sampleReaction;
                        else
                            smoothedReactionSeconds = EmaAlpha * sampleReaction + (1f - EmaAlpha) * smoothedReactionSeconds;

                        currentPhase = Phase.WaitingForBank;
                    }
                    break;

                case Phase.WaitingForBank:
                    // Detect heading settled at target
                    float fromTarget = Mathf.Abs(Mathf.DeltaAngle(currentHeading, targetHeading));
                    if (fromTarget <= HeadingSettledDeg)
                    {
                        float sampleBank = currentTime - reactionStartTime;
                        if (validSamples == 0)
                            smoothedBankSeconds = sampleBank;
                        else
                            smoothedBankSeconds = EmaAlpha * sampleBank + (1f - EmaAlpha) * smoothedBankSeconds;

                        // Counted only here, so a cycle that timed out after its reaction still
                        // leaves validSamples unchanged.
                        validSamples++;
                        currentPhase = Phase.Idle;
                    }
                    break;
            }
        }

        /// <summary>
        /// Reset the tracker (e.g., for a new aircraft).
        /// </summary>
        public void Reset()
        {
            // Restores the defaults and drops any in-flight measurement.
            currentPhase = Phase.Idle;
            smoothedReactionSeconds = DefaultReactionSeconds;
            smoothedBankSeconds = DefaultBankSeconds;
            validSamples = 0;
        }
    }
}

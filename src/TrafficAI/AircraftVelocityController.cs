/*
 * Moves an aircraft's scalar speed toward a target each frame and drives its per-engine N1/N2
 * readouts, with TaxiDecision as a small immutable result value for ground-movement logic.
 * AircraftVelocityController reads every tuning value through the logic controller's taxi profile
 * and steps CurrentSpeed with Mathf.MoveTowards. When the time scale is above 1, each step is
 * split into sub-steps. Engine values lag behind their curve targets at a per-engine rate that is
 * randomized once at construction, and the results are written into the aircraft's data. Airborne
 * knots come from CurrentSpeed. Ground knots are measured from position change and averaged over a
 * 60-sample window, which needs StoreLastPosition to have been called first.
 */
using System;
using System.Collections.Generic;
using Pathing;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Immutable outcome of a ground-movement check: the kind of action plus optional speed factor,
    /// hold node, reason, interaction type and the other aircraft involved.
    /// </summary>
    public readonly struct TaxiDecision
    {
        public readonly TaxiDecisionKind Kind;
        public readonly float           SpeedModifier;
        public readonly TaxiPoint       HoldNode;
        public readonly bool            Vocalize;
        public readonly TaxiHoldReason  Reason;
        public readonly GroundInteractionType Interaction;
        public readonly Aircraft        Other;

        public TaxiDecision(TaxiDecisionKind kind, GroundInteractionType interaction, Aircraft other,
            TaxiHoldReason reason = TaxiHoldReason.None, float speedModifier = 1f, TaxiPoint holdNode = null,
            bool vocalize = false)
        {
            Kind = kind; Interaction = interaction; Other = other;
            Reason = reason; SpeedModifier = speedModifier; HoldNode = holdNode; Vocalize = vocalize;
        }

        /// <summary>
        /// Plain proceed carries no interaction and no other aircraft, so ToString falls through to
        /// the bare "Proceed" text.
        /// </summary>
        public static TaxiDecision Proceed => new(TaxiDecisionKind.Proceed, interaction: GroundInteractionType.None, other: null);

        /// <summary>
        /// A deferral records only which interaction caused it; reason, hold node and other
        /// aircraft stay at their defaults.
        /// </summary>
        public static TaxiDecision Defer(GroundInteractionType interaction) =>
            new(TaxiDecisionKind.Defer, interaction, other: null);

        public override string ToString()
        {
            // Falls back to "-" when there is no other aircraft or it has no flight plan, so
            // formatting never dereferences null.
            var ownerCs = (Other != null && Other.FlightPlan != null) ? Other.FlightPlan.planCallsign : "-";
            return Kind switch
            {
                TaxiDecisionKind.ProceedAtSpeed => $"ProceedAtSpeed({SpeedModifier:F2}|{Interaction}|{ownerCs})",
                TaxiDecisionKind.Hold          => $"Hold({Reason}|voc={Vocalize}|{Interaction}|{ownerCs})",
                TaxiDecisionKind.Reroute       => $"Reroute({Reason}|{ownerCs})",
                TaxiDecisionKind.Remove        => $"Remove({Reason}|{ownerCs})",
                TaxiDecisionKind.Defer         => $"Defer({Interaction})",
                _                              => "Proceed"
            };
        }
    }

    public class AircraftVelocityController
    {
        public const float velocityDampingCoefficient = .25f;
        /// <summary>
        /// Size of the rolling window used to average measured ground speed in
        /// CalculateSpeedKnotsOnGround.
        /// </summary>
        const int averageFrameCount = 60;
        /// <summary>
        /// Uses Mathf.Approximately rather than == so tiny float residue left by MoveTowards still
        /// counts as stopped.
        /// </summary>
        public bool IsStopped => Mathf.Approximately(CurrentSpeed, 0f);
        public float BaseSpeed { get; private set; }
        public float CurrentSpeed { get; private set; }
        /// <summary>
        /// -1 means no override is set: SetVelocity then steers toward the base speed it is given
        /// instead.
        /// </summary>
        public float DesiredSpeed { get; private set; } = -1f;
        public float ThrottleValueNormalized { get; private set; }

        TrafficTaxiProfile TaxiProfile => logicController.TaxiProfile;
        Aircraft Aircraft => logicController.Aircraft;

        float speedSum;

        readonly Queue<float> speedDeltas = new Queue<float>();
        float engine1NodalLerp;
        float engine2NodalLerp;

        EngineSpeedDelta engine1;
        EngineSpeedDelta engine2;

        Vector3 lastPos;

        readonly TrafficLogicController logicController;

        public AircraftVelocityController(TrafficLogicController logicController)
        {
            this.logicController = logicController;
            var variation = logicController.TaxiProfile.EngineNodalLerpVariation;
            // Each engine gets its own random offset within ±variation, so the two engines spool
            // at slightly different rates instead of in lockstep.
            engine1NodalLerp = logicController.TaxiProfile.EngineNodalLerp + UnityEngine.Random.Range(-variation, variation);
            engine2NodalLerp = logicController.TaxiProfile.EngineNodalLerp + UnityEngine.Random.Range(-variation, variation);
            engine1 = new(engine1NodalLerp);
            engine2 = new(engine2NodalLerp);
        }

        /// <summary>
        /// Per-engine spool state: targets come from two curves, and the current values chase them
        /// at a capped rate per second.
        /// </summary>
        private class EngineSpeedDelta
        {
            public float targetN1;
            public float targetN2;

            public float currentN1;
            public float currentN2;

            public float nodalLerpSpeed;

            public EngineSpeedDelta(float nodalLerpSpeed)
            {
                this.nodalLerpSpeed = nodalLerpSpeed;
            }

            /// <summary>
            /// engineIndex selects which engine slot in the aircraft data receives the rounded
            /// values.
            /// </summary>
            public void CalculateNodalSpeedsFromT(Aircraft aircraft, int engineIndex, float t,
                AnimationCurve n1Curve, AnimationCurve n2Curve)
            {
                targetN1 = n1Curve.Evaluate(t);
                targetN2 = n2Curve.Evaluate(t);
                // The values move at most nodalLerpSpeed per second; for example, a rate of 0.5
                // takes 2 s to go from 0 to 1.
                currentN1 = Mathf.MoveTowards(currentN1, targetN1, Time.deltaTime * nodalLerpSpeed);
                currentN2 = Mathf.MoveTowards(currentN2, targetN2, Time.deltaTime * nodalLerpSpeed);
                var nodals = ReturnEngineNodalsInt();
                aircraft.AircraftData.SetEngineData(engineIndex, nodals[0], nodals[1]);
            }

            private int[] ReturnEngineNodalsInt()
            {
                // Scales the 0..1 values to whole percentages, so 0.874 becomes 87.
                int nodal1 = Mathf.RoundToInt(currentN1 * 100);
                int nodal2 = Mathf.RoundToInt(currentN2 * 100);
                return new int[] { nodal1, nodal2 };
            }
        }

        public void SetThrottleNormalized(float throttle)
        {
            // Mathf.Clamp01 passes NaN through unchanged, so NaN is replaced first to keep the
            // stored throttle inside 0..1.
            if (float.IsNaN(throttle)) throttle = 0f;
            ThrottleValueNormalized = Mathf.Clamp01(throttle);
        }

        public float ReturnDesiredSpeedFromCurvatureRatio(float curvatureRatio)
        {
            // Inverts the ratio so that more curvature gives a lower curve input. Example: a ratio
            // of 0.2 becomes 0.8; with a linear curve and a speed range of (5, 15), this returns
            // 13.
            curvatureRatio = Mathf.Clamp01(1f - curvatureRatio);
            AnimationCurve curve = TaxiProfile.SpeedCurve;
            Vector2 speedRange = TaxiProfile.SpeedRange;
            // A NaN ratio survives Clamp01, so it is mapped to 1, the end of the curve.
            if (float.IsNaN(curvatureRatio)) curvatureRatio = 1f;
            float curvedT = curve.Evaluate(curvatureRatio);
            return Mathf.Lerp(speedRange.x, speedRange.y, curvedT);
        }

        public bool CalculatePushbackNodalSpeeds(float startTime, int engineIndex)
        {
            float maxTime = TaxiProfile.PushbackStartupTimeMax;
            // t is the fraction of the startup time that has elapsed. For example, with a maximum
            // of 20 s and 5 s elapsed, t is 0.25; once the full time has passed it clamps to 1 and
            // the method reports completion.
            float t = Mathf.Clamp01(((Time.time - startTime) / maxTime));
            // calculate engine speeds
            engine1.CalculateNodalSpeedsFromT(Aircraft, engineIndex, t, TaxiProfile.PushbackNodalSpeed1, TaxiProfile.PushbackNodalSpeed2);
            engine2.CalculateNodalSpeedsFromT(Aircraft, engineIndex, t, TaxiProfile.PushbackNodalSpeed1, TaxiProfile.PushbackNodalSpeed2);
            return t == 1f;
        }

        /// <summary>
        /// MoveTowards works in both directions, so the braking force also limits how fast speed
        /// rises if desiredSpeed is above CurrentSpeed. The engine readouts here are fixed values,
        /// not curve-driven.
        /// </summary>
        public void CalculateLandingVelocity(Aircraft aircraft, float desiredSpeed)
        {
            float brakingForce = TaxiProfile.LandingBreakingForce;

            if (Time.timeScale > 1f)
            {
                // Splits the frame into round(timeScale) sub-steps. For example, a time scale of 3
                // gives three steps of deltaTime/3. Together they move at most deltaTime × force
                // and never past the target.
                int positions = Mathf.RoundToInt(Time.timeScale);
                float adjustedDeltaTime = Time.deltaTime / positions;
                for (int i = 0; i < positions; i++)
                    CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, desiredSpeed, adjustedDeltaTime * brakingForce);
            }
            else
            {
                CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, desiredSpeed, Time.deltaTime * brakingForce);
            }
            float throttle = Mathf.Clamp01(ThrottleValueNormalized / 0.3f);

            aircraft.AircraftData.SetEngineData(0, 30, averageFrameCount);
            aircraft.AircraftData.SetEngineData(1, 30, averageFrameCount);
        }
        
        /// <summary>
        /// The acceleration rate applies when speeding up and the braking rate when slowing down;
        /// passing pushEngineRotation false updates speed only and leaves the engine readouts
        /// untouched.
        /// </summary>
        public void CalculateTaxiVelocity(float desiredSpeed, bool pushEngineRotation = true)
        {
            float acceleration = TaxiProfile.TaxiAcceleration;
            float breakForce = TaxiProfile.TaxiBrakingForce;
            
            if (Time.timeScale > 1f)
            {
                int positions = Mathf.RoundToInt(Time.timeScale);
                float adjustedDeltaTime = Time.deltaTime / positions;
                // The rate is chosen once, before the loop, from the speed at the start of the
                // frame.
                float accelerative = CurrentSpeed < desiredSpeed ? acceleration : breakForce;
                for (int i = 0; i < positions; i++)
                    CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, desiredSpeed, adjustedDeltaTime * accelerative);
            }
            else
            {
                if (CurrentSpeed < desiredSpeed)
                    CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, desiredSpeed, Time.deltaTime * acceleration);
                else
                    CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, desiredSpeed, Time.deltaTime * breakForce);
            }
            if (!pushEngineRotation) return;
            // Any throttle of 0.3 or more maps to the end of the taxi curves (1); for example,
            // 0.15 maps to 0.5.
            float throttle = Mathf.Clamp01(ThrottleValueNormalized / 0.3f);
            // calculate engine speeds
            engine1.CalculateNodalSpeedsFromT(Aircraft, 0, throttle, TaxiProfile.TaxiNodalSpeed1, TaxiProfile.TaxiNodalSpeed2);
            engine2.CalculateNodalSpeedsFromT(Aircraft, 1, throttle, TaxiProfile.TaxiNodalSpeed1, TaxiProfile.TaxiNodalSpeed2);
        }

        public void CalculateTakeoffTogaNodals()
        {
            // Unlike taxi, the takeoff curves take the raw normalized throttle without rescaling.
            engine1.CalculateNodalSpeedsFromT(Aircraft, 0, ThrottleValueNormalized, TaxiProfile.TogaNodalSpeed1, TaxiProfile.TogaNodalSpeed2);
            engine2.CalculateNodalSpeedsFromT(Aircraft, 1, ThrottleValueNormalized, TaxiProfile.TogaNodalSpeed1, TaxiProfile.TogaNodalSpeed2);
        }

        public void Break()
        {
            float breakingForceLbs = Aircraft.AircraftPerformanceData.landing.brakingForce;
            // Clamped at zero because a negative step would make MoveTowards move speed away from
            // zero instead of toward it.
            float brakingForce = Mathf.Max(0f, breakingForceLbs * 0.3048f);
            
            if (Time.timeScale > 1f)
            {
                int positions = Mathf.RoundToInt(Time.timeScale);
                float adjustedDeltaTime = Time.deltaTime / positions;
                for (int i = 0; i < positions; i++)
                    CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, 0f, brakingForce * adjustedDeltaTime);
            }
            else
            {
                CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, 0f, brakingForce * Time.deltaTime);
            }
        }

        public void SetDesiredSpeed(float speed) => DesiredSpeed = speed;

        public void CancelDesiredSpeed() => DesiredSpeed = -1f;

        public void NullifySpeed() => CurrentSpeed = 0f;

        public void SetVelocity(float baseSpeed, float acceleration, int nodal1, int nodal2, bool forceUpdate = false)
        {
            BaseSpeed = baseSpeed;
            // DesiredSpeed overrides the caller's base speed unless it holds the -1 sentinel set
            // by CancelDesiredSpeed.
            float speed = DesiredSpeed == -1f ? baseSpeed : DesiredSpeed;

            // forceUpdate snaps straight to the target, skipping the acceleration limit.
            if (forceUpdate)
            {
                CurrentSpeed = speed;
            }
            else
            {
                if (Time.timeScale > 1f)
                {
                    int positions = Mathf.RoundToInt(Time.timeScale);
                    float adjustedDeltaTime = Time.deltaTime / positions;
                    for (int i = 0; i < positions; i++)
                        CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, speed, adjustedDeltaTime * acceleration);
                }
                else
                {
                    CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, speed, Time.deltaTime * acceleration);
                }
            }


            // Airborne only: on the ground, the knots readouts come from the position-based
            // measurement instead.
            if (!Aircraft.AircraftData.IsOnGround)
            {
                // 1.9438444 converts m/s to knots; for example, 50 m/s gives 97 kt. Ground speed
                // adds the stored differential to that airspeed.
                Aircraft.AircraftData.SetAirSpeedKnots((int)(CurrentSpeed * 1.9438444f));
                float groundSpeed = CurrentSpeed * 1.9438444f +
                                    Aircraft.AircraftData.GroundSpeedDifferentialKnots;
                Aircraft.AircraftData.SetGroundSpeedKnots((int)groundSpeed);
            }

            Aircraft.AircraftData.SetEngineData(0, nodal1, nodal2);
            Aircraft.AircraftData.SetEngineData(1, nodal1, nodal2);
        }

        public void StoreLastPosition(Vector3 storePosition)
        {
            lastPos = storePosition;
        }

        public void CalculateSpeedKnotsOnGround()
        {
            // A zero vector is treated as "no position stored yet", so nothing is measured until
            // StoreLastPosition has run.
            if (lastPos == Vector3.zero)
                return;

            const float metersPerSecondToknots = 1.9438444f;

            // Copies the stored height onto the current position, so only horizontal movement
            // counts toward speed.
            Vector3 currentPos = Aircraft.transform.position.ReturnWith(y: lastPos.y);

            // Distance is divided by 0.1 and by the frame time, then converted to knots,
            // truncated, and clamped to 0..800. Example: 0.05 units in 0.02 s gives 25 × 1.944,
            // which becomes 48 kt.
            int actualSpeed = (int)Mathf.Clamp(((currentPos - lastPos).magnitude / 0.1f / Time.deltaTime) * metersPerSecondToknots, 0f, 800f);

            // A zero reading shows 0 at once but leaves the averaging window and sum untouched.
            if (actualSpeed == 0)
            {
                Aircraft.AircraftData.SetAirSpeedKnots(actualSpeed);
                Aircraft.AircraftData.SetGroundSpeedKnots(actualSpeed);
                return;
            }

            // On the first non-zero reading, the window is filled with 60 copies of it, so the
            // average starts at the current speed instead of climbing from a few samples.
            if (float.IsNaN(speedSum) || speedSum == 0f)
            {
                for (int i = 0; i < averageFrameCount; i++)
                {
                    speedDeltas.Enqueue(actualSpeed);
                    speedSum += actualSpeed;
                }
            }

            // Once the window holds 60 samples, every call drops the oldest before adding the
            // newest. Example: a window of all 40s plus a reading of 100 gives a sum of 2460,
            // which rounds to 41 kt.
            if (speedDeltas.Count >= averageFrameCount)
                speedSum -= speedDeltas.Dequeue(); // update the average

            speedDeltas.Enqueue(actualSpeed);
            speedSum += actualSpeed;

            int speedKnots = Mathf.RoundToInt(speedSum / speedDeltas.Count);

            Aircraft.AircraftData.SetAirSpeedKnots(speedKnots);
            Aircraft.AircraftData.SetGroundSpeedKnots(speedKnots);
        }
    }
}

using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// Per-aircraft wind estimator that infers ambient wind from the difference
    /// between ground velocity and air velocity. Stores a smoothed wind vector
    /// from periodic samples using an EMA filter.
    /// </summary>
    public class WindEstimator
    {
        private readonly WindEstimatorParameters parameters;

        private Vector2 smoothedWindKnots = Vector2.zero;
        private bool hasSmoothedValue;
        private WorldCoordinate lastSampleCoord;
        private float lastSampleTime = -1f;
        private float lastSampleHeading = -1f;
        private bool lastSampleValid;

        private int sampleCount;

        public Vector2 SmoothedWindKnots => smoothedWindKnots;
        public float WindSpeedKnots => smoothedWindKnots.magnitude;

        /// <summary>
        /// Wind direction in degrees (meteorological convention: direction wind is FROM).
        /// </summary>
        public float WindDirectionFrom
        {
            get
            {
                if (!HasValidEstimate) return 0f;
                // Negated so the angle points where the wind comes from; x is east and y north, so
                // atan2(x, y) is a compass bearing.
                float windTo = Mathf.Atan2(-smoothedWindKnots.x, -smoothedWindKnots.y) * Mathf.Rad2Deg;
                return NormalizeAngle(windTo);
            }
        }

        public bool HasValidEstimate => sampleCount >= parameters.MinSamplesForValid;
        public int SampleCount => sampleCount;

        public WindEstimator(WindEstimatorParameters parameters)
        {
            this.parameters = parameters;
        }

        public void Reset()
        {
            smoothedWindKnots = Vector2.zero;
            hasSmoothedValue = false;
            lastSampleTime = -1f;
            lastSampleValid = false;
            sampleCount = 0;
        }

        /// <summary>
        /// Called each tick to potentially sample and update the wind estimate.
        /// </summary>
        /// <param name="aircraftData">The aircraft's current data.</param>
        /// <param name="currentCoord">The aircraft's current world coordinate.</param>
        /// <param name="currentTime">Current time in seconds.</param>
        public void OnTick(AircraftData aircraftData, WorldCoordinate currentCoord, float currentTime)
        {
            if (aircraftData == null) return;

            // The first call always samples, since lastSampleTime starts at -1.
            bool shouldSample = lastSampleTime < 0f
                || (currentTime - lastSampleTime) >= parameters.SampleIntervalSeconds;

            if (!shouldSample) return;

            float gs = aircraftData.GroundSpeedKnots;
            float ias = aircraftData.AirSpeedKnots;
            float heading = aircraftData.HeadingTrue;

            bool sampleAllowed = !aircraftData.IsOnGround && gs >= parameters.MinGroundSpeedKnots;

            // Rejected samples still move the reference point but mark it invalid, so the next
            // sample cannot difference across ground time or slow flight.
            if (!sampleAllowed)
            {
                lastSampleCoord = currentCoord;
                lastSampleHeading = heading;
                lastSampleTime = currentTime;
                lastSampleValid = false;
                return;
            }

            // The wind triangle assumes a steady heading between samples; a turn would bias the
            // track bearing.
            bool headingStable = lastSampleValid
                && Mathf.Abs(Mathf.DeltaAngle(lastSampleHeading, heading)) <= parameters.MaxHeadingChangePerSample;

            // Requires more than 0.1 s between samples, so a near-zero position delta does not
            // give a noisy bearing.
            if (headingStable && (currentTime - lastSampleTime) > 0.1f)
            {
                float dLat = (float)(currentCoord.latitude - lastSampleCoord.latitude);
                float dLon = (float)(currentCoord.longitude - lastSampleCoord.longitude);

                // One degree of latitude is 60 nm; longitude shrinks by cos(latitude), a
                // flat-earth step valid for short intervals.
                float dNorthNm = dLat * 60f;
                float cosLat = Mathf.Cos((float)currentCoord.latitude * Mathf.Deg2Rad);
                float dEastNm = dLon * 60f * cosLat;
                float bearingRad = Mathf.Atan2(dEastNm, dNorthNm);

                float headingRad = heading * Mathf.Deg2Rad;

                // Wind = ground velocity minus air velocity, with true airspeed used as the air
                // vector's length and heading as its direction.
                float tas = FlightPlan.IasToTasKnots(ias, aircraftData.Altitude);
                float wx = gs * Mathf.Sin(bearingRad) - tas * Mathf.Sin(headingRad);
                float wy = gs * Mathf.Cos(bearingRad) - tas * Mathf.Cos(headingRad);
                Vector2 instantaneous = new Vector2(wx, wy);

                // Implausible samples are dropped without counting toward validity, but the
                // reference point still advances.
                if (instantaneous.magnitude <= parameters.MaxWindKnots)
                {
                    if (!hasSmoothedValue)
                    {
                        smoothedWindKnots = instantaneous;
                        hasSmoothedValue = true;
                    }
                    else
                    {
                        float alpha = parameters.EmaAlpha;
                        // EMA with alpha 0.15: a sudden 20 kt change moves the estimate by 3 kt on
                        // the first sample.
                        smoothedWindKnots = alpha * instantaneous + (1f - alpha) * smoothedWindKnots;
                    }

                    sampleCount++;
                }
            }

            lastSampleCoord = currentCoord;
            lastSampleHeading = heading;
            lastSampleTime = currentTime;
            lastSampleValid = true;
        }

        /// <summary>
        /// Computes a wind-corrected steering heading for a desired ground track.
        /// </summary>
        /// <param name="desiredTrackTrue">Desired ground track in degrees true.</param>
        /// <param name="tasKnots">True airspeed in knots.</param>
        /// <returns>Corrected heading and speed computed from the live wind estimate.</returns>
        public (float correctedHeading, float correctedSpeed) ComputeWindCorrectedHeading(
            float desiredTrackTrue, float tasKnots)
        {
            // Returns the inputs unchanged until enough samples exist, or when airspeed is too low
            // to divide by.
            if (!HasValidEstimate || tasKnots < 1f)
            {
                return (desiredTrackTrue, tasKnots);
            }

            float trackRad = desiredTrackTrue * Mathf.Deg2Rad;
            float crossTrackWind = smoothedWindKnots.x * Mathf.Cos(trackRad) - smoothedWindKnots.y * Mathf.Sin(trackRad);
            // Clamped so a crosswind at or above TAS gives a 90 degree crab instead of NaN.
            float driftRad = Mathf.Asin(Mathf.Clamp(crossTrackWind / tasKnots, -1f, 1f));

            float correctedHeading = desiredTrackTrue - driftRad * Mathf.Rad2Deg;
            correctedHeading = NormalizeAngle(correctedHeading);

            float alongTrackWindComponent = -(smoothedWindKnots.x * Mathf.Sin(trackRad)
                                              + smoothedWindKnots.y * Mathf.Cos(trackRad));
            // Ground speed along track, floored at zero for a headwind stronger than the airspeed.
            float correctedSpeed = Mathf.Max(tasKnots * Mathf.Cos(driftRad) - alongTrackWindComponent, 0f);

            return (correctedHeading, correctedSpeed);
        }

        private static float NormalizeAngle(float angle)
        {
            // Maps to (0, 360], so north comes out as 360 rather than 0.
            angle %= 360f;
            if (angle <= 0f) angle += 360f;
            return angle;
        }
    }
}

using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// Phase 2: Terrain clearance validation service.
    /// Ray-steps along a proposed heading checking terrain elevation data.
    /// </summary>
    public static class TerrainValidator
    {
        /// <summary>
        /// Required clearance above the highest sampled terrain, in feet.
        /// </summary>
        public const int TerrainBufferFeet = 2000;
        private const float ScanIntervalNm = 0.5f;

        public struct TerrainCheckResult
        {
            public bool isSafe;
            public int maxTerrainFeet;
            public int requiredAltitudeFeet;
            public float conflictDistanceNm;
        }

        /// <summary>
        /// Check if heading is safe given aircraft altitude using terrain elevation data.
        /// Scans from origin outward along heading, sampling terrain every 0.5nm.
        /// </summary>
        public static TerrainCheckResult ValidateHeading(
            WorldCoordinate origin,
            float headingTrue,
            float altitudeFeet,
            float lookAheadNm,
            int bufferFeet = TerrainBufferFeet)
        {
            TerrainCheckResult result = new TerrainCheckResult
            {
                isSafe = true,
                maxTerrainFeet = 0,
                requiredAltitudeFeet = 0,
                conflictDistanceNm = -1f
            };

            // Rounds up, so the last sample reaches at or beyond lookAheadNm. For example, 10.2 NM
            // gives 21 steps, ending at 10.5 NM.
            int scanSteps = Mathf.CeilToInt(lookAheadNm / ScanIntervalNm);
            float stepMeters = ScanIntervalNm * 1852f;

            // Starts at i = 1, so the origin itself is never sampled.
            for (int i = 1; i <= scanSteps; i++)
            {
                float distanceMeters = stepMeters * i;
                WorldCoordinate samplePoint = TransformUtilities.WorldCoordProjectionByBearingMeters(
                    origin, headingTrue, distanceMeters);

                int elevation = TerrainWrapper.GetElevation(samplePoint);

                // Negative elevation = missing data, skip
                if (elevation < 0) continue;

                // Tracks the overall highest terrain, not just the first conflict.
                // requiredAltitudeFeet therefore reflects the worst point on the whole scan.
                if (elevation > result.maxTerrainFeet)
                {
                    result.maxTerrainFeet = elevation;
                    result.requiredAltitudeFeet = elevation + bufferFeet;
                }

                // A conflict does not stop the scan, so maxTerrainFeet still covers the full
                // look-ahead.
                if (elevation + bufferFeet > altitudeFeet)
                {
                    result.isSafe = false;
                    // Keeps only the nearest conflict distance; -1 means none was found.
                    if (result.conflictDistanceNm < 0f)
                    {
                        result.conflictDistanceNm = ScanIntervalNm * i;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Find an alternative heading that clears terrain, oscillating outward from desired.
        /// Returns -1 if no safe heading found within maxDeviationDeg.
        /// </summary>
        public static float FindSafeHeading(
            WorldCoordinate origin,
            float desiredHeading,
            float altitudeFeet,
            float maxDeviationDeg,
            float lookAheadNm,
            int bufferFeet = TerrainBufferFeet)
        {
            // The unchanged desired heading is never tested, because the first candidate is
            // already 5 degrees off. When offsets on both sides are equal, right (clockwise) wins.
            for (float delta = 5f; delta <= maxDeviationDeg; delta += 5f)
            {
                // right first
                float candidateRight = NormalizeAngle(desiredHeading + delta);
                var resultRight = ValidateHeading(origin, candidateRight, altitudeFeet, lookAheadNm, bufferFeet);
                if (resultRight.isSafe) return candidateRight;

                float candidateLeft = NormalizeAngle(desiredHeading - delta);
                var resultLeft = ValidateHeading(origin, candidateLeft, altitudeFeet, lookAheadNm, bufferFeet);
                if (resultLeft.isSafe) return candidateLeft;
            }

            // -1 cannot collide with a real result, because NormalizeAngle only returns values in
            // (0, 360].
            return -1f; // no safe heading found
        }

        private static float NormalizeAngle(float angle)
        {
            angle = angle % 360f;
            // Maps 0 and negative results into (0, 360]. For example, -10 becomes 350 and 0
            // becomes 360, which matches the 360-for-north convention in ReturnHeading.
            if (angle <= 0f) angle += 360f;
            return angle;
        }
    }
}

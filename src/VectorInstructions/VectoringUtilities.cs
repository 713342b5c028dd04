using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// Pure geometry/math helpers shared by the vectoring code. They depend only on
    /// Vector3/Mathf values, not on engine state.
    /// </summary>
    public static class VectoringUtilities
    {
        /// <summary>
        /// Returns 0 when the target lies straight ahead along forwardDir, rising to 2 when
        /// it lies directly behind.
        /// </summary>
        public static float ReturnHeadingErrorCoefficent(Vector3 targetPos, Vector3 originPos, Vector3 forwardDir)
        {
            Vector3 directionToTarget = (targetPos - originPos).normalized;
            float dot = Vector3.Dot(forwardDir, directionToTarget);
            // Maps the dot product from [-1, 1] onto [2, 0]. For example, a target abeam gives dot
            // 0, which returns 1. A zero-length offset normalizes to zero, which gives dot 0 and
            // also returns 1.
            return Mathf.Lerp(2f, 0f, (dot + 1f) / 2f);
        }

        /// <summary>
        /// Returns on wich side of a plane the given sample point is, relative to the plane
        ///                                                                         / A
        /// For example i am spawning in between A and B but i am also closer to A: <   ... samplePoint
        ///                                                                         \ B
        /// => first calculate the Cross Product of A to B
        /// => then calculate the dot product of the result and the B to Sample Point Vector
        /// => we know weather we are on the left or on the right side
        /// </summary>
        public static AircraftVectorCalculator.PositionRelativeToLine ReturnSideOfPlane(Vector3 samplePoint, Vector3 pointA, Vector3 pointB, float buffer)
        {
            Vector3 horizontalDistance = (pointB - pointA).normalized;
            Vector3 verticalDistance = samplePoint - pointA;
            Vector3 crossProduct = Vector3.Cross(horizontalDistance, verticalDistance);

            // Dividing by 0.1 scales the distance by 10, so buffer must use that same scaled unit.
            // horizontalDistance is already unit length, so the division by its magnitude is 1
            // unless pointA equals pointB.
            float planeDistance = (crossProduct.magnitude / horizontalDistance.magnitude) / 0.1f;

            if (planeDistance <= buffer)
                return AircraftVectorCalculator.PositionRelativeToLine.Centered;

            // The sign of the cross product's vertical component picks the side. A positive value
            // is reported as Left.
            float dotProductUp = Vector3.Dot(Vector3.up, crossProduct);

            if (dotProductUp > 0)
                return AircraftVectorCalculator.PositionRelativeToLine.Left;
            else
                return AircraftVectorCalculator.PositionRelativeToLine.Right;
        }

        /// <summary>
        /// 1 inside innerRadius -> lerps to outerRadius -> 0 outside of outerRadius
        /// </summary>
        public static float RadiusLerp(Vector3 samplePos, Vector3 center, float innerRadius, float outerRadius)
        {
            // Uses the same times-10 scaling as ReturnSideOfPlane, so both radii must be in those
            // units.
            float dist = Vector3.Distance(samplePos, center) / 0.1f;

            if (dist <= innerRadius) return 1f;
            if (dist >= outerRadius) return 0f;

            return Mathf.InverseLerp(outerRadius, innerRadius, dist);
        }

        /// <summary>
        /// Projects value onto the segment a -> b and returns its position along it, clamped to 0..1.
        /// </summary>
        public static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
        {
            Vector3 ab = b - a;
            Vector3 av = value - a;
            float ac = ab.magnitude;

            // Guards against division by zero when a equals b.
            if (ac == 0) return 0;

            return Mathf.Clamp01(Vector3.Dot(av, ab.normalized) / ac);
        }

        /// <summary>
        /// Calculate Heading of the passed course Vector
        /// </summary>
        public static float ReturnHeading(Vector3 direction)
        {
            float heading = (Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg + 360f) % 360f;
            // North is reported as 360 rather than 0, which follows compass-heading convention.
            if (heading == 0f)
            {
                heading = 360f;
            }
            return heading;
        }

        public static bool CompareHeadingsWithinBuffer(float headingA, float headingB, float buffer)
        {
            // Normalize headings between 0 and 360
            headingA = (headingA + 360f) % 360f;
            headingB = (headingB + 360f) % 360f;

            // Calculate the absolute difference between the headings
            float headingDifference = Mathf.Abs(Mathf.DeltaAngle(headingA, headingB));

            // Check if the heading difference is within the buffer
            if (headingDifference <= buffer)
                return true; // Headings are within the buffer
            else
                return false; // Headings are not within the buffer
        }

        // ---- Final-course intercept ----

        public const float EstablishedCrossTrackNm = 0.5f;
        public const float InterceptWideningDistanceNm = 2f;
        public const float MaxInterceptDegFar = 30f;
        public const float MaxInterceptDegNear = 20f;

        /// <summary>
        /// Returns the heading to fly to join the final course. Within EstablishedCrossTrackNm
        /// of the centerline this is the course heading itself; otherwise the course heading is
        /// offset by MaxInterceptDegFar (at or beyond InterceptWideningDistanceNm from the anchor)
        /// or MaxInterceptDegNear, on the side given by the aircraft's position relative to the course.
        /// </summary>
        public static float ReturnFinalInterceptTrack(Vector3 interceptAnchor, Vector3 courseDir,
            Vector3 aircraftPos, float distToAnchorNm, out float crossTrackNm)
        {
            courseDir = courseDir.normalized;
            float courseHeadingTrue = ReturnHeading(courseDir);

            Vector3 aircraftRel = aircraftPos - interceptAnchor;
            // The vertical component of the cross product gives the horizontal perpendicular
            // distance. Dividing by 0.1 and then by 1852 converts to NM, assuming the same
            // times-10 world scale as the helpers above.
            crossTrackNm = Mathf.Abs(Vector3.Cross(courseDir, aircraftRel).y) / 0.1f / 1852f;

            // At 0.5 NM or closer, the aircraft flies the course directly with no intercept angle.
            if (crossTrackNm <= EstablishedCrossTrackNm)
                return courseHeadingTrue; // effectively on the centerline already

            // Beyond 2 NM from the anchor a 30 degree intercept is used, otherwise 20 degrees, so
            // the join gets shallower near the anchor.
            float scaleDeg = distToAnchorNm >= InterceptWideningDistanceNm
                ? MaxInterceptDegFar
                : MaxInterceptDegNear;

            PositionUtilities.LeftRight courseToAircraft = PositionUtilities.ReturnLeftRightFromVectors(
                courseDir,
                aircraftRel.normalized,
                false
            );

            // An aircraft right of the course turns left of the course heading, and one on the
            // left turns right. For example, course 090 with the aircraft on the right, far out,
            // gives 060.
            float best = courseToAircraft == PositionUtilities.LeftRight.Right
                ? courseHeadingTrue - scaleDeg
                : courseHeadingTrue + scaleDeg;

            // Double modulo maps negatives into [0, 360). Unlike ReturnHeading, north comes out as
            // 0 here.
            return (best % 360f + 360f) % 360f;
        }

        /// <summary>
        /// Scales the look-ahead horizon to aircraft energy state. Slow aircraft
        /// (<70 kt) use the minimum; jet-speed (>=500 kt) use the maximum.
        /// </summary>
        public static float ReturnProjectedTimeSeconds(float currentSpeed,
            float projectedTimeSecondsMin, float projectedTimeSecondsMax)
        {
            const float slowSpeed = 70f;
            const float fastSpeed = 500f;
            // Clamping to 70-500 kt keeps the result within [min, max]. For example, 285 kt gives
            // 0.5, which is 25 s with the defaults.
            float clampedSpeed = Mathf.Clamp(currentSpeed, slowSpeed, fastSpeed);
            float speedLerp = Mathf.InverseLerp(slowSpeed, fastSpeed, clampedSpeed);
            return Mathf.Lerp(projectedTimeSecondsMin, projectedTimeSecondsMax, speedLerp);
        }
    }
}

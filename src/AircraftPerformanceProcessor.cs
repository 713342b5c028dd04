/*
 * Turns an aircraft's performance tables into speeds and limits for each flight phase, in the
 * units the simulation uses. GetPerformance picks a climb or descent band by altitude in metres
 * and takes the horizontal speed, vertical rate, pitch limit and bank limit from it. Climb, cruise
 * and descent speeds are capped by a Mach limit that is converted to knots with the ISA model.
 * Approach speed blends from the top-of-approach speed down to the landing speed by height above
 * the arrival field. The Performance struct then projects altitude over a distance and clamps it
 * at a target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ATC;

public class AircraftPerformanceProcessor {
    readonly AircraftPerformance.AircraftPerformanceData performanceData;
    readonly float cruiseAltitude;
    readonly float arrivalElevationMeters;
    /// <summary>
    /// Height above the arrival elevation, in feet, at which approach speed reaches the
    /// top-of-approach speed.
    /// </summary>
    const float ApproachTopAglFeet = 3000f;

    public enum State { Takeoff, Climb, Cruise, Descend, Approach, Land }

    /// <summary>
    /// Table distances are scaled by 0.1, so 1000 m becomes 100 Unity units, matching the divide by
    /// 0.1 in GetAltitude.
    /// </summary>
    public float takeoffDistanceUnityUnits => performanceData.takeoff.distance * 0.1f;
    public float landDistanceUnityUnits => performanceData.landing.distance * 0.1f;
    public float brakingForceUnityUnits => performanceData.landing.brakingForce * 0.1f;

    public AircraftPerformanceProcessor(AircraftPerformance.AircraftPerformanceData performanceData, float cruiseAltitude, float arrivalElevationMeters = 0f) {
        this.performanceData = performanceData;
        this.cruiseAltitude = cruiseAltitude;
        this.arrivalElevationMeters = arrivalElevationMeters;
    }

    /// <summary>
    /// Keeps the descent rate of the Land state but zeroes pitch and bank limits for the ground
    /// roll.
    /// </summary>
    public Performance GetLanding() {
        Performance originalResult = GetPerformance(State.Land, 0);
        return new Performance {
            horizontalSpeed = GetMetersPerSecond(performanceData.landing.speed),
            verticalSpeed = originalResult.verticalSpeed,
            maxBank = 0,
            maxPitch = 0
        };
    }

    public Performance GetStart() {
        return new Performance {
            horizontalSpeed = 10, // this needs to be just above 0 due to unity physics
            verticalSpeed = 0,
            maxBank = 0,
            maxPitch = 0
        };
    }

    /// <summary>
    /// Unlike landing, takeoff keeps the first climb band's pitch limit so the aircraft can rotate,
    /// while bank stays zero.
    /// </summary>
    public Performance GetTakeoff() {
        Performance originalResult = GetPerformance(State.Takeoff, 0);
        return new Performance {
            horizontalSpeed = GetMetersPerSecond(performanceData.takeoff.speed),
            verticalSpeed = originalResult.verticalSpeed,
            maxBank = 0,
            maxPitch = originalResult.maxPitch
        };
    }

    /// <summary>
    /// Takes altitude in feet and converts it to metres for the band lookup and Mach cap; FindIndex
    /// returns -1 when no band matches, and Max turns that into the first band.
    /// </summary>
    public float GetClimbKnots(float altitude) {
        float altitudeInMeters = altitude * 0.3048f;
        int index = Mathf.Max(0, performanceData.climb.FindIndex(x => x.lowerAlt <= altitudeInMeters && x.upperAlt > altitudeInMeters));
        return ApplyMachCap(performanceData.climb[index].speed, performanceData.climbMach, altitudeInMeters);
    }

    public float GetDescentKnots(float altitude) {
        float altitudeInMeters = altitude * 0.3048f;
        int index = Mathf.Max(0, performanceData.descent.FindIndex(x => x.lowerAlt <= altitudeInMeters && x.upperAlt > altitudeInMeters));
        return ApplyMachCap(performanceData.descent[index].speed, performanceData.descentMach, altitudeInMeters);
    }

    /// <summary>
    /// Bands are half-open [lowerAlt, upperAlt), so an altitude on a boundary belongs to the upper
    /// band; with no match the first band is used.
    /// </summary>
    int FindBandIndex(List<AircraftPerformance.AircraftPerformanceClimbDescentData> bands, float altitude) {
        for (int i = 0; i < bands.Count; i++) {
            var band = bands[i];
            if (band.lowerAlt <= altitude && altitude < band.upperAlt) return i;
        }
        return 0;
    }

    /// <summary>
    /// Altitude here is in metres, because it goes straight to ApplyMachCap and
    /// GetApproachSpeedKnots as metres; descending states negate the table's vertical rate so
    /// GetAltitude can tell direction by sign.
    /// </summary>
    public Performance GetPerformance(State state, float altitude) {
        List<AircraftPerformance.AircraftPerformanceClimbDescentData> climbData = performanceData.climb;
        List<AircraftPerformance.AircraftPerformanceClimbDescentData> descentData = performanceData.descent;

        switch (state) {
            case State.Takeoff: {
                var data = climbData[0];
                return new Performance {
                    horizontalSpeed = GetMetersPerSecond(performanceData.takeoff.speed),
                    verticalSpeed = data.vertical,
                    maxPitch = data.maxPitch,
                    maxBank = data.maxBank,
                };
            }
            case State.Climb: {
                int index = FindBandIndex(climbData, altitude);
                var data = climbData[index];
                return new Performance {
                    horizontalSpeed = GetMetersPerSecond(ApplyMachCap(data.speed, performanceData.climbMach, altitude)),
                    verticalSpeed = data.vertical,
                    maxPitch = data.maxPitch,
                    maxBank = data.maxBank,
                };
            }
            // Cruise uses the fixed cruise speed with its own Mach cap, but takes rate, pitch and
            // bank from the climb band at this altitude.
            case State.Cruise: {
                int index = FindBandIndex(climbData, altitude);
                var data = climbData[index];
                return new Performance {
                    horizontalSpeed = GetMetersPerSecond(ApplyMachCap(performanceData.cruise.speed, performanceData.cruiseMach, altitude)),
                    verticalSpeed = data.vertical,
                    maxPitch = data.maxPitch,
                    maxBank = data.maxBank,
                };
            }
            case State.Descend: {
                int index = FindBandIndex(descentData, altitude);
                var data = descentData[index];
                return new Performance {
                    horizontalSpeed = GetMetersPerSecond(ApplyMachCap(data.speed, performanceData.descentMach, altitude)),
                    verticalSpeed = -data.vertical,
                    maxPitch = data.maxPitch,
                    maxBank = data.maxBank,
                };
            }
            // Only the speed comes from the approach blend; rate and limits still come from the
            // descent band.
            case State.Approach: {
                int index = FindBandIndex(descentData, altitude);
                var data = descentData[index];
                return new Performance {
                    horizontalSpeed = GetMetersPerSecond(GetApproachSpeedKnots(altitude)),
                    verticalSpeed = -data.vertical,
                    maxPitch = data.maxPitch,
                    maxBank = data.maxBank,
                };
            }
            case State.Land: {
                var data = descentData[0];
                return new Performance {
                    horizontalSpeed = GetMetersPerSecond(performanceData.landing.speed),
                    verticalSpeed = -data.vertical,
                    maxPitch = data.maxPitch,
                    maxBank = data.maxBank,
                };
            }
            default: throw new Exception("State not found");
        }
    }

    /// <summary>
    /// A Mach cap of zero or less turns the cap off; otherwise the lower of the two speeds wins.
    /// </summary>
    static float ApplyMachCap(float iasKnots, float machCap, float altitudeMeters) {
        if (machCap <= 0f) return iasKnots;
        float altitudeFeet = altitudeMeters * 3.28084f;
        float machIasKnots = MachToIasKnots(machCap, altitudeFeet);
        return Mathf.Min(iasKnots, machIasKnots);
    }

    /// <summary>
    /// Converts a Mach number to an airspeed in knots using the ISA atmosphere.
    /// </summary>
    static float MachToIasKnots(float mach, float altitudeFeet) {
        // Negative altitudes are treated as sea level so the troposphere formula stays in range.
        altitudeFeet = Mathf.Max(altitudeFeet, 0f);

        const float exponent = 4.2559f;

        float temperatureK;
        float pressureRatio;

        // At sea level the ratio is 1 and T is 288.15 K, so Mach 0.78 gives about 340.3 m/s × 0.78
        // ≈ 265 m/s, roughly 516 knots.
        if (altitudeFeet <= 36089f) {
            float deltaPressureRatio = 1f - 6.875e-06f * altitudeFeet;
            temperatureK = 288.15f * deltaPressureRatio;
            pressureRatio = Mathf.Pow(deltaPressureRatio, exponent);
        } else {
            temperatureK = 216.65f; // isothermal above tropopause
            // 0.7519 is the troposphere ratio at 36089 ft, so the two branches meet there; at that
            // height Mach 0.78 comes to about 244 knots, below a typical 290-knot band speed.
            float stratospherePressure = Mathf.Pow(0.7519f, exponent);
            float expTerm = (altitudeFeet - 36089f) / 20806f; // scale height above tropopause
            pressureRatio = stratospherePressure * Mathf.Exp(-expTerm);
        }

        const float gammaR = 401.86996f; // gamma * R
        float speedOfSound = Mathf.Sqrt(gammaR * temperatureK);
        float tasMps = mach * speedOfSound;

        // True airspeed is scaled by the square root of the pressure ratio, then divided by
        // knots-to-m/s to give knots.
        float densityRatio = Mathf.Sqrt(pressureRatio);
        return tasMps * densityRatio / 0.5144444f;
    }

    /// <summary>
    /// Example: field at 100 m, aircraft at 557.2 m gives 1500 ft AGL, so t is 0.5; with a top
    /// speed of 210 and a landing speed of 140 the result is 175 knots.
    /// </summary>
    float GetApproachSpeedKnots(float altitudeMeters) {
        int topSpeed = performanceData.arrivalLegs.topOfApproachSpeed;
        int finalSpeed = performanceData.landing.speed;
        // With no top-of-approach speed the fixed final approach speed is used and no blending
        // happens.
        if (topSpeed <= 0) return performanceData.arrivalLegs.finalApproachSpeed;
        float altitudeAglFeet = Mathf.Max(0f, altitudeMeters - arrivalElevationMeters) * 3.28084f;
        float t = Mathf.Clamp01(altitudeAglFeet / ApproachTopAglFeet);
        return Mathf.Lerp(finalSpeed, topSpeed, t);
    }

    /// <summary>
    /// Converts knots to metres per second.
    /// </summary>
    static float GetMetersPerSecond(float speed) => speed * 0.5144444f;

    public struct Performance {
        public float horizontalSpeed; // metres per second
        public float verticalSpeed; // feet per second
        public float maxPitch;
        public float maxBank;

        /// <summary>
        /// Example: 100 m/s forward, 20 ft/s up, 100 Unity units (1000 m) takes 10 s and climbs 200
        /// ft, or 20 units; starting at 50 with a target of 60 gives 70, clamped to 60.
        /// </summary>
        public float GetAltitude(float startUnity, float targetUnity, float distanceUnity) {
            float distanceMeters = distanceUnity / 0.1f;

            // A stopped aircraft would make the time infinite, so it jumps straight to the target.
            if (horizontalSpeed <= 0f) return targetUnity;

            float timeSeconds = distanceMeters / horizontalSpeed;
            float deltaAltitudeFeet = verticalSpeed * timeSeconds;
            float deltaAltitudeUnity = deltaAltitudeFeet * 0.1f;

            float result = startUnity + deltaAltitudeUnity;

            // A climb never overshoots the target from below, and a descent never drops below it.
            if (verticalSpeed >= 0f)
                return Mathf.Min(result, targetUnity);
            else
                return Mathf.Max(result, targetUnity);
        }
    }
}

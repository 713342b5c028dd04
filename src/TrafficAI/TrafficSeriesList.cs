using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// One aircraft's set of flights grouped under its registration.
    /// </summary>
    public sealed class TrafficFlightByRegistration
    {
        public string Registration;
        public List<TrafficFlightDB> Flights;
        public bool IgnoreFlightGroup;
        public bool VisitsPlayerAirport;
    }

    public class TrafficFlightDB
    {
        public string Callsign { get; set; }
        public string Type { get; set; }
        public string Flight { get; set; }
        public string Operator { get; set; }
        public string Registration { get; set; }

        public string Squawk { get; set; }
        public string LiveFlightId { get; set; }
        public int CruiseAlt { get; set; }
        public int DayNum { get; set; }

        public string OrigIcao { get; set; }
        public double OrigLat { get; set; }
        public double OrigLon { get; set; }

        public string DestIcao { get; set; }
        public double DestLat { get; set; }
        public double DestLon { get; set; }

        // Top of climb when calculated based on actual route flown
        public double TOCLat { get; set; }
        public double TOCLon { get; set; }

        // Top of descent when calculated based on actual route flown
        public double TODLat { get; set; }
        public double TODLon { get; set; }

        public int OrigZuluSecs { get; set; }
        public int DestZuluSecs { get; set; }
        public int DurationSecs { get; set; }

        //Estimated VFR when created because there was no track based on similar routes
        public bool IsVFR { get; set; }

        public string Route { get; set; }

        public List<WorldCoordinate> RawWaypointList { get; set; } = new List<WorldCoordinate>();

        // here because of issues with SQL CE so have to store raw data (RawWaypointList)
        // and then compress in code after loading
        // but have to exclude from JSON conversion of TrafficFlightByRegistration
        // as it was cluttering and slowing up preference file
        [JsonIgnore]
        public List<WorldCoordinate> CompletePathTimeSamples { get; set; } = new List<WorldCoordinate>();

        public double MIDLat { get; set; }
        public double MIDLon { get; set; }

        /// <summary>
        /// Returns a position along the path at time fraction
        /// </summary>
        /// <param name="timeFraction"> value between 0 and 1 of time elapsed of time (departure to arrival) </param>
        public WorldCoordinate ReturnPositionAtTimeFraction(double timeFraction)
        {
            var path = CompletePathTimeSamples;

            // At least two samples are needed to interpolate between; an empty or single-sample
            // path returns the invalid marker.
            if (path == null || path.Count < 2)
                return WorldCoordinate.invalidCoord;

            // Out-of-range input is clamped, so negative fractions give the first sample and
            // values above 1 give the last, never an invalid coordinate.
            var fraction = timeFraction;
            if (fraction < 0.0) fraction = 0.0;
            else if (fraction > 1.0) fraction = 1.0;

            var maxIndex = path.Count - 1;
            // Samples are treated as evenly spaced in time, so the fraction maps linearly onto the
            // sample index range 0..Count-1.
            var scaled = fraction * maxIndex;
            var index = (int)scaled;

            // Only reached when fraction is 1.0, where index equals maxIndex and index + 1 would
            // run past the end of the list.
            if (index >= maxIndex)
                return path[maxIndex];

            // Fractional part of scaled, always in [0,1). With 5 samples and fraction 0.3, scaled
            // is 1.2, so this is 0.2 of the way from sample 1 to sample 2.
            var local = (float)(scaled - index);

            return TransformUtilities.LerpWorldCoords(path[index], path[index + 1], local);
        }

        /// <summary>
        /// Returns a position along the waypoint track at a fraction of its total distance
        /// </summary>
        /// <param name="percentage"> value between 0 and 1 </param>
        public WorldCoordinate ReturnPositionAtPercentageTrack(double percentage)
        {
            // Fractions here are of distance along RawWaypointList, unlike
            // ReturnPositionAtTimeFraction, which works by time over CompletePathTimeSamples.
            if (RawWaypointList.Count < 2)
                return WorldCoordinate.invalidCoord;

            // Ends are returned directly, so 0 and 1 give exact waypoints, without accumulating
            // rounding error.
            if (percentage <= 0.0)
                return RawWaypointList[0];

            if (percentage >= 1.0)
                return RawWaypointList[RawWaypointList.Count - 1];

            // The track length is summed first because the target distance depends on the total.
            // The list is walked twice, once to sum and once to find the segment.
            double totalDist = 0.0;
            for (int i = 0; i < RawWaypointList.Count - 1; i++)
                totalDist += TransformUtilities.WorldCoordDistanceMiles(
                                 RawWaypointList[i],
                                 RawWaypointList[i + 1]);

            // All waypoints coincide, so there is no distance to split; the first point stands for
            // the whole track.
            if (totalDist <= 0.0)
                return RawWaypointList[0];

            double targetDist = totalDist * percentage;
            double accumulated = 0.0;

            for (int i = 0; i < RawWaypointList.Count - 1; i++)
            {
                WorldCoordinate a = RawWaypointList[i];
                WorldCoordinate b = RawWaypointList[i + 1];

                double segLen = TransformUtilities.WorldCoordDistanceMiles(a, b);
                // Zero-length segments from repeated waypoints are skipped so the division below
                // never divides by zero.
                if (segLen <= 0.0)
                    continue;

                // Uses >= so a target landing exactly on a waypoint returns that waypoint through
                // interpolation with t of 1.
                if (accumulated + segLen >= targetDist)
                {
                    // target distance falls within this segment
                    float t = (float)((targetDist - accumulated) / segLen);
                    return TransformUtilities.LerpWorldCoords(a, b, t);
                }

                accumulated += segLen;
            }

            // fallback (shouldn't really happen)
            return RawWaypointList[RawWaypointList.Count - 1];
        }


    }

    /// <summary>
    /// Value type: copies taken from a collection are independent, so changing a copy's properties
    /// does not update the stored entry.
    /// </summary>
    public struct QueuedTrafficFlight
    {
        /// <summary>
        /// Unique Id for this created flight instance
        /// </summary>
        public string FlightId { get; set; }

        /// <summary>
        /// flight data
        /// </summary>
        public TrafficFlightDB TrafficFlight { get; set; }

        /// <summary>
        /// Livery to use
        /// </summary>
        public Livery Livery { get; set; }

        /// <summary>
        /// 0 is departure, 1 is arrival; negative values mean the flight is about to begin
        /// i.e. -0.1 means flight will begin at 10% of time from departure to arrival has elapsed
        /// </summary>
        public double TimeElapsedPercent { get; set; }

        /// <summary>
        /// does flight start/end at player airport and is able to depart or arrive
        /// </summary>
        public bool IsAtDestination { get; set; }

        /// <summary>
        /// if is at Player Airport, is it parked at a gate or is it flying in
        /// </summary>
        public bool IsParked { get; set; }

        /// <summary>
        /// true for departing flights, false for arriving
        /// </summary>
        public bool IsDeparting { get; set; }

        /// <summary>
        /// true if this should be injected onto the taxi network instead of being parked at a gate
        /// </summary>
        public bool IsMidTaxiInjection { get; set; }

        /// <summary>True when the queued flight represents a live flight currently on the ground
        /// and already moving along the taxi network at the time it is spawned.</summary>
        public bool LiveMidTaxi { get; set; }

        /// <summary>True when the live flight should depart straight away.</summary>
        public bool DepartImmediately { get; set; }

        /// <summary>World position the aircraft should appear at when LiveMidTaxi is true.</summary>
        public WorldCoordinate? LiveEnroutePosition { get; set; }

        /// <summary>altitude in feet; 0 when not set</summary>
        public int LiveAltitudeFeet { get; set; }

        /// <summary>-1 when not set</summary>
        public int LiveHeadingDegrees { get; set; }

        /// <summary>
        /// Every Live* field is reset to its "not set" value: a null position, 0 altitude and -1
        /// heading. A struct constructor must assign all properties, and the callers set the live
        /// values afterwards.
        /// </summary>
        public QueuedTrafficFlight(
            string flightId, TrafficFlightDB trafficFlight, Livery livery,
            double timeElapsedPercent, bool isAtDestination, bool isParked, bool isDeparting,
            bool isMidTaxiInjection = false)
        {
            this.FlightId = flightId;
            this.TrafficFlight = trafficFlight;
            this.Livery = livery;
            this.TimeElapsedPercent = timeElapsedPercent;
            this.IsAtDestination = isAtDestination;
            this.IsParked = isParked;
            this.IsDeparting = isDeparting;
            this.IsMidTaxiInjection = isMidTaxiInjection;
            this.LiveMidTaxi = false;
            this.DepartImmediately = false;
            this.LiveEnroutePosition = null;
            this.LiveAltitudeFeet = 0;
            // -1 marks the heading as unset because 0 is a valid heading.
            this.LiveHeadingDegrees = -1;
        }

        public override string ToString()
        {
            // TrafficFlight is read without a null check, so a default-constructed struct throws
            // here.
            return $"Flight: {TrafficFlight.Callsign} from {TrafficFlight.OrigIcao} to {TrafficFlight.DestIcao} type {TrafficFlight.Type}";

        }
    }

    public struct TrafficExclusion
    {
        public string Icao { get; set; }
        public bool Msfs2020 { get; set; }
        public bool Msfs2024 { get; set; }
    }
}

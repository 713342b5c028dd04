/*
 * Turns a JSON file of per-airport runway operations into serialized AirportOperations records
 * held by a Unity asset, and looks them up by ICAO code. LoadAirportOpsDB reads raw JSON structs
 * whose flags and numbers are strings, converts them, fills defaults for missing time, day and
 * aircraft-type data, and copies frequency blocks. Before each airport is stored, its flows go to
 * ValidateFlowCoverage, which sweeps a grid of wind, time, day and aircraft-type samples and logs
 * every sample no flow covers, using IsTimeInRange for the time test. The list is rebuilt from
 * scratch on each load, so ReturnOpsByIcao only sees what the last load or clear left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using System.Linq;
using System.Text.RegularExpressions;
using AirportOperationsCommJSON = AirportOps.AirportOperationsComm;

[CreateAssetMenu(menuName = "TorriLio/Airport Ops Asset")]
public class AirportOps : ScriptableObject
{
    /// <summary>
    /// Serialized so a loaded list persists in the asset; only this class can replace the list
    /// reference, though its contents stay mutable through the getter.
    /// </summary>
    [field: SerializeField]
    public List<AirportOperations> AirportOpsData { get; private set; } = new List<AirportOperations>();

    /// <summary>
    /// Returns null only for an empty code. Because AirportOperations is a struct, List.Find yields
    /// a default record (icao null, lists null) when nothing matches, so callers get a value with
    /// HasValue true and must check icao to detect a miss.
    /// </summary>
    public AirportOperations? ReturnOpsByIcao(string icao)
    {
        if (icao == "") { return null; }
        // Only the query is uppercased, so stored codes must already be uppercase: "egll" finds an
        // entry stored as "EGLL" but not one stored as "Egll".
        icao = icao.ToUpper();
        return AirportOpsData.Find(x => x.icao == icao);
    }

    /// <summary>
    /// Clears first so repeated loads do not duplicate airports, then converts entries in file
    /// order. A malformed flag or number throws and stops the load partway, leaving only the
    /// airports converted before it.
    /// </summary>
    void LoadAirportOpsDB()
    {
        AirportOpsData.Clear();

        List<AirportOperationsJSON> rawData = JsonConvert.DeserializeObject<List<AirportOperationsJSON>>(File.ReadAllText(Constants.rawAirportsOpsPath));

        foreach (var rawOpsData in rawData) {
            AirportOperations airportOpsData = new AirportOperations();
            airportOpsData.icao = rawOpsData.icao;
            // Missing or empty flags mean false; any text other than a case-insensitive "true" or
            // "false" makes Boolean.Parse throw a FormatException.
            airportOpsData.noVectors = (!string.IsNullOrEmpty(rawOpsData.no_vectors) && Boolean.Parse(rawOpsData.no_vectors));
            airportOpsData.forceGates = !string.IsNullOrEmpty(rawOpsData.force_gates) && Boolean.Parse(rawOpsData.force_gates);
            // An absent speed becomes 0; a non-integer string throws.
            airportOpsData.lowWindSpeed = string.IsNullOrEmpty(rawOpsData.low_wind_speed) ? 0 : Int32.Parse(rawOpsData.low_wind_speed);
            // Runway lists are assigned by reference only when present, otherwise the field stays
            // null rather than empty.
            if (rawOpsData.low_wind_runways != null) {
                airportOpsData.lowWindRunways = rawOpsData.low_wind_runways;
            }
            if (rawOpsData.primary_arrival_runways != null) {
                airportOpsData.primaryArrivalRunways = rawOpsData.primary_arrival_runways;
            }
            if (rawOpsData.primary_departing_runways != null) {
                airportOpsData.primaryDepartingRunways = rawOpsData.primary_departing_runways;
            }
            // Without a flows array runwayFlows stays null and the coverage check below is
            // skipped.
            if (rawOpsData.flows != null) {
                airportOpsData.runwayFlows = new List<AirportOperationsFlows>();
                foreach (var rawFlows in rawOpsData.flows) {
                    AirportOperationsFlows airportOpsFlows = new AirportOperationsFlows();
                    airportOpsFlows.name = rawFlows.name;
                    // wind_speed and wind_dir must each hold at least two numbers, min then max; a
                    // missing or shorter list throws. The nested MinMax fields can be set in place
                    // because airportOpsFlows is a local struct variable.
                    airportOpsFlows.windSpeed.min = rawFlows.wind_speed[0];
                    airportOpsFlows.windSpeed.max = rawFlows.wind_speed[1];
                    airportOpsFlows.windDir.min = rawFlows.wind_dir[0];
                    airportOpsFlows.windDir.max = rawFlows.wind_dir[1];
                    // time_range is read only when it has exactly two entries, each "any" or a
                    // time string converted by StringUtilities. "any" maps to 0, so ["any", t]
                    // gives min 0 and max t, and two "any" entries mean all day.
                    if (rawFlows.time_range != null && rawFlows.time_range.Count == 2) {
                        airportOpsFlows.timeRange.min = rawFlows.time_range[0] == "any" ? 0 : StringUtilities.TimeStringtoDaySeconds(rawFlows.time_range[0]);
                        airportOpsFlows.timeRange.max = rawFlows.time_range[1] == "any" ? 0 : StringUtilities.TimeStringtoDaySeconds(rawFlows.time_range[1]);
                    } else {
                        airportOpsFlows.timeRange.min = 0;
                        airportOpsFlows.timeRange.max = 0;
                    }

                    // Days are integers 0 to 6, as the coverage sweep uses them; a null list
                    // defaults to all seven days, while an explicit empty list is kept and matches
                    // no day.
                    if (rawFlows.day_range != null) {
                        airportOpsFlows.dayRange = rawFlows.day_range.ToList();
                    } else {
                        airportOpsFlows.dayRange = new List<int>();
                        for (int d = 0; d < 7; d++) {
                            airportOpsFlows.dayRange.Add(d);
                        }
                    }
                    if (rawFlows.departing_runways != null) {
                        airportOpsFlows.departingRunways = rawFlows.departing_runways;
                    }
                    if (rawFlows.arrival_runways != null) {
                        airportOpsFlows.arrivalRunways = rawFlows.arrival_runways;
                    }

                    // The default matches the nine groups ValidateFlowCoverage sweeps, so a flow
                    // without a type list covers every group.
                    if (rawFlows.aircraft_type != null) {
                        airportOpsFlows.aircraftType = rawFlows.aircraft_type;
                    } else {
                        // If aircraft type is not specified, add a default list of all aircraft types
                        airportOpsFlows.aircraftType = new List<string> {
                            "light_prop",
                            "medium_prop",
                            "heavy_prop",
                            "light_turboprop",
                            "medium_turboprop",
                            "light_jet",
                            "medium_jet",
                            "heavy_jet",
                            "super_jet",
                        };
                    }
                    // Adding the struct copies it into the list, so later changes to
                    // airportOpsFlows would not reach the stored flow.
                    airportOpsData.runwayFlows.Add(airportOpsFlows);
                }

            }
            // Each block's tower, ground, departure and approach entries deserialize straight into
            // AirportOperationsComm through the alias at the top; a missing entry arrives as a
            // default struct with null name and frequency.
            if (rawOpsData.frequencies != null) {
                airportOpsData.runwayFrequencies = new List<AirportOperationsFrequency>();

                foreach (var rawRunwayFreq in rawOpsData.frequencies) {
                    AirportOperationsFrequency airportOpsRunwayFreq = new AirportOperationsFrequency();
                    airportOpsRunwayFreq.runwayid = rawRunwayFreq.runway;
                    airportOpsRunwayFreq.towerComm.name = rawRunwayFreq.tower.name;
                    airportOpsRunwayFreq.towerComm.frequency = StringUtilities.TrimFrequency(rawRunwayFreq.tower.frequency);
                    airportOpsRunwayFreq.groundComm.name = rawRunwayFreq.ground.name;
                    airportOpsRunwayFreq.groundComm.frequency = StringUtilities.TrimFrequency(rawRunwayFreq.ground.frequency);
                    airportOpsRunwayFreq.departureComm.name = rawRunwayFreq.departure.name;
                    airportOpsRunwayFreq.departureComm.frequency = StringUtilities.TrimFrequency(rawRunwayFreq.departure.frequency);
                    airportOpsRunwayFreq.approachComm.name = rawRunwayFreq.approach.name;
                    airportOpsRunwayFreq.approachComm.frequency = StringUtilities.TrimFrequency(rawRunwayFreq.approach.frequency);
                    airportOpsData.runwayFrequencies.Add(airportOpsRunwayFreq);
                }
            }

            // Validation only logs; the airport is stored whether or not gaps are found.
            if (airportOpsData.runwayFlows != null && airportOpsData.runwayFlows.Count > 0) {
                ValidateFlowCoverage(airportOpsData.icao, airportOpsData.runwayFlows);
            }
            AirportOpsData.Add(airportOpsData);
        }
    }

    /// <summary>
    /// Logs, without throwing, flows with explicitly empty aircraft-type or day lists and every
    /// grid sample no flow covers. The grid is 11 speeds (0 to 50 step 5) × 36 directions (0 to 350
    /// step 10) × 24 hourly times × 7 days × 9 groups = 598,752 samples, each tested against the
    /// flows with Any, so load time grows with the number of flows.
    /// </summary>
    void ValidateFlowCoverage(string icao, List<AirportOperationsFlows> flows) {
        if (flows == null || flows.Count == 0) {
            return;
        }

        List<(int speed, int dir, int time, int day, string typeGroup)> missing = new List<(int, int, int, int, string)>();
        string[] aircraftTypeGroups = new string[] {
            "light_prop",
            "medium_prop",
            "heavy_prop",
            "light_turboprop",
            "medium_turboprop",
            "light_jet",
            "medium_jet",
            "heavy_jet",
            "super_jet"
        };

        foreach (var flow in flows) {
            // Empty lists are only reported here; in the sweep an empty aircraftType still matches
            // all groups, but an empty dayRange matches no day.
            if (flow.aircraftType != null && flow.aircraftType.Count == 0) {
                EventLogger.Log($"[AirportOps] {icao} {flow.name} - has an empty aircraft type list ", false);
            }
            if (flow.dayRange != null && flow.dayRange.Count == 0) {
                EventLogger.Log($"[AirportOps] {icao} {flow.name} - has an empty day range list ", false);
            }
        }

        // Speed bounds are min inclusive and max exclusive, so a flow with wind_speed [0, 50]
        // leaves the speed-50 samples uncovered and they are logged as gaps.
        for (int speed = 0; speed <= 50; speed += 5) {
            for (int dir = 0; dir < 360; dir += 10) {
                for (int time = 0; time < 86400; time += 3600) {
                    for (int day = 0; day < 7; day++) {
                        foreach (string typeGroup in aircraftTypeGroups) {
                            // A sample is covered only when a single flow matches all five
                            // dimensions at once; a null or empty aircraftType counts as matching
                            // every group.
                            bool exists = flows.Any(flow =>
                                speed >= flow.windSpeed.min &&
                                speed < flow.windSpeed.max &&
                                PositionUtilities.IsBearingBetween(dir, flow.windDir.min, flow.windDir.max) &&
                                IsTimeInRange(flow.timeRange.min, flow.timeRange.max, time) &&
                                flow.dayRange.Contains(day) &&
                                (flow.aircraftType == null || flow.aircraftType.Count == 0 || flow.aircraftType.Contains(typeGroup))
                            );

                            if (!exists) {
                                missing.Add((speed, dir, time, day, typeGroup));
                            }
                        }
                    }
                }
            }
        }

        if (missing.Count > 0) {
            // Every missing sample is formatted, not a subset, so one message can be very long;
            // time prints as hh:mm, e.g. 3600 seconds shows as 01:00.
            List<string> missingExamples = missing
                .Select(c => $"Group:{c.typeGroup}, Speed:{c.speed}, Dir:{c.dir}, Time:{TimeSpan.FromSeconds(c.time):hh\\:mm}, Day:{c.day}")
                .ToList();

            EventLogger.Log($"[AirportOps] {icao} - Flow config has coverage gaps by aircraft type group. Sample: " + string.Join(" | ", missingExamples), false);
        }
    }

    /// <summary>
    /// Tests whether currentTime falls in the half-open window [timeMin, timeMax); 0/0 means
    /// unrestricted. When timeMin is not below timeMax the window wraps past midnight: 79200 to
    /// 21600 accepts 82800 and 10800 but not 43200. Equal nonzero bounds accept every time, and a
    /// nonzero min with max 0 accepts only times at or after min.
    /// </summary>
    bool IsTimeInRange(int timeMin, int timeMax, int currentTime) {
        if (timeMin == 0 && timeMax == 0) {
            return true;
        }
        if (timeMin < timeMax) {
            return currentTime >= timeMin && currentTime < timeMax;
        }
        return currentTime >= timeMin || currentTime < timeMax;
    }

    /// <summary>
    /// Empties the list without reading the file, after which every lookup with a nonempty code
    /// yields a default record.
    /// </summary>
    void ClearAirportOps() {
        AirportOpsData.Clear();
    }

    /// <summary>
    /// Converted record for one airport; list fields are null when the source omitted them, and
    /// lowWindSpeed is 0 when absent.
    /// </summary>
    [Serializable]
    public struct AirportOperations {
        public string icao;
        public bool noVectors;
        public bool forceGates;
        public int lowWindSpeed;
        public List<string> lowWindRunways;
        public List<string> primaryDepartingRunways;
        public List<string> primaryArrivalRunways;
        public List<AirportOperationsFlows> runwayFlows;
        public List<AirportOperationsFrequency> runwayFrequencies;
    }

    /// <summary>
    /// Name and frequency for one radio position, also used directly as the JSON shape of each
    /// frequency entry.
    /// </summary>
    [Serializable]
    public struct AirportOperationsComm {
        public string name;
        public string frequency;
    }

    /// <summary>
    /// One runway-use configuration; windSpeed max is exclusive in the coverage test, timeRange 0/0
    /// means all day, and dayRange and aircraftType are never null after loading.
    /// </summary>
    [Serializable]
    public struct AirportOperationsFlows {
        public string name;
        public AirportOperationsMinMax windSpeed;
        public AirportOperationsMinMax windDir;
        public AirportOperationsMinMax timeRange;
        public List<int> dayRange;
        public List<string> departingRunways;
        public List<string> arrivalRunways;
        public List<string> aircraftType;
    }

    /// <summary>
    /// One frequency set; runwayid is the JSON runway list copied unchanged.
    /// </summary>
    [Serializable]
    public struct AirportOperationsFrequency {
        public List<string> runwayid;
        public AirportOperationsComm towerComm;
        public AirportOperationsComm groundComm;
        public AirportOperationsComm departureComm;
        public AirportOperationsComm approachComm;
    }

    [Serializable]
    public struct AirportOperationsMinMax {
        public int min;
        public int max;
    }
}
/// <summary>
/// Raw per-airport JSON shape; property names match the file's keys, and flags and numbers arrive
/// as strings that LoadAirportOpsDB parses.
/// </summary>
[Serializable]
public struct AirportOperationsJSON {
    public string icao {
        get; set;
    }
    public string no_vectors {
        get; set;
    }
    public string force_gates {
        get; set;
    }
    public string low_wind_speed {
        get; set;
    }
    public List<string> low_wind_runways {
        get; set;
    }
    public List<string> primary_departing_runways {
        get; set;
    }
    public List<string> primary_arrival_runways {
        get; set;
    }
    public List<AirportOperationsFlowsJSON> flows {
        get; set;
    }
    public List<AirportOperationsFrequencyJSON> frequencies {
        get; set;
    }
}

public struct AirportOperationsFrequencyJSON {
    public List<string> runway {
        get; set;
    }
    public AirportOperationsCommJSON tower {
        get; set;
    }
    public AirportOperationsCommJSON ground {
        get; set;
    }
    public AirportOperationsCommJSON departure {
        get; set;
    }
    public AirportOperationsCommJSON approach {
        get; set;
    }
}

/// <summary>
/// Raw flow shape; wind_speed and wind_dir are [min, max] pairs, time_range holds two strings that
/// are "any" or times, and a null day_range or aircraft_type receives a default during loading.
/// </summary>
public struct AirportOperationsFlowsJSON {
    public string name {
        get; set;
    }
    public List<int> wind_speed {
        get; set;
    }
    public List<int> wind_dir {
        get; set;
    }
    public List<string> time_range {
        get; set;
    }
    public List<int> day_range {
        get; set;
    }
    public List<string> departing_runways {
        get; set;
    }
    public List<string> arrival_runways {
        get; set;
    }
    public List<string> aircraft_type {
        get; set;
    }
}

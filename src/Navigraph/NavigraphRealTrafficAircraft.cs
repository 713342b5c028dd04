/*
 * Turns one loosely typed aircraft map, such as those NavigraphMessagePackReader produces, into a
 * typed record, and merges later snapshots into an existing record. TryFromMap tries each field's
 * alias keys in order through ReadString, ReadDouble and ReadBool. Each helper returns the first
 * usable value or an empty, zero or false default. UpdateFrom copies a fresh snapshot over this
 * one and keeps the prior ground speed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Navigraph
{
    /// <summary>
    /// Shared live-traffic aircraft record, populated from loosely typed feed maps.
    ///
    /// Every field is `string.Empty` / 0 / false when the feed doesn't carry it for a
    /// given aircraft. Several alias keys are accepted per field.
    /// </summary>
    [Serializable]
    public class NavigraphRealTrafficAircraft
    {
        /// <summary>
        /// Falls back to callsign when no id alias is present; UpdateFrom never changes it.
        /// </summary>
        public string flightId;
        public string callsign;
        public string registration;
        public string aircraftType;
        public string airline;

        public string originIcao;
        public string destinationIcao;

        /// <summary>
        /// Cast from double, so any fraction is truncated.
        /// </summary>
        public long etaUnixMs;
        public string squawk;

        public double latitude;
        public double longitude;

        public int altitudeFeet;
        public int headingDegrees;          // `track`
        public int groundSpeedKnots;        // `gspeed`
        public int verticalRateFpm;
        public bool isOnGround;

        /// <summary>
        /// Set from DateTime.UtcNow in TryFromMap, not from any feed field.
        /// </summary>
        public DateTime lastSeenUtc;        // local receipt time

        /// <summary>
        /// Ground speed held before the most recent UpdateFrom merge.
        /// </summary>
        public int previousGroundSpeedKnots;

        /// <summary>
        /// Builds an aircraft from a deserialized aircraft map. Returns null when the map
        /// is empty or carries no usable identity.
        /// </summary>
        public static NavigraphRealTrafficAircraft TryFromMap(Dictionary<string, object> map)
        {
            if (map == null || map.Count == 0) return null;

            // Alias order decides which key wins: with "alt" = 35000 and "altitude" = 1, the
            // result is 35000. Integer fields truncate toward zero, so 123.9 becomes 123.
            var a = new NavigraphRealTrafficAircraft
            {
                flightId = ReadString(map, "id", "flight_id", "flightId", "fr24_id", "fa_id", "uniqueId", "flightID"),
                callsign = ReadString(map, "callsign", "call_sign", "ident", "flight"),
                registration = ReadString(map, "registration", "reg", "tail", "tailNumber"),
                aircraftType = ReadString(map, "aircraftType", "aircraft_type", "type", "model", "typeCode", "icaoType"),
                airline = ReadString(map, "paintedAs", "airline", "airlineIcao", "airline_icao", "operator", "operatorIcao", "operator_icao"),
                originIcao = ReadString(map, "originIcao", "origin_icao", "origin", "from", "fromIcao", "from_icao", "departure"),
                destinationIcao = ReadString(map, "destinationIcao", "destination_icao", "destination", "to", "toIcao", "to_icao", "arrival"),
                latitude = ReadDouble(map, "lat", "latitude"),
                longitude = ReadDouble(map, "lon", "lng", "longitude"),
                altitudeFeet = (int)ReadDouble(map, "alt", "altitude", "altitudeFeet", "altitude_feet", "altitudeFt"),
                headingDegrees = (int)ReadDouble(map, "heading", "hdg", "track", "course"),
                groundSpeedKnots = (int)ReadDouble(map, "gs", "groundSpeed", "ground_speed", "speed", "gspeed", "groundSpeedKnots"),
                verticalRateFpm = (int)ReadDouble(map, "vs", "verticalRate", "vertical_rate", "vSpeed", "vert_rate"),
                isOnGround = ReadBool(map, "onGround", "on_ground", "isOnGround", "is_on_ground", "ground"),
                squawk = ReadString(map, "squawk", "transponder", "code"),
                etaUnixMs = (long)ReadDouble(map, "eta", "etaMs", "eta_ms"),
                lastSeenUtc = DateTime.UtcNow
            };

            if (string.IsNullOrEmpty(a.flightId))
                a.flightId = a.callsign;
            // A map with neither an id alias nor a callsign is rejected.
            if (string.IsNullOrEmpty(a.flightId)) return null; // unusable without any identity

            return a;
        }

        static string ReadString(Dictionary<string, object> map, params string[] keys)
        {
            foreach (string k in keys)
            {
                // Any non-null value is turned into text, so a numeric squawk of 7700 becomes
                // "7700". A value that renders as empty moves on to the next alias.
                if (map.TryGetValue(k, out var v) && v != null)
                {
                    string s = v.ToString();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            return string.Empty;
        }

        static double ReadDouble(Dictionary<string, object> map, params string[] keys)
        {
            foreach (string k in keys)
            {
                if (map.TryGetValue(k, out var v) && v != null)
                {
                    // Numbers of any of these boxed types are accepted. A string that fails to
                    // parse, or a value of another type, moves on to the next alias.
                    if (v is double d) return d;
                    if (v is float f) return f;
                    if (v is long l) return l;
                    if (v is ulong ul) return ul;
                    if (v is int i) return i;
                    // Invariant culture parses "51.5" the same on every locale.
                    if (v is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double p)) return p;
                }
            }
            return 0;
        }

        static bool ReadBool(Dictionary<string, object> map, params string[] keys)
        {
            foreach (string k in keys)
            {
                if (map.TryGetValue(k, out var v) && v != null)
                {
                    // Booleans, non-zero longs, "true" or "false" in any case, and "1" or "0" are
                    // accepted. Any other string, such as "yes", moves on to the next key.
                    if (v is bool b) return b;
                    if (v is long l) return l != 0;
                    if (v is string s)
                    {
                        if (bool.TryParse(s, out bool pb)) return pb;
                        // some feeds use 0/1 strings
                        if (s == "1") return true;
                        if (s == "0") return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Merge a fresh snapshot over this (existing) instance, preserving
        /// the previous ground speed in previousGroundSpeedKnots.
        /// </summary>
        public void UpdateFrom(NavigraphRealTrafficAircraft fresh)
        {
            // This must be captured before groundSpeedKnots is overwritten below.
            previousGroundSpeedKnots = groundSpeedKnots;
            callsign = fresh.callsign;
            registration = fresh.registration;
            aircraftType = fresh.aircraftType;
            airline = fresh.airline;
            squawk = fresh.squawk;
            etaUnixMs = fresh.etaUnixMs;
            originIcao = fresh.originIcao;
            destinationIcao = fresh.destinationIcao;
            latitude = fresh.latitude;
            longitude = fresh.longitude;
            altitudeFeet = fresh.altitudeFeet;
            headingDegrees = fresh.headingDegrees;
            groundSpeedKnots = fresh.groundSpeedKnots;
            verticalRateFpm = fresh.verticalRateFpm;
            isOnGround = fresh.isOnGround;
            lastSeenUtc = fresh.lastSeenUtc;
        }

        public override string ToString()
        {
            return $"{flightId}: {callsign}/{registration} {aircraftType} {airline} {originIcao}->{destinationIcao} "
                + $"lat={latitude:F4} lon={longitude:F4} alt={altitudeFeet} "
                + $"gs={groundSpeedKnots} hdg={headingDegrees} ground={isOnGround}";
        }
    }
}

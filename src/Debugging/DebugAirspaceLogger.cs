using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Debugging {
    /// <summary>
    /// Diagnostic: dumps the airspace bands (and their altitude datums) that apply
    /// at a given position — either the player's current position, or a position the caller
    /// passes in. It simply queries <see cref="AirspaceData.GetAirspacesAt"/>, so it works
    /// for whichever map is active.
    /// </summary>
    public static class DebugAirspaceLogger {
        /// <summary> Log the airspace stack at the player aircraft's current position. </summary>
        public static void LogAirspaceAtPlayer() {
            // Only the first PlayerAircraft found is used; with none in the scene the call logs
            // and returns without dumping.
            var player = Object.FindObjectOfType<PlayerAircraft>();
            if (player == null) {
                Debug.Log("[Airspace] PlayerAircraft not found");
                return;
            }
            WorldCoordinate coord = player.WorldPosition.worldCoord;
            double altitude = player.AircraftData.Altitude;
            Dump(coord, altitude, "player");
        }

        /// <summary> Log the airspace stack at an arbitrary position, e.g. "lat,lon,alt". </summary>
        public static void LogAirspaceAtPosition(string latLonAlt) {
            // Any parse failure, including a null or blank string, logs the expected format and
            // dumps nothing.
            if (!TryParse(latLonAlt, out var coord, out var altitude)) {
                Debug.LogWarning("[Airspace] Could not parse '" + latLonAlt + "'. Expected 'lat,lon,alt' (e.g. 51.4775,-0.4614,5000).");
                return;
            }
            Dump(coord, altitude, "manual");
        }

        /// <summary> Dump every airspace band at a position, tagging each as in/out for the altitude. </summary>
        public static void Dump(WorldCoordinate coord, double altitudeFeetMsl, string source) {
            // Bands come back for the horizontal position only; the altitude test against each
            // band happens below.
            List<AirspaceVolume> airspaces = AirspaceData.GetAirspacesAt(coord);
            StringBuilder sb = new StringBuilder();
            sb.Append($"[Airspace] src={source} pos={coord.latitude:F5},{coord.longitude:F5} alt={altitudeFeetMsl:F0}ft");
            // Counts the bands whose vertical range holds the altitude, so inBand is at most
            // contain.
            int inBand = 0;
            foreach (AirspaceVolume v in airspaces) {
                // The coordinate is passed along with the altitude because a band's limits can
                // depend on position, as with an AGL datum.
                if (v.ContainsAltitude(altitudeFeetMsl, coord)) {
                    inBand++;
                }
            }
            AirspaceClass controllingClass = AirspaceData.GetControllingClass(coord, altitudeFeetMsl);
            bool hazard = AirspaceData.IsInHazard(coord, altitudeFeetMsl);
            sb.Append($"|contain={airspaces.Count}|inBand={inBand}|controllingClass={controllingClass}|hazard={hazard}");
            // The frequency centre owning this position, and the one selected for this altitude.
            FrequencyCenter owner = AirspaceData.GetFrequencyCenter(coord, 0);
            // Same position, but selected for the given altitude, so this can differ from the
            // owner above.
            FrequencyCenter chargeable = AirspaceData.GetCenterFrequencyAt(coord, altitudeFeetMsl, 0);
            sb.Append($"|centerACC={FmtCenter(owner)}|centerSel@{altitudeFeetMsl:F0}={FmtCenter(chargeable)}");
            foreach (AirspaceVolume v in airspaces) {
                bool inBandV = v.ContainsAltitude(altitudeFeetMsl, coord);
                // Bands whose class is None print only their category, with no "/class" suffix.
                string type = v.Class == AirspaceClass.None ? "" : "/" + v.Class;
                // Each band prints as "[IB|OB]Category/Class min+datum-max+datum name", for
                // example "[IB]Ctr/D 0MSL-2500MSL NAME".
                sb.Append($" ; [{(inBandV ? "IB" : "OB")}]{v.Category}{type} " +
                    $"{v.MinAlt}{Datum(v.MinDatum)}-{Ceil(v)}{Datum(v.MaxDatum)} " + v.Name);
            }
            Debug.Log(sb.ToString());
        }

        /// <summary>Render a <see cref="FrequencyCenter"/> as "CALLSIGN/FREQ" (or "none" when empty).</summary>
        private static string FmtCenter(FrequencyCenter fc) {
            // An empty centre prints "none" rather than a blank callsign; the frequency is shown
            // with three decimals.
            return fc.IsEmpty ? "none" : $"{fc.CallSign}/{fc.Frequency:F3}";
        }

        // An unlimited ceiling prints no number; the datum tag marks it instead.
        private static string Ceil(AirspaceVolume v) => v.MaxDatum == AltitudeDatum.Unlimited ? "" : v.MaxAlt.ToString();

        // Short tag for the datum, shown next to each band boundary.
        private static string Datum(AltitudeDatum d) {
            switch (d) {
                case AltitudeDatum.Agl: return "AGL";
                case AltitudeDatum.Unlimited: return "UL";
                // Any datum other than AGL or Unlimited is tagged as MSL.
                default: return "MSL";
            }
        }

        /// <summary> Parse "lat,lon,alt" (comma separated, optional spaces). </summary>
        private static bool TryParse(string text, out WorldCoordinate coord, out double altFt) {
            coord = default;
            altFt = 0;
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }
            // Exactly three comma-separated fields are required, so "51.4775,-0.4614" or a
            // trailing comma fails.
            string[] parts = text.Split(',');
            if (parts.Length != 3) {
                return false;
            }
            // Invariant culture keeps '.' as the decimal point, so "51.4775" parses the same under
            // any system locale.
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (!double.TryParse(parts[0].Trim(), NumberStyles.Float, ci, out double lat)) {
                return false;
            }
            if (!double.TryParse(parts[1].Trim(), NumberStyles.Float, ci, out double lon)) {
                return false;
            }
            if (!double.TryParse(parts[2].Trim(), NumberStyles.Float, ci, out altFt)) {
                return false;
            }
            // Latitude and longitude are not range-checked; whatever numbers parse are passed
            // straight on.
            coord = new WorldCoordinate(lat, lon);
            return true;
        }
    }
}

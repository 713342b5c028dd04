/*
 * Maps a latitude/longitude pair to a named region by testing it against fixed polygons, and tests
 * whether a point lies inside one named polygon. Each polygon is built once, when the class is
 * first used, from degree-minute-second text parsed by Lat and Lon into signed decimal degrees.
 * GetRegionName and IsInRegion both use the same even-odd crossing test in Contains. AreaQnh calls
 * GetRegionName first to get a name, then IsInRegion with that name to filter airports.
 */
namespace AICommunicationSystem
{
    using System.Collections.Generic;
    using UnityEngine;

    public static class AsrRegions
    {
        /// <summary>
        /// Expects at least seven characters: two digits of degrees, two of minutes, two of
        /// seconds, then a hemisphere letter. For example, "123000S" gives 12 + 30/60 + 0/3600 =
        /// 12.5, negated to -12.5. Non-digit text makes int.Parse throw, and a shorter string
        /// throws on Substring or the index.
        /// </summary>
        private static double Lat(string s)
        {
            var value = int.Parse(s.Substring(0, 2)) + int.Parse(s.Substring(2, 2)) / 60.0 + int.Parse(s.Substring(4, 2)) / 3600.0;
            // Only 'S' negates the value; any other letter in that position, including 'N', leaves
            // it positive.
            return s[6] != 'S' ? value : -value;
        }

        /// <summary>
        /// Same scheme as Lat, but with three degree digits, so the string needs at least eight
        /// characters and the hemisphere letter is at index 7.
        /// </summary>
        private static double Lon(string s)
        {
            var value = int.Parse(s.Substring(0, 3)) + int.Parse(s.Substring(3, 2)) / 60.0 + int.Parse(s.Substring(5, 2)) / 3600.0;
            // Only 'W' negates the value; 'E' or any other letter keeps it positive.
            return s[7] != 'W' ? value : -value;
        }

        /// <summary>
        /// Each vertex is stored as {latitude, longitude}; Contains reads index 0 as latitude and
        /// index 1 as longitude, so this order must not change.
        /// </summary>
        private static double[] V(string lat, string lon) => new double[] { Lat(lat), Lon(lon) };

        /// <summary>
        /// Vertices are listed in boundary order, and the last one joins back to the first. If any
        /// coordinate string fails to parse here, the static initialiser throws and every member of
        /// this class becomes unusable.
        /// </summary>
        private static readonly Dictionary<string, double[][]> regions = new Dictionary<string, double[][]>
        {
            ["Puffin"] = new[] { V("613000N", "0032350W"), V("632833N", "0004622W"), V("632833N", "0000000E"),
                                 V("625327N", "0003821E"), V("622219N", "0010622E"), V("614410N", "0013329E"),
                                 V("613000N", "0014207E"), V("613000N", "0010000W") },
            ["Shetland"] = new[] { V("613000N", "0032350W"), V("613000N", "0010000W"), V("593000N", "0010000W"),
                                   V("593000N", "0013234W"), V("600000N", "0053730W"), V("610000N", "0040000W") },
            ["Marlin"]   = new[] { V("613000N", "0010000W"), V("613000N", "0014207E"), V("614410N", "0013329E"),
                                   V("612122N", "0014718E"), V("595346N", "0020430E"), V("593000N", "0015006E"),
                                   V("593000N", "0010000W") },
            ["Petrel"]   = new[] { V("593000N", "0015006E"), V("595346N", "0020430E"), V("591722N", "0014236E"),
                                   V("582546N", "0012900E"), V("575400N", "0015800E"), V("575336N", "0002324W"),
                                   V("582644N", "0014657W"), V("593000N", "0013234W"), V("593000N", "0010000W") },
            ["Skerry"]   = new[] { V("600000N", "0053730W"), V("593000N", "0020500W"), V("583500N", "0040500W"),
                                   V("590000N", "0080000W") },
            ["Orkney"]   = new[] { V("593000N", "0020500W"), V("593000N", "0013234W"), V("582644N", "0014657W"),
                                   V("583500N", "0040500W") },
            ["Portree"]  = new[] { V("590000N", "0080000W"), V("583500N", "0040500W"), V("564225N", "0031323W"),
                                   V("561400N", "0033259W"), V("552337N", "0031218W"), V("554406N", "0050000W"),
                                   V("552500N", "0072000W"), V("571000N", "0100000W") },
            ["Rattray"]  = new[] { V("583500N", "0040500W"), V("582644N", "0014657W"), V("575336N", "0002324W"),
                                   V("564000N", "0002925W"), V("563645N", "0025828W"), V("561400N", "0033259W"),
                                   V("564225N", "0031323W") },
            ["Belfast"]  = new[] { V("554406N", "0050000W"), V("552500N", "0072000W"), V("552000N", "0081500W"),
                                   V("544500N", "0090000W"), V("543400N", "0100000W"), V("542500N", "0081000W"),
                                   V("535500N", "0053000W"), V("544100N", "0032800W") },
            ["Tyne"]     = new[] { V("564000N", "0002925W"), V("563645N", "0025828W"), V("561400N", "0033259W"),
                                   V("552337N", "0031218W"), V("544500N", "0031200W"), V("542400N", "0002400W"),
                                   V("550000N", "0010000E") },
            ["Skua"]     = new[] { V("550000N", "0010000E"), V("564000N", "0002925W"), V("563540N", "0023642E"),
                                   V("560510N", "0031455E"), V("555004N", "0032355E"), V("543715N", "0025349E") },
            ["Humber"]   = new[] { V("542400N", "0002400W"), V("550000N", "0010000E"), V("543715N", "0025349E"),
                                   V("542245N", "0024543E"), V("535745N", "0025155E"), V("534003N", "0025719E"),
                                   V("532809N", "0030100E"), V("530000N", "0010000E"), V("532000N", "0000000E"),
                                   V("534154N", "0000613W") },
            ["Barnsley"] = new[] { V("544100N", "0032800W"), V("544500N", "0031200W"), V("542400N", "0002400W"),
                                   V("534154N", "0000613W"), V("532000N", "0000000E"), V("521403N", "0010009W"),
                                   V("520633N", "0012617W"), V("521200N", "0032147W") },
            ["Holyhead"] = new[] { V("544100N", "0032800W"), V("521200N", "0032147W"), V("520300N", "0060308W"),
                                   V("522000N", "0053000W"), V("535500N", "0053000W") },
            ["Yarmouth"] = new[] { V("532000N", "0000000E"), V("530000N", "0010000E"), V("532809N", "0030100E"),
                                   V("531803N", "0030319E"), V("525357N", "0030800E"), V("521304N", "0023417E"),
                                   V("515548N", "0010705E"), V("515735N", "0010000E"), V("521403N", "0010009W") },
            ["Cotswold"] = new[] { V("521403N", "0010009W"), V("515735N", "0010000E"), V("511936N", "0010922W"),
                                   V("511630N", "0032835W"), V("521200N", "0032147W"), V("520633N", "0012617W") },
            ["Wessex"]   = new[] { V("521200N", "0032147W"), V("511630N", "0032835W"), V("494809N", "0030939W"),
                                   V("493400N", "0042722W"), V("510000N", "0080000W"), V("520300N", "0060308W") },
            ["Scillies"] = new[] { V("493400N", "0042722W"), V("485000N", "0080000W"), V("510000N", "0080000W") },
            ["Portland"] = new[] { V("511630N", "0032835W"), V("511936N", "0010922W"), V("500320N", "0000639W"),
                                   V("500000N", "0001500W"), V("500000N", "0020000W"), V("494809N", "0030939W") },
            ["Chatham"]  = new[] { V("511936N", "0010922W"), V("515735N", "0010000E"), V("515548N", "0010705E"),
                                   V("513000N", "0020000E"), V("510700N", "0020000E"), V("510000N", "0012800E"),
                                   V("504000N", "0012800E"), V("500000N", "0001500W"), V("500320N", "0000639W") }
        };
        /// <summary>
        /// Returns the first region, in dictionary enumeration order, whose polygon contains the
        /// point. An empty string means no polygon matched, and AreaQnh treats that as having no
        /// named region.
        /// </summary>
        public static string GetRegionName(double latitude, double longitude)
        {
            foreach (var kvp in regions)
            {
                if (Contains(kvp.Value, latitude, longitude))
                {
                    return kvp.Key;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// regionName must not be null, because Dictionary.TryGetValue throws on a null key. An
        /// unknown name returns false without running the polygon test.
        /// </summary>
        public static bool IsInRegion(string regionName, double latitude, double longitude)
        {
            return regions.TryGetValue(regionName, out var polygon) && Contains(polygon, latitude, longitude);
        }

        /// <summary>
        /// Uses even-odd ray casting: a ray runs from the point toward increasing latitude at fixed
        /// longitude, and each polygon edge it crosses flips the result. Points lying exactly on an
        /// edge or vertex can land on either side.
        /// </summary>
        private static bool Contains(double[][] poly, double lat, double lon)
        {
            var inside = false;
            // j starts at the last vertex, so the first edge tested is the closing edge from the
            // last vertex back to the first.
            var j = poly.Length - 1;

            for (var i = 0; i < poly.Length; i++)
            {
                var xi = poly[i][0];
                var yi = poly[i][1];
                var xj = poly[j][0];
                var yj = poly[j][1];

                // The first test only passes when the edge straddles the query longitude, which
                // means yi and yj differ and the division cannot be by zero. The second test
                // compares the point's latitude with the latitude where the edge crosses that
                // longitude. For example, an edge from (0,0) to (2,2) tested at lon 1 crosses at
                // latitude 1, so a point at latitude 0.5 counts a crossing.
                if (yi > lon != yj > lon && lat < (xj - xi) * (lon - yi) / (yj - yi) + xi)
                {
                    inside = !inside;
                }

                // Moves j up so the next pass tests the edge from this vertex to the following
                // one.
                j = i;
            }

            return inside;
        }
    }
}

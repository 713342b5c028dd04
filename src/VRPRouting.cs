using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// An Airport's Visual Reporting Point (VRP) data, with the cardinal direction and distance (from
/// the airport) the VRP logic needs.
///
/// <see cref="cardinalFromAirport"/> and <see cref="distanceNm"/> are stored so the per-airport
/// lookups don't have to recompute trigonometry on every spoken report.
/// </summary>
public class AirportVRP
{
    public VRPPoint VRP;

    /// <summary>N/E/S/W/NE/NW/etc. - which compass direction the VRP is from this airport.</summary>
    public string cardinalFromAirport;

    /// <summary>distance from the airport to the VRP, nautical miles.</summary>
    public int distanceNm;

    /// <summary>
    /// Empty rather than null when no VRP is attached, so callers can tokenise or compare it
    /// directly.
    /// </summary>
    public string Name => VRP != null ? VRP.name : string.Empty;

    /// <summary>
    /// Name used for display; currently the same as <see cref="Name"/>.
    /// </summary>
    public string DisplayName => VRP != null ? VRP.name : string.Empty;
}

/// <summary>
/// Helpers for using an Airport's VRPs to route a spoken report of where visual traffic is
/// heading. The helpers list that airport's known VRPs in a direction, nearest first, or
/// pattern-match a spoken report against the VRP list.
/// </summary>
public static class VRPRouting
{
    /// <summary>
    /// All of this airport's VRPs in the given cardinal direction, nearest first. Empty when
    /// there are none.
    /// </summary>
    public static List<AirportVRP> VrpsInDirection(Airport airport, string cardinal)
    {
        var results = new List<AirportVRP>();
        // Empty list, never null, on missing input.
        if (airport == null || airport.VRPs == null || string.IsNullOrEmpty(cardinal))
        {
            return results;
        }

        foreach (var vrp in airport.VRPs)
        {
            if (vrp == null || vrp.VRP == null)
            {
                continue;
            }

            // Case-insensitive, so "NE" and "ne" match; "northeast" will not match a stored "NE".
            if (string.Equals(vrp.cardinalFromAirport, cardinal, StringComparison.OrdinalIgnoreCase))
            {
                results.Add(vrp);
            }
        }

        // Nearest first; List.Sort is unstable, so points at equal whole-mile distance may come in
        // any order.
        results.Sort((a, b) => a.distanceNm.CompareTo(b.distanceNm));
        return results;
    }

    /// <summary>
    /// The single nearest of this airport's VRPs in the given cardinal direction, or null when
    /// there are none.
    /// </summary>
    public static AirportVRP NearestVrpInDirection(Airport airport, string cardinal)
    {
        var all = VrpsInDirection(airport, cardinal);
        return all.Count > 0 ? all[0] : null;
    }

    /// <summary>
    /// Pulls a single canonical cardinal direction out of a list of spoken words, returning null
    /// when none of the known direction words are present. Individual words are scanned, so a
    /// phrase split across words like ["away", "to", "the", "west"] still produces "west".
    ///
    /// Intermediate headings ("northeast", "northwest", "southeast", "southwest" - and their
    /// longer "northeastern"-style variants) take precedence over plain cardinals, and two
    /// cardinals anywhere in the list (e.g. ["north", "east"]) are combined into the intermediate.
    /// </summary>
    public static string ParseDirectionFromWords(IReadOnlyList<string> words)
    {
        if (words == null || words.Count == 0)
        {
            return null;
        }

        bool sawNorth = false, sawSouth = false, sawEast = false, sawWest = false;
        bool sawNorthEast = false, sawNorthWest = false, sawSouthEast = false, sawSouthWest = false;

        foreach (var word in words)
        {
            if (string.IsNullOrEmpty(word))
            {
                continue;
            }

            // Hyphens are removed so "north-east" reads as "northeast"; other punctuation is not
            // stripped and makes the word unrecognised.
            switch (word.ToLowerInvariant().Replace("-", ""))
            {
                case "north": sawNorth = true; break;
                case "south": sawSouth = true; break;
                case "east": sawEast = true; break;
                case "west": sawWest = true; break;
                case "northeast":
                case "northeastern": sawNorthEast = true; break;
                case "northwest":
                case "northwestern": sawNorthWest = true; break;
                case "southeast":
                case "southeastern": sawSouthEast = true; break;
                case "southwest":
                case "southwestern": sawSouthWest = true; break;
            }
        }

        // Intermediate heading words take precedence - either an explicit single-word form, or
        // composed from two cardinals spoken as separate words (e.g. ["north", "east"]).
        if (sawNorthEast || (sawNorth && sawEast)) return "northeast";
        // North and south together with no east or west falls through to "north".
        if (sawNorthWest || (sawNorth && sawWest)) return "northwest";
        if (sawSouthEast || (sawSouth && sawEast)) return "southeast";
        if (sawSouthWest || (sawSouth && sawWest)) return "southwest";

        if (sawNorth) return "north";
        if (sawSouth) return "south";
        if (sawEast) return "east";
        if (sawWest) return "west";
        return null;
    }

    /// <summary>
    /// Finds the longest-matching VRP from the given airport whose name appears as a contiguous
    /// run of words in the input, or null if none match. A match needs at least two consecutive
    /// VRP-name words adjacent and in order in the input, except that a single word is enough
    /// when it is the first word of the VRP name and at least 5 characters long. On equal run
    /// length, a match starting at the VRP name's first word is preferred.
    /// </summary>
    public static AirportVRP FindVrpInWords(Airport airport, IReadOnlyList<string> words)
    {
        if (airport == null || airport.VRPs == null || words == null || words.Count == 0)
        {
            return null;
        }

        // Rejoining and re-tokenising lets callers pass raw STT words still carrying punctuation
        // or several words per entry.
        var wordList = Tokenize(string.Join(" ", words));
        if (wordList.Count == 0)
        {
            return null;
        }

        AirportVRP best = null;
        int bestLength = 0;
        bool bestStartsAtZero = false;

        foreach (var v in airport.VRPs)
        {
            if (v == null || v.VRP == null || string.IsNullOrEmpty(v.Name))
            {
                continue;
            }

            var nameWords = Tokenize(v.Name);
            if (nameWords.Count == 0)
            {
                continue;
            }

            int localLongest = 0;
            bool localStartsAtZero = false;
            // Tries every start in the name against every start in the input, so a partial name
            // ("BREISIG" from "HOLZPACHTEN, BREISIG") can still match; cost grows with name words
            // times input words per VRP.
            for (int i = 0; i < nameWords.Count; i++)
            {
                for (int j = 0; j < wordList.Count; j++)
                {
                    int run = 0;
                    while (i + run < nameWords.Count &&
                           j + run < wordList.Count &&
                           nameWords[i + run] == wordList[j + run])
                    {
                        run++;
                    }

                    if (run == 0)
                    {
                        continue;
                    }

                    bool startsAtZero = (i == 0);
                    // On equal length, a run starting at the name's first word is kept over one
                    // found earlier in the name.
                    if (run > localLongest || (run == localLongest && startsAtZero && !localStartsAtZero))
                    {
                        localLongest = run;
                        localStartsAtZero = startsAtZero;
                    }
                }
            }

            // Example: "ASCOT" alone matches; "M25" alone does not, since it has fewer than 5
            // characters.
            bool qualifies = localLongest >= 2 ||
                             (localLongest == 1 && localStartsAtZero && nameWords[0].Length >= 5);
            if (!qualifies)
            {
                continue;
            }

            // Across VRPs, the first in list order wins a full tie.
            if (localLongest > bestLength || (localLongest == bestLength && localStartsAtZero && !bestStartsAtZero))
            {
                bestLength = localLongest;
                bestStartsAtZero = localStartsAtZero;
                best = v;
            }
        }

        return best;
    }

    /// <summary>
    /// Finds every VRP from the given airport mentioned in an utterance, returned in input order
    /// with longest-match-per-position resolution (where two known VRP names overlap on the same
    /// spoken words, the longer name wins). Used for chained VRP reports, where the first match
    /// is the entry point and every subsequent match is a further waypoint of the described route.
    /// VRPs closer than <paramref name="minDistanceNm"/> are ignored.
    ///
    /// Same single-word floor as <see cref="FindVrpInWords"/>: a single-word match only counts if
    /// it is the VRP name's first word and at least 5 characters long.
    /// </summary>
    public static List<AirportVRP> FindVrpsInTextOrdered(Airport airport, string text, float minDistanceNm)
    {
        var results = new List<AirportVRP>();
        if (airport?.VRPs == null || string.IsNullOrEmpty(text))
        {
            return results;
        }

        var input = Tokenize(text);
        if (input.Count == 0)
        {
            return results;
        }

        var candidates = new List<(AirportVRP vrp, int start, int length)>();
        foreach (var v in airport.VRPs)
        {
            if (v == null || v.VRP == null || string.IsNullOrEmpty(v.Name))
            {
                continue;
            }

            // The distance is whole miles, so a fractional minimum effectively rounds up.
            if (v.distanceNm < minDistanceNm)
            {
                continue;
            }

            var nameWords = Tokenize(v.Name);
            if (nameWords.Count == 0)
            {
                continue;
            }

            int bestRun = 0;
            int bestStart = -1;
            for (int i = 0; i < nameWords.Count; i++)
            {
                for (int j = 0; j < input.Count; j++)
                {
                    int run = 0;
                    while (i + run < nameWords.Count &&
                           j + run < input.Count &&
                           nameWords[i + run] == input[j + run])
                    {
                        run++;
                    }

                    if (run == 0)
                    {
                        continue;
                    }

                    // Unlike FindVrpInWords, the floor is checked per run, so a weak run is never
                    // recorded as this VRP's best.
                    bool qualifies = run >= 2 || (i == 0 && nameWords[0].Length >= 5);
                    if (!qualifies)
                    {
                        continue;
                    }

                    // On equal length, the earliest input position is kept; each VRP contributes
                    // at most one candidate, so a name said twice is listed once.
                    if (run > bestRun || (run == bestRun && (bestStart < 0 || j < bestStart)))
                    {
                        bestRun = run;
                        bestStart = j;
                    }
                }
            }

            if (bestRun > 0)
            {
                candidates.Add((v, bestStart, bestRun));
            }
        }

        // Sorted by input position, then longest first, so at any start the longer name claims the
        // words before a shorter one is considered.
        candidates.Sort((a, b) => a.start != b.start ? a.start.CompareTo(b.start) : b.length.CompareTo(a.length));

        var usedRanges = new List<(int s, int e)>();
        foreach (var c in candidates)
        {
            int cStart = c.start;
            int cEnd = c.start + c.length - 1;
            bool overlaps = false;
            foreach (var r in usedRanges)
            {
                // Ranges are inclusive; any shared input word makes the later candidate drop out.
                if (cStart <= r.e && cEnd >= r.s)
                {
                    overlaps = true;
                    break;
                }
            }

            if (overlaps)
            {
                continue;
            }

            usedRanges.Add((cStart, cEnd));
            results.Add(c.vrp);
        }

        return results;
    }

    /// <summary>
    /// Splits a string into lower-cased alphanumeric words. STT input is messy - stray commas,
    /// parentheses, quotes - and VRP names themselves can contain commas
    /// ("HOLZPACHTEN, BREISIG", "DIEPPE, NORD, TORTERRE"), so matching is done on tokenised words
    /// rather than raw characters.
    /// </summary>
    static List<string> Tokenize(string s)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(s))
        {
            return list;
        }

        var sb = new StringBuilder();
        foreach (char c in s)
        {
            // Only letters and digits are kept; every other character ends a word, so "M25-J4"
            // gives "m25" and "j4".
            if (char.IsLetterOrDigit(c))
            {
                // Invariant lower-casing keeps matching independent of the device culture.
                sb.Append(char.ToLowerInvariant(c));
            }
            else if (sb.Length > 0)
            {
                list.Add(sb.ToString());
                sb.Length = 0;
            }
        }

        if (sb.Length > 0)
        {
            list.Add(sb.ToString());
        }

        return list;
    }
}

using System;
using System.Globalization;
using System.Collections.Generic;

/// <summary>
/// 25 kHz / 8.33 kHz radio channel equivalence: airband frequencies whose kHz value
/// is on the 25 kHz grid (remainder 0, 5 or 20) share a canonical channel position.
/// </summary>
public static class FrequencyChannel
{
    // Channel rules apply only inside the VHF airband (118.000-136.999 MHz);
    // other frequencies pass through untouched.
    const int AirbandMinKhz = 118000;
    /// <summary>
    /// The maximum is exclusive, so 137.000 itself lies outside the airband.
    /// </summary>
    const int AirbandMaxKhz = 137000;

    /// <summary>kHz integer from a printed "XXX.XXX"; -1 when unparseable.</summary>
    public static int ToKhz(string frequency)
    {
        if (string.IsNullOrEmpty(frequency)) return -1;
        if (!double.TryParse(frequency, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double mhz) || mhz <= 0) return -1;
        // Rounding absorbs float error, so "118.005" gives 118005 rather than 118004.
        return (int)Math.Round(mhz * 1000.0);
    }

    /// <summary>kHz back to printable "XXX.XXX" (invariant culture).</summary>
    public static string FormatKhz(int khz)
    {
        return (khz / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);
    }

    static bool InAirband(int khz) => khz >= AirbandMinKhz && khz < AirbandMaxKhz;

    /// <summary>
    /// Canonical 25 kHz position: an airband kHz value 5 above the grid moves down to it,
    /// one 5 below moves up to it; other values and out-of-airband kHz are returned
    /// unchanged.
    /// </summary>
    public static int ToCanonicalKhz(int khz)
    {
        if (!InAirband(khz)) return khz;
        // Example: 118005 has remainder 5 and becomes 118000, 118020 has remainder 20 and becomes
        // 118025, and 118010 is unchanged.
        return (khz % 25) switch
        {
            0 => khz,
            5 => khz - 5,
            20 => khz + 5,
            _ => khz,
        };
    }

    public static bool AreEquivalent(string a, string b)
    {
        int kHzA = ToKhz(a);
        int kHzB = ToKhz(b);
        // Unparseable or non-positive input is never equivalent to anything, including itself.
        if (kHzA <= 0 || kHzB <= 0) return false;
        if (kHzA == kHzB) return true;
        if (!InAirband(kHzA) || !InAirband(kHzB)) return false; // outside airband: exact only

        // Both must be on the 25 kHz grid, else these are two different 8.33 positions.
        int remainderA = kHzA % 25;
        int remainderB = kHzB % 25;
        bool aOnGrid = remainderA == 0 || remainderA == 5 || remainderA == 20;
        bool bOnGrid = remainderB == 0 || remainderB == 5 || remainderB == 20;
        // Example: 118.005 and 118.000 match, but 118.010 stays apart from 118.000 because its
        // remainder is 10.
        if (!aOnGrid || !bOnGrid) return false;

        return ToCanonicalKhz(kHzA) == ToCanonicalKhz(kHzB);
    }

    /// <summary>
    /// Other spellings of an airband frequency on the 25 kHz grid: the canonical
    /// position, canonical + 5 and, where the canonical position sits on an odd
    /// 25 kHz step, canonical - 5. The input itself is never returned.
    /// </summary>
    public static List<string> GetAlternates(string frequency)
    {
        var alternates = new List<string>();
        int kHz = ToKhz(frequency);
        if (kHz <= 0 || !InAirband(kHz)) return alternates;
        int remainder = kHz % 25;
        if (remainder != 0 && remainder != 5 && remainder != 20) return alternates;

        int canonical = ToCanonicalKhz(kHz);
        // Example: a canonical 118025 gives 118.025, 118.030 and 118.020, while 118000 gives only
        // 118.000 and 118.005.
        bool minusFiveIsPublishedOnGrid = Math.Abs(canonical) % 50 == 25;
        if (canonical != kHz) alternates.Add(FormatKhz(canonical));
        if (canonical + 5 != kHz) alternates.Add(FormatKhz(canonical + 5));
        if (minusFiveIsPublishedOnGrid && canonical - 5 != kHz)
            alternates.Add(FormatKhz(canonical - 5));
        return alternates;
    }

    /// <summary>
    /// Moves an airband frequency 5 kHz below the 25 kHz grid (e.g. "119.420") up to
    /// its grid position; anything else is returned unchanged.
    /// </summary>
    public static string NormalizeTruncatedName(string frequency)
    {
        int kHz = ToKhz(frequency);
        if (kHz <= 0 || !InAirband(kHz)) return frequency;
        // Only the remainder-20 case moves; for example, 118.005 is returned as typed instead of
        // being sent to 118.000.
        if (kHz % 25 != 20) return frequency;
        return FormatKhz(kHz + 5);
    }
}

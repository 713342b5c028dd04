using System;

/// <summary>
/// String -> <see cref="AirspaceCategory"/> / <see cref="AirspaceClass"/> /
/// <see cref="AltitudeDatum"/> conversion for the "airspace" table.
///
/// Parsing of category and class is case-insensitive and falls back to a safe default
/// rather than throwing, so one odd row never breaks extraction.
/// </summary>
public static class AirspaceEnumParsing
{
    public static AirspaceCategory ParseCategory(string value)
    {
        // A null, empty or unrecognised value folds into Other rather than throwing.
        if (!Enum.TryParse(value, true, out AirspaceCategory parsed))
        {
            // Enum.TryParse also accepts numeric strings, so "7" yields (AirspaceCategory)7 even
            // if that value is undefined.
            return AirspaceCategory.Other;
        }
        return parsed;
    }

    public static AirspaceClass ParseClass(string value)
    {
        // A null/empty class token means "no class".
        if (string.IsNullOrEmpty(value)) return AirspaceClass.None;

        // As with categories, a numeric token parses to its cast value instead of None.
        if (!Enum.TryParse(value, true, out AirspaceClass parsed))
        {
            return AirspaceClass.None;
        }
        return parsed;
    }

    /// <summary>
    /// An altitude datum token - "MSL", "AGL" or "UL" (unlimited ceiling) - to its enum.
    /// Anything unrecognised is read as MSL.
    /// </summary>
    public static AltitudeDatum ParseDatum(string value)
    {
        // This match is case-sensitive, unlike category and class. "agl" or "ul" falls to MSL.
        switch (value)
        {
            case "UL":  return AltitudeDatum.Unlimited;
            case "AGL": return AltitudeDatum.Agl;
            default:    return AltitudeDatum.Msl;
        }
    }
}

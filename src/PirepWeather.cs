using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Derives per-aircraft weather readbacks from real data rather than inventing it:
///   wind       &lt;- the player's ambient wind
///   temperature/icing &lt;- the nearest airport's METAR
///   sky        &lt;- the nearest airport's METAR cloud groups
/// Per-aircraft turbulence is a STYLE line (smooth ride / light chop) taken from the METAR gust
/// or the same wind, so the player sees and hears a consistent picture.
/// </summary>
public static class PirepWeather
{
    // ISA-ish lapse: temperature falls ~2 degC per 1000 ft of height above the field.
    private const float lapseRateCPerThousandFt = 2f;

    // METAR gust (kts) at or above which we call it chop.
    private const int gustChopThresholdKts = 8;
    // Steady-wind chop: 20+ kts readback as "light chop" even without a gust line (METARs often report no Gxx).
    private const int steadyWindChopThresholdKts = 20;

    /// <summary>
    /// Builds the displayed and spoken weather clauses for an aircraft, using the station's METAR,
    /// or else the METAR of the nearest airport that has one.
    /// </summary>
    public static void BuildClauses(Aircraft aircraft, Airport station, CommonData commonData, out string text, out string speak)
    {
        // The station wins whenever it has a METAR; only otherwise is the nearest airport with one
        // searched.
        Airport source = (station != null && !string.IsNullOrEmpty(station.metar)) ? station : null;
        if (source == null && commonData != null && commonData.AirportData?.Airports != null)
        {
            float best = float.MaxValue;
            foreach (Airport airport in commonData.AirportData.Airports)
            {
                if (airport == null || string.IsNullOrEmpty(airport.metar)) continue;
                // Assumes aircraft is non-null, as do the altitude read below.
                float d = TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, aircraft.WorldPosition.worldCoord);
                if (d < best) { best = d; source = airport; }
            }
        }

        string metar = source != null ? source.metar : string.Empty;
        int fieldElevFt = source != null ? source.elevationFeet : 0;
        double aircraftAltFt = aircraft.AircraftData.Altitude;

        string windText = null;
        string windSpeak = null;
        int windKts = 0;
        PlayerData player = commonData != null ? commonData.PlayerData : null;
        if (player != null)
        {
            windKts = Mathf.RoundToInt(player.ambientWindVelocity);
            // Under 3 kt rounds to calm, with no direction given.
            if (windKts < 3)
            {
                windText = "wind calm";
                windSpeak = "wind calm";
            }
            else
            {
                // Rounds to the nearest 10 degrees and wraps negatives into 0-359, e.g. -4 gives 0
                // and 357 gives 360 % 360 = 0.
                int dir = ((Mathf.RoundToInt(player.ambientWindDirection / 10f) * 10) % 360 + 360) % 360;
                // North is reported as 360, not 000.
                if (dir == 0) dir = 360;
                windText = $"wind {dir:000} at {windKts}";
                windSpeak = $"wind {SpokenDigits($"{dir:000}")} at {StringUtilities.NumberToWords(windKts)}";
            }
        }

        string skyText = null;
        string skySpeak = null;
        string tempText = null;
        string tempSpeak = null;
        string turbulenceText = "smooth ride";
        string icingText = "negative icing";
        if (!string.IsNullOrEmpty(metar))
        {
            BuildSky(metar, fieldElevFt, out skyText, out skySpeak);

            if (StringUtilities.TryGetMetarTemperatureCelsius(metar, out int metarTemp))
            {
                // E.g. 15 C at a 1000 ft field with the aircraft at 6000 ft: 15 - 2*5 = 5.
                int atAltitude = Mathf.RoundToInt(metarTemp - lapseRateCPerThousandFt * (float)((aircraftAltFt - fieldElevFt) / 1000.0));
                tempText = $"temperature {(atAltitude < 0 ? "minus " : "")}{Mathf.Abs(atAltitude)}";
                tempSpeak = atAltitude == 0 ? "temperature zero" : $"temperature {(atAltitude < 0 ? "minus" : "plus")} {StringUtilities.NumberToWords(Mathf.Abs(atAltitude))}";
            }

            Match gust = gustRegex.Match(metar);
            // Chop if the METAR gust is 8 kt or more, or the player's wind alone is 20 kt or more.
            if ((gust.Success && int.TryParse(gust.Groups[1].Value, out int gustKts) && gustKts >= gustChopThresholdKts) ||
                windKts >= steadyWindChopThresholdKts)
                turbulenceText = "light chop";

            // Reads the sign back from the text: any minus, or exactly zero, counts as freezing.
            bool coldEnough = tempText != null &&
                (tempText.Contains("minus") || tempText.EndsWith(" 0"));
            if (coldEnough && precipRegex.IsMatch(metar))
                icingText = "trace rime icing";
        }

        // Null or empty clauses are skipped, so missing wind, sky or temperature just drops out.
        text = Join(skyText, tempText, windText, turbulenceText, icingText);
        speak = Join(skySpeak, tempSpeak, windSpeak, turbulenceText, icingText);
    }

    /// <summary>Spells digits one by one so the TTS speaks the ATC-standard digit read ("one seven zero", never "a hundred seventy").</summary>
    private static string SpokenDigits(string digits)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in digits)
        {
            // Non-digits are skipped, so "270" speaks as three single digits.
            if (!char.IsDigit(c)) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(StringUtilities.ToSpokenNumber(c));
        }
        return sb.ToString();
    }

    private static string Join(params string[] clauses)
    {
        string result = null;
        foreach (string clause in clauses)
        {
            if (string.IsNullOrEmpty(clause)) continue;
            result = result == null ? clause : result + ", " + clause;
        }
        return result ?? string.Empty;
    }

    /// <summary>METAR cloud groups (FEW/SCT/BKN/OVC/VV) to "broken at 2500" style readbacks, one per layer.</summary>
    private static void BuildSky(string metar, int fieldElevFt, out string text, out string speak)
    {
        text = null;
        speak = null;
        MatchCollection groups = cloudGroupRegex.Matches(metar);
        if (groups.Count == 0)
        {
            // With no cloud layers and none of these codes, sky is left null and omitted.
            if (metar.Contains("CAVOK") || metar.Contains("CLR") || metar.Contains("SKC") || metar.Contains("NSC") || metar.Contains("NCD"))
            {
                text = "sky clear";
                speak = "sky clear";
            }
            return;
        }

        string textAccum = null;
        string speakAccum = null;
        foreach (Match group in groups)
        {
            // VV with a non-numeric height such as "///" is skipped by the \d{3} pattern before
            // reaching here.
            if (!int.TryParse(group.Groups[2].Value, out int hundreds)) continue;
            string cover = group.Groups[1].Value switch
            {
                "FEW" => "few clouds",
                "SCT" => "scattered",
                "BKN" => "broken",
                _ => "overcast"
            };
            // Adds field elevation to the reported height and rounds to the nearest 100, e.g. 1000
            // + 2500 + 50 gives 3500.
            int aglRounded = ((fieldElevFt + hundreds * 100 + 50) / 100) * 100;
            string layerText = $"{cover} at {aglRounded}";
            string layerSpeak = $"{cover} at {StringUtilities.NumberToWords(aglRounded)}";
            textAccum = textAccum == null ? layerText : textAccum + ", " + layerText;
            speakAccum = speakAccum == null ? layerSpeak : speakAccum + ", " + layerSpeak;
        }
        text = textAccum;
        speak = speakAccum;
    }

    private static readonly Regex cloudGroupRegex = new(@"\b(FEW|SCT|BKN|OVC|VV)(\d{3})", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the gust after G in a wind group, e.g. "27015G25KT" gives 25; the unit is not
    /// converted.
    /// </summary>
    private static readonly Regex gustRegex = new(@"\b\d{3}\d{2,3}G(\d{2,3})(KT|MPS)\b", RegexOptions.Compiled);
    /// <summary>
    /// Precipitation must be a whitespace-delimited token, e.g. "-SHRA" or "FZDZ".
    /// </summary>
    private static readonly Regex precipRegex = new(@"(?:^|\s)[-+]?(?:SH|FZ|TS)?(RA|SN|DZ|PL|GS|GR|SG|IC|UP)(?:\s|$)", RegexOptions.Compiled);
}

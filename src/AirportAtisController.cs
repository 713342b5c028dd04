/*
 * Keeps one airport's ATIS current. SyncAirport binds the airport and its instance, picks a random
 * starting information letter, stamps the letter and issue time and starts the timer; Update does
 * nothing before that. For airports with an ATIS frequency, Update starts a refresh every 900
 * seconds of game time. Each refresh is a coroutine that raises the METAR download event and waits
 * until the airport's metarUpdating flag turns false. If the METAR changed or a debug override is
 * set, it advances the letter when changed, re-derives runways unless locked, regenerates the ATIS
 * and signals the instance.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

public class AirportAtisController : MonoBehaviour, IAirportController
{
    [SerializeField] private AirportEvent onDownloadMetarForAirport;
    [SerializeField] private CommonData commonData;
    [SerializeField] private PhoneticAlphabet phoneticAlphabet;
    private Airport airport;
    private AirportInstance instance;

    private float startTime;
    private bool initialized = false;
    /// <summary>
    /// Seconds of Time.time between refreshes: 900 s is 15 minutes.
    /// </summary>
    private const float cycleDuration = 900f;

    /// <summary>
    /// These fall back to "N/A" while no airport is bound.
    /// </summary>
    private string CurrentMetar => airport?.metar ?? "N/A";
    private string CurrentAtisText => airport?.atis.text ?? "N/A";
    private string CurrentAtisSpoken => airport?.atis.speak ?? "N/A";
    private string AtisLetter => airport?.atisInformationLetter ?? "N/A";

    public void SyncAirport(Airport airport, AirportInstance instance)
    {
        this.airport = airport;
        this.instance = instance;

        // Integer Random.Range excludes the upper bound, giving 0 to 25; DefineAtisValue needs the
        // phonetic alphabet to hold at least that many entries.
        airport.atisInformationIndex = Random.Range(0, 26);

        DefineAtisValue();
        // The timer starts here, so the first automatic refresh comes one full cycle after sync.
        startTime = Time.time;
        initialized = true;
    }

    private void Update()
    {
        if (!initialized) { return; }
        if (!airport.hasAtisFrequency) { return; }
        if (Time.time - startTime < cycleDuration) { return; } // cycle every 15 min

        startTime = Time.time;
        CreateNewAtis(airport);
    }


    public void CreateNewAtis(Airport airport)
    {
        StartCoroutine(CreateNewAtisAsync(airport));
    }

    public IEnumerator CreateNewAtisAsync(Airport airport)
    {
        string oldMetar = airport.metar;

        // The flag is set before the event fires, so the loop below waits, one frame per check,
        // until it is cleared again.
        airport.metarUpdating = true;
        onDownloadMetarForAirport.Invoke(airport);

        while (airport.metarUpdating)
        {
            yield return null;
        }

        EventLogger.Log($"[ATIS] Refreshing ATIS for {airport.icaoId} if required", true);

        // A failed download restores the previous METAR unless that was also FAILED; once
        // restored, the change test below sees no change.
        if (airport.metar == "FAILED" && oldMetar != "FAILED") { airport.metar = oldMetar; }

        var metarUnchanged = airport.metar == oldMetar;
        var metarOverrideActive = !string.IsNullOrEmpty(commonData.DebugData.OverideMetar);
        // Metar unchanged and no override -> nothing to do.
        if (metarUnchanged && !metarOverrideActive) { yield break; }

        // A new METAR advances the ATIS information letter.
        if (!metarUnchanged)
        {
            airport.atisInformationIndex++;
            // The index wraps after the last slot: 25 advances to 0.
            if (airport.atisInformationIndex > 25) { airport.atisInformationIndex = 0; }
        }
        // This runs even when the letter is kept, so the information time is restamped for a
        // forced regeneration.
        DefineAtisValue();

        // The player aircraft's VFR flag goes to runway selection; having no player aircraft
        // counts as false.
        var airborne = commonData.PlayerData.playerAircraft != null
                       && commonData.PlayerData.playerAircraft.AircraftStateFlags.isVfr;

        // With regeneration locked, the active runways are kept and only the ATIS text is rebuilt.
        if (commonData.LockRunwayRegeneration.Value == false)
        {
            airport.DefineRunwaysFromMetar(commonData, airborne);
        }

        airport.GenerateAtis(commonData);

        if (commonData.LockRunwayRegeneration.Value) { EventLogger.Log("[ATIS] Runway changes locked", false); }

        EventLogger.Log($"[ATIS] METAR updated to {airport.metar ?? "No Metar Available"} at {airport.icaoId}", true);
        EventLogger.Log($"[ATIS] ATIS text updated to {airport.atis.text} at {airport.icaoId}", true);
        EventLogger.Log($"[ATIS] ATIS spoken updated to {airport.atis.speak} at {airport.icaoId}", true);

        // This is reached only after a regeneration; the early yield break skips it.
        instance.SetNewAtisReady();

        yield break;        
    }

    void DefineAtisValue()
    {
        // The entry is chosen by its position in the alphabet's enumeration order, so that order
        // decides which letter follows which.
        airport.atisInformationPhonetic = phoneticAlphabet.Alphabet.ElementAt(airport.atisInformationIndex).Value;
        airport.atisInformationLetter = phoneticAlphabet.Alphabet.ElementAt(airport.atisInformationIndex).Key;

        // Sim zulu seconds of day are shown as hours and minutes, e.g. 45296 s gives "12:34".
        airport.atisInformationTime = System.TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");
    }

}

using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Answers onDownloadMetarForAirport: fetches the airport's current METAR from the service gateway,
/// stores it on the airport ("FAILED" when none could be had) and then clears metarUpdating, which
/// the requesting coroutines wait on.
/// </summary>
public class MetarDownloader : MonoBehaviour
{
    [SerializeField] private AirportEvent onDownloadMetarForAirport;

    private void OnEnable()
    {
        onDownloadMetarForAirport.OnEvent += DownloadMetar;
    }

    private void OnDisable()
    {
        onDownloadMetarForAirport.OnEvent -= DownloadMetar;
    }

    public void DownloadMetar(Airport airport)
    {
        if (airport == null) { return; }
        airport.metarUpdating = true;
        StartCoroutine(DownloadMetarAsync(airport));
    }

    private IEnumerator DownloadMetarAsync(Airport airport)
    {
        string icao = airport.icaoId.ToUpperInvariant();
        using (UnityWebRequest request = UnityWebRequest.Get(ServerDirectory.ServerUrl.TrimEnd('/') + "/metar?ids=" + icao))
        {
            yield return request.SendWebRequest();

            string metar = "FAILED";
            if (request.result == UnityWebRequest.Result.Success && request.downloadHandler.text != null)
            {
                // One report a line, station first; the line for this station is kept.
                foreach (string line in request.downloadHandler.text.Split('\n'))
                {
                    if (line.Trim().StartsWith(icao + " ")) { metar = line.Trim(); break; }
                }
            }
            else
            {
                EventLogger.Log($"[METAR] {icao} download failed: {request.error}", true);
            }

            airport.metar = metar;
            airport.metarUpdating = false;
        }
    }
}

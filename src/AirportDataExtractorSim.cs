/*
 * Loads airport definitions from generated JSON files and prepares them for AirportData. Every
 * load path runs the same sequence: deserialize, clean the comm list, apply the FAA override (ICAO
 * id and area code "K"), set area code and region, then fill magnetic declination and field
 * elevation from the local database through AirportDataExtractorLocal. LoadAirportsAsync asks the
 * sim for facility data, then its coroutine waits for the data to be ready, for the file to appear
 * within 60 s, and for an exclusive open to succeed, before parsing on a worker task.
 * LoadAirportFromLocalJsonAsync instead reads an editor player file, falling back to a traffic
 * file, synchronously.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

public class AirportDataExtractorSim
{
    /// <summary>
    /// Measured in real time from when facility data is reported ready, not from the request.
    /// </summary>
    private const float fileAppearTimeoutSeconds = 60f;

    public void ExtractAirpotDataFromFile(string icao, string faa, AirportData airportData, bool fromLocalFile)
    {
        System.Text.StringBuilder pathBuilder = new System.Text.StringBuilder();
        if (fromLocalFile)
        {
            pathBuilder.Append($"{Constants.assetsPath}/Editor/StreamingAirports/GeneratedAirports/");
        }
        else
        {
            pathBuilder.Append(Constants.generatedJsonAiportPath);
        }

        // The FAA id, when given, names the file instead of the ICAO id, upper-cased, e.g. faa
        // "jfk" gives JFK.json.
        pathBuilder.Append($"{(string.IsNullOrEmpty(faa) ? icao.ToUpper() : faa.ToUpper())}.json");

        // A missing file is logged and nothing is added to airportData.
        if (!File.Exists(pathBuilder.ToString()))
        {
            EventLogger.Log($"[Airport] The file requested {pathBuilder} does not exist, can't load it", true);
            return;
        }

        Airport airport = JsonConvert.DeserializeObject<Airport>(File.ReadAllText(pathBuilder.ToString()));
        // This runs before the FAA override, so the NZ/Y prefix check for AWOS stations sees the
        // icaoId read from the JSON.
        NormalizeImportedComms(airport);

        if (!string.IsNullOrEmpty(faa))
        {
            airport.icaoId = icao;
            airport.areaCode = "K";
        }
        // Runs after the override so it sees the replaced icaoId and areaCode; the two database
        // lookups that follow are also keyed on the final icaoId.
        airport.SetAreaCodeAndRegion();
        SetMagneticDeclination(airport);
        SetFieldElevation(airport);
        airportData.AddAirport(airport);
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt never shifts an entry that has not been visited yet. It
    /// drops entries that are null, have an empty or non-numeric value, or have neither a
    /// recognised type string nor a defined enum value. Survivors get a trimmed, normalized
    /// frequency string.
    /// </summary>
    private static void NormalizeImportedComms(Airport airport)
    {
        if (airport == null || airport.comms == null) return;

        for (int i = airport.comms.Count - 1; i >= 0; i--)
        {
            CommDetails comm = airport.comms[i];
            if (comm == null || string.IsNullOrEmpty(comm.commValue) || !float.TryParse(comm.commValue, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                airport.comms.RemoveAt(i);
                continue;
            }

            comm.commValue = FrequencyChannel.NormalizeTruncatedName(StringUtilities.TrimFrequency(comm.commValue));

            // A recognised type string overrides whatever frequency enum value was deserialized.
            Frequency? parsedFrequencyType = MapFrequencyTypeString(comm.frequencyTypeAsString);
            if (parsedFrequencyType.HasValue)
            {
                comm.frequency = parsedFrequencyType.Value;
            }
            else if (!Enum.IsDefined(typeof(Frequency), comm.frequency))
            {
                airport.comms.RemoveAt(i);
                continue;
            }

            // AWOS entries with no station type get "AWI" for NZ-prefixed ids and "AWS" for
            // Y-prefixed ids; every other prefix is left empty.
            if (comm.frequency == Frequency.AWOS && string.IsNullOrEmpty(comm.automatedStationType))
            {
                string icao = airport.icaoId ?? string.Empty;
                if (icao.StartsWith("NZ"))
                {
                    comm.automatedStationType = "AWI";
                }
                else if (icao.StartsWith("Y"))
                {
                    comm.automatedStationType = "AWS";
                }
            }
        }
    }

    /// <summary>
    /// Matching ignores case, and a null string reaches the default branch through the
    /// null-conditional. Several source names collapse to one enum value, e.g. CTAF and MULTICOM
    /// both map to UNICOM.
    /// </summary>
    private static Frequency? MapFrequencyTypeString(string typeString)
    {
        switch (typeString?.ToUpperInvariant())
        {
            case "ATIS":
                return Frequency.ATIS;
            case "MULTICOM":
            case "UNICOM":
            case "CTAF":
                return Frequency.UNICOM;
            case "GROUND":
                return Frequency.Ground;
            case "TOWER":
                return Frequency.Tower;
            case "CLEARANCE":
                return Frequency.Clearance;
            case "APPROACH":
            case "DEPARTURE":
                return Frequency.ApproachDeparture;
            case "CENTER":
                return Frequency.Center;
            case "FSS":
                return Frequency.FlightService;
            case "AWOS":
            case "ASOS":
                return Frequency.AWOS;
            default:
                return null;
        }
    }

    private static void SetMagneticDeclination(Airport airport)
    {
        if (AirportDataExtractorLocal.TryGetAirportMagVar(airport.icaoId, out float magVar))
        {
            // The database value is rounded and its sign flipped, e.g. mag_var 12.6 gives -13.
            airport.magneticDeclination = -Mathf.RoundToInt(magVar);
        }
        else
        {
            // Without a database row, it falls back to the JSON's magneticVariation, truncated to
            // an int.
            airport.magneticDeclination = PositionUtilities.CalculateMagneticDeclination(
                360,
                (int)airport.magneticVariation);
        }
    }

    private static void SetFieldElevation(Airport airport)
    {
        // The JSON elevation is kept unless the database has a non-null altitude for this id.
        if (AirportDataExtractorLocal.TryGetAirportElevation(airport.icaoId, out int elevationFeet))
        {
            airport.elevationFeet = elevationFeet;
        }
    }

    /// <summary>
    /// Streams the file through a JsonTextReader and opens it with FileShare.Read, so other readers
    /// are not blocked. Every failure, including a null deserialize result, is logged and returns
    /// null.
    /// </summary>
    public Airport ExtractTrafficAirportDataFromFile(string icao, string faa, string jsonPath)
    {
        try
        {
            using (var stream = new FileStream(jsonPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var streamReader = new StreamReader(stream))
            using (var reader = new JsonTextReader(streamReader))
            {
                Airport airport = JsonSerializer.CreateDefault().Deserialize<Airport>(reader);

                if (airport == null)
                {
                    EventLogger.LogError($"Failed to load airport data from JSON file: {icao}");
                    return null;
                }

                NormalizeImportedComms(airport);

                if (!string.IsNullOrEmpty(faa))
                {
                    airport.icaoId = icao;
                    airport.areaCode = "K";
                }

                airport.SetAreaCodeAndRegion();
                SetMagneticDeclination(airport);
                SetFieldElevation(airport);

                return airport;
            }
        }
        catch (FileNotFoundException)
        {
            EventLogger.LogError($"JSON file not found: {jsonPath}");
        }
        catch (JsonException jsonException)
        {
            EventLogger.LogError($"JSON parsing error for file {jsonPath}: {jsonException.Message}");
        }
        catch (IOException ioException)
        {
            EventLogger.LogError($"File access error for {jsonPath}: {ioException.Message}");
        }
        catch (Exception generalException)
        {
            EventLogger.LogError($"Unexpected error while processing file {jsonPath}: {generalException.Message}");
        }

        return null;
    }


    IEnumerator ExtractAirportData(string icao, string faa, AirportData airportData, bool loadFromFile)
    {
        // Polls once per frame until the sim reports facility data ready.
        while (!Singleton<ServerCommunicator>.main.IsFacilityDataReady())
        {
            yield return null;
        }

        if (Singleton<ServerCommunicator>.main.loadRawfileOnly)
        {
            // In raw-file-only mode there is an extra fixed 5 s delay before the file is read.
            yield return new WaitForSeconds(5f);
        }

        if (loadFromFile)
        {
            // The local-file path loads synchronously on the main thread and skips the wait and
            // retry logic below.
            ExtractAirpotDataFromFile(icao, faa, airportData, loadFromFile);
            yield break;
        }

        string filePath = Constants.generatedJsonAiportPath + string.Format("{0}.json", string.IsNullOrEmpty(faa) ? icao.ToUpper() : faa.ToUpper());

        // realtimeSinceStartup ignores time scale, so pausing or slowing the game does not stretch
        // the 60 s limit.
        float fileDeadline = Time.realtimeSinceStartup + fileAppearTimeoutSeconds;
        while (!File.Exists(filePath))
        {
            if (Time.realtimeSinceStartup > fileDeadline)
            {
                EventLogger.Log($"[Airport] The file requested {filePath} did not appear within {fileAppearTimeoutSeconds}s of FacilitiesDataReady, can't load it", true);
                yield break;
            }
            yield return null;
        }

        bool fileReady = false;
        int retries = 0;
        while (!fileReady && retries < 10)
        {
            try
            {
                // An open with FileShare.None succeeds only when no other handle holds the file,
                // which shows that the writer has released it.
                using (File.Open(filePath, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None))
                {
                    fileReady = true;
                }
            }
            catch
            {
                // Any open failure counts as a retry; there are at most 10 attempts spaced 0.5 s
                // apart.
                retries++;
            }
            if (!fileReady)
            {
                yield return new WaitForSeconds(0.5f);
            }
        }
        if (!fileReady)
        {
            EventLogger.Log($"[Airport] Failed to access {filePath} after {10} retries due to sharing violations.", true);
            yield break;
        }

        // Parsing and the database lookups run on a thread-pool task; only AddAirport below runs
        // back on the coroutine.
        Task<Airport> loadTask = Task.Run(() =>
        {
            return ExtractPlayerAirportFromFile(icao, faa, filePath);
        });


        while (!loadTask.IsCompleted)
        {
            yield return null;
        }

        // The loop above waited for completion, so reading Result does not block.
        // ExtractPlayerAirportFromFile catches all its exceptions, so a failed load arrives here
        // as null.
        Airport airport = loadTask.Result;
        if (airport == null) yield break;
        airportData.AddAirport(airport);
    }

    /// <summary>
    /// Has no separate FileNotFoundException clause, so a missing file is reported through the
    /// IOException clause.
    /// </summary>
    private Airport ExtractPlayerAirportFromFile(string icao, string faa, string jsonPath)
    {
        try
        {
            using (var stream = new FileStream(jsonPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var streamReader = new StreamReader(stream))
            using (var reader = new JsonTextReader(streamReader))
            {
                Airport airport = JsonSerializer.CreateDefault().Deserialize<Airport>(reader);

                if (airport == null)
                {
                    EventLogger.LogError($"Failed to load airport data from JSON file: {icao}");
                    return null;
                }

                NormalizeImportedComms(airport);

                if (!string.IsNullOrEmpty(faa))
                {
                    airport.icaoId = icao;          // keep the ICAO id
                    airport.areaCode = "K";        // US region
                }
                airport.SetAreaCodeAndRegion();
                SetMagneticDeclination(airport);
                SetFieldElevation(airport);

                return airport;
            }
        }
        catch (JsonException jsonException)
        {
            EventLogger.LogError($"JSON parsing error for file {jsonPath}: {jsonException.Message}");
        }
        catch (IOException ioException)
        {
            EventLogger.LogError($"File access error for {jsonPath}: {ioException.Message}");
        }
        catch (Exception generalException)
        {
            EventLogger.LogError($"Unexpected error while processing file {jsonPath}: {generalException.Message}");
        }

        return null;
    }
    /// <summary>
    /// Does nothing unless the sim is connected. The request uses the FAA id when present, and the
    /// nested coroutine is driven to completion by yielding it.
    /// </summary>
    public IEnumerator LoadAirportsAsync(string icao, string faa, AirportData airportData, bool loadFromFile)
    {
        if (!Singleton<ServerCommunicator>.main.IsSimConnected)
        {
            yield break;
        }

        EventLogger.Log($"[Airport] Requesting facility data from sim for icao code: {icao}", false);
        Singleton<ServerCommunicator>.main.RequestFacilityData(string.IsNullOrEmpty(faa) ? icao : faa);
        yield return ExtractAirportData(icao, faa, airportData, loadFromFile);
    }


    // this is used for testing the local json airport files
    IEnumerator ExtractFacilityTestAirportData(string icao, AirportData airportData)
    {
        // The player file from the editor folder is preferred. There is no FAA override on this
        // path, so the id is used as given for both file names.
        string playerJson = Constants.assetsPath + "/Editor/StreamingAirports/GeneratedAirports/" + icao.ToUpper() + ".json";
        // fall back to the traffic airport file when no player airport file exists
        string trafficJson = Constants.generatedJsonTrafficAiportPath + icao.ToUpper() + ".traffic.json";
        bool playerFile = File.Exists(playerJson);
        string filePath = playerFile ? playerJson : trafficJson;

        if (!File.Exists(filePath))
        {
            EventLogger.Log($"[Airport] {icao}: no offline definition — checked {playerJson} and {trafficJson}", true);
            yield break;
        }

        EventLogger.Log($"[Airport] {filePath}", false);
        Airport airport = JsonConvert.DeserializeObject<Airport>(File.ReadAllText(filePath));
        if (!playerFile)
        {
            // a traffic airport file has runways, procedures and comms but no gates or taxi network
            EventLogger.Log($"[Airport] {icao}: loaded the TRAFFIC definition (no player airport shipped) — runways/procedures/comms only, NO gates or taxi network",
                true);
        }
        NormalizeImportedComms(airport);

        // Uses the same post-processing as the other loaders, minus the FAA override.
        airport.SetAreaCodeAndRegion();
        SetMagneticDeclination(airport);
        SetFieldElevation(airport);

        airportData.AddAirport(airport);
        // Adding happens before this yield, so the airport is available once the caller resumes.
        yield return null;
    }

    /*
     * Loads an airport from the local json airport files
     */
    public IEnumerator LoadAirportFromLocalJsonAsync(string icao, AirportData airportData)
    {
        // Checks IsConnected rather than IsSimConnected, and sends no facility request, since the
        // data comes from local files.
        if (!Singleton<ServerCommunicator>.main.IsConnected) yield break;

        yield return ExtractFacilityTestAirportData(icao, airportData);
    }


}

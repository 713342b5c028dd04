using System.Collections;
using System.IO;
using System.Diagnostics;
using UnityEngine;
using System.Threading.Tasks;
using UnityEngine.Networking;
using System;
using UnityEngine.Audio;
using System.Collections.Generic;

// Note "MonoBehaviour" is a base class used for components which can be assigned to game objects
public class AtisSpeechEngine : MonoBehaviour
{
    // SerializeField will make the private variables public in the editor
    [SerializeField] bool isProxy;
    /// <summary>
    /// Plays the loaded broadcast clip. Its volume is set every frame from distance and altitude.
    /// </summary>
    [SerializeField] AudioSource atisSource;
    /// <summary>
    /// Static loop that plays under the broadcast. Its volume rises with distance, between 0.05 and
    /// 0.2.
    /// </summary>
    [SerializeField] AudioSource staticSource;
    [SerializeField] CommonData commonData;
    [SerializeField] BoolValue atisPlaying;
    [SerializeField] TransmissionValue transmittionTarget;
    [SerializeField] AudioMixerGroup comm1AtisGroup;
    [SerializeField] AudioMixerGroup comm2AtisGroup;
    [SerializeField] AutomatedAtisAirportsData automatedAtisAirportData;
    [SerializeField] SpeechEngine.SpeechGenerator speechGenerator;
    /// <summary>
    /// The only loaded clip. LoadAudioClip destroys the old one before loading the next, so a new
    /// load drops the clip that is playing.
    /// </summary>
    AudioClip clip;
    /// <summary>
    /// Indicates whether the ATIS is currently playing or not.
    /// </summary>
    public bool IsPlayingAtis { get; private set; }
    // Stable per-airport voice assignments for ATIS playback.
    static readonly Dictionary<string, ControllerVoices.ControllerCharacter> atisCharacterByIcao = new();

    /// <summary>
    /// Pick the TransmissionValue type for a comm:
    ///   • Non-AWOS comm or no comm → Atis.
    ///   • AWOS station by its automated station type:
    ///       ASOS → Asos, AWS → Awis, AWI → Awib, AWOS → Awos.
    ///   • AWOS station with unknown/empty type
    ///       — fall back to the comm name: if "ASOS" appears in comm.commName → Asos, otherwise Awos.
    /// </summary>
    public static TransmissionValue.TransmissionType ResolveBroadcastType(CommDetails comm)
    {
        // A null comm, or any comm that is not AWOS, gives Atis.
        if (comm == null || comm.frequency != Frequency.AWOS)
        {
            return TransmissionValue.TransmissionType.Atis;
        }

        // The type match is exact and case-sensitive. Any other value, including null or empty,
        // falls through to the name check.
        switch (comm.automatedStationType)
        {
            case "ASOS":
                return TransmissionValue.TransmissionType.Asos;
            case "AWS":
                return TransmissionValue.TransmissionType.Awis;
            case "AWI":
                return TransmissionValue.TransmissionType.Awib;
            case "AWOS":
                return TransmissionValue.TransmissionType.Awos;
        }

        // Name fallback, ignoring case: "Asos Station" gives Asos, and a null name gives Awos.
        return comm.commName != null &&
            comm.commName.IndexOf("ASOS", StringComparison.OrdinalIgnoreCase) >= 0
            ? TransmissionValue.TransmissionType.Asos : TransmissionValue.TransmissionType.Awos;
    }

    /// <summary>
    /// Runs as a coroutine on this component, so StopAtis or disabling the object cancels it
    /// partway through.
    /// </summary>
    public void GenerateAtis(string airportIcao, WorldCoordinate worldCoord, CommonData commonData, bool playOnComplete=true, TransmissionValue.TransmissionType broadcastType = TransmissionValue.TransmissionType.Atis)
    {
        // Start a coroutine which awaits the generateAtisAsync function
        _ = StartCoroutine(GenerateAtisAsync(airportIcao, worldCoord, commonData, playOnComplete, broadcastType));
    }
    IEnumerator GenerateAtisAsync(string airportIcao, WorldCoordinate worldCoord, CommonData commonData, bool playOnComplete, TransmissionValue.TransmissionType broadcastType)
    {
        // Anything other than an AWOS-side type falls back to Atis.
        if (broadcastType != TransmissionValue.TransmissionType.Awos
            && broadcastType != TransmissionValue.TransmissionType.Asos
            && broadcastType != TransmissionValue.TransmissionType.Awis
            && broadcastType != TransmissionValue.TransmissionType.Awib)
        {
            broadcastType = TransmissionValue.TransmissionType.Atis;
        }
        // Every type other than Atis counts as AWOS-side and goes through the DecTalk path below.
        var isAwos = broadcastType != TransmissionValue.TransmissionType.Atis;   // any AWOS-side type uses AWOS generation
        var isBroadcast = broadcastType == TransmissionValue.TransmissionType.Awis
            || broadcastType == TransmissionValue.TransmissionType.Awib;          // AWIS/AWIB generate in broadcast mode

        // Not playing until the new broadcast starts
        IsPlayingAtis = false;
        // Airports that are not loaded are skipped quietly, before any state is touched apart from
        // IsPlayingAtis.
        if (!commonData.AirportData.ReturnHasAirportLoaded(airportIcao))
            yield break;
        // Update and get the details for the airport we are going to broadcast
        Airport targetAirport = commonData.AirportData.ReturnAirportByIcao(airportIcao);
        String atisSpeakIn = null;

        // A generation exception is logged. The speak text then stays null, so the empty check
        // below ends the coroutine.
        try
        {
            // Without an information time, use the sim zulu time of day.
            if (string.IsNullOrEmpty(targetAirport.atisInformationTime))
                targetAirport.atisInformationTime = TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");

            if (isAwos)
                targetAirport.GenerateAwos(commonData, isBroadcast);
            else
                targetAirport.GenerateAtis(commonData);

            // Awos/Asos/Awis/Awib read the airport's current AWOS; Atis reads the regular ATIS.
            atisSpeakIn = isAwos ? targetAirport.awos.speak : targetAirport.atis.speak;
        }
        catch (Exception e)
        {
            EventLogger.Log($"[ATISVoice] {airportIcao} broadcast generation failed ({e.Message}) - skipping playback", true);
        }

        // Also ends the coroutine when generation succeeded but produced empty text.
        if (string.IsNullOrEmpty(atisSpeakIn))
            yield break; // ATIS not properly created, stop

        // An AWOS that had to be fabricated without a METAR/TAF retries (every 5 s) and
        // swaps in the real broadcast once a source arrives.
        if (isAwos && targetAirport.awosGeneratedWithoutSource)
            StartCoroutine(RegenerateAwosWhenSourceArrives(airportIcao, worldCoord, commonData, playOnComplete, broadcastType));

        // Only created when nothing was assigned in the editor. A fresh value here is not shared
        // with any other listener.
        if (transmittionTarget == null)
            transmittionTarget = new TransmissionValue();
        // The proxy instance always reports com2 and the main instance com1. Update uses the same
        // split.
        transmittionTarget.SetValue(broadcastType, isProxy ? SpeechEngine.RadioChannel.Com2 : SpeechEngine.RadioChannel.Com1);

        // Wait until previous file has finished playing
        while (commonData.LockSpeechFile.Value)
            yield return null;

        // Then delete the file
        yield return TryDeleteAtisClip();

        // Both engines write to fixed shared paths, so only one generation can own each file at a
        // time.
        string path;

        // Load speech from Decktalk if this is one of a selection of airpots which do not have a piper models
        if (isAwos || automatedAtisAirportData.AutomatedAtisAirports.Contains(airportIcao))
        {
            path = Constants.generatedWavPath;
            // The external process runs in the background. The waits below poll every frame and
            // have no timeout, so a failed generator hangs this coroutine.
            GenerateDecTalkAtis(atisSpeakIn);

            // Wait until the file exists and can be loaded
            while (!File.Exists(path))
                yield return null;

            while (!FileUtilities.IsFileReady(path))
                yield return null;

            LoadAudioClip(path, AudioType.WAV);
        }
        else // Otherwise speech file from the controller voice
        {
            // Get a voice character for this ATIS station (regular ATIS only — AWOS uses the decktalk path above)
            ControllerVoices.ControllerCharacter localVoiceCharacter;
            // An ATC instance's voice wins and is not cached. The cache is used only when the
            // airport has no instance.
            if (targetAirport.airportInstance != null)
            {
                // Use the voice from the ATC instance if available
                localVoiceCharacter = targetAirport.airportInstance.AtisCharacter;
            }
            else if (!atisCharacterByIcao.TryGetValue(targetAirport.icaoId, out localVoiceCharacter))
            {
                // Generate a new voice, cache it by ICAO so regenerations keep the same voice.
                localVoiceCharacter = commonData.OnControllerVoiceRequest.Invoke(targetAirport.areaCode, worldCoord, targetAirport.icaoId);
                // A null voice is not cached, so the next regeneration asks for a voice again.
                if (localVoiceCharacter != null)
                    atisCharacterByIcao[targetAirport.icaoId] = localVoiceCharacter;
            }
            if (localVoiceCharacter == null)
            {
                EventLogger.Log($"[ATISVoice] No voice character resolved for {airportIcao} ATIS — skipping playback", true);
                yield break;
            }
            var voiceId = localVoiceCharacter.LocalVoiceIndex;
            // Synthesize the transmission to the speech output path.
            path = Constants.generatedSpeechPath;
            // Written to generatedSpeechPath. The loop below also accepts a WAV at
            // generatedSpeechPathWav, since either file may appear.
            var naSpeechTransmission = new SpeechEngine.SpeechTransmission(new TextSpeakPhrase(atisSpeakIn), SpeechEngine.SpeechTransmission.TransmissionType.ATIS, localVoiceCharacter, voiceId, UI.TransmissionLogType.ATC, 2, worldCoord, 30f, true, null, false, false, path);
            EventLogger.Log("[ATISVoice] GenerateATISAsync", false);
            if (isProxy && speechGenerator)
                speechGenerator.InvokeSpeechAudio(naSpeechTransmission);
            else
                commonData.OnGenerateSpeechRequest?.Invoke(naSpeechTransmission);

            // Wait until we have a file we can load
            while (!FileUtilities.IsFileReady(Constants.generatedSpeechPathWav) && !FileUtilities.IsFileReady(Constants.generatedSpeechPath))
                yield return null;

            // WAV is checked first, so when both files are ready the WAV is loaded.
            if (FileUtilities.IsFileReady(Constants.generatedSpeechPathWav))
                path = Constants.generatedSpeechPathWav;
            else
                path = Constants.generatedSpeechPath;

            LoadAudioClip(path, path == Constants.generatedSpeechPathWav ? AudioType.WAV : AudioType.MPEG);
        }

        //Wait until we have loaded the clip
        while (clip == null)
            yield return null;

        // The clip waited for above is not played when playOnComplete is false. It stays loaded
        // until the next load or StopAtis.
        if (playOnComplete)
        {
            // The first pass starts at a random offset so the broadcast sounds already in
            // progress. Later loops restart at 0.
            _ = StartCoroutine(PlayAtisAsync(targetAirport, true));
        }
    }

    /// <summary>
    /// Starts the DecTalk generator, which writes generatedWavPath. The call neither waits for nor
    /// disposes the process.
    /// </summary>
    public void GenerateDecTalkAtis(string msg)
    {
        // Quotes and backslashes would break out of the quoted argument
        var safeMsg = (msg ?? string.Empty).Replace("\\", string.Empty).Replace("\"", string.Empty);
        // Example: msg `say "hi"` becomes the arguments -w "<wav path>" "say hi".
        var decTalkPlaceholderString = "-w \"" + Constants.generatedWavPath + "\" \"" + safeMsg + "\"";
        var process = new Process();
        // Configure the process using the StartInfo properties.
        process.StartInfo.FileName = Path.Combine(Application.streamingAssetsPath, "AtisGenerator", "generateATIS.exe");
        process.StartInfo.WorkingDirectory = Path.Combine(Application.streamingAssetsPath, @"AtisGenerator");
        process.StartInfo.Arguments = decTalkPlaceholderString;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = false;
        process.StartInfo.CreateNoWindow = true;
        process.Start();
    }

    /// <summary>
    /// Started when GenerateAtisAsync generated an AWOS whose METAR/TAF source was
    /// unavailable: polls every 5 s for the airport's sources and, once ready,
    /// re-runs the generation in place with the real broadcast.
    /// </summary>
    private IEnumerator RegenerateAwosWhenSourceArrives(string airportIcao, WorldCoordinate worldCoord, CommonData commonData, bool playOnComplete, TransmissionValue.TransmissionType broadcastType)
    {
        Airport airport;
        // Polls every 5 s with no attempt limit. It stops only when the source is usable, the
        // airport is gone, or coroutines are stopped.
        do
        {
            yield return new WaitForSeconds(5f);
            airport = commonData.AirportData.ReturnAirportByIcao(airportIcao);
            if (airport == null)
                yield break; // airport slot gone (aircraft recreated)
        }
        while (!airport.HasUsableAwosSource(commonData));

        // Starts a full regeneration, which deletes and replaces the current clip and restarts
        // playback if requested.
        GenerateAtis(airportIcao, worldCoord, commonData, playOnComplete, broadcastType);
    }

    /// <summary>
    /// Stops the ATIS audio, any speech generation, and all audio coroutines.
    /// Also resets the playback state.
    /// </summary>
    public void StopAtis()
    {
        // The order matters: generation is stopped and coroutines killed before the sources stop
        // and the clip is destroyed. Otherwise a running loop could replay a destroyed clip.
        IsPlayingAtis = false;

        // Stop any in-progress speech generation
        if (isProxy && speechGenerator)
            speechGenerator.StopSpeechAudio();
        else if (!isProxy)
            atisPlaying.SetValue(false);

            // This also cancels pending AWOS retries and the replay loop.
            StopAllCoroutines();
        atisSource.Stop();
        staticSource.Stop();

        // The clip is detached from the source before Destroy so the source never holds a
        // destroyed clip.
        if (clip != null)
        {
            atisSource.clip = null;
            Destroy(clip);
            clip = null;
        }
    }

    /// <summary>
    /// Deletes the generated ATIS and speech clips, waiting until each one is gone.
    /// </summary>
    private IEnumerator TryDeleteAtisClip()
    {
        // Delete the ATIS clip
        var path = Constants.generatedWavPath;
        // A locked file is not deleted, and the wait below then spins each frame until whoever
        // holds it deletes it.
        if (File.Exists(path) && CanDeleteFile(path))
            File.Delete(path);



        while (File.Exists(path))
            yield return null;

        // Delete the AI Voice clip
        path = Constants.generatedSpeechPath;

        if (File.Exists(path) && CanDeleteFile(path))
            File.Delete(path);


        while (File.Exists(path))
            yield return null;

        // Delete the AI Voice clip
        path = Constants.generatedSpeechPathWav;

        if (File.Exists(path) && CanDeleteFile(path))
            File.Delete(path);


        while (File.Exists(path))
            yield return null;
    }

    /// <summary>
    /// Probes for an exclusive ReadWrite open. Any holder, including the audio loader, makes this
    /// false. Missing files are filtered out by the callers first.
    /// </summary>
    private bool CanDeleteFile(string path)
    {
        try
        {
            // Try to open with write access and no sharing
            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                return true; // We could open it, so we can delete it
            }
        }
        catch (IOException)
        {
            return false; // File is locked or in use
        }
    }

    /// <summary>
    /// Loops forever: plays, fades while playing, pauses 3 s, then calls itself again.
    /// </summary>
    IEnumerator PlayAtisAsync(Airport targetAirport, bool startAtRandomTime)
    {
        // Reset audio sources and play static noise
        if (!atisSource.isPlaying)
        {
            // Static is restarted with a one-frame gap so it begins cleanly with the new clip.
            staticSource.Stop();
            yield return null;
            staticSource.Play();

            // Set and play atis
            atisSource.clip = clip;
            // The clip can be destroyed during the yield above. In that case playback stops and
            // the loop ends.
            if (clip == null)
                yield break;

            // Pitch shift the ATIS audio by -2% to give the feel it is recorded off a real nav radio
            atisSource.pitch = 0.98f;

            if (startAtRandomTime)
                atisSource.time = UnityEngine.Random.Range(0, clip.length);
            else
                atisSource.time = 0;

            atisSource.Play();

            // Mark the ATIS as playing
            IsPlayingAtis = true;
            if (isProxy == false)
                atisPlaying.SetValue(true);
        }

        while (atisSource.isPlaying)
        {
            float distance = TransformUtilities.WorldCoordDistanceMilesFloat(targetAirport.WorldCoord, commonData.PlayerData.PlayerWorldCoord);
            float agl = commonData.PlayerData.pressureAltitude - commonData.PlayerData.groundAltitude;
            // Radio horizon: 1.23 × √(AGL ft) miles. At 10,000 ft AGL that is 123 mi, so the 150
            // mi floor applies. At 40,000 ft it is about 246 mi.
            float fullSignalRange = 1.23f * Mathf.Sqrt(Mathf.Max(0f, agl));
            float maxRange = Mathf.Max(150f, fullSignalRange);

            // ATIS goes full at 100 miles and drops to 5% by maxRange (altitude dependent)
            float atisVolume = distance <= 100f ? 1f
                : Mathf.Lerp(1f, 0.05f, (distance - 100f) / (maxRange - 100f));
            atisSource.volume = Mathf.Clamp(atisVolume, 0.05f, 1f);

            // Static starts gradually at 100 miles — faint hiss that thickens with distance
            float staticVolume = distance <= 100f ? 0.05f
                : Mathf.Lerp(0.05f, 0.2f, (distance - 100f) / (maxRange - 100f));
            staticSource.volume = Mathf.Clamp(staticVolume, 0.05f, 0.2f);

            yield return null;
        }


        // Gap between repeats of the recording.
        yield return new WaitForSeconds(3);

        _ = StartCoroutine(PlayAtisAsync(targetAirport, false));
    }

    /// <summary>
    /// The clip is cleared right away, so the wait in GenerateAtisAsync blocks until this finishes.
    /// A failed load leaves clip null and that wait never ends.
    /// </summary>
    private async void LoadAudioClip(string audioPath, AudioType audioType)
    {
        if (clip != null)
        {
            if (atisSource.clip == clip)
                atisSource.clip = null;
            Destroy(clip);
        }
        clip = null;
        using var www = UnityWebRequestMultimedia.GetAudioClip(audioPath, audioType);
        www.SendWebRequest();

        // Polled on async delays instead of a coroutine. Task.Delay continuations return to
        // Unity's main thread through its synchronization context.
        while (!www.isDone)
            await Task.Delay(5);

        while (www.result == UnityWebRequest.Result.InProgress)
            await Task.Delay(5);

        if (www.result != UnityWebRequest.Result.Success)
        {
            EventLogger.LogError(www.error ?? "");
            return;
        }
        else
        {
            clip = DownloadHandlerAudioClip.GetContent(www);
        }

    }

    void Update()
    {
        // Per-side ATIS receive: Comm1/2On plus Comm1/2Receive; mixer is hard-clamped to -80 dB ("mute") when off.
        string exposedParam = isProxy ? "Comm2Atis_Volume" : "Comm1Atis_Volume";
        var atisGroup = isProxy ? comm2AtisGroup : comm1AtisGroup;

        // Without cockpit radio controls the mixer sits at +1 dB, regardless of the radio
        // switches.
        if (!commonData.CockpitRadioControls.Value)
        {
            atisGroup.audioMixer.SetFloat(exposedParam, 1f);
            return;
        }

        bool sideOn = isProxy ? commonData.PlayerData.comm2On && commonData.PlayerData.comm2Receive
                              : commonData.PlayerData.comm1On && commonData.PlayerData.comm1Receive;
        if (!sideOn)
        {
            // -80 dB is the mixer's practical silence.
            atisGroup.audioMixer.SetFloat(exposedParam, -80f);
            return;
        }

        float rawVol = Mathf.Clamp01(isProxy ? commonData.PlayerData.comm2Vol : commonData.PlayerData.comm1Vol);
        float biasedVol = commonData.RadioVolumeBias.Evaluate(rawVol);
        // The bias curve maps knob 0..1 onto -50..+1 dB. A biased 0.5 gives -24.5 dB.
        float targetDb = Mathf.Lerp(-50f, 1f, biasedVol);
        atisGroup.audioMixer.SetFloat(exposedParam, targetDb);
    }

    /// <summary>
    /// Runs during the app quit process.
    /// Deletes the generated ATIS clips.
    /// </summary>
    private void OnApplicationQuit()
    {
        // Skip when quitting is blocked
        if (ApplicationQuitGuard.QuitBlocked)
            return;

        // Prevent a big list of un-deleted files piling up when running multiple instances
        StartCoroutine(TryDeleteAtisClip());
    }
}

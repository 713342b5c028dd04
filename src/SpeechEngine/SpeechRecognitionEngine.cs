/*
 * Records push-to-talk speech from the selected microphone and turns it into a TranscriptionResult
 * posted to speechTranscription. A press starts a looping 100-second mic clip, plays it through
 * micRecognition so Update can meter its level, and tries to open a WebSocket streaming session
 * that Update feeds with new mic frames. On release, the streaming path finalizes that session,
 * while the fallback path trims, normalizes and encodes the clip as WAV and POSTs it over HTTP.
 * Both paths run the transcript through an LLM correction task and a table parser before
 * CompleteTranscription records telemetry and posts. The cancellationRequested flag, currentSample
 * and e2eStopwatch are shared by all these coroutines.
 */
using RalroFen;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using UI;
using UnityEngine;
using UnityEngine.Networking;

namespace SpeechEngine
{
    public class SpeechRecognitionEngine : Singleton<SpeechRecognitionEngine>
    {
        [SerializeField] private SpeechConversionTable transcriptionErrorConverter;
        [SerializeField] private SpeechTranscription speechTranscription;

        [SerializeField] private VoidEvent onDisableMicrophone;
        [SerializeField] private BoolEvent onPushToTalk;

        [SerializeField] private AudioSource micRecognition;
        [SerializeField] private StringValue micInputSelection;

        [SerializeField] private CommonData commonData;
        [SerializeField] private BoolValue isRunningMicTest;

        [SerializeField] private BoolValue awaitingTranscription;
        [SerializeField] private BoolValue micDisabledState;

        [SerializeField] private VoiceQualityValue voiceQuality;

        [SerializeField] private AudioSource debugSpeechPlayback;

        /// <summary>
        /// Latched: set true on the first metered frame above the level threshold and cleared only
        /// by StartListening, so it answers whether the hold had any speech at all.
        /// </summary>
        public bool MicHasDetectedInput { get; private set; }
        /// <summary>
        /// Live counterpart of MicHasDetectedInput: true only while the latest metered frame is
        /// above the threshold.
        /// </summary>
        public bool MicDetectsInput { get; private set; }

        /// <summary>
        /// Set whenever a NoAudio result is posted directly on release and cleared when a new hold
        /// starts.
        /// </summary>
        public bool NoAudioDetected { get; private set; }

        /// <summary>
        /// Stops every coroutine on this component, including a pending PlayWhenMicStarts and any
        /// finalization or correction wait, and disposes the streaming session. The flag set here
        /// stays true until StartListening or the next HTTP request resets it.
        /// </summary>
        public void StopAllProcessing()
        {
            cancellationRequested = true;
            StopAllCoroutines();
            activeTranscriptionCoroutine = null;
            CleanupStreamingSession();
        }

        private bool isListening;
        private readonly string fileName = "SpeechCapture.wav";

        bool processMicHasInput;
        private AudioClip audioClip;
        private float startTime;
        /// <summary>
        /// Holds shorter than this many seconds, measured from StartListening, are dropped on
        /// release without posting any result.
        /// </summary>
        private const float minTime = 0.25f;

        private bool cancellationRequested = false;
        private Coroutine activeTranscriptionCoroutine;
        private Stopwatch e2eStopwatch;
        private SttSample currentSample; // null when telemetry disabled
        /// <summary>
        /// Lazily captures the first JSON transcript value, e.g. {"transcript":"climb to five
        /// thousand"} yields climb to five thousand.
        /// </summary>
        private readonly Regex regex = new Regex("\"transcript\":\"(.*?)\"");

        /// <summary>
        /// Reused every frame by Update for the AudioSource's 1024 most recent output samples, so
        /// metering allocates nothing.
        /// </summary>
        float[] clipSampleData = new float[1024]; 

        private StreamingSttSession activeStreamingSession;
        private int streamingMicReadPos;   // next mic-clip offset (in samples) to stream
        private const int uploadSampleRate = 16000;
        private const int StreamingMinChunkFrames = 2200;   // ~50 ms at 44.1 kHz; batches mic-buffer reads

        public void StartProcessingMicHasInput()
        {
            processMicHasInput = true;
        }

        /// <summary>
        /// Returns before touching the microphone when the speak state is invalid or the selected
        /// device is not connected. A failure to build the streaming session only disables
        /// streaming, and the hold then takes the HTTP path on release.
        /// </summary>
        public void StartListening()
        {
            if (!IsSpeakStateValid())
                return;

            NoAudioDetected = false;
            MicHasDetectedInput = false;
            processMicHasInput = true;

            cancellationRequested = false;

            string useDevice = ReturnSelectedMicrophone();

            if (string.IsNullOrEmpty(useDevice))
                return;

            // The previous hold's clip is detached from both audio sources before it is destroyed,
            // so neither source is left holding a destroyed clip.
            if (audioClip != null)
            {
                if (debugSpeechPlayback.clip == audioClip)
                    debugSpeechPlayback.clip = null;

                if (micRecognition.clip == audioClip)
                    micRecognition.clip = null;

                Destroy(audioClip);
            }

            // Looping 100-second buffer at 44.1 kHz, so the clip holds 4,410,000 frames and the
            // write position wraps to zero after 100 seconds.
            audioClip = Microphone.Start(useDevice, true, 100, 44100);

            if (processMicHasInput)
            {
                micRecognition.clip = audioClip;

                // Waits, one frame at a time, until the device reports a position above zero, so
                // playback for level metering does not start before recording does.
                StartCoroutine(PlayWhenMicStarts(useDevice));
            }

            startTime = Time.time;

            try
            {
                string host = (ServerDirectory.ServerUrl ?? string.Empty)
                    .Replace("https://", "wss://")
                    .Replace("http://", "ws://");
                var wsBase = new Uri(host);
                activeStreamingSession = new StreamingSttSession(wsBase, MetarHandler.GetToken(), "en_stream_recog", uploadSampleRate);
                streamingMicReadPos = 0;
                // Not awaited: the session connects in the background while recording continues,
                // and Update starts pushing samples to it straight away.
                activeStreamingSession.StartAsync();
            }
            catch (Exception ex)
            {
                EventLogger.Log("[VoiceRec] Could not start session, falling back to HTTP: " + ex.Message, true);
                activeStreamingSession = null;
            }
        }

        private IEnumerator PlayWhenMicStarts(string useDevice)
        {
            // Also exits when processMicHasInput is cleared, so a release before the device starts
            // never begins playback.
            while (processMicHasInput && !(Microphone.GetPosition(useDevice) > 0))
                yield return null;

            if (processMicHasInput)
                micRecognition.Play();
        }

        /// <summary>
        /// On an invalid speak state, the microphone and session are shut down and no result is
        /// posted. Otherwise the streaming session, when present, takes over. Without one, the clip
        /// is trimmed and checked for speech, then sent over HTTP. The three NoAudio exits post
        /// directly instead of through CompleteTranscription, so they record no telemetry.
        /// </summary>
        public void StopListeningAndProcessData()
        {
            if (!IsSpeakStateValid())
            {
                processMicHasInput = false;
                StopListening();
                CleanupStreamingSession();
                return;
            }

            // Stopwatch starts on PTT release - user-perceived floor.
            e2eStopwatch = Stopwatch.StartNew();
            // A sample is created only when telemetry is enabled. Every later telemetry write
            // checks for null, and CompleteTranscription records and clears it.
            currentSample = SttTelemetry.Enabled ? new SttSample() : null;

            // Stop processing the mic in case we start listening again before we're finished processing.
            processMicHasInput = false;

            string useDevice = ReturnSelectedMicrophone();

            if (string.IsNullOrEmpty(useDevice))
                return;

            // Streaming path: bypass HTTP-roundtrip status, hand off to a coroutine
            // that pushes any final samples, drains the WS, and joins the existing
            // LLM correction stage.
            if (activeStreamingSession != null)
            {
                StartCoroutine(FinalizeStreamingTransmission(useDevice));
                return;
            }

            // The write position is read before Microphone.End, because the trim uses it to know
            // where recorded audio stops in the looping buffer.
            int lastPos = Microphone.GetPosition(useDevice);

            Microphone.End(useDevice);

            // A short hold returns here after the mic is ended but before awaitingTranscription is
            // set, so no result is posted for it.
            if (Time.time - startTime < minTime)
                return;

            if (audioClip == null)
            {
                NoAudioDetected = true;
                speechTranscription.PostResult(TranscriptionResult.NoAudio(), false);

                return;
            }

            int capturedSampleRate = audioClip.frequency;
            float micDurationSec = Time.time - startTime;
            var trimSw = Stopwatch.StartNew();
            // TrimSilence builds a new clip from the raw clip, the 0.0001 threshold and lastPos;
            // the raw clip is destroyed just below and replaced by the trimmed one.
            var trimmedClip = SaveWav.TrimSilence(audioClip, 0.0001f, lastPos);
            trimSw.Stop();

            if (micRecognition.clip == audioClip)
                micRecognition.clip = null;
            Destroy(audioClip);
            audioClip = trimmedClip;

            if (audioClip == null)
            {
                NoAudioDetected = true;
                speechTranscription.PostResult(TranscriptionResult.NoAudio(), false);

                return;
            }

            // Posting no audio if there was no mic activity.
            if (!MicHasDetectedInput)
            {
                NoAudioDetected = true;
                speechTranscription.PostResult(TranscriptionResult.NoAudio(), false);

                return;
            }

            var normSw = Stopwatch.StartNew();
            AudioUtilities.ProcessAudio(audioClip);
            normSw.Stop();

            // Marks a transcription as outstanding; CompleteTranscription is what clears it again.
            awaitingTranscription.SetValue(true);

            var encodeSw = Stopwatch.StartNew();
            // Encodes at uploadSampleRate (16 kHz), while the clip was captured at
            // audioClip.frequency; both rates go into telemetry below.
            byte[] audioData = SaveWav.Save(fileName, audioClip, uploadSampleRate);
            encodeSw.Stop();

            if (currentSample != null)
            {
                currentSample.micDurationSec = micDurationSec;
                currentSample.trimMs = (int)trimSw.Elapsed.TotalMilliseconds;
                currentSample.normalizeMs = (int)normSw.Elapsed.TotalMilliseconds;
                currentSample.encodeMs = (int)encodeSw.Elapsed.TotalMilliseconds;
                currentSample.srcSampleRate = capturedSampleRate;
                currentSample.dstSampleRate = uploadSampleRate;
                currentSample.payloadBytes = audioData.Length;
                // Sentinel values until the correction stage overwrites them with its measured
                // time and path.
                currentSample.llmMs = -1;
                currentSample.llmPath = "n/a";
            }

            // Keeps the processed clip for PlayBackAudio; only the HTTP path assigns it.
            debugSpeechPlayback.clip = audioClip;
            TranscribeAudioSpeechToText(audioData);
        }

        /// <summary>
        /// Only ends the recording. It leaves isListening, processMicHasInput and any streaming
        /// session as they are.
        /// </summary>
        private void StopListening()
        {
            string useDevice = ReturnSelectedMicrophone();

            if (string.IsNullOrEmpty(useDevice))
                return;

            Microphone.End(useDevice);
        }


        /// <summary>
        /// Returns the selected name only when a device with exactly that name is currently
        /// connected. Otherwise it returns an empty string, which every caller treats as a reason
        /// to return early.
        /// </summary>
        private string ReturnSelectedMicrophone()
        {
            if (string.IsNullOrEmpty(micInputSelection.Value))
                return string.Empty;

            foreach (string device in Microphone.devices)
            {
                if (device == micInputSelection.Value)
                {
                    return device;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// isListening filters repeated events of the same state, so only press→release edges act.
        /// A disabled mic blocks a press but never a release. isListening becomes true even if
        /// StartListening returns early, so the matching release still runs
        /// StopListeningAndProcessData, which cleans up.
        /// </summary>
        private void PushToTalkHandler(bool state)
        {
            if(state && !isListening)
            {
                if (micDisabledState.Value)
                    return;

                isListening = true;
                StartListening();
            }
            else if(!state && isListening)
            {
                isListening = false;
                StopListeningAndProcessData();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            onPushToTalk.OnEvent += PushToTalkHandler;
            // The disable event only ends the recording through StopListening; it does not change
            // isListening.
            onDisableMicrophone.OnEvent += StopListening;
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            onPushToTalk.OnEvent -= PushToTalkHandler;
            onDisableMicrophone.OnEvent -= StopListening;
        }

        /// <summary>
        /// Meters the level of micRecognition's output, which only carries audio once
        /// PlayWhenMicStarts has begun playback. For example, absolute samples summing to 10.24
        /// over 1024 give a mean of 0.01, above 0.008, which counts as speech.
        /// </summary>
        private void Update()
        {
            if (processMicHasInput)
            {
                micRecognition.GetOutputData(clipSampleData, 0);

                // Sum amplitude so we know something is being said.
                float amplitude = 0;

                for (int i = 0; i < clipSampleData.Length; i++)
                {
                    amplitude += Mathf.Abs(clipSampleData[i]);
                }

                amplitude /= clipSampleData.Length;

                // Threshold to check whether user speaks or not.
                if (amplitude > 0.008f)
                {
                    MicHasDetectedInput = true;
                    MicDetectsInput = true;
                }
                else if (MicDetectsInput)
                {
                    MicDetectsInput = false;
                }

                // While a streaming session is open, each metered frame also forwards newly
                // recorded mic frames to it.
                if (activeStreamingSession != null && audioClip != null)
                    StreamNewMicSamples();
            }
        }

        // Push any mic-buffer frames recorded since the last read onto the streaming session.
        private void StreamNewMicSamples()
        {
            // When newFrames is under StreamingMinChunkFrames, the read position stays put, so
            // frames accumulate into later, larger chunks.
            string useDevice = ReturnSelectedMicrophone();
            if (string.IsNullOrEmpty(useDevice))
                return;

            int currentPos = Microphone.GetPosition(useDevice);
            int newFrames = currentPos - streamingMicReadPos;
            if (newFrames < 0)
                newFrames += audioClip.samples; // wrap-around in the circular mic buffer

            if (newFrames < StreamingMinChunkFrames)
                return;

            // The mic buffer wrapped: discard the wrap segment and re-sync.
            if (currentPos < streamingMicReadPos)
            {
                EventLogger.Log("[VoiceRec] Mic buffer wrapped during PTT — discarding wrap segment.", true);
                streamingMicReadPos = currentPos;
                return;
            }

            int channels = audioClip.channels;
            // GetData fills channels × frames interleaved floats starting at the read position.
            // The session receives the capture rate, not uploadSampleRate.
            float[] chunk = new float[newFrames * channels];
            audioClip.GetData(chunk, streamingMicReadPos);
            activeStreamingSession.AddSamples(chunk, audioClip.frequency);
            streamingMicReadPos = currentPos;
        }

        private void TranscribeAudioSpeechToText(byte[] audioData)
        {
            GenerateTranscriptionRequest(audioData);
        }

        /// <summary>
        /// Stops a previous HTTP coroutine before starting the new one. The flag is back to false
        /// before the new coroutine starts, so that coroutine does not report Cancelled straight
        /// away.
        /// </summary>
        private void GenerateTranscriptionRequest(byte[] audioData)
        {
            // Cancel any existing transcription
            cancellationRequested = true;
            if (activeTranscriptionCoroutine != null)
            {
                StopCoroutine(activeTranscriptionCoroutine);
            }

            cancellationRequested = false;
            activeTranscriptionCoroutine = StartCoroutine(TranscribeSpeechToTextAsync(audioData));
        }

        /// <summary>
        /// POSTs the whole WAV as a raw body to ServerUrl, with the auth token and the en_recog
        /// service header, and waits for the full reply. Each exit before the correction stage ends
        /// in CompleteTranscription with Cancelled, NetworkError or ParseFailed.
        /// </summary>
        IEnumerator TranscribeSpeechToTextAsync(byte[] audioData)
        {
            string API_SERVICE = $"{ServerDirectory.ServerUrl}";
            UnityWebRequest uwr = new UnityWebRequest(API_SERVICE, "POST");

            UploadHandler uploadHandler = new UploadHandlerRaw(audioData);

            uwr.uploadHandler = uploadHandler;
            uwr.SetRequestHeader("X-Auth", MetarHandler.GetToken());
            uwr.SetRequestHeader("TALTAREX-Service", "en_recog");
            uwr.SetRequestHeader("Content-Type", "audio/wav");
            uwr.downloadHandler = new DownloadHandlerBuffer();

            Stopwatch stopwatch = Stopwatch.StartNew();
            yield return uwr.SendWebRequest();

            // Check for cancellation
            if (cancellationRequested)
            {
                CompleteTranscription(TranscriptionResult.Cancelled());
                yield break;
            }

            byte[] result = uwr.downloadHandler.data;
            if (result == null)
            {
                EventLogger.Log("[VoiceRec] No data in byte steam from speech recognition. Aborting.", true);
                CompleteTranscription(TranscriptionResult.NetworkError("No data received from speech recognition service"));
                yield break;
            }

            string str = System.Text.Encoding.UTF8.GetString(result);

            // The body is decoded before the status check so that an error reply's text can be
            // logged next to the error.
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                EventLogger.Log("[VoiceRec] " + uwr.error + " - " + str, true);
                CompleteTranscription(TranscriptionResult.NetworkError(uwr.error));
                yield break;
            }
            else
            {
                // sttMs covers only successful requests, from send until the reply arrived.
                stopwatch.Stop();
                if (currentSample != null)
                    currentSample.sttMs = (int)stopwatch.Elapsed.TotalMilliseconds;
                EventLogger.Log($"Recognition Service processed in {stopwatch.Elapsed.TotalSeconds:F2} s.", false);
            }

            Match match = regex.Match(uwr.downloadHandler.text);
            string match1 = "";
            if (match.Success)
            {
                match1 = match.Groups[1].Value;
            }
            else
            {
                EventLogger.Log("[Speech Transcription] Did not match regex. Aborting.", true);
                CompleteTranscription(TranscriptionResult.ParseFailed(uwr.downloadHandler.text));
                yield break;
            }

            string correctedString = match1.ToString();

            // Continue with the rest of the processing in the same coroutine
            yield return StartCoroutine(TranscriptionErrorCorrectionCoroutine(correctedString, match1));
        }

        /// <summary>
        /// Sends the last buffered frames and closes the mic, then waits frame by frame for the
        /// session to finalize. Unlike the HTTP path, it never consults MicHasDetectedInput. An
        /// empty final transcript becomes ParseFailed, and any other transcript goes on to the
        /// correction stage.
        /// </summary>
        private IEnumerator FinalizeStreamingTransmission(string useDevice)
        {
            // Final mic-buffer pop before we tear it down — anything captured between the
            // last Update tick and PTT release.
            if (audioClip != null)
                StreamNewMicSamples();

            Microphone.GetPosition(useDevice);
            Microphone.End(useDevice);

            float micDur = Time.time - startTime;
            // The capture rate is read before the clip is destroyed; with no clip it is recorded
            // as 0.
            int sampleRate = audioClip != null ? audioClip.frequency : 0;
            if (audioClip != null)
            {
                if (micRecognition.clip == audioClip)
                    micRecognition.clip = null;
                Destroy(audioClip);
                audioClip = null;
            }

            // Reached after the mic is ended and the clip is destroyed, so a short hold leaves
            // nothing recording; awaitingTranscription is never set for it.
            if (Time.time - startTime < minTime)
            {
                // Mirror the legacy short-hold return path: no COMPLETING status, no LLM
                // cost.
                CleanupStreamingSession();
                yield break;
            }

            if (currentSample != null)
            {
                currentSample.path = "ws";
                currentSample.micDurationSec = micDur;
                currentSample.srcSampleRate = sampleRate;
                currentSample.dstSampleRate = uploadSampleRate;
                currentSample.llmMs = -1;
                currentSample.llmPath = "n/a";
            }

            awaitingTranscription.SetValue(true);

            // Takes the session off the field, so a later hold's session is never the one
            // disposed here; session stats are still needed below.
            var session = activeStreamingSession;
            activeStreamingSession = null;
            var finalizeTask = session.FinalizeAsync();
            // The finalize task is polled once per frame instead of blocking the main thread. A
            // cancellation disposes the session and reports Cancelled without waiting for the
            // task.
            while (!finalizeTask.IsCompleted)
            {
                if (cancellationRequested)
                {
                    try { session.Dispose(); }
                    catch { }
                    CompleteTranscription(TranscriptionResult.Cancelled());
                    yield break;
                }
                yield return null;
            }

            if (currentSample != null)
            {
                currentSample.wsConnectMs = session.ConnectMs;
                currentSample.wsFinalizeMs = session.FinalizeMs;
                currentSample.wsBytesSent = session.BytesSent;
                // With streaming, the payload size is the byte count sent over the socket, and the
                // STT time is the finalize time after release.
                currentSample.payloadBytes = session.BytesSent;
                currentSample.sttMs = session.FinalizeMs;
            }

            // All values needed for logging are copied out before Dispose, so nothing reads the
            // session after it is disposed.
            string finalTranscript = session.FinalTranscript ?? string.Empty;
            string sessionError = session.LastError;
            int bytesSent = session.BytesSent;
            int connectMs = session.ConnectMs;
            int finalizeMs = session.FinalizeMs;

            try { session.Dispose(); }
            catch { }

            if (string.IsNullOrEmpty(finalTranscript))
            {
                EventLogger.Log(
                    $"[VoiceRec] Empty final transcript (lastError='{sessionError}', bytesSent={bytesSent}, " +
                    $"connectMs={connectMs}, finalizeMs={finalizeMs}, micDur={micDur:F2}s). Posting ParseFailed.",
                    true);
                CompleteTranscription(TranscriptionResult.ParseFailed(string.Empty));
                yield break;
            }

            if (SttTelemetry.VerboseStreamingLogs)
                EventLogger.Log($"[StreamingStt] Final transcript ({session.FinalizeMs} ms after PTT release): {finalTranscript}", false);

            yield return StartCoroutine(TranscriptionErrorCorrectionCoroutine(finalTranscript, finalTranscript));
        }

        /// <summary>
        /// Exceptions from Dispose are swallowed so cleanup always reaches the field reset. The
        /// read position goes back to 0, matching a fresh clip.
        /// </summary>
        private void CleanupStreamingSession()
        {
            try { activeStreamingSession?.Dispose(); }
            catch { }
            activeStreamingSession = null;
            streamingMicReadPos = 0;
        }

        /// <summary>
        /// Runs the LLM correction task with the player's callsign, or an empty string when there
        /// is no player aircraft, polling it once per frame. Cancellation is checked inside the
        /// loop and again after it. A faulted task, a null result or couldNotParse each fall back
        /// to the table parser alone; any other result produces both outputs.
        /// </summary>
        private IEnumerator TranscriptionErrorCorrectionCoroutine(string rawInput, string parsedInput)
        {
            string currentCallsign = commonData.PlayerData.playerAircraft ? commonData.PlayerData.playerAircraft.AircraftData.CallsignText : string.Empty;

            if (currentSample != null)
                currentSample.rawChars = rawInput?.Length ?? 0;

            var llmSw = Stopwatch.StartNew();
            var llmTask = RalroFen.RalroFen.main.FixedTranscription(rawInput, currentCallsign);

            while (!llmTask.IsCompleted)
            {
                if (cancellationRequested)
                {
                    CompleteTranscription(TranscriptionResult.Cancelled());
                    yield break;
                }
                yield return null;
            }

            llmSw.Stop();
            if (currentSample != null)
            {
                currentSample.llmMs = (int)llmSw.Elapsed.TotalMilliseconds;
                currentSample.llmPath = "always";
            }

            if (cancellationRequested)
            {
                CompleteTranscription(TranscriptionResult.Cancelled());
                yield break;
            }

            if (llmTask.IsFaulted)
            {
                EventLogger.Log("[VoiceRec] LLM transcription correction failed: " + llmTask.Exception?.Message, true);
                if (currentSample != null) currentSample.llmPath = "failed";
                ProcessWithoutLLM(rawInput);
                yield break;
            }

            var fixedResult = llmTask.Result;
            if (fixedResult == null || fixedResult.couldNotParse)
            {
                if (currentSample != null) currentSample.llmPath = "couldnotparse";
                ProcessWithoutLLM(rawInput);
            }
            else
            {
                ProcessWithLLM(rawInput, fixedResult);
            }
        }

        /// <summary>
        /// Only the table parser's output is used. An empty result string or an empty word list
        /// both become ParseFailed carrying the raw text.
        /// </summary>
        private void ProcessWithoutLLM(string rawInput)
        {
            string parsedTranscription = StringUtilities.ParseSpeechTranscription(rawInput, transcriptionErrorConverter);
            List<string> parsedWords = StringUtilities.ReturnWordsInStringAsList(parsedTranscription);

            if (currentSample != null)
            {
                currentSample.rawText = rawInput;
                currentSample.tableText = parsedTranscription;
                currentSample.tableMatchLlm = "n/a";
                // finalChars recorded after final result is selected, below.
            }

            if (string.IsNullOrEmpty(parsedTranscription) || parsedWords.Count == 0)
            {
                EventLogger.Log("[VoiceRec] ------------------------------", true);
                EventLogger.Log("[Speech Transcription] Raw: " + rawInput, true);
                EventLogger.Log("[Speech Transcription] Parser: Empty result - posting ParseFailed", true);
                EventLogger.Log("------------------------------", true);
                CompleteTranscription(TranscriptionResult.ParseFailed(rawInput));
                return;
            }

            EventLogger.Log("------------------------------", true);
            EventLogger.Log("[Speech Transcription] Raw: " + rawInput, true);
            EventLogger.Log("[Speech Transcription] Parser Processed: " + parsedTranscription, true);
            EventLogger.Log("------------------------------", true);
            CompleteTranscription(TranscriptionResult.Success(parsedTranscription, parsedWords, rawInput));
        }

        /// <summary>
        /// The LLM text is stripped of punctuation and lowercased before being split into words.
        /// Both word lists go into SuccessWithFallback, and the table parser's output is computed
        /// from the raw input, not from the LLM text.
        /// </summary>
        private void ProcessWithLLM(string rawInput, LLMTypes.FixedTranscriptionResult fixedResult)
        {
            // Successfully corrected (or corrected+fallback). Build alternative from the table parser
            // so the role phrase matcher can override the LLM when it has better keyword evidence.
            string llmRaw = fixedResult.corrected_text;
            string llmText = llmRaw;
            llmText = StringUtilities.RemovePunctuationPreserveDecimals(llmText);
            llmText = llmText.ToLower();
            List<string> llmWords = StringUtilities.ReturnWordsInStringAsList(llmText);

            // Table parser always runs as fallback. Role selector decides.
            string tableText = StringUtilities.ParseSpeechTranscription(rawInput, transcriptionErrorConverter);
            List<string> tableWords = StringUtilities.ReturnWordsInStringAsList(tableText);

            if (currentSample != null)
            {
                currentSample.rawText = rawInput;
                currentSample.tableText = tableText;
                currentSample.llmText = llmText;
                currentSample.tableMatchLlm = WordListsEqual(llmWords, tableWords) ? "yes" : "no";
            }

            // Log both outputs for comparison
            EventLogger.Log("------------------------------", true);
            EventLogger.Log("[Speech Transcription] Raw: " + rawInput, true);
            EventLogger.Log("[Speech Transcription] AI Processed: " + llmRaw, true);
            EventLogger.Log("[Speech Transcription] Table Fallback: " + tableText, true);
            EventLogger.Log("------------------------------", true);

            CompleteTranscription(TranscriptionResult.SuccessWithFallback(llmText, llmWords, tableText, tableWords, rawInput));
        }

        /// <summary>
        /// Two nulls count as equal, one null does not, and words are compared position by position
        /// ignoring case. For example, [Climb, five] and [climb, five] are equal, but [climb] and
        /// [climb, five] differ on count.
        /// </summary>
        private static bool WordListsEqual(List<string> a, List<string> b)
        {
            if (a == null || b == null) return a == b;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Common exit for every result posted after a request starts. Telemetry is recorded at
        /// most once, because currentSample is cleared after recording. The stopwatch is stopped
        /// and cleared, the awaiting flag is reset, and the result is posted.
        /// </summary>
        private void CompleteTranscription(TranscriptionResult result)
        {
            if (currentSample != null)
            {
                if (e2eStopwatch != null)
                    currentSample.totalE2eMs = (int)e2eStopwatch.Elapsed.TotalMilliseconds;
                currentSample.finalChars = result?.Transcription?.Length ?? 0;
                currentSample.result = ResultTagFor(result);
                SttTelemetry.Record(currentSample);
                currentSample = null;
            }

            if (e2eStopwatch != null)
            {
                e2eStopwatch.Stop();
                e2eStopwatch = null;
            }

            awaitingTranscription.SetValue(false);
            activeTranscriptionCoroutine = null;
            speechTranscription.PostResult(result, false);
        }

        /// <summary>
        /// Turns a result into a short telemetry tag; a Success that is not IsValid is tagged empty
        /// instead of ok.
        /// </summary>
        private static string ResultTagFor(TranscriptionResult r)
        {
            if (r == null) return "null";
            switch (r.ResultType)
            {
                case TranscriptionResultType.Success: return r.IsValid ? "ok" : "empty";
                case TranscriptionResultType.NoAudio: return "noaudio";
                case TranscriptionResultType.ParseFailed: return "parsefail";
                case TranscriptionResultType.NetworkError: return "neterr";
                case TranscriptionResultType.Cancelled: return "cancelled";
                default: return "unknown";
            }
        }

        /// <summary>
        /// A running mic test bypasses every other check. Otherwise, the player aircraft must exist
        /// and be tuned to a controller that is not unicom.
        /// </summary>
        private bool IsSpeakStateValid()
        {
            if (isRunningMicTest.Value)
                return true;

            PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;

            // Only transcribe if there is a player aircraft tuned to a controller that is not unicom
            if (!playerAircraft)
                return false;

            if (playerAircraft.TunedControllerAI == null)
                return false;

            if (playerAircraft.TunedControllerAI.IsUnicom)
                return false;

            return true;
        }

        /// <summary>
        /// Replays whatever clip debugSpeechPlayback last received, which is the trimmed, processed
        /// HTTP-path clip.
        /// </summary>
        public void PlayBackAudio()
        {
            debugSpeechPlayback.Play();
        }
    }

    /// <summary>
    /// Plain data holder: a status string, an offset and a duration as 64-bit integers, and display
    /// text, with no behaviour of its own.
    /// </summary>
    public class TemperatureResponse
    {
        public string RecognitionStatus;
        public long Offset;
        public long Duration;
        public string DisplayText;
    }
}

/*
 * Streams captured audio to a speech-to-text server over one WebSocket and collects the final
 * transcript. StartAsync connects on a background task, sends audio that AddSamples queued in the
 * meantime, then starts the receive loop. After that, AddSamples sends each converted chunk as a
 * binary frame. FinalizeAsync sends a close-stream text message and polls until a final result
 * arrives or three seconds pass. One semaphore serialises sends, and a lock guards transcript
 * state shared with the receive loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace SpeechEngine
{
    /// <summary>
    /// Long-lived WebSocket session for streaming STT.
    /// Flow: connect → ReceiveLoop runs in background accumulating is_final=true messages
    /// AddSamples() streams PCM-16 mono bytes as they're captured
    /// FinalizeAsync() sends CloseStream, drains, returns concatenated transcript
    /// Diagnostic timings are captured for SttTelemetry.
    /// </summary>
    public class StreamingSttSession : IDisposable
    {
        private readonly Uri uri;
        private readonly string authToken;
        private readonly string serviceTag;
        private readonly int targetSampleRate;

        /// <summary>
        /// Created by StartAsync and null before then, which SendBinaryAsync, the receive loop and
        /// Dispose all check for.
        /// </summary>
        private ClientWebSocket ws;
        /// <summary>
        /// Shared by connect, every send, the finalize wait and the receive loop. Dispose cancels
        /// it, after which AddSamples drops all new audio.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        // ClientWebSocket allows only one outstanding send at a time.
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public bool IsConnected { get; private set; }
        public bool IsFinalReady { get; private set; }
        public string FinalTranscript { get; private set; } = string.Empty;
        public string LastError { get; private set; } = string.Empty;
        public int ConnectMs { get; private set; }
        public int FinalizeMs { get; private set; }
        public int BytesSent { get; private set; }

        /// <summary>
        /// Set right before the close message is sent, and a final result only marks the transcript
        /// ready once this is true. It is volatile because the receive loop reads it from another
        /// thread.
        /// </summary>
        private volatile bool closeStreamSent;
        /// <summary>
        /// Limits the send-failure log to the first failure, while LastError still takes each new
        /// message.
        /// </summary>
        private volatile bool sendErrorLogged;

        /// <summary>
        /// Holds only is_final transcript pieces joined by single spaces; non-final results are
        /// never added to it.
        /// </summary>
        private readonly StringBuilder interimBuilder = new StringBuilder();
        private readonly object stateLock = new object();

        /// <summary>
        /// PCM chunks produced before IsConnected is set, kept in arrival order. StartAsync drains
        /// them after connecting, and FinalizeAsync drains them again.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> preConnectQueue = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// Takes the first "transcript" string value straight from the JSON text without a parser.
        /// Escape sequences inside the value are kept as written, not unescaped.
        /// </summary>
        private static readonly Regex TranscriptRegex = new Regex(
            "\"transcript\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"",
            RegexOptions.Compiled);
        private static readonly Regex IsFinalRegex = new Regex(
            "\"is_final\"\\s*:\\s*true", RegexOptions.Compiled);
        private static readonly Regex SpeechFinalRegex = new Regex(
            "\"speech_final\"\\s*:\\s*true", RegexOptions.Compiled);

        /// <summary>
        /// A null uri throws. A null token becomes empty, a null service tag falls back to a
        /// default, and a sample rate of zero or less becomes 16000.
        /// </summary>
        public StreamingSttSession(Uri uri, string authToken, string serviceTag, int targetSampleRate)
        {
            this.uri = uri ?? throw new ArgumentNullException(nameof(uri));
            this.authToken = authToken ?? string.Empty;
            this.serviceTag = serviceTag ?? "en_stream_recog";
            this.targetSampleRate = targetSampleRate > 0 ? targetSampleRate : 16000;
        }

        /// <summary>
        /// The returned task completes after the handshake and the queue flush. Connect errors are
        /// caught into LastError instead of faulting the task, so callers check IsConnected.
        /// </summary>
        public Task StartAsync()
        {
            ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("X-Auth", authToken);
            ws.Options.SetRequestHeader("TALTAREX-Service", serviceTag);

            if (SttTelemetry.VerboseStreamingLogs)
                Debug.Log($"[StreamingStt] Connecting to {uri} (service={serviceTag})");
            var connectStopwatch = System.Diagnostics.Stopwatch.StartNew();
            return Task.Run(async () =>
            {
                try
                {
                    await ws.ConnectAsync(uri, cts.Token).ConfigureAwait(false);
                    connectStopwatch.Stop();
                    ConnectMs = (int)connectStopwatch.Elapsed.TotalMilliseconds;
                    IsConnected = true;
                    if (SttTelemetry.VerboseStreamingLogs)
                        Debug.Log($"[StreamingStt] Connected in {ConnectMs} ms.");
                    // Drain any audio that was buffered before the WS came up.
                    while (preConnectQueue.TryDequeue(out var queued))
                        await SendBinaryAsync(queued).ConfigureAwait(false);
                    // Not awaited: the loop runs until cancellation, a close frame or an error,
                    // and it catches its own exceptions.
                    _ = ReceiveLoopAsync();
                }
                catch (WebSocketException wsEx)
                {
                    LastError = $"WS exception (code={wsEx.WebSocketErrorCode}): {wsEx.Message}";
                    if (wsEx.InnerException != null)
                        LastError += " | inner: " + wsEx.InnerException.GetType().Name + ": " + wsEx.InnerException.Message;
                    EventLogger.Log("[StreamingStt] Connect failed: " + LastError);
                }
                catch (Exception e)
                {
                    LastError = e.GetType().Name + ": " + e.Message;
                    if (e.InnerException != null)
                        LastError += " | inner: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message;
                    EventLogger.Log("[StreamingStt] Connect failed: " + LastError);
                }
            });
        }

        /// <summary>
        /// Accepts float samples at any source rate per call and turns them into 16-bit PCM at the
        /// target rate. BytesSent grows here, so it also counts bytes that are only queued or that
        /// later fail to send.
        /// </summary>
        public void AddSamples(float[] samples, int srcSampleRate)
        {
            if (samples == null || samples.Length == 0)
                return;
            if (cts.IsCancellationRequested)
                return;

            // For example, 480 samples at 48000 Hz become 160 samples at 16000 Hz. When the rates
            // match, resampling is skipped and the caller's array is reused.
            var resampled = srcSampleRate == targetSampleRate
                ? samples
                : ResampleLinear(samples, srcSampleRate, targetSampleRate);

            var pcm = FloatToPcm16(resampled);
            BytesSent += pcm.Length;

            if (!IsConnected)
            {
                preConnectQueue.Enqueue(pcm);
                return;
            }
            // Fire-and-forget: the semaphore keeps only one send in flight, and send errors end up
            // in LastError.
            _ = SendBinaryAsync(pcm);
        }

        /// <summary>
        /// Callers read FinalTranscript, IsFinalReady and LastError once the returned task
        /// finishes. The task ends when a final result arrives, after three seconds, or on error,
        /// and FinalizeMs is recorded in every case.
        /// </summary>
        public Task FinalizeAsync()
        {
            var finalizeStopwatch = System.Diagnostics.Stopwatch.StartNew();
            return Task.Run(async () =>
            {
                try
                {
                    // Make sure nothing is sitting in the queue when we close the stream.
                    while (preConnectQueue.TryDequeue(out var queued))
                    {
                        // If the socket never came up, the remaining queued audio is left unsent
                        // and the failure is reported below, keeping any connect error from
                        // StartAsync.
                        if (!IsConnected) break;
                        await SendBinaryAsync(queued).ConfigureAwait(false);
                    }

                    if (!IsConnected)
                    {
                        LastError = string.IsNullOrEmpty(LastError) ? "WS never connected" : LastError;
                        return;
                    }

                    if (SttTelemetry.VerboseStreamingLogs)
                        Debug.Log($"[StreamingStt] Sending CloseStream. Bytes streamed so far: {BytesSent}");
                    // Set before sending so that a final result arriving immediately after the
                    // close message still completes the wait.
                    closeStreamSent = true;

                    var closeMsg = Encoding.UTF8.GetBytes("{\"type\":\"CloseStream\"}");
                    await sendLock.WaitAsync(cts.Token).ConfigureAwait(false);
                    try
                    {
                        await ws.SendAsync(new ArraySegment<byte>(closeMsg), WebSocketMessageType.Text, endOfMessage: true, cts.Token)
                                .ConfigureAwait(false);
                    }
                    finally { sendLock.Release(); }

                    // Created once, so the three seconds run across all 50 ms polls rather than
                    // restarting each time. That allows at most about 60 checks of IsFinalReady.
                    var timeoutTask = Task.Delay(3000, cts.Token);
                    while (!IsFinalReady && !cts.IsCancellationRequested)
                    {
                        var done = await Task.WhenAny(Task.Delay(50, cts.Token), timeoutTask)
                                             .ConfigureAwait(false);
                        if (done == timeoutTask)
                        {
                            LastError = "Timeout waiting for final transcript";
                            lock (stateLock)
                            {
                                // Fills in the transcript from the gathered text; an empty
                                // buffer leaves IsFinalReady false and the timeout error in place.
                                if (interimBuilder.Length > 0)
                                {
                                    FinalTranscript = interimBuilder.ToString();
                                    IsFinalReady = true;
                                }
                            }
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                    EventLogger.Log("[StreamingStt] Finalize failed: " + e.Message);
                }
                finally
                {
                    finalizeStopwatch.Stop();
                    FinalizeMs = (int)finalizeStopwatch.Elapsed.TotalMilliseconds;
                }
            });
        }

        private async Task SendBinaryAsync(byte[] pcm)
        {
            // Chunks passed in while the socket is not open are dropped without an error, although
            // AddSamples has already counted them.
            if (ws == null || ws.State != WebSocketState.Open)
                return;
            try
            {
                await sendLock.WaitAsync(cts.Token).ConfigureAwait(false);
                try
                {
                    await ws.SendAsync(new ArraySegment<byte>(pcm), WebSocketMessageType.Binary, endOfMessage: true, cts.Token)
                            .ConfigureAwait(false);
                }
                finally { sendLock.Release(); }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                if (!sendErrorLogged)
                {
                    sendErrorLogged = true;
                    EventLogger.Log("[StreamingStt] Send failed: " + e.Message);
                }
            }
        }

        private async Task ReceiveLoopAsync()
        {
            if (SttTelemetry.VerboseStreamingLogs)
                Debug.Log("[StreamingStt] Receive loop started.");
            // A message bigger than this 16 KiB buffer arrives over several reads, which are
            // appended to accum until EndOfMessage.
            var buf = new ArraySegment<byte>(new byte[16 * 1024]);
            var accum = new MemoryStream();
            int msgCount = 0;
            try
            {
                while (!cts.IsCancellationRequested
                       && ws != null
                       && ws.State != WebSocketState.Aborted
                       && ws.State != WebSocketState.Closed)
                {
                    WebSocketReceiveResult res = await ws.ReceiveAsync(buf, cts.Token).ConfigureAwait(false);
                    if (res.MessageType == WebSocketMessageType.Close)
                    {
                        if (SttTelemetry.VerboseStreamingLogs)
                            Debug.Log($"[StreamingStt] Server sent Close. status={res.CloseStatus} desc={res.CloseStatusDescription}");
                        break;
                    }

                    accum.Write(buf.Array, buf.Offset, res.Count);
                    if (!res.EndOfMessage)
                        continue;

                    var json = Encoding.UTF8.GetString(accum.ToArray());
                    accum.SetLength(0);
                    msgCount++;
                    if (SttTelemetry.VerboseStreamingLogs)
                    {
                        var preview = json.Length <= 400 ? json : json.Substring(0, 400) + "…";
                        Debug.Log($"[StreamingStt] WS msg #{msgCount} ({res.MessageType}, {json.Length} bytes): {preview}");
                    }
                    HandleServerMessage(json);
                }
            }
            catch (OperationCanceledException)
            {
                if (SttTelemetry.VerboseStreamingLogs)
                    Debug.Log("[StreamingStt] Receive loop cancelled.");
            }
            catch (Exception e)
            {
                LastError = e.Message;
                EventLogger.Log($"[StreamingStt] Receive failed after {msgCount} msgs: {e.GetType().Name}: {e.Message}");
            }
            if (SttTelemetry.VerboseStreamingLogs)
                Debug.Log($"[StreamingStt] Receive loop exited after {msgCount} messages. WS state={ws?.State}");
        }

        /// <summary>
        /// Messages without a transcript field are ignored, and FinalTranscript is refreshed on
        /// every matching message. For example, finals "cleared to land" then "runway two seven"
        /// give "cleared to land runway two seven". IsFinalReady is set only by a final result
        /// after the close message has gone out.
        /// </summary>
        private void HandleServerMessage(string json)
        {
            var m = TranscriptRegex.Match(json);
            if (!m.Success)
                return;
            var transcript = m.Groups[1].Value;

            bool isFinal = IsFinalRegex.IsMatch(json);
            bool speechFinal = SpeechFinalRegex.IsMatch(json);

            lock (stateLock)
            {
                // An empty final transcript adds nothing, yet it can still mark the result ready
                // below.
                if (isFinal && !string.IsNullOrEmpty(transcript))
                {
                    if (interimBuilder.Length > 0)
                        interimBuilder.Append(' ');
                    interimBuilder.Append(transcript);
                }

                FinalTranscript = interimBuilder.ToString();

                if (closeStreamSent && isFinal)
                    IsFinalReady = true;
            }
        }

        /// <summary>
        /// Uses linear interpolation between neighbouring input samples, with output length equal
        /// to input length times dstRate over srcRate, truncated. From 44100 to 16000 Hz, output[1]
        /// reads position 2.75625, giving about 24% of input[2] plus 76% of input[3]. From 8000 to
        /// 16000 Hz, output[3] averages input[1] and input[2].
        /// </summary>
        private static float[] ResampleLinear(float[] input, int srcRate, int dstRate)
        {
            if (srcRate == dstRate)
                return input;
            double ratio = (double)srcRate / dstRate;
            int outLen = (int)(input.Length / ratio);
            var output = new float[outLen];
            int inLen = input.Length;
            for (int i = 0; i < outLen; i++)
            {
                double srcIndex = i * ratio;
                int idx0 = (int)srcIndex;
                int idx1 = idx0 + 1 < inLen ? idx0 + 1 : inLen - 1;
                float frac = (float)(srcIndex - idx0);
                output[i] = input[idx0] * (1f - frac) + input[idx1] * frac;
            }
            return output;
        }

        /// <summary>
        /// Clamps each sample to -1..1, scales by 32767, truncates toward zero, then writes the low
        /// byte first. For example, 0.5 becomes 16383, written as 0xFF then 0x3F, and -1 becomes
        /// -32767.
        /// </summary>
        private static byte[] FloatToPcm16(float[] samples)
        {
            byte[] bytes = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                float v = samples[i];
                if (v > 1f) v = 1f;
                else if (v < -1f) v = -1f;
                short s = (short)(v * short.MaxValue);
                bytes[i * 2] = (byte)(s & 0xFF);
                bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            return bytes;
        }

        /// <summary>
        /// Cancels first so that a pending connect, sends, waits and the receive loop stop. It then
        /// starts a normal close without awaiting it, and finally disposes the socket and the
        /// token. Each step has its own try, so one failure does not skip the rest.
        /// </summary>
        public void Dispose()
        {
            try { cts.Cancel(); } catch { }
            try
            {
                if (ws != null && (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived))
                    _ = ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "client done", CancellationToken.None);
            }
            catch { }
            try { ws?.Dispose(); } catch { }
            try { cts.Dispose(); } catch { }
        }
    }
}

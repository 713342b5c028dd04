// Stand-in for the program's speech services: speech-to-text (WAV posted to the gateway, or PCM streamed over a
// WebSocket and recognised as it arrives) through Debian's pocketsphinx with its US English model (held to the radio words of data/atc.gram), and the speech relay (voice key and text in,
// audio out) through Debian's espeak-ng, answering WAV.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class Speech
    {
        const int RecognitionRate = 16000;

        static string Recognizer => Program.Setting("SERVICES_STT_COMMAND", "pocketsphinx_continuous");
        static string Synthesizer => Program.Setting("SERVICES_TTS_COMMAND", "espeak-ng");
        static string Grammar => Program.Setting("SERVICES_STT_GRAMMAR", System.IO.Path.Combine(Program.DataPath, "atc.gram"));

        // ---- speech-to-text ----

        public static void Transcribe(Exchange x)
        {
            if (Accounts.Validate(x.Request.Headers["X-Auth"]) == null) { x.SendText(401, "Token not valid."); return; }
            short[] pcm;
            try { pcm = Wav.ReadMono(x.Body, RecognitionRate); }
            catch (Exception e) { x.SendText(400, "Audio not readable: " + e.Message); return; }
            string transcript = Recognize(pcm);
            Program.Log($"recognized \"{transcript}\" from {pcm.Length / (double)RecognitionRate:F1}s");
            x.SendJson(200, new { results = new[] { new { alternatives = new[] { new { transcript } } } } });
        }

        /// <summary>
        /// The streaming session: binary frames are 16-bit mono PCM at 16 kHz, recognised as they arrive; each utterance heard
        /// is sent as a final result as soon as the speaker pauses, and {"type":"CloseStream"} is answered with the final
        /// result for the rest of the audio.
        /// </summary>
        public static async Task StreamAsync(HttpListenerContext context)
        {
            if (Accounts.Validate(context.Request.Headers["X-Auth"]) == null)
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                return;
            }
            HttpListenerWebSocketContext wsContext = await context.AcceptWebSocketAsync(null);
            WebSocket ws = wsContext.WebSocket;
            using Process recognizer = StartRecognizer();
            var closing = new CancellationTokenSource();
            var heard = new List<string>();
            var tail = new List<string>();
            long bytes = 0;
            // The recognizer's lines: sent while the stream is open, kept for the final result once it is closing.
            Task reader = Task.Run(async () =>
            {
                string line;
                while ((line = await recognizer.StandardOutput.ReadLineAsync()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    heard.Add(line.Trim());
                    if (closing.IsCancellationRequested) tail.Add(line.Trim());
                    else await SendResultAsync(ws, line.Trim());
                }
            });
            var message = new MemoryStream();
            var buffer = new byte[16 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    byte[] data = message.ToArray();
                    message.SetLength(0);

                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        bytes += data.Length;
                        await recognizer.StandardInput.BaseStream.WriteAsync(data);
                        await recognizer.StandardInput.BaseStream.FlushAsync();
                        continue;
                    }
                    string type = null;
                    try { type = (string)JObject.Parse(Encoding.UTF8.GetString(data))["type"]; } catch (JsonException) { }
                    if (type != "CloseStream") continue;

                    closing.Cancel();
                    recognizer.StandardInput.Close();
                    await reader;
                    Program.Log($"recognized (stream) \"{string.Join(" ", heard)}\" from {bytes / 2 / (double)RecognitionRate:F1}s");
                    await SendResultAsync(ws, string.Join(" ", tail));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
                    break;
                }
            }
            catch (WebSocketException e)
            {
                Program.Log("stream ended: " + e.Message);
            }
            finally
            {
                if (!recognizer.HasExited) recognizer.Kill();
                ws.Dispose();
            }
        }

        static Task SendResultAsync(WebSocket ws, string transcript)
        {
            string answer = JsonConvert.SerializeObject(new
            {
                type = "Results",
                is_final = true,
                speech_final = true,
                channel = new { alternatives = new[] { new { transcript } } },
            });
            return ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(answer)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// Starts pocketsphinx on 16 kHz 16-bit mono PCM written to its standard input; it writes the words of each utterance,
        /// lower case, as a line as soon as the speaker pauses, and the last one when its input ends.
        /// </summary>
        static Process StartRecognizer()
        {
            var info = new ProcessStartInfo(Recognizer) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string arg in new[] { "-infile", "/dev/stdin", "-samprate", RecognitionRate.ToString(), "-logfn", "/dev/null" })
                info.ArgumentList.Add(arg);
            if (File.Exists(Grammar))
            {
                info.ArgumentList.Add("-jsgf");
                info.ArgumentList.Add(Grammar);
            }
            Process process = Process.Start(info);
            _ = process.StandardError.ReadToEndAsync();
            return process;
        }

        /// <summary>The words pocketsphinx heard in 16 kHz mono PCM, lower case.</summary>
        static string Recognize(short[] pcm)
        {
            if (pcm.Length < RecognitionRate / 10) return string.Empty;
            using Process process = StartRecognizer();
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            var bytes = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            process.StandardInput.BaseStream.Write(bytes);
            process.StandardInput.Close();
            process.WaitForExit();
            var words = new List<string>();
            foreach (string line in output.Result.Split('\n'))
                if (line.Trim().Length > 0) words.Add(line.Trim());
            return string.Join(" ", words);
        }

        // ---- speech relay ----

        static readonly string[] Voices = { "en-us", "en-gb", "en-gb-scotland", "en-gb-x-rp", "en-029", "en-gb-x-gbclan" };
        static readonly string[] Variants = { "m1", "m2", "m3", "m4", "m5", "m6", "m7", "f1", "f2", "f3", "f4" };

        /// <summary>
        /// Body: {"voiceKey":..., "payload":{"text":..., "voice_settings":{"speed":...}}}. The voice key picks one espeak-ng
        /// voice and variant, the same one every time; speed 1 is espeak-ng's default rate.
        /// </summary>
        public static void Speak(Exchange x)
        {
            if (Accounts.Validate(x.Request.Headers["X-Auth"]) == null) { x.SendText(401, "Token not valid."); return; }
            JObject body;
            try { body = JObject.Parse(x.Text); }
            catch (JsonException) { x.SendText(400, "Body is not JSON."); return; }
            string text = (string)body["payload"]?["text"];
            if (string.IsNullOrWhiteSpace(text)) { x.SendText(400, "No text to speak."); return; }
            string voiceKey = (string)body["voiceKey"] ?? "";
            double speed = (double?)body["payload"]?["voice_settings"]?["speed"] ?? 1.0;
            if (speed <= 0) speed = 1.0;

            int hash = StableHash(voiceKey);
            string voice = Voices[hash % Voices.Length] + "+" + Variants[(hash / Voices.Length) % Variants.Length];
            var info = new ProcessStartInfo(Synthesizer) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
            foreach (string arg in new[] { "-v", voice, "-s", ((int)Math.Round(175 * speed)).ToString(), "--stdout", "--stdin" })
                info.ArgumentList.Add(arg);
            byte[] wav = RunBinary(info, text, out int exit);
            if (exit != 0 || wav.Length < 44) { x.SendText(500, "Speech could not be made."); return; }
            Program.Log($"spoke {text.Length} chars with {voice}");
            x.Send(200, "audio/wav", Wav.FixSizes(wav));
        }

        static int StableHash(string s)
        {
            int h = 17;
            foreach (char c in s) h = unchecked(h * 31 + c);
            return h & 0x7fffffff;
        }

        // ---- processes ----

        static byte[] RunBinary(ProcessStartInfo info, string input, out int exit)
        {
            using var process = Process.Start(info);
            Task<string> error = process.StandardError.ReadToEndAsync();
            var output = new MemoryStream();
            Task copy = process.StandardOutput.BaseStream.CopyToAsync(output);
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            copy.Wait();
            process.WaitForExit();
            error.Wait();
            exit = process.ExitCode;
            return output.ToArray();
        }
    }
}

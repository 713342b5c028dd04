/*
 * Collects per-transcription timing and quality records in one static, capped in-memory list and
 * reports them to the Unity console. A filled SttSample passed to Record is ignored unless Enabled
 * is true. Record stamps the time, trims the list to the newest MaxSamples entries and logs one
 * line, plus a raw/table/LLM text line when those two outputs differed. SummaryReport and
 * DumpAllToConsole compute averages, medians and 90th percentiles over whatever is stored.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SpeechEngine
{
    /// <summary>
    /// Per-transcription diagnostic record.
    /// </summary>
    [Serializable]
    public class SttSample
    {
        public string timestamp;

        // Capture / preprocess
        public float micDurationSec;
        public int trimMs;
        public int normalizeMs;
        public int encodeMs;
        public int srcSampleRate;
        public int dstSampleRate;
        public int payloadBytes;

        // STT / LLM
        public int sttMs;
        public int llmMs;             // negative if LLM not launched
        public string llmPath;
        public string result;

        // Transcript quality
        public int rawChars;
        public int finalChars;
        /// <summary>
        /// Left out of serialization; these texts only feed the delta log line written by Record.
        /// </summary>
        [NonSerialized] public string rawText;
        [NonSerialized] public string tableText;
        [NonSerialized] public string llmText;
        public string tableMatchLlm = "n/a"; // "yes" | "no" | "n/a"

        public int totalE2eMs;

        // STT path: "http" | "ws". Defaults to http.
        public string path = "http";
        public int wsConnectMs;
        public int wsFinalizeMs;
        public int wsBytesSent;

        /// <summary>
        /// The three ws_ fields are appended only when path is exactly "ws".
        /// </summary>
        public string ToLogLine()
        {
            var basic = $"e2e={totalE2eMs} mic={micDurationSec:F2}s trim={trimMs} norm={normalizeMs} encode={encodeMs} " +
                        $"src={srcSampleRate} dst={dstSampleRate} bytes={payloadBytes} " +
                        $"stt={sttMs} llm={llmMs} llm_path={llmPath} result={result} raw={rawChars} final={finalChars} " +
                        $"tablematch={tableMatchLlm} path={path}";
            if (path == "ws")
                basic += $" ws_connect={wsConnectMs} ws_finalize={wsFinalizeMs} ws_bytes={wsBytesSent}";
            return basic;
        }
    }

    public static class SttTelemetry
    {
        public static bool Enabled = false;
        /// <summary>
        /// Checked on each Record, so lowering it trims the oldest entries at the next Record, not
        /// at once.
        /// </summary>
        public static int MaxSamples = 100;

        /// <summary>
        /// Verbose diagnostic logging for the streaming-STT path (WS handshake, audio
        /// streaming, receive loop, message previews, close reason). Off by default to
        /// keep the console clean — flip on while a streaming session refuses to cooperate.
        /// </summary>
        public static bool VerboseStreamingLogs = false;

        /// <summary>
        /// Public and static, so all callers share one list that Record and Clear change in place.
        /// </summary>
        public static readonly List<SttSample> Samples = new List<SttSample>();

        public static void Record(SttSample s)
        {
            if (!Enabled || s == null) return;
            // Overwrites any timestamp set by the caller, using local time to the second.
            s.timestamp = DateTime.Now.ToString("HH:mm:ss");
            Samples.Add(s);
            while (Samples.Count > MaxSamples) Samples.RemoveAt(0);
            Debug.Log("[SttPerf] " + s.ToLogLine());

            // Whenever the LLM didn't match the deterministic-fallback result, log the raw
            // pre-LLM transcript alongside the two different post-LLM outputs so a coach
            // can see exactly what the LLM changed (or how it diverged).
            if (s.tableMatchLlm == "no")
            {
                Debug.Log(
                    "[SttDelta] " +
                    "raw=\"" + Trunc(s.rawText) + "\"" +
                    " | table=\"" + Trunc(s.tableText) + "\"" +
                    " | llm=\""   + Trunc(s.llmText)   + "\"");
            }
        }

        /// <summary>
        /// Null or empty input gives an empty string. Input longer than 200 characters gives the
        /// first 200 plus an ellipsis.
        /// </summary>
        private static string Trunc(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            const int cap = 200;
            return s.Length > cap ? s.Substring(0, cap) + "…" : s;
        }

        public static void Clear() => Samples.Clear();

        // ---------------------------------------------------------------------
        // Summary
        // ---------------------------------------------------------------------
        public static string SummaryReport()
        {
            // The early return keeps the averages below from dividing by zero.
            if (Samples.Count == 0) return "[SttPerf Summary] no samples";

            var sb = new StringBuilder();
            sb.AppendLine($"[SttPerf Summary] n={Samples.Count}");
            sb.AppendLine($"  e2e_ms        avg={Avg(s => s.totalE2eMs):F0}  med={Med(s => s.totalE2eMs):F0}  p90={P90(s => s.totalE2eMs):F0}");
            sb.AppendLine($"  trim_ms       avg={Avg(s => s.trimMs):F0}");
            sb.AppendLine($"  normalize_ms  avg={Avg(s => s.normalizeMs):F0}");
            sb.AppendLine($"  encode_ms     avg={Avg(s => s.encodeMs):F0}");
            sb.AppendLine($"  payload_bytes avg={Avg(s => s.payloadBytes):F0}");
            sb.AppendLine($"  stt_ms        avg={Avg(s => s.sttMs):F0}  med={Med(s => s.sttMs):F0}  p90={P90(s => s.sttMs):F0}");
            // Averages only the samples where the LLM ran (llmMs zero or more) and reports how
            // many of all samples that was.
            sb.AppendLine($"  llm_ms        avg={AvgWhere(s => s.llmMs,    s => s.llmMs >= 0):F0}  ran={CountWhere(s => s.llmMs >= 0)}/{Samples.Count}");

            // Samples marked "n/a" are left out of the comparison. For example, 8 "yes" and 2 "no"
            // print 8/10 matched, 2 differed and 80%.
            int match = CountWhere(s => s.tableMatchLlm == "yes" || s.tableMatchLlm == "no");
            int yes = CountWhere(s => s.tableMatchLlm == "yes");
            int no  = CountWhere(s => s.tableMatchLlm == "no");
            sb.AppendLine($"  table=llm     {yes}/{match} matched  ({no} differed) → LLM redundant on {Pct(yes, match):F0}% of LLM-runs");

            return sb.ToString();
        }

        private static double Pct(int num, int denom) => denom == 0 ? 0 : 100.0 * num / denom;

        public static void DumpAllToConsole()
        {
            Debug.Log($"[SttPerf] === dumping {Samples.Count} samples ===");
            foreach (var s in Samples)
                Debug.Log($"[SttPerf {s.timestamp}] {s.ToLogLine()}");
            Debug.Log(SummaryReport());
        }

        /// <summary>
        /// Divides by every stored sample; with none it gives NaN, which SummaryReport avoids by
        /// returning early.
        /// </summary>
        private static double Avg(Func<SttSample, int> sel)
        {
            double sum = 0;
            foreach (var s in Samples) sum += sel(s);
            return sum / Samples.Count;
        }

        /// <summary>
        /// Returns 0 rather than NaN when no sample passes the filter.
        /// </summary>
        private static double AvgWhere(Func<SttSample, int> sel, Func<SttSample, bool> pred)
        {
            double sum = 0;
            int n = 0;
            foreach (var s in Samples) if (pred(s)) { sum += sel(s); n++; }
            return n == 0 ? 0 : sum / n;
        }

        private static int CountWhere(Func<SttSample, bool> pred)
        {
            int n = 0;
            foreach (var s in Samples) if (pred(s)) n++;
            return n;
        }

        private static double Med(Func<SttSample, int> sel) => Percentile(sel, 0.5);
        private static double P90(Func<SttSample, int> sel) => Percentile(sel, 0.9);

        /// <summary>
        /// Nearest-rank percentile: sorts a copy of the values and picks index (count − 1) × p,
        /// rounded. With 10 values, p90 picks index round(8.1) = 8, the ninth smallest; with 5
        /// values, the median picks index 2.
        /// </summary>
        private static double Percentile(Func<SttSample, int> sel, double p)
        {
            var vals = new List<int>(Samples.Count);
            foreach (var s in Samples) vals.Add(sel(s));
            vals.Sort();
            int idx = Mathf.Clamp(Mathf.RoundToInt((float)((vals.Count - 1) * p)), 0, vals.Count - 1);
            return vals[idx];
        }
    }
}

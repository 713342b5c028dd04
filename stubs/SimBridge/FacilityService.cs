// Stand-in for the simulator bridge's facility requests: reads the simulator's facility data for
// an airport from the scenery folder, else makes it from the world database (WorldFacility), writes
// it as the program's airport JSON into GeneratedAirports/ (<IDENT>.json, or <IDENT>.traffic.json
// for traffic), and reports the state the program polls with GetFacilitiesData.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SimBridge
{
    public class FacilityService
    {
        public const string Ready = "FacilitiesDataReady";
        public const string NotReady = "NO_FACILITY_DATA_READY";
        public const string Bad = "SCENERY_FILE_BAD";

        readonly string outputPath;
        readonly string worldDbPath;
        readonly string mode;
        readonly object sync = new object();
        int generation;
        string status = NotReady;

        public string SceneryPath { get; }

        /// <param name="mode">"true": also keep the facility data as received (<IDENT>_raw.json);
        /// "traffic": also write traffic files into GeneratedAirports/Traffic/.</param>
        public FacilityService(string sceneryPath, string outputPath, string worldDbPath, string mode)
        {
            SceneryPath = sceneryPath;
            this.outputPath = outputPath;
            this.worldDbPath = worldDbPath;
            this.mode = mode ?? string.Empty;
        }

        public string Status()
        {
            lock (sync) return status;
        }

        public void Request(string ident, bool traffic)
        {
            int mine;
            lock (sync)
            {
                mine = ++generation;
                status = NotReady;
            }
            Task.Run(() =>
            {
                string result = Load(ident.Trim().ToUpperInvariant(), traffic);
                lock (sync)
                {
                    if (mine == generation) status = result;
                }
            });
        }

        string Load(string ident, bool traffic)
        {
            string source = FindFacilityFile(ident);
            JsonObject world = source == null ? WorldFacility.Read(worldDbPath, ident) : null;
            if (source == null && world == null)
            {
                // The simulator has no such facility: the request completes with nothing written.
                Program.Log($"no facility data for {ident} in {SceneryPath} or {worldDbPath}");
                return Ready;
            }
            JsonObject airport;
            string raw;
            try
            {
                raw = source == null ? world.ToJsonString() : File.ReadAllText(source);
                airport = FacilityConverter.Convert(JsonNode.Parse(raw, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }), traffic);
            }
            catch (Exception e)
            {
                Program.Log($"scenery file {source ?? worldDbPath} is bad: {e.Message}");
                return Bad;
            }
            Directory.CreateDirectory(outputPath);
            string name = ident + (traffic ? ".traffic.json" : ".json");
            string json = airport.ToJsonString();
            WriteWhole(Path.Combine(outputPath, name), json);
            if (traffic && mode == "traffic")
                WriteWhole(Path.Combine(outputPath, "Traffic", name), json);
            if (mode == "true")
                WriteWhole(Path.Combine(outputPath, ident + "_raw.json"), raw);
            Program.Log($"wrote {name} ({json.Length} bytes)");
            return Ready;
        }

        string FindFacilityFile(string ident)
        {
            if (!Directory.Exists(SceneryPath)) return null;
            foreach (string file in Directory.GetFiles(SceneryPath, "*.json"))
                if (string.Equals(Path.GetFileNameWithoutExtension(file), ident, StringComparison.OrdinalIgnoreCase))
                    return file;
            return null;
        }

        /// <summary>
        /// Written beside the target and renamed into place, so the program never reads half a file.
        /// </summary>
        static void WriteWhole(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".part" + Environment.ProcessId + "-" + Thread.CurrentThread.ManagedThreadId;
            File.WriteAllText(temp, text);
            File.Move(temp, path, true);
        }
    }
}

// Stand-in for the simulator bridge's key handling: the port and the bound virtual-key codes from
// the program's config.json, and the messages a bound key sends to the program.
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace SimBridge
{
    public class KeyBindings
    {
        // Slots of key_bindings: two push-to-talk keys, then bring-to-front, the first action
        // button and the taxi arrows toggle.
        const int PushToTalkA = 0, PushToTalkB = 1, ToggleOnTop = 2, FirstButton = 3, ToggleTaxiArrows = 4;

        readonly string path;
        readonly object sync = new object();
        int[] bindings = new int[0];

        public int Port { get; private set; }
        public IReadOnlyList<int> Bindings { get { lock (sync) return (int[])bindings.Clone(); } }

        public KeyBindings(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Reads the file again; on a missing or bad file the previous values stay and false is
        /// returned.
        /// </summary>
        public bool Load()
        {
            try
            {
                JsonNode config = JsonNode.Parse(File.ReadAllText(path));
                int port = config["sim_port"].GetValue<int>();
                var list = new List<int>();
                foreach (JsonNode node in config["key_bindings"]?.AsArray() ?? new JsonArray())
                    list.Add(node?.GetValue<int>() ?? 0);
                lock (sync)
                {
                    Port = port;
                    bindings = list.ToArray();
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public IEnumerable<string> MessagesFor(int vk, string state)
        {
            var slots = new List<int>();
            lock (sync)
            {
                for (int i = 0; i < bindings.Length; i++)
                    if (bindings[i] == vk) slots.Add(i);
            }
            var messages = new List<string>();
            bool down = state == "down" || state == "press";
            bool up = state == "up" || state == "press";
            if (slots.Contains(PushToTalkA) || slots.Contains(PushToTalkB))
            {
                if (down) messages.Add(MicState("on"));
                if (up) messages.Add(MicState("off"));
            }
            if (down && slots.Contains(ToggleOnTop)) messages.Add(Response("ToggleOnTop"));
            if (down && slots.Contains(FirstButton)) messages.Add(Response("FirstButton"));
            if (down && slots.Contains(ToggleTaxiArrows)) messages.Add(Response("ToggleTaxiArrows"));
            return messages;
        }

        static string MicState(string state)
        {
            var payload = new JsonObject { ["microphone_state"] = state };
            return new JsonObject { ["response"] = "MicState", ["payload"] = payload.ToJsonString() }.ToJsonString();
        }

        static string Response(string name)
        {
            return new JsonObject { ["response"] = name }.ToJsonString();
        }
    }
}

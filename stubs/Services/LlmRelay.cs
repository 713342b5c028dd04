// Stand-in for the program's LLM relay (chat completions). A plain stand-in, no language model: it answers by the
// simplest rule each request allows. Command matching picks the offered command with the most words in common with
// the pilot's text; transcription fixing turns spoken numbers into digits; chat calls the offered tool whose name and
// description share the most words with the pilot's text, says a tool's whole result in plain words, repeats the example answer
// the request carries, or asks the pilot to say again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class LlmRelay
    {
        static readonly HashSet<string> StopWords = new HashSet<string>(
            ("a an the to for of is are am be i we you me my our your us it this that and or on at in with by from " +
             "please can could would will do does did have has get got so just now there here").Split(' '));

        public static void Complete(Exchange x)
        {
            if (Accounts.Validate(x.Request.Headers["X-Auth"]) == null) { x.SendText(401, "Token not valid."); return; }
            JObject request;
            try { request = JObject.Parse(x.Text); }
            catch (JsonException) { x.SendText(400, "Body is not JSON."); return; }
            var messages = (request["messages"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            string schema = (string)request["response_format"]?["json_schema"]?["name"];
            string system = messages.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"]).FirstOrDefault() ?? "";
            int lastUser = messages.FindLastIndex(m => (string)m["role"] == "user");
            string user = lastUser >= 0 ? (string)messages[lastUser]["content"] ?? "" : "";

            if (schema == "atc_response")
                x.SendJson(200, Envelope(JsonConvert.SerializeObject(MatchCommand(system, user)), null));
            else if (schema == "transcription_fix_response")
                x.SendJson(200, Envelope(JsonConvert.SerializeObject(new { corrected_text = DigitsFromWords(user) }), null));
            else
                x.SendJson(200, Chat(request, messages, lastUser, system, user));
        }

        static object Envelope(string content, object toolCall) => new
        {
            id = "local-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            model = "local-stand-in",
            choices = new[]
            {
                new
                {
                    index = 0,
                    finish_reason = toolCall == null ? "stop" : "tool_calls",
                    message = new { role = "assistant", content, tool_calls = toolCall == null ? null : new[] { toolCall } },
                },
            },
            usage = new { prompt_tokens = 0, completion_tokens = 0, total_tokens = 0 },
        };

        // ---- command matching ----

        static object MatchCommand(string system, string user)
        {
            var commands = new List<(int number, string name)>();
            var hints = new Dictionary<int, string>();
            foreach (Match m in Regex.Matches(system, "^\\s*(\\d+)\\. \"(.*)\"\\s*$", RegexOptions.Multiline))
                commands.Add((int.Parse(m.Groups[1].Value), m.Groups[2].Value));
            foreach (Match m in Regex.Matches(system, "^Hint for Command (\\d+)\\. (.*)$", RegexOptions.Multiline))
                hints[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;

            HashSet<string> said = Words(user);
            string best = null;
            int bestScore = 0;
            double confidence = 0;
            foreach (var (number, name) in commands)
            {
                HashSet<string> commandWords = Words(name);
                int inName = commandWords.Count(said.Contains);
                int inHint = hints.TryGetValue(number, out string hint) ? Words(hint).Count(w => said.Contains(w) && !commandWords.Contains(w)) : 0;
                int score = inName * 2 + inHint;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = name;
                    confidence = commandWords.Count == 0 ? 0 : Math.Min(1.0, (inName + 0.25 * inHint) / commandWords.Count);
                }
            }
            // Nothing in common: the entry offered for unrelated requests, when there is one.
            if (best == null)
            {
                best = commands.Where(c => hints.TryGetValue(c.number, out string h) && h.Contains("unrelated")).Select(c => c.name).FirstOrDefault()
                    ?? commands.Select(c => c.name).FirstOrDefault() ?? "";
                confidence = 0;
            }
            string first = Regex.Match(user.ToLowerInvariant(), "[a-z']+").Value;
            bool question = new[] { "what", "what's", "where", "when", "why", "how", "who", "which" }.Contains(first) || (user.TrimEnd().EndsWith("?") && bestScore == 0);
            return new
            {
                inputCommand = user,
                closestMatch = best,
                confidence = Math.Round(confidence, 2),
                isAQuestionConfidence = question ? 0.9 : 0.1,
            };
        }

        static HashSet<string> Words(string text) =>
            new HashSet<string>(Regex.Matches((text ?? "").ToLowerInvariant(), "[a-z0-9]+(?:'[a-z]+)?").Select(m => m.Value).Where(w => !StopWords.Contains(w)));

        // ---- transcription fixing ----

        static readonly Dictionary<string, string> Digits = new Dictionary<string, string>
        {
            ["zero"] = "0", ["one"] = "1", ["two"] = "2", ["three"] = "3", ["tree"] = "3", ["four"] = "4", ["fower"] = "4",
            ["five"] = "5", ["fife"] = "5", ["six"] = "6", ["seven"] = "7", ["eight"] = "8", ["nine"] = "9", ["niner"] = "9",
        };

        /// <summary>"one two one decimal five" gives "121.5", "flight level three five zero" gives "flight level 350".</summary>
        static string DigitsFromWords(string text)
        {
            var output = new List<string>();
            var number = new StringBuilder();
            string[] words = (text ?? "").Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i].ToLowerInvariant().Trim(',', '.', '?', '!');
                if (Digits.TryGetValue(word, out string digit) || Regex.IsMatch(word, "^[0-9]+$"))
                {
                    number.Append(digit ?? word);
                    continue;
                }
                bool nextIsDigit = i + 1 < words.Length && Digits.ContainsKey(words[i + 1].ToLowerInvariant().Trim(',', '.'));
                if (number.Length > 0 && (word == "decimal" || word == "point") && nextIsDigit) { number.Append('.'); continue; }
                if (number.Length > 0 && word == "thousand") { number.Append("000"); continue; }
                if (number.Length > 0 && word == "hundred") { number.Append("00"); continue; }
                if (number.Length > 0) { output.Add(number.ToString()); number.Clear(); }
                output.Add(words[i]);
            }
            if (number.Length > 0) output.Add(number.ToString());
            return string.Join(" ", output);
        }

        // ---- chat ----

        static object Chat(JObject request, List<JObject> messages, int lastUser, string system, string user)
        {
            int maxWords = int.TryParse(Regex.Match(system, "Never use more than (\\d+) words").Groups[1].Value, out int n) ? n : 30;

            // A tool has answered: speak its result, whole (a model would sum it up; cut, it would lose its values).
            var toolResults = messages.Skip(lastUser + 1).Where(m => (string)m["role"] == "tool").Select(m => (string)m["content"] ?? "").ToList();
            if (toolResults.Count > 0)
                return Envelope(string.Join(" ", toolResults.Select(Flatten)), null);

            // Examples and context the program placed just before the pilot's words.
            var injected = new List<string>();
            for (int i = lastUser - 1; i >= 0 && (string)messages[i]["role"] == "assistant"; i--)
                injected.Insert(0, (string)messages[i]["content"] ?? "");
            foreach (string note in injected)
            {
                Match example = Regex.Match(note, "ASSISTANT: (.*?)\\s*\\nParaphrase", RegexOptions.Singleline);
                if (example.Success && example.Groups[1].Value.Trim().Length > 0)
                    return Envelope(Limit(example.Groups[1].Value.Trim(), maxWords), null);
                int context = note.IndexOf("## Current Content Info", StringComparison.Ordinal);
                if (context >= 0)
                {
                    var lines = note.Substring(context).Split('\n').Where(l => l.StartsWith(" - ")).Select(l => l.Substring(3).Trim());
                    return Envelope(Limit(string.Join(" ", lines), maxWords), null);
                }
            }

            // Otherwise a tool, if one shares enough words with the pilot's text.
            HashSet<string> said = Words(user);
            JObject bestTool = null;
            int bestScore = 1;
            foreach (JObject tool in (request["tools"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                string name = (string)tool["function"]?["name"] ?? "";
                int score = Words((string)tool["function"]?["description"]).Count(said.Contains) + Words(name.Replace('_', ' ')).Count(said.Contains);
                if (score > bestScore) { bestScore = score; bestTool = tool; }
            }
            if (bestTool != null)
            {
                var call = new { id = "call_" + Guid.NewGuid().ToString("N").Substring(0, 12), type = "function", function = new { name = (string)bestTool["function"]["name"], arguments = "{}" } };
                return Envelope(null, call);
            }

            if (injected.Any(s => s.StartsWith("Say again", StringComparison.Ordinal)))
                return Envelope(injected.First(s => s.StartsWith("Say again", StringComparison.Ordinal)), null);
            return Envelope("Say again.", null);
        }

        /// <summary>Tool results are JSON-like text ({ group: { name: 'value', ... }, ... }): each value is said after its
        /// name ("winds direction in degrees speed in knots 250 at 13"), a group's name before its values; names without a
        /// value are left out. Other text is said as it is.</summary>
        static string Flatten(string content)
        {
            Match description = Regex.Match(content, "description:\\s*'([^']*)'");
            if (description.Success) return description.Groups[1].Value.Trim();
            var said = new List<string>();
            foreach (Match m in Regex.Matches(content, "(\\w+):\\s*(?:'([^']*)'|(?=[\\{\\[]))"))
            {
                string name = m.Groups[1].Value.Replace('_', ' '), value = m.Groups[2].Value.Trim();
                if (!m.Groups[2].Success) said.Add(name + ":");
                else if (value.Length > 0) said.Add(name + " " + value + ",");
            }
            return said.Count == 0 ? content.Trim() : string.Join(" ", said).TrimEnd(',');
        }

        static string Limit(string text, int words)
        {
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length <= words ? string.Join(" ", parts) : string.Join(" ", parts.Take(words)) + ".";
        }
    }
}

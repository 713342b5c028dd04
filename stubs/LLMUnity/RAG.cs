// Stand-in for LLMUnity.RAG (retrieval over embeddings): embedding-free search by word overlap (cosine of word counts), saved to and loaded from a zip.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace LLMUnity
{
    public class RAG : MonoBehaviour
    {
        private const string EntryName = "rag.json";

        private class Phrase
        {
            public int key { get; set; }
            public string group { get; set; }
            public string text { get; set; }
        }

        private readonly object entriesLock = new object();
        private List<Phrase> phrases = new List<Phrase>();
        private int nextKey;

        /// <summary>Stores the phrase under the group and returns its key.</summary>
        public Task<int> Add(string inputString, string group = "")
        {
            lock (entriesLock)
            {
                int key = nextKey++;
                phrases.Add(new Phrase { key = key, group = group ?? "", text = inputString ?? "" });
                return Task.FromResult(key);
            }
        }

        /// <summary>
        /// The k stored phrases of the group nearest the query, nearest first, with their distances:
        /// 1 minus the cosine of the word counts, so 0 is the same words and 1 is no word in common.
        /// </summary>
        public Task<(string[], float[])> Search(string queryString, int k, string group = "")
        {
            Dictionary<string, int> query = WordCounts(queryString);
            List<Phrase> candidates;
            lock (entriesLock)
                candidates = phrases.Where(p => p.group == (group ?? "")).ToList();

            var ranked = candidates
                .Select(p => (p.text, distance: 1f - Cosine(query, WordCounts(p.text))))
                .OrderBy(r => r.distance)
                .ThenBy(r => r.text.Length)
                .Take(Math.Max(0, k))
                .ToList();
            return Task.FromResult((ranked.Select(r => r.text).ToArray(), ranked.Select(r => r.distance).ToArray()));
        }

        public void Save(string filePath)
        {
            string path = AssetPath(filePath);
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string json;
            lock (entriesLock)
                json = JsonSerializer.Serialize(phrases);
            if (File.Exists(path)) File.Delete(path);
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                ZipArchiveEntry entry = archive.CreateEntry(EntryName);
                using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                    writer.Write(json);
            }
        }

        /// <summary>Replaces the stored phrases with the zip's; false when the file is missing or unreadable.</summary>
        public Task<bool> Load(string filePath)
        {
            string path = AssetPath(filePath);
            if (!File.Exists(path)) return Task.FromResult(false);
            try
            {
                List<Phrase> loaded;
                using (ZipArchive archive = ZipFile.OpenRead(path))
                {
                    ZipArchiveEntry entry = archive.GetEntry(EntryName);
                    if (entry == null) return Task.FromResult(false);
                    using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                        loaded = JsonSerializer.Deserialize<List<Phrase>>(reader.ReadToEnd());
                }
                if (loaded == null) return Task.FromResult(false);
                lock (entriesLock)
                {
                    phrases = loaded;
                    nextKey = loaded.Count == 0 ? 0 : loaded.Max(p => p.key) + 1;
                }
                return Task.FromResult(true);
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is JsonException || e is UnauthorizedAccessException)
            {
                return Task.FromResult(false);
            }
        }

        // A relative path is taken from the StreamingAssets folder, where the program's assets live.
        private static string AssetPath(string filePath)
        {
            return Path.IsPathRooted(filePath) ? filePath : Path.Combine(Application.streamingAssetsPath, filePath);
        }

        private static Dictionary<string, int> WordCounts(string text)
        {
            var counts = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(text)) return counts;
            var word = new StringBuilder();
            foreach (char c in text + " ")
            {
                if (char.IsLetterOrDigit(c))
                {
                    word.Append(char.ToLowerInvariant(c));
                }
                else if (word.Length > 0)
                {
                    string w = word.ToString();
                    counts[w] = counts.TryGetValue(w, out int n) ? n + 1 : 1;
                    word.Clear();
                }
            }
            return counts;
        }

        private static float Cosine(Dictionary<string, int> a, Dictionary<string, int> b)
        {
            if (a.Count == 0 || b.Count == 0) return 0f;
            double dot = 0;
            foreach (var pair in a)
                if (b.TryGetValue(pair.Key, out int n)) dot += pair.Value * n;
            double normA = Math.Sqrt(a.Values.Sum(v => (double)v * v));
            double normB = Math.Sqrt(b.Values.Sum(v => (double)v * v));
            return (float)(dot / (normA * normB));
        }
    }
}

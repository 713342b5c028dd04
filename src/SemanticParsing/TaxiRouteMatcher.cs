/*
 * Compares the taxiways heard in a transcription with an expected route. It returns which taxiways
 * matched, which are missing and which are extra, whether the order differed, and a confidence
 * score. Both Match overloads normalize their inputs with the same TaxiwayNormalizer and hand off
 * to MatchTaxiways. That method runs up to three passes, each working only on spoken entries that
 * are still unclaimed: exact equality, then letter/digit reversal, then one combined spoken entry
 * standing for a separate letter and number. Whatever is left unclaimed counts as extra. Only
 * missing taxiways make the match fail; order and extras just lower the confidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SemanticParsing
{
    /// <summary>
    /// Matches taxi routes with order and completeness checking.
    /// Supports partial credit for correct subsets and penalty for wrong order.
    /// </summary>
    public class TaxiRouteMatcher
    {
        /// <summary>
        /// This one normalizer is shared by both Match overloads and ParseExpectedRoute, so spoken
        /// and expected taxiways are normalized by the same rules.
        /// </summary>
        private readonly TaxiwayNormalizer normalizer = new TaxiwayNormalizer();

        /// <summary>
        /// Match a transcribed taxi route against expected route
        /// </summary>
        public TaxiMatchResult Match(string transcription, string expectedRoute)
        {
            var spokenTaxiways = normalizer.ExtractTaxiways(transcription);
            // The expected route is parsed as text, so it can be written the same way as speech or
            // as a comma- or space-separated list.
            var expectedTaxiways = ParseExpectedRoute(expectedRoute);
            
            return MatchTaxiways(spokenTaxiways, expectedTaxiways);
        }

        /// <summary>
        /// Match with a list of expected taxiways
        /// </summary>
        public TaxiMatchResult Match(string transcription, List<string> expectedTaxiways)
        {
            var spokenTaxiways = normalizer.ExtractTaxiways(transcription);
            // The expected list is normalized without extraction, so each entry is one taxiway.
            var normalizedExpected = normalizer.NormalizeList(expectedTaxiways);
            
            return MatchTaxiways(spokenTaxiways, normalizedExpected);
        }

        /// <summary>
        /// Core matching logic with order checking
        /// </summary>
        public TaxiMatchResult MatchTaxiways(List<SemanticToken> spokenTaxiways, List<string> expectedTaxiways)
        {
            // Only the normalized values are compared. Raw text and per-token confidence are not
            // used.
            var spoken = new List<string>();
            foreach (var t in spokenTaxiways)
            {
                spoken.Add(t.NormalizedValue);
            }

            var matched = new List<string>();
            var missing = new List<string>();
            var extra = new List<string>();
            
            bool outOfOrder = false;
            // matchedSpokenIndices marks each spoken entry that has been claimed, so no spoken
            // taxiway satisfies two expected ones. lastMatchIndex is the spoken position of the
            // most recent match and is used for the order check.
            var matchedSpokenIndices = new bool[spoken.Count];
            int lastMatchIndex = -1;

            // Find matches and check order
            foreach (var expected in expectedTaxiways)
            {
                int foundIndex = -1;
                for (int i = 0; i < spoken.Count; i++)
                {
                    // The earliest unclaimed equal entry is taken. So a route that repeats a
                    // taxiway needs it spoken as many times.
                    if (!matchedSpokenIndices[i] && spoken[i].Equals(expected, StringComparison.OrdinalIgnoreCase))
                    {
                        foundIndex = i;
                        break;
                    }
                }

                if (foundIndex >= 0)
                {
                    matched.Add(expected);
                    matchedSpokenIndices[foundIndex] = true;
                    
                    // The route counts as out of order once any match lands earlier in the speech
                    // than the match before it. For example, with expected A, B and spoken B, A: A
                    // matches at 1, then B at 0 < 1, so outOfOrder is set.
                    if (foundIndex < lastMatchIndex)
                    {
                        outOfOrder = true;
                    }
                    lastMatchIndex = foundIndex;
                }
                else
                {
                    missing.Add(expected);
                }
            }

            // Check reversed taxiways (Z12 vs 12Z)
            if (missing.Count > 0)
            {
                // The second pass retries only the missing taxiways. The reversal check ignores
                // the order of letters and digits, so expected Z12 is accepted for spoken 12Z.
                // Order tracking continues from the first pass.
                var stillMissing = new List<string>();
                foreach (var expected in missing)
                {
                    bool foundReversed = false;
                    for (int i = 0; i < spoken.Count; i++)
                    {
                        if (!matchedSpokenIndices[i] && IsReversedTaxiway(expected, spoken[i]))
                        {
                            matched.Add(expected);
                            matchedSpokenIndices[i] = true;
                            foundReversed = true;
                            if (i < lastMatchIndex)
                                outOfOrder = true;
                            lastMatchIndex = i;
                            break;
                        }
                    }
                    if (!foundReversed)
                        stillMissing.Add(expected);
                }
                missing = stillMissing;
            }

            // Try partial match (letter vs number)
            if (missing.Count > 0)
            {
                // The third pass handles one spoken entry that joins a letter and a number which
                // the route lists separately. For example, spoken B2 covers missing B and 2
                // together and claims a single spoken index. This pass does not change outOfOrder.
                for (int i = 0; i < spoken.Count; i++)
                {
                    if (!matchedSpokenIndices[i])
                    {
                        string letterPart = new string(spoken[i].Where(char.IsLetter).ToArray());
                        string numberPart = new string(spoken[i].Where(char.IsDigit).ToArray());
                        
                        if (!string.IsNullOrEmpty(letterPart) && !string.IsNullOrEmpty(numberPart))
                        {
                            int letterIdx = missing.FindIndex(m => m.Equals(letterPart, StringComparison.OrdinalIgnoreCase));
                            int numberIdx = missing.FindIndex(m => m.Equals(numberPart, StringComparison.OrdinalIgnoreCase));
                            
                            if (letterIdx >= 0 && numberIdx >= 0)
                            {
                                matched.Add(missing[letterIdx]);
                                matched.Add(missing[numberIdx]);
                                matchedSpokenIndices[i] = true;
                                
                                // The larger index is removed first, so the smaller index still
                                // points at the right entry after the first removal.
                                if (letterIdx > numberIdx)
                                {
                                    missing.RemoveAt(letterIdx);
                                    missing.RemoveAt(numberIdx);
                                }
                                else
                                {
                                    missing.RemoveAt(numberIdx);
                                    missing.RemoveAt(letterIdx);
                                }
                            }
                        }
                    }
                }
            }

            // Find extra
            for (int i = 0; i < spoken.Count; i++)
            {
                // Every spoken entry that no pass claimed is reported as extra, in spoken order.
                if (!matchedSpokenIndices[i])
                {
                    extra.Add(spoken[i]);
                }
            }

            // Calculate confidence
            float confidence = expectedTaxiways.Count > 0 
                ? (float)matched.Count / expectedTaxiways.Count 
                : (spoken.Count == 0 ? 1.0f : 0f);
            
            // Confidence is matched / expected, cut to 90% for order and then to 95% for extras.
            // For example, expected A, B, C and spoken B, A, C, D give 3/3 = 1.0, then 0.9, then
            // 0.855. An empty route scores 1.0 only when nothing was spoken. A score of zero is
            // never scaled.
            if (outOfOrder && confidence > 0)
            {
                confidence *= 0.9f;
            }
            if (extra.Count > 0 && confidence > 0)
            {
                confidence *= 0.95f;
            }

            // Extras and wrong order lower the confidence but do not make the match fail.
            bool isMatch = missing.Count == 0;

            return new TaxiMatchResult
            {
                IsMatch = isMatch,
                Confidence = confidence,
                MatchedTaxiways = matched,
                MissingTaxiways = missing,
                ExtraTaxiways = extra,
                OutOfOrder = outOfOrder,
                ExpectedCount = expectedTaxiways.Count,
                Reason = BuildReason(matched, missing, extra, outOfOrder, expectedTaxiways.Count)
            };
        }

        /// <summary>
        /// Parsing first tries the same extraction used on speech. Only when that finds nothing is
        /// the route split on commas and spaces, with each part normalized on its own and empty
        /// results dropped.
        /// </summary>
        private List<string> ParseExpectedRoute(string route)
        {
            if (string.IsNullOrEmpty(route))
                return new List<string>();
            
            var extracted = normalizer.ExtractTaxiways(route);
            if (extracted.Count > 0)
            {
                var result = new List<string>();
                foreach (var t in extracted)
                {
                    result.Add(t.NormalizedValue);
                }
                return result;
            }
            
            // For example, "A, B  C" splits into A, B and C, because empty entries between
            // separators are removed.
            var parts = route.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var validated = new List<string>();
            foreach (var part in parts)
            {
                var normalized = normalizer.NormalizeSingle(part.Trim());
                if (!string.IsNullOrEmpty(normalized))
                {
                    validated.Add(normalized);
                }
            }
            return validated;
        }

        /// <summary>
        /// Two taxiways are treated as reversed when they share the same letters in order, case
        /// aside, and the same digits in order, while ignoring where letters sit relative to
        /// digits. An expected value with no letters or no digits never qualifies.
        /// </summary>
        private bool IsReversedTaxiway(string expected, string spoken)
        {
            if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(spoken))
                return false;

            string expectedLetters = "";
            string expectedNumbers = "";
            string spokenLetters = "";
            string spokenNumbers = "";

            foreach (char c in expected)
            {
                if (char.IsLetter(c)) expectedLetters += char.ToUpper(c);
                else if (char.IsDigit(c)) expectedNumbers += c;
            }

            foreach (char c in spoken)
            {
                if (char.IsLetter(c)) spokenLetters += char.ToUpper(c);
                else if (char.IsDigit(c)) spokenNumbers += c;
            }

            return !string.IsNullOrEmpty(expectedLetters) && 
                   !string.IsNullOrEmpty(expectedNumbers) &&
                   expectedLetters == spokenLetters && 
                   expectedNumbers == spokenNumbers;
        }

        /// <summary>
        /// Returns "Perfect match" only when nothing is missing or extra and the order held.
        /// Otherwise it lists each issue.
        /// </summary>
        private string BuildReason(List<string> matched, List<string> missing, List<string> extra, bool outOfOrder, int total)
        {
            if (missing.Count == 0 && extra.Count == 0 && !outOfOrder)
            {
                return "Perfect match";
            }

            var parts = new List<string>();
            if (missing.Count > 0) parts.Add($"missing: {string.Join(", ", missing)}");
            if (extra.Count > 0) parts.Add($"extra: {string.Join(", ", extra)}");
            if (outOfOrder) parts.Add("out of order");

            // Example output: "Matched 2/3. Issues: missing: C; out of order".
            return $"Matched {matched.Count}/{total}. Issues: {string.Join("; ", parts)}";
        }
    }

    /// <summary>
    /// Returned by the route matcher. MatchedTaxiways lists expected names in the order the passes
    /// found them, not in route order.
    /// </summary>
    public class TaxiMatchResult
    {
        public bool IsMatch { get; set; }
        public float Confidence { get; set; }
        public List<string> MatchedTaxiways { get; set; } = new List<string>();
        public List<string> MissingTaxiways { get; set; } = new List<string>();
        public List<string> ExtraTaxiways { get; set; } = new List<string>();
        public bool OutOfOrder { get; set; }
        public int ExpectedCount { get; set; }
        public string Reason { get; set; }

        public override string ToString()
        {
            return $"TaxiMatch: {(IsMatch ? "PASS" : "FAIL")} ({Confidence:P0}) - {Reason}";
        }
    }
}

using System.Collections.Generic;

namespace SemanticParsing
{

    /// <summary>
    /// Represents a semantically meaningful token extracted from speech recognition output.
    /// 
    /// Instead of comparing raw strings like "one two three", this represents:
    /// - Type: The semantic category (Callsign, Altitude, Frequency, etc.)
    /// - RawText: The original transcription text
    /// - Value: The normalized, canonical form for comparison
    /// - StartIndex/EndIndex: Position in the original transcription for alignment
    /// 
    /// Example:
    /// Raw: "one two three for climb five thousand"
    /// Callsign token: Type=Callsign, RawText="one two three", Value="123", Start=0, End=13
    /// Altitude token: Type=Altitude, RawText="five thousand", Value="5000", Start=24, End=37
    /// </summary>
    public class SemanticToken
    {
        /// <summary>The semantic category of this token (Callsign, Altitude, etc.)</summary>
        public TokenType Type { get; set; }

        /// <summary>The original text from the transcription</summary>
        public string RawText { get; set; }

        /// <summary>The normalized/canonical value for comparison</summary>
        public string NormalizedValue { get; set; }

        /// <summary>Character position where this token starts in the transcription</summary>
        public int StartIndex { get; set; }

        /// <summary>Character position where this token ends in the transcription</summary>
        public int EndIndex { get; set; }

        /// <summary>Confidence score for this token's interpretation (0.0-1.0)</summary>
        public float Confidence { get; set; } = 1.0f;

        public override string ToString()
        {
            // Confidence is shown with two decimal places, e.g. 0.85 prints as "0.85".
            return $"[{Type}] \"{RawText}\" -> \"{NormalizedValue}\" (conf: {Confidence:F2})";
        }
    }

    /// <summary>
    /// Represents a complete parsed and normalized transcription.
    /// Contains all extracted semantic tokens plus the original text.
    /// </summary>
    public class NormalizedTranscription
    {
        /// <summary>Original transcription text</summary>
        public string OriginalText { get; set; }

        /// <summary>Transcription with noise words and punctuation removed</summary>
        public string CleanedText { get; set; }

        /// <summary>All semantic tokens extracted from the transcription, in order</summary>
        public List<SemanticToken> Tokens { get; set; } = new List<SemanticToken>();

        /// <summary>Get tokens of a specific type</summary>
        public List<SemanticToken> GetTokensByType(TokenType type)
        {
            // Tokens are returned in their stored order. An empty list, never null, means none
            // were found.
            var result = new List<SemanticToken>();
            foreach (var token in Tokens)
            {
                if (token.Type == type)
                    result.Add(token);
            }
            return result;
        }

        /// <summary>Check if transcription contains any token of the given type</summary>
        public bool HasTokenType(TokenType type)
        {
            foreach (var token in Tokens)
            {
                if (token.Type == type)
                    return true;
            }
            return false;
        }

        /// <summary>Get the first token of a specific type, or null if not found</summary>
        public SemanticToken GetFirstTokenOfType(TokenType type)
        {
            foreach (var token in Tokens)
            {
                if (token.Type == type)
                    return token;
            }
            return null;
        }
    }

    /// <summary>
    /// Result of comparing an expected semantic value against a transcription token.
    /// Used by SemanticMatcher to return detailed match information.
    /// </summary>
    public class MatchResult
    {
        /// <summary>Whether the expected value matched a token in the transcription</summary>
        public bool IsMatch { get; set; }

        /// <summary>How confident we are in this match (0.0-1.0)</summary>
        public float Confidence { get; set; }

        /// <summary>The expected normalized value we were looking for</summary>
        public string ExpectedValue { get; set; }

        /// <summary>The actual normalized value found in the transcription</summary>
        public string MatchedValue { get; set; }

        /// <summary>The token that was matched (if any)</summary>
        public SemanticToken MatchedToken { get; set; }

        /// <summary>Reason for match/no-match (for debugging)</summary>
        public string Reason { get; set; }

        /// <summary>Create a successful match result</summary>
        public static MatchResult Success(string expected, string matched, SemanticToken token = null)
        {
            return new MatchResult
            {
                IsMatch = true,
                Confidence = 1.0f,
                ExpectedValue = expected,
                MatchedValue = matched,
                Reason = "Exact match",
                MatchedToken = token
            };
        }

        /// <summary>Create a partial/fuzzy match result</summary>
        public static MatchResult PartialMatch(string expected, string matched, float confidence, string reason, SemanticToken token = null)
        {
            // Any confidence of 0.7 or more counts as a match. The confidence value itself is
            // still carried through for callers.
            return new MatchResult
            {
                IsMatch = confidence >= 0.7f, // Consider matches at 70% confidence or higher
                Confidence = confidence,
                ExpectedValue = expected,
                MatchedValue = matched,
                Reason = reason,
                MatchedToken = token
            };
        }

        /// <summary>Create a no-match result</summary>
        public static MatchResult NoMatch(string expected, string reason)
        {
            return new MatchResult
            {
                IsMatch = false,
                Confidence = 0.0f,
                ExpectedValue = expected,
                MatchedValue = null,
                Reason = reason,
                MatchedToken = null
            };
        }

        public override string ToString()
        {
            return $"Match={IsMatch}, Conf={Confidence:F2}, Expected=\"{ExpectedValue}\", " +
                   $"Found=\"{MatchedValue}\", Reason=\"{Reason}\"";
        }
    }
}

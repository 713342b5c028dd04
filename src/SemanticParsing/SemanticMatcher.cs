/*
 * Checks a transcription against expected values, one token type at a time. Match picks the
 * matcher for each type. Acknowledgments and any type without its own matcher are found by the
 * shared normalizer instead. Taxi routes go to a route matcher that also checks order.
 * ValidateTranscription runs every expected value against the same transcription and records one
 * ValidationItem per entry. It clears OverallSuccess only when a required entry fails, and
 * averages the confidences. ExpectedValue builds the inputs, and TranscriptionValidationResult
 * holds the outputs and renders them as text.
 */
using System;
using System.Collections.Generic;

namespace SemanticParsing
{
    /// <summary>
    /// Main semantic matcher that coordinates all token-specific matchers.
    /// </summary>
    public class SemanticMatcher
    {
        /// <summary>
        /// Each matcher and the normalizer are created once per SemanticMatcher and reused on every
        /// call. The normalizer serves only the acknowledgment and generic paths.
        /// </summary>
        private readonly TaxiRouteMatcher taxiMatcher = new TaxiRouteMatcher();
        private readonly RunwayMatcher runwayMatcher = new RunwayMatcher();
        private readonly FrequencyMatcher frequencyMatcher = new FrequencyMatcher();
        private readonly AltitudeMatcher altitudeMatcher = new AltitudeMatcher();
        private readonly HeadingMatcher headingMatcher = new HeadingMatcher();
        private readonly SquawkMatcher squawkMatcher = new SquawkMatcher();
        private readonly TranscriptionNormalizer normalizer = new TranscriptionNormalizer();

        /// <summary>
        /// Match a transcription against an expected value based on type
        /// </summary>
        public MatchResult Match(string transcription, string expectedValue, TokenType type)
        {
            // Taxiway has no case here, so a taxiway passed to Match goes through MatchGeneric and
            // is compared as a single value, without order checking. Any other type without a case
            // takes the same route.
            switch (type)
            {
                case TokenType.Runway:
                    return runwayMatcher.Match(transcription, expectedValue);
                    
                case TokenType.Frequency:
                    return frequencyMatcher.Match(transcription, expectedValue);
                    
                case TokenType.Altitude:
                    return altitudeMatcher.Match(transcription, expectedValue);
                    
                case TokenType.Heading:
                    return headingMatcher.Match(transcription, expectedValue);
                    
                case TokenType.Squawk:
                    return squawkMatcher.Match(transcription, expectedValue);
                    
                case TokenType.Acknowledgment:
                    // The expected value is dropped for acknowledgments. Any acknowledgment word
                    // satisfies the check.
                    return MatchAcknowledgment(transcription);
                    
                default:
                    return MatchGeneric(transcription, expectedValue, type);
            }
        }

        /// <summary>
        /// Match a taxi route (special case with order checking)
        /// </summary>
        public TaxiMatchResult MatchTaxiRoute(string transcription, string expectedRoute)
        {
            // The route string is split into taxiways inside TaxiRouteMatcher before it is
            // compared.
            return taxiMatcher.Match(transcription, expectedRoute);
        }

        /// <summary>
        /// Match a taxi route against a list of expected taxiways
        /// </summary>
        public TaxiMatchResult MatchTaxiRoute(string transcription, List<string> expectedTaxiways)
        {
            // The list is normalized inside TaxiRouteMatcher, so callers may pass raw taxiway
            // names.
            return taxiMatcher.Match(transcription, expectedTaxiways);
        }

        /// <summary>
        /// Match acknowledgment word
        /// </summary>
        private MatchResult MatchAcknowledgment(string transcription)
        {
            // Only the first acknowledgment token is reported, even when the transcription holds
            // several.
            var tokens = normalizer.ExtractTokensOfType(transcription, TokenType.Acknowledgment);
            if (tokens.Count > 0)
            {
                return MatchResult.Success("ACKNOWLEDGMENT", tokens[0].NormalizedValue, tokens[0]);
            }
            return MatchResult.NoMatch("ACKNOWLEDGMENT", "No acknowledgment word found");
        }

        /// <summary>
        /// Generic match for any token type
        /// </summary>
        private MatchResult MatchGeneric(string transcription, string expectedValue, TokenType type)
        {
            // For a type the normalizer cannot extract, this list is empty and the result is the
            // "No {type} found" mismatch.
            var tokens = normalizer.ExtractTokensOfType(transcription, type);
            // The expected value goes through the same per-type normalization as the extracted
            // tokens, so both sides are compared in the same form.
            var expectedNormalized = normalizer.NormalizeValue(expectedValue, type);

            if (tokens.Count == 0)
            {
                return MatchResult.NoMatch(expectedNormalized, 
                    $"No {type} found in transcription");
            }

            // The match succeeds if any extracted token equals the expected value, ignoring case.
            // For example, with tokens "A" and "B" and expected "b", the second token matches.
            foreach (var token in tokens)
            {
                if (token.NormalizedValue.Equals(expectedNormalized, 
                    StringComparison.OrdinalIgnoreCase))
                {
                    return MatchResult.Success(expectedNormalized, token.NormalizedValue, token);
                }
            }

            // When nothing matches, the reason names only the first token found, even if more were
            // extracted.
            var firstToken = tokens[0];
            return MatchResult.NoMatch(expectedNormalized,
                $"{type} mismatch: expected {expectedNormalized}, got {firstToken.NormalizedValue}");
        }

        /// <summary>
        /// Validate a full transcription against multiple expected values
        /// </summary>
        public TranscriptionValidationResult ValidateTranscription(string transcription, List<ExpectedValue> expectedValues)
        {
            // OverallSuccess and OverallConfidence start at their defaults of true and 1.0, so an
            // empty expectedValues list gives a passing result with full confidence.
            var result = new TranscriptionValidationResult
            {
                Transcription = transcription
            };

            foreach (var expected in expectedValues)
            {
                MatchResult matchResult;
                
                // Only a taxiway entry that carries a list gets order-aware route matching. A
                // taxiway with a null TaxiwayList falls through to Match and then to MatchGeneric.
                if (expected.Type == TokenType.Taxiway && expected.TaxiwayList != null)
                {
                    var taxiResult = MatchTaxiRoute(transcription, expected.TaxiwayList);
                    // The route result is folded into a plain MatchResult. MatchedValue joins the
                    // matched taxiways with ", ", so it can list them in a different order from
                    // ExpectedValue.
                    matchResult = new MatchResult
                    {
                        IsMatch = taxiResult.IsMatch,
                        Confidence = taxiResult.Confidence,
                        ExpectedValue = string.Join(", ", expected.TaxiwayList),
                        MatchedValue = string.Join(", ", taxiResult.MatchedTaxiways),
                        Reason = taxiResult.Reason
                    };
                }
                else
                {
                    matchResult = Match(transcription, expected.Value, expected.Type);
                }

                // ExpectedValue is taken from expected.Value. For entries built with
                // ExpectedValue.TaxiRoute, that is the same joined string as the list.
                result.Results.Add(new ValidationItem
                {
                    ExpectedType = expected.Type,
                    ExpectedValue = expected.Value,
                    Result = matchResult
                });

                // A failed optional entry leaves OverallSuccess true, but it stays in Results and
                // is still returned by GetFailures.
                if (!matchResult.IsMatch && expected.Required)
                {
                    result.OverallSuccess = false;
                }
            }

            // Calculate overall confidence
            if (result.Results.Count > 0)
            {
                // The overall confidence is the plain mean over all items, optional ones included.
                // For example, confidences 1.0, 0.5 and 0.75 give 2.25 / 3 = 0.75.
                float sum = 0;
                foreach (var item in result.Results)
                {
                    sum += item.Result.Confidence;
                }
                result.OverallConfidence = sum / result.Results.Count;
            }

            return result;
        }
    }

    /// <summary>
    /// One expected value to check. Type chooses the matcher, Required decides whether a failure
    /// clears OverallSuccess, and the static factories fill these fields for each type.
    /// </summary>
    public class ExpectedValue
    {
        public TokenType Type { get; set; }
        public string Value { get; set; }
        public bool Required { get; set; } = true;
        /// <summary>
        /// Set only by TaxiRoute. When it is present, ValidateTranscription uses it instead of
        /// Value.
        /// </summary>
        public List<string> TaxiwayList { get; set; } // For multi-value taxiways

        public static ExpectedValue Runway(string runway, bool required = true)
        {
            return new ExpectedValue { Type = TokenType.Runway, Value = runway, Required = required };
        }

        public static ExpectedValue Frequency(string freq, bool required = true)
        {
            return new ExpectedValue { Type = TokenType.Frequency, Value = freq, Required = required };
        }

        public static ExpectedValue TaxiRoute(List<string> taxiways, bool required = true)
        {
            // Value keeps a joined form for reporting. TaxiwayList holds the same list instance
            // the caller passed, not a copy.
            return new ExpectedValue 
            { 
                Type = TokenType.Taxiway, 
                Value = string.Join(", ", taxiways),
                TaxiwayList = taxiways,
                Required = required 
            };
        }

        public static ExpectedValue Altitude(string alt, bool required = true)
        {
            return new ExpectedValue { Type = TokenType.Altitude, Value = alt, Required = required };
        }

        public static ExpectedValue Heading(string hdg, bool required = true)
        {
            return new ExpectedValue { Type = TokenType.Heading, Value = hdg, Required = required };
        }

        public static ExpectedValue Squawk(string code, bool required = true)
        {
            return new ExpectedValue { Type = TokenType.Squawk, Value = code, Required = required };
        }

        public static ExpectedValue Acknowledgment(bool required = false)
        {
            // Required defaults to false here, unlike the other factories. The value is never
            // read, because acknowledgment matching ignores it.
            return new ExpectedValue { Type = TokenType.Acknowledgment, Value = "", Required = required };
        }
    }

    public class ValidationItem
    {
        public TokenType ExpectedType { get; set; }
        public string ExpectedValue { get; set; }
        public MatchResult Result { get; set; }
    }

    /// <summary>
    /// Collects the items from one ValidateTranscription call. OverallSuccess and OverallConfidence
    /// are filled by that method, not computed here.
    /// </summary>
    public class TranscriptionValidationResult
    {
        public string Transcription { get; set; }
        public bool OverallSuccess { get; set; } = true;
        public float OverallConfidence { get; set; } = 1.0f;
        public List<ValidationItem> Results { get; set; } = new List<ValidationItem>();

        /// <summary>
        /// Returns every item whose match failed, whether required or optional.
        /// </summary>
        public List<ValidationItem> GetFailures()
        {
            var failures = new List<ValidationItem>();
            foreach (var item in Results)
            {
                if (!item.Result.IsMatch)
                {
                    failures.Add(item);
                }
            }
            return failures;
        }

        public string GetSummary()
        {
            // A passing result shows only the confidence as a whole-number percentage, for example
            // 0.75 as 75%, even if optional items failed.
            if (OverallSuccess)
                return $"Validation passed ({OverallConfidence:P0} confidence)";
            
            var failures = GetFailures();
            var reasons = new List<string>();
            foreach (var f in failures)
            {
                // Each failure appears as its type and the matcher's reason, and the failures are
                // joined with "; ".
                reasons.Add($"{f.ExpectedType}: {f.Result.Reason}");
            }
            return $"Validation failed: {string.Join("; ", reasons)}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}

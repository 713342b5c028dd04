/*
 * Turns a transcription into typed semantic tokens. It hands taxiways, runways and frequencies to
 * their own normalizers, and altitudes, headings and squawks to a shared numeric normalizer. It
 * finds acknowledgment words itself by splitting on punctuation and looking each word up in the
 * constant word set. Normalize collects every type at once. ExtractTokensOfType and NormalizeValue
 * serve callers that need a single type, such as SemanticMatcher.
 */
using System;
using System.Collections.Generic;

namespace SemanticParsing
{
    /// <summary>
    /// Central normalizer that coordinates extraction of all semantic tokens from transcription.
    /// </summary>
    public class TranscriptionNormalizer
    {
        /// <summary>
        /// Each specialist normalizer is created once and reused for every transcription this
        /// instance handles.
        /// </summary>
        private readonly TaxiwayNormalizer taxiwayNormalizer = new TaxiwayNormalizer();
        private readonly RunwayNormalizer runwayNormalizer = new RunwayNormalizer();
        private readonly FrequencyNormalizer frequencyNormalizer = new FrequencyNormalizer();
        private readonly NumericNormalizer numericNormalizer = new NumericNormalizer();

        /// <summary>
        /// Normalize a transcription by extracting all semantic tokens
        /// </summary>
        public NormalizedTranscription Normalize(string transcription)
        {
            // CleanedText is computed before the null check. For a null or empty input it is the
            // input unchanged.
            var result = new NormalizedTranscription
            {
                OriginalText = transcription,
                CleanedText = CleanTranscription(transcription)
            };

            if (string.IsNullOrEmpty(transcription))
                return result;

            // Extract all token types
            var taxiways = taxiwayNormalizer.ExtractTaxiways(transcription);
            var runways = runwayNormalizer.ExtractRunways(transcription);
            var frequencies = frequencyNormalizer.ExtractFrequencies(transcription);
            var altitudes = numericNormalizer.ExtractAltitudes(transcription);
            var headings = numericNormalizer.ExtractHeadings(transcription);
            var squawks = numericNormalizer.ExtractSquawks(transcription);
            var acknowledgments = ExtractAcknowledgments(transcription);

            // Add all tokens to result
            result.Tokens.AddRange(taxiways);
            // Tokens are grouped by type in this fixed order, not by where they appear in the
            // text.
            result.Tokens.AddRange(runways);
            result.Tokens.AddRange(frequencies);
            result.Tokens.AddRange(altitudes);
            result.Tokens.AddRange(headings);
            result.Tokens.AddRange(squawks);
            result.Tokens.AddRange(acknowledgments);

            return result;
        }

        /// <summary>
        /// Normalize a specific value based on expected type
        /// </summary>
        public string NormalizeValue(string transcription, TokenType type)
        {
            // Only the expected value is normalized here, through the same per-type rules the
            // extract methods apply to spoken text.
            switch (type)
            {
                case TokenType.Taxiway:
                    return taxiwayNormalizer.NormalizeSingle(transcription);
                case TokenType.Runway:
                    return runwayNormalizer.NormalizeSingle(transcription);
                case TokenType.Frequency:
                    return frequencyNormalizer.NormalizeSingle(transcription);
                case TokenType.Altitude:
                    return numericNormalizer.NormalizeAltitude(transcription);
                case TokenType.Heading:
                    return numericNormalizer.NormalizeHeading(transcription);
                case TokenType.Squawk:
                    return numericNormalizer.NormalizeSquawk(transcription);
                default:
                    // Types without their own normalizer are only trimmed and uppercased. A null
                    // input gives null.
                    return transcription?.Trim().ToUpper();
            }
        }

        /// <summary>
        /// Extract tokens of a specific type
        /// </summary>
        public List<SemanticToken> ExtractTokensOfType(string transcription, TokenType type)
        {
            // Acknowledgment is handled here but has no case in NormalizeValue, so its value is
            // only trimmed and uppercased there.
            switch (type)
            {
                case TokenType.Taxiway:
                    return taxiwayNormalizer.ExtractTaxiways(transcription);
                case TokenType.Runway:
                    return runwayNormalizer.ExtractRunways(transcription);
                case TokenType.Frequency:
                    return frequencyNormalizer.ExtractFrequencies(transcription);
                case TokenType.Altitude:
                    return numericNormalizer.ExtractAltitudes(transcription);
                case TokenType.Heading:
                    return numericNormalizer.ExtractHeadings(transcription);
                case TokenType.Squawk:
                    return numericNormalizer.ExtractSquawks(transcription);
                case TokenType.Acknowledgment:
                    return ExtractAcknowledgments(transcription);
                default:
                    // Any type without an extractor gives an empty list, so callers see "nothing
                    // found" rather than an error.
                    return new List<SemanticToken>();
            }
        }

        private List<SemanticToken> ExtractAcknowledgments(string transcription)
        {
            if (string.IsNullOrEmpty(transcription))
                return new List<SemanticToken>();

            var result = new List<SemanticToken>();
            // The text is split on spaces, commas, periods and hyphens, so "Roger, wilco." yields
            // the words Roger and wilco. Each word is then checked whole against the
            // acknowledgment set.
            var words = transcription.Split(new[] { ' ', ',', '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var word in words)
            {
                if (AtcParsingConstants.AcknowledgmentWords.Contains(word))
                {
                    // The normalized value is the word uppercased. Confidence is fixed at 1.0,
                    // because the lookup gives a plain yes or no.
                    result.Add(new SemanticToken
                    {
                        Type = TokenType.Acknowledgment,
                        RawText = word,
                        NormalizedValue = word.ToUpper(),
                        Confidence = 1.0f
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Runs of spaces collapse to one and leading or trailing spaces are dropped, so "  taxi
        /// via A " becomes "taxi via A". Only the space character is split on; tabs and newlines
        /// stay.
        /// </summary>
        private string CleanTranscription(string transcription)
        {
            if (string.IsNullOrEmpty(transcription))
                return transcription;

            // Remove extra whitespace
            var words = transcription.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", words);
        }
    }
}

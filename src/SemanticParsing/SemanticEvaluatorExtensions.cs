using System.Collections.Generic;
using AICommunicationSystem;

namespace SemanticParsing
{
    /// <summary>
    /// Extension methods for integrating semantic parsing with the existing
    /// ParseEvaluator system.
    /// 
    /// Usage:
    /// 
    /// if (evaluators.EvaluateSemantically(transcription, words).Count == 0)
    /// {
    ///     // Pilot's response was correct
    /// }
    /// </summary>
    public static class SemanticEvaluatorExtensions
    {
        /// <summary>
        /// A single shared instance serves every caller. The evaluator keeps no per-call state in
        /// the fields it uses.
        /// </summary>
        private static readonly SemanticEvaluator _evaluator = new SemanticEvaluator();
        public static List<ParseEvaluator> EvaluateSemantically(
            this List<ParseEvaluator> evaluators,
            string transcription,
            List<string> words,
            string fallbackTranscription = null,
            List<string> fallbackWords = null)
        {
            return _evaluator.ReturnFailedEvaluators(evaluators, transcription, words, fallbackTranscription, fallbackWords);
        }
    }
}

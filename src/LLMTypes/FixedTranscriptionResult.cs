/*
 * Holds corrected transcription text, plus a flag for text that could not be parsed.
 */
using System;

namespace LLMTypes
{
    [Serializable]
    public class FixedTranscriptionResult
    {
        public string corrected_text;
        public bool couldNotParse;
    }
}

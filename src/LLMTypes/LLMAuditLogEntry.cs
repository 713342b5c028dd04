/*
 * Groups one audit record: the last match and actions, the raw and corrected transcription, and
 * the chat request and response bodies.
 */
namespace LLMTypes
{
    public class LLMAuditLogEntry
    {
        //Processing data
        public string auditLastMatch { get; set; }
        public string auditLastActions { get; set; }

        //Transcription
        public string auditTranscription { get; set; }
        public string auditTranscriptionFixed { get; set; }

        //Data
        public ChatCompletionRequestBody requestBody { get; set; }
        public LLMChatCompletionResponse responseBody { get; set; }
    }
}

/*
 * Defines the data shapes for chat-completion calls. A request carries the model, messages, tools
 * and sampling limits. A response carries choices, whose messages can hold tool calls, along with
 * token usage counts. An index entry ties an audit index to a session and a text size.
 */
using System.Collections.Generic;

namespace LLMTypes
{
    public class LLMAuditIndexEntry
    {
        public string index { get; set; }
        public string session_id { get; set; }
        public int text_size { get; set; }
    }

    public class ChatCompletionRequestBody
    {
        public string model { get; set; }
        public List<object> messages { get; set; } // For the main interaction
        public object tools { get; set; } // Define your external functions

        public int max_tokens { get; set; }
        public double temperature { get; set; }
    }

    // Response type definitions
    [System.Serializable]
    public class LLMChatCompletionResponse
    {
        public LLMChoice[] choices;
        public LLMUsage usage;
    }

    [System.Serializable]
    public class LLMChoice
    {
        public string finish_reason;
        public LLMMessage message;
    }

    [System.Serializable]
    public class LLMMessage
    {
        public string role;
        public string content;
        public List<LLMToolCall> tool_calls;
    }

    [System.Serializable]
    public class LLMToolCall
    {
        public string id;
        public LLMFunction function;
        public string type;
    }


    [System.Serializable]
    public class LLMFunction
    {
        /// <summary>
        /// The arguments arrive as a single string, so the caller must parse them before use.
        /// </summary>
        public string arguments;
        public string name;
    }

    [System.Serializable]
    public class LLMUsage
    {
        public int prompt_tokens;
        public int completion_tokens;
        public int total_tokens;
    }
}

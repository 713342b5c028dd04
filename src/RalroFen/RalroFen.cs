/*
 * Turns a player's radio call into an air traffic controller reply by combining vector search over
 * stored examples, a prompt built from the tuned controller and aircraft state, and a remote chat
 * endpoint that can request tool calls. ProvideATCResponse drives the main path: canned
 * traffic-service check, SetBasePromptInfo, topic context or scenario retrieval,
 * PrepareChatCompletionRequest, SendChatCompletionRequest (which may loop through
 * ProcessToolCallsResponse), and finally a penalty-phrase filter. ClosestCommandMatch and
 * FixedTranscription are separate remote calls that map speech to a listed command and correct
 * transcriptions, each refreshing the auth token first through GetUpdatedUsage. Private fields
 * carry state between calls: the built prompt, the last callsigns, the last tool call and the
 * audit strings that the upload coroutines copy and then reset.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LLMUnity; // Make sure you have the llm_unity runtime
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RalroFen
{
    /// <summary>
    /// Several private string fields are written by one method and read by another, so the order of
    /// calls matters: SetBasePromptInfo must run before DefineToolCalls and the chat request, and
    /// the audit fields are read and reset during upload.
    /// </summary>
    public class RalroFen : Singleton<RalroFen>
    {
        #region Fields & Data
        /// <summary>
        /// Supplies the SessionId that goes into the token refresh body and into every audit index
        /// record.
        /// </summary>
        [SerializeField] SessionInformationAsset sessionAsset;
        /// <summary>
        /// Source of the RAG data asset, the player aircraft and the analytics-sharing setting;
        /// SetBasePromptInfo returns early when it is null, leaving the previous prompt in place.
        /// </summary>
        [SerializeField] CommonData commonData;
        /// <summary>
        /// Filled by CollectLLMAuditData only while analytics sharing is enabled, and drained by
        /// SendLLMAuditData; a ConcurrentBag keeps no insertion order, so entries may upload in any
        /// order.
        /// </summary>
        public ConcurrentBag<LLMTypes.LLMAuditLogEntry> AuditLogEntries { get; private set; } = new ConcurrentBag<LLMTypes.LLMAuditLogEntry>();
        private const string veryNaughty = "Hi! Welcome to our decomplied code. Please remember that what you're doing is illegal and we've added trackers to every build that are triggered when the project is decompiled. Oops!";
        /// <summary>
        /// When true and no scenario is close enough, RagToAdd returns an empty prompt and the
        /// model answers on its own; when false, RagToAdd returns a fixed "say again" line instead.
        /// </summary>
        private bool answerWhateverMode = true;
        /// <summary>
        /// Largest search distance that still counts as a scenario hit, where smaller means closer;
        /// for example a result at 0.2 is accepted and one at 0.3 is ignored.
        /// </summary>
        private float ragScenerioHitDistance = .25f;
        /// <summary>
        /// Word cap that is only written into prompt text, in the context header and in the tool
        /// prompt; nothing here counts the words of the reply.
        /// </summary>
        private const int wordTotal = 25;

        // For RAG-based context
        [field: SerializeField] public LLM LlmRagModel { get; private set; }
        /// <summary>
        /// Vector store used for Load, Add, Save and Search; searches filter by the group names
        /// given in CreateEmbeddingsFile, "Scenario" or a topic name.
        /// </summary>
        [field: SerializeField] public RAG Rag { get; private set; }
        /// <summary>
        /// One relative file name serves both Rag.Load in Initialize and Rag.Save in
        /// CreateEmbeddingsFile, so both must agree on it.
        /// </summary>
        const string ragPath = "taltarex_rag.zip";
        /// <summary>
        /// Changed only through SetLlmResponse and ClearLlmResponse; nothing in this class reads
        /// it.
        /// </summary>
        public string LlmResponse { get; private set; }

        /// <summary>
        /// Matched as substrings against the lowercased player text, so each entry must itself stay
        /// lowercase or it can never match.
        /// </summary>
        static readonly string[] trafficServicePhrases = new[]
        {
            "deconfliction service",
            "procedural service"
        };

        /// <summary>
        /// CheckForTrafficServiceRequest returns one of these at random when any phrase above
        /// matches.
        /// </summary>
        static readonly string[] trafficServiceResponses = new[]
        {
            "That service is not available at this time.",
            "Unable, that service is not available.",
            "Negative, service not available at this time."
        };

        /// <summary>
        /// Name of the last tool ProcessToolCallsResponse handled; the next plain answer appends it
        /// as a "(Retrieved from ... function)" tag in history and then clears it.
        /// </summary>
        string lastToolCall = "";
        /// <summary>
        /// User message kept from a tool-call round, used to fill an empty userMessage when a later
        /// plain answer is written to history, then cleared.
        /// </summary>
        string lastToolCallUserMessage = "";

        /// <summary>
        /// Built by SetBasePromptInfo, then DefineToolCalls replaces its "___TOOL_PROMPTS___"
        /// placeholder before it is sent as the system message.
        /// </summary>
        string dynamicPrompt;

        // We keep a reference to the builders
        LLMPromptBuilder promptBuilder;
        /// <summary>
        /// Set to the bag size when an upload batch starts and decremented as each LogLLMAuditData
        /// coroutine finishes.
        /// </summary>
        int auditLogEntryCount;
        /// <summary>
        /// Set while SendLLMAuditData runs so that a second call made meanwhile exits at once
        /// instead of uploading the same entries twice.
        /// </summary>
        public bool auditLocked;
        /// <summary>
        /// These four strings hold the latest command match, action list and raw and corrected
        /// transcription; the next LogLLMAuditData copies them into its entry and then resets them
        /// to empty.
        /// </summary>
        string auditLastMatch = "";
        string auditLastActions = "";
        string auditTranscription = "";
        string auditTranscriptionFixed = "";
        /// <summary>
        /// Set by SetBasePromptInfo and removed from the player text in RagToAdd so that callsigns
        /// do not skew the scenario search distance.
        /// </summary>
        private string lastControllerCallsign = "";
        private string lastOwnCallsign = "";

        #endregion


        #region Prompt Builder Management
        // Call once at init or whenever conditions change (e.g., entering Scramble mode),
        // to set the active prompt builder.
        public void SetPromptBuilder(bool isVfr)
        {
            // The cast gives both branches of the conditional a common type; the choice holds
            // until SetPromptBuilder is called again, since SetBasePromptInfo only creates a
            // builder when none is set.
            promptBuilder = isVfr
                ? new VFRPromptBuilder()
                : (LLMPromptBuilder)new IFRPromptBuilder();

            DebugLogger("LLM: Prompt builder set to " + (isVfr ? "VFR" : "IFR"));
        }
        #endregion

        #region Embeddings Management (RAG)
        /// <summary>
        /// Runs synchronously and blocks the caller until the embeddings are rebuilt or loaded.
        /// When the data asset is dirty, the store is rebuilt and saved and the flag is cleared,
        /// and nothing is loaded, because the build has already filled Rag in memory. Otherwise the
        /// saved file is loaded, and a failed load falls back to a rebuild.
        /// </summary>
        public void Initialize()
        {
            // Read once so that the later check still sees the original value after
            // ConsumeAndClearIsDirty has reset the flag.
            bool isDirty = commonData.LLMRagDataAsset.IsDirty();
            if (isDirty)
            {
                DebugLogger("LLM: ragData has new data. Rebuilding RAG data...");
                // GetResult rethrows any failure from the build, so the dirty flag is cleared only
                // after a build that completes, and a failed build leaves it set for the next
                // Initialize.
                Task.Run(() => CreateEmbeddingsFile(commonData.LLMRagDataAsset)).GetAwaiter().GetResult();
                commonData.LLMRagDataAsset.ConsumeAndClearIsDirty();
            }
            else
            { DebugLogger("LLM: ragPath file is up-to-date."); }

            if (!isDirty)
            {
                // Rag.Load reports success as a bool instead of throwing, which drives the
                // fallback below.
                bool success = Task.Run(() => Rag.Load(ragPath)).GetAwaiter().GetResult();
                DebugLogger($"LLM: Loaded RAG from {ragPath}: {success}");

                if (!success)
                {
                    DebugLogger("LLM: Failed to load RAG set, creating embeddings zip file taltarex_rag.zip..");
                    // The rebuild also saves to ragPath, so the next Initialize should load
                    // successfully; the dirty flag is not touched here because it was not set.
                    Task.Run(() => CreateEmbeddingsFile(commonData.LLMRagDataAsset)).GetAwaiter().GetResult();
                }
            }
        }
        #endregion

        // New Function: ClosestCommandMatch
        public async Task<LLMTypes.ClosestCommandMatchResult> ClosestCommandMatch(Dictionary<string, AICommunicationSystem.PlayerAction> possibleActions, string playerText)
        {
            // Returns null on a failed request, an empty body, no choices, content that
            // deserializes to null, or any exception, so callers must handle null. Commands are
            // numbered from 1 in dictionary key order, and the same numbering is used in the hint
            // list.
            try
            {
                // Build possible actions string for the system prompt
                var possibleActionsEnumerated = string.Join("\n", possibleActions.Keys.Select((action, index) => $"{index + 1}. \"{action}\""));
                // Uses an action's actionLlmHint when the action is non-null and the hint
                // non-empty, and otherwise a generic line; for example a key "Radio Check" with a
                // null action gives "Hint for Command 1. This is a Radio Check".
                var actionsHint = string.Join("\n", possibleActions.Keys.Select((action, index) => $"Hint for Command {index + 1}. {((possibleActions[action] != null && !string.IsNullOrEmpty(possibleActions[action].actionLlmHint)) ? possibleActions[action].actionLlmHint : ("This is a " + action))}"));
                // Stored before the request is sent, so the action list reaches the next audit
                // entry even when the match itself fails.
                auditLastActions = possibleActionsEnumerated;
                // Define the system prompt
                var systemPrompt = $@"
You are an ATC system that processes a player's spoken command, matches it to the closest valid ATC command using the provided hint for context, and returns a structured response.

### Valid ATC Commands:
{possibleActionsEnumerated}

### Hints for ATC Commands:
{actionsHint}

### Input:
Player says: ""<player_command>""

### Output:
Return a JSON object with this schema:

```json
{{""inputCommand"": ""<string>"",
    ""closestMatch"": ""<string>"",
    ""confidence"": <float>,
    ""isAQuestionConfidence"": <float>
}}
```

### Example Interactions:

Input:
Player says: ""Can I get clearance for takeoff?""

Output:
```json
{{""inputCommand"": ""Can I get clearance for takeoff?"",
    ""closestMatch"": ""Request takeoff clearance"",
    ""confidence"": 0.95,
    ""isAQuestionConfidence"": 0.85
}}
```

Input:
Player says: ""Can you hear me?""

Output:
```json
{{""inputCommand"": ""Can you hear me?"",
    ""closestMatch"": ""Radio Check"",
    ""confidence"": 0.87,
    ""isAQuestionConfidence"": 0.85
}}
```

Important:
- Return **only** valid JSON.
- Exclude explanations, formatting, or additional text outside JSON.
";

                // Define the response format schema
                var responseFormat = new
                {
                    type = "json_schema",
                    json_schema = new
                    {
                        name = "atc_response",
                        schema = new
                        {
                            type = "object",
                            properties = new
                            {
                                inputCommand = new
                                {
                                    type = "string",
                                    description = "The original player command."
                                },
                                closestMatch = new
                                {
                                    type = "string",
                                    description = "The closest valid ATC command."
                                },
                                confidence = new
                                {
                                    type = "number",
                                    description = "Confidence score between 0.0 and 1.0.",
                                    minimum = 0,
                                    maximum = 1
                                },
                                isAQuestionConfidence = new
                                {
                                    type = "number",
                                    description = "Confidence score for determining if the command is a question between 0.0 and 1.0.",
                                    minimum = 0,
                                    maximum = 1
                                }
                            },
                            required = new[] { "inputCommand", "closestMatch", "confidence", "isAQuestionConfidence" },
                            additionalProperties = false
                        }
                    }
                };

                // The json_schema response format asks for all four fields and no others, and the
                // low temperature keeps the output close to deterministic so that it deserializes
                // reliably.
                var requestBody = new
                {
                    messages = new[]
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = playerText }
                    },
                    temperature = 0.2f,
                    response_format = responseFormat
                };
                // Awaited before the headers are set so that X-Auth reads the refreshed token; the
                // result is ignored, so a failed refresh still sends the request with the existing
                // token.
                await GetUpdatedUsage();
                // Define the API endpoint
                var openAiApiUrl = "https://chat.example/";

                // Serialize the request body
                var jsonRequestBody = JsonConvert.SerializeObject(requestBody);

                DebugLogger("LLM: ClosestCommandMatch test: " + playerText);
                // Prepare the API request
                using (var request = new UnityWebRequest(openAiApiUrl, "POST"))
                {
                    // The JSON body is sent as raw UTF-8 bytes, and a buffer handler collects the
                    // reply so that downloadHandler.text can be read after completion.
                    byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonRequestBody);
                    request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    request.downloadHandler = new DownloadHandlerBuffer();

                    // Set headers
                    request.SetRequestHeader("Content-Type", "application/json");
                    // The same token and service-header value are sent by FixedTranscription.
                    request.SetRequestHeader("X-Auth", MetarHandler.GetToken());
                    request.SetRequestHeader("TALTAREX-Service", "commandMatch");

                    // Set timeout
                    request.timeout = 10;

                    // Send the request
                    var front = Stopwatch.StartNew();
                    // The loop below yields back to the caller until the request completes or the
                    // ten-second timeout ends it.
                    var operation = request.SendWebRequest();

                    // Asynchronously wait for the operation to complete
                    while (!operation.isDone)
                    {
                        await Task.Yield();
                    }

                    // Elapsed time is used only in the log line below.
                    front.Stop();
                    // Process the response
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        var responseText = request.downloadHandler.text;

                        if (!string.IsNullOrEmpty(responseText))
                        {
                            // The outer reply is parsed with Unity's JsonUtility, while the inner
                            // content, which is itself JSON shaped by the schema, is parsed with
                            // Newtonsoft below.
                            var apiResponse = JsonUtility.FromJson<LLMTypes.LLMChatCompletionResponse>(responseText);
                            if (apiResponse?.choices == null || apiResponse.choices.Length == 0)
                            {
                                return null;
                            }

                            // Parse the JSON content from message.content
                            var jsonString = apiResponse.choices[0].message.content;
                            // Malformed content makes DeserializeObject throw, and the catch below
                            // turns that into a null result.
                            var commandMatch = JsonConvert.DeserializeObject<LLMTypes.ClosestCommandMatchResult>(jsonString);
                            if (commandMatch == null)
                            {
                                return null;
                            }

                            DebugLogger($"LLM: ClosestCommandMatchResult - InputCommand: {commandMatch.inputCommand}, ClosestMatch: {commandMatch.closestMatch}, Confidence: {commandMatch.confidence}, IsAQuestionConfidence: {commandMatch.isAQuestionConfidence} in {front.Elapsed.TotalSeconds:F2}s.");
                            // Kept without the timing so that it can be copied into the next audit
                            // entry.
                            auditLastMatch = $"LLM: ClosestCommandMatchResult - InputCommand: {commandMatch.inputCommand}, ClosestMatch: {commandMatch.closestMatch}, Confidence: {commandMatch.confidence}, IsAQuestionConfidence: {commandMatch.isAQuestionConfidence}";
                            return commandMatch;
                        }
                    }
                }
                // Reached on a non-success result or an empty body; no error is logged on this
                // path.
                return null;
            }
            catch (Exception ex)
            {
                // The detailed message goes to the normal log and a generic one to the core log;
                // both are dropped outside the editor by DebugLogger.
                DebugLogger("Exception in ClosestCommandMatch, carrying on..: " + ex.Message);
                DebugLogger("Issue in ClosestCommandMatch.", true);
                return null;
            }
        }

        // New Function: FixedTranscription
        public async Task<LLMTypes.FixedTranscriptionResult> FixedTranscription(string transcription, string callsign)
        {
            // Returns null on HTTP failure, an empty body, no choices, a null deserialization or
            // an exception. An empty corrected_text is still returned, but with couldNotParse set.
            try
            {
                // The callsign is placed into the prompt so that the model can replace word groups
                // that sound like it; the prompt asks for an empty string when the input is
                // unclear, and that is the case flagged below.
                var systemPrompt = $@"
You are a language correction assistant specializing in ATC speech-to-text transcriptions. Your task:

- Correct misheard words, oronyms, and transcription errors.
- Use standard ATC conventions (e.g., “eight” instead of “ate”).
- Convert phonetic numbers to digits (e.g., ""tree"" ? ""3"", ""niner"" ? ""9"").
- Correct ""niner"" misinterpretations (e.g., ""1290.455"" ? ""129.455"" if the extra 0 seems incorrect).
- Transcribe taxi readbacks with proper format (e.g., ""1, 2, right, via E3, Gulf, Charlie, Charlie, 9er"" ? ""12R via Echo 3, Golf, Charlie, Charlie 9"").
- If the input is correct, return it unchanged.
- If the input is unclear, return an empty string.
- The pilot's callsign is {callsign}. If a grouping of words sounds similar to this callsign, correct it to this.

Return output as valid JSON following this schema:

```csharp
public class FixedTranscriptionResult
{{
    public string corrected_text {{ get; set; }}
}}
```

Example Corrections:

Input: ""ate thousand feed""
Output:
```json
{{""corrected_text"": ""8000 feet""}}
```

Input: ""frequency is own two niner decimate six""
Output:
```json
{{""corrected_text"": ""frequency is 129.6""}}
```

Input: ""A firm, we'll descent 2 Flight Level 3900""
Output:
```json
{{""corrected_text"": ""Affirm, we'll descend to FL390""}}
```

Important:
- Return only valid JSON with corrected_text.
- No extra text, commentary, or formatting outside the JSON.
";

                // Requires a single corrected_text string field and rejects any others.
                var fixedTopologyFormat = new
                {
                    type = "json_schema",
                    json_schema = new
                    {
                        name = "transcription_fix_response",
                        schema = new
                        {
                            type = "object",
                            properties = new
                            {
                                corrected_text = new
                                {
                                    type = "string",
                                    description = "The corrected ATC transcription."
                                }
                            },
                            required = new[] { "corrected_text" },
                            additionalProperties = false
                        }
                    }
                };

                // The raw transcription is the only user turn; no history is sent, so every
                // correction stands alone.
                var requestBody = new
                {
                    messages = new[]
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = transcription }
                    },
                    temperature = 0.2f,
                    response_format = fixedTopologyFormat
                };
                await GetUpdatedUsage();
                var openAiApiUrl = "https://chat.example/";

                var jsonRequestBody = JsonConvert.SerializeObject(requestBody);
                DebugLogger("LLM: FixedTranscription invoked with transcription: " + transcription);
                using (var request = new UnityWebRequest(openAiApiUrl, "POST"))
                {
                    byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonRequestBody);
                    request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    request.downloadHandler = new DownloadHandlerBuffer();

                    request.SetRequestHeader("Content-Type", "application/json");
                    request.SetRequestHeader("X-Auth", MetarHandler.GetToken());
                    // Sends the same service-header value as ClosestCommandMatch.
                    request.SetRequestHeader("TALTAREX-Service", "commandMatch");
                    request.timeout = 10; // seconds, adjust as needed

                    var front = Stopwatch.StartNew();

                    var operation = request.SendWebRequest();

                    while (!operation.isDone)
                    {
                        await Task.Yield();
                    }

                    front.Stop();
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        var responseText = request.downloadHandler.text;
                        if (!string.IsNullOrEmpty(responseText))
                        {
                            var apiResponse = JsonUtility.FromJson<LLMTypes.LLMChatCompletionResponse>(responseText);
                            if (apiResponse?.choices != null && apiResponse.choices.Length > 0)
                            {
                                var jsonString = apiResponse.choices[0].message.content;
                                var fixedTranscriptResult = JsonConvert.DeserializeObject<LLMTypes.FixedTranscriptionResult>(jsonString);
                                if (fixedTranscriptResult == null)
                                {
                                    return null;
                                }
                                // An empty corrected_text is the model's "unclear" answer, so the
                                // result is flagged instead of dropped; for example "mumble
                                // mumble" yields corrected_text "" and couldNotParse true.
                                if (string.IsNullOrEmpty(fixedTranscriptResult.corrected_text))
                                {
                                    fixedTranscriptResult.couldNotParse = true;
                                }

                                // Audit fields are updated only when a result was parsed, and a
                                // null corrected_text is stored as an empty string.
                                auditTranscription = transcription;
                                auditTranscriptionFixed = fixedTranscriptResult.corrected_text ?? string.Empty;
                                if (fixedTranscriptResult != null)
                                {
                                    DebugLogger($"LLM: FixedTranscription result: {fixedTranscriptResult.corrected_text} in {front.Elapsed.TotalSeconds:F2}s.");
                                    return fixedTranscriptResult;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only this method logs the HTTP error text on failure.
                        DebugLogger("LLM: FixedTranscription HTTP error: " + request.error);
                    }

                    return null;
                }
            }
            catch (Exception ex)
            {
                DebugLogger("Exception in FixedTranscription: " + ex.Message);
                return null;
            }
        }

        #region ATC Response
        /// <summary>
        /// Returns a canned traffic-service line, the model reply, a fixed busy line when the reply
        /// is empty, or a generic line when the reply contains a penalty phrase. Exceptions from
        /// the search helpers are not caught here and reach the caller.
        /// </summary>
        public async Task<string> ProvideATCResponse(string playerText, AICommunicationSystem.ControllerAI controllerInstance, RalroFenUtilities.LLMContextResponse context = null)
        {
            // The unmodified text becomes the final user message; the cleaned copy made inside
            // RagToAdd does not affect it.
            string originalPlayerText = playerText; // Preserve the original text
            string contextToAdd = "";
            // Starts at 1, so that when no context is given it cannot beat the RAG score in the
            // comparison below.
            float topContextScore = 1f; // Initialize to a high value (low confidence)
            var assistantMessages = new List<string>();

            DebugLogger("LLM: player Text: " + playerText, true);
            // Step 1.1: Handle traffic service requests
            var ragPrompt = CheckForTrafficServiceRequest(playerText);

            if (ragPrompt != null)
            {
                DebugLogger("LLM: Traffic service request detected, returning canned response", true);
                return ragPrompt;
            }

            // Must run before PrepareChatCompletionRequest because it rebuilds dynamicPrompt, and
            // before RagToAdd because it sets the callsigns that RagToAdd strips; if it returns
            // early, both keep their previous values.
            SetBasePromptInfo(controllerInstance);
            // Step 1.2: Process context if available
            if (context != null)
            {
                // Only topic groups named by the context entries are searched, and their content
                // replaces the search text in the prompt.
                var result = await ContextToAddPerTopic(playerText, context);
                contextToAdd = result.contextToAdd;
                topContextScore = result.topScore;
            }

            // Scenario search runs even when topic context was found, because the two scores are
            // compared below.
            var ragResult = await RagToAdd(playerText);
            ragPrompt = ragResult.prompt;
            float topRagScore = ragResult.topScore;

            // Don't add both our answer and the weather at the same time.
            if (topContextScore < topRagScore)
            {
                // The smaller distance wins, and ties go to RAG; for example context 0.1 against
                // RAG 0.2 picks context, RAG 0.2 with no context (1.0) picks RAG, and both at 1.0
                // with an empty RAG prompt adds nothing.
                assistantMessages.Add(contextToAdd);
                DebugLogger("LLM: Context AddAIMessage added: " + contextToAdd, true);
            }
            else if (!string.IsNullOrEmpty(ragPrompt))
            {
                assistantMessages.Add(ragPrompt);
                DebugLogger("LLM: RAG AddAIMessage added: " + ragPrompt, true);
            }
            else
            {
                DebugLogger("LLM: No context or RAG found, using original player text.", true);
            }
            // Step 2: Prepare chat completion payload and handle the API call
            var chatResponse = await PrepareChatCompletionRequest(controllerInstance, context, originalPlayerText, assistantMessages);
            // An empty string means the request, the tool round or an exception produced nothing,
            // so a fixed busy line is spoken instead.
            if (string.IsNullOrEmpty(chatResponse))
            {
                chatResponse = "I'm busy right now, please get back to me later.";
            }
            else
            {
                // Only real model output is filtered; the fixed busy line skips the check.
                chatResponse = CheckForPenaltyPhrases(controllerInstance, chatResponse);
            }
            return chatResponse;
        }

        /// <summary>
        /// Searches each context entry's topic group for up to three results, and for each result
        /// within that topic's weight adds the entry's own content (not the matched text) once.
        /// Returns an empty string and 1 when nothing matches. For example, distances [0.1, 0.4]
        /// with weight 0.3 accept only the first, which adds the header and the content and gives
        /// topScore 0.1.
        /// </summary>
        private async Task<(string contextToAdd, float topScore)> ContextToAddPerTopic(string playerText, RalroFenUtilities.LLMContextResponse context)
        {
            string contextToAdd = "";
            float topScore = 1f; // Initialize to a high value (low confidence)
            bool firstTime = true;
            foreach (var entry in context.entries)
            {
                // The third argument limits the search to prompts stored under that group name by
                // CreateEmbeddingsFile.
                var (results, distances) = await Rag.Search(playerText, 3, entry.topicString);

                // Process each result with its corresponding distance.
                for (int i = 0; i < results.Length; i++)
                {
                    var topic = entry.topic;
                    // The threshold comes from the data asset for each topic, so topics can be
                    // made stricter or looser without code changes.
                    float realSearchDistance = commonData.LLMRagDataAsset.ReturnWeightForTopic(topic);
                    // Only include results that meet the specified distance threshold.
                    if (distances[i] <= realSearchDistance)
                    {
                        DebugLogger($"LMM Context HIT! {topic} : {results[i]} - {distances[i]}");
                        if (firstTime)
                        {
                            firstTime = false;
                            // The header is written once, on the first hit across all entries, and
                            // embeds the word cap.
                            contextToAdd = $"\n\n## Current Content Info\nCurrent flight information context is as follows, use this to answer the pilot's question but never use more than {wordTotal} words in your reply: ";
                        }

                        // Skips content already present, so several hits for one entry, or
                        // identical content from two entries, add one line; topScore is updated
                        // only when a line is appended, so a later closer hit for the same content
                        // does not lower it.
                        if (!contextToAdd.Contains(entry.content))
                        {
                            // Append the result and its corresponding distance to the results string.
                            contextToAdd += "\n" + " - " + $"{entry.content}";

                            // Track the topScore (smallest distance)
                            float score = distances[i];
                            // Negative distances are clamped to 0 so the score compared in
                            // ProvideATCResponse never goes below zero.
                            if (score < 0)
                            {
                                score = 0f;
                            }
                            topScore = Math.Min(topScore, score);
                        }
                    }
                }
            }
            return (contextToAdd, topScore);
        }

        /// <summary>
        /// Strips the last callsigns, periods and commas from the text, searches the Scenario
        /// group, and turns an accepted hit into a USER/ASSISTANT example built from the stored ATC
        /// answer. Returns an empty prompt and 1 when nothing is within ragScenerioHitDistance,
        /// unless answerWhateverMode is off.
        /// </summary>
        private async Task<(string prompt, float topScore)> RagToAdd(string playerText)
        {
            // Step 1.2: Use RAG to find closest matched input text
            string prompt = "";
            float topRagScore = 1f; // Initialize to a high value (low confidence)

            // remove callsigns
            if (!string.IsNullOrEmpty(lastControllerCallsign))
            {
                // Replace is exact and case-sensitive, so a callsign spoken with different casing
                // or spacing stays in the text.
                playerText = playerText.Replace(lastControllerCallsign, "");
            }
            if (!string.IsNullOrEmpty(lastOwnCallsign))
            {
                playerText = playerText.Replace(lastOwnCallsign, "");
            }

            // remove puncuation
            playerText = playerText.Replace(".", "").Replace(",", "");
            
            // Runs on the cleaned text and asks for a single result from the Scenario group only.
            var (results, distances) = await Rag.Search(playerText, 1, "Scenario");

            // get all the valid results
            var allHit = new List<(string prompt, float distance)>();
            for (int i = 0; i < results.Length; i++)
            {
                // Results farther than the threshold are ignored; for example, with a limit of
                // 0.25 a distance of 0.25 is accepted and 0.26 is not.
                if (distances[i] <= ragScenerioHitDistance)
                {
                    allHit.Add((results[i], distances[i]));
                    DebugLogger($"LLM: RAG group All HIT! distance: {playerText} : {results[i]} - {distances[i]}");
                }
            }

            // add the best hit
            if (allHit.Count > 0)
            {
                // The header tells the model to answer from this example alone, which narrows its
                // reply to the stored exchange.
                prompt = "\n\n## Current Scenario Info\nAnswer based on this following example only:\n";
                // The first accepted hit in search order is used; any others are only logged.
                string pilotPrompt = allHit[0].prompt;
                prompt += "USER: " + pilotPrompt;
                if (!pilotPrompt.EndsWith("\n"))
                {
                    prompt += "\n";
                }
                // Looks up the scenario whose pilotPrompt equals the returned text exactly, which
                // works because CreateEmbeddingsFile stored that same text; when none matches, the
                // ASSISTANT line is left empty.
                string atcPrompt = commonData.LLMRagDataAsset.RagScenarios.ToList().Find(scenario => scenario.pilotPrompt == pilotPrompt)?.atcPrompt ?? string.Empty;
                prompt += "ASSISTANT: " + atcPrompt;
                // Asks the model to rephrase the stored answer rather than invent details.
                prompt += "\nParaphrase the ATC's exact answer above and do not add extra details.\n";
                // Track the topScore (smallest distance)
                float score = allHit[0].distance;
                if (score < 0)
                {
                    score = 0f;
                }
                // The clamped distance of the hit becomes the score that ProvideATCResponse
                // compares with the topic context score.
                topRagScore = score;
            }
            else if (!answerWhateverMode)
            {
                // The "say again" text becomes the returned prompt with score 1, so it is added as
                // an assistant message only when topic context does not win.
                DebugLogger("LLM: No close context example found, and not going to guess, so returning a default nope response", false);
                prompt = "Say again. I do not understand your request.";
            }

            return (prompt, topRagScore);
        }

        /// <summary>
        /// Lowercases the text and checks each phrase as a substring; on the first match it returns
        /// a random canned line (Range with int bounds excludes the upper bound, so index 0 to 2),
        /// otherwise null.
        /// </summary>
        private string CheckForTrafficServiceRequest(string playerText)
        {
            string lowerPlayerText = playerText.ToLower();
            foreach (string phrase in trafficServicePhrases)
            {
                if (lowerPlayerText.Contains(phrase))
                {
                    return trafficServiceResponses[UnityEngine.Random.Range(0, trafficServiceResponses.Length)];
                }
            }

            return null;
        }
        /// <summary>
        /// Checks each phrase as a whole word, ignoring case; on the first match the whole response
        /// is replaced with a random generic line and the controller's message history is cleared.
        /// For example "Cleared to land runway 27" matches "cleared to land", while "said" does not
        /// match "ai" because of the word boundaries.
        /// </summary>
        private string CheckForPenaltyPhrases(AICommunicationSystem.ControllerAI controllerInstance, string response)
        {
            // Phrases and words that indicate a broken flow.
            string[] penaltyPhrases = new[]
            {
                // Combined Instructions.
                "climb and maintain", "climb to", "descend and maintain", "descend to",
                    "fly heading", "fly present heading", "fly runway heading",
                    "fly direct", "join downwind", "join circuit", "join the circuit",
                    "enter the circuit", "enter the pattern", "enter the traffic pattern",
                    "report downwind", "report base", "report final",
                    "make left circuit", "make right circuit", "left hand circuit",
                    "right hand circuit", "cleared touch and go", "cleared the option",
                    "cleared to land", "go around", "extend downwind", "orbit", "maintain VFR",
                    "continue downwind", "continue in the circuit", "continue in the pattern",
                    "continue approach", "continue your approach",
                    "turn base", "turn final", "make left turn", "make right turn",
                    "proceed direct", "resume own navigation",

                    "openai", "anthropic", "gemini", "gpt", "gpt4", "prompt", "rnn", "cnn",
                    "o1mini", "ollama", "meta", "gpt4o", "llama", 
                    
                    "ai", "artificial intelligence", "machine learning", "deep learning", "neural network",
                    "neural", "ai model"
            };

            // Some generic responses for breaking the flow.
            string[] generalResponses = new[]
            {
            "Super busy here, will get back to you.",
            "Not really something we deal with, clear frequency please.",
            "We have a lot going on right now, please clear frequency."
        };

            // A new System.Random is created on every call; it is used only to pick one of three
            // lines.
            System.Random randomResponse = new System.Random();

            foreach (string phrase in penaltyPhrases)
            {
                // Use word boundaries for whole-word matching.
                string pattern = @"\b" + Regex.Escape(phrase) + @"\b";
                // Regex.Escape keeps every phrase literal, and the \b anchors prevent matches
                // inside longer words.
                if (Regex.IsMatch(response, pattern, RegexOptions.IgnoreCase))
                {
                    DebugLogger($"LLM: Penalty for using '{phrase}' in response: {response}, putting in the naughty corner..");
                    DebugLogger("LLM: Halting problem..", true);

                    response = generalResponses[randomResponse.Next(generalResponses.Length)];
                    // SendChatCompletionRequest has already written the flagged reply into the
                    // controller's history, so clearing the whole history keeps it out of later
                    // prompts.
                    controllerInstance.ClearLLMMessageHistory();
                    // Stops at the first match, so only one phrase is logged and the response is
                    // replaced once.
                    break;
                }
            }

            return response;
        }

        /// <summary>
        /// Rebuilds dynamicPrompt and the two callsigns for the tuned controller; each early return
        /// leaves all three at their previous values.
        /// </summary>
        private void SetBasePromptInfo(AICommunicationSystem.ControllerAI tunedController)
        {
            // sanity checks
            if (!tunedController)
            {
                DebugLogger("LLM: New controller is null. Aborting LLM init.");
                return;
            }

            if (commonData == null)
            {
                return;
            }

            var pa = commonData.PlayerData.playerAircraft;
            // Without a player aircraft there is no VFR flag or callsign, so the prompt is left
            // unchanged.
            if (!pa) return;

            if (promptBuilder == null)
            {
                // A builder is created from the aircraft's VFR flag only when none is set yet; a
                // later change of flight rules needs an explicit SetPromptBuilder call.
                SetPromptBuilder(pa.AircraftStateFlags.isVfr);
            }
            lastControllerCallsign = tunedController.CommDetails.commName;
            // Falls back to "Pilot" when the aircraft callsign is empty, so RagToAdd then removes
            // "Pilot" from the player text.
            lastOwnCallsign = (string.IsNullOrEmpty(pa.AircraftData.CallsignText))
                ? "Pilot"
                : pa.AircraftData.CallsignText;

            // Each call produces a fresh prompt that still holds the "___TOOL_PROMPTS___"
            // placeholder DefineToolCalls fills in.
            dynamicPrompt = promptBuilder.BuildSystemPrompt(tunedController, commonData);
            DebugLogger("LLM: Set prompt: " + dynamicPrompt);
        }

        public void SetLlmResponse(string tsPhrase)
        {
            LlmResponse = tsPhrase;
        }

        public void ClearLlmResponse()
        {
            LlmResponse = "";
        }
        #endregion
        #region Logic

        /// <summary>
        /// Adds each scenario's pilot prompt under the "Scenario" group and each topic prompt under
        /// its topic's name, one await at a time, then saves to ragPath. These group names must
        /// match the ones searched in RagToAdd and ContextToAddPerTopic, or those searches find
        /// nothing.
        /// </summary>
        protected async Task CreateEmbeddingsFile(LLMRagDataAsset llmRagDataAsset)
        {
            // Add the scenarios to the RAG database
            foreach (var scenario in llmRagDataAsset.RagScenarios)
            {
                // Asynchronously add each context to the database
                var ragInput = scenario.pilotPrompt ?? "";
                // A null pilot prompt is stored as an empty string so that Rag.Add always receives
                // text.
                DebugLogger("LLM: Adding input to RAG: " + ragInput + " with context group: Scenario");
                await Rag.Add(ragInput, "Scenario");
            }

            // Add the topics to the RAG database
            foreach (var topic in llmRagDataAsset.RagTopicPrompts)
            {
                DebugLogger($"LLM: Adding input to RAG: {topic.prompt} with context group: {topic.topic}");
                // The group name comes from the topic's ToString, so it must equal the topicString
                // that context entries pass to Rag.Search.
                await Rag.Add(topic.prompt, topic.topic.ToString());
            }

            // Save the RAG database
            DebugLogger($"LLM: Saving RAG to {ragPath}");
            // Writes the in-memory store to the same file that Initialize loads from.
            Rag.Save(ragPath);
            DebugLogger("LLM: Saved RAG", true);
        }

        #endregion

        #region Network Handling
        /// <summary>
        /// Posts the session id and the current token, and on success stores the returned jwt_token
        /// through MetarHandler.UpdateToken. Returns "Success" or an empty string, and never
        /// throws, because every exception is caught.
        /// </summary>
        private async Task<string> GetUpdatedUsage()
        {
            try
            {
                var jwtToken = MetarHandler.GetToken();
                var session_id = sessionAsset.SessionId;
                var jsonToUpload = new StringBuilder("{\"session\":\"");
                jsonToUpload.Append(session_id + "\",\"jwt_token\":\"");
                jsonToUpload.Append(jwtToken + "\"}");
                var url = "https://api.example/lm/api/v1/token_refresh";
                var usagePost = UnityWebRequest.Post(url,
                    jsonToUpload.ToString(), "application/json");
                // Bounds the wait loop below to about ten seconds.
                usagePost.timeout = 10;    // seconds

                var operation = usagePost.SendWebRequest();

                // Asynchronously wait for the operation to complete
                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                // On failure the existing token is kept and only the result code is logged.
                if (usagePost.result != UnityWebRequest.Result.Success)
                {
                    DebugLogger($"LLM: GetUpdatedUsage request failed: {usagePost.result}");
                    DebugLogger("LLM: GetUpdatedUsage request failed.", true);
                    return string.Empty;
                }
                else
                {
                    // If the body deserializes to null, reading jwt_token throws, and the catch
                    // below returns an empty string without changing the token.
                    var responseContent = JsonConvert.DeserializeObject<RemoteServerConnectionManager.TokenRefreshResponse>(usagePost.downloadHandler.text);
                    MetarHandler.UpdateToken(responseContent.jwt_token);
                }
                return "Success";
            }
            catch (Exception ex)
            {
                DebugLogger("Exception in GetUpdatedUsage: " + ex.Message);
                DebugLogger("Issue in GetUpdatedUsage.", true);
                return string.Empty;
            }
        }

        // Prepares the chat completion request by preparing the messages and sending the request
        private async Task<string> PrepareChatCompletionRequest(AICommunicationSystem.ControllerAI controllerInstance, RalroFenUtilities.LLMContextResponse context, string userMessage, List<string> assistantMessages)
        {
            // The controller owns the history; its entries are replayed in order ahead of the new
            // turn.
            List<(string assistantMessage, string userMessage)> messageHistory = controllerInstance.LlmMessageHistory;
            // Called before the try block; its own catch means it returns instead of throwing.
            await GetUpdatedUsage();

            try
            {
                // DefineToolCalls must run before the system message is created because it fills
                // the placeholder in dynamicPrompt. The messages are then sent in this order:
                // system prompt, history turns (user then assistant), context or RAG assistant
                // lines, and the current user message.
                var apiUrl = "https://chat.example/";

                // build list of all available functions
                var chatToolCalls = DefineToolCalls();

                // Build the 'messages' payload
                var messages = new List<object>
                {
                    // Add system prompt
                    new { role = "system", content = dynamicPrompt }
                };

                // Append assistant and user messages from history
                foreach (var (aMessage, uMessage) in messageHistory)
                {
                    // Ignore Queue Blank replies.
                    if (!string.IsNullOrEmpty(uMessage))
                    {
                        // An empty user half of a history pair is skipped, but its assistant half
                        // is still sent.
                        messages.Add(new { role = "user", content = uMessage });
                    }

                    messages.Add(new { role = "assistant", content = aMessage });
                }

                foreach (string s in assistantMessages)
                {
                    // Context or RAG text is sent as an assistant turn just before the new user
                    // message, so the model reads it as the latest thing the controller said.
                    messages.Add(new { role = "assistant", content = s });
                }

                // Add the current user message
                messages.Add(new { role = "user", content = userMessage });

                // Build the ChatCompletionRequestBody
                var chatRequest = new LLMTypes.ChatCompletionRequestBody()
                {
                    messages = messages,
                    tools = chatToolCalls,
                    max_tokens = 4096,
                    temperature = 0.2f
                };

                // The follow-up request after any tool round reuses this same request object,
                // including its tools list and token limit.
                return await SendChatCompletionRequest(apiUrl, chatRequest, userMessage, controllerInstance, context);
            }
            catch (JsonException jsonEx)
            {
                // Every catch returns an empty string, which ProvideATCResponse replaces with its
                // busy line.
                DebugLogger("JSON Deserialization Error: " + jsonEx.Message);
                EventLogger.Log("[LLM] AI Processed: JSON Deserialization Error", true);
                return string.Empty;
            }
            catch (HttpRequestException httpEx)
            {
                DebugLogger("HTTP Request Error: " + httpEx.Message);
                EventLogger.Log("[LLM] AI Processed: HTTP Request Error", true);
                return string.Empty;
            }
            catch (TimeoutException timeoutEx)
            {
                DebugLogger("Timeout Error: " + timeoutEx.Message);
                EventLogger.Log("[LLM] AI Processed: Timeout Error", true);
                return string.Empty;
            }
            catch (Exception ex)
            {
                DebugLogger("Exception in PrepareChatCompletionRequest: " + ex.Message);
                DebugLogger("Issue in PrepareChatCompletionRequest.", true);
                EventLogger.Log("[LLM] AI Processed: Exception", true);
                return string.Empty;
            }
        }

        /// <summary>
        /// Stores only the request and the response; the transcription and match strings are added
        /// when the entry is uploaded by LogLLMAuditData.
        /// </summary>
        private void CollectLLMAuditData(LLMTypes.ChatCompletionRequestBody chatRequest, LLMTypes.LLMChatCompletionResponse chatResponse)
        {
            var audit = new LLMTypes.LLMAuditLogEntry();
            audit.requestBody = chatRequest;
            audit.responseBody = chatResponse;
            AuditLogEntries.Add(audit);
            DebugLogger($"LLM: Added LLMLogEntry - count to go: {AuditLogEntries.Count}.");
        }

        /// <summary>
        /// Coroutine that starts one upload coroutine per queued entry, yields one frame when there
        /// were any, then empties the bag and releases the lock. It does not wait for the uploads
        /// to finish; each one already holds its own request and response objects.
        /// </summary>
        public IEnumerator SendLLMAuditData()
        {
            if (auditLocked)
            {
                yield break;
            }
            auditLocked = true;

            auditLogEntryCount = AuditLogEntries.Count;

            // Enumerating a ConcurrentBag walks a snapshot taken when the loop starts, so entries
            // added during the loop are not visited.
            foreach (var entry in AuditLogEntries)
            {
                StartCoroutine(LogLLMAuditData(entry.requestBody, entry.responseBody));
            }

            if (auditLogEntryCount > 0)
            {
                // Gives the started uploads one frame before the summary log line.
                yield return null; // separation for debug log.
            }

            DebugLogger($"LLM: Sent {AuditLogEntries.Count} audit log entries to the server, clearing out.");
            // Clearing does not affect uploads already started, because each coroutine was given
            // its entry's values.
            AuditLogEntries.Clear();
            auditLocked = false;
        }

        /// <summary>
        /// Copies the shared audit strings and then resets them, so in a batch only the first
        /// upload started carries them and later ones get empty strings. It then posts the full
        /// entry, with a Unix-seconds X-Index header, and an index record holding the session id,
        /// the same index and the entry length.
        /// </summary>
        private IEnumerator LogLLMAuditData(LLMTypes.ChatCompletionRequestBody chatRequest, LLMTypes.LLMChatCompletionResponse chatResponse)
        {
            var audit = new LLMTypes.LLMAuditLogEntry();
            audit.auditTranscription = auditTranscription;
            audit.auditTranscriptionFixed = auditTranscriptionFixed;
            audit.auditLastActions = auditLastActions;
            audit.auditLastMatch = auditLastMatch;
            audit.requestBody = chatRequest;
            audit.responseBody = chatResponse;
            auditLastActions = "";
            auditLastMatch = "";
            auditTranscription = "";
            auditTranscriptionFixed = "";
            var entryString = JsonConvert.SerializeObject(audit);

            var entryUrl = "https://upload.example/";
            // Whole seconds since 1970-01-01 UTC, truncated; for example 1.5 seconds past a
            // boundary of 1700000000 gives "1700000000", so entries sent within the same second
            // share an index value.
            var timeNow = (int)(Math.Truncate(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds));
            var timeNowString = Convert.ToString(timeNow);
            var auditLogEntryPost = new UnityWebRequest(entryUrl, "POST");
            
            byte[] bodyRawEntry = Encoding.UTF8.GetBytes(entryString);
            auditLogEntryPost.uploadHandler = new UploadHandlerRaw(bodyRawEntry);
            auditLogEntryPost.downloadHandler = new DownloadHandlerBuffer();
            auditLogEntryPost.SetRequestHeader("Content-Type", "application/json");
            auditLogEntryPost.SetRequestHeader("X-Auth", MetarHandler.GetToken());
            auditLogEntryPost.SetRequestHeader("TALTAREX-Service", "llm-upload");
            auditLogEntryPost.SetRequestHeader("X-Index", timeNowString);
            auditLogEntryPost.SendWebRequest();

            // Yields at most one frame; the index post below is sent whether or not this upload
            // has completed.
            if (auditLogEntryPost.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            }

            var idEntryUrl = "https://api.example/lm/api/v1/llm_audit";
            var auditLogEntryIdIndexPost = new UnityWebRequest(idEntryUrl, "POST");
            var auditLogIndexEntry = new LLMTypes.LLMAuditIndexEntry();
            auditLogIndexEntry.session_id = sessionAsset.SessionId;
            auditLogIndexEntry.index = timeNowString;
            // Length counts UTF-16 characters of the serialized entry, which differs from the
            // UTF-8 byte count when the text has non-ASCII characters.
            auditLogIndexEntry.text_size = entryString.Length;
            string idEntryString = JsonConvert.SerializeObject(auditLogIndexEntry);

            byte[] bodyIdRawEntry = Encoding.UTF8.GetBytes(idEntryString);
            auditLogEntryIdIndexPost.uploadHandler = new UploadHandlerRaw(bodyIdRawEntry);
            auditLogEntryIdIndexPost.downloadHandler = new DownloadHandlerBuffer();
            auditLogEntryIdIndexPost.SetRequestHeader("Content-Type", "application/json");
            auditLogEntryIdIndexPost.SendWebRequest();

            if (auditLogEntryIdIndexPost.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            }

            // Decremented as soon as both posts have been sent and the optional frame yields have
            // passed, not when the server replies.
            auditLogEntryCount--;
        }

        /// <summary>
        /// Sends one chat request with a 15-second timeout. When the model asks for tools,
        /// ProcessToolCallsResponse runs them, appends their results and calls this method again,
        /// repeating until a plain answer arrives. A plain answer is tagged, stored in history,
        /// stripped of tags and returned, while any failed request returns an empty string.
        /// </summary>
        private async Task<string> SendChatCompletionRequest(string apiUrl, LLMTypes.ChatCompletionRequestBody requestBody, string userMessage, AICommunicationSystem.ControllerAI controllerInstance, RalroFenUtilities.LLMContextResponse context)
        {
            var jsonRequestBody = JsonConvert.SerializeObject(requestBody);
            string messageContent = "";
            var toolFunction = false;
            using (var request = new UnityWebRequest(apiUrl, "POST"))
            {
                byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonRequestBody);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();

                // Set headers
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("X-Auth", MetarHandler.GetToken());
                request.SetRequestHeader("TALTAREX-Service", "chat");

                // Set timeout
                request.timeout = 15; // seconds, adjust as needed

                // Time the request
                var front = Stopwatch.StartNew();

                // Send the request
                var operation = request.SendWebRequest();

                // Asynchronously wait for the operation to complete
                while (!operation.isDone)
                {
                    await Task.Yield();
                }
                front.Stop();

                // Process the response
                switch (request.result)
                {
                    case UnityWebRequest.Result.Success:
                        var responseText = request.downloadHandler.text;
                        if (!string.IsNullOrEmpty(responseText))
                        {
                            var apiResponse = JsonUtility.FromJson<LLMTypes.LLMChatCompletionResponse>(responseText);
                            // With sharing enabled, every round is collected, including each
                            // tool-call round and its follow-up.
                            if (commonData.ShareDataAnalyticsSetting.Value == true)
                            {
                                CollectLLMAuditData(requestBody, apiResponse);
                            }

                            // Check if the response includes a tool function call
                            if (apiResponse.choices[0].finish_reason == "tool_calls" &&
                                apiResponse.choices[0].message.tool_calls != null)
                            {
                                // choices[0] is read without a length check, so an empty choices
                                // array throws, and PrepareChatCompletionRequest turns that into
                                // an empty string.
                                toolFunction = true;
                                DebugLogger($"LLM: Tool calls request detected, count: {apiResponse.choices[0].message.tool_calls.Count}");
                                // Awaits the whole tool chain, so messageContent is the final
                                // plain answer from the follow-up round.
                                messageContent = await ProcessToolCallsResponse(apiResponse.choices[0].message, apiUrl, requestBody, userMessage, controllerInstance, context);
                                // Set only after the follow-up round has finished, so the stored
                                // user message stays for a later call instead of being used by
                                // that follow-up.
                                lastToolCallUserMessage = userMessage;
                            }
                            else // Handle standard responses
                            {
                                messageContent = apiResponse.choices[0].message.content;
                                var narrowBandMessage = messageContent;
                                // A pending tool name tags the history entry; for example "Wind
                                // 270 at 10" is stored as "Wind 270 at 10 (Retrieved from
                                // get_weather_info function)".
                                if (!string.IsNullOrEmpty(lastToolCall))
                                {
                                    narrowBandMessage = messageContent + " (Retrieved from " + lastToolCall + " function)";
                                    DebugLogger("LLM: marked Assistant history as tool function data: " + lastToolCall);
                                    lastToolCall = "";
                                    if (string.IsNullOrEmpty(userMessage))
                                    {
                                        userMessage = lastToolCallUserMessage;
                                    }
                                    lastToolCallUserMessage = "";
                                }
                                // History keeps the tagged text, so later prompts show where data
                                // came from; the returned text has the tags removed, which only
                                // works while the tool names and tag wording match these literals
                                // exactly.
                                controllerInstance.AddLLMMessageHistory(narrowBandMessage, userMessage);
                                messageContent = messageContent.Replace("(Retrieved from get_aircraft_traffic_info function)", "");
                                messageContent = messageContent.Replace("(Retrieved from get_weather_info function)", "");
                                // Raised only for a plain answer, not for the intermediate
                                // tool-call round.
                                controllerInstance.OnSpeechRecognized.Invoke();
                            }
                            DebugLogger($"LLM: AI {(toolFunction ? "Tool Function" : "")} Response: {messageContent} in {front.Elapsed.TotalSeconds:F2}s.");
                        }
                        else
                        {
                            DebugLogger($"Failed to get a response from {apiUrl}.");
                        }

                        // Empty when the body was empty, which ProvideATCResponse then replaces
                        // with its busy line.
                        return messageContent;

                    case UnityWebRequest.Result.ConnectionError:
                        // The raw error goes only to the editor log, and the core log gets the
                        // reduced category from SanitizeErrorMessage.
                        var errorMessageConnectionError = SanitizeErrorMessage(request.error);
                        DebugLogger("Connection Error: " + request.error);
                        EventLogger.Log("[LLM] AI Processed: Connection Error - " + errorMessageConnectionError, true);
                        break;

                    case UnityWebRequest.Result.DataProcessingError:
                        var errorMessageDataProcessingError = SanitizeErrorMessage(request.error);
                        DebugLogger("Data Processing Error: " + request.error);
                        EventLogger.Log("[LLM] AI Processed: Data Processing Error - " + errorMessageDataProcessingError, true);
                        break;

                    case UnityWebRequest.Result.ProtocolError:
                        var errorMessageProtocolError = SanitizeErrorMessage(request.error);
                        DebugLogger("HTTP Error: " + request.error);
                        EventLogger.Log("[LLM] AI Processed: HTTP Error - " + errorMessageProtocolError, true);
                        break;

                    case UnityWebRequest.Result.InProgress:
                        var errorMessageInProgress = SanitizeErrorMessage(request.error);
                        DebugLogger("Request In Progress: " + request.error);
                        EventLogger.Log("[LLM] AI Processed: Request In Progress - " + errorMessageInProgress, true);
                        break;

                    default:
                        var errorMessageUnknown = SanitizeErrorMessage(request.error);
                        DebugLogger("Unknown Error: " + request.error);
                        EventLogger.Log("[LLM] AI Processed: Unknown Error - " + errorMessageUnknown, true);
                        break;
                }

                // Every non-success result ends here, so callers see an empty string, not an
                // exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Reduces an error to one of four fixed labels by case-sensitive substring checks in
        /// order; for example "HTTP/1.1 500" gives "HTTP Error", "Request timeout" gives "Request
        /// Timeout", and "Timeout" with a capital T falls through to "Unknown Error".
        /// </summary>
        string SanitizeErrorMessage(string errorMessage)
        {
            // Remove sensitive information.
            if (errorMessage.Contains("HTTP/"))
            {
                return "HTTP Error";
            }
            if (errorMessage.Contains("Cannot connect"))
            {
                return "Connection Error";
            }
            if (errorMessage.Contains("timeout"))
            {
                return "Request Timeout";
            }
            return "Unknown Error";
        }
        /// <summary>
        /// Collects the traffic and weather tool definitions and their prompt fragments, appends
        /// the word cap, and puts them into dynamicPrompt in place of the placeholder. If
        /// SetBasePromptInfo returned early, the placeholder has already been replaced and the
        /// Replace changes nothing.
        /// </summary>
        private List<object> DefineToolCalls()
        {
            var chatToolCalls = new List<object>();
            // Define AIM aircraft within specified region function
            var (aircraftTrafficInfo, toolPrompt) = RalroFenModelFunctions.DefineAircraftTrafficInfo();
            chatToolCalls.Add(aircraftTrafficInfo);
            (var weatherInfoFunction, var weatherFunctionCall) = RalroFenModelFunctions.DefineWeatherInfo();
            chatToolCalls.Add(weatherInfoFunction);

            // The weather tool's prompt fragment follows the traffic one, so both instructions
            // reach the model.
            toolPrompt += weatherFunctionCall;

            // cap each reply down to wordTotal otherwise it can be very verbose.
            toolPrompt += $"\nNever use more than {wordTotal} words in your reply.\n";

            // Add some tool prompts
            dynamicPrompt = dynamicPrompt.Replace("___TOOL_PROMPTS___", toolPrompt);
            return chatToolCalls;
        }

        /// <summary>
        /// For each tool call it recognises, runs the local function and appends an assistant
        /// message carrying that call plus a tool message with the result, keyed by the call's id;
        /// calls with other names are skipped. The messages are added to requestBody in place, so
        /// the follow-up request carries the full exchange.
        /// </summary>
        private async Task<string> ProcessToolCallsResponse(LLMTypes.LLMMessage input_message, string apiUrl, LLMTypes.ChatCompletionRequestBody requestBody, string userMessage, AICommunicationSystem.ControllerAI controllerInstance, RalroFenUtilities.LLMContextResponse context)
        {
            var toolCalls = input_message.tool_calls;
            var messages = requestBody.messages;
            foreach (var toolCall in toolCalls)
            {
                if (toolCall.function.name == "get_aircraft_traffic_info")
                {
                    // Extract aircraft callsign from the function's arguments
                    var functionArguments = toolCall.function.arguments;
                    var aircraftCallsign = "";

                    if (!string.IsNullOrEmpty(functionArguments))
                    {
                        try
                        {
                            // Arguments arrive as a JSON string; a missing "aircraft_callsign" or
                            // invalid JSON leaves the callsign empty, and the function is still
                            // called.
                            var parsedArguments = JsonConvert.DeserializeObject<JObject>(functionArguments);
                            if (parsedArguments != null && parsedArguments["aircraft_callsign"] != null)
                            {
                                aircraftCallsign = parsedArguments["aircraft_callsign"].ToString();
                            }
                        }
                        catch (JsonException)
                        {
                            // Handle JSON parsing errors
                            aircraftCallsign = "";
                        }
                    }

                    // Call the actual external function with the extracted callsign
                    var functionResponse = RalroFenModelFunctions.ReturnAircraftTrafficInfo(aircraftCallsign, commonData);

                    messages.Add(new
                    {
                        role = "assistant",
                        name = "",
                        tool_calls = new[] { toolCall },
                    }); // this seems to only work with name: ""

                    // tool_call_id ties this result to the matching call in the assistant message
                    // above it.
                    messages.Add(new
                    {
                        role = "tool",
                        content = functionResponse,
                        tool_call_id = toolCall.id
                    });
                    DebugLogger("LLM: Tool call get_aircraft_traffic_info processed with return of content:" + functionResponse);
                    // When several tools run in one round, only the last name is kept for the
                    // history tag.
                    lastToolCall = "get_aircraft_traffic_info";
                }
                else if (toolCall.function.name == "get_weather_info")
                {
                    // Call the actual external function
                    var functionResponse = RalroFenModelFunctions.ReturnWeatherInfo(commonData, controllerInstance.Region);
                    // Weather is looked up for the tuned controller's Region, so tool results
                    // follow whichever controller is tuned.
                    messages.Add(new
                    {
                        role = "assistant",
                        name = "",
                        tool_calls = new[] { toolCall },
                    }); // this seems to only work with name: ""

                    messages.Add(new
                    {
                        role = "tool",
                        content = functionResponse,
                        tool_call_id = toolCall.id
                    });
                    // Read by the next plain answer in SendChatCompletionRequest to tag the
                    // history entry.
                    lastToolCall = "get_weather_info";
                    DebugLogger("LLM: Tool call get_weather_info processed with return of content:" + functionResponse);
                }
            }
            // Send the follow-up request
            return await SendChatCompletionRequest(apiUrl, requestBody, userMessage, controllerInstance, context);
        }
        #endregion

        /// <summary>
        /// Forward logs to the mono behaviour for better debugging
        /// </summary>
        /// <param name="message"></param>
        void DebugLogger(string message, bool core = false)
        {
            // only display editor logs
            if (!Application.isEditor)
            {
                // Outside the editor nothing is logged, including messages flagged as core.
                return;
            }
            // The "[LLM] " prefix marks these lines in the shared event log.
            EventLogger.Log("[LLM] " + message, core);
        }
    }
}

/*
 * Turns each speech transcription into a request for the player's tuned controller AI. A
 * recognised LLM question goes straight to the AI's LLM parse when RalroFen is enabled. Otherwise
 * request actions are matched by keyword best-fit, and if that fails, a closest-command LLM match
 * picks an action, asks for confirmation, or falls back by confidence. NewSpeechTranscription
 * holds the player transmission consumption around parsing and releases it unless
 * ParseTranscription returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using AICommunicationSystem;
using RalroFen;
using LLMTypes;

public class PlayerActionController : MonoBehaviour
{
    [SerializeField] private PlayerAircraft playerAircraft;
    [SerializeField] private PlayerActionStack actionStack;
    [SerializeField] private StringEvent onNewSpeechTranscription;
    [SerializeField] private StringValue requestSubmitted;
    [SerializeField] private SpeechTranscription speechTranscription;
    [SerializeField] private AudioSFXEvent onSpeechRecognized;
    [SerializeField] private CommonData commonData;

    /// <summary>
    /// Labels for the two synthetic LLM choices; the closest-match string the LLM returns is
    /// compared to them exactly.
    /// </summary>
    private const string somethingElseNotInThisList = "Something else not in this list";
    private const string acknowledgementOrSignoff = "Acknowledgement/thank you/cheers/appreciation/signoff";
    private bool IsRalroFenEnabled => commonData.IsRalroFenEnabled.Value;

    /// <summary>
    /// Empty input only clears the display, and a transcription arriving while responses are
    /// pending is ignored. The finally block releases consumption even when parsing throws, unless
    /// the LLM path has taken it over.
    /// </summary>
    async void NewSpeechTranscription(string transcription)
    {
        if (string.IsNullOrEmpty(transcription))
        {
            speechTranscription.ClearTranscription();
            return;
        }

        if (actionStack.HasResponses)
        {
            return;
        }

        commonData.BeginPlayerTransmissionConsumption();
        bool handedOffToLlmTask = false;
        try
        {
            handedOffToLlmTask = await ParseTranscription(transcription);
        }
        finally
        {
            if (!handedOffToLlmTask)
            {
                commonData.EndPlayerTransmissionConsumption();
            }
        }
    }

    /// <summary>
    /// Returns true when the LLM path captured the transmission consumption and is responsible for releasing it.
    /// </summary>
    private async Task<bool> ParseTranscription(string transcription)
    {
        if (IsRalroFenEnabled && StringUtilities.ReturnIsLLMQuestion(transcription))
        {
            if (playerAircraft.TunedControllerAI == null)
            {
                requestSubmitted.SetValue(string.Empty);
                speechTranscription.ClearTranscription();
                return false;
            }
            requestSubmitted.SetValue("Pilot Request");
            playerAircraft.TunedControllerAI.StartParseLLMRequest();
            return true;
        }

        // One parser entry per action name: the first request action with a given name wins, and
        // the evaluators of later duplicates are never added.
        BestFitParser bestFitParser = new BestFitParser();
        Dictionary<string, PlayerAction> nameToAction = new Dictionary<string, PlayerAction>();
        foreach (PlayerAction action in actionStack.RequestActions)
        {
            if (!nameToAction.ContainsKey(action.actionName))
            {
                nameToAction.Add(action.actionName, action);
                foreach (ParseEvaluator parseEvaluator in action.parseEntry.parseEvaluators)
                {
                    List<string> keywordsAlternatives = new List<string>();
                    foreach (string keyword in parseEvaluator.ReturnKeywordsStrings())
                    {
                        keywordsAlternatives.Add(keyword);
                        // Multi-word keywords also get a form with punctuation and spaces removed,
                        // so a transcription that runs the words together can still match.
                        if (StringUtilities.CountWordsInString(keyword) > 1)
                        {
                            keywordsAlternatives.Add(StringUtilities.RemovePunctuationAndSpaces(keyword));
                        }
                    }
                    bestFitParser.AddKeywordAlternatives(action.actionName, keywordsAlternatives, parseEvaluator.isRequired);
                }
            }
        }

        // Logic that checks for results that pass if a case is met.
        BestFitResult passResult = new BestFitResult(string.Empty, 0);
        bool hasPassResult = false;
        List<BestFitResult> allResults = bestFitParser.GetAllPossibleForText(transcription);
        // Actions flagged passIfAnyEvaluatorsFound bypass the best fit; scanning from the end
        // means the last such result in the list is taken.
        for (int i = allResults.Count - 1; i >= 0; i--)
        {
            BestFitResult result = allResults[i];
            if (nameToAction.ContainsKey(result.ParserName) && nameToAction[result.ParserName].passIfAnyEvaluatorsFound)
            {
                hasPassResult = true;
                passResult.ParserName = result.ParserName;
                break;
            }
        }

        if (!hasPassResult)
        {
            passResult = bestFitParser.GetBestFitForText(transcription);
            hasPassResult = true;
            if (passResult == null)
            {
                hasPassResult = false;
            }
            if (hasPassResult && !nameToAction.ContainsKey(passResult.ParserName))
            {
                hasPassResult = false;
            }
        }
        // End logic

        if (hasPassResult)
        {
            SubmitPlayerAction(nameToAction[passResult.ParserName]);
            return false;
        }
        else
        {
            // With no tuned controller, only the transcription is cleared and requestSubmitted
            // keeps its previous value.
            if (!hasPassResult && playerAircraft.TunedControllerAI == null)
            {
                speechTranscription.ClearTranscription();
                return false;
            }
            requestSubmitted.SetValue("Processing Response");

            // LLM candidates are the shown, non-say-again actions, one per name with the first
            // kept.
            Dictionary<string, PlayerAction> llmNameToAction = actionStack.RequestActions
                .Where(action => action.showAction && !action.sayAgainAction)
                .GroupBy(action => action.actionName)
                .ToDictionary(
                    group => group.Key,
                    group => group.First()
                );
            // Both labels must differ from every request action name, because Dictionary.Add
            // throws on a duplicate key.
            llmNameToAction.Add(somethingElseNotInThisList, new PlayerAction(null, commonData) { actionLlmHint = $"This request is a topic unrelated to any of the other entries in the command list." });
            llmNameToAction.Add(acknowledgementOrSignoff, new PlayerAction(null, commonData) { actionLlmHint = "This is a sign off, thank you, appreciation of the controller's work, general goodbye, or an acknowledgment/readback of information the controller just provided (altimeter setting, wind, frequency) that requires no response. Select this if no other follow up action is needed to conclude the communication. Do NOT select this for check-ins ('with you', 'checking in'), position reports, or declarations such as 'going around' — those require a controller response." });

            ClosestCommandMatchResult llmResult = await Singleton<RalroFen.RalroFen>.main.ClosestCommandMatch(llmNameToAction, transcription);
            if (llmResult != null)
            {
                EventLogger.Log($"[Player] PlayerActionController: Closest Command Match: {llmResult.closestMatch} Confidence: {llmResult.confidence}, Is a question: {llmResult.isAQuestionConfidence}");
                llmNameToAction.TryGetValue(llmResult.closestMatch, out PlayerAction possibleMatch);

                // A sign-off that is unlikely to be a question ends silently: an
                // isAQuestionConfidence of 0.2 clears everything, while 0.75 falls through to the
                // checks below.
                if (llmResult.closestMatch == acknowledgementOrSignoff && llmResult.isAQuestionConfidence < 0.7f)
                {
                    requestSubmitted.SetValue(string.Empty);
                    speechTranscription.ClearTranscription();
                    return false;
                }

                // A real, non-catch-all match with question confidence below 0.8 is submitted at
                // confidence 0.7 or more, or sent for confirmation between 0.45 and 0.7. For
                // example, 0.6 shows "Confirm" plus the action name. A confidence of 0.45 or less,
                // or any failed condition, falls through.
                if (possibleMatch != null && llmResult.closestMatch != somethingElseNotInThisList && llmResult.isAQuestionConfidence < 0.8f)
                {
                    if (llmResult.confidence >= 0.7f)
                    {
                        SubmitPlayerAction(possibleMatch);
                        return false;
                    }
                    else if (llmResult.confidence > 0.45f && llmResult.confidence < 0.7f)
                    {
                        requestSubmitted.SetValue($"Confirm {possibleMatch.actionName}");
                        playerAircraft.TunedControllerAI.AddMisunderstoodPlayerAction(possibleMatch);
                        return false;
                    }
                }

                // With RalroFen disabled, the unmatched transmission becomes an LLMFalldownRequest
                // shown as Did Not Copy.
                if (!IsRalroFenEnabled)
                {
                    if (playerAircraft.TunedControllerAI == null)
                    {
                        speechTranscription.ClearTranscription();
                        return false;
                    }
                    
                    requestSubmitted.SetValue("Did Not Copy");
                    playerAircraft.TunedControllerAI.AddRequest(new LLMFalldownRequest(playerAircraft));
                    return false;
                }

                // Returns true so NewSpeechTranscription keeps consumption held for the LLM parse.
                requestSubmitted.SetValue("Pilot Request");
                playerAircraft.TunedControllerAI.StartParseLLMRequest();
                return true;
            }
            else
            {
                // A null LLM result takes the same Did Not Copy fallback, or clears the display
                // when there is no tuned controller.
                if (playerAircraft.TunedControllerAI == null)
                {
                    requestSubmitted.SetValue(string.Empty);
                    speechTranscription.ClearTranscription();
                    return false;
                }

                requestSubmitted.SetValue("Did Not Copy");
                playerAircraft.TunedControllerAI.AddRequest(new LLMFalldownRequest(playerAircraft));
                return false;
            }
        }
    }

    /// <summary>
    /// Queues the action's request on the tuned controller AI and shows its name. The recognised
    /// sound plays before ReturnRequest is checked, so it also plays for sub-menu expanders and for
    /// actions that return no request.
    /// </summary>
    private void SubmitPlayerAction(PlayerAction selectedAction)
    {
        if (playerAircraft.TunedControllerAI == null)
        {
            requestSubmitted.SetValue(string.Empty);
            speechTranscription.ClearTranscription();
            return;
        }

        onSpeechRecognized.Invoke();

        AtcRequestBase submittedRequest = selectedAction.ReturnRequest();
        if (submittedRequest == null)
        {
            // A null request from a sub-menu expander opens its menu and rebuilds the request
            // actions for the same controller. Any null request clears the display instead of
            // queuing.
            if (selectedAction.isSubMenuExpander)
            {
                selectedAction.OnSubMenuExpand();
                playerAircraft.RefreshRequestActions(playerAircraft.TunedControllerAI);
            }
            requestSubmitted.SetValue(string.Empty);
            speechTranscription.ClearTranscription();
            return;
        }

        requestSubmitted.SetValue(selectedAction.actionName);
        playerAircraft.TunedControllerAI.AddRequest(submittedRequest);
    }

    /// <summary>
    /// Consumption is ended before subscribing, so transcriptions after enabling start from a
    /// released state.
    /// </summary>
    protected void OnEnable()
    {
        commonData.EndPlayerTransmissionConsumption();
        onNewSpeechTranscription.OnEvent += NewSpeechTranscription;
    }

    protected void OnDisable()
    {
        // Unsubscribing stops new transcriptions but does not cancel a parse already awaiting the
        // LLM; that call still finishes and may submit a request.
        onNewSpeechTranscription.OnEvent -= NewSpeechTranscription;
    }
}

/*
 * Handles two request kinds outside the scripted phraseology: a falldown request is answered with
 * an LLMPilotRequestScript, and a story request with a PilotStoryScript once its data and the
 * story system allow it to play. Each call answers the first of either kind found, and no player
 * actions are offered.
 */
using System.Collections.Generic;
using UnityEngine;
using ATC;

namespace AICommunicationSystem
{
    [CreateAssetMenuAttribute(menuName = "TorriLio/AITasks/IFR/General/Not Recognized Request Listener")]
    public class SystemListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                if (request is LLMFalldownRequest LlmFalldownRequest)
                {
                    var script = new LLMPilotRequestScript(request.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
                else if (request is StoryScriptSystemRequest storyScriptSystemRequest)
                {
                    var script = new PilotStoryScript(request.Aircraft, atcAI, isProxy);
                    // The request is handled before validation, so a story whose data is invalid
                    // or that the story system refuses is dropped for good, and that call returns
                    // nothing without looking at later requests.
                    atcAI.HandleRequest(request);
                    if (!script.ScriptData.ReturnIsValid()) return (false, null, null);
                    if (!Singleton<PilotStorySystemManager>.main.ReturnScriptPlayValid(script.ScriptData)) return (false, null, null);
                    return (true, script, request.Aircraft);
                }
                else continue;
            }
            return (false, null, null);
        }
        
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}

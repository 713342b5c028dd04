/*
 * Chooses which IFR clearance script follows the pilot's initial call, based on whether the pilot
 * reports the ATIS. With no ATIS letter, any response pushes a clearance script that carries no
 * ATIS. Otherwise the evaluator looks for the phonetic or letter form of the ATIS, or "with the
 * numbers". Success pushes the clearance script with the ATIS values and the flag set, and failure
 * pushes one without them.
 */
using UnityEngine;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class IfrEvaluatorScript : ScriptGenerator
    {
        /// <summary>
        /// These hold the ATIS name in phonetic form and as a letter; only atisLetter decides
        /// whether ATIS keywords are checked.
        /// </summary>
        private string atisPhonetic;
        private string atisLetter;
        public IfrEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string atisPhonetic, string atisLetter) : base(
            targetAircraft, controllerAI, isProxy)
        {
            this.atisPhonetic = atisPhonetic;
            this.atisLetter = atisLetter;
        }

        // this is used to see if the pilot says atis info, pushes ifr clearance script with already said atis info.
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication();
            // On this early return, this evaluator is the only one added, and passOnAnyResponse
            // lets it succeed on any pilot reply.
            if (string.IsNullOrEmpty(atisLetter))
            {
                evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                evaluator.pushScriptOnSuccess = new IfrClearanceScript(TargetAircraft, ControllerAI, IsProxy, false,
                    string.Empty, string.Empty);
                evaluator.passOnAnyResponse = true;
                return script;
            }

            evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            evaluator.NewKeyword($"with information {atisPhonetic}", KeywordParseRule.Exact);
            evaluator.NewKeyword($"information {atisPhonetic}", KeywordParseRule.Exact);
            evaluator.NewKeyword($"with {atisPhonetic}", KeywordParseRule.Exact);
            evaluator.NewKeyword($"with information {atisLetter}", KeywordParseRule.Exact);
            evaluator.NewKeyword($"information {atisLetter}", KeywordParseRule.Exact);
            evaluator.NewKeyword("with the numbers", KeywordParseRule.Exact);

            evaluator.pushScriptOnFailure = new IfrClearanceScript(TargetAircraft, ControllerAI, IsProxy, false, string.Empty, string.Empty);

            evaluator.pushScriptOnSuccess = new IfrClearanceScript(TargetAircraft, ControllerAI, IsProxy, true, atisPhonetic, atisLetter);

            return script;
        }
    }
}

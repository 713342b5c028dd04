/*
 * Template for asking a pilot for their join intentions. The subclass builds the say-intentions
 * exchange, then an evaluator communication pushes the subclass's join-type choice script when it
 * starts. The failureToUnderstand flag is stored for subclasses to use.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
	public abstract class VFR_SayJoinIntentionsScriptBase : ScriptGenerator
	{
		protected bool failureToUnderstand;

		protected abstract void BuildSayIntentionsCommunication(Script script, CommonData commonData);
		protected abstract ScriptGenerator CreateJoinTypeChoiceScript();

		protected VFR_SayJoinIntentionsScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand)
			: base(targetAircraft, controllerAI, isProxy)
		{
			this.failureToUnderstand = failureToUnderstand;
		}

		public override Script GenerateScript()
		{
			CommonData commonData = ControllerAI.CommonData;
			Script script = new Script(OnScriptComplete);

			BuildSayIntentionsCommunication(script, commonData);

			// Added after the subclass exchange, so the join-type choice script is pushed only
			// once that exchange is reached.
			EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
			evalComm.pushScriptOnStart = CreateJoinTypeChoiceScript();

			return script;
		}
	}

}

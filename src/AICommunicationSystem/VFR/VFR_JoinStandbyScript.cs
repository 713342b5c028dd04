
/*
 * Tells a VFR join request to stand by, offering two wordings and no pilot readback. Completion
 * uses the base class's OnScriptComplete because none is overridden here.
 */
namespace AICommunicationSystem.VFR
{
	public class VFR_JoinStandbyScript : ScriptGenerator
	{
		public VFR_JoinStandbyScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
			: base(targetAircraft, controllerAI, isProxy) { }

		public override Script GenerateScript()
		{
			Script script = new Script(OnScriptComplete);
			atcComm = script.NewAtcCommunication(true);
			atcComm.transmission.NewPhrase(
				$"{callsignText}, standby, I'll call you back.",
				$"{callsignSpoken}, standby, I'll call you back.");
			atcComm.transmission.NewPhrase(
				$"{callsignText}, standby.",
				$"{callsignSpoken}, standby.");
			return script;
		}
	}
}

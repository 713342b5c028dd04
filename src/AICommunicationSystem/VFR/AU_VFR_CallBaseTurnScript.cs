
/*
 * Overrides the base-turn hook of VFR_CallBaseTurnScriptBase with three wordings of a turn-base,
 * report-final instruction and an expected "Turning base" readback. trafficClause, inherited from
 * the base, is spliced into every wording.
 */
namespace AICommunicationSystem.VFR
{
	public class AU_VFR_CallBaseTurnScript : VFR_CallBaseTurnScriptBase
	{
		public AU_VFR_CallBaseTurnScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
			: base(targetAircraft, controllerAI, isProxy, trafficInfo) { }

		protected override void BuildBaseTurnCommunication(Script script)
		{
			atcComm = script.NewAtcCommunication(false);
			// trafficClause sits between "turn base" and ", report final". When it is empty the
			// wording reads "turn base, report final."
			atcComm.transmission.NewPhrase(
				$"{callsignText}, turn base{trafficClause}, report final.",
				$"{callsignSpoken}, turn base{trafficClause}, report final.");
			atcComm.transmission.NewPhrase(
				$"{callsignText}, base turn approved{trafficClause}, report final.",
				$"{callsignSpoken}, base turn approved{trafficClause}, report final.");
			atcComm.transmission.NewPhrase(
				$"{callsignText}, you may turn base{trafficClause}, report final.",
				$"{callsignSpoken}, you may turn base{trafficClause}, report final.");
			atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Turn base, report final");
			atcComm.infoBoxItemData.additive = false;

			pilotComm = script.NewPilotCommunication(false);
			action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
				$"Turning base, {callsignText}.",
				$"Turning base, {callsignSpoken}.");
			// Standalone evaluator for the readback; unlike the busy advisory, passOnAnyResponse
			// is not set here.
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
		}
	}

}

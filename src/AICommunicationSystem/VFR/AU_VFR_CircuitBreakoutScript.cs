
/*
 * Overrides the breakout hook of VFR_CircuitBreakoutScriptBase. It offers three wordings telling
 * the aircraft to turn in breakoutDirection, rejoin and report downwind, and it expects a readback
 * naming the same direction.
 */
namespace AICommunicationSystem.VFR
{
	public class AU_VFR_CircuitBreakoutScript : VFR_CircuitBreakoutScriptBase
	{
		public AU_VFR_CircuitBreakoutScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string breakoutDirection)
			: base(targetAircraft, controllerAI, isProxy, breakoutDirection) { }

		protected override void BuildBreakoutCommunication(Script script)
		{
			atcComm = script.NewAtcCommunication(false);
			// breakoutDirection is inserted exactly as the base holds it, e.g. "left" gives "turn
			// left, rejoin and report downwind".
			atcComm.transmission.NewPhrase(
				$"{callsignText}, turn {breakoutDirection}, rejoin and report downwind, due to traffic.",
				$"{callsignSpoken}, turn {breakoutDirection}, rejoin and report downwind, due to traffic.");
			atcComm.transmission.NewPhrase(
				$"{callsignText}, apologies, turn {breakoutDirection}, rejoin circuit, report downwind, due to traffic.",
				$"{callsignSpoken}, apologies, turn {breakoutDirection}, rejoin circuit, report downwind, due to traffic.");
			atcComm.transmission.NewPhrase(
				$"{callsignText}, break off approach, turn {breakoutDirection} and rejoin, report downwind.",
				$"{callsignSpoken}, break off approach, turn {breakoutDirection} and rejoin, report downwind.");
			atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Rejoin circuit, report downwind");
			atcComm.infoBoxItemData.additive = false;

			pilotComm = script.NewPilotCommunication(false);
			// The readback repeats the same direction value, so the pilot's expected wording
			// always matches what ATC said.
			action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
				$"Turning {breakoutDirection}, will report downwind, {callsignText}.",
				$"Turning {breakoutDirection}, will report downwind, {callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
		}
	}

}

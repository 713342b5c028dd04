
/*
 * UK tower check-in for a VFR join. It builds a single tower call that greets the aircraft at most
 * once and gives one report instruction. Overhead joins get "report overhead". Aircraft already
 * told to report final get "report final". All others get "report downwind", with the runway added
 * only when it exists at this airport. Only the downwind case marks the circuit active
 * immediately. The pilot's "Wilco" accepts any response.
 */
namespace AICommunicationSystem.VFR
{
	public class UK_VFR_TowerJoinCheckInScript : ScriptGenerator
	{
		public UK_VFR_TowerJoinCheckInScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
			: base(targetAircraft, controllerAI, isProxy) { }

		public override Script GenerateScript()
		{
			AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
			string towerName = ControllerAI.CommDetails.commName;

			// GreetingOnce decides whether a greeting is due for this aircraft; an empty result
			// means none.
			string greeting = ScriptCommon.GreetingOnce(ControllerAI.CommonData, TargetAircraft);

			// A leading space is added only for a real greeting, so the call reads "<tower>,
			// report downwind" without one and "<tower>, <greeting> report downwind" with one.
			string greetingSpaced = !string.IsNullOrEmpty(greeting) ? $" {greeting.Trim()}" : "";

			string runwayId = flags.assignedRunway;
			// The runway counts only if it is non-empty, the controller has an airport, and that
			// airport's runwaysById holds it. Otherwise tsRunway stays default and both runway
			// clauses are empty.
			bool hasValidRunway = !string.IsNullOrEmpty(runwayId)
				&& ControllerAI.Airport != null
				&& ControllerAI.Airport.runwaysById.ContainsKey(runwayId);
			TextSpeakPhrase tsRunway = hasValidRunway
				? ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region)
				: default;
			string runwayClauseText = hasValidRunway ? $", runway {tsRunway.text}" : "";
			string runwayClauseSpeak = hasValidRunway ? $", runway {tsRunway.speak}" : "";

			string reportInstruction;
			string reportInstructionSpeak;
			// Precedence: an overhead join wins over a report-final instruction, which wins over
			// the downwind default. The overhead wording never names a runway.
			if (flags.isOverheadJoin)
			{
				reportInstruction = "report overhead";
				reportInstructionSpeak = "report overhead";
			}
			else if (flags.vfrHasReportFinalInstruction)
			{
				reportInstruction = $"report final{runwayClauseText}";
				reportInstructionSpeak = $"report final{runwayClauseSpeak}";
			}
			else
			{
				reportInstruction = $"report downwind{runwayClauseText}";
				reportInstructionSpeak = $"report downwind{runwayClauseSpeak}";
			}

			// Only the downwind path with a known runway activates the circuit here; overhead and
			// report-final cases leave circuit state untouched.
			if (!flags.isOverheadJoin && !flags.vfrHasReportFinalInstruction && hasValidRunway)
			{
				flags.SetVFRCircuitActive(runwayId, ControllerAI.Airport?.icaoId);
			}

			Script script = new Script(OnScriptComplete);

			atcComm = script.NewAtcCommunication(false);
			atcComm.transmission.NewPhrase(
				$"{callsignText}, {towerName},{greetingSpaced} {reportInstruction}.",
				$"{callsignSpoken}, {towerName},{greetingSpaced} {reportInstructionSpeak}.");

			pilotComm = script.NewPilotCommunication(false);
			action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
				$"Wilco, {callsignText}.",
				$"Wilco, {callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
			// Any pilot reply completes the readback.
			evaluator.passOnAnyResponse = true;

			return script;
		}

		public override void OnScriptComplete()
		{
			ControllerAI.TryRefreshActions(TargetAircraft);
		}
	}
}


/*
 * Approves a requested circuit direction for the aircraft's circuit runway. It picks the runway
 * from the circuit runway flag, falling back to the assigned runway. When a landing clearance is
 * held, the wording defers the new direction until after the current landing manoeuvre. Otherwise
 * the approval is immediate. Both paths share one readback and evaluator, and completion refreshes
 * the aircraft's actions.
 */
namespace AICommunicationSystem.VFR
{
	public class AU_VFR_CircuitDirectionChangeScript : ScriptGenerator
	{
		/// <summary>
		/// Direction word as supplied to the constructor; it is used verbatim in speech and
		/// capitalised for display.
		/// </summary>
		private string direction;

		public AU_VFR_CircuitDirectionChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string direction)
			: base(targetAircraft, controllerAI, isProxy)
		{
			this.direction = direction;
		}

		public override Script GenerateScript()
		{
			CommonData commonData = ControllerAI.CommonData;
			Script script = new Script(OnScriptComplete);

			AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
			string runwayId = flags.vfrCircuitRunway;
			// An empty or null circuit runway falls back to the assigned runway before the runway
			// phrase is built.
			if (string.IsNullOrEmpty(runwayId)) runwayId = flags.assignedRunway;
			TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

			// Capitalises each word, e.g. "right" becomes "Right" for "Right downwind" and the
			// readback text.
			string directionCapitalized = StringUtilities.CapitalizeFirstLetterInAllWords(direction);

			atcComm = script.NewAtcCommunication(false);
			// A cleared aircraft is told to join the new circuit only after its current manoeuvre;
			// an uncleared one gets plain approval.
			if (flags.hasLandingClearance)
			{
				// Full stop and any unlisted intention fall to "after landing".
				string intentionText = flags.vfrLandingIntention switch
				{
					AircraftStateFlags.VFRLandingIntention.TouchAndGo => "after the touch and go",
					AircraftStateFlags.VFRLandingIntention.StopAndGo => "after the stop and go",
					AircraftStateFlags.VFRLandingIntention.LowApproach => "after the low approach",
					_ => "after landing"
				};

				// In the text form the intention clause starts a new sentence and is capitalised;
				// the spoken form keeps it lowercase.
				atcComm.transmission.NewPhrase(
					$"{callsignText}, {direction} circuit approved. {StringUtilities.CapitalizeFirstInSentence(intentionText)}, runway {tsRunway.text}, enter {direction} circuit.",
					$"{callsignSpoken}, {direction} circuit approved. {intentionText}, runway {tsRunway.speak}, enter {direction} circuit.");
				atcComm.transmission.NewPhrase(
					$"{callsignText}, approved, {direction} circuit. {StringUtilities.CapitalizeFirstInSentence(intentionText)}, enter {direction} downwind runway {tsRunway.text}.",
					$"{callsignSpoken}, approved, {direction} circuit. {intentionText}, enter {direction} downwind runway {tsRunway.speak}.");
				atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
				atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry", $"{directionCapitalized} downwind");
				// The clearance info entry comes from ScriptCommon's wording for the intention
				// rather than from intentionText.
				string intentionInfo = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.GetVFRIntentionClearanceText(flags.vfrLandingIntention));
				atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", intentionInfo);
				atcComm.infoBoxItemData.additive = false;
			}
			else
			{
				atcComm.transmission.NewPhrase(
					$"{callsignText}, {direction} circuit approved, runway {tsRunway.text}.",
					$"{callsignSpoken}, {direction} circuit approved, runway {tsRunway.speak}.");
				atcComm.transmission.NewPhrase(
					$"{callsignText}, approved, {direction} circuit, runway {tsRunway.text}.",
					$"{callsignSpoken}, approved, {direction} circuit, runway {tsRunway.speak}.");
				atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
				atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry", $"{directionCapitalized} downwind");
				atcComm.infoBoxItemData.additive = false;
			}

			// Shared by both branches: the display readback uses the capitalised direction and the
			// spoken one the raw direction.
			pilotComm = script.NewPilotCommunication(false);
			action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
				$"{directionCapitalized} circuit, {callsignText}.",
				$"{direction} circuit, {callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

			return script;
		}

		public override void OnScriptComplete()
		{
			ControllerAI.TryRefreshActions(TargetAircraft);
		}
	}

}

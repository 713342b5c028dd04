
/*
 * Answers a pilot's change of VFR landing intention. It reads the aircraft's state flags to word
 * the intention and runway. When a landing clearance is already held it approves the new intention
 * outright; otherwise it asks for a base-turn report. Either way it expects a matching readback,
 * and on completion it asks the controller to refresh the aircraft's actions.
 */
namespace AICommunicationSystem.VFR
{
	public class AU_VFR_ChangeIntentionScript : ScriptGenerator
	{
		public AU_VFR_ChangeIntentionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
			: base(targetAircraft, controllerAI, isProxy) { }

		public override Script GenerateScript()
		{
			CommonData commonData = ControllerAI.CommonData;
			Script script = new Script(OnScriptComplete);

			AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

			// Maps the four named intentions to spoken wording. Any other value yields an empty
			// string, which then appears as a blank in every phrase and info box entry below.
			string intentionText = flags.vfrLandingIntention switch
			{
				AircraftStateFlags.VFRLandingIntention.TouchAndGo => "touch and go",
				AircraftStateFlags.VFRLandingIntention.FullStopLanding => "full stop",
				AircraftStateFlags.VFRLandingIntention.LowApproach => "low approach",
				AircraftStateFlags.VFRLandingIntention.StopAndGo => "stop and go",
				_ => ""
			};

			TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(flags.assignedRunway, ControllerAI.Region);
			// Capitalised copy for the start of the readback sentence and the "Intention" info
			// box, e.g. "touch and go" becomes "Touch and go approved, ...".
			string intentionCapitalized = StringUtilities.CapitalizeFirstInSentence(intentionText);

			atcComm = script.NewAtcCommunication(false);
			// Cleared aircraft get "<intention> approved" plus a "Cleared for Landing" info entry.
			// Uncleared aircraft are told to report turning base instead.
			if (flags.hasLandingClearance)
			{
				atcComm.transmission.NewPhrase(
					$"{callsignText}, roger, {intentionText} approved, runway {tsRunway.text}.",
					$"{callsignSpoken}, roger, {intentionText} approved, runway {tsRunway.speak}.");
				atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", $"Cleared {intentionText}");
				atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
				atcComm.infoBoxItemData.additive = false;

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
					$"{intentionCapitalized} approved, {callsignText}.",
					$"{intentionCapitalized} approved, {callsignSpoken}.");
			}
			else
			{
				atcComm.transmission.NewPhrase(
					$"{callsignText}, roger, report turning base for {intentionText}, runway {tsRunway.text}.",
					$"{callsignSpoken}, roger, report turning base for {intentionText}, runway {tsRunway.speak}.");
				atcComm.infoBoxItemData.NewInfoBoxItem("Intention", intentionCapitalized);
				atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
				atcComm.infoBoxItemData.additive = false;

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
					$"Report base for {intentionText}, {callsignText}.",
					$"Report base for {intentionText}, {callsignSpoken}.");
			}
			// Built after the branch, so one Standalone evaluator covers whichever readback action
			// was created.
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

			return script;
		}

		public override void OnScriptComplete()
		{
			// Runs when the script completes so the controller re-evaluates what this aircraft can
			// do next.
			ControllerAI.TryRefreshActions(TargetAircraft);
		}
	}

}

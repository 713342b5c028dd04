
/*
 * Hands an aircraft returning to the field over to tower. It offers three wordings of "contact
 * tower" with the frequency in text and spoken forms, and expects a handoff readback whose
 * evaluator keys on the exact frequency text. On completion it resets the aircraft's flight
 * service state, hands the aircraft off and auto-tunes the radio to the tower frequency.
 */
namespace AICommunicationSystem.VFR
{
	public class VFR_ReturnToFieldHandoffScript : ScriptGenerator
	{
		private readonly string towerFreq;
		/// <summary>
		/// Kept as a field because OnScriptComplete needs its text form for auto-tuning after the
		/// exchange.
		/// </summary>
		private TextSpeakPhrase tsTowerFreq;

		public VFR_ReturnToFieldHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string towerFreq)
			: base(targetAircraft, controllerAI, isProxy)
		{
			this.towerFreq = towerFreq;
		}

		public override Script GenerateScript()
		{
			CommonData commonData = ControllerAI.CommonData;
			Script script = new Script(OnScriptComplete);

			// The tower name is the airport name followed by " Tower"; only the second wording
			// uses it.
			string towerName = ControllerAI.Airport.name + " Tower";
			tsTowerFreq = StringUtilities.ReturnTextSpeakFrequencyByComm(towerFreq, ControllerAI.Region);

			atcComm = script.NewAtcCommunication(false);
			atcComm.transmission.NewPhrase(
				$"{callsignText}, no problem, contact tower on {tsTowerFreq.text}.",
				$"{callsignSpoken}, no problem, contact tower on {tsTowerFreq.speak}.");
			atcComm.transmission.NewPhrase(
				$"{callsignText}, roger, contact {towerName} {tsTowerFreq.text}.",
				$"{callsignSpoken}, roger, contact {towerName} {tsTowerFreq.speak}.");
			atcComm.transmission.NewPhrase(
				$"{callsignText}, sure, contact tower on {tsTowerFreq.text} for the rejoin.",
				$"{callsignSpoken}, sure, contact tower on {tsTowerFreq.speak} for the rejoin.");
			atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", tsTowerFreq.text);

			pilotComm = script.NewPilotCommunication(false);
			// The action is created with empty text, and its two readback alternatives are added
			// to its transmission below.
			action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true, "", "");
			action.transmission.NewPhrase($"Contact tower {tsTowerFreq.text}, {callsignText}.", $"Contact tower {tsTowerFreq.speak}, {callsignSpoken}.");
			action.transmission.NewPhrase($"Tower on {tsTowerFreq.text}, {callsignText}.", $"Tower on {tsTowerFreq.speak}, {callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
			// RadioExact keyword on the frequency text; a null text becomes an empty keyword.
			evaluator.NewKeyword(tsTowerFreq.text ?? "", KeywordParseRule.RadioExact, "", "");
			evaluator.atcResponse.NewPhrase($"tower on {tsTowerFreq.text}", $"tower on {tsTowerFreq.speak}");

			return script;
		}

		public override void OnScriptComplete()
		{
			// Order: the flight service state is reset, then the aircraft is handed off, then the
			// radio is tuned to the same frequency the pilot was told.
			TargetAircraft.AircraftStateFlags.ResetFlightServiceState(true);
			ControllerAI.HandoffAircraft(TargetAircraft);
			ControllerAI.TryAutoTuneRadio(TargetAircraft, tsTowerFreq.text);
		}
	}
}


/*
 * Overrides the advisory hook of VFR_AirportBusyAdvisoryScriptBase. It fills the inherited atcComm
 * with three alternative wordings of a busy-airport, undetermined-delay advisory, each with a
 * display form using callsignText and a spoken form using callsignSpoken, plus one info box entry.
 * It then fills pilotComm and action with an acknowledgement the pilot must give.
 */
namespace AICommunicationSystem.VFR
{
	public class AU_VFR_AirportBusyAdvisoryScript : VFR_AirportBusyAdvisoryScriptBase
	{
		public AU_VFR_AirportBusyAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
			: base(targetAircraft, controllerAI, isProxy) { }

		protected override void BuildAdvisoryCommunication(Script script)
		{
			atcComm = script.NewAtcCommunication(false);
			atcComm.transmission.NewPhrase(
				$"{callsignText}, airport very busy, delay is not determined. You may want to leave the circuit and come back at another time.",
				$"{callsignSpoken}, airport very busy, delay is not determined. You may want to leave the circuit and come back at another time.");
			atcComm.transmission.NewPhrase(
				$"{callsignText}, extended delay due to traffic volume. You may wish to depart the circuit and return later.",
				$"{callsignSpoken}, extended delay due to traffic volume. You may wish to depart the circuit and return later.");
			atcComm.transmission.NewPhrase(
				$"{callsignText}, traffic volume is high, expect continued delay. Consider departing the circuit and returning at another time.",
				$"{callsignSpoken}, traffic volume is high, expect continued delay. Consider departing the circuit and returning at another time.");
			atcComm.infoBoxItemData.NewInfoBoxItem("Advisory", "Airport busy, delay undetermined");

			pilotComm = script.NewPilotCommunication(false);
			// The readback text and speech are empty strings, so this action carries no scripted
			// pilot wording.
			action = pilotComm.NewAction(TargetAircraft, commonData, "Acknowledge", true, "", "");
			// passOnAnyResponse is set on the evaluator, so whatever the pilot says is accepted as
			// the acknowledgement.
			action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;
		}
	}

}

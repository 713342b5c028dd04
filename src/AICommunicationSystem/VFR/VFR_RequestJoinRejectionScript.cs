
/*
 * Rejects a VFR join from an aircraft that is too far away. The ATC call needs no readback, and on
 * completion the aircraft is no longer looking for VFR circuits and its landing intention is
 * cleared.
 */
namespace AICommunicationSystem.VFR
{
	public class VFR_RequestJoinRejectionScript : ScriptGenerator
	{
		public VFR_RequestJoinRejectionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
			: base(targetAircraft, controllerAI, isProxy) { }

		public override Script GenerateScript()
		{
			Script script = new Script(OnScriptComplete);
			atcComm = script.NewAtcCommunication(true);
			atcComm.transmission.NewPhrase(
				$"{callsignText}, I'm not seeing you anywhere near my airspace. Call me back when you are closer.",
				$"{callsignSpoken}, I'm not seeing you anywhere near my airspace. Call me back when you are closer.");
			return script;
		}

		public override void OnScriptComplete()
		{
			// Clearing both flags returns the aircraft to a no-join state before actions are
			// refreshed.
			AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
			stateFlags.SetLookingForVFRCircuits(false);
			stateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.None;
			ControllerAI.TryRefreshActions(TargetAircraft);
		}
	}

}

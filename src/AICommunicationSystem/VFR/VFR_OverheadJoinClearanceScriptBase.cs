
/*
 * Template for overhead-join clearances. GenerateScript registers the aircraft in the airport's
 * circuit manager for its assigned runway and marks the join as overhead. It computes the queue
 * position and a matching "number N" clause, then hands off to the subclass hook, which reads
 * these protected fields. Completion activates the circuit and refreshes actions.
 */
namespace AICommunicationSystem.VFR
{
	public abstract class VFR_OverheadJoinClearanceScriptBase : ScriptGenerator
	{
		protected CommonData commonData;
		protected string runwayId;
		protected TextSpeakPhrase tsRunway;
		protected Airport currentAirport;
		/// <summary>
		/// Position from the circuit manager; values of 1 or below produce no traffic clause.
		/// </summary>
		protected int queuePos;
		protected string trafficInfo;

		protected abstract void BuildOverheadJoinCommunication(Script script);

		protected VFR_OverheadJoinClearanceScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
			: base(targetAircraft, controllerAI, isProxy) { }

		public override Script GenerateScript()
		{
			commonData = ControllerAI.CommonData;
			Script script = new Script(OnScriptComplete);

			runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
			tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
			currentAirport = ControllerAI.Airport;

			// Registration comes before GetQueuePosition so the aircraft is counted in the queue
			// it is asked about.
			currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
			TargetAircraft.AircraftStateFlags.isOverheadJoin = true;

			queuePos = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
			// E.g. queuePos 3 gives ", number " plus NumberToWords(3); queuePos 1 gives an empty
			// string.
			trafficInfo = queuePos > 1 ? $", number {StringUtilities.NumberToWords(queuePos)}" : "";

			BuildOverheadJoinCommunication(script);
			return script;
		}

		public override void OnScriptComplete()
		{
			// Circuit activation waits until the clearance exchange finishes; a null airport
			// passes a null ICAO id.
			TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(runwayId, currentAirport?.icaoId);
			ControllerAI.TryRefreshActions(TargetAircraft);
		}
	}

}

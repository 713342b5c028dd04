
/*
 * Template for straight-in clearances. GenerateScript registers the aircraft with the circuit
 * manager for its assigned runway, derives a "number N" traffic clause from its queue position,
 * and hands the protected fields to the subclass hook. Completion records a straight-in state in
 * the aircraft's flags and refreshes actions.
 */
namespace AICommunicationSystem.VFR
{
	public abstract class VFR_StraightInClearanceScriptBase : ScriptGenerator
	{
		protected CommonData commonData;
		protected string runwayId;
		protected TextSpeakPhrase tsRunway;
		protected Airport currentAirport;
		protected string trafficInfo;

		protected abstract void BuildStraightInCommunication(Script script);

		protected VFR_StraightInClearanceScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
			: base(targetAircraft, controllerAI, isProxy) { }

		public override Script GenerateScript()
		{
			commonData = ControllerAI.CommonData;
			Script script = new Script(OnScriptComplete);

			runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
			tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
			currentAirport = ControllerAI.Airport;

			// Registration precedes GetQueuePosition so the aircraft counts itself; e.g. position
			// 2 gives ", number " plus NumberToWords(2), and position 1 gives no clause.
			currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
			int queuePos = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
			trafficInfo = queuePos > 1 ? $", number {StringUtilities.NumberToWords(queuePos)}" : "";

			BuildStraightInCommunication(script);
			return script;
		}

		public override void OnScriptComplete()
		{
			// Records a non-overhead join with intentions reported, a report-final instruction and
			// a VFR clearance. The report-final flag is what makes the UK tower check-in choose
			// "report final".
			TargetAircraft.AircraftStateFlags.isOverheadJoin = false;
			TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
			TargetAircraft.AircraftStateFlags.vfrHasReportFinalInstruction = true;
			TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
			// The circuit airport ICAO id is set only when the controller has an airport;
			// otherwise the previous value stays.
			if (ControllerAI.Airport != null)
			{
				TargetAircraft.AircraftStateFlags.vfrCircuitAirportIcao = ControllerAI.Airport.icaoId;
			}
			ControllerAI.TryRefreshActions(TargetAircraft);
		}
	}

}

/*
 * Builds the takeoff clearance exchange: the tower's clearance, the pilot's readback, and a check
 * that the readback names the runway. GenerateScript reads the assigned runway, wind, closest
 * incoming traffic, previous wake and any VFR traffic advisory into fields. It then hands the
 * Script to one of three helpers, which differ only in the route wording: a heading, "RNAV to" the
 * SID's first fix, or none. The helpers read those fields, so they must run after GenerateScript
 * fills them. When the script completes, OnScriptComplete marks the aircraft as holding takeoff
 * clearance.
 */
using UnityEngine;
namespace AICommunicationSystem
{
	public class TakeoffClearanceScript : ScriptGenerator
	{
		private string commName;
		private string wind;
		private string clearedForTakeoffAtc;
		private string clearedForTakeoffPilot;
		private string cautionWakeTurbulence;
		private string vfrTrafficText;
		private string vfrTrafficSpeak;
		private string vfrAckText;
		private string vfrAckSpeak;

		private bool isCommand;
		private TextSpeakPhrase tsRunway;
		private CommonData commonData;
		private AircraftData.WakeDesignation lastWakeOnRunway;

		/// <summary>
		/// lastWakeOnRunway is later compared with this aircraft's own wake type to decide whether
		/// to add the wake caution.
		/// </summary>
		public TakeoffClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, AircraftData.WakeDesignation lastWakeOnRunway) : base(targetAircraft, controllerAI, isProxy)
		{
			this.isCommand = isCommand;
			this.lastWakeOnRunway = lastWakeOnRunway;
		}

		public override Script GenerateScript()
		{
			commonData = ControllerAI.CommonData;
			AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
			ProcedureRoute sid = TargetAircraft.FlightPlan.assignedSid;
			string assigned = TargetAircraft.AircraftStateFlags.assignedRunway;
			// If the assigned runway is not found, the returned Script has no communications and a
			// null callback, so hasTakeoffClearance is never set.
			if (!ControllerAI.Airport.runwaysById.TryGetValue(assigned, out RunwayDetails r))
				return new Script(null);
			
			bool hasParallel = r.hasParallel;
			bool planHasSid = TargetAircraft.FlightPlan.planHasSid;
			// sid.Type is read only when planHasSid is true, because && stops at the first false
			// operand.
			bool rnavParallel = planHasSid && sid.Type == ProcedureRoute.ProcedureType.RNav && hasParallel;
			bool rnavNoParallel = planHasSid && sid.Type == ProcedureRoute.ProcedureType.RNav && !hasParallel;

			commName = ControllerAI.CommDetails.commName;
			wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
			// A non-empty wind gets ", " appended so the templates can place it straight before
			// the route words; with no wind, nothing is inserted.
			wind = string.IsNullOrEmpty(wind) ? string.Empty : wind + ", ";

			(Aircraft incAircraft, int distance) = ControllerAI.Airport.airportInstance.RunwayController.ReturnClosestIncomingAircraft(assigned);
			Phraseology region = ControllerAI.Region;
			tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, region);
			// Traffic 1 to 7 miles out (distance is an int) sets noDelayTakeoff on the aircraft
			// now, before anything is spoken. Random.Range(0, 3) gives 0, 1 or 2, so "keep it
			// rolling" comes up one time in three. At 5 miles ATC says "cleared for takeoff,
			// traffic 5 mile final, no delay".
			if (incAircraft != null && distance < 8 && distance > 0)
			{
				flags.noDelayTakeoff = true;
				string noDelayPhrase = Random.Range(0, 3) == 0 ? "keep it rolling" : "no delay";
				clearedForTakeoffAtc = $"cleared for takeoff, traffic {distance} mile final, {noDelayPhrase}";
				clearedForTakeoffPilot = $"cleared for takeoff, {noDelayPhrase}";
			}
			else
			{
				clearedForTakeoffAtc = "cleared for takeoff";
				clearedForTakeoffPilot = "cleared for takeoff";
			}

			// Caution wake if leader was heavier than us
			AircraftData.WakeDesignation wake = TargetAircraft.AircraftData.AirframeWakeType;
			// The comparison uses the enum's underlying values. The caution goes after the
			// clearance's closing period and carries its own leading space.
			cautionWakeTurbulence = lastWakeOnRunway > wake ? " Caution wake turbulence." : string.Empty;

			// These fields are reset because the advisory call below is skipped when
			// noDelayTakeoff is set, and the templates read them either way.
			vfrTrafficText = string.Empty;
			vfrTrafficSpeak = string.Empty;
			vfrAckText = string.Empty;
			vfrAckSpeak = string.Empty;
			if (!flags.noDelayTakeoff &&
			    IfrVfrTrafficAdvisoryScript.TryGetEmbed(
				    ControllerAI, TargetAircraft, out vfrTrafficText, out vfrTrafficSpeak))
			{
				// The acknowledgement is added only when the advisory was embedded, with the same
				// ", " lead in both text and speech.
				string ack = IfrVfrTrafficAdvisoryScript.PickAiAckPhrase(
					TargetAircraft, ControllerAI.CommonData.PlayerData.playerAircraft);
				if (!string.IsNullOrEmpty(ack))
				{
					vfrAckText = ", " + ack;
					vfrAckSpeak = ", " + ack;
				}
			}

			Script script = new Script(OnScriptComplete);
			// Check if player requested takeoff, if so say callsign.
			if (TargetAircraft.IsPlayer && !isCommand)
			{
				// Setting isCommand to true means a later GenerateScript call on this same
				// instance, which is handed to the callsign check, does not add this step again.
				var eval = script.NewEvaluatorCommunication(true);
				isCommand = true;
				var callsignPhrase = new TextSpeakPhrase("Aircraft calling for departure, say callsign.");
				eval.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, callsignPhrase);
			}

			// An RNAV SID gets "RNAV to" wording only with a parallel runway in the FAA region.
			// Any other RNAV case uses the plain runway form, and no SID or a non-RNAV SID gets a
			// heading.
			if (rnavNoParallel)
				RNavNoParallel(ref script);
			else if (rnavParallel)
			{
				if (region == Phraseology.FAA)
					RNavWithParallel(ref script);
				else
					RNavNoParallel(ref script);
			}
			else
				NoSidOrOther(ref script);
			return script;
		}
		private void NoSidOrOther(ref Script script)
		{
			// With one waypoint or none, the departure route is regenerated first so the heading
			// below has a fix to point at.
			if (TargetAircraft.WaypointPath.Waypoints.Count <= 1)
			{
				Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(TargetAircraft.FlightPlan.planDepartureIcao);
				Singleton<FlightPlanningUtilities>.main.SetupDepartureRegeneration(departureAirport, TargetAircraft, false, false);
			}

			Waypoint first = TargetAircraft.WaypointPath.ReturnFirstWaypointInPath(false);
			// With no usable waypoint the method returns before adding anything, so the script
			// holds at most the callsign check.
			if (first.Equals(Waypoint.invalidWaypoint) || first.worldPos == null)
				return;
			// A runway waypoint is skipped in favour of the next one, which requires at least two
			// waypoints.
			if (first.isRunway)
			{
				if (TargetAircraft.WaypointPath.Waypoints.Count < 2)
					return;
				first = TargetAircraft.WaypointPath.Waypoints[1];
				if (first.worldPos == null)
					return;
			}

			Vector3 position = TargetAircraft.WorldPosition.Position;
			// The magnetic bearing between the aircraft and that waypoint is rounded to an int,
			// then to a ten, and formatted in three digits. A result of "000" is given as "360".
			int num = ExtensionMethods.RoundToNearestTen(Mathf.RoundToInt(PositionUtilities.ReturnBearingToPosition(first.worldPos.Position, position, TargetAircraft.ReturnMagneticDeclination())));
			string text = num.ToString("000");
			if (text == "000")
			{
				text = "360";
			}
			string key = TargetAircraft.AircraftStateFlags.assignedRunway;
			if (!ControllerAI.Airport.runwaysById.TryGetValue(key, out RunwayDetails runwayDetails)) 
				return;

			Vector3 pos = runwayDetails.ReturnStartPos(ControllerAI.CommonData.PlayerData, TargetAircraft.AircraftStateFlags.assignedExtendedThreshold);
			Vector3 vector2 = (runwayDetails.ReturnEndPos(ControllerAI.CommonData.PlayerData) - pos).normalized;
			// The heading is judged against the runway's direction from its start to its end. If
			// it falls to the left the pilot is told "fly runway heading", otherwise the heading
			// itself.
			PositionUtilities.LeftRight num2 = PositionUtilities.ReturnLeftRightFromBearing(num, vector2, true);
			string text2 = (num2 == PositionUtilities.LeftRight.Left) ? "fly runway heading" : "fly heading " + text;

			atcComm = script.NewAtcCommunication();
			atcComm.transmission.NewPhrase(
				$"{callsignText}, {commName}, {wind}{text2}, runway {tsRunway.text}, {clearedForTakeoffAtc}{vfrTrafficText}." + cautionWakeTurbulence,
				$"{callsignSpoken},{commName}, {wind}{text2}, runway {tsRunway.speak}, {clearedForTakeoffAtc}{vfrTrafficSpeak}." + cautionWakeTurbulence);
			atcComm.infoBoxItemData.NewInfoBoxItem(InfoBoxItemData.clearedForTakeoffRunway, tsRunway.text);

			pilotComm = script.NewPilotCommunication();
			action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff);
			action.transmission.NewPhrase(
				$"{StringUtilities.CapitalizeFirstInSentence(text2)}, runway {tsRunway.text}, {clearedForTakeoffPilot}{vfrAckText}, {callsignText}.",
				$"{StringUtilities.CapitalizeFirstInSentence(text2)}, runway {tsRunway.speak}, {clearedForTakeoffPilot}{vfrAckSpeak}, {callsignSpoken}.");

			// This is the one evaluator, and its keyword is the spoken runway; a null spoken
			// runway becomes an empty keyword.
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
			evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
			// This correction is spoken, as the whole reply, when the runway keyword is missing
			// from the readback.
			evaluator.atcResponse.NewPhrase($"NO! {callsignText} {clearedForTakeoffAtc} runway {tsRunway.text}!", $"NO! {callsignSpoken} {clearedForTakeoffAtc} runway {tsRunway.speak}!");
		}
		private void RNavWithParallel(ref Script script)
		{
			// The route is named by the SID's first waypoint, using its id for text and its spoken
			// name for speech.
			string sidName = TargetAircraft.FlightPlan.assignedSid.ReturnFirstWaypointInProcedure().nameId;
			string sidNameSpoken = TargetAircraft.FlightPlan.assignedSid.ReturnFirstWaypointInProcedure().nameSpoken;

			atcComm = script.NewAtcCommunication();
			atcComm.transmission.NewPhrase(
				$"{callsignText}, {commName}, {wind}RNAV to {sidName}, runway {tsRunway.text}, {clearedForTakeoffAtc}{vfrTrafficText}." + cautionWakeTurbulence,
				$"{callsignSpoken},{commName}, {wind}RNAV to {sidNameSpoken}, runway {tsRunway.speak}, {clearedForTakeoffAtc}{vfrTrafficSpeak}." + cautionWakeTurbulence);
			atcComm.infoBoxItemData.NewInfoBoxItem(InfoBoxItemData.clearedForTakeoffRunway, tsRunway.text);

			pilotComm = script.NewPilotCommunication();
			action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff);
			action.transmission.NewPhrase(
				$"Runway {tsRunway.text}, RNAV to {sidName}, {clearedForTakeoffPilot}{vfrAckText}, {callsignText}.",
				$"Runway {tsRunway.speak}, RNAV to {sidNameSpoken}, {clearedForTakeoffPilot}{vfrAckSpeak}, {callsignSpoken}.");

			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
			evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
			evaluator.atcResponse.NewPhrase($"NO! {callsignText} {clearedForTakeoffAtc} runway {tsRunway.text}!", $"NO! {callsignSpoken} {clearedForTakeoffAtc} runway {tsRunway.speak}!");
		}
		private void RNavNoParallel(ref Script script)
		{
			atcComm = script.NewAtcCommunication();
			atcComm.transmission.NewPhrase(
				$"{callsignText}, {commName}, {wind}runway {tsRunway.text}, {clearedForTakeoffAtc}{vfrTrafficText}." + cautionWakeTurbulence,
				$"{callsignSpoken},{commName}, {wind}runway {tsRunway.speak}, {clearedForTakeoffAtc}{vfrTrafficSpeak}." + cautionWakeTurbulence);
			atcComm.infoBoxItemData.NewInfoBoxItem(InfoBoxItemData.clearedForTakeoffRunway, tsRunway.text);

			pilotComm = script.NewPilotCommunication();
			action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.takeoff);
			action.transmission.NewPhrase(
				$"Runway {tsRunway.text}, {clearedForTakeoffPilot}{vfrAckText}, {callsignText}.",
				$"Runway {tsRunway.speak}, {clearedForTakeoffPilot}{vfrAckSpeak}, {callsignSpoken}.");

			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
			evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
			evaluator.atcResponse.NewPhrase($"NO! {callsignText} {clearedForTakeoffAtc} runway {tsRunway.text}!", $"NO! {callsignSpoken} {clearedForTakeoffAtc} runway {tsRunway.speak}!");
		}
		/// <summary>
		/// GenerateScript passes this method to the Script as its completion callback.
		/// </summary>
		public override void OnScriptComplete()
		{
			TargetAircraft.AircraftStateFlags.hasTakeoffClearance = true;
		}
	}
}

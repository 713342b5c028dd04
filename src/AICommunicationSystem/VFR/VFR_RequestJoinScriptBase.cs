/*
 * Template for a VFR join request, plus two static helpers. DetermineBestJoinType picks
 * straight-in, base, overhead or downwind from bearing, distance and altitude relative to the
 * assigned runway's circuit geometry. ResolveJoinDirection flips the circuit direction when the
 * aircraft sits on the wrong side and records that flip on the aircraft. GenerateScript runs a
 * fixed order: an optional callsign-verification step for the player, the subclass's initial ATC
 * call, the pilot position report with rounded distance, cardinal direction and altitude,
 * shortened-callsign registration, then the subclass's follow-up.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
	public abstract class VFR_RequestJoinScriptBase : ScriptGenerator
	{
		/// <summary>
		/// Becomes true once the verification step has been queued, so a later GenerateScript call
		/// on this instance does not queue it again.
		/// </summary>
		private bool skipCallsignCheck;

		protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
		protected abstract void BuildInitialATCCommunication(Script script);
		protected abstract void BuildPilotPositionReport(Script script, CommonData commonData, Airport currentAirport, int distanceMiles, string direction, int altitude);
		protected abstract void BuildAfterPositionReport(Script script, CommonData commonData);

		protected VFR_RequestJoinScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
			: base(targetAircraft, controllerAI, isProxy)
		{
			this.skipCallsignCheck = skipCallsignCheck;
		}

		/// <summary>
		/// Checks run in order and the first match wins. A missing runway, circuit manager or
		/// geometry returns Downwind early.
		/// </summary>
		public static VFRJoinType DetermineBestJoinType(Aircraft aircraft, Airport airport, ControllerAI controllerAI)
		{
			string assignedRunway = aircraft.AircraftStateFlags.assignedRunway;
			if (string.IsNullOrEmpty(assignedRunway) || airport?.airportInstance?.CircuitManager == null)
			{
				return VFRJoinType.Downwind;
			}

			CircuitManager.CircuitGeometry geo = airport.airportInstance.CircuitManager.GetGeometry(assignedRunway);
			if (geo == null)
			{
				return VFRJoinType.Downwind;
			}

			WorldCoordinate aircraftWorldCoord = aircraft.WorldPosition.worldCoord;
			WorldCoordinate airportWorldCoord = airport.WorldCoord;
			float bearingToAircraft = TransformUtilities.WorldCoordBearingBetween(airportWorldCoord, aircraftWorldCoord);

			// Reciprocal of the runway heading, i.e. the approach side of the centreline. The
			// offset is normalised to -180..180, e.g. heading 090 gives 270; an aircraft bearing
			// 250 has offset -20.
			float downwindBearing = (geo.RunwayHeading + 180f) % 360f;
			float offsetFromDownwind = bearingToAircraft - downwindBearing;
			if (offsetFromDownwind > 180f) offsetFromDownwind -= 360f;
			if (offsetFromDownwind < -180f) offsetFromDownwind += 360f;

			float distMiles = TransformUtilities.WorldCoordDistanceMilesFloat(airportWorldCoord, aircraftWorldCoord);
			float aircraftAlt = aircraft.AircraftData.Altitude;

			// Within 30 degrees of the approach centreline and at least 3 miles out gives
			// StraightIn in every region; e.g. offset -20 at 4 miles qualifies.
			if (Mathf.Abs(offsetFromDownwind) <= 30f && distMiles >= 3f)
			{
				return VFRJoinType.StraightIn;
			}

			// Base joins apply only to US and AU controllers, only when the aircraft is not
			// already looking for circuits, at 30 to 100 degrees off the centreline and 2 to 10
			// miles out.
			if ((controllerAI.VFRAIRegion == ControllerAI.AIRegion.US || controllerAI.VFRAIRegion == ControllerAI.AIRegion.AU)
				&& !aircraft.AircraftStateFlags.lookingForVFRCircuits
				&& Mathf.Abs(offsetFromDownwind) > 30f && Mathf.Abs(offsetFromDownwind) <= 100f
				&& distMiles >= 2f && distMiles <= 10f)
			{
				return VFRJoinType.Base;
			}

			if (controllerAI.VFRAIRegion == ControllerAI.AIRegion.UK)
			{
				// Offset of the aircraft's bearing from the runway heading, normalised to
				// -180..180. Negative values count as the left side and positive as the right.
				float circuitSide = bearingToAircraft - geo.RunwayHeading;
				if (circuitSide > 180f) circuitSide -= 360f;
				if (circuitSide < -180f) circuitSide += 360f;

				bool onCorrectSide = geo.IsLeftHand ? circuitSide < 0f : circuitSide > 0f;
				bool closeEnough = distMiles <= 5f;
				// E.g. a circuit altitude of 1000 ft requires the aircraft to be above 2000 ft.
				bool definitelyAboveCircuit = aircraftAlt > geo.CircuitAltFeet + 1000f;

				if (onCorrectSide && closeEnough && definitelyAboveCircuit)
				{
					return VFRJoinType.Overhead;
				}
			}

			return VFRJoinType.Downwind;
		}

		/// <summary>
		/// Starts from the airport's published direction for the runway and returns it unchanged
		/// when there is no circuit manager or geometry.
		/// </summary>
		public static string ResolveJoinDirection(Aircraft aircraft, Airport airport, string runwayId)
		{
			string assignedDirection = airport.GetCircuitDirection(runwayId);

			if (airport?.airportInstance?.CircuitManager == null)
				return assignedDirection;

			CircuitManager.CircuitGeometry geo = airport.airportInstance.CircuitManager.GetGeometry(runwayId);
			if (geo == null)
				return assignedDirection;

			WorldCoordinate aircraftWorldCoord = aircraft.WorldPosition.worldCoord;
			WorldCoordinate airportWorldCoord = airport.WorldCoord;

			float bearingToAircraft = TransformUtilities.WorldCoordBearingBetween(airportWorldCoord, aircraftWorldCoord);
			float circuitSide = bearingToAircraft - geo.RunwayHeading;
			if (circuitSide > 180f) circuitSide -= 360f;
			if (circuitSide < -180f) circuitSide += 360f;

			bool correctSide = geo.IsLeftHand ? circuitSide < 0f : circuitSide > 0f;

			// On the wrong side, any direction containing "right" flips to "left" and anything
			// else to "right". The flip is written into the aircraft's flags as an override and
			// marked as flipped, so this call has side effects.
			if (!correctSide)
			{
				string flippedDirection = assignedDirection.ToLower().Contains("right") ? "left" : "right";
				aircraft.AircraftStateFlags.overrideCircuitDirection = flippedDirection;
				aircraft.AircraftStateFlags.joinDirectionFlipped = true;
				return flippedDirection;
			}

			return assignedDirection;
		}

		public override Script GenerateScript()
		{
			CommonData commonData = ControllerAI.CommonData;
			Script script = new Script(OnScriptComplete);

			// Only a player aircraft gets the callsign check. The evaluator pushes the
			// verification script when the script starts, and this generator is passed to it as
			// well.
			if (TargetAircraft.IsPlayer && !skipCallsignCheck)
			{
				EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
				skipCallsignCheck = true;
				TextSpeakPhrase tsCallsignCheck = GetCallsignVerificationPhrase();
				evalComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, tsCallsignCheck);
			}

			BuildInitialATCCommunication(script);

			Airport currentAirport = ControllerAI.Airport;
			WorldCoordinate aircraftWorldCoord = TargetAircraft.WorldPosition.worldCoord;
			WorldCoordinate airportWorldCoord = currentAirport.WorldCoord;
			// Distance is rounded to whole miles. Direction is the cardinal of the
			// airport-to-aircraft bearing. Altitude is rounded to an integer, then to the nearest
			// hundred, e.g. 2347.6 ft gives 2348 and then 2300.
			int distanceMiles = Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(airportWorldCoord, aircraftWorldCoord));
			string direction = StringUtilities.GetCompassDirectionCardinal(TransformUtilities.WorldCoordBearingBetween(airportWorldCoord, aircraftWorldCoord));
			int altitude = ExtensionMethods.RoundToNearestHundred(Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude));

			BuildPilotPositionReport(script, commonData, currentAirport, distanceMiles, direction, altitude);

			if (skipCallsignCheck || !TargetAircraft.IsPlayer)
			{
				// Done before BuildAfterPositionReport, so the aircraft is already on the
				// shortened-callsign list when the follow-up is built.
				ControllerAI.AddAircraftToShortenedCallsignList(TargetAircraft);
			}

			BuildAfterPositionReport(script, commonData);

			return script;
		}
	}
}

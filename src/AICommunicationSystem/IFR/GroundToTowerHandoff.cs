/*
 * Hands IFR departures from ground to tower once they reach the departure end of their taxi route.
 * Each controlled aircraft is filtered to taxiing departures at this airport with a tower
 * frequency, then must either sit close behind a stopped, ready aircraft sharing its final taxi
 * point or be near its final taxi point or the runway line-up. A qualifying aircraft joins the
 * departure queue and is marked ready; in proxy mode every qualifying aircraft is processed
 * without a script, otherwise the first one gets a handoff script.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
  [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Ground/Ground to Tower Handoff")]
  public class GroundToTowerHandoff : AITaskBase
  {
    public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
    {
      if(atcAI.Airport != null && atcAI.Airport.airportInstance == null) return (false, null, null);

      for(int i=0;i<atcAI.IFR_ControlledAircraft.Count;i++)
      {
        Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];
        var stateFlags = aircraft.AircraftStateFlags;
        if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) continue;
        if(!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) continue;
        if(!aircraft.AircraftData.IsOnGround) continue;
        if (!stateFlags.hasTaxiInstructions) continue;
        if (stateFlags.isReadyForDeparture) continue;
        if(stateFlags.hasDescentInstruction) continue;
        // AI aircraft must have cleared every runway hold-short before handoff; players are not
        // held to this.
        if (!aircraft.IsPlayer && aircraft.TaxiReadback.runwayHoldShorts.Count > 0) continue;

        if (atcAI.Airport != null && !atcAI.Airport.hasTowerFrequency) continue;

        // Hand off when the aircraft is holding at the departure hold-short with room at the runway (one taxi aircraft per assigned threshold).
        if (!atcAI.Airport.runwaysById.TryGetValue(aircraft.FlightPlan.planDepartRunway, out RunwayDetails runwayDetails)) continue;

        Vector3 aircraftPosition = aircraft.WorldPosition.Position;

        // Check if another aircraft is currently ready for departure and waiting to taxi, or is taxiing as lineup-and-wait.
        bool isAnotherTaxiingAircraft = false;
        var reservationSystem = atcAI.Airport?.airportInstance?.ReservationSystem;
        if (reservationSystem != null)
        {
          // When the reservation system's priority aircraft is ready for departure and bound for
          // the same final taxi point, this aircraft can hand off without the proximity checks.
          var (priorityAircraft, _, _) = reservationSystem.ReturnNextHoldPoint(aircraft);
          if (priorityAircraft != null && priorityAircraft.AircraftStateFlags.isReadyForDeparture) {
            var aircraftFinalTaxiPoint = stateFlags.finalTaxiPoint;
            var priorityAircraftFinalTaxiPoint = priorityAircraft.AircraftStateFlags.finalTaxiPoint;
            if (aircraftFinalTaxiPoint != null && priorityAircraftFinalTaxiPoint != null &&
              aircraftFinalTaxiPoint.InstanceId == priorityAircraftFinalTaxiPoint.InstanceId) {
              // Close behind means within 50 m.
              bool isCloseBehind = Vector3.Distance(aircraftPosition, priorityAircraft.WorldPosition.Position) < 50f;
              
              bool priorityStopped;
              // The stopped test reads the evaluated aircraft's own velocity controller, falling
              // back to its ground speed under 1 knot.
              if (aircraft.AILogicController != null && aircraft.AILogicController.VelocityController != null)
              {
                priorityStopped = aircraft.AILogicController.VelocityController.IsStopped;
              }
              else
              {
                priorityStopped = aircraft.AircraftData.GroundSpeedKnots < 1f;
              }

              // For example, stopped 30 m behind a ready aircraft on the same final point sets the
              // flag and skips the distance checks below.
              if (isCloseBehind && priorityStopped)
              {
                isAnotherTaxiingAircraft = true;
              }
            }
          }
        }

        if (!isAnotherTaxiingAircraft) {
          Vector3 trigger;
          if (stateFlags.finalTaxiPoint != null)
          {
            trigger = stateFlags.finalTaxiPoint.Position;
            // With a final taxi point, the aircraft must be within 300 m of it.
            if (!PositionUtilities.DistanceWithinMeters(300f, aircraftPosition, trigger)) continue;
          }
          else
          {
            // Without one, it must be within 250 m of the line-up start and within a
            // runway-width-based feet distance of trigger, the point on the line-up-to-end path
            // for its position.
            Vector3 lineUp = runwayDetails.ReturnStartPos(atcAI.CommonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
            Vector3 end = runwayDetails.ReturnEndPos(atcAI.CommonData.PlayerData);
            trigger = TransformUtilities.PointAlongPath(lineUp,  end, aircraftPosition);
            if (!PositionUtilities.DistanceWithinMeters(250f, aircraftPosition, lineUp) ||
              !PositionUtilities.DistanceWithinFeet(runwayDetails.widthFeet, aircraftPosition, trigger, 200f)) continue;
          }
        }

        // Put aircraft into the runway's departure queue.
        string runwayIdForHandoff = aircraft.FlightPlan.planDepartRunway;
        // The queue uses the flight plan departure runway; assignedRunway is filled from it only
        // when empty, so an existing assignment is kept.
        atcAI.Airport.airportInstance.RunwayController.TryAddAircraftToDepartureQueue(runwayIdForHandoff, aircraft);
        // Ensure takeoff clearance uses the actual departure runway.
        if (string.IsNullOrEmpty(stateFlags.assignedRunway))
        {
          stateFlags.assignedRunway = runwayIdForHandoff;
        }

        // Proxies mark the aircraft ready and refresh its actions without a script or handoff, and
        // the scan goes on to the next aircraft.
        if (isProxy) {
          stateFlags.isReadyForDeparture = true;
          atcAI.TryRefreshActions(aircraft);
          continue;
        }

        GenericTowerHandoffScript newScript = new GenericTowerHandoffScript(aircraft, atcAI, isProxy, false);
        // handedOffTower is set only for AI aircraft, while both players and AI are marked ready
        // and handed off.
        if (!aircraft.IsPlayer)
        {
          stateFlags.handedOffTower = true;
        }
        stateFlags.isReadyForDeparture = true;
        atcAI.HandoffAircraft(aircraft);
        return (true, newScript, aircraft);
      }

      return (false, null, null);
    }

    public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
    {
      return null;
    }
  }
}

/*
 * Clears ground aircraft to cross runways on their taxi route, or tells them to hold short.
 * OnEvaluate first serves a pending waiting-to-cross request, then scans controlled aircraft:
 * players are checked within 100 m of their crossing point, while AI aircraft already holding
 * short compete and the one with the longest waitingRunwayCrossingTime wins. Each path gates the
 * crossing on RunwayReleaseGates.CrossingBlocked and HasRoomToCrossRunway, and a clearance
 * registers the aircraft on the runway before a RunwayCrossingScript is returned. Only index 0 of
 * TaxiReadback.runwayHoldShorts is considered, and hold-shorts at the aircraft's own departure
 * threshold are removed rather than crossed.
 */
using System.Collections.Generic;
using Pathing;
using UnityEngine;
/// <summary>
/// Taxiway -> Runway clearance.
/// </summary>
namespace AICommunicationSystem.IFR
{
  [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Ground/Runway Crossing Clearance")]
  public class GroundRunwayCrossingClerance : AITaskBase
  {
    /// <summary>
    /// Returns at most one script per call as (handled, script, aircraft); (false, null, null)
    /// means nothing needs saying this pass.
    /// </summary>
    public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
    {
      // Only an Airport that exists without an instance aborts here; a null Airport passes this
      // guard.
      if (atcAI.Airport != null && atcAI.Airport.airportInstance == null) return (false, null, null);

      for(int i=0;i<atcAI.PendingRequests.Count;i++)
      {
        AtcRequestBase atcRequest = atcAI.PendingRequests[i];

        // The first waiting-to-cross request that still has a hold-short always ends the call with
        // either a hold-short or a crossing reply.
        if (atcRequest is WaitingToCrossRequest)
        {
          Aircraft aircraft = atcRequest.Aircraft;
          AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;

          // A request with no hold-short left is consumed through HandleRequest without a reply,
          // and the scan moves on to the next request.
          if (aircraft.TaxiReadback.runwayHoldShorts.Count == 0)
          {
            EventLogger.Log("[VFR - Debug] Waiting to cross action has been processed but no Taxi Readback exists for " + aircraft.name + ". This should not be possible!", true);
            atcAI.HandleRequest(atcRequest);
            continue;
          }

          // Only the next hold-short on the route decides the crossing.
          string runwayId = aircraft.TaxiReadback.runwayHoldShorts[0].RunwayIdentifier;

          // Check crossing gates: hold-image conflict OR protected-runway-ahead (departure rolling → land, landing rolling → depart).
          bool holdCross = RunwayReleaseGates.CrossingBlocked(
            atcAI.Airport.airportInstance.RunwayController,
            runwayId,
            aircraft.TaxiReadback.runwayHoldShorts[0].HoldShortPos,
            aircraft,
            out Aircraft imageOwner,
            out Aircraft runwayAheadOwner);

          // Check if we have room to cross both ways.
          bool hasRoom = HasRoomToCrossRunway(aircraft, atcAI, aircraft.TaxiReadback.runwayHoldShorts[0]);

          // A blocking gate or lack of room beyond the runway gives a hold-short reply; the
          // request is consumed either way, and isWaitingRunwayCrossing makes the second pass keep
          // rechecking a player until it can be cleared.
          if (holdCross || !hasRoom) {
            atcAI.HandleRequest(atcRequest);
            aircraft.AircraftStateFlags.isWaitingRunwayCrossing = true;
            // The image owner is named in the reply only when the gate check blocked; a hold
            // caused only by lack of room passes null.
            RunwayCrossingHoldShortScript script = new RunwayCrossingHoldShortScript(aircraft, atcAI, isProxy, runwayId, holdCross ? imageOwner : null);
            return (true, script, aircraft);
          } else {
            // No aircraft is crossing, so allow this one to cross.
            atcAI.Airport.airportInstance.RunwayController.AddAircraftOnRunwayById(runwayId, aircraft);
            // The runway is occupied in the RunwayController and the clearance recorded on the
            // aircraft before the reply is built.
            aircraft.AddRunwayClearanceIssued(runwayId);
            atcAI.HandleRequest(atcRequest);

            RunwayCrossingScript script = new RunwayCrossingScript(aircraft, atcAI, isProxy, runwayAheadOwner);
            return (true, script, aircraft);
          }
        }
      }

      // Find aircraft that are ready for runway crossing and cross them.
      Aircraft candidateAircraft = null;
      // Best AI candidate found so far, plus the runway and runway-ahead owner needed to clear it
      // once the scan ends.
      string candidateRunwayId = null;
      RunwayDetails candidateRunwayDetails = null;
      Aircraft candidateRunwayAheadOwner = null;

      for (int i = 0; i < atcAI.AllControlledAircraft.Count; i++)
      {
        Aircraft aircraft = atcAI.AllControlledAircraft[i];
        if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) continue;
        if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) continue;
        if (!aircraft.AircraftData.IsOnGround) continue;
        if (!aircraft.AircraftStateFlags.hasTaxiInstructions) continue;
        // Aircraft holding a takeoff clearance are skipped unless they are in the landing phase.
        if (aircraft.AircraftStateFlags.hasTakeoffClearance && !aircraft.AircraftStateFlags.isLandingPhase) continue;
        
        if (aircraft.TaxiReadback == null) continue;
        if (aircraft.TaxiReadback.runwayHoldShorts.Count == 0) continue; // No runway to cross.
        
        AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;
        RunwayHoldShort runwayHoldShort = aircraft.TaxiReadback.runwayHoldShorts[0];
        Aircraft localGateRunwayAheadOwner = null;
        string runwayId = runwayHoldShort.RunwayIdentifier;
        // Hold-shorts whose runway is not in this airport's runway table are skipped.
        if (!atcAI.Airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runwayDetails)) continue;

        // Player at departure runway threshold with assigned departure: skip center-line/depart-roll hold-short and wait for real takeoff clearance.
        if (!aircraftStateFlags.isLandingPhase &&
            !string.IsNullOrEmpty(aircraftStateFlags.assignedRunway) &&
            atcAI.Airport.runwaysById.TryGetValue(aircraftStateFlags.assignedRunway, out RunwayDetails playerDepartureRunway) &&
            runwayDetails == playerDepartureRunway &&
            IsHoldShortNearDepartureThreshold(runwayHoldShort, playerDepartureRunway, atcAI))
        {
          // At the aircraft's own departure threshold the hold-short is dropped instead of crossed
          // when it ends the taxi route: no final taxi point, no instance id, the same taxi point,
          // or a spot within 0.5 m of it. Every leading hold-short near that threshold is removed,
          // so the next one becomes index 0 on a later pass, and the aircraft is skipped now.
          if (aircraftStateFlags.finalTaxiPoint == null ||
            runwayHoldShort.TaxiPointInstanceId == System.Guid.Empty ||
            runwayHoldShort.TaxiPointInstanceId == aircraftStateFlags.finalTaxiPoint.InstanceId ||
            HoldShortIsCoincidentWithFinalTaxiPoint(runwayHoldShort, aircraftStateFlags.finalTaxiPoint))
          {
            // Was a bug with completing taxi at the runway threshold and not receiving takeoff clearance after line up.
            while (aircraft.TaxiReadback.runwayHoldShorts.Count > 0 &&
              IsHoldShortNearDepartureThreshold(aircraft.TaxiReadback.runwayHoldShorts[0], playerDepartureRunway, atcAI))
            {
              aircraft.TaxiReadback.runwayHoldShorts.RemoveAt(0);
            }
            aircraftStateFlags.isWaitingRunwayHoldShort = false;
            continue;
          }
        }

        // Player's final taxi leg ends at their departure runway entry: do not synthesize a center-line/depart-roll hold-short.
        if (!aircraftStateFlags.isLandingPhase &&
          !string.IsNullOrEmpty(aircraftStateFlags.assignedRunway) &&
          runwayHoldShort.RunwayIdentifier == aircraftStateFlags.assignedRunway &&
          aircraft.RunwayIdCrossingsIssued.Contains(runwayHoldShort.RunwayIdentifier))
        {
          // Leading hold-shorts on the assigned departure runway that already have an issued
          // crossing are removed, so the aircraft is not asked to cross its own runway again; it
          // is then skipped for this pass.
          while (aircraft.TaxiReadback.runwayHoldShorts.Count > 0 &&
            aircraft.TaxiReadback.runwayHoldShorts[0].RunwayIdentifier == aircraftStateFlags.assignedRunway &&
            aircraft.RunwayIdCrossingsIssued.Contains(aircraft.TaxiReadback.runwayHoldShorts[0].RunwayIdentifier))
          {
            aircraft.TaxiReadback.runwayHoldShorts.RemoveAt(0);
          }
          aircraftStateFlags.isWaitingRunwayHoldShort = false;
          continue;
        }

        // Only players accumulate crossing wait time here, adding frame time while
        // isWaitingRunwayCrossing is set and resetting to zero otherwise.
        if (aircraft.IsPlayer) {
          if (aircraftStateFlags.isWaitingRunwayCrossing) {
            aircraftStateFlags.waitingRunwayCrossingTime += Time.deltaTime;
          }
          else {
            aircraftStateFlags.waitingRunwayCrossingTime = 0f;
          }
        }

        // A player not yet waiting is evaluated only within 100 m of the last point of
        // PathToRunway, the crossing point; if unblocked and with room, control falls through to
        // the clearance below.
        if (aircraft.IsPlayer && !aircraftStateFlags.isWaitingRunwayCrossing) {
          if (runwayHoldShort.PathToRunway == null || runwayHoldShort.PathToRunway.Count == 0) continue;
          Vector3 aircraftPosition = aircraft.WorldPosition.Position;
          Vector3 crossPosition = runwayHoldShort.PathToRunway[runwayHoldShort.PathToRunway.Count - 1].point.Position;
          if (!PositionUtilities.DistanceWithinMeters(100f, aircraftPosition, crossPosition)) continue;
          bool localHold = RunwayReleaseGates.CrossingBlocked(
            atcAI.Airport.airportInstance.RunwayController,
            runwayId,
            runwayHoldShort.HoldShortPos,
            aircraft,
            out Aircraft localHoldImageOwner,
            out localGateRunwayAheadOwner);
          bool hasRoom = HasRoomToCrossRunway(aircraft, atcAI, runwayHoldShort);
          // A blocked player gets the hold-short reply at once and is marked waiting, which sends
          // later passes to the next branch.
          if (localHold || !hasRoom) {
            aircraftStateFlags.isWaitingRunwayCrossing = true;
            RunwayCrossingHoldShortScript script = new RunwayCrossingHoldShortScript(aircraft, atcAI, isProxy, runwayId, localHold ? localHoldImageOwner : null);
            return (true, script, aircraft);
          }
        }
        else if (aircraft.IsPlayer && aircraftStateFlags.isWaitingRunwayCrossing) {
          // A waiting player stays silent until both the gate and the room check pass, then falls
          // through to the clearance, which clears isWaitingRunwayCrossing.
          bool gHold = RunwayReleaseGates.CrossingBlocked(
            atcAI.Airport.airportInstance.RunwayController,
            runwayId,
            runwayHoldShort.HoldShortPos,
            aircraft,
            out Aircraft gHoldOwner,
            out localGateRunwayAheadOwner);
          if (gHold || !HasRoomToCrossRunway(aircraft, atcAI, runwayHoldShort)) {
            continue;
          }
        }
        else if (!aircraft.IsPlayer) {
          // AI aircraft are never cleared inside the loop; each one that qualifies only becomes a
          // candidate.
          bool aHold = RunwayReleaseGates.CrossingBlocked(
            atcAI.Airport.airportInstance.RunwayController,
            runwayId,
            runwayHoldShort.HoldShortPos,
            aircraft,
            out Aircraft aHoldOwner,
            out localGateRunwayAheadOwner);

          // An AI aircraft qualifies only if no gate blocks it and it is already holding short
          // with room to enter and a recorded hold-short.
          if (aHold || !aircraftStateFlags.isWaitingRunwayHoldShort ||
            !aircraftStateFlags.hasRoomToEnterHoldShortRunway ||
            aircraftStateFlags.runwayHoldShort == null) continue;
          // The larger waitingRunwayCrossingTime wins and ties keep the aircraft earlier in
          // AllControlledAircraft; for example times 4 s, 9 s, 9 s select the second aircraft.
          if (candidateAircraft != null && aircraft.AircraftStateFlags.waitingRunwayCrossingTime <= candidateAircraft.AircraftStateFlags.waitingRunwayCrossingTime) {
            continue;
          }
          candidateAircraft = aircraft;
          candidateRunwayId = runwayId;
          candidateRunwayDetails = runwayDetails;
          candidateRunwayAheadOwner = localGateRunwayAheadOwner;
          continue;
        }

        // We do have a runway to cross, cross it.
        atcAI.Airport.airportInstance.RunwayController.AddAircraftOnRunwayById(runwayId, aircraft);
        // A player reaching here is cleared at once and ends the scan, ahead of any AI candidate;
        // the clearance is recorded under runwayDetails.runwayIdentifier while the runway
        // controller uses the hold-short's identifier.
        aircraft.AddRunwayClearanceIssued(runwayDetails.runwayIdentifier);
        aircraftStateFlags.isWaitingRunwayCrossing = false;

        RunwayCrossingScript runwayCrossingScript = new RunwayCrossingScript(aircraft, atcAI, isProxy, localGateRunwayAheadOwner);
        return (true, runwayCrossingScript, aircraft);
      }

      // The chosen AI candidate is cleared only after every controlled aircraft was scanned
      // without a player needing a reply.
      if (candidateAircraft != null) {
        AircraftStateFlags aircraftStateFlags = candidateAircraft.AircraftStateFlags;
        atcAI.Airport.airportInstance.RunwayController.AddAircraftOnRunwayById(candidateRunwayId, candidateAircraft);
        candidateAircraft.AddRunwayClearanceIssued(candidateRunwayDetails.runwayIdentifier);
        aircraftStateFlags.isWaitingRunwayCrossing = false;

        RunwayCrossingScript script = new RunwayCrossingScript(candidateAircraft, atcAI, isProxy, candidateRunwayAheadOwner);
        return (true, script, candidateAircraft);
      }

      return (false, null, null);
    }

    /// <summary>
    /// Offers the player a waiting-to-cross request when on the ground at this airport with taxi
    /// instructions and a pending hold-short, and not already waiting to cross.
    /// </summary>
    public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
    {
      if (atcAI.Airport != null && atcAI.Airport.airportInstance == null) return null;
      if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
      if (!aircraft.AircraftData.IsOnGround) return null;
      if (!aircraft.AircraftStateFlags.hasTaxiInstructions) return null;
      // A takeoff clearance hides the action unless a descent instruction is also set.
      if (aircraft.AircraftStateFlags.hasTakeoffClearance && !aircraft.AircraftStateFlags.hasDescentInstruction) return null;

      if (aircraft.TaxiReadback == null) return null;
      if (aircraft.TaxiReadback.runwayHoldShorts.Count == 0) return null; // No runway to cross.

      if (aircraft.AircraftStateFlags.isWaitingRunwayCrossing) {
        return null;
      }

      AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;

      // Do not show "Waiting to cross" at the center-line/depart-roll hold-short when cleared for departure.
      if (!aircraftStateFlags.isLandingPhase &&
        !string.IsNullOrEmpty(aircraftStateFlags.assignedRunway) &&
        atcAI.Airport.runwaysById.TryGetValue(aircraftStateFlags.assignedRunway, out RunwayDetails departureRunwayDetails) &&
        IsHoldShortNearDepartureThreshold(aircraft.TaxiReadback.runwayHoldShorts[0], departureRunwayDetails, atcAI))
      {
        // A hold-short near the assigned departure threshold is left to the takeoff flow, so no
        // crossing request is offered there.
        return null;
      }

      // Return a list of actions that the player can perform.
      return new List<PlayerAction>
      {
        new WaitingToCrossRequestAction(aircraft, atcAI, commonData)
      };
    }

    /// <summary>
    /// Plans a fresh taxi route from the aircraft's position to its destination and checks for room
    /// beyond the runway being entered; returns false when no route exists or the route never
    /// reaches a hold-short of that runway.
    /// </summary>
    private bool HasRoomToCrossRunway(Aircraft aircraft, ControllerAI atcAI, RunwayHoldShort entryHoldShort)
    {
      var flags = aircraft.AircraftStateFlags;
      Vector3 position = aircraft.WorldPosition.Position;

      Vector3 target;
      string runwayId = string.Empty;
      var departureFromGate = !flags.isLandingPhase;
      // Landing-phase aircraft with a gate route to the gate; all others route to the assigned
      // runway entry, using ValidatedRunwayEntryPoint unless it is Vector3.zero, and otherwise the
      // closest taxi point within the extended runway.
      if (!departureFromGate && flags.assignedGate != null) {
        target = flags.assignedGate.Position;
      }
      else {
        runwayId = flags.assignedRunway;
        target = aircraft.ValidatedRunwayEntryPoint != Vector3.zero ? aircraft.ValidatedRunwayEntryPoint
          : atcAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, position);
      }
      // Departures search in a single direction, landing-phase aircraft with ReverseOnly.
      var taxiDirection = departureFromGate ? TaxiDirection.SingleDirectionOnly : TaxiDirection.ReverseOnly;
      var taxiReadback = atcAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
        position, target, runwayId, new List<string>(), taxiDirection, Vector3.zero,
        false, false, false, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);

      if (taxiReadback == null || taxiReadback.taxiPointPath.Count == 0) return false;

      // Get full path, find hold-short point that's on other side as index.
      var pathToBothRunways = taxiReadback.taxiPointPath;
      RunwayPath runwayPath = entryHoldShort.RunwayPathTarget;
      // Finds the first route point that is a hold-short for the same runway path as the entry
      // hold-short; its index marks where the runway is entered.
      int indexHoldShort = -1;
      for (int i = 0; i < pathToBothRunways.Count; i++) {
        var taxiPoint = pathToBothRunways[i];
        if (taxiPoint == null) continue;
        if (!taxiPoint.IsRunwayHoldShort) continue;
        if (taxiPoint.RunwayHoldShortTarget != runwayPath) continue;
        indexHoldShort = i;
        break;
      }
      if (indexHoldShort < 0) return false;

      // The cushion is a tenth of the aircraft length, for example 4 m for a 40 m aircraft.
      float cushionMeters = aircraft.AircraftData.AircraftLengthMeters * 0.1f;
      var reservationSystem = atcAI.Airport.airportInstance.ReservationSystem;
      return TaxiCrossingUtilities.CheckExitRoomFromPath(
        pathToBothRunways, indexHoldShort, runwayPath, cushionMeters,
        atcAI.Airport.runways, reservationSystem, aircraft, false);
    }

    /// <summary>Hold-shorts on the departure runway, from the line-up start to shortly beyond the threshold in that heading (opposite ends share one set).</summary>
    public static bool IsHoldShortNearDepartureThreshold(RunwayHoldShort holdShort, RunwayDetails departureRunway, ControllerAI atcAI)
    {
      // Either end's identifier matches, since both ends share one set of hold-shorts.
      var id = holdShort.RunwayIdentifier;
      if (id != departureRunway.runwayIdentifier && id != departureRunway.reverseRunwayIdentifier)
        return false;

      // Projects the hold-short onto the runway axis from line-up start to end; positions behind
      // the start give negative values and also count as near.
      var line = departureRunway.ReturnStartPos(atcAI.CommonData.PlayerData, false);
      var end = departureRunway.ReturnEndPos(atcAI.CommonData.PlayerData);
      var axis = end - line;
      var axisLength = axis.magnitude;
      // A zero-length axis gives no direction, so the hold-short is reported as not near.
      if (axisLength <= 0f)
        return false;

      var dirNorm = axis / axisLength;
      var alongLine = Vector3.Dot(holdShort.HoldShortPos - line, dirNorm);

      // The limit is a tenth of the threshold length plus 10 m; with thresholdLength 300 it is 30
      // + 10 = 40, so a hold-short 25 m along is near and one 60 m along is not.
      var cushionMeters = departureRunway.thresholdLength * 0.1f;
      var beyondReference = 10f; // meters past that point along departure heading

      var limitAlong = cushionMeters + beyondReference;

      return alongLine <= limitAlong;
    }

    /// <summary>True when the hold-short is the same spot as the aircraft's final taxi point.</summary>
    public static bool HoldShortIsCoincidentWithFinalTaxiPoint(RunwayHoldShort holdShort, TaxiPoint finalTaxiPoint)
    {
      if (finalTaxiPoint == null) return false;
      if (holdShort.PathToRunway == null || holdShort.PathToRunway.Count == 0) return false;

      // Compares the crossing point, the last point of PathToRunway, with the final taxi point,
      // allowing 0.5 m.
      const float epsilonMeters = 0.5f;
      return Vector3.Distance(holdShort.PathToRunway[holdShort.PathToRunway.Count - 1].point.Position, finalTaxiPoint.Position) <= epsilonMeters;
    }
  }
}

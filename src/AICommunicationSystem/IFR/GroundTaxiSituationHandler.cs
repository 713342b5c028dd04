/*
 * Watches controlled aircraft for ground situations: parks a player that has stopped with engines
 * off at its destination, and tells taxiing aircraft to hold or continue while they wait for
 * another taxiing aircraft. At most one script is returned per call, and the
 * aircraftToldToHoldPosition set pairs each hold instruction with one later continue instruction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR {
  [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Ground/Taxi Situation Handler")]
  public class GroundTaxiSituationHandler : AITaskBase {
    
    /// <summary>
    /// Kept across evaluations so an aircraft is told to hold only once, and told to continue only
    /// after a hold.
    /// </summary>
    private HashSet<Aircraft> aircraftToldToHoldPosition = new HashSet<Aircraft>();
    public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy) {

      //Evaluate the situation of all the aircraft.
      for (int i = 0; i < atcAI.AllControlledAircraft.Count; i++) {
        Aircraft aircraft = atcAI.AllControlledAircraft[i];
        AircraftStateFlags flags = aircraft.AircraftStateFlags;

        //Check whether the aircraft that are landing have been stopped completely on the runway.

        if (aircraft.IsPlayer && flags.isLandingPhase && aircraft.AircraftData.IsOnGround &&
          aircraft.AircraftData.GroundSpeedKnots == 0 && !aircraft.AircraftData.IsParked && !atcAI.CommonData.PlayerData.areEnginesRunning) {
          if (aircraft.FlightPlan.planDestinationIcao == aircraft.ReturnClosestAirport()?.icaoId ){
            aircraft.AircraftData.SetIsParked(true);
            aircraft.SetTaxiReadback(new TaxiReadback(), true);
            atcAI.CommonData.PlayerData.NotifyLandedAt(aircraft.FlightPlan.planDestinationIcao, aircraft.FlightPlan);
            // Centers have no local taxi reservation data.
            if (!atcAI.IsCenter) {
              if (atcAI.Airport?.airportInstance != null) {
                atcAI.Airport.airportInstance.ReservationSystem.ReleaseReservation(aircraft);
                atcAI.Airport.airportInstance.TaxiManager.ClearTaxiBlockers(aircraft);
              }
            }

            if (flags.isVfr) continue;
            // Reset OFP when parked/shutdown; VFR planning data is preserved.
            atcAI.CommonData.IsFlightplanDownloaded.SetValue(false);
            atcAI.CommonData.IsFlightplanDownloading.SetValue(false);
            atcAI.CommonData.OnResetSimbriefPanel.Invoke();
            continue;
          }
        }

        // Aircraft cleared for takeoff or told to line up and wait are no longer handled here.
        if(flags.hasTakeoffClearance || flags.lineupAndWaitInstruction) continue;

        //Check whether the departure aircraft is still waiting for an accompanying taxi aircraft.
        bool isNowAtRunway = flags.isInDepartureQueue || flags.isWaitingRunwayHoldShort;
        
        // When the flags do not show it at the runway, an aircraft also counts as there if it is
        // in the assigned runway's departure queue and within 30 m of its final taxi point;
        // centers skip this check.
        if (!isNowAtRunway && !atcAI.IsCenter && !string.IsNullOrEmpty(flags.assignedRunway) && flags.finalTaxiPoint != null &&
            atcAI.Airport != null && atcAI.Airport.airportInstance != null) {
          var depQueue = atcAI.Airport.airportInstance.RunwayController.ReturnDepartureQueueList(flags.assignedRunway);
          isNowAtRunway = depQueue != null && depQueue.Contains(aircraft) &&
            Vector3.Distance(aircraft.transform.position, flags.finalTaxiPoint.Position) <= 30f;
        }

        // The hold instruction is issued once per wait, and the aircraft is recorded so it is not
        // repeated.
        if(flags.isWaitingForTaxiAircraft && !isNowAtRunway && !aircraftToldToHoldPosition.Contains(aircraft)) {
          flags.isToldToHoldTaxiPosition = true;

          aircraftToldToHoldPosition.Add(aircraft);
          ScriptGenerator newScript = new TaxiAircraftHoldPositionScript(aircraft, atcAI, isProxy, flags.holdingForTaxiAircraft);
          return (true, newScript, aircraft);
        }
        //Tell an aircraft that was told to hold position to continue taxiing.
        if ((!flags.isWaitingForTaxiAircraft || isNowAtRunway) && aircraftToldToHoldPosition.Contains(aircraft)) {
          flags.isToldToHoldTaxiPosition = false;
          
          aircraftToldToHoldPosition.Remove(aircraft);
          ScriptGenerator newScript = new ContinueTaxiScript(aircraft, atcAI, isProxy);
          return (true, newScript, aircraft);
        }
      }

      return (false, null, null);
    }

    public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi, CommonData commonData) {

      return null;
    }
  }
}

/*
 * Answers the first pending taxi request from an aircraft without a descent instruction with a
 * taxi-to-runway instruction. Before replying it sets hasTaxiInstructions, clears non-tracking
 * taxi blockers for a player, releases the gate and consumes the request. ReturnRequestActions
 * offers the request once the aircraft has pushback clearance, or straight away for GA aircraft.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// - Taxi requests from the departing aircraft.
/// </summary>
namespace AICommunicationSystem.IFR
{
  [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Ground/Taxi Departure Requests Listener")]
  public class GroundTaxiDepartureRequestsListener : AITaskBase
  {
    public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAi, bool isProxy)
    {
      if(atcAi.Airport != null && atcAi.Airport.airportInstance == null) return (false, null, null);

      for(int i=0;i<atcAi.PendingRequests.Count;i++)
      {
        AtcRequestBase atcRequest = atcAi.PendingRequests[i];
        Aircraft aircraft = atcRequest.Aircraft;

        if (atcRequest is TaxiRequest)
        {
          var aircraftStateFlags = aircraft.AircraftStateFlags;
          if (!aircraftStateFlags.hasDescentInstruction)
          {

            TaxiToRunwayInstructionScript script = new TaxiToRunwayInstructionScript(atcRequest.Aircraft, atcAi, isProxy, false);
            aircraftStateFlags.hasTaxiInstructions = true;

            if (aircraft.IsPlayer) {
              // Airport may be null here, since the guard at the top only stops an Airport without
              // an instance.
              if (atcAi.Airport?.airportInstance != null)
                atcAi.Airport.airportInstance.TaxiManager.ClearNonTrackingTaxiBlockers(aircraft);
            }

            // The gate is released as soon as taxi instructions are issued.
            aircraft.AircraftData.TrySetGateUnoccupied();
            atcAi.AnnounceAircraft(atcRequest.Aircraft);
            atcAi.HandleRequest(atcRequest);

            return (true, script, atcRequest.Aircraft);
          }
        }
      }

      return (false, null, null);
    }

    public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi, CommonData commonData)
    {
      if (atcAi.Airport != null && atcAi.Airport.airportInstance == null) return null;

      if (!aircraft.AircraftData.IsOnGround) return null;
      if(aircraft.AircraftStateFlags.hasDescentInstruction) return null;

      if(!atcAi.ReturnIsAircraftAtThisAirport(aircraft)) return null;

      // GA aircraft may request taxi without a pushback clearance.
      if (!aircraft.AircraftStateFlags.hasPushbackClearance && !aircraft.AircraftPerformanceData.isGA) return null;
      if(aircraft.AircraftStateFlags.hasTaxiInstructions) return null;
      return new List<PlayerAction>
      {
        new TaxiToRunwayRequestAction(aircraft, atcAi, commonData)
      };
    }
  }
}

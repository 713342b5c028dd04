/*
 * Answers taxi requests from aircraft that have landed or hold a descent instruction. OnEvaluate
 * replies to the first matching pending request: without a completed gate assignment it sends the
 * no-gate-available script, otherwise an assigned-gate request gets the final gate instruction and
 * a general taxi request gets the gate evaluator. Every reply sets hasTaxiInstructions, announces
 * the aircraft and consumes the request; ReturnRequestActions offers both request kinds until taxi
 * instructions exist.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// - Taxi requests from the arriving aircraft.
/// </summary>
namespace AICommunicationSystem.IFR
{
  [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Ground/Taxi Arrival Requests Listener")]
  public class GroundTaxiArrivalRequestsListener : AITaskBase
  {
    public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
    {
      for(int i=0;i<atcAI.PendingRequests.Count;i++)
      {
        AtcRequestBase atcRequest = atcAI.PendingRequests[i];
        Aircraft aircraft = atcRequest.Aircraft;
        AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;

        if (atcRequest is TaxiToAssignedGateRequest taxiToAssignedGate)
        {
          // Requests from aircraft neither landed nor descending stay pending and the scan
          // continues.
          if (aircraftStateFlags.hasLanded || aircraftStateFlags.hasDescentInstruction)
          {
            if (!aircraftStateFlags.gateAssignmentComplete) {
              TaxiToGateNoAvailable script = new TaxiToGateNoAvailable(aircraft, atcAI, isProxy, false);
              aircraftStateFlags.hasTaxiInstructions = true;
              atcAI.AnnounceAircraft(atcRequest.Aircraft);
              atcAI.HandleRequest(atcRequest);

              return (true, script, atcRequest.Aircraft);
            }
            TaxiToGateInstructionFinal script2 = new TaxiToGateInstructionFinal(atcRequest.Aircraft, atcAI, isProxy, false);
            aircraftStateFlags.hasTaxiInstructions = true;
            atcAI.AnnounceAircraft(atcRequest.Aircraft);
            atcAI.HandleRequest(atcRequest);

            return (true, script2, atcRequest.Aircraft);
          }
        }
        else if (atcRequest is TaxiRequest taxiRequest)
        {
          // A TaxiRequest is answered here only for arrivals; an aircraft with neither flag set is
          // skipped.
          if (aircraftStateFlags.hasLanded || aircraftStateFlags.hasDescentInstruction)
          {
            if (!aircraftStateFlags.gateAssignmentComplete) {
              TaxiToGateNoAvailable script = new TaxiToGateNoAvailable(aircraft, atcAI, isProxy, false);
              aircraftStateFlags.hasTaxiInstructions = true;
              atcAI.AnnounceAircraft(atcRequest.Aircraft);
              atcAI.HandleRequest(atcRequest);

              return (true, script, atcRequest.Aircraft);
            }
            TaxiToGateEvaluatorScript script2 = new TaxiToGateEvaluatorScript(atcRequest.Aircraft, atcAI, isProxy, false, false);
            aircraftStateFlags.hasTaxiInstructions = true;
            atcAI.AnnounceAircraft(atcRequest.Aircraft);
            atcAI.HandleRequest(atcRequest);

            return (true, script2, atcRequest.Aircraft);
          }
        }
      }
      return (false, null, null);
    }

    public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi, CommonData commonData)
    {

      AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;
      if (!aircraft.AircraftData.IsOnGround) return null;
      // Either flag marks the aircraft as an arrival; once OnEvaluate sets hasTaxiInstructions,
      // both actions disappear.
      if (!aircraftStateFlags.hasLanded && !aircraftStateFlags.hasDescentInstruction) return null;
      if(!atcAi.ReturnIsAircraftAtThisAirport(aircraft)) return null;
      if(aircraftStateFlags.hasTaxiInstructions) return null;
      return new List<PlayerAction>
      {
        new TaxiToAssignedGateRequestAction(aircraft, atcAi, commonData),
        new TaxiToGateRequestAction(aircraft, atcAi, commonData)
      };
    }

  }
}

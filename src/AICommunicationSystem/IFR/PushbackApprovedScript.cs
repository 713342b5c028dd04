using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
  /// <summary>
  /// Generates a push approval script, usually used to move an aircraft from the parking stand to a taxiway node.
  /// </summary>
  public class PushbackApprovedScript : ScriptGenerator
  {
    /// <summary>
    /// The readback is computed once in the constructor, so the pushback bearing reflects the
    /// aircraft position at creation, not at generation.
    /// </summary>
    private readonly TaxiReadback cacheReadback;
    private string commName;
    private bool skipCallsign;

    public PushbackApprovedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign = false) : base(targetAircraft, controllerAI, isProxy)
    {
      CommonData commonData = ControllerAI.CommonData;
      this.skipCallsign = skipCallsign;

      string departRunway = TargetAircraft.FlightPlan.planDepartRunway;

      Vector3 aircraftPos = TargetAircraft.WorldPosition.Position;

      // Use a cached runway entry point when one has been validated, otherwise calculate the closest taxi point within the
      // extended runway to issue the pushback bearing.
      Vector3 runwayExitPoint = TargetAircraft.ValidatedRunwayEntryPoint != Vector3.zero ? TargetAircraft.ValidatedRunwayEntryPoint : ControllerAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(departRunway).
        ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(departRunway, aircraftPos);

      TaxiReadback newReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(aircraftPos, runwayExitPoint, departRunway, new List<string>(TargetAircraft.RunwayIdCrossingsIssued), Pathing.TaxiDirection.Outgoing, Vector3.zero, true, false, true, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
      cacheReadback = newReadback;
    }

    public override Script GenerateScript()
    {
      CommonData commonData = ControllerAI.CommonData;
      commName = ControllerAI.CommDetails.commName;

      // Pushback bearings are the difference between the direction the aircraft is facing, and the direction they should be facing at the end.
      // The direction is determined by the next waypoint the aircraft is supposed to be pushing out onto.
      bool hasPushbackInstruction = cacheReadback.pushbackBearing != -1;
      string facingCompassDirectionString = StringUtilities.GetCompassDirectionCardinal(cacheReadback.pushbackBearing);

      // Read back compass direction with alternates.
      List<string> readbackVariants = StringUtilities.ReturnCompassSpokenVariants(facingCompassDirectionString);

      string pushInstruction = hasPushbackInstruction ? " Face " + facingCompassDirectionString + "." : string.Empty;
      string pushInstructionSpoken = hasPushbackInstruction ? " Face " + facingCompassDirectionString + "," : string.Empty;

      // Set the cached readback as the aircraft's current taxi instruction.
      TargetAircraft.SetTaxiReadback(cacheReadback);

      Script script = new(OnScriptComplete);

      // For the player, the call first asks for the callsign. skipCallsign is set so a regenerated
      // script from the verifier does not ask again.
      if (TargetAircraft.IsPlayer && !skipCallsign)
      {
        EvaluatorCommunication evalCommunication = script.NewEvaluatorCommunication(true);
        skipCallsign = true;
        TextSpeakPhrase evalPhrase = new("Aircraft calling for pushback, say callsign.");
        evalCommunication.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, evalPhrase);
      }

      atcComm = script.NewAtcCommunication();
      // Two alternative phrasings are registered, with and without engine start; the readback
      // carries the matching pair.
      atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", pushback approved." + pushInstruction, callsignSpoken + ", " + commName + ", pushback approved." + pushInstruction);
      atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", pushback and engine start approved." + pushInstruction, callsignSpoken + ", " + commName + ", pushback and engine start approved." + pushInstruction);

      if (hasPushbackInstruction)
      {
        atcComm.infoBoxItemData.NewInfoBoxItem("Pushback Direction", facingCompassDirectionString);
      }

      pilotComm = script.NewPilotCommunication();
      action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
      action.transmission.NewPhrase("Pushback approved," + pushInstructionSpoken + " " + callsignText + ".", "Pushback approved," + pushInstructionSpoken + " " + callsignSpoken + ".");
      action.transmission.NewPhrase("Pushback and engine start approved," + pushInstructionSpoken + " " + callsignText + ".", "Pushback and engine start approved," + pushInstructionSpoken + " " + callsignSpoken + ".");

      if (hasPushbackInstruction)
      {
        evaluator = action.parseEntry.NewEvaluator(true, 0);

        evaluator.NewKeyword("face " + facingCompassDirectionString, KeywordParseRule.Exact);
        evaluator.NewKeyword("facing " + facingCompassDirectionString, KeywordParseRule.Exact);
        // The bare direction is also accepted, as are the spoken variants, with or without
        // "face"/"facing".
        evaluator.NewKeyword(facingCompassDirectionString, KeywordParseRule.Exact);

        // For the sake of simplicity let's include alternate keywords as variants.
        foreach (string variant in readbackVariants)
        {
          evaluator.NewKeyword(variant, KeywordParseRule.Exact);
          evaluator.NewKeyword("face " + variant, KeywordParseRule.Exact);
          evaluator.NewKeyword("facing " + variant, KeywordParseRule.Exact);
        }

        evaluator.atcResponse.NewPhrase("face " + facingCompassDirectionString);
      }

      return script;
    }
  }
}

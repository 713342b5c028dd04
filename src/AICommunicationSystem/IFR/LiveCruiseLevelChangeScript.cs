/*
 * Changes an aircraft's cruise level. When the call is not an amendment, the aircraft first
 * requests the new level. The controller then issues a climb or descend instruction, optionally
 * prefixed "amend altitude", and any pilot readback passes. The flight plan, assigned altitude and
 * path are only updated in OnScriptComplete, once the script finishes.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
  /// <summary>
  /// A generic script for changing the cruise level of an aircraft. Optionally may be set to amending request.
  /// Intended for use before initial departure only, otherwise server is used for level changes for economy reasons.
  /// </summary>
  public class LiveCruiseLevelChangeScript : ScriptGenerator
  {
    private readonly int newLevelFeet;
    private readonly bool isAmendment;

    /// <summary>
    /// The base is always given false for isProxy, so this script never runs as a proxy.
    /// </summary>
    public LiveCruiseLevelChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, int newLevelFeet, bool isAmendment) : base(targetAircraft, controllerAI, false)
    {
      this.newLevelFeet = newLevelFeet;
      this.isAmendment = isAmendment;
    }

    public override Script GenerateScript()
    {
      CommonData commonData = ControllerAI.CommonData;
      Script script = new(OnScriptComplete);

      Phraseology phraseology = ControllerAI.Region;
      // 18000 ft for ICAO and 5000 ft otherwise, handed to the altitude formatter as its
      // transition altitude.
      int transitionAltitude = phraseology == Phraseology.ICAO ? 18000 : 5000;
      TextSpeakPhrase constrainedAltText = StringUtilities.ReturnAltitudeDynamic(newLevelFeet, transitionAltitude, phraseology, out bool _, false, useMetricAltitude);
      // Only a level strictly above the current altitude counts as climbing; 12000 ft requested at
      // 12000 ft yields a descend phrase.
      bool isClimbing = newLevelFeet > TargetAircraft.AircraftData.Altitude;
      // ICAO gives "climb/descend and maintain"; any other phraseology gives "climb/descend to".
      string altPhrase = phraseology == Phraseology.ICAO ? isClimbing ? "climb and maintain" : "descend and maintain" : isClimbing ? "climb to" : "descend to";

      // Not used for amendments.
      if (!isAmendment)
      {
        // The aircraft's request is added before the controller's instruction.
        trafficComm = script.NewTrafficCommunication();
        trafficComm.transmission.NewPhrase(callsignText + ", request " + constrainedAltText.text + ".", callsignSpoken + ", request " + constrainedAltText.speak + ".");
      }

      atcComm = script.NewAtcCommunication();
      // Different structure for amendments.
      atcComm.transmission.NewPhrase(isAmendment ? callsignText + ", amend altitude, " + altPhrase + " " + constrainedAltText.text + "." : callsignText + ", " + altPhrase + " " + constrainedAltText.text + ".", isAmendment ? callsignSpoken + ", amend altitude, " + altPhrase + " " + constrainedAltText.speak + "." : callsignSpoken + ", " + altPhrase + " " + constrainedAltText.speak + ".");

      pilotComm = script.NewPilotCommunication();
      action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
      action.transmission.NewPhrase(altPhrase + " " + constrainedAltText.text + ", " + callsignText + ".", altPhrase + " " + constrainedAltText.speak + ",, " + callsignSpoken + ".");
      evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
      // The readback is not checked for the level, so any reply passes.
      evaluator.passOnAnyResponse = true;

      return script;
    }

    public override void OnScriptComplete()
    {
      AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

      // Stored as the plain feet value in string form, e.g. 24000 becomes "24000".
      TargetAircraft.FlightPlan.planCruiseLevelFeet = newLevelFeet.ToString();
      flags.SetAssignedAltitude(newLevelFeet, useMetricAltitude, TargetAircraft.ReturnRouteBearing());

      // Altitudes are forced onto every flight segment after the plan and assigned altitude
      // change, and only then is the flight path rebuilt from the updated plan.
      FlightPlanningUtilities.main.TrySetAltsAcrossAllFlightSegments(TargetAircraft.FlightPlan, forceSet: true);
      FlightPlanningUtilities.main.UpdateFlightPath(TargetAircraft);
    }
  }
}

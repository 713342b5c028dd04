/*
 * Tells the aircraft to backtrack its assigned runway and call when ready for departure, then
 * checks the pilot's readback for that runway. A wrong runway makes the controller answer with a
 * "negative" correction. With a VFR clearance under the UK VFR region, the controller's call uses
 * the full callsign instead of the short one.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
  /// <summary>
  /// Generates a backtrack runway script, instructing an aircraft to backtrack the runway and call when ready for departure.
  /// </summary>
  public class BacktrackRunwayInstructionScript : ScriptGenerator
  {
    public BacktrackRunwayInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }
    public override Script GenerateScript()
    {
      CommonData commonData = ControllerAI.CommonData;
      Script script = new(OnScriptComplete);
      // One phrase, built from the assigned runway in the controller's region format, feeds the
      // call, info box, keyword and correction, so all of them name the same runway.
      TextSpeakPhrase runwayPhrase = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);

      // Both conditions must hold. Only the controller's opening call switches callsign; the pilot
      // readback and the correction keep the short form.
      bool vfrOverride = TargetAircraft.AircraftStateFlags.hasVFRClearance && ControllerAI.VFRAIRegion == AICommunicationSystem.ControllerAI.AIRegion.UK;
      string targetCallsignText = vfrOverride ? callsignTextFull : callsignText;
      string targetCallsignSpoken = vfrOverride ? callsignSpokenFull : callsignSpoken;

      atcComm = script.NewAtcCommunication();
      atcComm.transmission.NewPhrase(targetCallsignText + ", backtrack runway " + runwayPhrase.text + ". Call when ready for departure.", targetCallsignSpoken + ", backtrack runway " + runwayPhrase.speak + ". Call when ready for departure.");
      atcComm.infoBoxItemData.NewInfoBoxItem("Backtrack Runway", runwayPhrase.text);

      pilotComm = script.NewPilotCommunication();
      action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
      action.transmission.NewPhrase("Backtrack runway " + runwayPhrase.text + ", call when ready, " + callsignText + ".", "Backtrack runway " + runwayPhrase.speak + ", call when ready, " + callsignSpoken + ".");
      evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
      // The readback must contain the runway under the runway-exact rule; if it does not, the
      // correction phrase below is what the controller says.
      evaluator.NewKeyword(runwayPhrase.text, KeywordParseRule.RunwayExact);

      // Issues if they get the incorrect runway.
      evaluator.atcResponse.NewPhrase(callsignText + ", negative, backtrack runway " + runwayPhrase.text + ".", callsignSpoken + ", negative, backtrack runway " + runwayPhrase.speak + ".");
      return script;
    }
  }
}

using UnityEngine;

namespace AICommunicationSystem.IFR
{
  /// <summary>
  /// Generates a script for when an aircraft begins to move before being cleared for pushback. The controller orders the
  /// aircraft to stop immediately and advises of a possible pilot deviation.
  /// </summary>
  public class AircraftPushbackWithoutPermissionScript : ScriptGenerator
  {
    public AircraftPushbackWithoutPermissionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

    public override Script GenerateScript()
    {
      CommonData commonData = ControllerAI.CommonData;
      Script script = new(OnScriptComplete);
      atcComm = script.NewAtcCommunication();

      atcComm.transmission.NewPhrase(callsignText + ", pushback not cleared! Immediately stop your pushback! Possible pilot deviation, " + callsignText + " I have a number for you to call, advise ready to copy.", callsignSpoken + ", pushback not cleared! Immediately stop your pushback! Possible pilot deviation, " + callsignSpoken + " I have a number for you to call, advise ready to copy.");

      pilotComm = script.NewPilotCommunication();
      // The action tag is free text here, not one of the shared ScriptCommon tags.
      action = pilotComm.NewAction(TargetAircraft, commonData, "What was I thinking?");
      action.transmission.NewPhrase("Umm, roger that, " + callsignText + ".", "Umm, roger that, " + callsignSpoken + ".");
      // Any reply, including silence handling by the evaluator, passes; nothing is checked.
      action.parseEntry.NewEvaluator(true, 0).passOnAnyResponse = true;

      return script;
    }
  }
}

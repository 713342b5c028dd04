
namespace AICommunicationSystem.IFR
{
  /// <summary>
  /// Generates a continue taxi script, usually used to move an aircraft from a waypoint to an apron or runway.
  /// </summary>
  public class ContinueTaxiScript : ScriptGenerator
  {
    public ContinueTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }
    public override Script GenerateScript()
    {
      CommonData commonData = ControllerAI.CommonData;
      Script script = new(OnScriptComplete);

      atcComm = script.NewAtcCommunication();
      atcComm.transmission.NewPhrase(callsignText + ", continue taxi.", callsignSpoken + ", continue taxi.");

      pilotComm = script.NewPilotCommunication();
      action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
      action.transmission.NewPhrase("Continue taxi, " + callsignText + ".", "Continue taxi, " + callsignSpoken + ".");
      evaluator = action.parseEntry.NewEvaluator(true, 0);
      // Any response passes; the readback is not checked.
      evaluator.passOnAnyResponse = true;

      return script;
    }
  }
}


/*
 * Builds a two-step exchange in which the tower tells the target aircraft its departure queue
 * position and shows that number in the info box. The pilot then reads the number back behind a
 * generic acknowledgement, and any reply is accepted.
 */
namespace AICommunicationSystem.IFR
{
  /// <summary>
  /// Script generator for use by ground controllers in logging the queue position of an apron departing aircraft driver.
  /// </summary>
  public class AircraftQueuePositionScript : ScriptGenerator
  {
    /// <summary>
    /// Inserted as-is into every phrase, so 3 gives "number 3 for departure."; no range check is
    /// made, so zero or negative values appear unchanged.
    /// </summary>
    private readonly int queueCount;

    public AircraftQueuePositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, int queueCount) : base(targetAircraft, controllerAI, isProxy)
    {
      this.queueCount = queueCount;
    }

    public override Script GenerateScript()
    {
      CommonData commonData = ControllerAI.CommonData;
      Script script = new(OnScriptComplete);
      atcComm = script.NewAtcCommunication();

      atcComm.transmission.NewPhrase(string.Format("{0}, Tower, number {1} for departure.", callsignText, queueCount), string.Format("{0}, Tower, number {1} for departure.", callsignSpoken, queueCount));
      atcComm.infoBoxItemData.NewInfoBoxItem("Queue Position", string.Format("Number {0}", queueCount));
      atcComm.infoBoxItemData.additive = false;

      pilotComm = script.NewPilotCommunication();
      action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

      // Fetched once so the text and spoken readbacks use the same acknowledgement wording;
      // capitalised because it opens the sentence.
      string acknowledge = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledgeInformation());
      action.transmission.NewPhrase(string.Format("{0}, number {1}, {2}.", acknowledge, queueCount, callsignText), string.Format("{0}, number {1}, {2}.", acknowledge, queueCount, callsignSpoken));
      // The readback is not checked for the queue number, so any player reply passes.
      action.parseEntry.NewEvaluator(true, 0).passOnAnyResponse = true;

      return script;
    }
  }
}

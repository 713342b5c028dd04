using UnityEngine;

namespace AICommunicationSystem.IFR
{
  /// <summary>
  /// Generates a report heading script. This is issued when an aircraft is standing and the controller requires the
  /// aircraft's heading (for example, when they are about to instruct them to turn to a specific heading).
  /// </summary>
  public class SayHeadingScript : ScriptGenerator
  {
    /// <summary>
    /// This is the heading the aircraft should end up on, already magnetic, and it is the target of
    /// the follow-up turn.
    /// </summary>
    private readonly int standingHeadingMagnetic;

    public SayHeadingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, int standingHeadingMagnetic) : base(targetAircraft, controllerAI, isProxy)
    {
      this.standingHeadingMagnetic = standingHeadingMagnetic;
    }

    public override Script GenerateScript()
    {
      Script script = new(OnScriptComplete);
      bool isFaa = ControllerAI.Region == Phraseology.FAA;

      atcComm = script.NewAtcCommunication();

      // "Say heading" is FAA phraseology; ICAO pilots use "report heading".
      atcComm.transmission.NewPhrase(isFaa ? callsignText + ", say heading." : callsignText + ", report heading.", isFaa ? callsignSpoken + ", say heading." : callsignSpoken + ", report heading.");
      atcComm.infoBoxItemData.NewInfoBoxItem(isFaa ? "Say Heading" : "Report Heading", string.Empty);

      // True heading is corrected for declination and wrapped to 0–360 before rounding. For
      // example, 358.7° true with a +2° correction wraps to 0.7 and rounds to 1.
      int reportedHeading = Mathf.RoundToInt(Mathf.Repeat(PositionUtilities.AdjustHeadingWithDeclination(TargetAircraft.AircraftData.HeadingTrue, TargetAircraft.ReturnMagneticDeclination()), 360f));

      // If zero then must be reported as 360 per standard practice.
      if (reportedHeading <= 0)
      {
        reportedHeading = 360;
      }

      string reportedHeadingCode = reportedHeading.ToString("000");
      pilotComm = script.NewPilotCommunication();
      action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.acknowledgeInstruction);
      action.transmission.NewPhrase("Heading " + reportedHeadingCode + ", " + callsignText + ".", "Heading " + reportedHeadingCode + ", " + callsignSpoken + ".");

      string newHeading = standingHeadingMagnetic.ToString("000");
      // DeltaAngle takes the shorter way round. From 350 to 010 it is +20, so the turn is right. A
      // zero difference also reads as right.
      string turnDirection = Mathf.RoundToInt(Mathf.DeltaAngle(reportedHeading, standingHeadingMagnetic)) >= 0 ? "right" : "left";

      // Issue the follow-up turn instruction as a separate communication from the same controller.
      AtcCommunication followupComm = script.NewAtcCommunication();
      followupComm.transmission.NewPhrase(callsignText + ", turn " + turnDirection + " heading " + newHeading + ".", callsignSpoken + ", turn " + turnDirection + " heading " + newHeading + ".");
      followupComm.infoBoxItemData.NewInfoBoxItem("Turn " + char.ToUpper(turnDirection[0]) + turnDirection.Substring(1), newHeading);

      return script;
    }

    public override void OnScriptComplete()
    {
      // Refreshing the controller's actions afterwards lets any follow-up options see the new
      // state.
      ControllerAI.TryRefreshActions(TargetAircraft);
    }
  }
}

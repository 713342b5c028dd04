using UnityEngine;

namespace AICommunicationSystem.IFR
{
  /// <summary>
  /// A generic scriot that issues a handoff instruction to an outgoing IFR aircraft. Airport is provided, which is in essence data input to determine the
  /// type of frequency change instruction that will be given.
  /// </summary>
  public class ApproachHandoffScript : ScriptGenerator
  {
    private readonly Airport targetAirport;
    /// <summary>
    /// Kept as a field because OnScriptComplete tunes the radio to the frequency text chosen during
    /// generation.
    /// </summary>
    private TextSpeakPhrase approachComm = new();
    private readonly bool includeComm;

    public ApproachHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Airport targetAirport, bool includeComm = true) : base(targetAircraft, controllerAI, isProxy)
    {
      this.targetAirport = targetAirport;
      this.includeComm = includeComm;
    }

    public override Script GenerateScript()
    {
      CommonData commonData = ControllerAI.CommonData;

      // Determine which frequency to tune and issue an instruction to this frequency. Implications of departure or approach for next step pilot reply.
      Frequency freqType = TargetAircraft.AircraftStateFlags.hasDescentInstruction ? targetAirport.GetApproachFrequencyType() : targetAirport.GetDepartureFrequencyType();
      approachComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(targetAirport.icaoId, freqType, ControllerAI.Region, commonData, TargetAircraft.AircraftStateFlags.assignedRunway);
      CommDetails targetDetails = targetAirport.ReturnCommDetailsByFrequency(freqType, TargetAircraft.AircraftStateFlags.assignedRunway);

      // Control of speech type in the voice emote depends on the type of request being made.
      // Accommodates airports that only have one frequency that arrivals and departures both interface with.
      string suffix = TargetAircraft.AircraftStateFlags.hasDescentInstruction ? targetAirport.hasSpecificApproachFrequency ? "" : " Approach" : targetAirport.hasSpecificDepartureFrequency ? "" : " Departure";

      // Infobox uses a Ts type in the infobox handler so must trim whitespace at start.
      string handoffTitle = StringUtilities.CapitalizeFirstInSentence(suffix.Trim()) + " Frequency";
      string primaryHandoffText = WordConverter.RemoveNameAnomalies(WordConverter.ConvertFrequencyName(targetDetails.commName, targetAirport, targetDetails, targetAirport.region, false) + suffix);

      Script script = new(OnScriptComplete);

      string controllerSignoff = ScriptCommon.Signoff(ControllerAI.Region, commonData);
      string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);

      // Handoff with signoff for IFR aircraft in ICAO airspace.
      if (ControllerAI.Region == Phraseology.ICAO && TargetAircraft.AircraftStateFlags.hasIfrClearance)
      {
        TextSpeakPhrase initialCommText = new(" " + approachComm.text, " " + approachComm.speak);
        if (!includeComm)
        {
          initialCommText = new TextSpeakPhrase();
        }

        atcComm = script.NewAtcCommunication();
        atcComm.transmission.NewPhrase(callsignText + ", contact " + primaryHandoffText + initialCommText.text + controllerSignoff + ".", callsignSpoken + ", contact " + primaryHandoffText + initialCommText.speak + controllerSignoff + ".");
        atcComm.infoBoxItemData.NewInfoBoxItem(handoffTitle, approachComm.text);

        pilotComm = script.NewPilotCommunication();

        // Don't generate a return phrase, just issue the approach signoff comm. Player may respond with "Good Day" or some other ack, AI does not need a response.
        action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);
        action.transmission.NewPhrase("Contact " + primaryHandoffText + ", " + callsignText + pilotSignoff + ".", "Contact " + primaryHandoffText + ", " + callsignSpoken + pilotSignoff + ".");
        action.parseEntry.NewEvaluator(true, 0).passOnAnyResponse = true;
      }
      else // Default for US airports or non-IFR aircraft.
      {
        atcComm = script.NewAtcCommunication();
        atcComm.transmission.NewPhrase(callsignText + ", contact " + primaryHandoffText + " " + approachComm.text + ".", callsignSpoken + ", contact " + primaryHandoffText + " " + approachComm.speak + ".");
        atcComm.infoBoxItemData.NewInfoBoxItem(handoffTitle, approachComm.text);

        pilotComm = script.NewPilotCommunication();
        action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);
        action.transmission.NewPhrase("Contact " + primaryHandoffText + " " + approachComm.text + ", " + callsignText + ".", "Contact " + primaryHandoffText + " " + approachComm.speak + ", " + callsignSpoken + ".");
        evaluator = action.parseEntry.NewEvaluator(true, 0);

        // If player does not speak primary keyword to actually change frequency, should change frequency anyway by defualt with ideal phraseology.
        evaluator.NewKeyword(approachComm.text, KeywordParseRule.RadioExact);

        // Layer in correction data - pilot's reply
        evaluator.atcResponse.NewPhrase(primaryHandoffText + " on " + approachComm.text, primaryHandoffText + " on " + approachComm.speak);
      }

      return script;
    }

    public override void OnScriptComplete()
    {
      // The radio is auto-tuned on completion whether or not the player read the frequency back.
      ControllerAI.TryAutoTuneRadio(TargetAircraft, approachComm.text);

      AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

      // If the aircraft hasn't been given a vector or descent instruction their current vector is the departure vector and assigned runway should be reset.
      if (!flags.hasDescentInstruction && flags.assignedRunway == TargetAircraft.FlightPlan.planDepartRunway)
      {
        flags.assignedRunway = string.Empty;
      }
    }
  }
}

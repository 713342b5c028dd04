/*
 * Builds the controller's correction when an aircraft is off its assigned altitude. The call
 * states the assigned and current altitudes, then repeats the instruction phrase from
 * ReturnClimbDescendFromAssignedAlt. It also sets up two pilot readbacks with an exact-altitude
 * check. Altitudes are worded through ReturnAltitudeDynamic against a transition altitude taken
 * from the flight plan when there is one. Without a flight plan, that altitude defaults to 18000
 * under FAA phraseology and to 5000 under any other region.
 */
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class CruiseAltitudeCorrectScript : ScriptGenerator
    {
        public CruiseAltitudeCorrectScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) 
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script commScript = new(OnScriptComplete);
            Phraseology region = ControllerAI.Region;
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;

            // The cast drops any fraction, so a reported 12345.8 is worded as 12345.
            int aircraftAlt = (int) TargetAircraft.AircraftData.Altitude;

            // For flight plan things, calc w fp, otherwise default by region
            int aircraftTransistionAlt = stateFlags.hasFlightPlan
                ? int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude)
                : (int) region == (int) Phraseology.FAA ? 18000 : 5000;
            
            // Fetched once and reused in the ATC call, the info box, the readbacks and the
            // correction, so they all share the same wording.
            string dynamicLevelString = ScriptCommon.ReturnClimbDescendFromAssignedAlt(TargetAircraft, region, false);
            TextSpeakPhrase tsAssignedAlt =
                StringUtilities.ReturnAltitudeDynamic(stateFlags.assignedAltitude, aircraftTransistionAlt, region, out _, false, useMetricAltitude);
            TextSpeakPhrase tsReportedAlt =
                StringUtilities.ReturnAltitudeDynamic(aircraftAlt, aircraftTransistionAlt, region, out _, false, useMetricAltitude);

            
            atcComm = commScript.NewAtcCommunication(false);
            // Only the text form capitalizes the instruction at the start of its sentence; the
            // spoken form uses it as returned.
            atcComm.transmission.NewPhrase(
                callsignText + ", " + "you were assigned " + tsAssignedAlt.text + ". I show you at " + tsReportedAlt.text + ". " +
                StringUtilities.CapitalizeFirstInSentence(dynamicLevelString) + " " + tsAssignedAlt.text + ".", 
                callsignSpoken + ", " + "you were assigned " + tsAssignedAlt.speak + ". I show you at " + tsReportedAlt.speak + ". " +
                dynamicLevelString + " " + tsAssignedAlt.speak + ".");
            // The info-box title is the instruction with every word capitalized, and the value is
            // the assigned altitude.
            atcComm.infoBoxItemData.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(dynamicLevelString), 
                tsAssignedAlt.text);

            pilotComm = commScript.NewPilotCommunication(false);

            action = pilotComm.NewAction(TargetAircraft,
                commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);
            // Two readback wordings, one starting 'Roger' and one starting 'Wilco', are added to
            // the same action.
            action.transmission.NewPhrase("Roger, " + StringUtilities.CapitalizeFirstInSentence(dynamicLevelString) 
                                          + " " + tsAssignedAlt.text + ", " + callsignText + ".", 
                "Roger, " + StringUtilities.CapitalizeFirstInSentence(dynamicLevelString) 
                          + " " + tsAssignedAlt.speak + ", " + callsignSpoken + ".");
            action.transmission.NewPhrase("Wilco, " + StringUtilities.CapitalizeFirstInSentence(dynamicLevelString) 
                                          + " " + tsAssignedAlt.text + ", " + callsignText + ".", 
                "Wilco, " + StringUtilities.CapitalizeFirstInSentence(dynamicLevelString) 
                          + " " + tsAssignedAlt.speak + ", " + callsignSpoken + ".");

            // Now need to request a climb to our assigned alt
            // Have a flag to pass this alt
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            // Only the assigned altitude is checked, as an exact number; the 'Negative' reply
            // restates the instruction with that altitude.
            evaluator.NewKeyword(tsAssignedAlt.text, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase("Negative, " + dynamicLevelString + " " + tsAssignedAlt.text + ".",
                "Negative, " + dynamicLevelString + " " + tsAssignedAlt.speak + ".");
            
            return commScript;
        }
        
    }
}

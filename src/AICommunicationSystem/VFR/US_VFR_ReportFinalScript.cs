
/*
 * Builds the US landing clearance for the VFR final call by filling the two hooks of
 * VFR_ReportFinalScriptBase. The base class fills commonData, runwayId and tsRunway in
 * GenerateScript before it calls BuildReportFinalCommunication. This class adds wind, queue
 * position and a wake caution to the clearance. It then sets up a readback that matches the queue
 * form used.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US VFR final-callup script. The callsign-verification call asks for the callsign
    /// without a misheard keyword.
    /// </summary>
    public class US_VFR_ReportFinalScript : VFR_ReportFinalScriptBase
    {
        public US_VFR_ReportFinalScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool skipCallsignCheck,
            bool hasReportedIntentions = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
        }

        /// <summary>
        /// This phrase goes to the callsign verification script that the base class pushes for
        /// player aircraft.
        /// </summary>
        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft on final, say callsign.");
        }

        protected override void BuildReportFinalCommunication(Script script)
        {
            // The clearance wording comes from the aircraft's stated VFR landing intention and is
            // used in both the transmission and the readback.
            string clearanceText    = ScriptCommon.GetVFRIntentionClearanceText(TargetAircraft.AircraftStateFlags.vfrLandingIntention);
            string windText         = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // A non-empty wind string gets a trailing ", " so it sits directly before "runway"; an
            // empty one adds nothing.
            windText = string.IsNullOrEmpty(windText) ? string.Empty : windText + ", ";
            // Any "000" substring in the wind text is rewritten to "360".
            if (!string.IsNullOrEmpty(windText) && windText.Contains("000")) windText = windText.Replace("000", "360");

            // queue line ("number two") only when there's someone ahead
            int queuePosition = ControllerAI.Airport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
            // The queue position is read for the assigned runway; only a position above 1 puts
            // "number" in the text, for example 2 gives "number two", while 0 or 1 leaves it out.
            string queueText = StringUtilities.NumberToWords(queuePosition);

            // wake turbulence caution
            string wakeWeightWarning = "";
            // The wake caution is only considered at the player's airport.
            if (ControllerAI.Airport.isPlayerAirport)
            {
                var runwayController = ControllerAI.Airport.airportInstance.RunwayController;
                // Wake types are compared by their integer enum values, so the caution is added
                // only when the last wake on this runway ranks above this aircraft's own wake
                // type.
                if (runwayController.ReturnWakeOnRunwayById(runwayId) &&
                    (int)runwayController.ReturnLastWakeOnRunwayById(runwayId) > (int)TargetAircraft.AircraftData.AirframeWakeType)
                {
                    wakeWeightWarning = " Caution wake turbulence.";
                }
            }

            atcComm = script.NewAtcCommunication(false);
            // The two branches differ only in the "number N" clause.
            if (queuePosition <= 1)
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {windText}runway {tsRunway.text}, {clearanceText}.{wakeWeightWarning}",
                    $"{callsignSpoken}, {windText}runway {tsRunway.speak}, {clearanceText}.{wakeWeightWarning}");
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, number {queueText}, {windText}runway {tsRunway.text}, {clearanceText}.{wakeWeightWarning}",
                    $"{callsignSpoken}, number {queueText}, {windText}runway {tsRunway.speak}, {clearanceText}.{wakeWeightWarning}");
            }
            // The clearance is capitalised for the info box; additive is set to false after the
            // items are added.
            atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", StringUtilities.CapitalizeFirstInSentence(clearanceText));
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The readback mirrors the transmission's queue form, so a sequenced aircraft also
            // reads back its number.
            if (queuePosition <= 1)
            {
                // Only the display text is capitalised; the spoken form keeps the clearance
                // wording as returned.
                action = pilotComm.NewAction(
                    TargetAircraft,
                    commonData,
                    "Readback",
                    true,
                    $"{StringUtilities.CapitalizeFirstInSentence(clearanceText)} runway {tsRunway.text}, {callsignText}.",
                    $"{clearanceText} runway {tsRunway.speak}, {callsignSpoken}.");
            }
            else
            {
                action = pilotComm.NewAction(
                    TargetAircraft,
                    commonData,
                    "Readback",
                    true,
                    $"Number {queueText}, {clearanceText} runway {tsRunway.text}, {callsignText}.",
                    $"Number {queueText}, {clearanceText} runway {tsRunway.speak}, {callsignSpoken}.");
            }
            // No keywords are added and passOnAnyResponse is set, so any pilot reply to this
            // readback passes.
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;
        }
    }
}

/*
 * Builds the Australian exchange for a VFR aircraft reporting final. ATC gives either a landing
 * clearance or, if the aircraft already held a landing clearance when the script was constructed,
 * a "continue approach". The exchange also fills the info box and sets the pilot readback that the
 * transcription is matched against. The clearance flag is captured in the constructor and read
 * later in BuildReportFinalCommunication, so the result depends on the flag's value at
 * construction, not at build time. Wind, circuit-direction and wake-turbulence clauses are built
 * as strings first, then put into both the text and spoken forms of each phrase.
 */
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ReportFinalScript : VFR_ReportFinalScriptBase
    {
        /// <summary>
        /// Read only by BuildReportFinalCommunication; when true, the ATC phrase, the info box and
        /// the readback all switch to "continue approach", and the wind and circuit clauses are
        /// dropped.
        /// </summary>
        private readonly bool wasAlreadyClearedBeforeThisScript;

        public AU_VFR_ReportFinalScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool skipCallsignCheck,
            bool hasReportedIntentions = false) : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
            // Capture clearance state at construction, so we can
            // use it when constructing the ATC response phrase.
            this.wasAlreadyClearedBeforeThisScript = targetAircraft.AircraftStateFlags.hasLandingClearance;
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        /// <summary>
        /// Fills the script in a fixed order: ATC transmission and info box, then the pilot
        /// readback action, then its evaluators. The circuit-confirmation evaluator is added to the
        /// same readback action's parse entry, so it has to come last.
        /// </summary>
        protected override void BuildReportFinalCommunication(Script script)
        {
            bool existingClearance = wasAlreadyClearedBeforeThisScript;
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            string lcText = asf.vfrLandingClearanceText;
            // Falls back to "to land" so that a null or empty stored text never produces "cleared
            // ." in the clearance.
            if (string.IsNullOrEmpty(lcText)) lcText = "to land";

            bool isFullStop = asf.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.FullStopLanding;
            string hcClause = "";
            // A circuit clause is added only when the join direction was flipped and the intention
            // is not a full-stop landing. For a direction D the clause is ", after {lcText}, enter
            // D circuit".
            if (asf.joinDirectionFlipped && !isFullStop)
            {
                string oppDirection = this.ControllerAI.Airport.GetCircuitDirection(runwayId);
                hcClause = $", after {lcText}, enter {oppDirection} circuit";
            }

            string windPrefix = ScriptCommon.ReturnWindAtAirport(this.ControllerAI.Airport, commonData);
            // The comma and space are appended only when wind text exists, so an empty wind gives
            // "callsign, runway ..." with no stray comma.
            string windClause = string.IsNullOrEmpty(windPrefix) ? "" : $"{windPrefix}, ";

            string wakeWarning = "";
            // The wake check runs only at the player airport. Both wake types are compared as
            // integers: if the last wake value is 2 and this aircraft's is 1, the caution is
            // added; equal or lower values add nothing.
            if (this.ControllerAI.Airport.isPlayerAirport)
            {
                AirportRunwayController runwayController = this.ControllerAI.Airport.airportInstance.RunwayController;
                if (runwayController.ReturnWakeOnRunwayById(runwayId))
                {
                    int lastWake = (int) runwayController.ReturnLastWakeOnRunwayById(runwayId);
                    int thisWake = (int) TargetAircraft.AircraftData.AirframeWakeType;
                    if (lastWake > thisWake)
                    {
                        // The leading space lets the caution follow the sentence's closing period.
                        wakeWarning = " Caution wake turbulence.";
                    }
                }
            }

            atcComm = script.NewAtcCommunication(false);
            // An existing clearance gets a single phrase with no wind, clearance text or circuit
            // clause.
            if (existingClearance)
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, continue approach, runway {tsRunway.text}.{wakeWarning}",
                    $"{callsignSpoken}, continue approach, runway {tsRunway.speak}.{wakeWarning}");
            }
            else
            {
                // Two wordings are registered; they differ only in whether the wind clause comes
                // before or after the runway.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {windClause}runway {tsRunway.text}, cleared {lcText}{hcClause}.{wakeWarning}",
                    $"{callsignSpoken}, {windClause}runway {tsRunway.speak}, cleared {lcText}{hcClause}.{wakeWarning}");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, runway {tsRunway.text}, {windClause}cleared {lcText}{hcClause}.{wakeWarning}",
                    $"{callsignSpoken}, runway {tsRunway.speak}, {windClause}cleared {lcText}{hcClause}.{wakeWarning}");
            }

            string infoClearance = existingClearance ? "Continue approach" : $"Cleared {lcText}";
            atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", StringUtilities.CapitalizeFirstInSentence(infoClearance));
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);

            if (existingClearance)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Continue approach, {callsignText}.",
                    $"Continue approach, {callsignSpoken}.");
            }
            else
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Cleared {lcText} runway {tsRunway.text}{hcClause}, {callsignText}.",
                    $"Cleared {lcText} runway {tsRunway.speak}{hcClause}, {callsignSpoken}.");
            }
            // The readback is matched as a standalone element against the action's expected
            // wording.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // The circuit-direction check is added only for a fresh clearance that actually
            // carried a circuit clause. It fetches the direction again for the same runwayId as
            // the earlier call, requires that exact word in the readback, and supplies a "confirm
            // ... circuit" ATC response.
            if (!existingClearance && !string.IsNullOrEmpty(hcClause))
            {
                string oppDirection = this.ControllerAI.Airport.GetCircuitDirection(runwayId);
                ParseEvaluator hcConfirmEval = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                hcConfirmEval.NewKeyword(oppDirection, KeywordParseRule.Exact, "", "");
                hcConfirmEval.atcResponse.NewPhrase(
                    $"confirm {oppDirection} circuit after {lcText}",
                    $"confirm {oppDirection} circuit after {lcText}");
            }
        }
    }
}

/*
 * Builds the UK exchange for a VFR aircraft reporting final. It adds a landing-sequence number
 * from the airport's circuit queue, a "surface" wind prefix, an optional low-approach clause, a
 * hand-circuit clause and a wake caution. The queue position picks between two matching forms of
 * both the ATC transmission and the pilot readback, so what is said and what is read back stay
 * consistent. Unlike the AU version, it always issues a clearance and never a "continue approach".
 */
using System;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ReportFinalScript : VFR_ReportFinalScriptBase
    {
        public UK_VFR_ReportFinalScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool skipCallsignCheck,
            bool hasReportedIntentions = false) : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck, hasReportedIntentions)
        {
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        /// <summary>
        /// Builds the ATC transmission and the info box, then the readback action and its
        /// evaluators, in that order; the hand-circuit evaluator attaches to the readback action
        /// created just before it.
        /// </summary>
        protected override void BuildReportFinalCommunication(Script script)
        {
            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            // Used as stored, with no fallback wording.
            string lcText = asf.vfrLandingClearanceText;

            bool isLowApproach = asf.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.LowApproach;
            bool isFullStop = asf.vfrLandingIntention == AircraftStateFlags.VFRLandingIntention.FullStopLanding;

            // Only a low-approach intention adds ", report going around"; every other intention
            // leaves the clause empty.
            string lowApproachClause = isLowApproach ? ", report going around" : "";
            string hcClause = "";
            // The hand-circuit clause applies when the join direction was flipped and the aircraft
            // is not making a full-stop landing. For a direction D it reads ", after {lcText},
            // enter D hand circuit".
            if (asf.joinDirectionFlipped && !isFullStop)
            {
                string oppDirection = this.ControllerAI.Airport.GetCircuitDirection(runwayId);
                hcClause = $", after {lcText}, enter {oppDirection} hand circuit";
            }

            string windPrefix = ScriptCommon.ReturnWindAtAirport(this.ControllerAI.Airport, commonData);
            // A wind text W becomes "surface W, "; empty wind text leaves the prefix empty, so the
            // phrase goes straight to "runway".
            windPrefix = string.IsNullOrEmpty(windPrefix) ? string.Empty : "surface " + windPrefix + ", ";
            // Replace acts on every "000" in the whole prefix.
            if (!string.IsNullOrEmpty(windPrefix) && windPrefix.Contains("000"))
            {
                // Report "000" as "360" in the transmission.
                windPrefix = windPrefix.Replace("000", "360");
            }

            // The queue position for this aircraft on this runway decides whether a "number"
            // clause is spoken.
            int queuePosition = this.ControllerAI.Airport.airportInstance.CircuitManager
                .GetQueuePosition(TargetAircraft, runwayId);
            string orderWord = StringUtilities.NumberToWords(queuePosition);

            string wakeWarning = "";
            if (this.ControllerAI.Airport.isPlayerAirport)
            {
                AirportRunwayController runwayController = this.ControllerAI.Airport.airportInstance.RunwayController;
                if (runwayController.ReturnWakeOnRunwayById(runwayId))
                {
                    int lastWake = (int) runwayController.ReturnLastWakeOnRunwayById(runwayId);
                    int thisWake = (int) TargetAircraft.AircraftData.AirframeWakeType;
                    if (lastWake > thisWake)
                    {
                        wakeWarning = " Caution wake turbulence.";
                    }
                }
            }

            atcComm = script.NewAtcCommunication(false);

            // A position of 1 or less (including 0) gives the plain clearance. A position of 3
            // inserts "number" followed by NumberToWords(3). The ATC call uses the full callsign
            // forms.
            if (queuePosition <= 1)
            {
                atcComm.transmission.NewPhrase(
                $"{callsignTextFull}, {windPrefix}runway {tsRunway.text}, cleared {lcText}{hcClause}{lowApproachClause}.{wakeWarning}",
                $"{callsignSpokenFull}, {windPrefix}runway {tsRunway.speak}, cleared {lcText}{hcClause}{lowApproachClause}.{wakeWarning}");
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignTextFull}, number {orderWord}, {windPrefix}runway {tsRunway.text}, cleared {lcText}{hcClause}{lowApproachClause}.{wakeWarning}",
                    $"{callsignSpokenFull}, number {orderWord}, {windPrefix}runway {tsRunway.speak}, cleared {lcText}{hcClause}{lowApproachClause}.{wakeWarning}");
            }
            

            // No conditional here, because this script always issues "Cleared {lcText}".
            atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", $"Cleared {lcText}");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);

            // Uses the same test at or below 1 as the ATC transmission, so the expected readback
            // carries the "Number" clause exactly when ATC spoke it.
            if (queuePosition <= 1)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Cleared {lcText}{hcClause}{lowApproachClause}, runway {tsRunway.text}, {callsignText}.",
                $"Cleared {lcText}{hcClause}{lowApproachClause}, runway {tsRunway.speak}, {callsignSpoken}.");
            }
            else
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Number {orderWord}, cleared {lcText}{hcClause}{lowApproachClause}, runway {tsRunway.text}, {callsignText}.",
                    $"Number {orderWord}, cleared {lcText}{hcClause}{lowApproachClause}, runway {tsRunway.speak}, {callsignSpoken}.");
            }
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Unlike AU, the confirmation check runs whenever a hand-circuit clause exists. It
            // requires the exact direction word in the readback and supplies a "confirm ... hand
            // circuit" response.
            if (!string.IsNullOrEmpty(hcClause))
            {
                string oppDirection = this.ControllerAI.Airport.GetCircuitDirection(runwayId);
                ParseEvaluator hcConfirmEval = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                hcConfirmEval.NewKeyword(oppDirection, KeywordParseRule.Exact, "", "");
                hcConfirmEval.atcResponse.NewPhrase(
                    $"confirm {oppDirection} hand circuit after {lcText}",
                    $"confirm {oppDirection} hand circuit after {lcText}");
            }
        }
    }
}

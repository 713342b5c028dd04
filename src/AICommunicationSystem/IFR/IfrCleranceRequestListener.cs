/*
 * Answers the first pending IFR clearance request. A request from an aircraft with no flight plan
 * gets a refusal script. At a non-center controller, so does one whose filed departure is another
 * airport. Centers issue the clearance without ATIS details. Other controllers look for the
 * current ATIS in the pilot's transcription, or fall back to IfrEvaluatorScript when there is no
 * transcription or no ATIS letter. Every non-refusal path sets the assigned squawk and
 * hasIfrClearance, which stops the request being offered to the player again.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Clearance/IFR Clearance Request Listener")]
    public class IfrCleranceRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                AtcRequestBase request = atcAI.PendingRequests[i];

                if (!(request is IfrCleranceRequest))
                {
                    continue;
                }

                Aircraft associatedAircraft = request.Aircraft;

                if (!associatedAircraft.AircraftStateFlags.hasFlightPlan)
                {
                    var hasNoFlightPlanScript = new NoFlightPlanScript(associatedAircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);
                    return (true, hasNoFlightPlanScript, request.Aircraft);
                }

                bool atWrongAirport = false;

                // Only non-center controllers are tied to an airport; a center accepts the request
                // from any departure.
                if (!atcAI.IsCenter)
                {
                    var requestedDepartureAirport = associatedAircraft.FlightPlan.planDepartureIcao;
                    var atcAiAirport = atcAI.Airport.icaoId;
                    atWrongAirport = requestedDepartureAirport != atcAiAirport;
                }

                if (associatedAircraft.AircraftStateFlags.hasFlightPlan && !atcAI.IsCenter && atWrongAirport)
                {
                    var hasCorrectAirportScript = new WrongAirportScript(associatedAircraft, atcAI, isProxy);
                    atcAI.HandleRequest(request);
                    return (true, hasCorrectAirportScript, request.Aircraft);
                }

                ScriptGenerator script;

                if (atcAI.IsCenter)
                {
                    script = new IfrClearanceScript(request.Aircraft, atcAI, isProxy, false, "", "", false);
                }
                else
                {
                    string atisPhonetic = atcAI.Airport.atisInformationPhonetic;
                    string atisLetter = atcAI.Airport.atisInformationLetter;

                    if (!string.IsNullOrEmpty(request.submittedTranscription) && 
                        !string.IsNullOrEmpty(atisLetter))
                    {
                        // Both sides are lower-cased so matching ignores case. For example, with
                        // letter "B" and phonetic "Bravo", "ready to copy with information bravo"
                        // matches, and so does "information b". "with the numbers" counts whatever
                        // the ATIS is.
                        string submittedTrans = request.submittedTranscription.ToLower();

                        string codeLetter = atisLetter.ToLower();
                        string codePhon = atisPhonetic.ToLower();

                        bool acknowledgedWithInformation = 
                            submittedTrans.Contains("with information " + codePhon) ||
                            submittedTrans.Contains("information " + codePhon) ||
                            submittedTrans.Contains("with " + codePhon) ||
                            submittedTrans.Contains("with information " + codeLetter) ||
                            submittedTrans.Contains("information " + codeLetter) ||
                            submittedTrans.Contains("with the numbers");

                        script = new IfrClearanceScript(request.Aircraft, atcAI, isProxy, 
                            acknowledgedWithInformation, atisPhonetic, atisLetter, false);
                    }
                    else
                    {
                        script = new IfrEvaluatorScript(request.Aircraft, atcAI, isProxy, atisPhonetic, atisLetter);
                    }
                }

                // Only clearance paths reach here; the refusals above return without setting
                // hasIfrClearance or a squawk.
                EventLogger.Log("[Clearance] IFR Clearance Request Evaluated: IfrClearanceScript", false);
                associatedAircraft.AircraftStateFlags.assignedSquawk = associatedAircraft.FlightPlan.squawkCode;
                associatedAircraft.AircraftStateFlags.hasIfrClearance = true;
                atcAI.HandleRequest(request);
                return (true, script, request.Aircraft);
            }

            return (false, null, null);
        }

        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            // Non-center controllers offer the request only to aircraft at their own airport, and
            // no controller offers it after hasIfrClearance is set.
            if (!atcAI.IsCenter && !atcAI.ReturnIsAircraftAtThisAirport(aircraft))
            {
                return null;
            }

            if (aircraft.AircraftStateFlags.hasIfrClearance)
            {
                return null;
            }

            return new System.Collections.Generic.List<PlayerAction>()
            {
                new IfrClearanceRequestAction(aircraft, commonData)
            };
        }
    }
}

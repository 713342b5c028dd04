/*
 * Runs the shared VFR taxi-request flow for the US, UK and AU variants. For a player aircraft it
 * first pushes a callsign check, then re-enters with the check disabled. It then reads the
 * transcribed words, asks the subclass whether they state a valid intention, and pushes either the
 * subclass's say-intentions script or its intention-validated script. The static intersection
 * parser lets subclasses record an intersection departure named anywhere in the same words.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Base class for VFR taxi request dialog scripts.
    /// Encapsulates the callsign verification, the intersection
    /// departure parsing, and the common flow of branching on
    /// intention validity.
    /// </summary>
    public abstract class VFR_RequestTaxiScriptBase : ScriptGenerator
    {
        /// <summary>
        /// Not readonly: GenerateScript sets it to true before handing this instance to the
        /// callsign check, so a later GenerateScript on the same instance goes straight to
        /// intention validation.
        /// </summary>
        private bool skipCallsignCheck;

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract bool ValidateIntention(
            Aircraft aircraft, List<string> cachedWords);
        protected abstract ScriptGenerator CreateSayIntentionsScript();
        protected abstract ScriptGenerator CreateIntentionValidatedScript();

        protected VFR_RequestTaxiScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = this.ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            // Only player aircraft are asked to confirm their callsign; AI aircraft and instances
            // built with the skip flag go straight to validation.
            if (this.TargetAircraft.IsPlayer && !this.skipCallsignCheck)
            {
                EvaluatorCommunication initalEvalComm = script.NewEvaluatorCommunication(true);
                // Set before the instance is passed as the verify script's argument, so the flag
                // is already true whenever that script uses it.
                this.skipCallsignCheck = true;

                TextSpeakPhrase textSpeakPhrase = GetCallsignVerificationPhrase();

                initalEvalComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    this.TargetAircraft,
                    this.ControllerAI,
                    this.IsProxy,
                    this,
                    textSpeakPhrase);

                return script;
            }

            // An empty Words list falls back to LastWords, so the intention is checked against the
            // most recent words available.
            List<string> cachedWords = commonData.SpeechTranscription.Words;
            if (cachedWords.Count == 0)
            {
                cachedWords = commonData.SpeechTranscription.LastWords;
            }

            bool intentionsToTaxiValidated = ValidateIntention(this.TargetAircraft, cachedWords);

            // Both outcomes use the same evaluator communication and differ only in which script
            // it pushes on start.
            EvaluatorCommunication validateTaxiIntentionsEval = script.NewEvaluatorCommunication(false);

            if (!intentionsToTaxiValidated)
            {
                validateTaxiIntentionsEval.pushScriptOnStart = CreateSayIntentionsScript();
                return script;
            }
            else
            {
                validateTaxiIntentionsEval.pushScriptOnStart = CreateIntentionValidatedScript();
                return script;
            }
        }

        /// <summary>
        /// Does nothing without a departure runway or without intersections for this aircraft and
        /// runway; the null-conditional calls turn a missing airport instance or intersection
        /// manager into the same early return. Words are scanned in transcript order, and each is
        /// tested against every intersection, so the first word that matches any intersection wins.
        /// </summary>
        public static void TryParseIntersectionRequest(
            Aircraft aircraft,
            ControllerAI controllerAI,
            List<string> cachedWords)
        {
            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
            {
                return;
            }

            List<IntersectionDeparturePoint> intersections =
                controllerAI.Airport.airportInstance?.IntersectionManager
                    ?.GetIntersectionsForAircraft(aircraft.FlightPlan.planDepartRunway, aircraft);

            if (intersections == null || intersections.Count == 0)
            {
                return;
            }

            foreach (string rawWord in cachedWords)
            {
                // Only trailing punctuation is removed, then the word is lowercased; "Alpha,"
                // becomes "alpha".
                string cleaned = rawWord.TrimEnd(',', '.', '!', '?').ToLower();

                foreach (IntersectionDeparturePoint intersection in intersections)
                {
                    // Three tests are applied in order: the taxiway ICAO ID, the full spoken name,
                    // then the spoken name's first word.
                    if (cleaned == intersection.TaxiwayIcao.ToLower())
                    {
                        ApplyIntersection(aircraft, intersection);
                        return;
                    }

                    if (cleaned == intersection.TaxiwayName.speak.ToLower())
                    {
                        ApplyIntersection(aircraft, intersection);
                        return;
                    }

                    string speakNoSuffix = intersection.TaxiwayName.speak
                        .Split(' ')[0].ToLower();
                    // With a spoken name "alpha two" the first word is "alpha" and a word "alpha"
                    // matches. A one-character first word is never matched this way.
                    if (cleaned == speakNoSuffix && speakNoSuffix.Length > 1)
                    {
                        ApplyIntersection(aircraft, intersection);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Marks an intersection departure, stores the taxiway and its remaining length, and sets
        /// the validated runway entry point to the intersection's taxi point.
        /// </summary>
        private static void ApplyIntersection(Aircraft aircraft, IntersectionDeparturePoint intersection)
        {
            aircraft.AircraftStateFlags.isIntersectionDeparture = true;
            aircraft.AircraftStateFlags.intersectionTaxiwayIcao = intersection.TaxiwayIcao;
            aircraft.AircraftStateFlags.intersectionToraFeet = intersection.RemainingLengthFeet;
            aircraft.AircraftStateFlags.requestedIntersectionIcao = intersection.TaxiwayIcao;
            aircraft.SetValidatedRunwayEntryPoint(intersection.TaxiPoint.Position);
        }
    }
}

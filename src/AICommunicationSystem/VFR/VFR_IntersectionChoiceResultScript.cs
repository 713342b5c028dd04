using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Parses the pilot's (possibly spoken-word) intersection choice from the speech
    /// transcription, sets the matching intersection departure flags/point on the aircraft,
    /// then issues the taxi to intersection clearance.
    /// </summary>
    public class VFR_IntersectionChoiceResultScript : ScriptGenerator
    {
        private readonly List<IntersectionDeparturePoint> intersections;

        public VFR_IntersectionChoiceResultScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            List<IntersectionDeparturePoint> intersections) : base(targetAircraft, controllerAI, isProxy)
        {
            this.intersections = intersections;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            // Pull words (current then previous transcription, matching other scripts' pattern)
            List<string> words = ControllerAI.CommonData.SpeechTranscription.Words;
            // If the current transcription is empty, the previous turn's words are used instead.
            if (words.Count == 0)
            {
                words = ControllerAI.CommonData.SpeechTranscription.LastWords;
            }

            IntersectionDeparturePoint? chosen = MatchIntersectionFromWords(words);

            // Fallback: if nothing matched explicitly, default to the first offered intersection
            if (!chosen.HasValue && intersections.Count > 0)
            {
                chosen = intersections[0];
            }

            if (chosen.HasValue)
            {
                IntersectionDeparturePoint ip = chosen.Value;
                // The flag fields are assigned through this local, so they reach the aircraft only
                // if AircraftStateFlags is a reference type.
                AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
                flags.isIntersectionDeparture = true;
                flags.intersectionTaxiwayIcao = ip.TaxiwayIcao;
                flags.intersectionToraFeet = ip.RemainingLengthFeet;
                flags.requestedIntersectionIcao = ip.TaxiwayIcao;
                flags.hasTaxiInstructions = true;
                TargetAircraft.SetValidatedRunwayEntryPoint(ip.TaxiPoint.Position);
            }

            // Now issue the taxi instruction to the accepted intersection
            EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication(false);
            // The taxi clearance is pushed even when no intersection was chosen; the true argument
            // is passed in both cases.
            evaluatorComm.pushScriptOnStart = new TaxiToRunwayInstructionScript(TargetAircraft, ControllerAI, IsProxy, true);

            return script;
        }

        /// <summary>
        /// Returns the first offered intersection matched by one of the pilot's
        /// transcribed words (ICAO ident, spoken name, or the leading spoken word).
        /// </summary>
        private IntersectionDeparturePoint? MatchIntersectionFromWords(List<string> words)
        {
            // The outer loop runs over words, so the earliest matching word in the reply wins, not
            // the first intersection in the list.
            foreach (string word in words)
            {
                // Lowercasing and removing trailing punctuation lets "Alpha," match an ICAO ident
                // or spoken name like "alpha".
                string cleaned = word.ToLower().TrimEnd(',', '.', '!', '?', ';', ':');
                foreach (IntersectionDeparturePoint ip in intersections)
                {
                    if (cleaned == ip.TaxiwayIcao.ToLower())
                    {
                        return ip;
                    }
                    if (cleaned == ip.TaxiwayName.speak.ToLower())
                    {
                        return ip;
                    }
                    // Only the first word of a multi-word spoken name is matched, and
                    // single-character leading words are ignored so stray letters do not cause
                    // false hits.
                    string leading = ip.TaxiwayName.speak.Split(' ')[0].ToLower();
                    if (leading.Length > 1 && cleaned == leading)
                    {
                        return ip;
                    }
                }
            }
            return null;
        }
    }
}

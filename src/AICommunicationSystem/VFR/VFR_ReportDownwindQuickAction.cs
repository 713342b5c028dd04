/*
 * Builds a one-step downwind report that repeats the landing intention saved from the previous
 * circuit, skipping the intention submenu. The constructor captures lastVfrLandingIntention and
 * labels the entry with it. RegenerateAction then builds two phrases from the assigned runway plus
 * that intention. ReturnRequest writes the captured intention back as both the current and the
 * last intention, then returns the same downwind report the submenu entries return.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Quick downwind report that reuses the pilot's last landing intention.
    /// </summary>
    public class VFR_ReportDownwindQuickAction : VFRPlayerAction
    {
        /// <summary>
        /// A snapshot taken at construction. Later changes to lastVfrLandingIntention reach this
        /// entry only when a new instance is built.
        /// </summary>
        private AircraftStateFlags.VFRLandingIntention rememberedIntention;

        public VFR_ReportDownwindQuickAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            rememberedIntention = aircraft.AircraftStateFlags.lastVfrLandingIntention;
            string intentionLabel = GetIntentionLabel(rememberedIntention);
            string plural = "Downwind";
            // Example: a last intention of FullStopLanding labels the entry "Downwind: Full Stop".
            actionName = $"{plural}: {intentionLabel}";
            actionLlmHint = "The pilot is reporting downwind with the same intention as their previous circuit.";
            passIfAnyEvaluatorsFound = true;
            priority = 1;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The runway is read again on each regeneration, while the intention stays the
            // captured one.
            TextSpeakPhrase rwy = ScriptCommon.ReturnTextSpeakRunway(aircraft.AircraftStateFlags.assignedRunway, aircraft.AircraftData.Region);
            string intentionText = GetIntentionText(rememberedIntention);

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, downwind runway {rwy.text}, {intentionText}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, downwind runway {rwy.speak}, {intentionText}."),
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, left downwind {rwy.text}, {intentionText}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, left downwind {rwy.speak}, {intentionText}.")
            };

            ParseEvaluator element = new ParseEvaluator();
            // Only "downwind" is needed. No intention words are checked, since the intention is
            // already known.
            element.keywords.Add(new ParseKeyword("downwind", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(element);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Unlike the submenu entries, this clears no submenu flag, because this entry opens
            // none.
            aircraft.AircraftStateFlags.vfrLandingIntention = rememberedIntention;
            aircraft.AircraftStateFlags.lastVfrLandingIntention = rememberedIntention;
            // As in the other intention entries, the option also sets the aircraft looking for VFR
            // circuits.
            if (rememberedIntention == AircraftStateFlags.VFRLandingIntention.TheOption)
                aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
            return new VFR_ReportDownwindRequest(aircraft);
        }

        /// <summary>
        /// Gives the title-case menu label with "&amp;", while GetIntentionText gives the
        /// lower-case words used in the spoken phrase. Both fall back to touch and go for unlisted
        /// values.
        /// </summary>
        private static string GetIntentionLabel(AircraftStateFlags.VFRLandingIntention intention)
        {
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:     return "Touch & Go";
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding: return "Full Stop";
                case AircraftStateFlags.VFRLandingIntention.LowApproach:    return "Low Approach";
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:      return "Stop & Go";
                case AircraftStateFlags.VFRLandingIntention.TheOption:      return "The Option";
                default: return "Touch & Go";
            }
        }

        private static string GetIntentionText(AircraftStateFlags.VFRLandingIntention intention)
        {
            switch (intention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:     return "touch and go";
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding: return "full stop";
                case AircraftStateFlags.VFRLandingIntention.LowApproach:    return "low approach";
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:      return "stop and go";
                case AircraftStateFlags.VFRLandingIntention.TheOption:      return "the option";
                default: return "touch and go";
            }
        }
    }
}

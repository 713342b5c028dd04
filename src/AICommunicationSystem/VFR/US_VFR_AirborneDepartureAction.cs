/*
 * Builds the player's radio request to depart the pattern, in one of two roles set by Kind.
 * PlainExpander and FfExpander are menu entries that open a departure submenu: OnSubMenuExpand
 * raises showUsAirborneDepartureMenu on the aircraft's state flags and records whether flight
 * following was asked for. Direction entries sit inside that submenu, and each carries a direction
 * or none. The constructor fixes the name and menu role, then RegenerateAction builds the phrase
 * and the parse keywords. ReturnRequest clears both submenu flags, stores any chosen direction and
 * returns a departure request.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_AirborneDepartureAction : VFRPlayerAction
    {
        /// <summary>
        /// Selects the menu role and the label. Only Direction entries carry a direction.
        /// </summary>
        public enum Kind
        {
            PlainExpander,
            FfExpander,
            Direction
        }

        private readonly Kind kind;
        private readonly string direction;     // "north", "south", ... or null ("No preference")
        private readonly bool wantsFF;
        private readonly string nameOverride;

        public US_VFR_AirborneDepartureAction(Aircraft aircraft, CommonData commonData,
            Kind kind, string direction, bool wantsFF, int actionPriority, string nameOverride = null)
            : base(aircraft, commonData)
        {
            this.kind = kind;
            this.direction = direction;
            // FfExpander always means flight following, whatever wantsFF was passed in. The other
            // kinds use the argument as given.
            this.wantsFF = kind == Kind.FfExpander || wantsFF;
            this.nameOverride = nameOverride;
            priority = actionPriority;

            if (kind == Kind.Direction)
            {
                // A given nameOverride wins. Otherwise an empty direction reads "No Preference",
                // and "north" becomes "Direction: North" because only the first character is
                // upper-cased.
                actionName = nameOverride ?? (string.IsNullOrEmpty(direction)
                    ? "No Preference"
                    : $"Direction: {char.ToUpperInvariant(direction[0])}{direction.Substring(1)}");
                isExclusiveSubMenu = true;
            }
            else
            {
                actionName = kind == Kind.FfExpander ? "Request Departure w/ Flight Following" : "Request Departure";
                isSubMenuExpander = true;
                actionLlmHint = kind == Kind.FfExpander
                    ? "The pilot is departing the airspace and requests flight following. " +
                      "Common phrases: 'Request departure to the north with flight following', 'departing to the south, request flight following'."
                    : "The pilot requests to depart the airspace / leave the pattern. " +
                      "Common phrases: 'Request departure to the north', 'departing the pattern to the west', 'request departure'.";
            }

            RegenerateAction();
        }

        public override void OnSubMenuExpand()
        {
            aircraft.AircraftStateFlags.showUsAirborneDepartureMenu = true;
            // This is written on every expand, so a plain expander resets a true value left by an
            // earlier flight-following expand.
            aircraft.AircraftStateFlags.usAirborneDepartureWantsFF = (kind == Kind.FfExpander);
        }

        public override void RegenerateAction()
        {
            // Both parts are optional. Direction "west" with flight following yields "<callsign>,
            // request departure to the west, with flight following.", while no direction and no
            // flight following gives just "<callsign>, request departure.".
            string dirPart = string.IsNullOrEmpty(direction) ? string.Empty : $" to the {direction}";
            string ffPart = wantsFF ? ", with flight following" : string.Empty;

            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, request departure{dirPart}{ffPart}.",
                    $"{aircraft.AircraftData.CallsignSpoken}, request departure{dirPart}{ffPart}.")
            };

            ParseEvaluator element = new ParseEvaluator();
            element.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("departing", KeywordParseRule.Exact));
            element.keywords.Add(new ParseKeyword("leave the pattern", KeywordParseRule.Exact));
            if (wantsFF)
                element.keywords.Add(new ParseKeyword("flight following", KeywordParseRule.Exact));
            // Direction entries without an override mark the departure-word evaluator as not
            // required, so the direction keyword added below can carry the match on its own.
            // Entries with an override still need a departure word.
            if (kind == Kind.Direction && nameOverride == null)
                element.isRequired = false;
            parseEntry.parseEvaluators.Add(element);

            if (!string.IsNullOrEmpty(direction))
            {
                ParseEvaluator dirElement = new ParseEvaluator();
                dirElement.keywords.Add(new ParseKeyword(direction, KeywordParseRule.Exact));
                parseEntry.parseEvaluators.Add(dirElement);

                if (direction.Length > 5)
                {
                    ParseEvaluator longDirElement = new ParseEvaluator();
                    longDirElement.keywords.Add(new ParseKeyword($"{direction}", KeywordParseRule.Exact));
                    parseEntry.parseEvaluators.Add(longDirElement);
                }
            }
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.showUsAirborneDepartureMenu = false;
            flags.usAirborneDepartureWantsFF = false;
            // The stored direction is only overwritten when one was chosen, so a no-preference
            // pick leaves any earlier value in place.
            if (!string.IsNullOrEmpty(direction))
                flags.requestedVfrDepartureDirection = direction;
            return new US_VFR_AirborneDepartureRequest(aircraft, direction, wantsFF);
        }
    }
}

/*
 * Builds one menu entry of the UK zone-exit routing choice, and the `kind` passed in decides its
 * label, radio phrase, speech keywords and resulting request. The two expander kinds only open a
 * submenu: `OnSubMenuExpand` sets `showLeaveZoneVrpMenu` or `showLeaveZoneCompassMenu` on the
 * aircraft's state flags. The VRP, compass and cancel entries then appear in that submenu.
 * Whichever entry is finally chosen, `ReturnRequest` clears both flags and hands back a
 * `UK_VFR_LeaveZoneRoutingRequest`, which carries the routing or a cancel flag. The constructor
 * must set `kind` and `routingName` before calling `RegenerateAction`, because that method reads
 * both.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // UK VFR zone EXIT routing. The pilot orders routing on release;
    // the controller assigns a specific VRP or a general direction, then issues the cleared-to-leave.
    public class UK_VFR_LeaveZoneRoutingAction : VFRPlayerAction
    {
        /// <summary>
        /// Vrp and Compass carry a routing name, Cancel withdraws the request, and the two
        /// expanders only open the VRP or compass submenu.
        /// </summary>
        public enum Kind { Vrp, Compass, Cancel, VrpExpander, CompassExpander }

        private readonly Kind kind;
        /// <summary>
        /// Never null after construction: a null argument becomes an empty string, so concatenation
        /// and `Split` below can rely on it.
        /// </summary>
        private readonly string routingName;

        public UK_VFR_LeaveZoneRoutingAction(
            Aircraft aircraft,
            CommonData commonData,
            Kind kind,
            string routingName,
            int actionPriority,
            bool visible = true) : base(aircraft, commonData)
        {
            // Both fields are assigned before the label switch and the `RegenerateAction` call,
            // since both read them.
            this.kind = kind;
            this.routingName = routingName ?? string.Empty;
            // Cancel is the only kind that reaches the discard arm. For example, a Vrp entry named
            // "Tower Bridge" is labelled "Via: Tower Bridge".
            actionName = kind switch
            {
                Kind.Vrp => "Via: " + this.routingName,
                Kind.Compass => "Depart: " + this.routingName,
                Kind.VrpExpander => "Route Via VRP",
                Kind.CompassExpander => "Depart By Direction",
                _ => "Cancel Request"
            };
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isExclusiveSubMenu = true;
            // Only the two expander kinds are flagged as submenu expanders; the selectable entries
            // stay ordinary actions inside the exclusive submenu.
            if (kind == Kind.VrpExpander || kind == Kind.CompassExpander) isSubMenuExpander = true;
            showAction = visible;
            // Called last so the phrase and keywords are built from the fields set above.
            RegenerateAction();
        }

        public override void OnSubMenuExpand()
        {
            // Each expander turns on only its own submenu flag; `ReturnRequest` turns both off
            // again.
            if (kind == Kind.VrpExpander) aircraft.AircraftStateFlags.showLeaveZoneVrpMenu = true;
            if (kind == Kind.CompassExpander) aircraft.AircraftStateFlags.showLeaveZoneCompassMenu = true;
        }

        public override void RegenerateAction()
        {
            var callsignText = aircraft.AircraftData.CallsignText;
            var callsignSpoken = aircraft.AircraftData.CallsignSpoken;
            // The transmission is rebuilt from scratch on each call, so the phrase always reflects
            // the current callsign.
            transmission = new Transmission();
            var parseEval = new ParseEvaluator();
            switch (kind)
            {
                case Kind.Vrp:
                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                    {
                        new TextSpeakPhrase(
                            "Routing via the " + routingName + " VRP, " + callsignText + ".",
                            "Routing via the " + routingName + " VRP, " + callsignSpoken + ".")
                    };
                    // Each space-separated word of the VRP name becomes its own lowercase exact
                    // keyword. Empty pieces from doubled spaces are skipped, so "Tower  Bridge"
                    // yields "tower" and "bridge".
                    foreach (var word in routingName.Split(' '))
                    {
                        if (!string.IsNullOrEmpty(word))
                            parseEval.keywords.Add(new ParseKeyword(word.ToLowerInvariant(), KeywordParseRule.Exact));
                    }
                    break;
                case Kind.Compass:
                    // The lowercased direction is used both in the phrase ("Departing to the
                    // northeast") and as the keyword.
                    var dirText = routingName.ToLowerInvariant();
                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                    {
                        new TextSpeakPhrase(
                            "Departing to the " + dirText + ", " + callsignText + ".",
                            "Departing to the " + dirText + ", " + callsignSpoken + ".")
                    };
                    parseEval.keywords.Add(new ParseKeyword(dirText, KeywordParseRule.Exact));
                    // The four compound directions also accept the two-word form, so "northeast"
                    // matches "north east" as well. All other directions get only the single
                    // keyword.
                    if (dirText == "northeast") parseEval.keywords.Add(new ParseKeyword("north east", KeywordParseRule.Exact));
                    if (dirText == "northwest") parseEval.keywords.Add(new ParseKeyword("north west", KeywordParseRule.Exact));
                    if (dirText == "southeast") parseEval.keywords.Add(new ParseKeyword("south east", KeywordParseRule.Exact));
                    if (dirText == "southwest") parseEval.keywords.Add(new ParseKeyword("south west", KeywordParseRule.Exact));
                    break;
                case Kind.Cancel:
                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                    {
                        new TextSpeakPhrase("Disregard, " + callsignText + ".", "Disregard, " + callsignSpoken + ".")
                    };
                    // Cancel is matched by any of "disregard", "negative" or "cancel".
                    parseEval.keywords.Add(new ParseKeyword("disregard", KeywordParseRule.Exact));
                    parseEval.keywords.Add(new ParseKeyword("negative", KeywordParseRule.Exact));
                    parseEval.keywords.Add(new ParseKeyword("cancel", KeywordParseRule.Exact));
                    break;
                default:
                    // Expanders: callsign-only, never matched by STT.
                    transmission.textSpeakPhrases = new List<TextSpeakPhrase>
                    {
                        new TextSpeakPhrase(callsignText + ".", callsignSpoken + ".")
                    };
                    // Returning here skips the evaluator add below, so expanders get no speech
                    // keywords.
                    return;
            }
            // Only Vrp, Compass and Cancel reach this point.
            parseEntry.parseEvaluators.Add(parseEval);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Both submenu flags are cleared whichever entry is picked, so the routing submenus
            // close after a choice.
            aircraft.AircraftStateFlags.showLeaveZoneVrpMenu = false;
            aircraft.AircraftStateFlags.showLeaveZoneCompassMenu = false;
            // Vrp sends "via the X VRP" as both text and spoken form plus the raw name. Compass
            // sends "to the x" in lowercase but keeps the name's original case. Every other kind
            // gets null strings with the trailing flag set to true.
            return kind switch
            {
                Kind.Vrp => new UK_VFR_LeaveZoneRoutingRequest(aircraft, "via the " + routingName + " VRP", "via the " + routingName + " VRP", routingName),
                Kind.Compass => new UK_VFR_LeaveZoneRoutingRequest(aircraft, "to the " + routingName.ToLowerInvariant(), "to the " + routingName.ToLowerInvariant(), routingName),
                _ => new UK_VFR_LeaveZoneRoutingRequest(aircraft, null, null, null, true),
            };
        }
    }
}

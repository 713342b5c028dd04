/*
 * Provides the Cancel entry for the pilot's submenus. Its OnSubMenuExpand sets every submenu
 * visibility flag listed there to false. It also clears the pending choices tied to those
 * submenus, such as requested VRP names, departure direction and stage, and flight service type.
 * The US subclass adds no members and behaves the same.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Cancel option that returns to main submenu (for pilot options)
    /// </summary>
    public class VFR_CancelSubMenuAction : VFRPlayerAction
    {
        /// <summary>
        /// The class does not override ReturnRequest; its work is done in OnSubMenuExpand.
        /// </summary>
        public VFR_CancelSubMenuAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Cancel";
            // A fixed priority of 99, unlike the caller-supplied priorities of the submenu
            // entries.
            priority = 99;
            isSubMenuExpander = true;
            isExclusiveSubMenu = true;
            showAction = true;
            // Shown as a plain entry without the submenu glyph, even though it is marked as an
            // expander.
            showSubMenuGlyph = false;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase("Cancel.", "Cancel.")
            };

            // The keywords include "disregard" and both spellings of never mind.
            ParseEvaluator evalElement = new ParseEvaluator();
            evalElement.keywords.Add(new ParseKeyword("cancel", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("nevermind", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("never mind", KeywordParseRule.Exact, "", ""));
            evalElement.keywords.Add(new ParseKeyword("disregard", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(evalElement);
        }

        public override void OnSubMenuExpand()
        {
            // Close any open submenus
            aircraft.AircraftStateFlags.showCircuitIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showStartupIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showTaxiIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showFfDepartureDirectionSubMenu = false;
            aircraft.AircraftStateFlags.showUsAirborneDepartureMenu = false;
            // usAirborneDepartureWantsFF is cleared together with its menu flag.
            aircraft.AircraftStateFlags.usAirborneDepartureWantsFF = false;
            aircraft.AircraftStateFlags.showIntersectionIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showArrivalIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showChangeIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showJoinIntentionSubMenu = false;
            aircraft.AircraftStateFlags.showRunwayChangeSubMenu = false;
            aircraft.AircraftStateFlags.showFlightServiceSubMenu = false;
            // Pending selections are reset to their empty values: None for the enums, null for the
            // departure direction and VRP, and empty strings for the VRP names.
            aircraft.AircraftStateFlags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;
            aircraft.AircraftStateFlags.vfrDepartureMenuStage = AircraftStateFlags.VfrDepartureMenuStage.None;
            aircraft.AircraftStateFlags.requestedVfrDepartureDirection = null;
            aircraft.AircraftStateFlags.requestedVfrDepartureVrp = null;
            aircraft.AircraftStateFlags.showRequestJoinSubMenu = false;
            aircraft.AircraftStateFlags.requestedJoinVrpName = string.Empty;
            aircraft.AircraftStateFlags.showTransitVrpSubMenu = false;
            aircraft.AircraftStateFlags.showTransitChangeVrpSubMenu = false;
            aircraft.AircraftStateFlags.showClearOfRunwaySubMenu = false;
            aircraft.AircraftStateFlags.transitChosenEntryVrpName = string.Empty;
            aircraft.AircraftStateFlags.transitChosenExitVrpName = string.Empty;
            aircraft.AircraftStateFlags.showLeaveZoneVrpMenu = false;
            aircraft.AircraftStateFlags.showLeaveZoneCompassMenu = false;
            aircraft.AircraftStateFlags.showChangingFrequencySubMenu = false;
            aircraft.AircraftStateFlags.showAltitudeChangeSubMenu = false;
            aircraft.AircraftStateFlags.showUnicomDepartSubMenu = false;
            aircraft.AircraftStateFlags.showUnicomTaxiSubMenu = false;
            // -1 is the value written here to reset the unicom pattern submenu call.
            aircraft.AircraftStateFlags.unicomPatternSubMenuCall = -1;
        }
    }

    /// <summary>
    /// Cancel option for the players main sub menu on US stations.
    /// </summary>
    public class US_VFR_CancelSubMenuAction : VFR_CancelSubMenuAction
    {
        /// <summary>
        /// Adds nothing to the base class, so a US station gets the same label, keywords and reset.
        /// </summary>
        public US_VFR_CancelSubMenuAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
        }
    }
}

/*
 * Mode switch shown when the departure airport has VRPs. Each instance is an exclusive expander
 * whose only effect on expansion is to move vfrDepartureMenuStage to VRPList or DirectionList.
 * VFR_DepartureVrpAction or VFR_DepartureDirectionAction entries then complete the request.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // First step of the chained VFR departure menu: picks whether the departure
    // is chosen by VRP or by direction. It only swaps which child group is
    // visible.
    public class VFR_DepartureModeAction : VFRPlayerAction
    {
        public enum Mode { ByVrp, ByDirection }

        readonly Mode mode;

        public VFR_DepartureModeAction(Aircraft aircraft, CommonData commonData, Mode mode, int actionPriority) : base(aircraft, commonData)
        {
            this.mode = mode;

            // The label also serves as the transmission, so changing it changes what is displayed
            // and spoken.
            actionName = mode == Mode.ByVrp ? "Departure: By VRP" : "Departure: By Direction";
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true;
            isExclusiveSubMenu = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(actionName + ".", actionName + ".")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();

            // "vrp" and "reporting point" select the VRP branch; the direction branch has only
            // "direction" as a keyword.
            if (mode == Mode.ByVrp)
            {
                parseEvaluator.keywords.Add(new ParseKeyword("vrp", KeywordParseRule.Exact));
                parseEvaluator.keywords.Add(new ParseKeyword("reporting point", KeywordParseRule.Exact));
            }
            else
            {
                parseEvaluator.keywords.Add(new ParseKeyword("direction", KeywordParseRule.Exact));
            }

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override void OnSubMenuExpand()
        {
            // ModeChoice gives way to the chosen list; VFR_DepartureModeAction itself writes no
            // departure choice.
            aircraft.AircraftStateFlags.vfrDepartureMenuStage = mode == Mode.ByVrp ? AircraftStateFlags.VfrDepartureMenuStage.VRPList : AircraftStateFlags.VfrDepartureMenuStage.DirectionList;
        }
    }
}

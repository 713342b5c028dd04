/*
 * Approves a new visual reporting point for entering or leaving the control zone. GenerateScript
 * writes the new point's name and coordinates into the aircraft's entry or exit flags at once,
 * before any readback has happened. It then builds the instruction, an info box item and a
 * readback whose keywords come from the point's name. Completion only refreshes the controller's
 * actions.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>VFR zone transit: approve a different VRP for entry or exit.</summary>
    public class VFR_TransitChangeVrpScript : ScriptGenerator
    {
        private readonly AirportVRP vrp;
        /// <summary>
        /// True replaces the entry point and false the exit point; this choice also sets the verb,
        /// the report wording and the info box label.
        /// </summary>
        private readonly bool isEntry;

        public VFR_TransitChangeVrpScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            AirportVRP vrp,
            bool isEntry)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.vrp = vrp;
            this.isEntry = isEntry;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            string apName = ControllerAI.Airport != null
                ? ControllerAI.Airport.name
                : "the";

            if (isEntry)
            {
                flags.transitVrpEntryName = vrp.DisplayName;
                flags.transitVrpEntryLat = vrp.VRP.latitude;
                flags.transitVrpEntryLon = vrp.VRP.longitude;
                // The matching reported flag is reset together with the new point, so a report
                // made at the replaced point is no longer recorded.
                flags.hasReportedTransitEntry = false;
            }
            else
            {
                flags.transitVrpExitName = vrp.DisplayName;
                flags.transitVrpExitLat = vrp.VRP.latitude;
                flags.transitVrpExitLon = vrp.VRP.longitude;
                flags.hasReportedTransitExit = false;
            }

            string verb = isEntry ? "enter" : "leave";
            // Report wording is appended only when transit reports are required. For example,
            // entry at "Alpha Bridge" gives ", report entering the zone at Alpha Bridge"; when
            // reports are not required, the note is empty.
            string reportNote = flags.transitReportsRequired
                ? (isEntry
                    ? ", report entering the zone at " + vrp.DisplayName
                    : ", report leaving the zone at " + vrp.DisplayName)
                : string.Empty;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", " + verb + " the " + apName + " control zone via the " + vrp.DisplayName + " VRP" + reportNote + ".",
                callsignSpoken + ", " + verb + " the " + apName + " control zone via the " + vrp.DisplayName + " VRP" + reportNote + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", approved, " + verb + " via the " + vrp.DisplayName + " VRP" + reportNote + ".",
                callsignSpoken + ", approved, " + verb + " via the " + vrp.DisplayName + " VRP" + reportNote + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem(
                isEntry ? "Entry VRP" : "Exit VRP",
                vrp.DisplayName);
            atcComm.infoBoxItemData.additive = true;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(
                TargetAircraft,
                ControllerAI.CommonData,
                "Readback",
                true,
                (isEntry ? "Enter" : "Leave") + " via the " + vrp.DisplayName + " VRP, " + callsignText + ".",
                (isEntry ? "Enter" : "Leave") + " via the " + vrp.DisplayName + " VRP, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Each space-separated word of the display name becomes a lowercased exact keyword.
            // Empty pieces from doubled or edge spaces are skipped, so "Alpha  Bridge" yields
            // "alpha" and "bridge".
            string[] vrpWords = vrp.DisplayName.Split(' ');
            foreach (string word in vrpWords)
            {
                if (!string.IsNullOrEmpty(word))
                {
                    evaluator.NewKeyword(word.ToLowerInvariant(), KeywordParseRule.Exact);
                }
            }
            evaluator.atcResponse.NewPhrase(
                "confirm the " + vrp.DisplayName + " VRP",
                "confirm the " + vrp.DisplayName + " VRP");

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

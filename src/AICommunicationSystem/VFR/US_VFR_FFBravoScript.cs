/*
 * Generates flight-following instructions about a named Class Bravo in one of four modes. Each
 * mode produces one ATC transmission, matching info-box items and one pilot readback with its own
 * evaluation rule. ClearedThrough and RemainBelow carry an altitude restriction and require it in
 * the readback. RemainOutside requires the word "outside", and Leaving accepts any reply. Mode,
 * Bravo name and restriction are fixed at construction, and completion refreshes the controller's
 * actions for the aircraft.
 */
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US flight-following instructions about Class Bravo airspace: cleared through at/below
    /// an altitude, remain outside, remain at or below an altitude clear of the Bravo,
    /// and leaving Bravo (flight following continues).
    /// </summary>
    public class US_VFR_FFBravoScript : ScriptGenerator
    {
        public enum Mode { ClearedThrough, RemainOutside, RemainBelow, Leaving }

        readonly Mode mode;
        readonly string bravoName;
        /// <summary>
        /// Altitude in feet, read only by ClearedThrough and RemainBelow, so the default of 0 does
        /// not affect the other two modes.
        /// </summary>
        readonly int restrictionFt;

        public US_VFR_FFBravoScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
                                    Mode mode, string bravoName, int restrictionFt = 0)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.mode = mode;
            this.bravoName = bravoName;
            this.restrictionFt = restrictionFt;
        }

        public override Script GenerateScript()
        {
            CommonData cd = this.ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // Example: restrictionFt 4500 gives "maintain VFR at or below 4500" in text, the
            // NumberToWords form in speech, and "4500 ft" in the info box.
            if (mode == Mode.ClearedThrough)
            {
                string vfrAltSpoken = StringUtilities.NumberToWords(restrictionFt);
                atcComm = script.NewAtcCommunication(false);
                // Two phrase variants go on the same transmission and differ only in "Bravo
                // airspace" versus "Class Bravo".
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, cleared through the {bravoName} Bravo airspace, maintain VFR at or below {restrictionFt}.",
                    $"{callsignSpoken}, cleared through the {bravoName} Bravo airspace, maintain VFR at or below {vfrAltSpoken}.");
                // Alternate wording with "Class Bravo".
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, cleared through the {bravoName} Class Bravo, maintain VFR at or below {restrictionFt}.",
                    $"{callsignSpoken}, cleared through the {bravoName} Class Bravo, maintain VFR at or below {vfrAltSpoken}.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", $"Cleared through<br>{bravoName} Bravo");
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"VFR at or below<br>{restrictionFt} ft");

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, cd, "Readback", true,
                    $"Cleared through the {bravoName} Bravo, VFR at or below {restrictionFt}, {callsignText}.",
                    $"Cleared through the {bravoName} Bravo, VFR at or below {vfrAltSpoken}, {callsignSpoken}.");
                // Join rule with two keywords: the readback must contain "bravo" and the exact
                // restriction number, while the other modes use Standalone with one keyword or
                // none.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("bravo", KeywordParseRule.Exact);
                evaluator.NewKeyword($"{restrictionFt}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"readback cleared through the Bravo, at or below {restrictionFt}",
                    $"readback cleared through the Bravo, at or below {vfrAltSpoken}");
            }
            else if (mode == Mode.RemainBelow)
            {
                string vfrAltSpokenRB = StringUtilities.NumberToWords(restrictionFt);
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, maintain VFR at or below {restrictionFt}, remain clear of the {bravoName} Bravo airspace.",
                    $"{callsignSpoken}, maintain VFR at or below {vfrAltSpokenRB}, remain clear of the {bravoName} Bravo airspace.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", $"Remain clear of<br>{bravoName} Bravo");
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"VFR at or below<br>{restrictionFt} ft");

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, cd, "Readback", true,
                    $"At or below {restrictionFt}, remaining clear of the Bravo, {callsignText}.",
                    $"At or below {vfrAltSpokenRB}, remaining clear of the Bravo, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // Only the altitude is checked here, not any mention of the Bravo.
                evaluator.NewKeyword($"{restrictionFt}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"readback at or below {restrictionFt}", $"readback at or below {vfrAltSpokenRB}");
            }
            else if (mode == Mode.RemainOutside)
            {
                // This mode carries no altitude, so only the airspace item goes in the info box.
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, remain outside the {bravoName} Bravo airspace.",
                    $"{callsignSpoken}, remain outside the {bravoName} Bravo airspace.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", $"Remain outside<br>{bravoName} Bravo");

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, cd, "Readback", true,
                    $"Remaining outside the Bravo, {callsignText}.",
                    $"Remaining outside the Bravo, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // The keyword is the word "outside", and the evaluator's phrase asks the pilot to
                // confirm remaining outside.
                evaluator.NewKeyword("outside", KeywordParseRule.Exact);
                evaluator.atcResponse.NewPhrase("confirm remaining outside the Bravo", "confirm remaining outside the Bravo");
            }
            else // Leaving
            {
                // Leaving keeps flight following, so the info box shows the service rather than an
                // airspace item.
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, leaving the {bravoName} Bravo airspace, resume own navigation, maintain VFR.",
                    $"{callsignSpoken}, leaving the {bravoName} Bravo airspace, resume own navigation, maintain VFR.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Service", "Flight Following");

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, cd, "Readback", true,
                    $"Resume own navigation, {callsignText}.", $"Resume own navigation, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // Any reply passes; the readback text is only a sample wording.
                evaluator.passOnAnyResponse = true;
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            // Runs once the exchange finishes, for every mode alike.
            this.ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

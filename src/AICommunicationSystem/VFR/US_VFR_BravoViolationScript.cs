/*
 * Generates the controller's reaction to a VFR aircraft and a Class Bravo in one of two modes.
 * ClearOf tells the pilot they are clear and accepts any reply. Violation states the unauthorised
 * entry and gives an exit instruction, either a descent to an altitude or a turn to a magnetic
 * heading. It then requires a readback containing that number. On completion the controller
 * refreshes its available actions for the aircraft.
 */
using System.Text.Json;
using Newtonsoft.Json;
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_BravoViolationScript : ScriptGenerator
    {
        public enum Mode { Violation, ClearOf }

        /// <summary>
        /// descendTargetFt is read only when useDescend is true; headingMagnetic and turnLeft only
        /// when it is false.
        /// </summary>
        readonly Mode mode;
        readonly string bravoName;
        readonly bool useDescend;     // when true, uses "descend and maintain VFR at or below X"
        readonly int descendTargetFt; // the altitude for the descend clearance
        readonly int headingMagnetic;
        readonly bool turnLeft;

        public US_VFR_BravoViolationScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
                                           Mode mode, string bravoName,
                                           bool useDescend = false, int descendTargetFt = 0,
                                           int headingMagnetic = 0, bool turnLeft = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.mode = mode;
            this.bravoName = bravoName;
            this.useDescend = useDescend;
            this.descendTargetFt = descendTargetFt;
            this.headingMagnetic = headingMagnetic;
            this.turnLeft = turnLeft;
        }

        public override Script GenerateScript()
        {
            CommonData cd = this.ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // ClearOf returns early and ignores all exit-instruction fields.
            if (mode == Mode.ClearOf)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, you are clear of the {bravoName} Bravo airspace, remain clear, maintain VFR.",
                    $"{callsignSpoken}, you are clear of the {bravoName} Bravo airspace, remain clear, maintain VFR.");
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, cd, "Readback", true,
                    $"Remaining clear of the Bravo, {callsignText}.",
                    $"Remaining clear of the Bravo, {callsignSpoken}.");
                // The readback is not checked: any response passes.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.passOnAnyResponse = true;
                return script;
            }

            // Format "000" pads to three digits, e.g. 90 becomes "090"; the heading stays as
            // digits in the spoken text as well.
            string hdg  = headingMagnetic.ToString("000");
            string dir  = turnLeft ? "left" : "right";
            string moveTxt = useDescend
                ? $"descend and maintain VFR at or below {descendTargetFt} to exit the Bravo"
                : $"turn {dir} heading {hdg} to exit the Bravo";
            string moveSpk = useDescend
                ? $"descend and maintain VFR at or below {StringUtilities.NumberToWords(descendTargetFt)} to exit the Bravo"
                : $"turn {dir} heading {hdg} to exit the Bravo";

            atcComm = script.NewAtcCommunication(false);
            // Only the display text capitalises the instruction's first letter after the sentence
            // break; the spoken form uses it as written.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, you have entered the {bravoName} Bravo airspace without a clearance. " +
                StringUtilities.CapitalizeFirstInSentence(moveTxt) + ".",
                $"{callsignSpoken}, you have entered the {bravoName} Bravo airspace without a clearance. " +
                moveSpk + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", $"BRAVO VIOLATION<br>{bravoName}");
            // The info-box label is "Descend", "Left" or "Right", with the altitude or the padded
            // heading as its value.
            atcComm.infoBoxItemData.NewInfoBoxItem(useDescend ? "Descend" : (turnLeft ? "Left" : "Right"),
                useDescend ? $"At or below<br>{descendTargetFt} ft" : hdg);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // Turn readbacks capitalise the direction, e.g. "Left heading 090, <callsign>."
            string moveRead = useDescend
                ? $"Descending, at or below {descendTargetFt}, {callsignText}."
                : StringUtilities.CapitalizeFirstLetterInAllWords(dir) + $" heading {hdg}, {callsignText}.";
            string moveReadSpk = useDescend
                ? $"Descending, at or below {StringUtilities.NumberToWords(descendTargetFt)}, {callsignSpoken}."
                : $"{dir} heading {hdg}, {callsignSpoken}.";
            action = pilotComm.NewAction(TargetAircraft, cd, "Readback", true, moveRead, moveReadSpk);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // The required keyword is the descent altitude or the padded heading string, matching
            // the number given in the instruction.
            if (useDescend)
                evaluator.NewKeyword($"{descendTargetFt}", KeywordParseRule.NumericExact);
            else
                evaluator.NewKeyword($"{hdg}", KeywordParseRule.NumericExact);
            // The evaluator's ATC phrase names the item expected in the readback, spoken as words
            // for altitude and as digits for heading.
            evaluator.atcResponse.NewPhrase(
                useDescend ? $"readback altitude {descendTargetFt}" : $"readback heading {hdg}",
                useDescend ? $"readback altitude {StringUtilities.NumberToWords(descendTargetFt)}" : $"readback heading {hdg}");

            return script;
        }

        public override void OnScriptComplete()
        {
            this.ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

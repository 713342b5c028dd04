/*
 * Builds a 'cleared direct' instruction to a fix, both as a voice radio script and as a CPDLC text
 * message, with several possible pilot readbacks. The fix and an optional altitude phrase arrive
 * ready-made from the caller. excludeSayingFix cuts the spoken instruction down to 'resume own
 * navigation', while the info box and the CPDLC message still carry the fix. Which pilot readbacks
 * are offered depends on whether the controller reports its comms as busy at the moment the script
 * is generated.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class ClearedDirectScript : ScriptGenerator
    {
        private TextSpeakPhrase tsFix;
        /// <summary>
        /// Appended straight after the fix with no separator, so any leading space or comma must
        /// come with the phrase itself.
        /// </summary>
        private TextSpeakPhrase tsAlt;
        private bool excludeSayingFix;

        public ClearedDirectScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            TextSpeakPhrase tsFix,
            TextSpeakPhrase tsAlt,
            bool excludeSayingFix) // gold/nasa mode: at times drops saying fix name and just says "resume own navigation" but fix is still set.   
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.tsFix = tsFix;
            this.tsAlt = tsAlt;
            this.excludeSayingFix = excludeSayingFix;
        }

        public override CPDLCScript GenerateCpdlcScript()
        {
            CPDLCScript cpdlcTransmission = new();

            // The message names the fix in capitals and is sent with response type R whatever
            // excludeSayingFix holds.
            cpdlcTransmission.AddCPDLCMessageToScript("CLEARED DIRECT " + tsFix.text.ToUpper(), CPDLCSystem.CPDLCHeader.ResponseRequired.R);
            return cpdlcTransmission;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script commScript = new(OnScriptComplete);

            atcComm = commScript.NewAtcCommunication(false);

            // When set, neither the fix nor the altitude is spoken; only the 'resume own
            // navigation' call goes out.
            if (excludeSayingFix)
            {
                atcComm.transmission.NewPhrase(callsignText + ", resume own navigation.",
                    callsignSpoken + ", resume own navigation.");
            }
            else
            {
                atcComm.transmission.NewPhrase(callsignText + ", cleared direct " + tsFix.text + tsAlt.text + ". Resume own navigation.",
                    callsignSpoken + ", cleared direct " + tsFix.speak + tsAlt.speak + ". Resume own navigation.");
            }
            // Added in both branches, so the fix shows here even when the spoken instruction
            // leaves it out.
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", tsFix.text);


            pilotComm = commScript.NewPilotCommunication(false);

            action = pilotComm.NewAction(TargetAircraft,
                commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);

            // When comms are not busy, the pilot gets full readbacks that repeat the fix and
            // altitude. When they are busy, only a short 'resume own nav' form is offered, which
            // also drops the altitude.
            if (!ControllerAI.AreCommsBusy())
            {
                if (excludeSayingFix)
                {
                    action.transmission.NewPhrase("Roger, resume own navigation, " + callsignText + ".", 
                        "Roger, resume own navigation, " + callsignSpoken + ".");
                }
                else
                {
                    // Each NewPhrase call adds one more readback wording for the same action.
                    action.transmission.NewPhrase(
                        "Cleared direct " + tsFix.text + tsAlt.text + ". Resume own navigation, " + callsignText + ".",
                        "Cleared direct " + tsFix.speak + tsAlt.speak + ". Resume own navigation, " + callsignSpoken + ".");
                    action.transmission.NewPhrase(
                        "Roger, we'll head direct " + tsFix.text + tsAlt.text + " then resume own navigation, " + callsignText + ", thanks.",
                        "Roger, we'll head direct " + tsFix.speak + tsAlt.speak + " then resume own navigation " + callsignSpoken + ", thanks.");
                    action.transmission.NewPhrase(
                        "Wilco, heading direct " + tsFix.text + tsAlt.text + " then resume own navigation, " + callsignText + ", thanks.",
                        "Roger, heading direct " + tsFix.speak + tsAlt.speak + " then resume own navigation " + callsignSpoken + ", thanks.");
                }
            }
            else
            {
                if (excludeSayingFix)
                {
                    action.transmission.NewPhrase("Resume own nav, " + callsignText + ".", 
                        "Resume own nav, " + callsignSpoken + ".");
                }
                else
                {
                    action.transmission.NewPhrase("Direct " + tsFix.text + ", resume own nav, " + callsignText + ".",
                        "Direct " + tsFix.speak + ", resume own nav, " + callsignSpoken + ".");
                }
            }

            // Direct <fix name> entry hook to set the waypoint path
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            // The readback is matched on the separate words 'cleared', 'direct' and 'resume'; the
            // 'Negative' response repeats only the fix, not the altitude.
            evaluator.NewKeyword("cleared");
            evaluator.NewKeyword("direct");
            evaluator.NewKeyword("resume");
            evaluator.atcResponse.NewPhrase("Negative, cleared direct " + tsFix.text + ".", 
                "Negative, cleared direct " + tsFix.speak + ".");

            return commScript;
        }
    }
}

/*
 * Builds the scripted radio exchanges that take an arriving aircraft from choosing parking to a
 * taxi clearance. TaxiToGateQueryScript has ATC ask for a parking choice, or reject the one given.
 * It offers the pilot one "any/allocated" action plus one action per distinct gate of the matching
 * type. The "any" answer pushes TaxiToGateInstructionFinal, or the VFR ramp script, and a named
 * gate pushes TaxiToGateEvaluatorScript. TaxiToGateInstructionFinal reads the assigned gate from
 * the aircraft's state flags, computes an incoming taxi route and issues the clearance with a
 * readback check, handing over to TaxiToGateNoAvailable when no gate is assigned.
 * TaxiToGateNoAvailable clears the aircraft to taxi at pilot's discretion, after a callsign check
 * for an unverified player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pathing;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Produces the ATC prompt about parking and the pilot's menu of answers; the ATC wording
    /// depends on the state flags, while the pilot menu is built the same way in every branch.
    /// </summary>
    public class TaxiToGateQueryScript : ScriptGenerator
    {
        /// <summary>
        /// Chooses, in the default branch only, between the opening request for parking and the
        /// "say again number" prompt.
        /// </summary>
        private bool firstTime;
        /// <summary>
        /// Under VFR the spoken type is always "ramp", only Ramp-type parking is listed, and the
        /// "any" answer pushes VFR_AssignRampAndTaxiScript instead of TaxiToGateInstructionFinal.
        /// </summary>
        private bool vfrRampOnly;

        public TaxiToGateQueryScript(Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy, bool firstTime, bool vfrRampOnly = false) : base(targetAircraft, controllerAI, isProxy)
        {
            this.firstTime = firstTime;
            this.vfrRampOnly = vfrRampOnly;
        }

        /// <summary>
        /// ATC branches are checked in priority order: a gate name flagged as nonexistent, then an
        /// unsuitable assigned gate, then the normal prompt. The pilot actions and the start
        /// evaluator are appended afterwards in every case.
        /// </summary>
        public override Script GenerateScript()
        {
            // The completion callback is the base OnScriptComplete, because this class does not
            // override it.
            Script output = new Script(OnScriptComplete);
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            // This can be null. The spoken type then falls back to "ramp", and the non-VFR gate
            // lookup below falls back to the Ramp type as well.
            GateDetails optimalGate = flags.assignedGate;

            // Determine airport logic
            Airport airport = (ControllerAI.IsCenter) ?
                              TargetAircraft.ReturnClosestAirport() :
                              ControllerAI.Airport;
            // A center controller has no airport of its own, so it uses the airport closest to the
            // aircraft. The same rule picks the airport whose gate controller is queried further
            // down.
            string verbalAirportName = WordConverter.FormatAirportName(airport.name);

            // Determine VFR or standard logic
            string gateTypeSpoken = (vfrRampOnly || optimalGate == null)
                ? "ramp"
                : TaxiToGateEvaluatorScript.ReturnGateTypeSpoken(optimalGate);

            // A non-empty gateDoesNotExist wins over unapplicableGate when both are set.
            if (!string.IsNullOrEmpty(flags.gateDoesNotExist))
            {
                string gateDoesNotExist = StringUtilities.CapitalizeFirstInSentence(flags.gateDoesNotExist);
                string numberOnly = StringUtilities.ReturnNumbersInString(gateDoesNotExist); // e.g. "A 2" or "2" or "F 15"
                string lettersOnly = StringUtilities.ReturnStringWithoutNumbers(gateDoesNotExist); // e.g. "A", "", "F"

                // Attempt to parse which type the user was referring to
                // e.g. "Cargo Ramp", "Cargo", "Ramp", etc.
                // Fallback to "Gate" if you can't figure it out
                string GateType = "Gate";
                // "Cargo Ramp" must be tested first because any string containing it also contains
                // "Cargo" and "Ramp". Checked the other way round, "cargo ramp" would stop at
                // "Cargo". The test runs on lettersOnly before TrimGateName is applied to it.
                if (lettersOnly.Contains("Cargo Ramp", StringComparison.OrdinalIgnoreCase))
                    GateType = "Cargo Ramp";
                else if (lettersOnly.Contains("Cargo", StringComparison.OrdinalIgnoreCase))
                    GateType = "Cargo";
                else if (lettersOnly.Contains("Ramp", StringComparison.OrdinalIgnoreCase))
                    GateType = "Ramp";

                gateDoesNotExist = StringUtilities.TrimGateName(gateDoesNotExist);
                lettersOnly = StringUtilities.TrimGateName(lettersOnly);

                // Spell out the letters phonetically after the number
                var spokenBuilder = new StringBuilder();
                // The spoken form is the number, then one phonetic word per remaining letter. If
                // lettersOnly is empty after trimming, the spoken form is the number alone; with
                // two letters, two words are appended, each preceded by a space.
                spokenBuilder.Append(numberOnly);
                // Every character of the trimmed letter string is passed to ConvertToPhonetic,
                // including any spaces that remain in it.
                for (int i = 0; i < lettersOnly.Length; i++)
                {
                    string phoneme = StringUtilities.ConvertToPhonetic(lettersOnly[i]);
                    spokenBuilder.Append(" ").Append(phoneme);
                }

                string spokenNumber = spokenBuilder.ToString();

                // In each phrase the written text uses the trimmed name as the user gave it, and
                // the spoken text uses the number-plus-phonetic form built above.
                atcComm = output.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {GateType} {gateDoesNotExist} does not exist at this airport or may not be available in this scenery. Please select another.",
                    $"{callsignSpoken}, {GateType} {spokenNumber} does not exist at this airport. Please select another.");

                atcComm.transmission.NewPhrase(
                    $"{callsignText}, unfortunately, {GateType} {gateDoesNotExist} isn't available at this airport. Please choose another.",
                    $"{callsignSpoken}, unfortunately, {GateType} {spokenNumber}  isn't available at this airport. Please choose another.");

                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {GateType} {gateDoesNotExist} doesn't exist at {verbalAirportName}. Please select another.",
                    $"{callsignSpoken}, {GateType} {spokenNumber} doesn't exist at {verbalAirportName}. Please select another.");

                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {GateType} {gateDoesNotExist} doesn't exist at {verbalAirportName}. Would you like to select another?",
                    $"{callsignSpoken}, {GateType} {spokenNumber} doesn't exist at {verbalAirportName}. Would you like to select another?"
                );
            }
            else if (flags.unapplicableGate != null)
            {
                // unapplicableGate path
                TextSpeakPhrase unapplicableGateName = flags.unapplicableGate.TextSpeakGateName;
                // The gate's own text/speak name pair feeds both halves of each phrase, so no
                // phonetic building is needed here.
                atcComm = output.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, unfortunately, {unapplicableGateName.text} isn't suitable for your aircraft. Please select a different one, or I can choose one for you.",
                    $"{callsignSpoken}, unfortunately, {unapplicableGateName.speak} isn't suitable for your aircraft. Please select a different one, or I can choose one for you.");

                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {unapplicableGateName.text} is not suitable for your aircraft. Would you like to select another or I can pick one for you?",
                    $"{callsignSpoken}, {unapplicableGateName.speak} is not suitable for your aircraft. Would you like to select another or I can pick one for you?");

                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {unapplicableGateName.text} isn't suitable for your aircraft. Please select a different one, or I can choose one for you.",
                    $"{callsignSpoken}, {unapplicableGateName.speak} isn't suitable for your aircraft. Please select a different one, or I can choose one for you.");
            }
            else
            {
                // default path (including VFR)
                if (firstTime)
                {
                    // First contact: ask for preferred parking (VFR) or welcome and ask for parking
                    atcComm = output.NewAtcCommunication(false);
                    // The VFR opening asks only for a preferred ramp; the IFR opening welcomes the
                    // aircraft by airport name and offers an assignment.
                    if (vfrRampOnly)
                    {
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, roger, say preferred parking.",
                            $"{callsignSpoken}, roger, say preferred parking.");
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, roger, advise preferred ramp.",
                            $"{callsignSpoken}, roger, advise preferred ramp.");
                    }
                    else
                    {
                        atcComm.transmission.NewPhrase(
                            $"{callsignText}, welcome to {verbalAirportName}, say parking or advise if need assignment.",
                            $"{callsignSpoken}, welcome to {verbalAirportName}, say parking or advise if need assignment.");
                    }
                }
                else
                {
                    // Otherwise "say again {gateTypeSpoken} number"
                    atcComm = output.NewAtcCommunication(false);
                    // Reached on later passes; gateTypeSpoken is the type of the assigned gate, or
                    // "ramp" under VFR or when no gate is assigned.
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, say again {gateTypeSpoken} number.",
                        $"{callsignSpoken}, say again  {gateTypeSpoken} number.");
                }
            }

            // Pilot options

            // 1st pilot communication: "Any Gate"/"Allocated Gate" or "Any Ramp"/"Allocated Ramp"
            pilotComm = output.NewPilotCommunication(false);
            this.pilotComm.suppressAutoRespond = true;
            this.pilotComm.passAndCacheIfNoActionsFound = true;
            this.pilotComm.lastCommRepeatTime = 30;

            // Menu label, for example "Allocated Gate" when realWorldGate is set and the type is
            // "gate". Under VFR the label is always "Any Ramp", while the phrases below still read
            // realWorldGate.
            string actionText = (vfrRampOnly
                ? "Any Ramp"
                : ((flags.realWorldGate ? "Allocated" : "Any") + " " + StringUtilities.CapitalizeFirstLetterInAllWords(gateTypeSpoken)));

            // This first action is the answer that leaves the choice of parking to ATC.
            action = pilotComm.NewAction(TargetAircraft, commonData, actionText);

            action.transmission.NewPhrase(
                $"We'll take {(flags.realWorldGate ? "allocated" : "any")} {gateTypeSpoken} please, {callsignText}.",
                $"We'll take {(flags.realWorldGate ? "allocated" : "any")} {gateTypeSpoken} please, {callsignSpoken}.");
            action.transmission.NewPhrase(
                $"{(flags.realWorldGate ? "Allocated" : "Any")} {gateTypeSpoken} is fine, {callsignText}.",
                $"{(flags.realWorldGate ? "Allocated" : "Any")} {gateTypeSpoken} is fine, {callsignSpoken}.");

            // Evaluator for "Any" or "Allocated"
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Every keyword below, whether any, allocated, company or a no-preference form, is an
            // exact match leading to this one action. The wording does not change which script is
            // pushed.
            evaluator.NewKeyword("any", KeywordParseRule.Exact);
            evaluator.NewKeyword("any gate", KeywordParseRule.Exact);
            evaluator.NewKeyword("any ramp", KeywordParseRule.Exact);
            evaluator.NewKeyword("any parking", KeywordParseRule.Exact);
            evaluator.NewKeyword("any dock", KeywordParseRule.Exact);
            evaluator.NewKeyword("any cargo", KeywordParseRule.Exact);

            evaluator.NewKeyword("allocated", KeywordParseRule.Exact);
            evaluator.NewKeyword("allocated gate", KeywordParseRule.Exact);
            evaluator.NewKeyword("allocated ramp", KeywordParseRule.Exact);
            evaluator.NewKeyword("allocated parking", KeywordParseRule.Exact);
            evaluator.NewKeyword("allocated dock", KeywordParseRule.Exact);
            evaluator.NewKeyword("allocated cargo", KeywordParseRule.Exact);

            evaluator.NewKeyword("company", KeywordParseRule.Exact);
            evaluator.NewKeyword("company gate", KeywordParseRule.Exact);
            evaluator.NewKeyword("company ramp", KeywordParseRule.Exact);
            evaluator.NewKeyword("company parking", KeywordParseRule.Exact);
            evaluator.NewKeyword("company dock", KeywordParseRule.Exact);
            evaluator.NewKeyword("company cargo", KeywordParseRule.Exact);

            evaluator.NewKeyword("you pick", KeywordParseRule.Exact);
            evaluator.NewKeyword("no preference", KeywordParseRule.Exact);
            evaluator.NewKeyword("I don't care", KeywordParseRule.Exact);
            evaluator.NewKeyword("I no not care", KeywordParseRule.Exact);
            evaluator.NewKeyword("you can pick", KeywordParseRule.Exact);
            evaluator.NewKeyword("you can pick", KeywordParseRule.Exact);
            evaluator.NewKeyword("you go ahead and pick", KeywordParseRule.Exact);
            evaluator.NewKeyword("you can go ahead and pick", KeywordParseRule.Exact);
            evaluator.NewKeyword("select one for me", KeywordParseRule.Exact);

            // On a match the choice is handed on: VFR goes to the ramp assignment script, IFR to
            // the final taxi instruction with isFirst false, so no welcome is repeated.
            if (vfrRampOnly)
                action.pushScriptOnSuccess = new VFR.VFR_AssignRampAndTaxiScript(TargetAircraft, ControllerAI, IsProxy);
            else
                action.pushScriptOnSuccess = new TaxiToGateInstructionFinal(TargetAircraft, ControllerAI, IsProxy, false);

            List<GateDetails> applicableGatesByType;

            // We gather all the gates that match, e.g. "Gate" or "Ramp" or "Cargo"
            if (vfrRampOnly)
            {
                // VFR looks up only Ramp-type parking for this aircraft. Otherwise the lookup uses
                // the assigned gate's type (Ramp when none is assigned) with the extra true argument.
                applicableGatesByType = airport.airportInstance.GateController.ReturnAllGatesByType(GateDetails.GateType.Ramp, TargetAircraft);
            }
            else
            {
                applicableGatesByType = airport.airportInstance.GateController.ReturnAllGatesByType(
                    (optimalGate != null) ? optimalGate.gateType : GateDetails.GateType.Ramp, TargetAircraft, true);
            }

            
            // Ordering by the internal name string gives the menu a stable order. The comparison
            // is of text, not numbers, so "10" sorts before "2".
            applicableGatesByType = applicableGatesByType.OrderBy(x => x.GateNameNumberInternal).ToList();

            // Step 1: Create a HashSet to track combinations that have already been added
            HashSet<string> addedGateCombinations = new HashSet<string>();

            // Internal names can repeat. Only the first gate with a given name, in sorted order,
            // gets an action; later duplicates are dropped.
            foreach (GateDetails gate in applicableGatesByType)
            {
                // Step 2: Add gate as long as their internal name hasn't appeared before
                if (!addedGateCombinations.Contains(gate.GateNameNumberInternal))
                {
                    addedGateCombinations.Add(gate.GateNameNumberInternal);

                    TextSpeakPhrase gateTextSpeak = gate.TextSpeakGateName;

                    string actionText2 = gateTextSpeak.text;

                    // Each gate becomes its own action labelled with the gate's written name. The
                    // request phrases pair that name with its spoken form.
                    action = pilotComm.NewAction(TargetAircraft, commonData,
                        actionText2, true,
                        $"Request {actionText2}, {callsignText}.",
                        $"Request {gateTextSpeak.speak}, {callsignSpoken}.");

                    action.cacheTranscription = true;

                    // Registers the patterns "X", "XX" and "XXX" under NumericFormat, plus the
                    // exact words gate, ramp and cargo. If these don't match, the evaluator's ATC
                    // response is the "say again number" prompt.
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone); 
                    evaluator.NewKeyword("X", KeywordParseRule.NumericFormat);
                    evaluator.NewKeyword("XX", KeywordParseRule.NumericFormat);
                    evaluator.NewKeyword("XXX", KeywordParseRule.NumericFormat);
                    evaluator.NewKeyword("gate", KeywordParseRule.Exact);
                    evaluator.NewKeyword("ramp", KeywordParseRule.Exact);
                    evaluator.NewKeyword("cargo", KeywordParseRule.Exact);

                    evaluator.atcResponse.NewPhrase(
                        $"{callsignText}, say again {gateTypeSpoken} number.",
                        $"{callsignSpoken}, say again {gateTypeSpoken} number.");

                    // Every gate action pushes the same evaluator script, with the same arguments
                    // as the one pushed at the start of the pilot's turn.
                    action.pushScriptOnSuccess = new TaxiToGateEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true, vfrRampOnly);
                }
            }


            // Evaluator script on pilot communication start
            output.NewEvaluatorCommunication(false).pushScriptOnStart = new TaxiToGateEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true, vfrRampOnly);

            return output;
        }
    }

    /// <summary>
    /// Issues the final taxi clearance to the gate already stored in the aircraft's state flags,
    /// with route, hold-short and crossing details, and builds the matching pilot readback check.
    /// </summary>
    public class TaxiToGateInstructionFinal : ScriptGenerator
    {
        /// <summary>
        /// When true, "welcome to {airport}, " is placed in the ATC transmission only; the pilot
        /// readback never contains it.
        /// </summary>
        private bool isFirst;

        public TaxiToGateInstructionFinal(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy, bool isFirst)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isFirst = isFirst;
        }

        /// <summary>
        /// Runs after the clearance script completes. It dereferences assignedGate without a null
        /// check, which holds because GenerateScript hands over to TaxiToGateNoAvailable's script,
        /// and therefore its callback, when no gate is assigned.
        /// </summary>
        public override void OnScriptComplete()
        {
            ControllerAI.AddAircraftToShortenedCallsignList(TargetAircraft);

            // The gate is sent to GSX only for the player, only when the GSX arrival setting is
            // on, and only while GSX has not finished its own gate selection. The number is passed
            // as a string, together with the name and suffix.
            if (TargetAircraft.CommonData.GsxArrivalSetting.Value && TargetAircraft.IsPlayer && !GSX.main.gateSelectionComplete)
            {
                GSX.main.ExecuteGateAssignmentFlow(TargetAircraft.AircraftStateFlags.assignedGate.gateName,
                     TargetAircraft.AircraftStateFlags.assignedGate.gateNumber.ToString(),
                     TargetAircraft.AircraftStateFlags.assignedGate.gateSuffix);
            }
        }

        /// <summary>
        /// On final taxi assignment, we route to the assigned gate or fallback to “no gate” if none is found.
        /// </summary>
        public override Script GenerateScript()
        {
            Script output = new Script(OnScriptComplete);

            CommonData commonData = this.ControllerAI.CommonData;
            GateDetails gateDetails = TargetAircraft.AircraftStateFlags.assignedGate;

            // Fallback if no assigned gate
            if (gateDetails == null)
            {
                // Returns another generator's Script, so its OnScriptComplete runs instead of this
                // class's. Passing false for skipCallsign lets a player be asked to confirm the
                // callsign.
                return new TaxiToGateNoAvailable(TargetAircraft, ControllerAI, IsProxy, false).GenerateScript();
            }

            // Basic references
            Phraseology region = this.ControllerAI.Region;
            Vector3 aircraftPosition = TargetAircraft.WorldPosition.Position;
            // The assigned runway is listed first, followed by every runway crossing already
            // issued; the whole list goes into the path calculation.
            List<string> assignedRunway = new List<string>() { TargetAircraft.AircraftStateFlags.assignedRunway};
            assignedRunway.AddRange(TargetAircraft.RunwayIdCrossingsIssued);

            // Calculate the path from aircraft to gate
            TaxiReadback taxiReadback = ((ControllerAI.IsCenter) ? TargetAircraft.ReturnClosestAirport() : this.ControllerAI.Airport).airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                aircraftPosition,
                gateDetails.Position,
                string.Empty,
                assignedRunway,
                TaxiDirection.Incoming,
                Vector3.zero,
                true,
                false,
                false,
                true,
                TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                false);

            // Parse taxi route and crossing points
            TextSpeakPhrase taxiToText = StringUtilities.ParseTaxiRoute(taxiReadback, commonData);
            // Each parse serves a different output. The plain route is the readback keyword, the
            // region-aware route fills the phrases, the hold-short phrase feeds the second
            // evaluator and crossings appear only in ICAO phrasing without a hold short.
            TextSpeakPhrase holdShortPhrase = StringUtilities.ParseTaxiHoldShort(taxiReadback, false, region);
            TextSpeakPhrase viaString = StringUtilities.ParseTaxiRoute(taxiReadback, commonData, region);
            TextSpeakPhrase crossingPointsPhrase = StringUtilities.ParseTaxiCrossings(taxiReadback);

            string gateName = gateDetails.TextSpeakGateName.text;
            string gateNameSpeak = gateDetails.TextSpeakGateName.speak;

            string actionTypeString = string.Empty;
            // Anything other than Cargo or Gate, Ramp included, is labelled "Taxi to Ramp" in the
            // info box.
            switch (gateDetails.gateType)
            {
                case GateDetails.GateType.Cargo:
                    actionTypeString = "Taxi to Cargo";
                    break;
                case GateDetails.GateType.Gate:
                    actionTypeString = "Taxi to Gate";
                    break;
                default:
                    actionTypeString = "Taxi to Ramp";
                    break;
            }

            string isFirstPhrase = string.Empty;
            if (isFirst)
            {
                // Uses the same closest-airport rule for center controllers as the path
                // calculation above.
                string verbalAirportName = WordConverter.FormatAirportName((ControllerAI.IsCenter) ? TargetAircraft.ReturnClosestAirport().name : ControllerAI.Airport.name);

                isFirstPhrase = "welcome to " + verbalAirportName + ", ";
            }

            // If no path found, give fallback transmission (taxi at pilot’s discretion)
            if (taxiReadback.taxiIcao.Count == 0)
            {
                // An empty route list means no usable path. ATC clears the aircraft to the gate at
                // pilot's discretion, and SetTaxiReadback is not called on this branch.
                atcComm = output.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, " + isFirstPhrase + $"{gateName}, taxi at pilot's discretion.",
                    $"{callsignSpoken}, " + isFirstPhrase +  $"{gateNameSpeak}, taxi at pilot's discretion.");
                atcComm.infoBoxItemData.NewInfoBoxItem($"{actionTypeString}", $"{gateName}");

                // Pilot readback; pass any content
                pilotComm = output.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);
                action.transmission.NewPhrase(
                    $"{gateName} taxi at my discretion, {callsignText}.",
                    $"{gateNameSpeak} taxi at my discretion, {callsignSpoken}.");
                // Any pilot reply passes, because there is no route to check.
                action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;
                return output;
            }

            // Build the final taxi instruction
            TargetAircraft.SetTaxiReadback(taxiReadback, true);
            bool isICAO = (region == Phraseology.ICAO);
            // Only the first hold-short entry is ever used in phrases, info box and evaluator.
            bool hasHoldShort = (taxiReadback.runwayHoldShorts.Count > 0);

            // If we do hold short at a runway
            TextSpeakPhrase textSpeakRunway = default;
            if (hasHoldShort)
                textSpeakRunway = ScriptCommon.ReturnTextSpeakRunway(taxiReadback.runwayHoldShorts[0].RunwayIdentifier, region);

            // ICAO wording says "Stand" for "Gate", for example "Gate 12" becomes "Stand 12".
            // Replace is case-sensitive, so a lowercase "gate" is left alone.
            string verbalGateName = gateName.Replace("Gate", "Stand");
            string verbalGateNameSpeak = gateNameSpeak.Replace("Gate", "Stand");

            // ICAO vs. phonetic phrasing
            atcComm = output.NewAtcCommunication(false);

            // ICAO with a hold short omits the destination and the crossings. ICAO without one
            // names the stand and appends the crossings, while non-ICAO wording never includes
            // crossings.
            if (isICAO)
            {
                // The crossing suffix is empty when there are no crossings; otherwise it starts
                // with ", " so it joins the route text directly.
                string crossingPointsPhraseString =
                    (!string.IsNullOrEmpty(crossingPointsPhrase.text)) ? ", " + crossingPointsPhrase.text : "";
                string crossingPointsPhraseSpokenString =
                    (!string.IsNullOrEmpty(crossingPointsPhrase.speak)) ? ", " + crossingPointsPhrase.speak : "";

                if (hasHoldShort)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, " + isFirstPhrase + $"taxi via {viaString.text}, hold short of runway {textSpeakRunway.text}.",
                        $"{callsignSpoken}, "  + isFirstPhrase +  $"taxi via {viaString.speak}, hold short of runway {textSpeakRunway.speak}.");
                }
                else
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, " + isFirstPhrase + $"taxi to {verbalGateName} via {viaString.text}{crossingPointsPhraseString}.",
                        $"{callsignSpoken}, " + isFirstPhrase +  $"taxi to {verbalGateNameSpeak} via {viaString.speak}{crossingPointsPhraseSpokenString}.");
                }
            }
            else
            {
                // phonetic
                if (hasHoldShort)
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, " + isFirstPhrase + $"taxi to {gateName} via {viaString.text}, hold short of runway {textSpeakRunway.text}.",
                        $"{callsignSpoken}, " + isFirstPhrase +  $"taxi to {gateNameSpeak} via {viaString.speak}, hold short of runway {textSpeakRunway.speak}.");
                }
                else
                {
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, " + isFirstPhrase + $"taxi to {gateName} via {viaString.text}.",
                        $"{callsignSpoken}, " + isFirstPhrase +  $"taxi to {gateNameSpeak} via {viaString.speak}.");
                }
            }

            // The info box gets a header line, one line per route entry and, if present, one
            // hold-short line.
            atcComm.infoBoxItemData.NewInfoBoxItem($"{actionTypeString}", $"{gateName}");
            int taxiViaCount = 0;
            foreach (string icao in taxiReadback.taxiIcao)
            {
                // Entries starting with "XRW", in any case, are shown as crossings with those
                // three characters cut off. Only the other entries advance the counter, so
                // ["A","XRW27","B"] gives Taxi Via 1: A, Cross Runway: 27, Taxi Via 2: B.
                if (icao.StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem($"Cross Runway",  icao.Substring(3));
                }
                else
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem($"Taxi Via {++taxiViaCount}",  icao);
                }
                
            }
            // The hold-short line shows the raw RunwayIdentifier, not the formatted
            // textSpeakRunway used in the phrases.
            if (taxiReadback.runwayHoldShorts.Count > 0)
                atcComm.infoBoxItemData.NewInfoBoxItem($"Hold Short", taxiReadback.runwayHoldShorts[0].RunwayIdentifier);

            // pilot readback
            pilotComm = output.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);

            // Build up parse fields
            if (isICAO)
            {
                // The crossing suffix is rebuilt here with the same rule, because the ICAO
                // readback mirrors the ICAO clearance.
                string crossingPointsPhraseString =
                    (!string.IsNullOrEmpty(crossingPointsPhrase.text)) ? ", " + crossingPointsPhrase.text : "";
                string crossingPointsPhraseSpokenString =
                    (!string.IsNullOrEmpty(crossingPointsPhrase.speak)) ? ", " + crossingPointsPhrase.speak : "";
                
                if (hasHoldShort)
                {
                    action.transmission.NewPhrase(
                        $"Taxi via {viaString.text}, hold short of runway {textSpeakRunway.text}, {callsignText}.",
                        $"Taxi via {viaString.speak}, hold short of runway {textSpeakRunway.speak}, {callsignSpoken}.");
                }
                else
                {
                    action.transmission.NewPhrase(
                        $"Taxi to {verbalGateName} via {viaString.text}{crossingPointsPhraseString}, {callsignText}.",
                        $"Taxi to {verbalGateNameSpeak} via {viaString.speak}{crossingPointsPhraseSpokenString}, {callsignSpoken}.");
                }
            }
            else
            {
                // phonetic
                if (hasHoldShort)
                {
                    action.transmission.NewPhrase(
                        $"Taxi to {gateName} via {viaString.text}, hold short of runway {textSpeakRunway.text}, {callsignText}.",
                        $"Taxi to {gateNameSpeak} via {viaString.speak}, hold short of runway {textSpeakRunway.speak}, {callsignSpoken}.");
                }
                else if (!ControllerAI.AreCommsBusy())
                {
                    // Only while comms are not busy, a second "Alright" wording is added one time
                    // in five. Random.Range(0, 5) on ints returns 0 to 4, so the test for 0
                    // succeeds with 20% probability.
                    action.transmission.NewPhrase(
                        $"Taxi to {gateName} via {viaString.text}, {callsignText}.",
                        $"Taxi to {gateNameSpeak} via {viaString.speak}, {callsignSpoken}.");

                    // randomlyl inject shortended response
                    if (UnityEngine.Random.Range(0, 5) == 0)
                    {
                        action.transmission.NewPhrase(
                          $"Alright, taxi to {gateName} via {viaString.text}, {callsignText}.",
                          $"Alright, taxi to {gateNameSpeak} via {viaString.speak}, {callsignSpoken}.");
                    }
                }
                else
                {
                    // When comms are busy only the plain wording is offered.
                    action.transmission.NewPhrase(
                           $"Taxi to {gateName} via {viaString.text}, {callsignText}.",
                           $"Taxi to {gateNameSpeak} via {viaString.speak}, {callsignSpoken}.");
                }
            }

            // evaluator for the main route
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The route check matches the spoken route form; a null speak becomes an empty
            // keyword, and the ATC correction repeats the route.
            evaluator.NewKeyword(taxiToText.speak ?? "", KeywordParseRule.TaxiExact);
            evaluator.atcResponse.NewPhrase($"taxi via {taxiToText.text}", $"taxi via {taxiToText.speak}");

            // evaluator for runway hold short
            if (taxiReadback.runwayHoldShorts.Count > 0)
            {
                // A second, joined evaluator is added only when there is a hold short, so the
                // readback must then contain both the route and the runway.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(holdShortPhrase.speak ?? "", KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase(holdShortPhrase.text ?? "", holdShortPhrase.speak ?? "");
            }

            return output;
        }
    }

    /// <summary>
    /// Clears the aircraft to taxi at pilot's discretion when no gate is available. For a player
    /// who has not yet confirmed, a callsign check comes first.
    /// </summary>
    public class TaxiToGateNoAvailable : ScriptGenerator
    {
        /// <summary>
        /// Once true, GenerateScript on this instance no longer adds the callsign check.
        /// </summary>
        private bool skipCallsign;
        public TaxiToGateNoAvailable(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = this.ControllerAI.CommonData;
            string verbalAirportName = WordConverter.FormatAirportName((ControllerAI.IsCenter) ? TargetAircraft.ReturnClosestAirport().name : ControllerAI.Airport.name);

            Script output = new Script(OnScriptComplete);

            // Player must confirm the callsign first
            if (TargetAircraft.IsPlayer && !IsProxy && !skipCallsign)
            {
                // Added only for a player on a non-proxy script whose callsign has not been
                // confirmed.
                var eval = output.NewEvaluatorCommunication(true);

                // This is the same instance, not a copy, so setting the flag changes this
                // generator. Any later GenerateScript on it, including one driven by the verify
                // script it is passed to, skips this block.
                TaxiToGateNoAvailable verifyCallsign = this;

                verifyCallsign.skipCallsign = true;

                var promptCallsign = new TextSpeakPhrase("Aircraft calling for taxi instruction, say callsign.");

                eval.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, verifyCallsign, promptCallsign);
            }

            // ATC transmission
            atcComm = output.NewAtcCommunication(false);
            // The written text adds "according to your scenery data", which the spoken text leaves
            // out.
            atcComm.transmission.NewPhrase(
                callsignText + $", welcome to {verbalAirportName}, no suitable gates for your aircraft exist at this airport according to your scenery data. " +
                "Taxi at pilot's discretion.",
                callsignSpoken + $", welcome to {verbalAirportName}, no suitable gates for your aircraft exist at this airport. Taxi at pilot's discretion.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Taxi", $"Pilot's Discretion");
            // pilot readback
            pilotComm = output.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);

            // The acknowledgement word comes from the shared generic list, with its first letter
            // capitalised to start the sentence.
            string ack = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnGenericAcknowledge());
            action.transmission.NewPhrase($"{ack}, taxi at my discretion, {callsignText}.",
                $"{ack}, taxi at my discretion, {callsignSpoken}."
                );
            // Any reply passes, since the instruction has no route to read back.
            action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;

            return output;
        }

        /// <summary>
        /// Unlike TaxiToGateInstructionFinal, completion here only shortens the callsign and sends
        /// nothing to GSX.
        /// </summary>
        public override void OnScriptComplete()
        {
            ControllerAI.AddAircraftToShortenedCallsignList(TargetAircraft);
        }
    }
}

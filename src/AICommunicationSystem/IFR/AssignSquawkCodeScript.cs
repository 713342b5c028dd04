/*
 * Builds the exchange in which the controller tells the aircraft to reset its transponder and
 * squawk the code from its flight plan, and shows that code in an info box. It then sets up the
 * pilot readback, whose evaluator accepts the phrase "squawk" plus the code or the bare code. Any
 * other reply gets a corrective "negative, squawk" call with the same code.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class AssignSquawkCodeScript : ScriptGenerator
    {
        public AssignSquawkCodeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(this.OnScriptComplete);

            string t_squawkCode = TargetAircraft.FlightPlan.squawkCode;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, reset transponder. Squawk {t_squawkCode}.",
                                           $"{callsignSpoken}, reset transponder. Squawk {t_squawkCode}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", t_squawkCode);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);

            // Aircraft in the ICAO region get the "in the box" readback as an extra phrase; the
            // "Squawk" phrase below is added for every region.
            if (TargetAircraft.AircraftData.Region == Phraseology.ICAO)
                action.transmission.NewPhrase($"{t_squawkCode} in the box, {callsignText}.",
                                              $"{t_squawkCode} in the box, {callsignSpoken}.");
            action.transmission.NewPhrase($"Squawk {t_squawkCode}, {callsignText}.",
                                          $"Squawk {t_squawkCode}, {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            evaluator.NewKeyword("squawk " + t_squawkCode, KeywordParseRule.Exact);
            // The null fallback keeps this keyword argument a string even when the flight plan
            // holds no code.
            evaluator.NewKeyword(t_squawkCode ?? string.Empty, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase($"{callsignText}, negative, squawk {t_squawkCode}.", $"{callsignSpoken}, negative, squawk {t_squawkCode}.");

            return script;
        }
    }
}

/*
 * Builds the controller's transit clearance and the pilot's readback for one of three surface
 * classes, and each branch returns its own finished script. Delta gets a plain approval with no
 * position or altitude. Bravo and Charlie first resolve the aircraft's position relative to the
 * airport and the altimeter clause, then speak radar contact. Only Bravo sets an altitude ceiling
 * and checks the readback for "bravo" and the exact ceiling number. On completion, a Bravo or
 * Charlie transit puts the aircraft under radar control on this controller's frequency, and every
 * class then refreshes the aircraft's actions.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Clears a VFR pilot through the surface area: Delta approves the transition, Bravo clears
    /// the aircraft through with an altitude ceiling, Charlie approves the transition with radar
    /// contact. The pilot reads the clearance back.
    /// </summary>
    public class US_VFR_TransitClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// Set by the caller; any value other than Delta or Bravo falls through to the Charlie
        /// branch, both in GenerateScript and in OnScriptComplete.
        /// </summary>
        private readonly UsSurfaceClass surfaceClass;

        public US_VFR_TransitClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            UsSurfaceClass surfaceClass) : base(targetAircraft, controllerAI, isProxy)
        {
            this.surfaceClass = surfaceClass;
        }

        public override Script GenerateScript()
        {
            var commonData = ControllerAI.CommonData;
            var aircraftFlags = TargetAircraft.AircraftStateFlags;

            Script script = new Script(OnScriptComplete);

            string surfaceSpoken = UsAirspaceClassification.SpokenSurfaceName(ControllerAI.Airport);

            if (surfaceClass == UsSurfaceClass.Delta)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, proceed through the Class Delta as requested, maintain VFR.",
                    $"{callsignSpoken}, proceed through the Class Delta as requested, maintain VFR.");
                // A second phrasing is added to the same transmission, and it carries the same
                // Delta approval.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, transition approved, maintain VFR.",
                    $"{callsignSpoken}, transition approved, maintain VFR.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Transit", "Class Delta<br>approved");
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Through the Delta, maintain VFR, {callsignText}.",
                    $"Through the Delta, maintain VFR, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.passOnAnyResponse = true;

                return script;
            }

            var (posText, posSpoken) = VFR_PassMessageForServiceAction.ResolvePositionRelativeToAirport(
                TargetAircraft, ControllerAI.Airport);
            // Resolved once for both Bravo and Charlie. A null altimeterLabel means no altimeter
            // info-box item is added, while the suffix strings are appended to the clearance
            // exactly as they come.
            var (altSuffix, altSuffixSpoken, altimeterLabel, altimeterValue) = ScriptCommon.ReturnAltimeterClause(ControllerAI.Airport);

            // A Bravo caps the transit at the aircraft's altitude rounded up to 500 ft, no lower
            // than 1000 ft above the field (rounded up to 500 ft); a Charlie has no ceiling to speak.
            if (surfaceClass == UsSurfaceClass.Bravo)
            {
                // Worked example: an altitude of 2300 ft gives ceil(4.6) × 500 = 2500, and a field
                // elevation of 1000 ft gives a minimum of ceil(4.0) × 500 = 2000, so 2500 stands.
                // At 1200 ft over a 600 ft field, 1500 is raised to the minimum of ceil(3.2) × 500
                // = 2000.
                int surfaceCeiling = Mathf.CeilToInt(TargetAircraft.AircraftData.Altitude / 500f) * 500;
                int minimumCeiling = Mathf.CeilToInt((ControllerAI.Airport.elevationFeet + 1000) / 500f) * 500;
                if (surfaceCeiling < minimumCeiling) surfaceCeiling = minimumCeiling;
                // The digits go into the text, the info box and the keyword, and the words go into
                // the spoken clearance and readback, so all of them must come from this one value.
                string ceilingSpoken = StringUtilities.NumberToWords(surfaceCeiling);

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, radar contact, {posText}, cleared through the {surfaceSpoken} Bravo airspace, maintain VFR at or below {surfaceCeiling}{altSuffix}.",
                    $"{callsignSpoken}, radar contact, {posSpoken}, cleared through the {surfaceSpoken} Bravo airspace, maintain VFR at or below {ceilingSpoken}{altSuffixSpoken}.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", $"Cleared through<br>{surfaceSpoken} Bravo");
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"VFR at or below<br>{surfaceCeiling} ft");
                if (altimeterLabel != null)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(altimeterLabel, altimeterValue);
                }
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Cleared through the {surfaceSpoken} Bravo, VFR at or below {surfaceCeiling}, {callsignText}.",
                    $"Cleared through the {surfaceSpoken} Bravo, VFR at or below {ceilingSpoken}, {callsignSpoken}.");
                // Join with two keywords: "bravo" must match exactly and the ceiling must match
                // numerically, e.g. 2500. The atcResponse phrase restates both items.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("bravo", KeywordParseRule.Exact);
                evaluator.NewKeyword($"{surfaceCeiling}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"readback cleared through the Bravo, at or below {surfaceCeiling}",
                    $"readback cleared through the Bravo, at or below {ceilingSpoken}");

                return script;
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, radar contact, {posText}, transition through the {surfaceSpoken} Charlie approved, maintain VFR{altSuffix}.",
                $"{callsignSpoken}, radar contact, {posSpoken}, transition through the {surfaceSpoken} Charlie approved, maintain VFR{altSuffixSpoken}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Transit", $"{surfaceSpoken} Charlie<br>approved");
            if (altimeterLabel != null)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(altimeterLabel, altimeterValue);
            }
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Through the Charlie, maintain VFR, {callsignText}.",
                $"Through the Charlie, maintain VFR, {callsignSpoken}.");
            // Charlie, like Delta, registers no keywords; passOnAnyResponse is set instead.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }

        public override void OnScriptComplete()
        {
            var aircraftFlags = TargetAircraft.AircraftStateFlags;

            // A Delta transit leaves every flight-service field untouched and only refreshes
            // actions.
            if (surfaceClass != UsSurfaceClass.Delta)
            {
                // Bravo/Charlie transit: the aircraft is under radar control for the transit; the
                // previous service type is kept for the exit.
                aircraftFlags.preZoneFlightServiceType = aircraftFlags.flightServiceType;
                aircraftFlags.flightServiceType = AircraftStateFlags.FlightServiceType.RadarControl;
                aircraftFlags.flightServiceCommValue = ControllerAI.CommDetails.commValue;
                // Stamped here in OnScriptComplete, so the start time is Time.time at completion
                // rather than when GenerateScript ran.
                aircraftFlags.flightServiceStartTime = Time.time;
            }

            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

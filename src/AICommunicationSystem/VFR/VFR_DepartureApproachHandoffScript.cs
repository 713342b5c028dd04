/*
 * Builds the handoff in which the controller tells a departing VFR aircraft to contact the
 * departure or approach facility, followed by a readback that accepts any pilot reply.
 * GenerateScript picks the frequency and facility name, stores the frequency phrase in
 * approachComm, and registers OnScriptComplete as the script's completion callback.
 * OnScriptComplete then auto-tunes the radio from that same field, so it depends on GenerateScript
 * having run first.
 */
using UnityEngine;
using static AICommunicationSystem.ControllerAI;
namespace AICommunicationSystem.VFR
{
    public class VFR_DepartureApproachHandoffScript : ScriptGenerator
    {
        TextSpeakPhrase approachComm;

        public VFR_DepartureApproachHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Airport airport = ControllerAI.Airport;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            string runwayId = flags.assignedRunway;

            // VFR Ground FF contact: if the airport has no approach frequency and ground FF
            // stored a resolved comm value, use that frequency and facility for the contact.
            Frequency deptFreqType;
            string deptFacilityName;
            // Both branches set approachComm and a facility name that passes through
            // AppendFacilitySuffix, so the later steps do not depend on which source was used.
            if (!airport.hasApproachFrequency && !string.IsNullOrEmpty(flags.vfrGroundFfResolvedCommValue))
            {
                approachComm = StringUtilities.ReturnTextSpeakFrequencyByComm(flags.vfrGroundFfResolvedCommValue, ControllerAI.Region);
                deptFacilityName = AppendFacilitySuffix(flags.vfrGroundFfResolvedName);
            }
            else
            {
                deptFreqType = airport.GetDepartureFrequencyType();
                approachComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(airport.icaoId, deptFreqType, ControllerAI.Region, commonData, runwayId);
                // The comm details are looked up with the same frequency type and runway as the
                // frequency phrase, so the spoken facility name matches the frequency given.
                CommDetails commDetails = airport.ReturnCommDetailsByFrequency(deptFreqType, runwayId);
                string deptFacilityNameBase = WordConverter.ConvertFrequencyName(commDetails.commName, airport, commDetails, airport.region, false);
                deptFacilityName = AppendFacilitySuffix(deptFacilityNameBase);
            }

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);

            atcComm.transmission.NewPhrase(callsignText + ", contact " + deptFacilityName + " " + approachComm.text + ".",
                callsignSpoken + ", contact " + deptFacilityName + " " + approachComm.speak + ".");

            // The label follows VFRAIRegion, while the frequency phrase was formatted using
            // ControllerAI.Region.
            string approachTransitionLabel =
                ControllerAI.VFRAIRegion == AIRegion.US ? "Departure Frequency" : "Approach Frequency";
            atcComm.infoBoxItemData.NewInfoBoxItem(approachTransitionLabel, approachComm.text);

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Contact " + deptFacilityName + " " + approachComm.text + ", " + callsignText + ".",
                "Contact " + deptFacilityName + " " + approachComm.speak + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // With passOnAnyResponse set, whatever the pilot replies is accepted for the readback.
            evaluator.passOnAnyResponse = true;
            return script;
        }

        // US names are put into their Departure facility form. Other regions keep names that
        // already read as Approach / Radar / Director / Departure / Control, and get " Approach"
        // appended otherwise.
        string AppendFacilitySuffix(string name)
        {
            // Matching is case-insensitive and by substring, so "Scottish Control" is kept as it
            // is, while "Bristol" becomes "Bristol Approach". A null name throws at
            // ToLowerInvariant on this path.
            if (ControllerAI.VFRAIRegion != AIRegion.US)
            {
                string lower = name.ToLowerInvariant();
                bool hasValidSuffix = lower.Contains("approach") || lower.Contains("radar") ||
                                      lower.Contains("director") || lower.Contains("departure") ||
                                      lower.Contains("control");
                return hasValidSuffix ? name : name + " Approach";
            }
            return ScriptCommon.DepartureFacilityForm(name);
        }

        public override void OnScriptComplete()
        {
            // Tunes to the text form of the frequency stored by GenerateScript.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, approachComm.text);
        }
    }
}

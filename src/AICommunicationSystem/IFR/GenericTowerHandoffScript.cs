/*
 * Hands an aircraft over to tower. It builds the controller's 'contact' call with the tower
 * frequency, the pilot's readback and a frequency check, then tunes the radio when the script
 * completes. The tower frequency is looked up, using the aircraft's assigned runway, for either
 * the aircraft's destination airport or the controller's own airport, and is kept in a field.
 * OnScriptComplete reads that field, so it relies on GenerateScript having run first on the same
 * instance.
 */
using System.Linq;
using UnityEngine;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class GenericTowerHandoffScript : ScriptGenerator
    {
        /// <summary>
        /// Set only in GenerateScript, and read by OnScriptComplete to tune the radio.
        /// </summary>
        private TextSpeakPhrase towerComm;
        private bool useAircraftDestAirport;
        public GenericTowerHandoffScript(
            Aircraft targetAircraft, 
            ControllerAI controllerAI, 
            bool isProxy,
            bool useAircraftDestAirport) : base(targetAircraft, controllerAI, isProxy)
        {
            this.useAircraftDestAirport = useAircraftDestAirport;
        }
    
        public override Script GenerateScript()
        {
            Script commScript = new(OnScriptComplete);
            
            CommonData commonData = ControllerAI.CommonData;

            // Dest airport or this airport?
            Airport airport = useAircraftDestAirport ? 
                TargetAircraft.ReturnDestAirport() :
                ControllerAI.Airport;
            
            towerComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(airport.icaoId, 
                Frequency.Tower, ControllerAI.Region, commonData,
                TargetAircraft.AircraftStateFlags.assignedRunway);
            
            CommDetails playerCommDetails = airport.ReturnCommDetailsByFrequency(Frequency.Tower, TargetAircraft.AircraftStateFlags.assignedRunway);
            // The facility name spoken before the frequency comes from the tower comm details for
            // the same airport and runway, passed through WordConverter.ConvertFrequencyName.
            string preFilterName = WordConverter.ConvertFrequencyName(playerCommDetails.commName, airport, playerCommDetails, airport.region, false);

            // The controller's sign-off follows the controller's region and the pilot's follows
            // the aircraft's region, so the two can differ.
            string signoffATCText = ScriptCommon.Signoff(ControllerAI.Region, commonData, false);
            string signOffPlayerText = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);

            atcComm = commScript.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", " + "contact " + preFilterName + " " + 
                                                        towerComm.text + signoffATCText + ".", 
                callsignSpoken + ", " + "contact " + preFilterName + " " + 
                                                        towerComm.speak + signoffATCText + ".");

            // VFR aircraft get extra wordings ending 'good day', plus 'see you soon' when the
            // departure and destination ICAO codes are equal. IFR aircraft get only the sign-off
            // form.
            if (TargetAircraft.AircraftStateFlags.isVfr)
            {
                if (TargetAircraft.FlightPlan.planDepartureIcao == TargetAircraft.FlightPlan.planDestinationIcao)
                {
                    atcComm.transmission.NewPhrase(callsignText + ", " + "contact " + preFilterName + " " + 
                                                                        towerComm.text + ", " + "see you soon.", 
                        callsignSpoken + ", " + "contact " + preFilterName + " " + 
                                                        towerComm.speak + ", " + "see you soon.");
                }
                atcComm.transmission.NewPhrase(callsignText + ", " + "contact " + preFilterName + " " + 
                                                        towerComm.text + ", " + "good day.", 
                    callsignSpoken + ", " + "contact " + preFilterName + " " + 
                                                        towerComm.speak + ", " + "good day.");
            }
            
            atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", towerComm.text);
            
            pilotComm = commScript.NewPilotCommunication(false);

            // The action uses ScriptCommon.handoff rather than the plain acknowledge used for
            // instructions.
            action = pilotComm.NewAction(TargetAircraft,
                commonData, ScriptCommon.handoff, true, string.Empty, string.Empty);
            action.transmission.NewPhrase("Contact tower " + towerComm.text + ", " + callsignText + signOffPlayerText + ".", 
                "Contact tower " + towerComm.speak + ", " + callsignSpoken + signOffPlayerText + ".");
            action.transmission.NewPhrase("Over to tower " + towerComm.text + ", " + callsignText + signOffPlayerText + ".", 
                "Over to tower " + towerComm.speak + ", " + callsignSpoken + signOffPlayerText + ".");
            
            // Looking for the frequency, doesn't have to be "contact tower" included
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            // Only the frequency text is required in the readback, matched with RadioExact; the
            // 'tower on' reply restates it.
            evaluator.NewKeyword(towerComm.text, KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase("tower on " + towerComm.text, 
                "tower on " + towerComm.speak);

            return commScript;
        }

        public override void OnScriptComplete()
        {
            // Tunes to the text form of the stored tower frequency; if GenerateScript has not run,
            // towerComm still holds its default value.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, towerComm.text);
        }
    }
}

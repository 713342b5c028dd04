/*
 * Builds the controller's clearance for an aircraft to fly direct to a given fix, cross it at or
 * above a set altitude, and take the approach named in its flight plan, along with the pilot's
 * expected readback. The constructor captures the fix, its display and spoken name, and the
 * altitude. GenerateScript later puts one ATC transmission, two info-box items and one pilot
 * acknowledge action onto a new Script. That Script is created with OnScriptComplete as its
 * callback, which asks the controller to refresh its actions for the aircraft.
 */
using System;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class ClearedDirectIaf : ScriptGenerator
    {
        private Waypoint targetWaypoint;
        /// <summary>
        /// Built once from the fix's id and spoken name, so every phrase below uses the same text
        /// and speech forms.
        /// </summary>
        private TextSpeakPhrase tsFix;
        /// <summary>
        /// Raw crossing altitude; it is turned into words only in GenerateScript, once the
        /// destination transition altitude is known.
        /// </summary>
        private int wpAlt;
        private bool isProcedureApproach;
        
        public ClearedDirectIaf(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            Waypoint targetWaypoint,
            int wpAlt,
            bool isProcedureApproach)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.targetWaypoint = targetWaypoint;
            this.tsFix = new TextSpeakPhrase(targetWaypoint.nameId, targetWaypoint.nameSpoken);
            this.wpAlt = wpAlt;
            this.isProcedureApproach = isProcedureApproach;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script commScript = new(OnScriptComplete);
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
            Phraseology region = ControllerAI.Region;

            // Get approach name information'
            TextSpeakPhrase tsRunway = TargetAircraft.FlightPlan.approachName;
            
            // When false, each 'ILS' in the approach name is replaced in both the text and speech
            // forms, so a name such as 'ILS runway 27' is read as 'approach runway 27'.
            if (!isProcedureApproach)
            {
                // If not actually clearing for procedure approach, this must be a vector to finals
                // so instead of any procedure, use a standard 'approach'
                tsRunway.text = tsRunway.text.Replace("ILS", "approach");
                tsRunway.speak = tsRunway.speak.Replace("ILS", "approach");
            }
            
            // int.Parse throws unless the flight plan's destination transition altitude is a plain
            // integer string, so the script needs a flight plan that carries one; the parsed value
            // decides how wpAlt is worded by ReturnAltitudeDynamic.
            int aircraftTransistionAlt = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
            TextSpeakPhrase tsWpAlt = StringUtilities.ReturnAltitudeDynamic(wpAlt, aircraftTransistionAlt, region, out _, false, useMetricAltitude);
            
            TransformUtilities.WorldCoordDistanceMilesFloat(TargetAircraft.WorldPosition.worldCoord, targetWaypoint.worldPos.worldCoord);
            
            atcComm = commScript.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", cleared direct "
                                           // First part without how many miles from the point, if they have to report
                                           // it'll be that they arrived or have passed it, but not the distance
                                           + tsFix.text 
                                           
                                           + ", cross " + tsFix.text + " at or above " + tsWpAlt.text
                                           + ", cleared " + tsRunway.text + ".",
                callsignSpoken + ", cleared direct "
                               // First part without how many miles from the point, if they have to report
                               // it'll be that they arrived or have passed it, but not the distance
                               + tsFix.speak
                               
                               + ", cross " + tsFix.speak + " at or above " + tsWpAlt.speak
                               + ", cleared " + tsRunway.speak + ".");
            // The info box shows only the crossing restriction and the approach, not the direct-to
            // clearance itself.
            atcComm.infoBoxItemData.NewInfoBoxItem("Cross " + tsFix.text, "At or above " + tsWpAlt.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Approach", tsRunway.text);
            
            pilotComm = commScript.NewPilotCommunication(false);

            action = pilotComm.NewAction(TargetAircraft,
                commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);
            action.transmission.NewPhrase("Cleared direct " + tsFix.text
                                                            + ", cross " + tsFix.text + " at or above " + tsWpAlt.text
                                                            + ", cleared " + tsRunway.text + ", " + callsignText + ".",
                "Cleared direct " + tsFix.speak 
                                  + ", cross " + tsFix.speak + " at or above " + tsWpAlt.speak
                                  + ", cleared " + tsRunway.speak + ", " + callsignSpoken + ".");

            // The readback is checked for the exact crossing altitude as a number, and the
            // evaluator carries a 'Negative' correction that restates the crossing restriction.
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            evaluator.NewKeyword(tsWpAlt.text, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase("Negative, cross " + tsFix.text + " at or above " + tsWpAlt.text + ".",
                "Negative, cross " + tsFix.speak + " at or above " + tsWpAlt.speak + ".");
            
            return commScript;
        }

        public override void OnScriptComplete()
        {
            // GenerateScript passes this method into the Script constructor, so it runs when the
            // Script calls it back.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }

    }
}

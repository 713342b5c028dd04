/*
 * Produces the controller's replies to a VFR aircraft bound for a satellite airport, and later its
 * release from radar service. Each GenerateScript builds a Script with an ATC communication
 * (written and spoken phrases plus info-box items) and a pilot communication (a readback action
 * and its evaluator), all held in inherited members. The Script is constructed with
 * OnScriptComplete as its completion callback. The arrival script picks its wording from the
 * controlling airport's surface class, the satellite's own classification and the aircraft's
 * position. The release script, once finished, resets flight-service state and hands the aircraft
 * off.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // -------------------------------------------------------------------------
    //  US_VFR_SatelliteArrivalClearanceScript
    //  ATC answers a pilot bound for a satellite airport: either approval to
    //  remain outside the Class Bravo, or a clearance into it proceeding
    //  toward the destination.
    // -------------------------------------------------------------------------

    public class US_VFR_SatelliteArrivalClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// Surface class passed in for the controlling airport. Only Bravo leads to the
        /// remain-outside or cleared-into-Bravo wording; any other value gives the plain on-course
        /// reply.
        /// </summary>
        private readonly UsSurfaceClass surfaceClass;
        private readonly string         satelliteName;
        /// <summary>
        /// May be null; in that case the remain-outside test is skipped and a Bravo surface always
        /// gets the clearance into the Bravo.
        /// </summary>
        private readonly Airport        satelliteAirport;
        /// <summary>
        /// When true, the aircraft is already radar-identified, so the "radar contact, position"
        /// lead is left out of every ATC phrase.
        /// </summary>
        private readonly bool           alreadyIdentified;
        /// <summary>
        /// Read only in the remain-outside branch. There it picks between the explicit
        /// remain-outside wording and a bare "maintain VFR", and selects the matching readback.
        /// </summary>
        private readonly bool           sayRemainOutside;

        public US_VFR_SatelliteArrivalClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI,
            bool isProxy, UsSurfaceClass surfaceClass, Airport satelliteAirport, bool alreadyIdentified)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.surfaceClass      = surfaceClass;
            this.satelliteAirport  = satelliteAirport;
            // A null airport yields an empty name, so every phrase below still concatenates
            // without a further null check.
            this.satelliteName     = satelliteAirport != null ? satelliteAirport.name : string.Empty;
            this.alreadyIdentified = alreadyIdentified;

            // Variety chosen once so the spoken and written comm stay consistent.
            sayRemainOutside = Random.value < 0.5f;
        }

        /// <summary>
        /// Three outcomes, tried in order, each returning its own Script. First, remain outside:
        /// Bravo surface, satellite under a higher Bravo shelf, aircraft not inside the surface
        /// area. Second, cleared into the Bravo. Third, for any non-Bravo surface, proceed on
        /// course.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData  commonData = ControllerAI.CommonData;
            Script      newScript  = new Script(OnScriptComplete);
            var (presentWritten, presentSpeak) =
                VFR_PassMessageForServiceAction.ResolvePresentPosition(TargetAircraft);
            // The altimeter clause comes back in written and spoken form. A null label means no
            // altimeter item is added to the info box.
            var (altWritten, altSpoken, altInfoLabel, altInfoValue) = ScriptCommon.ReturnAltimeterClause(ControllerAI.Airport);
            // Both leads end with ", " so they sit directly before the instruction; an identified
            // aircraft gets an empty lead.
            string contactLead = alreadyIdentified ? "" : "radar contact, " + presentWritten + ", ";
            string contactLeadSpoken = alreadyIdentified ? "" : "radar contact, " + presentSpeak + ", ";

            if (surfaceClass == UsSurfaceClass.Bravo)
            {
                // Round up to the next 500 ft.
                int remainAlt = Mathf.CeilToInt(TargetAircraft.AircraftData.Altitude / 500f) * 500;
                // Example: an altitude of 3,210 ft gives 3,210 / 500 = 6.42, rounded up to 7, so
                // 3,500; an altitude of exactly 3,000 stays 3,000. The written clearance uses the
                // digits and the spoken one these words.
                string remainAltText = StringUtilities.NumberToWords(remainAlt);
                // Used only in the info-box text, never in the transmitted phrases.
                string surfaceNameWritten = UsAirspaceClassification.SpokenSurfaceName(ControllerAI.Airport);

                if (satelliteAirport != null)
                {
                    // Remaining outside only applies when the satellite lies under a Bravo
                    // shelf above the aircraft and the aircraft is not already inside the surface area.
                    UsAirspaceInfo satelliteInfo = UsAirspaceClassification.Classify(satelliteAirport);
                    // The shelf test is strict: with a shelf base of 4,000 ft, a rounded altitude
                    // of 3,500 qualifies but 4,000 does not.
                    bool candidateRemainOutside = satelliteInfo.surfaceClass != UsSurfaceClass.Bravo
                        && satelliteInfo.shelfClass == AirspaceClass.B
                        && remainAlt < satelliteInfo.shelfBaseFeet;

                    // The inside check vetoes only when it succeeds and reports the aircraft
                    // inside the controlling airport's surface volumes; if the check itself fails,
                    // the candidate stands. The controlling airport is classified afresh for this
                    // check.
                    if (candidateRemainOutside
                        && AirspaceProximity.TryIsInsideVolumes(
                               UsAirspaceClassification.GetSurfaceComplexVolumes(UsAirspaceClassification.Classify(ControllerAI.Airport)),
                               TargetAircraft.WorldPosition.worldCoord, TargetAircraft.AircraftData.Altitude, 0f, 0d, out bool insideSurface)
                        && insideSurface)
                        candidateRemainOutside = false;

                    if (candidateRemainOutside)
                    {
                        atcComm = newScript.NewAtcCommunication(false);

                        if (sayRemainOutside)
                        {
                            atcComm.transmission.NewPhrase(
                                callsignText  + ", " + contactLead + "remain outside the Class Bravo airspace, maintain VFR" + altWritten + ".",
                                callsignSpoken + ", " + contactLeadSpoken + "remain outside the Class Bravo airspace, maintain VFR" + altSpoken + ".");
                            atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", "Remain outside<br>" + surfaceNameWritten + " Bravo");
                        }
                        else
                        {
                            atcComm.transmission.NewPhrase(
                                callsignText  + ", " + contactLead + "maintain VFR" + altWritten + ".",
                                callsignSpoken + ", " + contactLeadSpoken + "maintain VFR" + altSpoken + ".");
                        }
                        atcComm.infoBoxItemData.NewInfoBoxItem("Landing", satelliteName);
                        if (altInfoLabel != null)
                            atcComm.infoBoxItemData.NewInfoBoxItem(altInfoLabel, altInfoValue);
                        atcComm.infoBoxItemData.additive = false;

                        pilotComm = newScript.NewPilotCommunication(false);
                        // The readback mirrors the wording chosen for the ATC phrase, so the same
                        // flag drives both.
                        action    = sayRemainOutside
                            ? pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                                  "Remaining outside the Bravo, maintain VFR, " + callsignText + ".",
                                  "Remaining outside the Bravo, maintain VFR, " + callsignSpoken + ".")
                            : pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                                  "Maintain VFR, " + callsignText + ".",
                                  "Maintain VFR, " + callsignSpoken + ".");
                        // No keywords are registered here, unlike the Bravo clearance, and the
                        // evaluator is flagged to pass on any response.
                        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                        evaluator.passOnAnyResponse = true;
                        // Returning here keeps the Bravo clearance below from also being built
                        // into the same Script.
                        return newScript;
                    }
                }

                // Reached with a Bravo surface when the satellite is null, is not under a higher
                // Bravo shelf, or the aircraft is inside the surface area.
                atcComm = newScript.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {contactLead}cleared into the Class Bravo airspace, maintain VFR at or below {remainAlt}, proceed on course {satelliteName}{altWritten}.",
                    callsignSpoken + ", " + contactLeadSpoken + "cleared into the Class Bravo airspace, maintain VFR at or below " + remainAltText + ", proceed on course " + satelliteName + altSpoken + ".");
                atcComm.infoBoxItemData.NewInfoBoxItem("Airspace", "Cleared into<br>" + surfaceNameWritten + " Bravo");
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"VFR at or below<br>{remainAlt} ft");
                atcComm.infoBoxItemData.NewInfoBoxItem("Landing", satelliteName);
                if (altInfoLabel != null)
                    atcComm.infoBoxItemData.NewInfoBoxItem(altInfoLabel, altInfoValue);
                atcComm.infoBoxItemData.additive = false;

                pilotComm = newScript.NewPilotCommunication(false);
                action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    $"Cleared into the Bravo, VFR at or below {remainAlt}, on course {satelliteName}, {callsignText}.",
                    "Cleared into the Bravo, VFR at or below " + remainAltText + ", on course " + satelliteName + ", " + callsignSpoken + ".");
                // This Join evaluator looks for the word "bravo" and the altitude as an exact
                // number, for example 3500, and registers a matching ATC response phrase.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("bravo", KeywordParseRule.Exact);
                evaluator.NewKeyword($"{remainAlt}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase(
                    $"readback cleared into the Bravo, at or below {remainAlt}",
                    "readback cleared into the Bravo, at or below " + remainAltText);
                return newScript;
            }

            // Any surface class other than Bravo needs no Bravo wording, only the on-course
            // instruction with the altimeter clause.
            atcComm = newScript.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText  + ", " + contactLead + "proceed on course " + satelliteName + ", maintain VFR" + altWritten + ".",
                callsignSpoken + ", " + contactLeadSpoken + "proceed on course " + satelliteName + ", maintain VFR" + altSpoken + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Landing", satelliteName);
            if (altInfoLabel != null)
                atcComm.infoBoxItemData.NewInfoBoxItem(altInfoLabel, altInfoValue);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = newScript.NewPilotCommunication(false);
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "On course " + satelliteName + ", maintain VFR, " + callsignText + ".",
                "On course " + satelliteName + ", maintain VFR, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;
            return newScript;
        }

        /// <summary>
        /// Runs after the script finishes and only refreshes the controller's available actions; no
        /// aircraft flags change here.
        /// </summary>
        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }

    // -------------------------------------------------------------------------
    //  US_VFR_SatelliteReleaseScript
    //  ATC terminates radar service, assigns the VFR squawk and approves the
    //  frequency change.
    // -------------------------------------------------------------------------

    public class US_VFR_SatelliteReleaseScript : ScriptGenerator
    {
        public US_VFR_SatelliteReleaseScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script     newScript  = new Script(OnScriptComplete);

            // The same sign-off text is appended to both the written and the spoken phrases.
            string signOffClause = ScriptCommon.Signoff(ControllerAI.Region, commonData, true, false);

            atcComm = newScript.NewAtcCommunication(false);
            // Two word orders are registered as alternative phrases of one transmission.
            atcComm.transmission.NewPhrase(
                callsignText  + ", radar service terminated, squawk VFR, frequency change approved" + signOffClause + ".",
                callsignSpoken + ", radar service terminated, squawk VFR, frequency change approved" + signOffClause + ".");
            atcComm.transmission.NewPhrase(
                callsignText  + ", squawk VFR, radar service terminated, frequency change approved" + signOffClause + ".",
                callsignSpoken + ", squawk VFR, radar service terminated, frequency change approved" + signOffClause + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", "VFR (1200)");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = newScript.NewPilotCommunication(false);
            // The readback checks no keywords; its evaluator is flagged to pass on any response.
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Squawk VFR, frequency change, " + callsignText + ".",
                "Squawk VFR, frequency change, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;
            return newScript;
        }

        public override void OnScriptComplete()
        {
            // The flags are changed before the handoff and the refresh, so both run against the
            // released state.
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            // The assigned code is the flight-service squawk pool's conspicuity code for the
            // controller's VFR region.
            flags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool
                .GetConspicuityCode(ControllerAI.VFRAIRegion);
            flags.ResetFlightServiceState(true);
            // Clearing the satellite ICAO ends the satellite-arrival state held in the aircraft's
            // flags.
            flags.usArrivalSatelliteIcao   = string.Empty;

            ControllerAI.HandoffAircraft(TargetAircraft);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

/*
 * Issues the zone entry clearance for a VFR transit, optionally granting the requested flight
 * service first. GenerateScript combines the airport's altimeter, the aircraft's distance and
 * bearing, the VRP route in its flags and the arrival runway into one clearance, with matching
 * info box items and readback. It also stores the runway in vfrTransitRunwayId, which the tower
 * crossing script reads later. OnScriptComplete turns a requested service into an active one when
 * grantService is set, then refreshes the controller's actions.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>VFR zone transit: clearance for zone entry (optional service grant then transit clearance).</summary>
    public class VFR_TransitClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// When true, the requested service's name prefixes the clearance, and completion activates
        /// that service.
        /// </summary>
        private readonly bool grantService;

        public VFR_TransitClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool grantService)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.grantService = grantService;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            Airport ap = ControllerAI.Airport;
            Script script = new Script(OnScriptComplete);

            var (altStr, tsAltim) = StringUtilities.ReturnAltimeterParsed(ap.metar, ap.region);
            bool hasAltimeter = !string.IsNullOrEmpty(tsAltim.text);
            string picAltimText = "";
            string picAltimSpoken = "";
            // The AU region always uses the plain parsed altimeter; other regions pick one of
            // three phrasings at random.
            if (hasAltimeter && ControllerAI.VFRAIRegion == AICommunicationSystem.ControllerAI.AIRegion.AU)
            {
                picAltimText = ", " + tsAltim.text;
                picAltimSpoken = ", " + tsAltim.speak;
            }
            else if (hasAltimeter)
            {
                // Random.value lies in [0,1]: below 0.34 gives the plain form, below 0.67 the
                // airport-name prefix, and the rest the "QNH is" form. That last form is used only
                // if both text and speak begin with "QNH "; otherwise the name-prefix form is
                // used.
                float altimRoll = UnityEngine.Random.value;
                if (altimRoll < 0.34f)
                {
                    picAltimText = ", " + tsAltim.text;
                    picAltimSpoken = ", " + tsAltim.speak;
                }
                else if (altimRoll < 0.67f
                    || !tsAltim.text.StartsWith("QNH ")
                    || !tsAltim.speak.StartsWith("QNH "))
                {
                    picAltimText = ", " + ap.name + " " + tsAltim.text;
                    picAltimSpoken = ", " + ap.name + " " + tsAltim.speak;
                }
                else
                {
                    // Substring(4) removes the four-character "QNH " prefix, so a text of "QNH
                    // 1013" becomes "the", the airport name, then "QNH is 1013".
                    picAltimText = ", the " + ap.name + " QNH is " + tsAltim.text.Substring(4);
                    picAltimSpoken = ", the " + ap.name + " QNH is " + tsAltim.speak.Substring(4);
                }
            }

            int entryAlt = ap.vfrZoneEntryAlt;
            float distNM = TransformUtilities.WorldCoordDistanceMilesFloat(
                ap.WorldCoord, TargetAircraft.WorldPosition.worldCoord);
            // The rounded distance is at least one, so an aircraft 0.4 miles away is still called
            // 1 mile. The bearing runs from the airport to the aircraft, so the cardinal names the
            // aircraft's side of the field.
            int distMiles = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(distNM));
            string bearingCardinal = StringUtilities.GetCompassDirectionCardinal(
                TransformUtilities.WorldCoordBearingBetween(ap.WorldCoord, TargetAircraft.WorldPosition.worldCoord));
            string identificationPhrase = $"identified {distMiles} miles {bearingCardinal} of {ap.name}";

            // A VRP route needs both entry and exit names. With reports required, it changes the
            // request from "clear of the zone" to entering at the entry point.
            bool hasVrpRoute = !string.IsNullOrEmpty(flags.transitVrpEntryName)
                && !string.IsNullOrEmpty(flags.transitVrpExitName);
            string reportNote = "";
            if (flags.transitReportsRequired)
            {
                reportNote = hasVrpRoute
                    ? ", report entering the zone at " + flags.transitVrpEntryName
                    : ", report clear of the zone";
            }

            string runwayId = ap.GetArrivalRunwayForAircraft(TargetAircraft, false);
            // The runway counts only if its id is in the airport's runway table; only then is it
            // stored for the later crossing.
            bool hasRunway = !string.IsNullOrEmpty(runwayId)
                && ap.runwaysById != null
                && ap.runwaysById.ContainsKey(runwayId);
            if (hasRunway)
            {
                flags.vfrTransitRunwayId = runwayId;
            }
            // Without a valid runway, tsRunway stays default and is never read, because every use
            // of it is guarded by hasRunway.
            TextSpeakPhrase tsRunway = hasRunway
                ? ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region)
                : default;

            string routingNote = "";
            string routingNoteSpeak = "";
            // There are four routing cases: entry, threshold and exit; entry and exit; threshold
            // only; or none, which leaves the note empty. The VRP-only case has no runway
            // designator, so text and spoken forms are the same.
            if (hasVrpRoute && hasRunway)
            {
                routingNote = ", routing via " + flags.transitVrpEntryName
                    + ", runway " + tsRunway.text + " threshold"
                    + " and " + flags.transitVrpExitName;
                routingNoteSpeak = ", routing via " + flags.transitVrpEntryName
                    + ", runway " + tsRunway.speak + " threshold"
                    + " and " + flags.transitVrpExitName;
            }
            else if (hasVrpRoute)
            {
                routingNote = ", routing via " + flags.transitVrpEntryName + " and " + flags.transitVrpExitName;
                routingNoteSpeak = routingNote;
            }
            else if (hasRunway)
            {
                routingNote = ", via the runway " + tsRunway.text + " threshold";
                routingNoteSpeak = ", via the runway " + tsRunway.speak + " threshold";
            }

            // The grant ends in ", " so it sits directly before "cleared"; it is empty when
            // granting is off.
            string serviceGrant = grantService ? BuildServiceGrant(flags) : "";

            // With a known runway the aircraft is cleared to enter and route via its threshold;
            // without one, the wording is to cross.
            string pilotEnterVerb = hasRunway ? "enter" : "cross";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {identificationPhrase}, {serviceGrant}cleared to {pilotEnterVerb} the {ap.name} control zone{routingNote}, VFR, not above altitude {entryAlt} feet{picAltimText}{reportNote}.",
                callsignSpoken + ", " + identificationPhrase + ", " + serviceGrant
                + "cleared to " + pilotEnterVerb + " the " + ap.name + " control zone" + routingNoteSpeak
                + ", VFR, not above altitude " + StringUtilities.NumberToWords(entryAlt) + " feet" + picAltimSpoken + reportNote + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", flags.assignedSquawk);
            if (hasVrpRoute && hasRunway)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(
                    "Routing",
                    flags.transitVrpEntryName + " → RWY " + tsRunway.text + " → " + flags.transitVrpExitName);
            }
            else if (hasVrpRoute)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(
                    "Routing",
                    flags.transitVrpEntryName + " → " + flags.transitVrpExitName);
            }
            else if (hasRunway)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(
                    "Routing",
                    "via RWY " + tsRunway.text + " threshold");
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{entryAlt} ft");
            if (hasAltimeter)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsAltim.text);
            }
            atcComm.infoBoxItemData.additive = false;

            string readbackAltimText = hasAltimeter ? ", " + tsAltim.text : "";
            string readbackAltimSpeak = hasAltimeter ? ", " + tsAltim.speak : "";
            // The pilot adds "wilco" only when reports were requested, and reads back the plain
            // altimeter whichever phrasing the controller used.
            string readbackWilco = flags.transitReportsRequired ? ", wilco" : "";

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Readback",
                true,
                $"Cleared to {pilotEnterVerb} the {ap.name} control zone{routingNote}, VFR, not above altitude {entryAlt} feet{readbackAltimText}{readbackWilco}, {callsignText}.",
                "Cleared to " + pilotEnterVerb + " the " + ap.name + " control zone" + routingNoteSpeak + ", VFR, not above altitude " + StringUtilities.NumberToWords(entryAlt) + " feet" + readbackAltimSpeak + readbackWilco + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            return script;
        }

        private string BuildServiceGrant(AircraftStateFlags flags)
        {
            // Basic, Traffic and Flight Following map to labels; any other type, including None,
            // yields an empty string.
            string serviceLabel = flags.requestedFlightServiceType == AircraftStateFlags.FlightServiceType.Basic
                ? "Basic Service"
                : flags.requestedFlightServiceType == AircraftStateFlags.FlightServiceType.Traffic
                    ? "Traffic Service"
                    : flags.requestedFlightServiceType == AircraftStateFlags.FlightServiceType.FlightFollowing
                        ? "Flight Following"
                        : null;
            if (!string.IsNullOrEmpty(serviceLabel))
            {
                return serviceLabel + ", ";
            }
            return "";
        }

        public override void OnScriptComplete()
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

            // The service becomes active only when granting is on and a request is pending. The
            // request is then cleared, the start is stamped with Unity game time in seconds, and
            // the controller's comm value is recorded.
            if (grantService
                && flags.requestedFlightServiceType != AircraftStateFlags.FlightServiceType.None)
            {
                flags.flightServiceType = flags.requestedFlightServiceType;
                flags.requestedFlightServiceType = AircraftStateFlags.FlightServiceType.None;
                flags.flightServiceStartTime = UnityEngine.Time.time;
                flags.flightServiceCommValue = ControllerAI.CommDetails.commValue;
            }

            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Issues the AU VFR airways clearance ("cleared to leave the <departure control zone> or
    /// cleared to <destination>, not above <departure-field elevation + 1,900 rounded to next 500 ft>,
    /// departure frequency <frequency>, squawk <code>").
    ///
    /// The pilot readback is checked for the altitude and squawk; on an incorrect readback
    /// ATC requests the squawk and altitude again.
    /// </summary>
    public class AU_VFR_AirwaysClearanceScript : ScriptGenerator
    {
        /// <summary>
        /// Only sets the departure flag and adds an info box row; the clearance wording does not
        /// depend on it.
        /// </summary>
        private readonly bool wantsFlightFollowing;

        public AU_VFR_AirwaysClearanceScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool wantsFlightFollowing) : base(targetAircraft, controllerAI, isProxy)
        {
            this.wantsFlightFollowing = wantsFlightFollowing;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Airport airport = ControllerAI.Airport;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;

            Script script = new Script(OnScriptComplete);

            // With no flight plan, the runway passed to the frequency lookup is empty.
            string planDepartRunway = flags.hasFlightPlan ? TargetAircraft.FlightPlan.planDepartRunway : string.Empty;

            // Departure frequency
            TextSpeakPhrase tsDepFreq = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                airport.icaoId, airport.GetDepartureFrequencyType(), ControllerAI.Region, commonData, planDepartRunway);

            // Squawk
            if (!flags.HasAssignedSquawk || FrequencyManagement.FlightServiceSquawkPool.IsConspicuityCode(flags.assignedSquawk))
            {
                flags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool.GetServiceSquawk(ControllerAI.VFRAIRegion);
            }
            string squawk = flags.assignedSquawk;

            // Altitude restriction: AU = field elevation + 1,900 ft, rounded to next 500 ft
            int restrictionFeet = ((airport.elevationFeet + 1900 + 499) / 500) * 500; // ceiling to 500 ft increment
            string restrictionWords = StringUtilities.NumberToWords(restrictionFeet);

            // Leave the controller's control zone by default, or the destination airport
            // name when the flight plan's destination is known
            string departCtrSpeak = "leave the " + airport.name + " control zone";
            // A destination ICAO missing from AirportsByIcao keeps the control-zone wording.
            if (flags.hasFlightPlan)
            {
                string destIcao = TargetAircraft.FlightPlan.planDestinationIcao;
                if (commonData.AirportData.AirportsByIcao.TryGetValue(destIcao, out Airport destAirport))
                {
                    departCtrSpeak = WordConverter.FormatAirportName(destAirport.name);
                }
            }

            // Arm flight-following for this departure
            flags.usVfrDepartureClearanceIssued = true;
            flags.usVfrDepartureWantsFF = wantsFlightFollowing;
            // Unlike the US clearance, this is set every time, because the AU clearance always
            // names a departure frequency.
            flags.vfrGroundFlightFollowingRequested = true;
            // Frequency is included, so pilot should check into departure frequency on departure
            if (!flags.lookingForVFRCircuits)
            {
                flags.SetLookingForVFRDeparture(true);
            }

            // ATC airways clearance
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                string.Format("{0}, cleared to {1}, not above {2} feet, departure frequency {3}, squawk {4}.",
                    callsignText, departCtrSpeak, restrictionFeet, tsDepFreq.text, squawk),
                callsignSpoken + ", cleared to " + departCtrSpeak + ", not above " + restrictionWords
                + " feet, departure frequency " + tsDepFreq.speak + ", squawk " + squawk + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Airways Clearance", "Cleared to<br>" + departCtrSpeak);
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", string.Format("Not above<br>{0} ft", restrictionFeet));
            atcComm.infoBoxItemData.NewInfoBoxItem("Departure", tsDepFreq.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);
            if (wantsFlightFollowing)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Flight Following", "After departure");
            }
            // Non-additive, so these rows replace any earlier info box content.
            atcComm.infoBoxItemData.additive = false;

            // Pilot readback
            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                string.Format("Cleared to {0}, not above {1} feet, departure {2}, squawk {3}, {4}.",
                    departCtrSpeak, restrictionFeet, tsDepFreq.text, squawk, callsignText),
                "Cleared to " + departCtrSpeak + ", not above " + restrictionWords
                + " feet, departure " + tsDepFreq.speak + ", squawk " + squawk + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator();
            // The readback passes only when it contains both the exact altitude number and the
            // exact squawk. The wording and frequency are not checked.
            evaluator.NewKeyword(string.Format("{0}", restrictionFeet), KeywordParseRule.NumericExact, "", "");
            evaluator.NewKeyword(squawk ?? "", KeywordParseRule.NumericExact, "", "");
            // This reply is used when the readback fails, asking again for the squawk and
            // altitude.
            evaluator.atcResponse.NewPhrase(
                string.Format("readback squawk {0} and not above {1}", squawk, restrictionFeet),
                "readback squawk " + squawk + " and not above " + restrictionWords);

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

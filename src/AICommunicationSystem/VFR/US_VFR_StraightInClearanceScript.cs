
/*
 * Overrides the straight-in hook of VFR_StraightInClearanceScriptBase for US phrasing. It builds
 * optional altimeter and wind fragments from the airport's METAR and wind data. It offers a
 * wind-inclusive wording only when wind is known, always offers a wording without wind, and fills
 * the info box. It expects a readback whose evaluator keys on the exact spoken runway.
 */
namespace AICommunicationSystem.VFR
{
	public class US_VFR_StraightInClearanceScript : VFR_StraightInClearanceScriptBase
	{
		public US_VFR_StraightInClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
			: base(targetAircraft, controllerAI, isProxy) { }

		protected override void BuildStraightInCommunication(Script script)
		{
			(string parsedType, TextSpeakPhrase parsedAltimeter) = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);

			// With no parsed altimeter text, both altimeter fragments and the Altimeter info entry
			// are left out.
			bool hasAltimeter = !string.IsNullOrEmpty(parsedAltimeter.text);

			// In the display form an "Altimeter"-typed value is prefixed with "altimeter " and any
			// other type is used bare. The spoken form always uses the bare speak text, since that
			// already carries its own wording.
			string altimeterPhrase = hasAltimeter
				? (parsedType == "Altimeter" ? $", altimeter {parsedAltimeter.text}" : $", {parsedAltimeter.text}")
				: "";
			string altimeterPhraseSpeak = hasAltimeter ? $", {parsedAltimeter.speak}" : "";

			string windPhrase = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
			// Every "000" in the wind phrase becomes "360", e.g. a phrase containing "000" at some
			// speed is given as "360" at that speed.
			if (!string.IsNullOrEmpty(windPhrase) && windPhrase.Contains("000"))
			{
				windPhrase = windPhrase.Replace("000", "360");
			}

			atcComm = script.NewAtcCommunication(false);

			// The wind wording is an extra alternative; the no-wind wording below is always added,
			// so at least one phrase exists.
			if (!string.IsNullOrEmpty(windPhrase))
			{
				atcComm.transmission.NewPhrase(
					$"{callsignText}, make straight-in runway {tsRunway.text}, {windPhrase}{altimeterPhrase}{trafficInfo}, report 3 mile final.",
					$"{callsignSpoken}, make straight-in runway {tsRunway.speak}, {windPhrase}{altimeterPhraseSpeak}{trafficInfo}, report 3 mile final.");
			}

			atcComm.transmission.NewPhrase(
				$"{callsignText}, make straight-in runway {tsRunway.text}{altimeterPhrase}{trafficInfo}, report 3 mile final.",
				$"{callsignSpoken}, make straight-in runway {tsRunway.speak}{altimeterPhraseSpeak}{trafficInfo}, report 3 mile final.");

			atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
			atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");

			if (hasAltimeter)
			{
				atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", parsedAltimeter.text);
			}

			atcComm.infoBoxItemData.additive = false;

			pilotComm = script.NewPilotCommunication(false);
			action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
				$"Straight-in runway {tsRunway.text}{altimeterPhrase}, report 3 mile final, {callsignText}.",
				$"Straight-in runway {tsRunway.speak}{altimeterPhraseSpeak}, report 3 mile final, {callsignSpoken}.");

			// Join evaluator keyed on the exact spoken runway; a null speak value is replaced by
			// an empty keyword. atcResponse supplies the straight-in wording tied to this
			// evaluator.
			evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
			evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
			evaluator.atcResponse.NewPhrase($"straight-in runway {tsRunway.text}", $"straight-in runway {tsRunway.speak}");
		}
	}
}

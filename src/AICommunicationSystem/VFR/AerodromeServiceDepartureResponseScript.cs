/*
 * GenerateScript clears the holding-position flag, builds the ATC reply, then offers two pilot
 * actions: one matched by "taking off" or "lining up", and one matched by "holding". The holding
 * action pushes AerodromeServiceHoldingPositionScript, which sets that flag on its completion.
 * Both actions share a say-again prompt for replies they cannot match. OnScriptComplete records a
 * takeoff report whenever the holding flag is still false at that point.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// ATC response to a pilot departure request.  Gives traffic and wind; at an information aerodrome, take off is at the pilot's discretion.  The pilot then reports either taking off or holding position; holding position is acknowledged by the holding position script.
    /// </summary>
    public class AerodromeServiceDepartureResponseScript : ScriptGenerator
    {
        public AerodromeServiceDepartureResponseScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            // Cleared first so a hold left over from an earlier exchange cannot stop
            // OnScriptComplete from recording the takeoff report.
            TargetAircraft.AircraftStateFlags.aerodromeServiceHoldingPosition = false;

            bool info = AerodromeServicePhrases.IsInformation(ControllerAI);
            string wind = AerodromeServicePhrases.SurfaceWind(ControllerAI);
            string windSeg = !string.IsNullOrEmpty(wind) ? ", " + wind : "";
            TextSpeakPhrase traffic = AerodromeServicePhrases.Traffic(ControllerAI, TargetAircraft, false);

            atcComm = script.NewAtcCommunication();
            // At an information aerodrome, takeoff is left to the pilot and info box items are
            // filled; otherwise only traffic and wind are passed.
            if (info)
            {
                atcComm.transmission.NewPhrase($"{callsignText}, {traffic.text}, take off at your discretion{windSeg}.", $"{callsignSpoken}, {traffic.speak}, take off at your discretion{windSeg}.");

                // With a wind, a second phrasing that leads with the wind is added; without one,
                // only the first phrasing exists.
                if (!string.IsNullOrEmpty(wind))
                    atcComm.transmission.NewPhrase($"{callsignText}, {wind}, take off at your discretion, {traffic.text}.", $"{callsignSpoken}, {wind}, take off at your discretion, {traffic.speak}.");

                atcComm.infoBoxItemData.NewInfoBoxItem("Departure", "At your discretion");
                if (!string.IsNullOrEmpty(wind))
                    atcComm.infoBoxItemData.NewInfoBoxItem("Wind", wind);

                atcComm.infoBoxItemData.additive = false;
            }
            else
                atcComm.transmission.NewPhrase($"{callsignText}, {traffic.text}{windSeg}.", $"{callsignSpoken}, {traffic.speak}{windSeg}.");

            string runwayIdText = "";
            string runwayIdSpeak = "";
            // The takeoff call names the runway only when one is assigned. For example, an
            // assigned runway gives "Taking off, runway <id>, callsign." and an empty one gives
            // "Taking off, callsign."
            string assigned = TargetAircraft.AircraftStateFlags.assignedRunway;
            if (!string.IsNullOrEmpty(assigned))
            {
                TextSpeakPhrase rwy = ScriptCommon.ReturnTextSpeakRunway(assigned, ControllerAI.Region);
                runwayIdText = ", runway " + rwy.text;
                runwayIdSpeak = ", runway " + rwy.speak;
            }
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Taking Off", true, $"Taking off{runwayIdText}, {callsignText}.", $"Taking off{runwayIdSpeak}, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true);
            // Either keyword selects this action, so a "lining up" reply also counts as the
            // takeoff report.
            evaluator.NewKeyword("taking off", KeywordParseRule.Exact);
            evaluator.NewKeyword("lining up", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase("say again, are you taking off or holding position?", "say again, are you taking off or holding position?");

            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Holding Position", true, $"Roger, holding position, {callsignText}.", $"Roger, holding position, {callsignSpoken}.");
            action.cacheTranscription = true;
            // Only the holding action pushes a follow-up script; the taking-off action pushes
            // none.
            action.pushScriptOnSuccess = new AerodromeServiceHoldingPositionScript(TargetAircraft, ControllerAI, IsProxy);
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.NewKeyword("holding", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase("say again, are you taking off or holding position?", "say again, are you taking off or holding position?");

            return script;
        }

        public override void OnScriptComplete()
        {
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            if (!flags.aerodromeServiceHoldingPosition)
                flags.aerodromeServiceTakingOffReported = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}

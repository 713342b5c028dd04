/*
 * Handles a direct-to request that arrives either by CPDLC text or by voice. The CPDLC path takes
 * the fourth word of the cached message as the waypoint name and runs the handler script's
 * rejection checks in the handler's order. It then either replies UNABLE, or replies with the
 * clearance and updates the aircraft's path at once, as DoDirectToFixScript does. The voice path
 * refuses during landing, during a direct-to-airport segment or during vectoring, can verify the
 * callsign first, and then matches a waypoint from the transcribed words. Depending on the match
 * it pushes either the handler script or the say-waypoint script.
 */
using System.Collections.Generic;
using System.Text;

namespace AICommunicationSystem
{
    public class RequestDirectToFixEvaluatorScript : ScriptGenerator
    {
        /// <summary>
        /// Passed on as the say-waypoint script's failureToUnderstand flag, which gives a repeat
        /// attempt the "broke up" wording.
        /// </summary>
        private bool isRepeat;
        /// <summary>
        /// When true, the voice path leaves out its callsign evaluator. The say-callsign and
        /// say-waypoint scripts set it when they push this script again, so the flow does not loop.
        /// </summary>
        private bool skipCallsign;
        public RequestDirectToFixEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign = false, bool isRepeat = false) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isRepeat = isRepeat;
            this.skipCallsign = skipCallsign;
        }

        public override CPDLCScript GenerateCpdlcScript()
        {
            CPDLCScript script = new CPDLCScript();

            string cachedCpdlc = ControllerAI.CommonData.CachedCPDLCMessage.Value;
            string[] cachedCpdlcSplit = cachedCpdlc.Split(' ');
            // Fewer than four space-separated words leaves no word at index 3 to use as the
            // waypoint name. Consecutive spaces produce empty entries, and those still count
            // toward this length.
            if (cachedCpdlcSplit.Length < 4)
            {
                EventLogger.Log(
                    "[DirectFix] CPDLC: Direct to message does not contain the correct amount of words.. " +
                    $"Words in string: {cachedCpdlcSplit.Length}.. " +
                    $"message: {cachedCpdlc}",
                    false
                );

                script.AddCPDLCMessageToScript("UNABLE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                return script;
            }

            // The fourth word must equal a waypoint nameId exactly, including its case, because
            // the Find below uses ordinal equality.
            string waypointName = cachedCpdlc.Split(' ')[3];
            WaypointPath completePath = TargetAircraft.FlightPlan.ReturnCompletePath();
            Waypoint waypoint = completePath.Waypoints.Find(c => c.nameId == waypointName);
            // Find returns null when no waypoint on the complete path has that name.
            if (waypoint == default)
            {
                EventLogger.Log(
                    "[DirectFix] CPDLC: Direct to message contains invalid waypoint name.. " +
                    $"Waypoint name: {waypointName}..",
                    false
                );

                script.AddCPDLCMessageToScript("UNABLE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                return script;
            }

            // The handler is created only so its Query checks can be reused; its GenerateScript is
            // never called here.
            RequestDirectToFixHandlerScript requestDirectToFixHandlerScript = new RequestDirectToFixHandlerScript(TargetAircraft, ControllerAI, IsProxy, waypoint);
            // The checks run in the same order as the handler's voice refusals. The first one that
            // matches returns UNABLE and logs its reason.
            if (requestDirectToFixHandlerScript.QuerySameWaypointName(waypoint))
            {
                script.AddCPDLCMessageToScript("UNABLE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                EventLogger.Log(
                    "[DirectFix] CPDLC: Player requested direct to a waypoint that matches their current waypoint.. Rejected request..",
                    false
                );
                return script;
            }

            if (requestDirectToFixHandlerScript.QueryIsWaypointBehindPlayer())
            {
                script.AddCPDLCMessageToScript("UNABLE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                EventLogger.Log(
                    "[DirectFix] CPDLC: Player requested direct to a waypoint that is behind them.. Rejected request..",
                    false
                );
                return script;
            }

            if (requestDirectToFixHandlerScript.QueryInVectorSegment())
            {
                script.AddCPDLCMessageToScript("UNABLE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                EventLogger.Log(
                    "[DirectFix] CPDLC: Player requested direct to a waypoint that is in a vector segment.. Rejected request..",
                    false
                );
                return script;
            }

            if (requestDirectToFixHandlerScript.QueryWaypointInApproach())
            {
                script.AddCPDLCMessageToScript("UNABLE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                EventLogger.Log(
                    "[DirectFix] CPDLC: Player requested direct to a waypoint that is part of an approach when they are not in one.. Rejected request..",
                    false
                );
                return script;
            }

            if (requestDirectToFixHandlerScript.QueryIsWaypointTooFar())
            {
                script.AddCPDLCMessageToScript("UNABLE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                EventLogger.Log(
                    "[DirectFix] CPDLC: Player requested direct to a waypoint that is too far from their current position.. Rejected request..",
                    false
                );
                return script;
            }

            if (requestDirectToFixHandlerScript.QueryInSTAR())
            {
                script.AddCPDLCMessageToScript("UNABLE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                EventLogger.Log("[CPDLC] Direct-to rejected — aircraft in STAR", false);
                return script;
            }

            if (requestDirectToFixHandlerScript.QueryIsFutureVectorsInFlightPlan())
            {
                script.AddCPDLCMessageToScript("UNABLE", CPDLCSystem.CPDLCHeader.ResponseRequired.NE);
                EventLogger.Log("[CPDLC] Direct-to rejected — flight plan has future vectors", false);
                return script;
            }

            { // accepted DCT request
                // In the accepted case the reply carries the trimmed, upper-cased fix name. The
                // path update below happens as soon as this CPDLC script is generated.
                script.AddCPDLCMessageToScript(
                    "CLEARED DIRECT TO " + waypoint.nameId.Trim().ToUpper(),
                    CPDLCSystem.CPDLCHeader.ResponseRequired.NE
                );

                Waypoint currentWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;
                // This is the same segment test as in DoDirectToFixScript, but the path advance is
                // given the aircraft's CommonData instead of the controller's.
                bool bothFixesNotInPath =
                    !(currentWaypoint.isSid && waypoint.isSid ||
                      currentWaypoint.isRoute && waypoint.isRoute ||
                      currentWaypoint.isStar && waypoint.isStar);
                if (bothFixesNotInPath)
                {
                    WaypointPath targetAircraftWptPath = TargetAircraft.WaypointPath;
                    Airport destinationAirport =
                        ControllerAI.CommonData.AirportData.AirportsByIcao[TargetAircraft.FlightPlan.planDestinationIcao];

                    Singleton<FlightPlanningUtilities>.main.AdvanceFlightPath(
                        targetAircraftWptPath, TargetAircraft, destinationAirport, TargetAircraft.CommonData);
                }

                TargetAircraft.WaypointPath.SetIndexFromSampleIdMinusOne(waypoint.nameId, false);
                TargetAircraft.AircraftStateFlags.clearedDirectWaypointId = waypoint.nameId;
            }

            return script;
        }


        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            AircraftStateFlags targetAircraftStateFlags = TargetAircraft.AircraftStateFlags;
            
            // If both the current words and LastWords are empty, the matcher returns an empty
            // string and the say-waypoint script is pushed.
            List<string> words = ControllerAI.CommonData.SpeechTranscription.Words;
            if (words.Count == 0)
            {
                words = ControllerAI.CommonData.SpeechTranscription.LastWords;
            }

            // These two refusals come before the callsign check and the waypoint matching. Neither
            // attaches a pilot action.
            if (targetAircraftStateFlags.isLandingPhase || targetAircraftStateFlags.isInClearedDirectToAirportSegment)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    callsignText + ", unable direct at this time.",
                    callsignSpoken + ", unable direct at this time."
                );

                return script;
            }

            if (targetAircraftStateFlags.currentVectorInstruction.IsInVectorSegment)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    callsignText + ", you're currently being vectored, unable direct at this time.",
                    callsignSpoken + ", you're currently being vectored, unable direct at this time."
                );

                return script;
            }

            // say callsign is not accounted in cpdlc script
            if (!skipCallsign)
            {
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
                // The evaluator requires the numeric part of the callsign. When it fails, the
                // say-callsign script is pushed, and that script later pushes this one again with
                // skipCallsign set.
                evaluator = evalComm.NewEvaluator(appendRule:ElementAppendRule.Join);

                evaluator.NewKeyword(
                    callsignNumber ?? "",
                    KeywordParseRule.CallsignExactNumeric
                );

                evaluator.pushScriptOnFailure = new RequestDirectToFixSayCallsignScript(
                    TargetAircraft,
                    ControllerAI,
                    IsProxy
                );
            }

            // The match is made while the script is built, using the words chosen above rather
            // than anything said later.
            string resultWp = MatchWaypointFromTranscription(
                TargetAircraft,
                words,
                callsignNumber
            );

            EvaluatorCommunication evalCommunication = script.NewEvaluatorCommunication();
            Waypoint waypoint;

            // Alternative waypoint not given
            if (string.IsNullOrEmpty(resultWp))
            {
                // An empty result means no waypoint was recognised. isRepeat decides whether the
                // say-waypoint script uses its first-time wording or its say-again wording.
                evalCommunication.pushScriptOnStart = new RequestDirectToFixSayWaypointScript(
                    TargetAircraft,
                    ControllerAI,
                    IsProxy,
                    isRepeat
                );

                return script;
            }

            // Alternative waypoint given
            WaypointPath wptPath = TargetAircraft.FlightPlan.ReturnCompletePath();
            // The matched name is turned back into its Waypoint on the complete path, and the
            // handler script then validates that waypoint and asks for confirmation.
            waypoint = wptPath.Waypoints.Find(c => c.nameId == resultWp);
            evalCommunication.pushScriptOnStart = new RequestDirectToFixHandlerScript(
                TargetAircraft,
                ControllerAI,
                IsProxy,
                waypoint
            );

            return script;
        }


        /// <summary>
        /// Returns the name of a waypoint the transcription refers to, or an empty string.
        /// Candidates are only waypoints in the flight plan that are neither go-around nor runway
        /// points. The first pass returns at once on an exact word match, checking words in order
        /// and, for each word, waypoints in path order. Otherwise the words are rebuilt into one
        /// normalised string, and PhoneticMatcher chooses the best candidate for the operative
        /// word.
        /// </summary>
        public static string MatchWaypointFromTranscription(
            Aircraft aircraft,
            List<string> cachedWords,
            string callsignNumber)
        {
            if (cachedWords.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder stringBuilder = new StringBuilder();
            WaypointPath wptPath = aircraft.FlightPlan.ReturnCompletePath();

            foreach (string word in cachedWords)
            {
                foreach (Waypoint cachedWaypoint in wptPath.Waypoints)
                {
                    // This comparison is exact and case-sensitive, so a word that differs only in
                    // case falls through to the phonetic pass.
                    if(cachedWaypoint.isInFlightPlan &&
                        !cachedWaypoint.isGoAround &&
                        !cachedWaypoint.isRunway &&
                        cachedWaypoint.nameId == word)
                    {
                        return cachedWaypoint.nameId;
                    }
                }
            }

            foreach (string word in cachedWords)
            {
                string cachedWord = word.ToLower();
                int originalLength = cachedWord.Length;
                string phoneticLetter = StringUtilities.ReturnPhoneticLetter(cachedWord);
                // A change in length is taken to mean ReturnPhoneticLetter converted the word.
                // When the length is unchanged, the original word is kept with its original case,
                // not the lower-cased copy.
                cachedWord = phoneticLetter.Length != originalLength ? phoneticLetter : word;
                cachedWord = StringUtilities.CapitalizeIndividualLetters(cachedWord);

                stringBuilder.Append(cachedWord);
                stringBuilder.Append(" ");
            }

            string operativeWords = stringBuilder.ToString();
            if (string.IsNullOrEmpty(operativeWords))
            {
                return string.Empty;
            }

            // Remove callsign number if it exists
            if (!string.IsNullOrEmpty(callsignNumber))
            {
                // string.Replace is ordinal and case-sensitive, and it removes every occurrence of
                // the callsign number, including one inside a longer token.
                operativeWords = operativeWords.Replace(callsignNumber, string.Empty);
            }

            // Normalize stt variations of "direct to fix" to "direct"
            operativeWords = operativeWords.Replace("direct to fix", "direct");
            operativeWords = operativeWords.Replace("direct 2", "direct");
            // This runs after the "direct to fix" replacement, so that longer phrase has already
            // collapsed to "direct" instead of being left as "direct fix".
            operativeWords = operativeWords.Replace("direct to", "direct");
            operativeWords = operativeWords.Replace("direct2", "direct");
            operativeWords = operativeWords.Replace("directto", "direct");
            operativeWords = operativeWords.Replace("directtofix", "direct");

            operativeWords = StringUtilities.ConcatenateNumbersAndCapitalLetters(operativeWords);

            List<string> waypointNames = new List<string>();
            foreach (Waypoint wpt in wptPath.Waypoints)
            {
                if (wpt.isInFlightPlan && !wpt.isGoAround && !wpt.isRunway)
                {
                    waypointNames.Add(wpt.nameId);
                }
            }

            // With exactly one transcribed word, that raw word is used, so the normalised string
            // only affects input of two or more words.
            string operativeWord = cachedWords.Count == 1
                ? cachedWords[0]
                : PhoneticMatcher.FindOperativeWord(operativeWords);

            if (string.IsNullOrEmpty(operativeWord))
            {
                return string.Empty;
            }

            // The candidates here are the same filtered names as in the exact-match pass.
            PhoneticMatcher matcher = new PhoneticMatcher(waypointNames);
            string result = matcher.FindBestMatch(operativeWord);
            return result;
        }
    }
}

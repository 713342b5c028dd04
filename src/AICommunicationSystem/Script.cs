/*
 * Builds and holds the data for a scripted radio exchange: a Script keeps an ordered list of
 * communications that its factory methods create, flag, append and hand back for the caller to
 * fill. ATC, traffic and automatic communications carry a Transmission of text and speech phrase
 * pairs, pilot communications carry player actions, and evaluator communications carry parse
 * evaluators whose keywords are matched against a readback. When a readback fails,
 * ParseEntry.ReturnResponsePhrase keeps the evaluators at the lowest priority value and either
 * returns one evaluator's own correction or joins their responses into one negative reply.
 * InfoBoxItemData queues title and value pairs, titled by its constants, alongside an ATC
 * communication.
 */
using System;
using System.Collections.Generic;
namespace AICommunicationSystem
{
    /// <summary>
    /// Communications are kept in the order they are added, whether by the factory methods or by
    /// CombineScripts.
    /// </summary>
    public class Script
    {
        /// <summary>
        /// The callback may be null; TakeoffClearanceScript builds a Script this way, with no
        /// communications, when its runway lookup fails.
        /// </summary>
        public Script(Action onScriptComplete)
        {
            OnScriptComplete = onScriptComplete;
        }
        public List<Communication> communications = new List<Communication>();
        public Action OnScriptComplete { get; private set; }
        /// <summary>
        /// Replaces the callback set by the constructor; the last call wins.
        /// </summary>
        public void SetOnScriptComplete(Action onScriptComplete)
        {
            OnScriptComplete = onScriptComplete;
        }
        /// <summary>
        /// This factory has no terminate flag. The takeoff script calls it with
        /// evaluateCachedTranscription true when it asks a player for a callsign.
        /// </summary>
        public EvaluatorCommunication NewEvaluatorCommunication(bool evaluateCachedTranscription = false, bool suppressAutoRespond = false)
        {
            EvaluatorCommunication newEval = new EvaluatorCommunication();
            newEval.evaluateCachedTranscription = evaluateCachedTranscription;
            newEval.suppressAutoRespond = suppressAutoRespond;
            communications.Add(newEval);
            return newEval;
        }
        /// <summary>
        /// Each factory appends before returning, so the caller fills in an object that is already
        /// in the list, and the Script holds that same instance.
        /// </summary>
        public AtcCommunication NewAtcCommunication(bool terminateOnExit = false, bool suppressAutoRespond = false)
        {
            AtcCommunication newAtc = new AtcCommunication();
            newAtc.terminateScriptOnAtcExit = terminateOnExit;
            newAtc.suppressAutoRespond = suppressAutoRespond;
            communications.Add(newAtc);
            return newAtc;
        }
        /// <summary>
        /// terminateScriptOnAtcExit is a base-class field, so it is set on pilot communications
        /// too.
        /// </summary>
        public PilotCommunication NewPilotCommunication(bool terminateOnExit = false, bool suppressAutoRespond = false)
        {
            PilotCommunication newPilot = new PilotCommunication();
            newPilot.terminateScriptOnAtcExit = terminateOnExit;
            newPilot.suppressAutoRespond = suppressAutoRespond;
            communications.Add(newPilot);
            return newPilot;
        }
        /// <summary>
        /// This is the only factory whose terminate flag defaults to true. It takes no
        /// suppressAutoRespond argument, so that flag stays false.
        /// </summary>
        public PlayerAutoCommunication NewGenericCommunication(bool terminateOnExit = true)
        {
            PlayerAutoCommunication newAuto = new PlayerAutoCommunication();
            newAuto.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(newAuto);
            return newAuto;
        }
        /// <summary>
        /// suppressAutoRespond is not set here, so it stays false on traffic messages.
        /// </summary>
        public TrafficCommunication NewTrafficCommunication(bool terminateOnExit = false)
        {
            TrafficCommunication newAtc = new TrafficCommunication();
            newAtc.terminateScriptOnAtcExit = terminateOnExit;
            communications.Add(newAtc);
            return newAtc;
        }
        /// <summary>
        /// A null script is ignored. addScript must not be this script, because adding to a List
        /// while a foreach enumerates it throws InvalidOperationException.
        /// </summary>
        public void CombineScripts(Script addScript)
        {
            if (addScript == null)
                return;

            // Communication is a class, so the same objects end up in both lists and a change made
            // through either script shows in both. The added entries follow this script's own
            // entries, and addScript's callback is not taken over.
            foreach (Communication addCommunication in addScript.communications)
            {
                communications.Add(addCommunication);
            }
        }
    }
    /// <summary>
    /// Shared flags for every entry in Script.communications. The factories set
    /// terminateScriptOnAtcExit and suppressAutoRespond from their arguments.
    /// </summary>
    [Serializable]
    public abstract class Communication
    {
        public bool terminateScriptOnAtcExit;
        public bool isRepeat;
        /// <summary>
        /// On a pilot communication, its reply is not spoken automatically. On any other
        /// communication, the pilot communication that follows it is not.
        /// </summary>
        public bool suppressAutoRespond;
    }

    /// <summary>
    /// Holds parse evaluators and an optional generator in pushScriptOnStart; the takeoff script
    /// sets that generator to a callsign check.
    /// </summary>
    [Serializable]
    public class EvaluatorCommunication : Communication
    {
        public List<ParseEvaluator> parseEvaluators = new List<ParseEvaluator>();
        public ScriptGenerator pushScriptOnStart;
        public bool evaluateCachedTranscription;
        public bool pushLastTranscriptionToCachedOnStart;
        /// <summary>
        /// Builds the evaluator exactly as ParseEntry.NewEvaluator does, appends it, and returns it
        /// so keywords and responses can be added.
        /// </summary>
        public ParseEvaluator NewEvaluator(bool isRequired = true, int priority = 0, string key = "", ElementAppendRule appendRule = ElementAppendRule.Join)
        {
            ParseEvaluator newEvaluator = new ParseEvaluator();
            newEvaluator.isRequired = isRequired;
            newEvaluator.priority = priority;
            newEvaluator.scriptKey = key;
            newEvaluator.elementAppendRule = appendRule;
            parseEvaluators.Add(newEvaluator);
            return newEvaluator;
        }
    }
    /// <summary>
    /// infoBoxItemData is kept apart from the spoken transmission; the takeoff script adds the
    /// cleared runway to it.
    /// </summary>
    [Serializable]
    public class AtcCommunication : Communication
    {
        public Transmission transmission = new Transmission();
        public InfoBoxItemData infoBoxItemData = new InfoBoxItemData();
    }

    [Serializable]
    public class TrafficCommunication : Communication
    {
        public Transmission transmission = new Transmission();
    }
    [Serializable]
    public class PlayerAutoCommunication : Communication
    {
        public Transmission transmission = new Transmission();
    }

    [Serializable]
    public class PilotCommunication : Communication
    {
        public List<PlayerAction> playerActions = new List<PlayerAction>();

        public float lastCommRepeatTime = 18f;
        public int maxFailureCountOverride = -1;
        public bool passAndCacheIfNoActionsFound;

        public bool HasActions => playerActions.Count > 0;

        /// <summary>
        /// ScriptCommon builds this action, and it is appended just like one made by NewAction.
        /// </summary>
        public PlayerAction NewNoneAction(Aircraft aircraft, CommonData commonData)
        {
            PlayerAction newAction = ScriptCommon.NoneAction(aircraft, commonData);
            playerActions.Add(newAction);
            return newAction;
        }
        /// <summary>
        /// A phrase is added only when text or speech is non-empty. With both empty the
        /// transmission stays empty here, and callers such as the takeoff script add their phrase
        /// afterwards.
        /// </summary>
        public PlayerAction NewAction(Aircraft aircraft, CommonData commonData, string actionName, bool showAction = true,
            string textPhrase = "", string speakPhrase = "")
        {
            PlayerAction newAction = new PlayerAction(aircraft, commonData);
            newAction.actionName = actionName;
            newAction.showAction = showAction;
            if (!string.IsNullOrEmpty(textPhrase) || !string.IsNullOrEmpty(speakPhrase))
            {
                newAction.transmission.NewPhrase(textPhrase, speakPhrase);
            }
            playerActions.Add(newAction);
            return newAction;
        }
    }


    /// <summary>
    /// The string constants are the titles that callers pass to NewInfoBoxItem, for example
    /// clearedForTakeoffRunway paired with the runway text.
    /// </summary>
    public class InfoBoxItemData
    {
        public bool additive = false;
        public bool clearItems = false;
        public List<InfoBoxData> infoBoxItems = new List<InfoBoxData>();
        /// <summary>
        /// A clear also appends one entry: a default InfoBoxData whose title and info are both
        /// null.
        /// </summary>
        public void ClearInfoBoxes()
        {
            clearItems = true;
            infoBoxItems.Add(new InfoBoxData());
        }
        public void NewInfoBoxItem(string title, string info)
        {
            InfoBoxData newData = new InfoBoxData(title, info);
            infoBoxItems.Add(newData);
        }

        public const string groundFreq = "Ground Frequency";
        public const string towerFreq = "Tower Frequency";
        public const string departFreq = "Departure Frequency";
        public const string centerFreq = "Center Frequency";
        public const string approachFreq = "Approach Frequency";
        public const string squawk = "Squawk";
        public const string altClearance = "Altitude Clearance";
        public const string radarVectors = "Radar Vectors";
        public const string sid = "SID";
        public const string star = "STAR";
        public const string transition = "Transition";
        public const string pushbackDir = "Pushback Direction";
        public const string taxiVia = "Taxi Via";
        public const string crossRunway = "Cross Runway";
        public const string holdShort = "Hold Short";
        public const string holdPosition = "Hold Position";
        public const string taxiRunway = "Taxi to Runway";
        public const string taxiGate = "Taxi to Gate";
        public const string taxiRamp = "Taxi to Ramp";
        public const string taxiCargo = "Taxi to Cargo";
        public const string provisionalGate = "Expect Gate";
        public const string provisionalRamp = "Expect Ramp";
        public const string provisionalCargo = "Expect Cargo";
        public const string backtrackRunway = "Backtrack Runway";
        public const string landingRunway = "Landing Runway";
        public const string clearedForTakeoffRunway = "Cleared for Takeoff";
        public const string clearedForLandingRunway = "Cleared for Landing";
        public const string clearedDirect = "Cleared Direct";
        public const string descendVia = "Descend Via";
        public const string altimeter = "Altimeter";
        public const string atis = "ATIS";
        public const string cross = "Cross Waypoint";
        public const string approachType = "Approach Type";
        public const string atOrAbove = "At or Above";
        public const string maintain = "Maintain";
        public const string startup = "Startup";
        public const string leaveStar  = "Leave STAR Heading";
        public const string leaveFix   = "Leave Fix Heading";
        public const string releaseStatus = "Release Status";

        /// <summary>
        /// As a struct, a default instance has null title and null info.
        /// </summary>
        public struct InfoBoxData
        {
            public string title;
            public string info;
            public InfoBoxData(string title, string info)
            {
                this.title = title;
                this.info = info;
            }
        }
    }

    /// <summary>
    /// A pool of alternative phrasings, from which ReturnRandomPhrase picks one per use.
    /// </summary>
    [Serializable]
    public class Transmission
    {
        public bool HasPhrases => textSpeakPhrases.Count > 0;
        public List<TextSpeakPhrase> textSpeakPhrases = new List<TextSpeakPhrase>();

        public void NewPhrase(string text, string speak)
        {
            TextSpeakPhrase transmitPhrase = new TextSpeakPhrase(text, speak);
            textSpeakPhrases.Add(transmitPhrase);
        }
        public void NewPhrase(string input)
        {
            var transmitPhrase = new TextSpeakPhrase(input);
            textSpeakPhrases.Add(transmitPhrase);
        }
        /// <summary>
        /// The phrase is appended as given, without building a new one.
        /// </summary>
        public void NewPhrase(TextSpeakPhrase tsPhrase)
        {
            textSpeakPhrases.Add(tsPhrase);
        }

        /// <summary>
        /// An empty pool gives a newly built TextSpeakPhrase, and a pool of one skips the random
        /// draw. Otherwise UnityEngine.Random.Range with int arguments excludes its upper bound, so
        /// with 3 phrases num is 0, 1 or 2.
        /// </summary>
        public TextSpeakPhrase ReturnRandomPhrase()
        {
            if (textSpeakPhrases.Count == 0)
                return new TextSpeakPhrase();
            if (textSpeakPhrases.Count == 1)
                return textSpeakPhrases[0];

            int num = UnityEngine.Random.Range(0, textSpeakPhrases.Count);
            return textSpeakPhrases[num];
        }
    }

    /// <summary>
    /// Holds the evaluators for one readback and the wording used to list the failed ones.
    /// </summary>
    public class ParseEntry
    {
        /// <summary>
        /// These are appended as they are. The divider gets no space because each element brings
        /// its own leading space, and the penultimate word is preceded by a space.
        /// </summary>
        public string failurePrefix = "Negative,";
        public string failureDivider = ",";
        public string faiurePenultimate = "and";
        public bool HasEvaluators => parseEvaluators.Count > 0;
        public List<ParseEvaluator> parseEvaluators = new List<ParseEvaluator>();
        public ParseEvaluator NewEvaluator(bool isRequired = true, int priority = 0, string key = "",
            ElementAppendRule appendRule = ElementAppendRule.Join)
        {
            ParseEvaluator newEvaluator = new ParseEvaluator();
            newEvaluator.isRequired = isRequired;
            newEvaluator.priority = priority;
            newEvaluator.scriptKey = key;
            newEvaluator.elementAppendRule = appendRule;
            parseEvaluators.Add(newEvaluator);
            return newEvaluator;
        }
        /// <summary>
        /// Builds the ATC reply to a failed readback. Only evaluators at the lowest priority value
        /// count. A Replace (Standalone) evaluator among them short-circuits with its own phrase.
        /// </summary>
        public TextSpeakPhrase ReturnResponsePhrase(List<ParseEvaluator> useEvaluators)
        {
            // Starts at the largest int, so it finds the lowest priority value among the
            // evaluators.
            int priority = int.MaxValue;
            foreach (var evaluator in useEvaluators)
            {
                if (priority >= evaluator.priority)
                    priority = evaluator.priority;
            }

            List<ParseEvaluator> usedEvaluators = new List<ParseEvaluator>();
            foreach (var evaluator in useEvaluators)
            {
                // Keeps each evaluator whose priority equals the minimum, so evaluators with
                // higher values are left out of this reply.
                if (evaluator.priority > priority)
                    continue;
                usedEvaluators.Add(evaluator);
            }

            // The first Replace evaluator in list order wins, and its phrase is returned without
            // the prefix.
            foreach (var evaluator in usedEvaluators)
            {
                if (evaluator.elementAppendRule == ElementAppendRule.Replace)
                {
                    return evaluator.atcResponse.ReturnRandomPhrase();
                }
            }

            // An empty useEvaluators leaves usedEvaluators empty, so the reply is just the prefix
            // and a period: "Negative,.".
            System.Text.StringBuilder failureTextBuilder = new System.Text.StringBuilder();
            System.Text.StringBuilder failureSpeakBuilder = new System.Text.StringBuilder();
            failureTextBuilder.Append(failurePrefix);
            failureSpeakBuilder.Append(failurePrefix);
            // Only Join evaluators add text. For three of them this gives "Negative, A, B and C.",
            // and for one it gives "Negative, A.".
            for (int i = 0; i < usedEvaluators.Count; i++)
            {
                var element = usedEvaluators[i];
                if (element.elementAppendRule == ElementAppendRule.Join)
                {
                    // Add a space and the element
                    failureTextBuilder.Append(" " + element.atcResponse.ReturnRandomPhrase().text);
                    failureSpeakBuilder.Append(" " + element.atcResponse.ReturnRandomPhrase().speak);

                    // This counts every evaluator that was used, not only Join ones.
                    if (usedEvaluators.Count < 2)
                    {
                        failureTextBuilder.Append(".");
                        failureSpeakBuilder.Append(".");
                        var compilePhrase = new TextSpeakPhrase(failureTextBuilder.ToString(),failureSpeakBuilder.ToString());
                        return compilePhrase;
                    }
                    else
                    {
                        // With two Join evaluators A and B, i = 0 equals Count - 2, so " and"
                        // follows A, and the result is "Negative, A and B.".
                        if (i == usedEvaluators.Count - 2)
                        {
                            failureTextBuilder.Append(" " + faiurePenultimate);
                            failureSpeakBuilder.Append(" " + faiurePenultimate);
                        }
                        else if (i < usedEvaluators.Count - 2)
                        {
                            failureTextBuilder.Append(failureDivider);
                            failureSpeakBuilder.Append(failureDivider);
                        }
                    }
                }
            }
            // This is reached when two or more evaluators were used, and it adds the period after
            // the last element.
            failureTextBuilder.Append(".");
            failureSpeakBuilder.Append(".");
            return new TextSpeakPhrase(failureTextBuilder.ToString(), failureSpeakBuilder.ToString());
        }
    }

    /// <summary>
    /// One item the readback is checked for: its keywords, the correction in atcResponse, and the
    /// generators held in pushScriptOnFailure and pushScriptOnSuccess.
    /// </summary>
    [Serializable]
    public class ParseEvaluator
    {
        public bool isRequired = true;
        public bool passOnAnyResponse = false;
        public int priority = 0;
        public string scriptKey = string.Empty;
        public ElementAppendRule elementAppendRule = ElementAppendRule.Join;
        public List<ParseKeyword> keywords = new List<ParseKeyword>();
        public Transmission atcResponse = new Transmission();
        public ScriptGenerator pushScriptOnFailure;
        public ScriptGenerator pushScriptOnSuccess;
        /// <summary>
        /// gradeValue is the number a NumericFormat keyword must not be graded on (the callsign
        /// number, so it is not taken for the value read back).
        /// </summary>
        public void NewKeyword(string keyword, KeywordParseRule rule = KeywordParseRule.Exact, string gradeValue = "", string alternateKeyword = "")
        {
            // gradeValue is stored in the keyword's exclude field.
            var newKeyword = new ParseKeyword(keyword, rule, gradeValue, alternateKeyword);
            keywords.Add(newKeyword);
        }
        /// <summary>
        /// Returns only the main keyword of each entry; alternate keywords and rules are left out.
        /// </summary>
        public List<string> ReturnKeywordsStrings()
        {
            List<string> returnStrings = new List<string>();
            foreach (var key in keywords)
            {
                returnStrings.Add(key.keyword);
            }
            return returnStrings;
        }
    }

    /// <summary>
    /// exclude holds the value that ParseEvaluator.NewKeyword receives as gradeValue.
    /// </summary>
    [Serializable]
    public struct ParseKeyword
    {
        public string keyword;
        public string exclude;
        public string alternateKeyword;
        public KeywordParseRule rule;
        public ParseKeyword(string keyword, KeywordParseRule rule, string exclude = "", string alternateKeyword = "")
        {
            this.keyword = keyword;
            this.rule = rule;
            this.exclude = exclude;
            this.alternateKeyword = alternateKeyword;
        }
    }
}

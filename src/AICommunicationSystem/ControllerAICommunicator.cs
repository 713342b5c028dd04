/*
 * Runs one scripted radio exchange at a time for an aircraft, a player or an ATC broadcast.
 * Initialize takes the script's first communication and wraps it in a state machine chosen by its
 * type. Each frame, Update checks for abort and timeout conditions, ticks the machine and, once
 * its exit condition holds, asks it for the next communication. That may chain into a new script,
 * come directly from the machine, or be the next entry of the script list. Progress lives in
 * thisComm, lastAtcComm, scriptIndex and hasAtcSpoken, finished or aborted runs report through
 * atcAI.CommunicationComplete, and ResetStateMachine clears everything for the next run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Marked Serializable so Unity can serialize this pairing of a frequency with its task list as
    /// a field value.
    /// </summary>
    [System.Serializable]
    public class ProxyGroup
    {
        public Frequency frequency;
        public List<AITaskBase> proxyTasks;
    }

    /// <summary>
    /// Records the scaled game time (Time.time) at the moment the object is constructed.
    /// </summary>
    public class CommDensity
    {
        public float timestamp;
        public CommDensity()
        {
            timestamp = Time.time;
        }
    }

    /// <summary>
    /// Communicating Entity is the sole communicator during a send message stage.
    /// It is responsible to update state machines of Process related Receivers at the same time providing parse entries and follow up states 
    /// </summary>
    public class ControllerAICommunicator : MonoBehaviour
    {
        #region Properties

        [field: SerializeField]
        public Script Script { get; private set; }

        [field: SerializeField]
        public Aircraft CommunicatingAircraft { get; private set; }
        public enum CommunicationType { AtcBroadcast, Player, Traffic };
        public CommunicationType CommType { get; private set; }
        /// <summary>
        /// Changed only through the Iterate and Reset methods below, and zeroed again by
        /// ResetStateMachine.
        /// </summary>
        public int TransmissionRepeatCount { get; private set; }
        public int TransmissionFailureCount { get; private set; }

        public string TranscriptionOnStart { get; private set; } = string.Empty;
        public List<string> TranscriptionWordsOnStart { get; private set; } = new List<string>();

        #endregion


        [SerializeField]
        private ControllerAI atcAI;

        /// <summary>
        /// Points at the running script's own communications list, not a copy. scriptIndex indexes
        /// into it whenever the state machine returns no explicit next communication.
        /// </summary>
        private List<Communication> baseCommunications = new List<Communication>();

        private CommunicationStateMachine stateMachine;

        /// <summary>
        /// thisComm is the communication whose state machine is running. lastAtcComm is the latest
        /// ATC communication started, kept so a say-again can replay it.
        /// </summary>
        private Communication thisComm;
        private Communication lastAtcComm;

        private bool isInitialized;
        private int scriptIndex;
        /// <summary>
        /// Set once an ATC communication starts in the current run. When the script runs out, it
        /// gates the traffic completion flag.
        /// </summary>
        private bool hasAtcSpoken;

        // Session timeout to prevent indefinite locking
        private const float SESSION_TIMEOUT_SECONDS = 120f;
        private const float INACTIVITY_TIMEOUT_SECONDS = 45f; // Timeout if nothing happening
        /// <summary>
        /// Both timers use Time.unscaledTime, so they keep counting when the game's time scale
        /// changes.
        /// </summary>
        private float sessionStartTime;
        private float lastActivityTime;

        /// <summary>
        /// Starts a run: it may append a thank-you evaluator, drops a traffic script's leading
        /// pilot call and completes at once on an empty script. Otherwise it starts a state machine
        /// for the first communication with an empty evaluator list. Update also calls it to chain
        /// into a follow-on script, which restarts both timeout timers.
        /// </summary>
        public void Initialize(Script script, Aircraft aircraft, CommunicationType communicationType, bool doNotGenerateSpeech = false)
        {
            Script = script;
            CommunicatingAircraft = aircraft;
            CommType = communicationType;
            hasAtcSpoken = false;

            bool isTrafficScript = communicationType == CommunicationType.Traffic;

            // Only player and broadcast scripts whose last entry is a pilot communication get the
            // thank-you evaluator. The script is passed by reference, and the steps below read the
            // local script after that call.
            if (!isTrafficScript && script.communications.Count > 0 && script.communications[script.communications.Count - 1] is PilotCommunication)
            {
                ThankYouEvaluatorScript.ReturnThankYouEvaluator(ref script, aircraft, atcAI, false);
            }

            scriptIndex = 0;
            // Shares the list reference, so the RemoveAt below also removes the entry from
            // baseCommunications and from the script itself.
            baseCommunications = script.communications;

            // For proper implemented scripts, the leading pilot communication can be ignored for traffic
            if (isTrafficScript && script.communications.Count > 0 && script.communications.First() is PilotCommunication)
            {
                script.communications.RemoveAt(0);
            }

            // An empty script is reported complete and successful without starting a state
            // machine. This includes a traffic script whose only entry was the removed pilot call.
            if (script.communications.Count == 0)
            {
                atcAI.CommunicationComplete(Script, true);
                return;
            }

            atcAI.CommonData.SpeechTranscription.CacheTranscription();

            thisComm = script.communications.First();

            // The machine type follows the communication's type. For the first communication the
            // previous-communication argument is null, except for a traffic pilot call, which is
            // passed as both.
            if (thisComm is EvaluatorCommunication)
            {
                stateMachine = new EvaluatorState(
                    Script,
                    thisComm,
                    null,
                    atcAI,
                    aircraft,
                    new List<ParseEvaluator>());
            }

            else if (thisComm is PlayerAutoCommunication)
            {
                stateMachine = new PlayerAutoRespondSpeakState(
                   Script,
                   thisComm,
                   null,
                   atcAI,
                   aircraft,
                   new List<ParseEvaluator>(),
                   doNotGenerateSpeech);
            }

            else if (thisComm is AtcCommunication)
            {
                // Recorded so a later say-again from the player can replay this ATC call.
                hasAtcSpoken = true;
                lastAtcComm = thisComm;

                stateMachine = new AtcSpeakState(
                    Script,
                    thisComm,
                    null,
                    atcAI,
                    aircraft,
                    new List<ParseEvaluator>(),
                    isTrafficScript);
            }

            else if (thisComm is PilotCommunication)
            {
                if (isTrafficScript)
                {
                    stateMachine = new TrafficSpeakState(
                        Script,
                        thisComm,
                        thisComm,
                        atcAI,
                        aircraft,
                        new List<ParseEvaluator>());
                }
                else
                {
                    stateMachine = new PilotSpeakState(
                        Script,
                        thisComm,
                        null,
                        atcAI,
                        aircraft,
                        new List<ParseEvaluator>(), true, true);
                }
            }

            else if (thisComm is TrafficCommunication)
            {
                stateMachine = new TrafficSpeakState(
                    Script,
                    thisComm,
                    null,
                    atcAI,
                    aircraft,
                    new List<ParseEvaluator>());
            }

            // Unity's bool conversion treats a destroyed aircraft as false, so the flag is set
            // only on a live aircraft.
            if (isTrafficScript && aircraft)
            {
                // Mark that the traffic communication has started
                aircraft.AircraftStateFlags.trafficCommunicationStarted = true;
            }

            // The machine starts only after the traffic flag is set, and the timers start last, so
            // timeouts count from the first communication.
            stateMachine.OnStart();
            isInitialized = true;

            // Initialize session timing
            sessionStartTime = Time.unscaledTime;
            lastActivityTime = Time.unscaledTime;
        }

        /// <summary>
        /// Replaces whatever machine is running with an auto-respond state for nextComm. For a
        /// say-again with a recorded ATC call, the previous communication becomes that ATC call
        /// marked isRepeat; otherwise it is thisComm with isRepeat cleared. thisComm and
        /// scriptIndex stay as they were, and only the inactivity timer is refreshed, not the
        /// session timer.
        /// </summary>
        public void SubmitPlayerAction(Aircraft aircraft, Communication nextComm, PlayerAction playerAction, bool doNotGenerateSpeech)
        {
            if (isInitialized)
            {
                stateMachine.OnExit();
            }

            Communication next = (playerAction.sayAgainAction && lastAtcComm != null) ? lastAtcComm : thisComm;

            next.isRepeat = playerAction.sayAgainAction && lastAtcComm != null;

            stateMachine = new PlayerAutoRespondSpeakState(
                Script,
                nextComm,
                next,
                atcAI,
                aircraft,
                new List<ParseEvaluator>(),
                doNotGenerateSpeech);

            stateMachine.OnStart();

            lastActivityTime = Time.unscaledTime;
        }

        public void IterateRepeatCount()
        {
            TransmissionRepeatCount++;
        }

        public void ResetRepeatCount()
        {
            TransmissionRepeatCount = 0;
        }

        public void IterateFailureCount()
        {
            TransmissionFailureCount++;
        }

        public void ResetFailureCount()
        {
            TransmissionFailureCount = 0;
        }

        /// <summary>
        /// Exits any running machine and marks a started traffic exchange complete. It then clears
        /// all run state and counters so the next Initialize starts fresh.
        /// </summary>
        public void ResetStateMachine()
        {
            if (isInitialized && stateMachine != null)
            {
                stateMachine.OnExit();
            }

            // Mark traffic communication complete only if it actually started
            if (CommType == CommunicationType.Traffic && CommunicatingAircraft && CommunicatingAircraft.AircraftStateFlags.trafficCommunicationStarted)
            {
                CommunicatingAircraft.AircraftStateFlags.trafficCommunicationComplete = true;
            }

            scriptIndex = 0;
            // Detaches from the list shared with the last script, so that script's communications
            // are kept.
            baseCommunications = new List<Communication>();

            stateMachine = null;
            thisComm = null;
            lastAtcComm = null;

            isInitialized = false;
            hasAtcSpoken = false;

            TransmissionRepeatCount = 0;
            TransmissionFailureCount = 0;

            Script = null;
            CommunicatingAircraft = null;
        }

        /// <summary>
        /// The checks run in this order: not initialized, controller no longer communicating,
        /// timeout, missing aircraft, departed player. Only when none fires does the machine tick
        /// and, on exit, advance.
        /// </summary>
        private void Update()
        {
            if (!isInitialized)
            {
                return;
            }

            // Force cleanup if AI is no longer communicating (prevents stuck flags)
            if (atcAI.State != ControllerAI.AIState.Communicating)
            {
                // This path only clears isInitialized; it neither exits the machine nor calls
                // CommunicationComplete.
                MarkTrafficCommunicationComplete();
                isInitialized = false;
                return;
            }

            // Session timeout check - force completion if stuck for too long
            float sessionDuration = Time.unscaledTime - sessionStartTime;
            // Example: start at 100 s, last activity at 130 s and now at 176 s give 76 s of
            // session and 46 s of inactivity. That passes the 45 s inactivity limit, so the logged
            // reason is "inactivity".
            float inactivityDuration = Time.unscaledTime - lastActivityTime;

            // Push-to-talk indicates intentional activity - reset timer while held
            if (atcAI.CommonData.PushToTalkDown.Value)
            {
                lastActivityTime = Time.unscaledTime;
            }

            bool hasTimedOut = sessionDuration > SESSION_TIMEOUT_SECONDS
                            || inactivityDuration > INACTIVITY_TIMEOUT_SECONDS;

            if (hasTimedOut)
            {
                string timeoutReason = sessionDuration > SESSION_TIMEOUT_SECONDS ? "session" : "inactivity";
                EventLogger.Log($"[CommStateMachine] Timeout ({timeoutReason}) after {sessionDuration:F1}s for {(CommunicatingAircraft ? CommunicatingAircraft.AircraftData.CallsignText : "broadcast")}, type={CommType}");

                // Force cleanup
                if (stateMachine != null)
                {
                    stateMachine.OnExit();
                }

                MarkTrafficCommunicationComplete();
                atcAI.ResetSpeechHandler();
                atcAI.CommunicationComplete(Script, true); // Treat timeout as success
                return;
            }

            bool isTrafficComm = CommType == CommunicationType.Traffic;

            // Broadcasts have no aircraft, so only player and traffic runs abort here. Unity's
            // null check also catches a destroyed aircraft.
            if (CommType != CommunicationType.AtcBroadcast && CommunicatingAircraft == null)
            {
                // Cleanup if aircraft null (e.g. disconnected or Strip Deleted)
                if (stateMachine != null)
                {
                    stateMachine.OnExit();
                }

                // Clear any queued speech
                if (atcAI.IsPlayerRegistered)
                {
                    atcAI.ResetSpeechHandler();
                }

                lastAtcComm = null;

                atcAI.CommunicationComplete(Script, true);
                return;
            }

            // Response actions on the shared action stack are cleared before the run is reported
            // complete.
            if (!atcAI.IsPlayerRegistered && CommType == CommunicationType.Player)
            {
                // Cleanup if player left and we are mid-communication
                if (stateMachine != null)
                {
                    stateMachine.OnExit();
                }
                atcAI.CommonData.ActionStack.ClearResponseActions();
                lastAtcComm = null;
                atcAI.CommunicationComplete(Script, true);
                return;
            }

            stateMachine.OnTick();

            // The machine stays current, ticking every frame, until its exit condition holds.
            // OnExit then runs once before the next step.
            if (!stateMachine.EvaluateExitCondition())
            {
                return;
            }

            stateMachine.OnExit();

            // Terminate the script when the ATC or auto-response communication requests it on exit
            if ((thisComm is AtcCommunication || thisComm is PlayerAutoCommunication) && thisComm.terminateScriptOnAtcExit)
            {
                MarkTrafficCommunicationComplete();
                atcAI.CommunicationComplete(Script, true);
                return;
            }

            // The machine decides what follows. A non-empty next script chains into a new run, and
            // an explicit nextComm is used directly without moving scriptIndex. A null nextComm
            // falls back to the script list, advancing scriptIndex only when isNextScriptNextComm
            // is set.
            var (isNextScriptNextComm, nextComm, evaluators, nextScript) = stateMachine.ReturnNextCommunication();

            if (nextScript != null && nextScript.communications.Count > 0)
            {
                // The carried evaluators are dropped because Initialize starts its first state
                // with a fresh list. The same aircraft and type are kept, and speech generation
                // uses the default.
                evaluators.Clear();
                Initialize(nextScript, CommunicatingAircraft, CommType);
                return;
            }

            if (nextComm == null)
            {
                if (isNextScriptNextComm)
                {
                    // Example: a three-entry script at index 2 advances to 3, which is not below
                    // the count, so the run completes. Without the flag, the entry at the current
                    // index is started again.
                    scriptIndex++;

                    // The transcription is cleared between script steps only for a player run with
                    // a registered player.
                    if (CommType == CommunicationType.Player && atcAI.IsPlayerRegistered)
                    {
                        atcAI.CommonData.SpeechTranscription.ClearTranscription();
                    }
                }

                if (scriptIndex >= baseCommunications.Count)
                {
                    // Here the traffic flag requires that ATC spoke during the run.
                    // MarkTrafficCommunicationComplete instead requires
                    // trafficCommunicationStarted.
                    if (isTrafficComm && hasAtcSpoken && CommunicatingAircraft)
                    {
                        CommunicatingAircraft.AircraftStateFlags.trafficCommunicationComplete = true;
                    }

                    atcAI.CommunicationComplete(Script, true);
                    return;
                }

                nextComm = baseCommunications[scriptIndex];
            }

            // Evaluators returned by the finished machine are handed to the new one, and thisComm
            // is passed as its previous communication.
            if (nextComm is EvaluatorCommunication)
            {
                stateMachine = new EvaluatorState(
                    Script,
                    nextComm,
                    thisComm,
                    atcAI,
                    CommunicatingAircraft,
                    evaluators);
            }
            else if (nextComm is PlayerAutoCommunication)
            {
                stateMachine = new PlayerAutoRespondSpeakState(
                    Script,
                    nextComm,
                    thisComm,
                    atcAI,
                    CommunicatingAircraft,
                    evaluators,
                    false);
            }
            else if (nextComm is AtcCommunication)
            {
                hasAtcSpoken = true;
                lastAtcComm = nextComm;

                stateMachine = new AtcSpeakState(
                    Script,
                    nextComm,
                    thisComm,
                    atcAI,
                    CommunicatingAircraft,
                    evaluators,
                    isTrafficComm);
            }
            else if (nextComm is PilotCommunication)
            {
                if (isTrafficComm)
                {
                    stateMachine = new TrafficSpeakState(
                        Script,
                        nextComm,
                        thisComm,
                        atcAI,
                        CommunicatingAircraft,
                        evaluators);
                }
                else
                {
                    // The suppress-auto-respond setting comes from the communication just
                    // finished, not from nextComm.
                    stateMachine = new PilotSpeakState(
                        Script,
                        nextComm,
                        thisComm,
                        atcAI,
                        CommunicatingAircraft,
                        evaluators, false, thisComm.suppressAutoRespond);
                }
            }
            else if (nextComm is TrafficCommunication)
            {
                stateMachine = new TrafficSpeakState(
                    Script,
                    nextComm,
                    thisComm,
                    atcAI,
                    CommunicatingAircraft,
                    evaluators);
            }

            stateMachine.OnStart();

            // Updated after OnStart, so thisComm still names the finished communication while the
            // new machine starts.
            thisComm = nextComm;

            // Reset timeout timer on communication progress
            lastActivityTime = Time.unscaledTime;
        }

        /// <summary>
        /// Marks the traffic communication complete if it was started.
        /// </summary>
        private void MarkTrafficCommunicationComplete()
        {
            if (CommType == CommunicationType.Traffic && CommunicatingAircraft && CommunicatingAircraft.AircraftStateFlags.trafficCommunicationStarted)
            {
                CommunicatingAircraft.AircraftStateFlags.trafficCommunicationComplete = true;
            }
        }
    }
}

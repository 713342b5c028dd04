using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Debugging.Performance;
using RalroFen;
using CPDLCSystem;
using static CPDLCSystem.CPDLCMessage;
using UnityEngine;
using Speech;
using FrequencyManagement;
using ATC;

namespace AICommunicationSystem
{
    public class ControllerAI : MonoBehaviour
    {
        public const AIRegion DefaultVFRRegion = AIRegion.UK;

        [SerializeField] public VoidEvent onStopAllSpeechAndReset;
        [SerializeField] internal string CPDLCLogonCode;

        public Airport Airport { get; private set; }
        [field: SerializeField] public CommDetails CommDetails { get; private set; }
        [field: SerializeField] public Phraseology Region { get; private set; }
        /// <summary>
        /// Area code used to resolve the VFR region and the controller voice.
        /// </summary>
        public string AreaCode { get; private set; } = string.Empty;
        [field: SerializeField] public WorldPosition WorldPos { get; private set; }
        [field: SerializeField] public AIState State { get; private set; }
        [field: SerializeField] public bool IsCenter { get; private set; }
        [field: SerializeField] public bool IsUnicom { get; private set; }
        [field: SerializeField] public ControllerAICommunicator StateMachine { get; private set; }
        [SerializeField] public AIRegion VFRAIRegion = AIRegion.UK;

        [field: SerializeField] public RadioCommunicationProperties RadioProperties { get; private set; } = new RadioCommunicationProperties();
        [field: SerializeField] public CommonData CommonData { get; private set; }
        [field: SerializeField] public InfoBoxItemEvent OnUpdateInfoBoxItems { get; private set; }
        [field: SerializeField] public BoolValue SpeechError { get; private set; }
        [field: SerializeField] public BoolValue IsPlayerRequestSubmitted { get; private set; }
        [field: SerializeField] public AudioSFXEvent OnSpeechRecognized { get; private set; }
        [field: SerializeField] public AudioSFXEvent OnAutoTuneRadio { get; private set; }
        [field: SerializeField] public VoidEvent OnTuneRadioAnimation { get; private set; }
        [field: SerializeField] public AtisSpeechEngine AtisSpeechEngine { get; private set; }
        [field: SerializeField] public ControllerVoiceRequestEvent OnControllerVoiceRequest { get; private set; }
        /// <summary>
        /// The voice profile this controller drives. Resolved once in
        /// <see cref="Initialize"/> via the <c>OnControllerVoiceRequest</c> event.
        /// </summary>
        [field: SerializeField] public ControllerVoices.ControllerCharacter Character { get; private set; }

        /// <summary>
        /// Local voice index of the assigned character.
        /// </summary>
        [field: SerializeField] public int CharacterLocalIndex { get; private set; }
        [field: Space]
        [SerializeField] private List<Aircraft> allControlledAircraft = new List<Aircraft>();
        public IReadOnlyList<Aircraft> IFR_ControlledAircraft => ifr_ControlledAircraft;
        public IReadOnlyList<Aircraft> VFR_ControlledAircraft => vfr_ControlledAircraft;
        public IReadOnlyList<Aircraft> AllControlledAircraft => allControlledAircraft;

        [SerializeField] private List<Aircraft> vfr_ControlledAircraft = new List<Aircraft>();
        [SerializeField] private List<Aircraft> ifr_ControlledAircraft = new List<Aircraft>();
        [SerializeField] private HashSet<Aircraft> announcedAircraft = new HashSet<Aircraft>();
        [SerializeField] private HashSet<Aircraft> handedOffAircraft = new HashSet<Aircraft>();

        [Space]
        [SerializeField] private List<TaskRequisite> taskRequisites = new List<TaskRequisite>();
        [SerializeField] private List<AITaskBase> aiTasks = new List<AITaskBase>();
        [SerializeField] private List<ProxyGroup> proxyTaskGroups = new List<ProxyGroup>();

        private List<AtcRequestBase> pendingRequests = new List<AtcRequestBase>();
        private List<AITaskBase> allActiveTasks = new List<AITaskBase>();
        private HashSet<AITaskBase> proxyTasks = new HashSet<AITaskBase>();
        private List<TaskScheduler> taskSchedules = new List<TaskScheduler>();

        /// <summary>
        /// LLM messages the controller has sent to the pilot. This is purely
        /// to maintain context for the LLM.
        /// </summary>
        public List<(string assistantMessage, string userMessage)> LlmMessageHistory { get; private set; } = new List<(string assistantMessage, string userMessage)>();

        public AtcRequestBase CurrentRequest { get; private set; }
        public bool ResetActions { get; private set; }
        public bool SpeaksTree { get; private set; }
        public int BackgroundChatterIndex { get; private set; }
        public List<AtcRequestBase> PendingRequests => pendingRequests;
        public PlayerAction VerifyMisunderstoodPlayerAction => verifyMisunderstoodPlayerAction;
        public bool IsControllingAircraft => allControlledAircraft.Count > 0;
        public bool IsPlayerRegistered => playerAircraft != null;
        public bool IsPlayerMonitoring { get; private set; }
        
        
        public FisProvider FisUnitProvider { get; private set; }
        public bool IsFisoUnit
        {
            get
            {
                if (CommDetails == null) return false;

                return CommDetails.frequency == Frequency.FIS && FisUnitProvider == FisProvider.Fiso;
            }
        }
        public void SetFisProvider(FisProvider provider, string fisoReferenceSquawk = null)
        {
            FisUnitProvider = provider;
            // A null or empty squawk falls back to "1177".
            FisoReferenceSquawk = string.IsNullOrEmpty(fisoReferenceSquawk) ? FisoDefaultSquawk : fisoReferenceSquawk;
        }

        /// <summary>
        /// The squawk advertised by a FISO unit (e.g. "squawk 1177").
        /// </summary>
        public string FisoReferenceSquawk { get; private set; }

        private const string FisoDefaultSquawk = "1177";

        /// <summary>
        /// True when the player monitors this controller on COM2 and that radio is audible.
        /// </summary>
        public bool IsPlayerMonitoringAudible => IsPlayerMonitoring && SpeechEngine.SpeechGenerator.Com2Instance != null
            && (!CommonData.CockpitRadioControls.Value
                || CommonData.PlayerData.comm2On && CommonData.PlayerData.comm2Receive && CommonData.PlayerData.comm2Vol > 0.005f);

        /// <summary>
        /// True when cockpit radio controls are used and COM1 volume is turned down.
        /// </summary>
        public bool IsPlayerCom1Muted => CommonData.CockpitRadioControls.Value && CommonData.PlayerData.comm1Vol <= 0.005f;
        
        public event Action<ControllerAI> OnControllerDespawned;

        public void SetPlayerMonitoring(bool monitoring) => IsPlayerMonitoring = monitoring;
        public LLMControllerPersonalityPromptPool.LLMPersonalityPrompt PersonalityPrompt { get; private set; }

        /// <summary>
        /// Indicates whether the radio is ready for new communications.
        /// Radio-busy gate only — speech state, push-to-talk, and the random
        /// cooldown. Callers that need to also respect "is anything else
        /// queued for the player?" must apply
        /// <see cref="HoldCommsForPlayer"/> separately.
        /// </summary>
        public bool RadioCommsReady => commsReady && !CommonData.PushToTalkDown.Value && (CommonData.SpeechState.State == SpeechInputState.None || CommonData.SpeechState.State == SpeechInputState.RequestSubmitted);
        
        
        
        private bool commsReady = true;
        private float commsReadyCooldownStartTime;
        private float commsReadyCooldownDuration = 1.0f;
        private List<Aircraft> shortenCallsign = new List<Aircraft>();
        private List<CommDensity> commDensityTimestamps = new List<CommDensity>();
        private readonly HashSet<Aircraft> similarCallsignAdvised = new HashSet<Aircraft>();

        // Stores the Verifying Misunderstood visual player action, prior to submitting this player request
        private PlayerAction verifyMisunderstoodPlayerAction;
        private bool pathTreeCallbackSubscribed;

        internal PlayerAircraft playerAircraft;
        private FrequencyManagement.FrequencyManager frequencyManager;
        private float despawnStartTime;
        private const float despawnTime = 300f;
        private bool hasRegisteredAircraft;
        private bool isPlayerRequestTempOff;

        private string commNameTitleBase;
        private CommDetails sourceCommDetail;

        /// <summary>
        /// Rebinds controller commands, tasks, and frequency ownership to the canonical airport record
        /// from AirportData. Current aircraft and CommunicationSystem strip objects are intentionally kept.
        /// </summary>
        public void RebindAirport(Airport newAirport)
        {
            // Defensive: nothing to rebind against.
            if (newAirport == null) return;

            // We're a center; centers aren't bound to airports in this model.
            if (Airport == null) return;

            // Make sure we're actually pointing at a different record.
            if (ReferenceEquals(Airport, newAirport)) return;

            // Sanity check: same ICAO (case-insensitive).
            if (!string.Equals(Airport.icaoId, newAirport.icaoId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // If we were waiting on the old record's path tree, transfer the
            // subscription to the new record below.
            if (pathTreeCallbackSubscribed)
            {
                if (Airport.airportInstance != null)
                    Airport.airportInstance.Pathing.PathCalculator.OnPathTreeReady -= TryRefreshActionsByRegistration;
                pathTreeCallbackSubscribed = false;
            }
            
            Airport = newAirport;

            // An empty area code on the new record keeps the current code, which
            // DetermineVFRRegion then uses as its fallback.
            AreaCode = string.IsNullOrEmpty(newAirport.areaCode)
                ? AreaCode
                : newAirport.areaCode;
            
            Region = newAirport.region;

            VFRAIRegion = DetermineVFRRegion(newAirport, AreaCode);

            // Refresh the controller's local CommDetails copy (frequency,
            // display strings) from the new airport so it matches the
            // canonical record.
            var freshComm = CommDetails == null ? null : newAirport.ReturnCommDetailsByComm(CommDetails.commValue);
            // With no matching frequency on the new record, the old CommDetails stays and the
            // runway title is not refreshed.
            if (freshComm != null)
            {
                var newCommDetails = new CommDetails(freshComm.commValue);
                newCommDetails.frequency = freshComm.frequency;
                newCommDetails.automatedStationType = freshComm.automatedStationType;
                newCommDetails.commName = WordConverter.ConvertFrequencyName(freshComm.commName, newAirport, freshComm, Region, false);
                newCommDetails.commNameTitle = WordConverter.ConvertFrequencyName(freshComm.commName, newAirport, freshComm, Region, true)
                                               + newAirport.GetActiveRunwaysString(freshComm);
                CommDetails = newCommDetails;
            }

            // Re-subscribe the refresh callback for the new record's path tree if needed.
            if (newAirport.airportInstance != null && !newAirport.PathTreeReady)
            {
                newAirport.airportInstance.Pathing.PathCalculator.OnPathTreeReady += TryRefreshActionsByRegistration;
                pathTreeCallbackSubscribed = true;
            }

            EventLogger.Log($"[Comms] {name} rebound to refreshed {newAirport.icaoId} record | isPlayerAirport={newAirport.isPlayerAirport} | hasInstance={newAirport.airportInstance != null}", isDebug: true);
        }

        /// <summary>
        /// Holds auto-generated communications until the player follows up, or the wait times out.
        /// </summary>
        public void SetWaitingForPlayerFollowUp()
        {
            if (!IsPlayerRegistered)
                return;

            isWaitingForPlayerFollowUp = true;
            waitingForPlayerFollowUpStart = Time.time;
        }

        public void ClearWaitingForPlayerFollowUp()
        {
            isWaitingForPlayerFollowUp = false;
        }

        /// <summary>
        /// True while the player's transmission is being consumed, or a player request
        /// has been queued recently and not yet handled.
        /// </summary>
        public bool HoldCommsForPlayer => IsPlayerRegistered
            && (CommonData.IsPlayerTransmissionBeingConsumed
                || IsPlayerRequestSubmitted.Value && Time.time - playerRequestQueuedTime < PLAYER_REQUEST_HOLD_TIMEOUT);

        public bool AreCommsBusy()
        {
            // Waiting for the player's follow-up makes the frequency count as busy whatever the
            // density.
            return isWaitingForPlayerFollowUp || commDensityTimestamps.Count >= 7;
        }

        public bool AreCommsEmpty()
        {
            return commDensityTimestamps.Count <= 5;
        }

        /// <summary>
        /// Sets up the controller for a frequency at an airport (or a center when no airport is given).
        /// </summary>
        public void Initialize(CommDetails commDetail, Airport airport, WorldPosition worldPos, Phraseology region, FrequencyManagement.FrequencyManager frequencyManager, string areaCode)
        {
            Airport = airport;
            AreaCode = areaCode ?? string.Empty;
            WorldPos = worldPos;
            Region = region;
            IsCenter = commDetail.frequency == Frequency.Center;
            IsUnicom = commDetail.frequency == Frequency.UNICOM;
            this.frequencyManager = frequencyManager;

            var newCommDetails = new CommDetails(commDetail.commValue);
            newCommDetails.frequency = commDetail.frequency;
            newCommDetails.automatedStationType = commDetail.automatedStationType;
            newCommDetails.commName = WordConverter.ConvertFrequencyName(commDetail.commName, airport, commDetail, region, false);
            var activeRunways = airport == null ? "" : airport.GetActiveRunwaysString(commDetail);
            commNameTitleBase = WordConverter.ConvertFrequencyName(commDetail.commName, airport, commDetail, region, true);
            newCommDetails.commNameTitle = commNameTitleBase + activeRunways;
            sourceCommDetail = commDetail;
            CommDetails = newCommDetails;

            var voiceCoord = airport == null ? WorldPos.worldCoord : airport.WorldCoord;
            var voiceIcao = airport == null ? string.Empty : airport.icaoId;
            Character = OnControllerVoiceRequest.Invoke(areaCode, voiceCoord, voiceIcao);
            ControllerVoices.VoiceAssignmentLogger.LogControllerAssignment(name, Character);
            CharacterLocalIndex = Character.LocalVoiceIndex;
            ControllerVoices.VoiceUsageRegistry.Acquire(Character, ControllerVoices.VoiceUserKind.Controller);
            voiceUsageAcquired = true;

            // The refresh handler is added only while the path tree is pending, so the player's
            // menu is rebuilt once paths exist; ReturnPlayerRequestFromTasks returns null until
            // then.
            if (airport != null && airport.airportInstance != null && !airport.PathTreeReady)
            {
                airport.airportInstance.Pathing.PathCalculator.OnPathTreeReady += TryRefreshActionsByRegistration;
                pathTreeCallbackSubscribed = true;
            }

            RadioProperties.InitializeRandom();
            DefineRelevantTasks();
            VFRAIRegion = DetermineVFRRegion(airport, areaCode);

            // One scheduler per task, in the same order as allActiveTasks; DefineRelevantTasks has
            // to run before this loop.
            foreach (var task in allActiveTasks)
            {
                taskSchedules.Add(new TaskScheduler(task.DutyCycle));
            }

            // Random controller traits are fixed once per controller: a 50% chance for SpeaksTree
            // and a chatter index from 0 to 3.
            SpeaksTree = UnityEngine.Random.Range(0, 2) == 0;
            BackgroundChatterIndex = UnityEngine.Random.Range(0, 4);
            PersonalityPrompt = CommonData.LLMControllerPersonalityPromptPool.ReturnRandomPersonalityPrompt();
        }

        /// <summary>
        /// Update callsign comm titles to current local language
        /// </summary>
        public void RefreshRunwayTitle()
        {
            if (Airport == null || CommDetails == null || sourceCommDetail == null) return;
            CommDetails.commNameTitle = commNameTitleBase + Airport.GetActiveRunwaysString(sourceCommDetail);
        }

        private AIRegion DetermineVFRRegion(Airport airport, string areaCode)
        {
            // The airport's area code wins over the passed one; with neither, the configured
            // fallback is used, or UK when none is set.
            var normalized = airport != null && !string.IsNullOrEmpty(airport.areaCode) ? airport.areaCode : areaCode;
            if (string.IsNullOrEmpty(normalized))
            {
                var cd = CommonData;
                return VfrRegionPreference.ResolveFallback(cd != null ? cd.VfrFallbackRegionSetting : null, DefaultVFRRegion);
            }

            // FAA phraseology means the US region whatever the area code.
            if (airport != null && airport.region == Phraseology.FAA)
            {
                return AIRegion.US;
            }

            // Prefix order matters: "K" and "C" are checked before the two-letter prefixes, and
            // "EG" is checked last among the known prefixes before the fallback.
            if (normalized.StartsWith("K") || normalized.StartsWith("C") || normalized.StartsWith("PH")
                || normalized.StartsWith("PA") || normalized.StartsWith("PG") || normalized.StartsWith("TJ") || normalized.StartsWith("TI"))
            {
                return AIRegion.US;
            }

            if (normalized.StartsWith("Y") || normalized.StartsWith("NZ"))
            {
                return AIRegion.AU;
            }

            if (normalized.StartsWith("EG"))
            {
                return AIRegion.UK;
            }

            var cd2 = CommonData;
            return VfrRegionPreference.ResolveFallback(cd2 != null ? cd2.VfrFallbackRegionSetting : null, DefaultVFRRegion);
        }

        /// <summary>
        /// Re-resolves the controller's cached <see cref="Airport"/> record
        /// against the live AirportData list. Returns the refreshed record, or
        /// null when no live record exists for the ICAO.
        ///
        /// Cheap when the record is unchanged: short-circuits to a single
        /// reference compare. Rebinds when AirportData has handed out a fresh
        /// instance for the same ICAO.
        /// </summary>
        private Airport ResolveLiveAirportRecord()
        {
            if (Airport == null) return null;
            var live = CommonData.AirportData.ReturnAirportByIcao(Airport.icaoId);
            if (live == null) return null;
            if (!ReferenceEquals(live, Airport)) RebindAirport(live);
            return live;
        }

        /// <summary>
        /// Return all currently pending request for a player aircraft, provided as a list of player actions.
        /// Null is returned while the airport's path tree is not ready, or when the controller only monitors the aircraft.
        /// </summary>
        public List<PlayerAction> ReturnPlayerRequestFromTasks(Aircraft aircraft)
        {
            // An airport still building its path tree returns null rather than an empty list, so
            // callers can tell "not ready" apart from "no actions".
            if (Airport != null && !Airport.PathTreeReady && Airport.airportInstance != null) return null;
            if (IsMonitorOnlyFor(aircraft)) return null;

            var playerActions = new List<PlayerAction>();

            var isIfr = aircraft != null && aircraft.AircraftStateFlags.isIfr;
            var isVfr = aircraft != null && aircraft.AircraftStateFlags.isVfr;

            foreach (var task in allActiveTasks)
            {
                if (task.ValidateRegion(this, VFRAIRegion))
                {
                    var actions = task.ReturnRequestActions(aircraft, this, CommonData);
                    if (actions != null)
                    {
                        // IFR actions are kept only for IFR aircraft and VFR actions only for VFR
                        // aircraft; untyped actions are kept for everyone, including a null
                        // aircraft.
                        playerActions.AddRange(actions.Where(a =>
                        {
                            if (isIfr && a is IFRPlayerAction)
                                return true;
                            if (isVfr && a is VFRPlayerAction)
                                return true;

                            return !(a is IFRPlayerAction) && !(a is VFRPlayerAction);
                        }));
                    }
                }
            }

            // A visible exclusive sub-menu action hides the rest of the menu, but hidden exclusive
            // actions stay in the returned list.
            if (playerActions.Any(a => a.isExclusiveSubMenu && a.showAction))
            {
                playerActions = playerActions.Where(a => a.isExclusiveSubMenu).ToList();
            }

            return playerActions;
        }

        public PlayerAction TryReturnAction<T>(Aircraft aircraft) where T : PlayerAction
        {
            if (IsMonitorOnlyFor(aircraft)) return null;

            var playerActions = new List<PlayerAction>();

            foreach (var task in allActiveTasks)
            {
                if (task.ValidateRegion(this, VFRAIRegion))
                {
                    var actions = task.ReturnRequestActions(aircraft, this, CommonData);
                    if (actions != null)
                    {
                        playerActions.AddRange(actions);
                    }
                }
            }

            return playerActions.Find(action => action is T);
        }

        /// <summary>
        /// True when the player's IFR aircraft is only monitored by this controller,
        /// i.e. the controller belongs to an airport other than the player's.
        /// </summary>
        public bool IsMonitorOnlyFor(Aircraft aircraft)
        {
            // Only a player flying IFR can be monitor-only; a center with no airport never is.
            if (aircraft == null || !aircraft.IsPlayer || !aircraft.AircraftStateFlags.isIfr)
                return false;

            var isUncontrolledControllingAirport = Airport != null && !Airport.isPlayerAirport;
            return isUncontrolledControllingAirport;
        }

        /// <summary>
        /// Return a specific player action related to announcing an action.
        /// </summary>
        /// <param name="aircraft"></param>
        /// <returns></returns>
        public PlayerAction TryReturnAnnounceAction(Aircraft aircraft)
        {
            if (IsMonitorOnlyFor(aircraft)) return null;

            var playerActions = new List<PlayerAction>();

            foreach (var task in allActiveTasks)
            {
                if (task.ValidateRegion(this, VFRAIRegion))
                {
                    var actions = task.ReturnRequestActions(aircraft, this, CommonData);
                    if (actions != null)
                    {
                        playerActions.AddRange(actions);
                    }
                }
            }

            foreach (var action in playerActions)
            {
                if (action.autoRespondAnnounceAction)
                    return action;
            }

            return null;
        }

        public bool ReturnIsAircraftAtThisAirport(Aircraft aircraft)
        {
            if (Airport == null)
                return false;

            // An aircraft flying the VFR circuit of this airport is always at this airport.
            if (!string.IsNullOrEmpty(aircraft.AircraftStateFlags.vfrCircuitAirportIcao)
                && aircraft.AircraftStateFlags.vfrCircuitAirportIcao == Airport.icaoId)
                return true;

            var airport = aircraft.ReturnClosestAirport();
            if (airport == null)
                return false;

            // Equals is case-sensitive here, unlike the ICAO check in RebindAirport.
            return airport.icaoId.Equals(Airport.icaoId);
        }

        /// <summary>
        /// Register an aircraft to be controlled by this controller.
        /// An aircraft may be registered as IFR, VFR or both; the call is ignored
        /// when the aircraft is already in a register that applies.
        /// </summary>
        /// <param name="aircraft">The aircraft to control.</param>
        public void RegisterAircraft(Aircraft aircraft)
        {
            if (aircraft == null)
            {
                EventLogger.Log($"[Comms] {name} refused to register a destroyed aircraft", isDebug: true);
                return;
            }

            var isIfr = aircraft.AircraftStateFlags.isIfr;
            var isVfr = aircraft.AircraftStateFlags.isVfr;

            // The check stops duplicates in either register but does not add a missing one: an
            // aircraft already held as IFR that is now also VFR returns here and is not added to
            // the VFR list.
            if (isIfr && ifr_ControlledAircraft.Contains(aircraft))
                return;
            if (isVfr && vfr_ControlledAircraft.Contains(aircraft))
                return;

            // Clear cached frequency state from any prior airport.
            aircraft.AircraftStateFlags.lastAnnouncedFrequency = Frequency.None;
            hasRegisteredAircraft = true;

            if (isIfr)
                ifr_ControlledAircraft.Add(aircraft);
            if (isVfr)
                vfr_ControlledAircraft.Add(aircraft);
            allControlledAircraft.Add(aircraft);

            if (aircraft is PlayerAircraft playerAircraftInstance)
            {
                playerAircraft = playerAircraftInstance;
                IsPlayerRequestSubmitted.SetValue(false);
                // Registering the player resets the state machine to Evaluating, dropping any
                // exchange in progress.
                ResetStateMachine();
            }

            // ATIS generation only fires when the player is registered.
            if (!IsPlayerRegistered)
                return;

            if (!AtisSpeechEngine)
                return;

            // A center with no airport has no ATIS to generate.
            if (Airport == null)
                return;

            var worldCoord = Airport.WorldCoord;
            AtisSpeechEngine.GenerateAtis(Airport.icaoId, worldCoord, CommonData, true, broadcastType: AtisSpeechEngine.ResolveBroadcastType(CommDetails));
        }

        /// <summary>
        /// Unregister an aircraft.
        /// </summary>
        /// <param name="aircraft">The aircraft to un-control.</param>
        public void UnregisterAircraft(Aircraft aircraft)
        {
            // The early return makes a repeat unregister a no-op, so the despawn timer and speech
            // reset are not restarted.
            if (!allControlledAircraft.Contains(aircraft) &&
                !vfr_ControlledAircraft.Contains(aircraft) &&
                !ifr_ControlledAircraft.Contains(aircraft))
            {
                return;
            }

            ifr_ControlledAircraft.Remove(aircraft);
            vfr_ControlledAircraft.Remove(aircraft);
            allControlledAircraft.Remove(aircraft);

            if (handedOffAircraft.Contains(aircraft))
            {
                handedOffAircraft.Remove(aircraft);
            }

            // Player aircraft stay in the announced set so a retune does not
            // lead to a fresh greeting; other aircraft are removed.
            if (!aircraft.IsPlayer && announcedAircraft.Contains(aircraft))
            {
                announcedAircraft.Remove(aircraft);
            }

            similarCallsignAdvised.Remove(aircraft);
            CpdlcHandoffDiagnostics.OnAircraftRemoved(aircraft);

            // The despawn countdown starts when the last aircraft leaves; Update checks it against
            // the 300 second limit.
            if (allControlledAircraft.Count == 0)
            {
                despawnStartTime = Time.time;
            }

            // The loop runs backwards so RemoveAt does not skip the entry after each removed one.
            for (var i = pendingRequests.Count - 1; i >= 0; i--)
            {
                if (pendingRequests[i].Aircraft == aircraft)
                {
                    pendingRequests.RemoveAt(i);
                }
            }

            if (aircraft is PlayerAircraft)
            {
                playerAircraft = null;
                IsPlayerRequestSubmitted.SetValue(false);
                isPlayerRequestTempOff = false;

                ClearWaitingForPlayerFollowUp();
            }
            // Speech, transcription and ATIS are stopped only when the player leaves; traffic
            // leaving does not cut the player's audio.
            if (aircraft is not PlayerAircraft) return;
            onStopAllSpeechAndReset.Invoke();
            CommonData.SpeechTranscription.ClearTranscription();

            if (!AtisSpeechEngine)
                return;

            AtisSpeechEngine.StopAtis();
        }


        /// <summary>
        /// Marks an aircraft as announced to this controller.
        /// </summary>
        /// <param name="aircraft">The aircraft to announce.</param>
        public void AnnounceAircraft(Aircraft aircraft)
        {
            // The greeting flag is cleared only when the aircraft is newly added to the set, so
            // announcing it again keeps a greeting already given.
            if (announcedAircraft.Add(aircraft))
            {
                aircraft.AircraftStateFlags.atcGreetingGiven = false;
            }
            
            // Re-announcing the player to the controller it is tuned to clears
            // the handed-off state so the player can request the next frequency.
            if (aircraft.IsPlayer && aircraft.TunedControllerAI == this)
            {
                handedOffAircraft.Remove(aircraft);

                // The player is announced to one controller at a time: the previous controller
                // forgets the announcement but keeps its handed-off mark.
                var priorController = aircraft.LastAnnouncedController;
                if (priorController != null && priorController != this)
                {
                    priorController.UnannounceAircraft(aircraft);
                }

                aircraft.LastAnnouncedController = this;
            }

            CpdlcHandoffDiagnostics.OnAircraftAnnounced(this, aircraft);
        }

        /// <summary>
        /// Marks an aircraft as handed off to another controller.
        /// </summary>
        /// <param name="aircraft">The aircraft to hand off.</param>
        public void HandoffAircraft(Aircraft aircraft)
        {
            if (aircraft != null && aircraft.IsPlayer)
            {
                EventLogger.Log($"[Handoff] {aircraft.AircraftData.CallsignText} handed off by {gameObject.name}", isDebug: true);
            }

            // The handed-off mark is set even for aircraft never announced here, and only
            // UnregisterAircraft or a re-announce by the tuned controller clears it.
            handedOffAircraft.Add(aircraft);

            if (!announcedAircraft.Contains(aircraft))
                return;

            announcedAircraft.Remove(aircraft);
        }

        /// <summary>
        /// Removes an aircraft from the announced set without touching the
        /// handed-off flag.
        /// </summary>
        public void UnannounceAircraft(Aircraft aircraft)
        {
            if (!announcedAircraft.Contains(aircraft))
                return;

            announcedAircraft.Remove(aircraft);
        }

        /// <summary>
        /// Returns true if an aircraft has been announced to this controller.
        /// </summary>
        /// <param name="aircraft">The aircraft to check.</param>
        public bool ReturnAircraftAnnounced(Aircraft aircraft)
        {
            return announcedAircraft.Contains(aircraft);
        }

        /// <summary>
        /// Returns true if an aircraft has been handed off.
        /// </summary>
        /// <param name="aircraft">The aircraft to check.</param>
        public bool ReturnAircraftHandedOff(Aircraft aircraft)
        {
            return handedOffAircraft.Contains(aircraft);
        }

        /// <summary>
        /// Returns true if an aircraft is registered and under this controller's supervision.
        /// </summary>
        /// <param name="aircraft">The aircraft to check.</param>
        /// <param name="isIfr">Checks for IFR registered aircraft when true and vice versa.</param>
        public bool ReturnAircraftRegistered(Aircraft aircraft, bool isIfr)
        {
            if (!isIfr)
                return vfr_ControlledAircraft.Contains(aircraft);
            return ifr_ControlledAircraft.Contains(aircraft);
        }

        /// <summary>
        /// Returns true if an aircraft can be handled by this controller.
        /// </summary>
        /// <param name="aircraft">The aircraft to check for.</param>
        public bool ReturnAircraftCanBeHandled(Aircraft aircraft)
        {
            return ReturnAircraftAnnounced(aircraft) && !ReturnAircraftHandedOff(aircraft) && ReturnRequisitesSuccess(aircraft);
        }

        /// <summary>
        /// Returns true if an aircraft has been announced and is not handed off.
        /// </summary>
        /// <param name="aircraft">The aircraft to check for.</param>
        public bool ReturnAircraftAnnouncedAndNotHandedOff(Aircraft aircraft)
        {
            return ReturnAircraftAnnounced(aircraft) && !ReturnAircraftHandedOff(aircraft);
        }

        /// <summary>
        /// Return all requests pending for an aircraft. Null is returned if no requests are found.
        /// </summary>
        /// <param name="aircraft">The aircraft to retrieve all pending actions.</param>
        public List<AtcRequestBase> ReturnPendingRequestsForAircraft(Aircraft aircraft)
        {
            var aircraftPendingRequests = new List<AtcRequestBase>();

            for (var i = 0; i < pendingRequests.Count; i++)
            {
                if (pendingRequests[i].Aircraft == aircraft)
                    aircraftPendingRequests.Add(pendingRequests[i]);
            }

            // An empty result is returned as null, so callers must check for null instead of
            // Count.
            return aircraftPendingRequests.Count > 0 ? aircraftPendingRequests : null;
        }

        /// <summary>
        /// Add an AtcRequest to this AI Controller.
        /// </summary>
        /// <param name="request">The request for the AI controller to process.</param>
        public void AddRequest(AtcRequestBase request)
        {
            // A request whose Aircraft is null throws on the IsPlayer check below.
            if (request == null)
                return;

            if (request.Aircraft.IsPlayer)
            {
                // Clear any stale follow-up wait so the new request processes promptly
                ClearWaitingForPlayerFollowUp();
            }

            pendingRequests.Add(request);
            // Each queued request counts toward comm density for 320 seconds, whether or not it is
            // ever handled.
            commDensityTimestamps.Add(new CommDensity());

            if (request.Aircraft.IsPlayer)
            {
                IsPlayerRequestSubmitted.SetValue(value: true);
                // The queue time starts the 20 second window in which HoldCommsForPlayer holds
                // other traffic.
                playerRequestQueuedTime = Time.time;
            }
        }

        /// <summary>
        /// This method will add the provided player action, to verify that the player
        /// action aligns with the player's attempted response. This is used for visual purposes
        /// </summary>
        /// <param name="playerAction"></param>
        public void AddMisunderstoodPlayerAction(PlayerAction playerAction)
        {
            verifyMisunderstoodPlayerAction = playerAction;
        }

        /// <summary>
        /// This will clear the cached misunderstoodAction, this should be called once the player has resubmitted
        /// their action, based on the verification.
        /// </summary>
        public void ClearMisunderstoodPlayerAction()
        {
            verifyMisunderstoodPlayerAction = null;
        }

        private Task<string> llmAsyncTask;
        private float llmTaskStartTime;
        private const float LLM_TASK_TIMEOUT = 30f;

        private bool isWaitingForPlayerFollowUp;
        private float waitingForPlayerFollowUpStart;
        private const float WAITING_FOR_PLAYER_TIMEOUT = 15f;

        /// <summary>
        /// Set whenever a player request is queued. Drives
        /// <see cref="HoldCommsForPlayer"/>, so queued auto-chatter waits until
        /// the player's call is consumed.
        /// </summary>
        private float playerRequestQueuedTime;
        private const float PLAYER_REQUEST_HOLD_TIMEOUT = 20f;

        /// <summary>
        /// Starts LLM task for parsing player transmission.
        /// </summary>
        public void StartParseLLMRequest()
        {
            llmTaskStartTime = Time.time;
            llmAsyncTask = EvaluateTranscriptionAsync(CommonData);
        }

        /// <summary>
        /// Adds a new LLM message from a command sent by the controller, to maintain context.
        /// </summary>
        /// <param name="assistantMessage">Assistant, or Controller, message sent to the LLM.</param>
        /// <param name="userMessage">User, or player, message sent to the LLM.</param>
        public void AddLLMMessageHistory(string assistantMessage, string userMessage)
        {
            LlmMessageHistory.Add((assistantMessage, userMessage));
        }

        /// <summary>
        /// When new transmissions take place, the old LLM messages should be cleared out.
        /// </summary>
        public void ClearLLMMessageHistory()
        {
            LlmMessageHistory.Clear();
        }

        private async Task<string> EvaluateTranscriptionAsync(CommonData commonData)
        {
            var words = CommonData.SpeechTranscription.Words;

            if (words.Count == 0)
                words = CommonData.SpeechTranscription.LastWords;
            
            var transcription = string.Join(" ", words);

            var llmCurrentContext = RalroFenUtilities.GetLlmCurrentContext(commonData, this);
            var result = await RalroFen.RalroFen.main.ProvideATCResponse(transcription, this, llmCurrentContext);

            return result;
        }

        /// <summary>
        /// A begining step for an AI controller to process an AtcRequest. Note - An AtcRequest is a completed
        /// request based on the aircrafts demands e.g. climb and maintain.
        /// </summary>
        /// <param name="request">The completed request to be processed.</param>
        public void HandleRequest(AtcRequestBase request)
        {
            // A request that is not pending, including one already handled, is ignored, so the
            // same request is never made current twice.
            if (!pendingRequests.Contains(request))
                return;

            CurrentRequest = request;
            pendingRequests.Remove(request);

            if (request.Aircraft.IsPlayer)
            {
                IsPlayerRequestSubmitted.SetValue(value: false);
            }
        }

        /// <summary>
        /// This will allow all existing actions to be true, this should be called once the player
        /// request has been completed, and some actions do not trigger controller reset e.g. requesting to be on standby.
        /// </summary>
        /// <param name="aircraft"></param>
        public void AllowResetActions(Aircraft aircraft)
        {
            if (!aircraft.IsPlayer)
                return;

            ResetActions = true;
            IsPlayerRequestSubmitted.SetValue(value: false);
        }

        public void SetCurrentRequest(AtcRequestBase request)
        {
            CurrentRequest = request;
        }

        /// <summary>
        /// Starts the communication in the radio manager, for the controller to radio their request to the aircraft.
        /// </summary>
        /// <param name="aircraft"></param>
        public void SubmitTrafficCommunication(Aircraft aircraft, ScriptGenerator scriptGen)
        {
            State = AIState.Communicating;
            commsReady = false;

            var communicationType = ReturnCommunicationTypeFromScript(aircraft);

            var script = scriptGen.GenerateScript();
            StateMachine.Initialize(script, aircraft, communicationType);
        }

        public void SubmitGenericCommunication(Aircraft aircraft, ScriptGenerator scriptGen)
        {
            State = AIState.Communicating;
            commsReady = false;

            var communicationType = ReturnCommunicationTypeFromScript(aircraft);

            var script = scriptGen.GenerateScript();
            StateMachine.Initialize(script, aircraft, communicationType);
        }
        public void SubmitPlayerActionCommunication(Aircraft aircraft, ScriptGenerator scriptGen, PlayerAction playerAction, bool doNotGenerateSpeech)
        {
            var script = scriptGen.GenerateScript();

            // A new exchange starts only when the controller is idle; during an exchange the first
            // communication of the script is added to the running exchange as a player action.
            if (State == AIState.Evaluating)
            {
                State = AIState.Communicating;
                commsReady = false;

                var communicationType = ReturnCommunicationTypeFromScript(aircraft);
                StateMachine.Initialize(script, aircraft, communicationType, doNotGenerateSpeech);
            }
            else
            {
                if (playerAction != null)
                {
                    // First throws if the script holds no communications.
                    var communication = script.communications.First();
                    StateMachine.SubmitPlayerAction(aircraft, communication, playerAction, doNotGenerateSpeech);
                }
            }
        }

        /// <summary>
        /// This is called by ATCPrioritySeal's when a communicaton has completed and the controller is free
        /// again to parse the next request.
        /// </summary>
        /// <param name="script">The script that was dispatched.</param>
        /// <param name="pushScriptComplete">Whether to fire the OnScriptComplete callback on the script.</param>
        public void CommunicationComplete(Script script, bool pushScriptComplete)
        {
            State = AIState.Evaluating;

            // A script addressed to the player suspended the player's pending
            // request; restore it now that the script has run.
            var wasPlayerTempOff = isPlayerRequestTempOff;
            // This restores the player request that GenerateAndRunScript suspended, so the queued
            // player call is handled after the controller's script.
            if (wasPlayerTempOff)
            {
                IsPlayerRequestSubmitted.SetValue(true);
                isPlayerRequestTempOff = false;
            }

            var communicatingWithPlayer = StateMachine.CommunicatingAircraft != null && StateMachine.CommunicatingAircraft.IsPlayer;
            bool playerAircraftAndIsConnected = IsPlayerRegistered && communicatingWithPlayer;

            // While the player is the one in the exchange, CurrentRequest is kept so the player's
            // actions can be refreshed below; for any other exchange it is dropped first.
            if (playerAircraftAndIsConnected)
            {
                CommonData.ActionStack.ClearResponseActions();
            }
            else
            {
                CurrentRequest = null;
            }

            if (CurrentRequest == null)
            {
                // ResetActions is set by AllowResetActions and is used once: the player menu is
                // refreshed, then the flag clears.
                if (ResetActions)
                {
                    if (playerAircraft != null)
                    {
                        playerAircraft.RefreshRequestActions(this);
                    }
                        
                    ResetActions = false;
                }

                // OnScriptComplete fires last on both paths, so its handlers see the request
                // already cleared and the controller evaluating again.
                if (pushScriptComplete)
                    script.OnScriptComplete?.Invoke();

                return;
            }

            if (CurrentRequest.Aircraft != null && CurrentRequest.Aircraft is PlayerAircraft playerAircraftInstance)
                playerAircraftInstance.RefreshRequestActions(this);

            CurrentRequest = null;

            if (pushScriptComplete)
                script.OnScriptComplete?.Invoke();
        }

        public void ResetSpeechHandler()
        {
            onStopAllSpeechAndReset.Invoke();
        }

        public bool ReturnRequisitesSuccess(Aircraft aircraft)
        {
            if (taskRequisites.Count == 0)
                return true;

            foreach (var requisite in taskRequisites)
            {
                if (!requisite.ReturnRequisiteSuccess(aircraft))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Will evaluate the player aircraft's request actions, only if the player
        /// is registered. This is used as a safety to ensure that the actions
        /// are up to date to the player's controlling controller.
        /// </summary>
        public void TryRefreshActionsByRegistration()
        {
            if (!IsPlayerRegistered)
                return;

            playerAircraft.RefreshRequestActions(this);
        }

        /// <summary>
        /// Will evaluate the provided aircraft's requests actions, if the aircraft is a
        /// player aircraft
        /// </summary>
        public void TryRefreshActions(Aircraft aircraft)
        {
            if (aircraft == null)
                return;

            if (playerAircraft == null)
                return;

            if (aircraft is PlayerAircraft)
            {
                playerAircraft.RefreshRequestActions(this);
            }
        }

        public void TryAutoTuneRadio(Aircraft aircraft, string comm)
        {
            // Traffic aircraft tune themselves; the player's setting, an empty frequency and the
            // frequency already owned by this controller are checked only for the player.
            if (aircraft == null)
            {
                // The aircraft can be destroyed between dispatch and the
                // post-script callback.
                EventLogger.Log($"[Comms] Auto-tune skipped — aircraft destroyed before script completion (target comm {comm})", isDebug: true);
                return;
            }

            if (aircraft is not PlayerAircraft)
            {
                aircraft.AILogicController.TryTuneFrequency(comm);
                return;
            }

            if (!CommonData.AutoTuneRadio.Value)
                return;

            if (string.IsNullOrEmpty(comm))
                return;

            // A retune to this controller's own frequency is skipped; the comparison uses the
            // trimmed string.
            if (StringUtilities.TrimFrequency(comm) == CommDetails.commValue)
                return;

            var playerAircraft = aircraft as PlayerAircraft;
            StartCoroutine(TryAutoTuneRadioAsync(playerAircraft, comm));
        }

        private System.Collections.IEnumerator TryAutoTuneRadioAsync(PlayerAircraft playerAircraft, string comm)
        {
            OnTuneRadioAnimation.Invoke();

            // Without a simulator connection a 1.5 second delay lets the tuning animation play
            // before the frequency changes.
            if (!ServerCommunicator.main.IsSimConnected)
            {
                yield return new WaitForSeconds(1.5f);
            }

            comm = StringUtilities.TrimFrequency(comm);

            // The flag is set before tuning so the frequency change that follows triggers the
            // player's announcement.
            playerAircraft.SetAnnounceOnFrequencyChange(true);

            OnAutoTuneRadio.Invoke();

            if (ServerCommunicator.main.IsSimConnected)
            {
                ServerCommunicator.main.SetCommFrequency(comm);
            }
            else
            {
                CommonData.OnTryTuneRadio.Invoke(comm);
            }
        }

        public bool IsAircraftInShortenedCallsignList(Aircraft aircraft) => shortenCallsign.Contains(aircraft);

        /// <summary>True if this controller already advised about a similar callsign for <paramref name="aircraft"/>.</summary>
        public bool HasSimilarCallsignAdvisory(Aircraft aircraft) => similarCallsignAdvised.Contains(aircraft);

        /// <summary>Remember that the similar callsign advisory was given for <paramref name="aircraft"/>.</summary>
        public void MarkSimilarCallsignAdvised(Aircraft aircraft) => similarCallsignAdvised.Add(aircraft);

        public void AddAircraftToShortenedCallsignList(Aircraft aircraft)
        {
            if (shortenCallsign.Contains(aircraft))
                return;

            // Only VFR aircraft may use shortened callsigns; IFR aircraft are never added.
            if (!aircraft.AircraftStateFlags.isVfr)
                return;

            shortenCallsign.Add(aircraft);
        }

        public void RemoveAircraftFromShortenedCallsignList(Aircraft aircraft) => shortenCallsign.Remove(aircraft);

        /// <summary>
        /// Transfer the shortened-callsign status of an aircraft to the controller
        /// owning the target frequency, so the destination recognizes the
        /// shortened callsign on first contact.
        /// </summary>
        public void TransferShortenedCallsign(Aircraft aircraft, string targetCommValue)
        {
            if (!IsAircraftInShortenedCallsignList(aircraft))
                return;

            // The transfer is skipped when no event handler is attached or no controller owns the
            // target frequency.
            var destinationController = CommonData?.OnFrequencyRequestByComm?.Invoke(aircraft, targetCommValue);
            if (destinationController is null)
                return;

            destinationController.AddAircraftToShortenedCallsignList(aircraft);
        }

        private void DefineRelevantTasks()
        {
            // Normal tasks come first and proxy tasks after, and the scheduler list built in
            // Initialize follows this same order.
            allActiveTasks.AddRange(aiTasks);

            if (Airport == null)
                return;

            // Proxy tasks only fill in for frequencies an airport lacks; centers and controllers
            // with no airport never get them.
            if (IsCenter)
                return;

            foreach (var proxyGroup in proxyTaskGroups)
            {
                var groupFrequency = proxyGroup.frequency;

                // A group is added when its frequency does not exist at the airport, so this
                // controller covers that duty with proxy tasks.
                var shouldAdd = groupFrequency switch
                {
                    Frequency.Clearance => !Airport.hasClearanceFrequency,
                    Frequency.Ground => !Airport.hasGroundFrequency,
                    Frequency.Tower => !Airport.hasTowerFrequency,
                    Frequency.Departure => !Airport.hasDepartureFrequency, // Covers scenarios with no radar
                    Frequency.Approach => !Airport.hasApproachFrequency, // Covers scenarios with no radar
                    Frequency.ApproachDeparture => !Airport.hasApproachDepartureFrequency, // Covers scenarios with no radar
                    _ => false
                };
                
                if (shouldAdd)
                {
                    foreach (var proxyTask in proxyGroup.proxyTasks)
                    {
                        allActiveTasks.Add(proxyTask);
                        proxyTasks.Add(proxyTask);
                    }
                }
            }
        }

        public void DespawnCleanup()
        {
            // The handler is removed from the current airport's instance; if the instance is gone
            // the flag is simply cleared.
            if (pathTreeCallbackSubscribed)
            {
                if (Airport != null && Airport.airportInstance != null)
                    Airport.airportInstance.Pathing.PathCalculator.OnPathTreeReady -= TryRefreshActionsByRegistration;
                pathTreeCallbackSubscribed = false;
            }
            OnControllerDespawned?.Invoke(this);
            // The despawn event fires before the controller is unregistered and destroyed, so
            // listeners can still read its state.
            frequencyManager.UnregisterController(this);
            Destroy(gameObject);
        }

        private void Update()
        {
            // Frame budget already used up: defer all comms work to a later frame.
            if (FrameBudget.Exhausted)
                return;

            using var _ = InjectionTelemetry.MarkerControllerUpdate.Auto();

            // If LLM task is running but player is no longer registered
            // (aircraft was lost/destroyed), abandon the task.
            if (llmAsyncTask != null && !IsPlayerRegistered)
            {
                llmAsyncTask = null;
                CommonData.EndPlayerTransmissionConsumption();
            }

            // Discard the staged misunderstood action once no player is registered.
            if (verifyMisunderstoodPlayerAction != null && !IsPlayerRegistered)
                verifyMisunderstoodPlayerAction = null;

            // LLM task timeout - if player registered but task has been running too long, abandon it
            if (llmAsyncTask != null && !llmAsyncTask.IsCompleted && Time.time - llmTaskStartTime > LLM_TASK_TIMEOUT)
            {
                EventLogger.Log($"[CommStateMachine] LLM task timed out after {LLM_TASK_TIMEOUT}s - abandoning", isDebug: true);
                llmAsyncTask = null;
                AddRequest(new LLMFalldownRequest(playerAircraft));
                CommonData.EndPlayerTransmissionConsumption();
            }

            // Process LLM task if completed
            if (llmAsyncTask != null && llmAsyncTask.IsCompleted)
            {
                try
                {
                    // A faulted or cancelled task adds no request; only a successful result is
                    // handed to the LLM and queued as a falldown request.
                    if (llmAsyncTask.IsFaulted)
                    {
                        EventLogger.Log($"[CommStateMachine] LLM task faulted: {llmAsyncTask.Exception?.InnerException?.Message}", isDebug: false);
                        llmAsyncTask = null;
                    }
                    else if (llmAsyncTask.IsCanceled)
                    {
                        llmAsyncTask = null;
                    }
                    else
                    {
                        // Result does not block here because IsCompleted was checked just above.
                        var response = llmAsyncTask.Result;
                        RalroFen.RalroFen.main.SetLlmResponse(response);
                        AddRequest(new LLMFalldownRequest(playerAircraft));
                        llmAsyncTask = null;
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Log($"[CommStateMachine] LLM task completion threw: {ex.Message}", isDebug: false);
                    llmAsyncTask = null;
                }
                CommonData.EndPlayerTransmissionConsumption();
                return;
            }

            // While communicating, the cooldown start keeps moving forward, so the 1 to 2 second
            // random gap is measured from the last frame spent communicating.
            if (State == AIState.Communicating)
            {
                commsReady = false;
                commsReadyCooldownStartTime = Time.time;
            }
            else if (Time.time - commsReadyCooldownStartTime > commsReadyCooldownDuration)
            {
                commsReady = true;
                // Each cooldown picks a fresh random length between 1 and 2 seconds, so
                // consecutive transmissions are not evenly spaced.
                commsReadyCooldownDuration = UnityEngine.Random.Range(1f, 2f);

                // Density entries older than 320 seconds expire; AreCommsBusy counts 7 or more
                // live entries as busy, and AreCommsEmpty counts 5 or fewer as empty.
                for (var i = commDensityTimestamps.Count - 1; i >= 0; i--)
                {
                    if (Time.time - commDensityTimestamps[i].timestamp >= 320f)
                    {
                        commDensityTimestamps.RemoveAt(i);
                    }
                }
            }
            // A controller that once had aircraft despawns after 300 seconds with no aircraft and
            // no player monitoring; despawnStartTime is set when the last aircraft unregisters.
            if (hasRegisteredAircraft && !IsControllingAircraft && !IsPlayerMonitoring && Time.time - despawnStartTime > despawnTime)
            {
                DespawnCleanup();
                return;
            }

            if (!IsReadyEvaluate()) return;

            using var __ = InjectionTelemetry.MarkerControllerTaskEval.Auto();
            // Tasks and schedulers are index-paired: taskSchedules was filled from allActiveTasks
            // in Initialize, so adding a task later without a matching scheduler would push this
            // index out of range.
            for (var i = 0; i < allActiveTasks.Count; i++)
            {
                // CanExecute resets the task's timer when it returns true, so a task that passes
                // here but is then rejected by region or evaluation still waits a full duty cycle
                // before it is tried again.
                if (!taskSchedules[i].CanExecute()) continue;

                var task = allActiveTasks[i];

                if (!task.ValidateRegion(this, VFRAIRegion)) continue;

                var isProxy = proxyTasks.Contains(task);
                var (isValidEvaluation, scriptGenerator, aircraft) = task.OnEvaluate(this, isProxy);
                
                if (isValidEvaluation)
                {
                    if (aircraft != null && aircraft.IsPlayer)
                    {
                        var shouldRunThroughCpdlc = false;
                        if (scriptGenerator.TryHandleAsCPDLC)
                        {
                            var isAppropriateAltitude = CPDLC_Server.main.IsAltitudeAppropriateForCPDLCMessage();
                            var isCpdlcRequest = scriptGenerator.GetType() == typeof(RequestDirectToFixEvaluatorScript) || 
                                scriptGenerator.GetType() == typeof(RequestAltitudeChangeEvaluatorScript);
                            var isPendingCpdlcMessage = CPDLC_Server.main.PendingCPDLCRequestInSystem();
                            
                            // Datalink is used only when the player is logged on, this is a
                            // center, the altitude suits CPDLC, and either the script is not a
                            // pilot request or a CPDLC request is pending, so a voice-made request
                            // is answered by voice.
                            if (CPDLC_Server.PlayerLoggedIntoCPDLC && IsCenter 
                                && isAppropriateAltitude && (!isCpdlcRequest || isPendingCpdlcMessage))
                                shouldRunThroughCpdlc = true;
                            else
                            {
                                EventLogger.Log($"[CPDLC] The following script ({scriptGenerator.GetType()}) would be run via CPDLC however doesn't meet one or more of the following criteria:\n" +
                                                $"[CPDLC] : Player should be logged in to CPDLC - Is logged in: {CPDLC_Server.PlayerLoggedIntoCPDLC}\n" +
                                                $"[CPDLC] : Current controller should be a center controller - Current Controller {CommDetails.commName} {CommDetails.commValue}, Is center controller: {IsCenter}\n" +
                                                $"[CPDLC] : Altitude should be appropriate for CPDLC - Current Alt {aircraft.AircraftData.Altitude} Region {Region} Is alt appropriate: {isAppropriateAltitude}\n" +
                                                $"[CPDLC] : If this script is apart of a CPDLC request, there should be a pending CPDLC request - Is this script apart of a CPDLC request: {isCpdlcRequest}, if true, is there a pending CPDLC request in system the system: {isPendingCpdlcMessage}", isDebug: true);
                            }
                        }
                        
                        if (shouldRunThroughCpdlc)
                        {
                            EventLogger.Log($"[CPDLC] Starting CPDLC Flow for Script: {scriptGenerator.GetType()}", isDebug: true);
                            var callsign = aircraft.FlightPlan.planCallsign;
                            
                            CPDLCScript cpdlcScript = null;
                            try
                            {
                                // A failure while building the CPDLC script is logged and treated
                                // as an empty script, so the flow continues to the UNABLE branch
                                // or to the voice script below.
                                cpdlcScript = scriptGenerator.GenerateCpdlcScript();
                            }
                            catch (Exception ex)
                            {
                                EventLogger.Log($"[CPDLC] GenerateCpdlcScript failed: {ex.Message}", isDebug: true);
                            }
                            
                            if (cpdlcScript != null && cpdlcScript.CPDLCMessagesInScript.Count > 0)
                            {
                                foreach (var message in cpdlcScript.CPDLCMessagesInScript)
                                {
                                    message.fromCallsign = CPDLCLogonCode;
                                    message.toCallsign = callsign;
                                    
                                    CPDLC_Server.main.SendNewCPDLCInstruction(message, scriptGenerator);
                                }
                                // The CPDLC path returns out of Update entirely, so no voice
                                // script runs this frame and the remaining tasks wait for the next
                                // frame.
                                return;
                            }

                            // With no CPDLC messages to send, a direct-to or altitude request
                            // still gets a datalink answer, an "UNABLE" that needs no response,
                            // instead of falling through to a voice script.
                            if (scriptGenerator.GetType() == typeof(RequestDirectToFixEvaluatorScript) || 
                                scriptGenerator.GetType() == typeof(RequestAltitudeChangeEvaluatorScript))
                            {
                                var cpdlcMessage = new Message(CPDLCLogonCode, callsign, MESSAGE_TYPE.CPDLC, "UNABLE",
                                    new CPDLCHeader(string.Empty, CPDLCHeader.ResponseRequired.NE));

                                CPDLC_Server.main.SendNewCPDLCInstruction(cpdlcMessage, scriptGenerator);
                                return;
                            }
                        }
                    }
                    
                    // Only one script may start per frame; breaking out once a script has started
                    // leaves the remaining tasks for a later frame, when the controller is no
                    // longer communicating.
                    if (GenerateAndRunScript(scriptGenerator, aircraft)) break;
                }
            }
        }

        private void OnDestroy()
        {
            // The voice is released only if Initialize acquired it, so a controller destroyed
            // before Initialize does not release a voice it never held.
            if (!voiceUsageAcquired) return;
            ControllerVoices.VoiceUsageRegistry.Release(Character, ControllerVoices.VoiceUserKind.Controller);
            voiceUsageAcquired = false;
        }

        private bool voiceUsageAcquired;

        /// <summary>
        /// The checks run in order: follow-up wait, then the airport record, then the player's
        /// push-to-talk, transcription and consumption, and last the controller's own state and
        /// cooldown.
        /// </summary>
        private bool IsReadyEvaluate()
        {
            // Hold while waiting for the player's follow-up, until the wait times out.
            if (isWaitingForPlayerFollowUp)
            {
                // After 15 seconds with no follow-up the wait is cleared and evaluation goes on in
                // the same call.
                if (Time.time - waitingForPlayerFollowUpStart > WAITING_FOR_PLAYER_TIMEOUT)
                {
                    ClearWaitingForPlayerFollowUp();
                }
                else
                {
                    return false;
                }
            }
            
            // The airport instance is gone: re-resolve the live record (rebinding
            // when AirportData holds a fresh instance for the same ICAO) and only
            // bail when there is no live record at all.
            if (Airport != null && Airport.airportInstance == null && ResolveLiveAirportRecord() == null)
                return false;

            // Push-to-Talk and transcription gates apply only while the player is registered.
            if (IsPlayerRegistered && CommonData.PushToTalkDown.Value)
                return false;
            if (IsPlayerRegistered && CommonData.SpeechState.State == SpeechInputState.AwaitingTranscription)
                return false;
            
            // Wait for the player's utterance to be fully parsed into commands.
            if (IsPlayerRegistered && CommonData.IsPlayerTransmissionBeingConsumed)
                return false;

            // Comms busy
            if (State == AIState.Communicating)
                return false;

            if (!commsReady)
                return false;

            return true;
        }

        /// <summary>
        /// Generates the script and starts communicating it, when the controller is ready.
        /// Returns true when the script was started.
        /// </summary>
        public bool GenerateAndRunScript(ScriptGenerator scriptGenerator, Aircraft aircraft)
        {
            // The readiness check runs again because callers outside Update may call this method
            // directly.
            if (!IsReadyEvaluate())
                return false;

            // Scripts not addressed to the player wait while the player's exchange is pending.
            if (!(aircraft != null && aircraft.IsPlayer) && HoldCommsForPlayer)
                return false;

            var script = scriptGenerator.GenerateScript();
            if (script == null)
                return false;

            EventLogger.Log($"[ControllerScript] {scriptGenerator.GetType()}", isDebug: aircraft is PlayerAircraft);

            // Clearing the submitted flag lets a controller-first script to the player run;
            // CommunicationComplete restores the flag through isPlayerRequestTempOff.
            if (aircraft is PlayerAircraft && IsPlayerRequestSubmitted.Value)
            {
                isPlayerRequestTempOff = true;
                IsPlayerRequestSubmitted.SetValue(false);
            }

            var communicationType = ReturnCommunicationTypeFromScript(aircraft);
            // Setting commsReady and State before Initialize keeps IsReadyEvaluate false for any
            // callback the state machine raises straight away.
            commsReady = false;
            State = AIState.Communicating;

            StateMachine.Initialize(script, aircraft, communicationType);
            return true;
        }
        
        private ControllerAICommunicator.CommunicationType ReturnCommunicationTypeFromScript(Aircraft aircraft)
        {
            if (aircraft == null)
                return ControllerAICommunicator.CommunicationType.AtcBroadcast;
            
            return aircraft switch
            {
                PlayerAircraft => ControllerAICommunicator.CommunicationType.Player,
                _ => ControllerAICommunicator.CommunicationType.Traffic
            };
        }

        /// <summary>
        /// Reset the state machine for a new request.
        /// </summary>
        private void ResetStateMachine()
        {
            State = AIState.Evaluating;
            StateMachine.ResetStateMachine();
        }
        
        /// <summary>
        /// Set a circular signal boundary (radar contact radius).
        /// </summary>
        public void SetBoundaryCircle(float radiusNm)
        {
            boundaryRadiusNm = radiusNm;
            // Clearing the polygons lets the circle be drawn, because the gizmo draws polygons
            // first when there are any.
            boundaryPolygons = null; // circle takes precedence
        }

        /// <summary>
        /// Set a polygon signal boundary. World coordinates outlining the area's edge.
        /// </summary>
        public void SetBoundaryPolygon(IReadOnlyList<WorldCoordinate> coords)
        {
            // Setting a polygon replaces every existing polygon and the circle; AddBoundaryPolygon
            // instead adds to the list.
            boundaryPolygons = null; // clears any existing polygons / circle; the polygon becomes the sole boundary
            boundaryRadiusNm = 0f;
            AddBoundaryPolygon(coords, null);
        }

        /// <summary>
        /// Adds one polygon of this controller's responsibility area.
        /// Polygons with fewer than two coordinates are ignored.
        /// </summary>
        public void AddBoundaryPolygon(IReadOnlyList<WorldCoordinate> coords, string label = null)
        {
            // Fewer than two points cannot form an edge; a rejected polygon leaves the current
            // boundary as it was.
            if (coords == null || coords.Count < 2)
                return;

            boundaryPolygons ??= new List<BoundaryPolygon>();
            boundaryPolygons.Add(new BoundaryPolygon { coords = new List<WorldCoordinate>(coords), label = label });

            boundaryRadiusNm = 0f; // replaces a circle, if any
        }

        /// <summary>Boundary polygons, read by the scene-view gizmo.</summary>
        public IReadOnlyList<BoundaryPolygon> BoundaryPolygons => boundaryPolygons;

        /// <summary>One polygon of a controller's responsibility area, with an optional label.</summary>
        public struct BoundaryPolygon
        {
            public List<WorldCoordinate> coords;
            public string label;
        }

        /// <summary>
        /// Editor / scene-view gizmo hook. When ticked in a controller's inspector,
        /// draws the boundary it evaluates against in the SceneView: the boundary
        /// polygons, or the boundary circle around the controller's position.
        /// </summary>
        [Space]
        [Tooltip("Editor scene-view gizmo: draws this controller's boundary - a LARS coverage circle or a Center FIR polygon. Tick on a live controller in Play mode.")]
        [SerializeField] private bool drawBoundary;

        /// <summary>True while the "Draw Boundary" gizmo is ticked on this controller.</summary>
        public bool DrawBoundaryEnabled => drawBoundary;

        private List<BoundaryPolygon> boundaryPolygons;
        private float boundaryRadiusNm;

        private void OnDrawGizmos()
        {
            if (!drawBoundary) return;
            if (CommonData == null || CommonData.PlayerData == null) return;

            var playerData = CommonData.PlayerData;
            Gizmos.color = IsCenter ? new Color(0.4f, 0.7f, 1f, 0.9f) : new Color(0.4f, 1f, 0.5f, 0.9f);

            if (boundaryPolygons != null && boundaryPolygons.Count > 0)
            {
                foreach (var boundary in boundaryPolygons)
                {
                    var coords = boundary.coords;
                    if (coords == null || coords.Count < 2) continue;
                    var n = coords.Count;
                    for (int i = 0; i < n; i++)
                    {
                        var a = TransformUtilities.TransformCoord(coords[i], playerData);
                        // The modulo wraps the last point back to the first, closing the outline;
                        // a two-point polygon draws the same segment twice.
                        var b = TransformUtilities.TransformCoord(coords[(i + 1) % n], playerData);
                        Gizmos.DrawLine(a, b);
                    }
                }
                return;
            }

            if (boundaryRadiusNm > 0f)
            {
                // Circle centered on the controller's position.
                var originV = TransformUtilities.TransformCoord(WorldPos.worldCoord, playerData);
                // Nautical miles to metres (1852) and then a 0.1 scale, so a 10 NM radius draws as
                // 1852 units.
                var radius = boundaryRadiusNm * 1852f * 0.1f;
                const int segs = 64;

                var prev = originV + new Vector3(radius, 0, 0);
                for (int i = 1; i <= segs; i++)
                {
                    // The 64 segments end where they began at 2π, joining up with the start point
                    // at angle 0.
                    var angle = i / (float)segs * Mathf.PI * 2f;
                    var next = originV + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                    Gizmos.DrawLine(prev, next);
                    prev = next;
                }
            }
        }

        private class TaskScheduler
        {
            public float dutyCycle;
            public float startTime;

            public TaskScheduler(float dutyCycle)
            {
                this.dutyCycle = dutyCycle;
                startTime = Time.time;
            }

            /// <summary>
            /// Returns true at most once per duty cycle and restarts the timer each time it does.
            /// </summary>
            public bool CanExecute()
            {
                // The first run comes one full duty cycle after creation, not straight away.
                if (Time.time - startTime < dutyCycle)
                    return false;

                startTime = Time.time;
                return true;
            }
        }

        public enum AIRegion
        {
            US = 0,
            UK = 1,
            AU = 2,
        }

        public enum AIState
        {
            Evaluating = 0,
            Communicating = 1,
        }
    }
}

/*
 * Simulates the ground-station side of CPDLC datalink for the player aircraft. At most once per
 * duty cycle it pulls the player's messages from the relay, filters them by addressed station and
 * logon state, waits a simulated delay, and dispatches each message by its uppercased text to a
 * handler. Handlers check the aircraft's state and flight plan, build free-text replies with @
 * markers around the spoken parts, post them back through the relay and echo them to the UI log.
 * An outstanding clearance and the latest controller instruction are tracked by message ID so that
 * pilot replies can be matched to them. An instruction that gets no reply falls back to a voice
 * script after a timeout. The login flag, the tracked instruction and its timer are static, so
 * they are shared by every instance.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;
using Pathing;
using Utilities;
using AICommunicationSystem.IFR;
using AICommunicationSystem;
using UI;
using static AICommunicationSystem.InfoBoxItemData;
using System.Linq;


namespace CPDLCSystem
{
    /// <summary>
    /// Runs as a singleton MonoBehaviour. Update drives both the message loop and the instruction
    /// timeout, and other systems call the public request and clearance methods directly.
    /// </summary>
    public class CPDLC_Server : Singleton<CPDLC_Server>
    {
        /// <summary>
        /// Scene-assigned assets. UIEventLog receives every pilot and station line shown to the
        /// player. onUpdateInfoBoxItems receives the clearance summary. playerTunedFrequencyValue
        /// is read when deciding whether a handoff has been completed.
        /// </summary>
        [Header("References")]
        [SerializeField] protected LogEvent UIEventLog;
        /// <summary>
        /// Source of the player aircraft and its flight plan, and of the readiness flags that
        /// Update waits on before doing any work.
        /// </summary>
        [SerializeField] protected CommonData commonData;
        /// <summary>
        /// Raised once per clearance, with the key/value rows built in SendClearance.
        /// </summary>
        [SerializeField] private InfoBoxItemEvent onUpdateInfoBoxItems;
        /// <summary>
        /// Receives the raw text of a direct-to or flight-level request just before the matching
        /// request is queued on the controller. Initialize resets it.
        /// </summary>
        [SerializeField] private StringValue cachedCPDLCMessage;
        /// <summary>
        /// Compared with the expected center frequency when a handoff instruction times out.
        /// </summary>
        [SerializeField] private CommDetailsValue playerTunedFrequencyValue;


        /// <summary>
        /// Random.Range with int arguments excludes its maximum, so a normal reply waits between 8
        /// and 24 seconds.
        /// </summary>
        [Header("CPDLC Options")]
        protected const int minDelaySeconds = 8; // Real world is somewhere between 15-250
        protected const int maxDelaySeconds = 25; // For testing 
        /// <summary>
        /// When false, HandleLogon answers every logon with an error and the login flag never
        /// becomes true. Any message that requires login is then dropped.
        /// </summary>
        private bool AcceptsCPDLCLogin = true; // Should the station accept a logon to CPDLC, setting this to false will accept none. Useful if you want to test non-CPDLC capable ATC
        /// <summary>
        /// When false, every pre-departure clearance request is rejected with "NO PDC AVAIL" before
        /// its contents are parsed.
        /// </summary>
        private bool acceptsPDC = true; // Should the station accept a PDC, setting this to false will accept none.
        /// <summary>
        /// Read only after the pilot confirms a clearance, in HandleMessageResponse.
        /// </summary>
        private bool sendClearanceConfirmation = true; // When issuing a PDC, should the clearance ask the Pilot ro read it back and confirm. Must not use ROGER! Setting to false will skip this step as likely not used in real world

        /// <summary>
        /// Time.time at which the current tracked instruction was sent. QueryResponseTimer measures
        /// the timeout from this value.
        /// </summary>
        private static float timerStartTime;
        /// <summary>
        /// Also spaces the timeout checks, so a timed-out instruction is re-examined at most once
        /// every five seconds.
        /// </summary>
        private const float dutyCycle = 5; // Seconds between each message, if there are no messages this is a waste

        /// <summary>
        /// Set only after Initialize finds both an aircraft and a callsign, so Initialize keeps
        /// being retried every frame until both exist.
        /// </summary>
        internal bool isInitialized = false;
        /// <summary>
        /// Guards against starting a second CheckForNewMessages while one is still waiting through
        /// its per-message delays.
        /// </summary>
        private bool isCheckingMessages = false;

        /// <summary>
        /// ID of the clearance message most recently sent by SendClearance. A pilot reply whose MRN
        /// equals it is treated as the answer to that clearance. It holds -1 when no clearance is
        /// outstanding.
        /// </summary>
        [Header("CPDLC Values")]
        protected int pdcClearanceMessageID = -1;
        /// <summary>
        /// Static, so it survives across instances. It is set true by HandleLogon, and set false by
        /// HandleLoggoff and by Initialize.
        /// </summary>
        public static bool PlayerLoggedIntoCPDLC = false; // Used to flag if the player has logged in. For now they are auto logged in we may want to address this via UI options for pilots to connect to CPDLC later

        // This message ignore option is a hack where we can only check for messages from the server but we need to post messages on the server for them to be sent to clients.
        // Therefore they will also be picked up as they are sent to clients when we are checking the server messages and therefore they will be checked and we need to ignore them.
        private List<int> ignoredMessage = new List<int>(); 

        /// <summary>
        /// The single tracked controller instruction. Its ID is stored as a string because it is
        /// compared with the MRN string of incoming replies, and null means nothing is pending.
        /// </summary>
        [Header("Latest Instruction")]
        private static string CPDLCInstructionMessageID = null;
        /// <summary>
        /// Kept so that a handoff confirmation can read the frequency out of the original CONTACT
        /// text.
        /// </summary>
        private static CPDLCMessage.Message CPDLCInstructionMessage = null;
        /// <summary>
        /// The script that is run by voice if the instruction times out. Its runtime type also
        /// chooses the timeout behaviour in QueryResponseTimer and the handoff branch in
        /// HandleMessageResponse.
        /// </summary>
        private static ScriptGenerator CurrentInstructionScript = null;
        /// <summary>
        /// Example: an instruction sent at Time.time 300 is first treated as timed out at the first
        /// duty-cycle check at or after 420.
        /// </summary>
        private static float timerDurationSeconds = 120f; // Two minutes
        /// <summary>
        /// Set by the two request methods and consumed by PendingCPDLCRequestInSystem.
        /// </summary>
        private static bool pendingCPDLCRequestInSystem = false;

        /// <summary>
        /// Time.time before which Update skips both the message check and the timeout check.
        /// </summary>
        private float nextUpdateTime = 0;

        /// <summary>
        /// Empty string when there is no player aircraft. Every outgoing message uses it as the
        /// recipient.
        /// </summary>
        private string PlayerCallsign
        {
            get
            {
                return commonData.PlayerData.playerAircraft?.FlightPlan.planCallsign ?? "";
            }
        }

        private PlayerAircraft playerAircraft
        {
            get
            {
                return commonData.PlayerData.playerAircraft;
            }
        }

        /// <summary>
        /// Closest airport to the aircraft, which is not necessarily the departure airport. Its
        /// ICAO code is used as the sending station on clearance-related replies, and it is
        /// compared with the filed departure in HandlePDCClearance.
        /// </summary>
        private Airport currentAirport
        {
            get
            {
                return playerAircraft?.ReturnClosestAirport();
            }
        }

        /// <summary>
        /// Null whenever there is no aircraft or no tuned controller. Request handlers check it and
        /// send an error reply when it is missing.
        /// </summary>
        private ControllerAI currentControllerAI
        {
            get
            {
                return commonData.PlayerData.playerAircraft?.TunedControllerAI;
            }
        }

        /// <summary>
        /// Resets the per-flight CPDLC state once a player aircraft with a callsign exists. If
        /// either is missing it returns without setting isInitialized, so Update calls it again on
        /// the next frame.
        /// </summary>
        private void Initialize()
        {
            if (!playerAircraft) //Setup by twr 
                return;

            if (string.IsNullOrEmpty(PlayerCallsign))
                return;

            // Clears any request text cached from a previous flight, and forces a fresh logon and
            // a fresh message check.
            cachedCPDLCMessage.Reset();
            PlayerLoggedIntoCPDLC = false;
            isCheckingMessages = false;

            // If not a debug build clear all CPDLC messages. For testing we want to keep all messages currently in the system so we dont want to reset it
            if(!UnityEngine.Debug.isDebugBuild)
                Singleton<CPDLC_Relay>.main.ClearAllCPDLCMessages();

            isInitialized = true;
        }

        /// <summary>
        /// Per-frame entry point. It waits for the flight plan download and application readiness,
        /// initializes once, and then does work only every dutyCycle seconds.
        /// </summary>
        private void Update()
        {
            if (!commonData.IsFlightplanDownloaded.Value || !commonData.ApplicationReady.Value)
                return;

            if (!isInitialized)
                Initialize();

            // Both the message check and the timeout check are throttled by this gate, so neither
            // runs more often than dutyCycle.
            if (Time.time < nextUpdateTime)
                return;

            // Start coroutine to check messages in parallel
            if (!isCheckingMessages)
            {
                // Skipped while an earlier check is still waiting through delays. Messages that
                // arrive in the meantime stay in the relay and are picked up by the next check.
                StartCoroutine(CheckForNewMessages());
            }
            // Runs whether or not a message check was started, so an unanswered instruction still
            // times out while the loop is busy.
            QueryResponseTimer();

            // Schedule next update
            nextUpdateTime = Time.time + dutyCycle;
        }

        /// <summary>
        /// Coroutine that handles every message currently addressed from the player's callsign.
        /// Each message goes through filters, then a simulated delay, then one handler chosen by
        /// keyword, and is finally removed from the relay. Skipped messages stay in the relay. The
        /// isCheckingMessages flag is cleared on both exit paths.
        /// </summary>
        private IEnumerator CheckForNewMessages()
        {
            // Set before the first yield, so a frame that comes back to Update during a delay will
            // not start a second copy.
            isCheckingMessages = true;
            // Fetch all CPDLC messages for the player aircraft station, it there are none just return
            CPDLCMessage.Message[] cpdlc_messages = Singleton<CPDLC_Relay>.main.GetCPDLCMessagesFromStation(PlayerCallsign);
            // Quick exit with the flag cleared, so the next duty cycle can check again.
            if (cpdlc_messages.Length == 0)
            {
                isCheckingMessages = false;
                yield break;
            }

            Airport departureAirport = playerAircraft.ReturnDepartureAirport();
            Airport destinationAirport = playerAircraft.ReturnDestAirport();

            // True only when departure, destination and the tuned controller are all in the FAA
            // region. A missing controller compares as null and makes it false.
            bool isUSAirport = (departureAirport.region == Phraseology.FAA)
                && (destinationAirport.region == Phraseology.FAA)
                && playerAircraft.TunedControllerAI?.Region == Phraseology.FAA;

            // Process each message
            foreach (var cpdlc_message in cpdlc_messages)
            {
                // Messages to the nationwide logon address skip the station filter below. They are
                // judged only by the isUSAirport check.
                bool kusa = cpdlc_message.toCallsign == "KUSA";

                // Messages to the nationwide address on a flight that is not fully FAA are removed
                // outright, so they are never echoed or answered.
                if (cpdlc_message.toCallsign == "KUSA" && !isUSAirport)
                {
                    Singleton<CPDLC_Relay>.main.RemoveCPDLCMessage(cpdlc_message);
                    continue;
                }

                // Matches either the closest airport's ICAO code or the tuned controller's logon
                // code. The controller test is false when no controller is tuned.
                bool messageForThisAirport = cpdlc_message.toCallsign == currentAirport?.icaoId;
                bool messageForThisController = currentControllerAI &&
                    cpdlc_message.toCallsign == currentControllerAI.CPDLCLogonCode;
                // Applies only while a closest airport exists. A message to any other station is
                // skipped but left in the relay, so it is looked at again on every cycle until the
                // player tunes or moves to that station.
                if (!kusa &&
                    currentAirport != null &&
                    !messageForThisAirport &&
                    !messageForThisController)
                {
                    // An ID already in the list has been logged once, so later cycles skip it
                    // without logging again.
                    if (ignoredMessage.Contains(cpdlc_message.ID))
                        continue;

                    EventLogger.Log($"[CPDLC] Player is not tuned into airport/controller {cpdlc_message.toCallsign} so ignoring message..", true);
                    ignoredMessage.Add(cpdlc_message.ID);
                    continue;
                }
                // Once a message passes the filter its ID leaves the list, so a later mismatch for
                // the same ID would be logged again.
                ignoredMessage.Remove(cpdlc_message.ID);

                // Dropped rather than answered. The pilot gets no reply when sending login-only
                // requests before a successful logon.
                if (cpdlc_message.IsAMessageThatRequiresLogin() && !PlayerLoggedIntoCPDLC)
                {
                    EventLogger.Log("[CPDLC] Player sent a request which requires login but is not logged on to CPDLC so ignoring message..", true);
                    Singleton<CPDLC_Relay>.main.RemoveCPDLCMessage(cpdlc_message);
                    continue;
                }

                // Logons addressed to any of the flight plan's departure, destination or alternate
                // ICAO codes are removed without a reply, as the log line states.
                if(cpdlc_message.content.Contains("LOGON"))
                {
                    if (cpdlc_message.toCallsign == playerAircraft.FlightPlan.planDepartureIcao || cpdlc_message.toCallsign == playerAircraft.FlightPlan.planDestinationIcao || cpdlc_message.toCallsign == playerAircraft.FlightPlan.planAlternateIcao)
                    {
                        EventLogger.Log("[CPDLC] Player tried to login to invalid station.. ignoring message. Tried logging onto: " + cpdlc_message.toCallsign, true);
                        Singleton<CPDLC_Relay>.main.RemoveCPDLCMessage(cpdlc_message);
                        continue;
                    }
                }

                // Echoes the pilot's own text to the UI log before the delay, so it appears as
                // soon as it is picked up.
                if (!string.IsNullOrEmpty(cpdlc_message.content))
                    UIEventLog.Invoke(cpdlc_message.content, TransmissionLogType.CPDLC_Pilot, false);

                // Example: a logon gets 0 seconds and a reply to a station message gets 3. Because
                // the logon test comes second, a message that is both gets 0.
                int delay = UnityEngine.Random.Range(minDelaySeconds, maxDelaySeconds);
                if (cpdlc_message.IsAMessageResponse()) // If the message is a response to our request, it should be more or less instant.. testing 3
                    delay = 3;             
                
                if(cpdlc_message.IsALogonRelatedMessage())
                    delay = 0;

                if (delay >= 120 && cpdlc_message.content.ToUpper().Contains("REQUEST PREDEP CLEARANCE"))
                    SendClearanceHoldingMessage(cpdlc_message);

                EventLogger.Log($"[CPDLC] Station will wait {delay} seconds before processing the following message.. \n" + cpdlc_message.content, true);
                // The wait happens inside this coroutine, so messages are handled one at a time.
                // Three ordinary requests can take more than a minute, and Update starts no new
                // check during that time.
                yield return new WaitForSeconds(delay);

                // Wraps only the dispatch. The delay and the final removal are outside it, so a
                // failing handler still lets the message be removed.
                try
                {
                // Uppercased in place, so the keyword tests ignore case and every handler sees
                // uppercase text.
                cpdlc_message.content = cpdlc_message.content.ToUpper();
                // The first matching keyword wins, so the order of these tests decides the
                // handler. A predeparture request is caught here before any later keyword is
                // tested.
                if (cpdlc_message.content.Contains("REQUEST PREDEP CLEARANCE"))
                {
                    HandlePDCClearance(cpdlc_message);
                }
                else if (cpdlc_message.content.Contains("LOGON"))
                {
                    // Started as a separate coroutine so that its pause before an automatic
                    // clearance does not hold up the rest of this loop.
                    StartCoroutine(HandleLogon(cpdlc_message));
                }
                else if (cpdlc_message.content.Contains("LOGOFF"))
                {
                    HandleLoggoff(cpdlc_message);
                }
                else if (cpdlc_message.content.Contains("REQUEST DIRECT TO") || cpdlc_message.content.Contains("REQUEST DIR TO"))
                {
                    // Both the full and the abbreviated direct-to wordings go to the same handler.
                    RequestNewDirectTo(cpdlc_message);
                }
                else if (cpdlc_message.content.Contains("REQUEST FL") ||
                         cpdlc_message.content.Contains("REQUEST CLIMB TO") ||
                         cpdlc_message.content.Contains("REQUEST CRUISE CLIMB TO") ||
                         cpdlc_message.content.Contains("REQUEST CLB TO") ||
                         cpdlc_message.content.Contains("REQUEST DES TO") ||
                         cpdlc_message.content.Contains("REQUEST DESCENT TO"))
                {
                    // Every climb, descent and flight-level wording in this list goes to one
                    // handler, which later rejects step requests containing " AT ".
                    RequestNewFlightLevel(cpdlc_message);
                }
                else if (cpdlc_message.content.Contains("REQUEST PUSHBACK"))
                {
                    HandlePushbackClearance(cpdlc_message);
                }
                else if (cpdlc_message.content.Contains("REQUEST EXPECTED TAXI") || cpdlc_message.content.Contains("REQUEST TAXI"))
                {
                    // Tested before the MRN branch, so a standby reply that carries an MRN is not
                    // treated as an answer to a clearance or instruction.
                    HandleTaxiClearance(cpdlc_message);
                }
                else if (cpdlc_message.IsAStandbyResponse())
                {
                    // No processing required for standby messages — just remove and move on
                }
                else if (!string.IsNullOrEmpty(cpdlc_message.header?.MRN) || cpdlc_message.IsAMessageResponse())
                {
                    // Handle message responses - process the CPDLC message and send appropriate response, but do not respond to standby nor loads of other message atr the same time 
                    HandleMessageResponse(cpdlc_message);
                }
                else
                {
                    // Request we do not know how to handle
                    EventLogger.Log("[CPDLC] Unsupported request: " + cpdlc_message.content, true);
                    // Reply to an unrecognised request. It is addressed from the station the pilot
                    // wrote to and references the request ID, and NE means no pilot reply is
                    // expected.
                    var message = new CPDLCMessage.Message(cpdlc_message.toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, "NO MESSAGE HANDLING AVAILABLE FOR THIS REQUEST", new CPDLCHeader(cpdlc_message.ID.ToString(), CPDLCHeader.ResponseRequired.NE));
                    Singleton<CPDLC_Relay>.main.AddCPDLCMessage(message);
                    // The @ markers only delimit spoken segments, so they are stripped before the
                    // text is shown in the log.
                    UIEventLog.Invoke(message.content.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
                }
                }
                catch (Exception e)
                {
                    // Turns any handler exception, such as a failed clearance parse or a
                    // non-numeric cruise level, into an error reply. Without this the coroutine
                    // would stop with isCheckingMessages still true, and no further checks would
                    // ever start.
                    SendCPDLCError(cpdlc_message, "CheckForNewMessages — " + e.Message);
                }
                // Remove message
                Singleton<CPDLC_Relay>.main.RemoveCPDLCMessage(cpdlc_message);
            }
            // Reached only after every fetched message has been filtered or handled, so the next
            // duty cycle may start a new check.
            isCheckingMessages = false;
        }

        /// <summary>
        /// Validates a pre-departure clearance request and passes it to SendClearance only if every
        /// check succeeds. Checks run in a fixed order and the first failure sends its own
        /// rejection reason, so a request with both a wrong destination and a wrong callsign
        /// reports only the destination.
        /// </summary>
        private void HandlePDCClearance(CPDLCMessage.Message message)
        {
            if (currentAirport == null)
            {
                SendCPDLCError(message, "HandlePDCClearance — currentAirport is null");
                return;
            }

            // The closest airport's ICAO code acts as the clearance station, so the request must
            // be made near the filed departure airport.
            var tower_originator = currentAirport.icaoId;

            // If the player already has their IFR clearance, then reply back saying they already have clearance
            if (playerAircraft.AircraftStateFlags.hasIfrClearance)
            {
                // A pilot who already holds IFR clearance gets an "ALREADY CLEARED" rejection,
                // even if the request's contents are also wrong.
                SendAlreadyHasClearance(message);
                return;
            }

            if (!acceptsPDC)
            {
                RejectClearance(message, "NO PDC AVAIL");
                EventLogger.Log("[CPDLC] Clearance denied due as this station (" + tower_originator + ") does not accept PDC!", true);
                return;
            }

            // Parsed before the field checks. If the text cannot be parsed, the exception is
            // caught by the caller and an error reply is sent.
            CPDLCMessage.CPDLC_ClearenceMessage clearence_data = CPDLCMessage.ParseClearance(message.content);

            // Example: a flight filed out of one airport that requests a clearance while parked
            // closest to another gets "INCORRECT STATION".
            if (playerAircraft.FlightPlan.planDepartureIcao != tower_originator)
            {
                RejectClearance(message, "INCORRECT STATION");
                EventLogger.Log("[CPDLC] Clearance denied due to invalid departure ICAO! Should be " + tower_originator + " but is " + playerAircraft.FlightPlan.planDepartureIcao, true);
                return;
            }

            if (clearence_data.Departure != playerAircraft.FlightPlan.planDepartureIcao)
            {
                RejectClearance(message, "INVALID DEPARTURE");
                EventLogger.Log("[CPDLC] Clearance denied due to invalid departure ICAO in CPDLC message! Should be " + playerAircraft.FlightPlan.planDepartureIcao + " but is " + clearence_data.Departure, true);
                return;
            }

            if (clearence_data.Destination != playerAircraft.FlightPlan.planDestinationIcao)
            {
                RejectClearance(message, "INVALID DESTINATION");
                EventLogger.Log("[CPDLC] Clearance denied due to invalid destination ICAO in CPDLC message! Should be " + playerAircraft.FlightPlan.planDestinationIcao + " but is " + clearence_data.Destination, true);
                return;
            }

            if (clearence_data.AircraftType != playerAircraft.FlightPlan.planAircraftType)
            {
                RejectClearance(message, "INVALID AC TYPE");
                EventLogger.Log("[CPDLC] Clearance denied due to invalid aircraft ICAO in CPDLC message! Should be " + playerAircraft.FlightPlan.planAircraftType + " but is " + clearence_data.AircraftType, true);
                return;
            }

            if (clearence_data.Callsign != PlayerCallsign)
            {
                RejectClearance(message, "INVALID CALLSIGN");
                EventLogger.Log("[CPDLC] Clearance denied due to invalid callsign in CPDLC message! Should be " + PlayerCallsign + " but is " + clearence_data.Callsign, true);
                return;
            }

            // All checks passed. SendClearance builds the clearance and records its ID so that the
            // pilot's readback can be matched.
            SendClearance(message);
        }

        /// <summary>
        /// Handles a pilot reply in three independent passes: the outstanding clearance, an open
        /// center handoff, and the tracked instruction. One reply can affect more than one pass.
        /// </summary>
        private void HandleMessageResponse(CPDLCMessage.Message message)
        {
            EventLogger.Log($"[CPDLC] Handling message response for ID: {message.ID} latest MRN: {pdcClearanceMessageID}.. this message is responding to ID {message.header?.MRN}", true);
            // The MRN is the ID of the station message being answered. It matches here only while
            // a clearance sent by SendClearance is outstanding.
            if (message.header?.MRN == pdcClearanceMessageID.ToString())
            {
                EventLogger.Log("[CPDLC] Responding to CPDLC clearance: " + message.content, true);
                // On confirmation the filed squawk becomes the assigned squawk and the IFR-cleared
                // flag is set. The tuned controller then refreshes what it offers the player.
                if (message.IsAConfirmationResponse())
                {
                    playerAircraft.AircraftStateFlags.assignedSquawk = playerAircraft.FlightPlan.squawkCode;
                    playerAircraft.AircraftStateFlags.SetHasIFRClearance(true);
                    if (playerAircraft.TunedControllerAI)
                        playerAircraft.TunedControllerAI.TryRefreshActions(playerAircraft);

                    if (sendClearanceConfirmation)
                        SendClearanceConfirmation(message);
                }
                else
                {
                    // Any reply other than a confirmation, such as UNABLE, withdraws the clearance
                    // and sends the pilot back to voice.
                    RejectClearance(message, "@REVERT TO VOICE");
                }
                // Resetting to -1 closes the clearance, so a later reply with the same MRN is not
                // handled again.
                pdcClearanceMessageID = -1;
            }

            // Handle center handover response
            if (CurrentInstructionScript != null && CurrentInstructionScript.GetType() == typeof(CenterHandoffScript))
            {
                // Diagnostic: log whether MRN matches the pending handoff
                CpdlcHandoffDiagnostics.OnCpdlcHandoffResponse(
                    playerAircraft,
                    message.header?.MRN,
                    CPDLCInstructionMessageID,
                    message.header?.MRN == CPDLCInstructionMessageID,
                    message.IsAConfirmationResponse());

                // The radio is retuned on any confirmation while a handoff script is pending. The
                // MRN comparison above is only passed to the diagnostic.
                if (message.IsAConfirmationResponse() && playerAircraft != null && CPDLCInstructionMessage != null)
                {
                    // Prefers the frequency written between the @ markers after "ON" in the
                    // CONTACT text.
                    string frequency = ExtractFrequencyFromContactMessage(CPDLCInstructionMessage.content);
                    if (!string.IsNullOrEmpty(frequency))
                    {
                        // Use the frequency extracted from the CONTACT message
                        currentControllerAI.TryAutoTuneRadio(playerAircraft, frequency);
                        EventLogger.Log($"[CPDLC] Player responded to handover — autotuning to {frequency} (from CONTACT message)", true);
                    }
                    else
                    {
                        // With no frequency in the text, the center covering the aircraft's
                        // position is looked up and its published frequency is used.
                        ControllerAI contactAI = currentControllerAI.CommonData.OnReturnCenterByCoord.Invoke(playerAircraft);
                        contactAI.TryAutoTuneRadio(playerAircraft, contactAI.CommDetails.commValue);
                        EventLogger.Log($"[CPDLC] Player responded to handover — fallback autotune to {contactAI.CommDetails.commValue}", true);
                    }
                }
            }

            // Check normal CPDLC instruction messages
            if (message.type != CPDLCMessage.MESSAGE_TYPE.CPDLC) return;
            // Only a reply to the tracked instruction can clear it. Replies to other messages end
            // the method here.
            if (message.header?.MRN != CPDLCInstructionMessageID) return;
            if (CPDLCInstructionMessage == null) return;
            // An UNABLE reply leaves the instruction pending, so the timeout later runs its voice
            // script.
            EventLogger.Log("[CPDLC] Responding to CPDLC instruction: " + CPDLCInstructionMessage.content, true);
            if (CPDLCInstructionMessage != null)
            {
                // Takes care of situations when you get stuff like @ROGER REVERT TO VOICE@ which we want to ignore as not handlable
                if (message.content.Contains("ROGER") || message.content.Contains("WILCO") || message.content.Contains("ACCEPT"))
                    ClearInstructionMessages();
            }
        }

        /// <summary>
        /// Sends an interim "request being processed, standby" reply to a predeparture request. It
        /// has the same FSM layout as the rejection and confirmation replies.
        /// </summary>
        private void SendClearanceHoldingMessage(CPDLCMessage.Message message)
        {
            if (currentAirport == null)
            {
                SendCPDLCError(message, "SendClearanceHoldingMessage — currentAirport is null");
                return;
            }

            var atcUnit = currentAirport.icaoId;

            // Example: at 14:05 simulator zulu the timestamp field reads "1405"; the date field
            // follows as two-digit year, month and day.
            var fullDateTime = Utilities.TimeUtilities.GetSimZuluDateTime(commonData); // Get the sim's zulu time
            var timestamp = fullDateTime.ToString("HHmm");
            var date = fullDateTime.ToString("yyMMdd");
            var responseMessage = "FSM " + timestamp + " " + date + " " + atcUnit + " " + PlayerCallsign + " RCD RECEIVED @REQUEST BEING PROCESSED @STANDBY";

            // The header carries the request's ID as its MRN with NE, so the pilot sees which
            // request is being answered and no reply is expected.
            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(atcUnit, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, responseMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
            UIEventLog.Invoke(responseMessage.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
        }

        /// <summary>
        /// Sends an FSM-format rejection for a clearance request, stamped with simulator zulu time
        /// and addressed from the closest airport. Example: a reason of "NO PDC AVAIL" produces
        /// text ending "RCD REJECTED - NO PDC AVAIL", and an empty reason leaves the text at "RCD
        /// REJECTED".
        /// </summary>
        private void RejectClearance(CPDLCMessage.Message message, string rejectionMessage = "")
        {
            if (currentAirport == null)
            {
                SendCPDLCError(message, "RejectClearance — currentAirport is null");
                return;
            }

            var atcUnit = currentAirport.icaoId;

            var fullDateTime = Utilities.TimeUtilities.GetSimZuluDateTime(commonData); // Get the sim's zulu time 
            var timestamp = fullDateTime.ToString("HHmm");
            var date = fullDateTime.ToString("yyMMdd");
            var responseMessage = "FSM " + timestamp + " " + date + " " + atcUnit + " " + PlayerCallsign + " RCD REJECTED";

            if (rejectionMessage != "")
                responseMessage += " - " + rejectionMessage;

            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(atcUnit, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, responseMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
            UIEventLog.Invoke(responseMessage.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
        }

        /// <summary>
        /// Rejection sent when the pilot asks for a predeparture clearance while already holding
        /// IFR clearance. The player's callsign appears twice, first as the addressee field and
        /// again in the reason.
        /// </summary>
        private void SendAlreadyHasClearance(CPDLCMessage.Message message)
        {
            if (currentAirport == null)
            {
                SendCPDLCError(message, "SendAlreadyHasClearance — currentAirport is null");
                return;
            }

            var atcUnit = currentAirport.icaoId;

            var fullDateTime = Utilities.TimeUtilities.GetSimZuluDateTime(commonData); // Get the sim's zulu time 
            var timestamp = fullDateTime.ToString("HHmm");
            var date = fullDateTime.ToString("yyMMdd");
            var responseMessage = "FSM " + timestamp + " " + date + " " + atcUnit + " " + PlayerCallsign + " RCD REJECTED - " + PlayerCallsign + " ALREADY CLEARED";

            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(atcUnit, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, responseMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
            UIEventLog.Invoke(responseMessage.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
        }

        /// <summary>
        /// Builds and sends the departure clearance, either as a predeparture clearance
        /// (isCPDLC_DCL) or as the normal datalink IFR clearance in FAA or ICAO wording. Departure
        /// data is regenerated first, then the initial altitude, expected level and frequencies are
        /// derived, and one of six text and info-box layouts is chosen. The message ID is recorded
        /// so that HandleMessageResponse can match the pilot's confirmation.
        /// </summary>
        public void SendClearance(CPDLCMessage.Message message, bool isCPDLC_DCL = false)
        {
            if (currentAirport == null)
            {
                SendCPDLCError(message, "SendClearance — currentAirport is null");
                return;
            }

            var atcUnit = currentAirport.icaoId;
            var airport = currentAirport;
            if (playerAircraft.FlightPlan == null)
            {
                // Thrown rather than answered. Inside the message loop the caller catches it and
                // sends an error reply.
                throw new Exception("Player Aircraft has no flight plan!");
            }
            // Called before the runway, SID and transition are read, so the reads below see
            // whatever departure setup it leaves on the flight plan.
            Singleton<FlightPlanningUtilities>.main.SetupDepartureRegeneration(airport, playerAircraft, false, false);

            var runway = playerAircraft.FlightPlan.planDepartRunway;
            var SID = playerAircraft.FlightPlan.plannedSid;
            var departureAirport = playerAircraft.ReturnDepartureAirport();
            // Metric altitudes need both an airport that uses them and the build flag. Without
            // both, feet are used.
            bool usesMetric = departureAirport != null && departureAirport.usesMetricAltitude && commonData.VersionMaster.BuildVersion.EnableMetricAltitude;
            var ifrType = playerAircraft.AircraftStateFlags.ifrType;
            var assignedSid = playerAircraft.FlightPlan.assignedSid;
            // Throws on a cruise level that is not a plain integer. Inside the message loop that
            // becomes an error reply.
            int cruiseAltitude = int.Parse(playerAircraft.FlightPlan.planCruiseLevelFeet);
            int initialAltitude;
            bool hasRestrictions;
            bool shouldClimbViaSid;
            // Chooses the initial altitude. Example: an RNAV SID with a 5000 ft top altitude and a
            // 36000 ft cruise gives min(5000, 36000) = 5000. Both top-altitude types count as
            // restricted, and climb-via-SID wording is selected only for restricted SIDs without a
            // top altitude when departing an FAA airport.
            switch (ifrType)
            {
                case AircraftStateFlags.IfrType.RNavHasTopAltAndHasRestrictions:
                case AircraftStateFlags.IfrType.RNavHasTopAltAndNoRestrictions:
                    initialAltitude = Mathf.Min(assignedSid.TopAltitude, cruiseAltitude);
                    hasRestrictions = true;
                    shouldClimbViaSid = false;
                    break;
                case AircraftStateFlags.IfrType.RNavNoTopAltAndHasRestrictions:
                    initialAltitude = playerAircraft.FlightPlan.planInitialClimbAltFeet;
                    hasRestrictions = true;
                    shouldClimbViaSid = departureAirport != null && departureAirport.region == Phraseology.FAA;
                    break;
                default:
                    initialAltitude = playerAircraft.FlightPlan.planInitialClimbAltFeet;
                    hasRestrictions = false;
                    shouldClimbViaSid = false;
                    break;
            }
            // Altitudes below 3000 ft are not stated. For example, 2500 ft gives no MAINTAIN or
            // CLB clause and no assigned-altitude update.
            bool su = initialAltitude >= 3000;
            string initialAltitudeFt = initialAltitude.ToString();

            var squawkCode = playerAircraft.FlightPlan.squawkCode;

            if (su)
            {
                // Stores the initial altitude as the aircraft's assigned altitude along with the
                // route bearing, before the clearance is sent or confirmed.
                playerAircraft.AircraftStateFlags.SetAssignedAltitude(initialAltitude, usesMetric, playerAircraft.ReturnRouteBearing());
            }

            // Example: in metric mode the spoken value is the converted figure followed by "M",
            // and otherwise the feet figure followed by "FT".
            var initialAltitudeDisplay = usesMetric ? StringUtilities.FeetToDisplayMeters(initialAltitude).ToString() : initialAltitudeFt;
            var initialAltitudeUnits = usesMetric ? "M" : "FT";

            // Assigned FL — this is the location of the @ marker so it can be replaced by TTS with flightLevelReadback
            var expectFlightLevel = ExtensionMethods.RoundToNearestThousand(int.Parse(playerAircraft.FlightPlan.planCruiseLevelFeet));
            // Example: a filed cruise of 35600 ft rounds to 36000 and reads "FL@360@". The @ pair
            // lets TTS replace the number with its own flight-level readback.
            var expectFlightLevelPart = usesMetric ? $"@{StringUtilities.FeetToDisplayMeters(expectFlightLevel)}M@" : $"FL@{expectFlightLevel / 100}@";

            // dpFrequency is used both as the "when ready call" frequency and as the ground
            // frequency row. nextFrequency supplies the departure frequency.
            var dpFrequency = CPDLCMessage.ReturnClearanceNextFrequency(airport, atcUnit, runway, commonData); // We want the next airport along regardless of runway to get the next frequency
            var nextFrequency = CPDLCMessage.ReturnDepartureNextFrequency(airport, atcUnit, runway, commonData);
            string nextFreqStr = "";
            bool validNextFrequency = false;
            // When the next unit is center, no departure frequency is given and the DPFREQ clause
            // is dropped. It is also dropped when the spoken text comes back empty.
            if (nextFrequency != Frequency.Center)
            {
                nextFreqStr = StringUtilities.ReturnTextSpeakFrequencyByAirport(atcUnit, nextFrequency, airport.region, commonData, runway).text;
                validNextFrequency = !string.IsNullOrEmpty(nextFreqStr);
            }

            string message_content = ""; // The string that gets pumped out to pilot for reading via TTS
            // Rows for the pilot's info box, raised only after a message was built successfully.
            InfoBoxItemData iif = new InfoBoxItemData(); // Info box for pilot

            // The predeparture variant is requested by HandleLogon after a logon to the nationwide
            // address on an all-FAA flight.
            if (isCPDLC_DCL) // Handle CPDLC-DCL (Pre Departure) requests
            {
                if (playerAircraft.FlightPlan.planHasSid) // Handle aircraft with SID
                {
                    // Example: with an initial altitude of 5000 and cruise 36000 this reads
                    // "MAINTAIN @5000@FT EXPECT FL@360@ 10 MIN AFT DP. ", and below 3000 ft only
                    // the EXPECT part remains.
                    var dplair = su ? "MAINTAIN " + "@" + initialAltitudeDisplay + "@" + initialAltitudeUnits + " EXPECT " + expectFlightLevelPart + " 10 MIN AFT DP. " : "EXPECT " + expectFlightLevelPart + " 10 MIN AFT DP. ";
                    var dpFreq = validNextFrequency ? "DPFREQ " + "@" + nextFreqStr + "@ " : "";
                    message_content = "PRE DEPARTURE CLEARANCE CLEARED TO @" + playerAircraft.FlightPlan.planDestinationIcao + "@ AIRPORT @" + SID + "@ THEN AS FILED " + dplair + dpFreq + "SQUAWK @" + squawkCode + "@";

                    // The departure-frequency row is added only when the departure airport has a
                    // departure or approach/departure frequency.
                    bool hasDepFreq = departureAirport.hasDepartureFrequency || departureAirport.hasApproachDepartureFrequency;
                    iif.infoBoxItems.Add(new InfoBoxData("Taxi to Runway", runway));
                    iif.infoBoxItems.Add(new InfoBoxData("SID", SID));
                    iif.infoBoxItems.Add(new InfoBoxData("Transition", playerAircraft.FlightPlan.assignedSid.TransitionName.text));
                    iif.infoBoxItems.Add(new InfoBoxData("Altitude Clearance", initialAltitudeDisplay));
                    if (hasDepFreq)
                        iif.infoBoxItems.Add(new InfoBoxData("Departure Frequency", nextFreqStr));
                    iif.infoBoxItems.Add(new InfoBoxData("Squawk", squawkCode));
                    // The info box shows the frequency without its spoken-segment markers.
                    iif.infoBoxItems.Add(new InfoBoxData("Ground Frequency", dpFrequency.Replace("@", "")));
                    iif.infoBoxItems.Add(new InfoBoxData("ATIS", airport.atisInformationLetter));
                }
                else // No SID
                {
                    // Same altitude and frequency clauses as the SID case. The route text says
                    // vectors are expected in place of a SID.
                    var dplair = su ? "MAINTAIN " + "@" + initialAltitudeDisplay + "@" + initialAltitudeUnits + " EXPECT " + expectFlightLevelPart + " 10 MIN AFT DP. " : "EXPECT " + expectFlightLevelPart + " 10 MIN AFT DP. ";
                    var dpFreq = validNextFrequency ? "DPFREQ " + "@" + nextFreqStr + "@ " : "";
                    message_content = "PRE DEPARTURE CLEARANCE CLEARED TO @" + playerAircraft.FlightPlan.planDestinationIcao + "@ AIRPORT EXPECT VECTORS AFTER DP THEN AS FILED " + dplair + dpFreq + "SQUAWK @" + squawkCode + "@";

                    bool hasDepFreq = departureAirport.hasDepartureFrequency || departureAirport.hasApproachDepartureFrequency;
                    var firstFix = playerAircraft.FlightPlan.firstFixInFp;
                    // An invalid first fix leaves the radar-vectors row blank instead of naming a
                    // waypoint.
                    var firstFixStr = !firstFix.Equals(Waypoint.invalidWaypoint) ? firstFix.nameId.ToUpper() : "";
                    iif.infoBoxItems.Add(new InfoBoxData("Taxi to Runway", runway));
                    iif.infoBoxItems.Add(new InfoBoxData("Radar Vectors", firstFixStr));
                    iif.infoBoxItems.Add(new InfoBoxData("Altitude Clearance", initialAltitudeDisplay));
                    if (hasDepFreq)
                        iif.infoBoxItems.Add(new InfoBoxData("Departure Frequency", nextFreqStr));
                    iif.infoBoxItems.Add(new InfoBoxData("Squawk", squawkCode));
                    iif.infoBoxItems.Add(new InfoBoxData("Ground Frequency", dpFrequency.Replace("@", "")));
                    iif.infoBoxItems.Add(new InfoBoxData("ATIS", airport.atisInformationLetter));
                }
            }
            else // Normal CPDLC-IFR clearance
            {
                if (playerAircraft.FlightPlan.planHasSid)
                {
                    // For FAA airports: use MAINTAIN (mandatory restriction) or CLIMB VIA SID (SID climbs to initialAltitude)
                    // For ICAO airports: climb via SID when the SID has restrictions, otherwise plain climb
                    string climbViaStr = "";
                    if (su)
                    {
                        climbViaStr = hasRestrictions ? $"CLB VIA SID @{initialAltitudeDisplay}{initialAltitudeUnits}@" : $"CLB @{initialAltitudeDisplay}{initialAltitudeUnits}@";
                    }
                    // The wording follows the aircraft's region. For a region other than FAA or
                    // ICAO no text is built, and the empty-message check below sends an error
                    // reply.
                    switch (playerAircraft.AircraftData.Region)
                    {
                        // American messages have different structure. FAA does not play well with the ICAO phraseology
                        case Phraseology.FAA:
                            // Example: a 5000 ft FAA clearance that should climb via the SID reads
                            // " CLB VIA SID EXP MAINTAIN @5000FT@"; a restricted SID without that
                            // flag reads " CLB VIA SID @5000FT@"; any other SID reads " CLB
                            // @5000FT@".
                            string climbOrMaintain;
                            if (!su)
                            {
                                climbOrMaintain = "";
                            }
                            else if (shouldClimbViaSid)
                            {
                                climbOrMaintain = $" CLB VIA SID EXP MAINTAIN @{initialAltitudeDisplay}{initialAltitudeUnits}@";
                            }
                            else if (hasRestrictions)
                            {
                                climbOrMaintain = $" CLB VIA SID @{initialAltitudeDisplay}{initialAltitudeUnits}@";
                            }
                            else
                            {
                                climbOrMaintain = $" CLB @{initialAltitudeDisplay}{initialAltitudeUnits}@";
                            }
                            var faaDfq = validNextFrequency ? " DPFREQ " + "@" + nextFreqStr + "@" : "";
                            // FAA layout: destination, runway, SID, climb clause, optional
                            // departure frequency and squawk, then the frequency to call when
                            // ready and the ATIS text.
                            message_content = "CLR TO @" + playerAircraft.FlightPlan.planDestinationIcao + "@ RWY @" + runway + "@ DEP @" + SID + "@" + climbOrMaintain + faaDfq + " SQUAWK @" + squawkCode + "@. WHEN RDY CALL FREQ " + dpFrequency + " IF UNABLE CALL VOICE. " + CPDLCMessage.GenerateATISInfo(airport);

                            bool faaHasDepFreq = departureAirport.hasDepartureFrequency || departureAirport.hasApproachDepartureFrequency;
                            iif.infoBoxItems.Add(new InfoBoxData("Taxi to Runway", runway));
                            iif.infoBoxItems.Add(new InfoBoxData("SID", SID));
                            iif.infoBoxItems.Add(new InfoBoxData("Transition", playerAircraft.FlightPlan.assignedSid.TransitionName.text));
                            iif.infoBoxItems.Add(new InfoBoxData("Altitude Clearance", initialAltitudeDisplay));
                            if (faaHasDepFreq)
                                iif.infoBoxItems.Add(new InfoBoxData("Departure Frequency", nextFreqStr));
                            iif.infoBoxItems.Add(new InfoBoxData("Squawk", squawkCode));
                            iif.infoBoxItems.Add(new InfoBoxData("Ground Frequency", dpFrequency.Replace("@", "")));
                            iif.infoBoxItems.Add(new InfoBoxData("Departure Frequency", nextFreqStr.Replace("@", "")));
                            iif.infoBoxItems.Add(new InfoBoxData("ATIS", airport.atisInformationLetter));
                            break;
                        case Phraseology.ICAO:
                            // ICAO layout uses the climbViaStr built above, where a restricted SID
                            // gives "CLB VIA SID" and any other gives a plain "CLB". The ATIS text
                            // comes before the call-when-ready clause.
                            message_content = "CLRD TO @" + playerAircraft.FlightPlan.planDestinationIcao + "@ RWY @" + runway + "@ DEP @" + SID + "@ " + climbViaStr + " SQUAWK @" + squawkCode + "@. " + CPDLCMessage.GenerateATISInfo(airport) + " WHEN RDY CALL " + dpFrequency + " IF UNABLE REVERT TO VOICE";

                            iif.infoBoxItems.Add(new InfoBoxData("Taxi to Runway", runway));
                            iif.infoBoxItems.Add(new InfoBoxData("SID", SID));
                            iif.infoBoxItems.Add(new InfoBoxData("Transition", playerAircraft.FlightPlan.assignedSid.TransitionName.text));
                            iif.infoBoxItems.Add(new InfoBoxData("Squawk", squawkCode));
                            iif.infoBoxItems.Add(new InfoBoxData("Ground Frequency", dpFrequency.Replace("@", "")));
                            iif.infoBoxItems.Add(new InfoBoxData("ATIS", airport.atisInformationLetter));
                            break;
                    }
                }
                else // No SID
                {
                    // Without a SID the first filed fix is listed as the radar-vectors target in
                    // the info box.
                    var firstFix = playerAircraft.FlightPlan.firstFixInFp;
                    var firstFixStr = !firstFix.Equals(Waypoint.invalidWaypoint) ? firstFix.nameId.ToUpper() : "";
                    switch (playerAircraft.AircraftData.Region)
                    {
                        // American messages have different structure. FAA does not play well with the ICAO phraseology
                        case Phraseology.FAA:
                            // Without a SID there are no SID restrictions, so the clause is a
                            // plain climb or is left out entirely below 3000 ft.
                            var climbViaStr = su ? " CLB @" + initialAltitudeDisplay + initialAltitudeUnits + "@" : "";
                            var faaDfq = validNextFrequency ? " DPFREQ " + "@" + nextFreqStr + "@" : "";
                            message_content = "CLR TO @" + playerAircraft.FlightPlan.planDestinationIcao + "@ RWY @" + runway + "@ EXPECT VECTORS AFTER DEP" + climbViaStr + faaDfq + " SQUAWK @" + squawkCode + "@. WHEN RDY CALL FREQ " + dpFrequency + " IF UNABLE CALL VOICE. " + CPDLCMessage.GenerateATISInfo(airport);

                            bool faaHasDepFreq = departureAirport.hasDepartureFrequency || departureAirport.hasApproachDepartureFrequency;
                            iif.infoBoxItems.Add(new InfoBoxData("Taxi to Runway", runway));
                            iif.infoBoxItems.Add(new InfoBoxData("Radar Vectors", firstFixStr));
                            iif.infoBoxItems.Add(new InfoBoxData("Altitude Clearance", initialAltitudeDisplay));
                            if (faaHasDepFreq)
                                iif.infoBoxItems.Add(new InfoBoxData("Departure Frequency", nextFreqStr));
                            iif.infoBoxItems.Add(new InfoBoxData("Squawk", squawkCode));
                            iif.infoBoxItems.Add(new InfoBoxData("Ground Frequency", dpFrequency.Replace("@", "")));
                            iif.infoBoxItems.Add(new InfoBoxData("Departure Frequency", nextFreqStr.Replace("@", "")));
                            iif.infoBoxItems.Add(new InfoBoxData("ATIS", airport.atisInformationLetter));
                            break;
                        case Phraseology.ICAO:
                            var climbVia = su ? " CLB @" + initialAltitudeDisplay + initialAltitudeUnits + "@" : "";
                            message_content = "CLRD TO @" + playerAircraft.FlightPlan.planDestinationIcao + "@ RWY @" + runway + "@ EXPECT VECTORS AFTER DEP" + climbVia + " SQUAWK @" + squawkCode + "@. " + CPDLCMessage.GenerateATISInfo(airport) + " WHEN RDY CALL " + dpFrequency + " IF UNABLE REVERT TO VOICE";

                            iif.infoBoxItems.Add(new InfoBoxData("Taxi to Runway", runway));
                            iif.infoBoxItems.Add(new InfoBoxData("Altitude Clearance", initialAltitudeDisplay));
                            iif.infoBoxItems.Add(new InfoBoxData("Radar Vectors", firstFixStr));
                            iif.infoBoxItems.Add(new InfoBoxData("Squawk", squawkCode));
                            iif.infoBoxItems.Add(new InfoBoxData("Ground Frequency", dpFrequency.Replace("@", "")));
                            iif.infoBoxItems.Add(new InfoBoxData("ATIS", airport.atisInformationLetter));
                            break;
                    }
                }
            }

            // Guards the case where no region branch produced any text. No info box is raised and
            // no clearance ID is recorded.
            if (string.IsNullOrEmpty(message_content))
            {
                SendCPDLCError(message, "SendClearance — built clearance message is empty");
                return;
            }

            onUpdateInfoBoxItems.Invoke(iif);
            // WU asks the pilot for WILCO or UNABLE. The reply is matched to this clearance
            // through its ID.
            var responseMessage = new CPDLCMessage.Message(atcUnit, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, message_content, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.WU));
            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(responseMessage);
            // Recorded after the message is created, so the pilot's reply MRN can be compared with
            // it in HandleMessageResponse.
            pdcClearanceMessageID = responseMessage.ID;
            UIEventLog.Invoke(message_content.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
            EventLogger.Log("[CPDLC] Added new messages to cpdlc_message_queue: " + responseMessage.getRawMessageString(), true);
        }

        /// <summary>
        /// Final acknowledgement once the pilot has confirmed the clearance. It is called from
        /// HandleMessageResponse only while sendClearanceConfirmation is true.
        /// </summary>
        public void SendClearanceConfirmation(CPDLCMessage.Message message)
        {
            if (currentAirport == null)
            {
                SendCPDLCError(message, "SendClearanceConfirmation — currentAirport is null");
                return;
            }

            var atcUnit = currentAirport.icaoId;

            var fullDateTime = Utilities.TimeUtilities.GetSimZuluDateTime(commonData); // Get the sim's zulu time
            var timestamp = fullDateTime.ToString("HHmm");
            var date = fullDateTime.ToString("yyMMdd");
            // Unlike the other FSM replies, the callsign is wrapped in @ markers here, so TTS
            // treats it as a spoken segment.
            var responseMessage = "FSM " + timestamp + " " + date + " " + atcUnit + " @" + PlayerCallsign + "@ CDA RECEIVED @CLEARANCE CONFIRMED";

            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(atcUnit, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, responseMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
            UIEventLog.Invoke(responseMessage.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
        }

        /// <summary>
        /// Entry point for controller scripts that send an instruction by datalink. Any message
        /// that does not contain "HANDOVER" becomes the single tracked instruction and restarts the
        /// timeout, replacing whatever was tracked before. A "HANDOVER" message is relayed without
        /// being tracked and without a UI log line.
        /// </summary>
        internal void SendNewCPDLCInstruction(CPDLCMessage.Message message, ScriptGenerator scriptGenerator)
        {
            EventLogger.Log($"[CPDLC] Sending new CPDLC instruction {message.content}..\nMessageID: {message.ID}\nScript: {scriptGenerator}", true);
            if (!message.content.Contains("HANDOVER"))
            {
                UIEventLog.Invoke(message.content.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
                CPDLCInstructionMessageID = message.ID.ToString();
                CPDLCInstructionMessage = message;
                // Replacing this reference also changes which timeout behaviour applies to the new
                // instruction.
                CurrentInstructionScript = scriptGenerator; // Store the reference to the inspection script for reverting to voice if timeout hit
                // Restarts the 120 s window measured by QueryResponseTimer.
                timerStartTime = Time.time;
            }
            // Relayed whether or not it is tracked.
            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(message);

            // Diagnostic: log when CONTACT message is sent
            if (playerAircraft != null && message.content != null && message.content.Contains("CONTACT"))
            {
                CpdlcHandoffDiagnostics.OnCpdlcContactSent(playerAircraft, message.ID.ToString(), message.content);
            }
        }

        /// <summary>
        /// Runs every duty cycle and does nothing until the tracked instruction has gone unanswered
        /// for timerDurationSeconds. Direct-to and altitude requests are then simply dropped. A
        /// handoff is cleared if the player is already on the expected center frequency. Any other
        /// instruction is repeated by voice.
        /// </summary>
        private void QueryResponseTimer()
        {
            // With no aircraft, no tuned controller or nothing tracked, the timer is left
            // untouched, so the timeout fires once these are present again.
            if (playerAircraft == null) return;
            if (currentControllerAI == null) return;
            if (CurrentInstructionScript == null) return;

            if (Time.time - timerStartTime < timerDurationSeconds) return;

            // Both request scripts answer the pilot's own request, so a timeout clears them
            // without any voice fallback.
            if (CurrentInstructionScript.GetType() == typeof(RequestDirectToFixEvaluatorScript) || CurrentInstructionScript.GetType() == typeof(RequestAltitudeChangeEvaluatorScript))
            {
                ClearInstructionMessages();
                return;
            }

            if (CurrentInstructionScript.GetType() == typeof(CenterHandoffScript))
            {
                // Player responded by retuning radio, clear requirement
                ControllerAI expectedCenter = currentControllerAI.CommonData.OnReturnCenterByCoord.Invoke(playerAircraft);
                // The player is taken to have completed the handoff if their tuned frequency
                // matches the center covering their position.
                if (playerTunedFrequencyValue.Value.commValue == expectedCenter.CommDetails.commValue)
                {
                    EventLogger.Log($"[CPDLC] No CPDLC response was received for script {CurrentInstructionScript.GetType()}.. however player is tuned to correct frequency so clearing response requirement.", true);
                    ClearInstructionMessages();
                    return;
                }
            }

            EventLogger.Log($"[CPDLC] No CPDLC response was received for script {CurrentInstructionScript.GetType()}.. timeout hit. Reverting to voice.", true);
            CpdlcHandoffDiagnostics.OnCpdlcHandoffTimeout(playerAircraft, CurrentInstructionScript.GetType().Name, Time.time - timerStartTime);

            // Cleared only if the voice script runs. Otherwise the elapsed timer lets the same
            // attempt repeat on every following duty cycle.
            if (currentControllerAI.GenerateAndRunScript(CurrentInstructionScript, playerAircraft)) ClearInstructionMessages();
        }

        /// <summary>
        /// Drops the tracked instruction. Replies to it then no longer match, and the timeout has
        /// nothing left to act on.
        /// </summary>
        private void ClearInstructionMessages()
        {
            CPDLCInstructionMessageID = null;
            CPDLCInstructionMessage = null;
            CurrentInstructionScript = null;
        }

        /// <summary>
        /// Answers a logon, addressed either to the nationwide logon address or to the tuned
        /// controller. On success it sets the shared login flag and sends "LOGON ACCEPTED". A
        /// controller logon also gets a current-ATC-unit message. A nationwide logon on an all-FAA
        /// flight without IFR clearance gets a predeparture clearance after a five-second pause.
        /// </summary>
        private IEnumerator HandleLogon(CPDLCMessage.Message message)
        {
            var toCallsign = message.toCallsign;
            var controllerFreq = "";
            
            bool isUSAirport = (playerAircraft.ReturnDepartureAirport().region == Phraseology.FAA)
                && (playerAircraft.ReturnDestAirport().region == Phraseology.FAA)
                && playerAircraft.TunedControllerAI?.Region == Phraseology.FAA;


            // A controller logon needs a tuned controller. A nationwide logon does not.
            if (!currentControllerAI
                && message.toCallsign != "KUSA")
            {
                EventLogger.Log($"[CPDLC] Cannot execute HandleLogon as current controllerAI is null!", true);
                yield break;
            }

            if (message.toCallsign == "KUSA")
            {
                // Nationwide logons are answered with an error unless departure, destination and
                // the tuned controller are all FAA.
                if (!isUSAirport)
                {
                    var invalidlogonmessage = "ERROR INVALID LOGON ATTEMPT";
                    Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, invalidlogonmessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
                    EventLogger.Log($"[CPDLC] Player log on rejected for station {toCallsign}", true);
                    UIEventLog.Invoke(invalidlogonmessage.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
                    yield break;
                }

                toCallsign = "KUSA";

            }
            else
            {
                // The reply comes from the controller's own logon code, and the controller's
                // frequency title is added to the current-unit message.
                toCallsign = currentControllerAI.CPDLCLogonCode;
                controllerFreq = currentControllerAI.CommDetails.commNameTitle;
            }
         
            EventLogger.Log($"[CPDLC] Player requested logon to station {toCallsign}", true);
            

            // If remote logon is not supported, reject the logon
            if (!AcceptsCPDLCLogin)
            {
                var responseMessage = "ERROR LOGON NOT SUPPORTED";
                Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, responseMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
                EventLogger.Log($"[CPDLC] Player log on rejected for station {toCallsign}", true);
                UIEventLog.Invoke(responseMessage.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
                yield break;
            }

            // Send logon response
            PlayerLoggedIntoCPDLC = true;
            if (string.IsNullOrEmpty(PlayerCallsign))
            {
                EventLogger.Log($"[CPDLC] WARNING - The 'from callsign' is empty in the CPDLC login request! Have you set your flight number in your aircraft correctly?", true);
            }
            var loginMessage = new CPDLCMessage.Message(toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, "LOGON ACCEPTED", new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE));
            // Sent with an empty MRN, so it does not answer any particular pilot message.
            var currentAtcMessage = new CPDLCMessage.Message(toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, "CURRENT ATC UNIT " + toCallsign.ToUpper() + " " + controllerFreq.ToUpper(), new CPDLCHeader(string.Empty, CPDLCHeader.ResponseRequired.NE));

            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(loginMessage);
            UIEventLog.Invoke(loginMessage.content.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
            if (message.toCallsign != "KUSA") // If logging in to controller CPDLC send the current ATC unit, otherwise its the tower and not needed
            {
                Singleton<CPDLC_Relay>.main.AddCPDLCMessage(currentAtcMessage);
                UIEventLog.Invoke(currentAtcMessage.content.Replace("@", ""), TransmissionLogType.CPDLC_ATC, true);
            }
            EventLogger.Log($"[CPDLC] Player log on accepted for station {toCallsign}", true);

            // If we logon to FAA KUSA, automatically give IFR clearance. No PDC in US
            if (isUSAirport && message.toCallsign == "KUSA" && !playerAircraft.AircraftStateFlags.hasIfrClearance)
            {
                EventLogger.Log("[CPDLC] Detected CPDLC logon to KUSA in US, sending automatic CPDLC-DCL", true);
                // This pause happens inside this coroutine only. The message loop has already
                // moved on and removed the logon message, whose ID is still used as the
                // clearance's MRN.
                yield return new WaitForSeconds(5);
                SendClearance(message, isCPDLC_DCL: true);
            }
            else
            {
                // Diagnostic: log why auto-DCL was skipped
                bool isFaa = playerAircraft.TunedControllerAI?.Region != null 
                    ? playerAircraft.TunedControllerAI.Region == Phraseology.FAA 
                    : false;
                var reason = !isFaa
                    ? $"region is {playerAircraft.TunedControllerAI?.Region} (not FAA)"
                    : playerAircraft.AircraftStateFlags.hasIfrClearance
                        ? "IFR clearance already issued"
                        : $"station {message.toCallsign} not matched";
                EventLogger.Log($"[CPDLC] Auto CPDLC-DCL skipped — {reason}", true);
            }
        }


        /// <summary>
        /// Logging off also drops the tracked instruction, so it will not later fall back to voice.
        /// </summary>
        private void HandleLoggoff(CPDLCMessage.Message message)
        {
            PlayerLoggedIntoCPDLC = false;
            ClearInstructionMessages();
            EventLogger.Log($"[CPDLC] Player logged off from station {message.toCallsign}", true);
        }

        /// <summary>
        /// Turns a direct-to request into a controller request. It replies UNABLE when the aircraft
        /// is below the CPDLC threshold; otherwise it marks a request pending, stores the raw text
        /// in the shared value and queues the request on the tuned controller.
        /// </summary>
        public void RequestNewDirectTo(CPDLCMessage.Message message) // Called via CPDLCSystem when user requests a direct to on the CDU
        {
            if (!currentControllerAI || !playerAircraft)
            {
                SendCPDLCError(message, "RequestNewDirectTo — controller or player aircraft is null");
                return;
            }

            if (!IsAltitudeAppropriateForCPDLCMessage())
            {
                // Example: tuned to an FAA controller the text reads "BELOW FL100". Any other
                // controller, or none, gives "BELOW FL190".
                int threshold = playerAircraft.TunedControllerAI?.Region == Phraseology.FAA ? 10000 : 19000;
                EventLogger.Log($"[CPDLC] Direct-to request rejected — current altitude below FL{threshold / 100} CPDLC threshold.", true);
                var rejectionMessage = $"UNABLE: REQUEST NOT SUPPORTED BELOW FL{threshold / 100}";
                Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(message.toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, rejectionMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
                UIEventLog.Invoke(rejectionMessage, TransmissionLogType.CPDLC_ATC, true);
                return;
            }

            // Set before the request is queued. PendingCPDLCRequestInSystem reports and clears it.
            pendingCPDLCRequestInSystem = true;
            cachedCPDLCMessage.SetValue(message.content);

            var request = new DirectToFixRequest(playerAircraft);
            currentControllerAI.AddRequest(request);
        }

        /// <summary>
        /// Same flow as RequestNewDirectTo, for climb, descent and flight-level requests, with an
        /// added rejection for step requests.
        /// </summary>
        public void RequestNewFlightLevel(CPDLCMessage.Message message) // Called via CPDLCSystem when user requests a FL change on the CDU
        {
            if (!currentControllerAI || !playerAircraft)
            {
                SendCPDLCError(message, "RequestNewFlightLevel — controller or player aircraft is null");
                return;
            }

            if (!IsAltitudeAppropriateForCPDLCMessage())
            {
                int threshold = playerAircraft.TunedControllerAI?.Region == Phraseology.FAA ? 10000 : 19000;
                EventLogger.Log($"[CPDLC] FL change request rejected — current altitude below FL{threshold / 100} CPDLC threshold.", true);
                var rejectionMessage = $"UNABLE: FL REQUEST NOT SUPPORTED BELOW FL{threshold / 100}";
                Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(message.toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, rejectionMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
                UIEventLog.Invoke(rejectionMessage, TransmissionLogType.CPDLC_ATC, true);
                return;
            }

            // Example: "REQUEST FL380 AT ABCDE" contains " AT " and is refused as a step climb,
            // while "REQUEST FL380" is queued.
            if (message.content.Contains(" AT "))
            {
                EventLogger.Log($"[CPDLC] Step climb/descent rejected — AT waypoint not supported: {message.content}", true);
                var rejectionMessage = "UNABLE: STEP CLIMB/DESCENT NOT SUPPORTED";
                Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(message.toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, rejectionMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
                UIEventLog.Invoke(rejectionMessage, TransmissionLogType.CPDLC_ATC, true);
                return;
            }

            pendingCPDLCRequestInSystem = true; // Let system know a request has been made so the appropriate responses can be set
            cachedCPDLCMessage.SetValue(message.content);

            var request = new AltitudeChangeRequest(playerAircraft);
            currentControllerAI.AddRequest(request);
        }

        /// <summary>
        /// Approves pushback on the ground. It checks the aircraft is on the ground and not yet
        /// approved, builds an outgoing taxi readback from the gate to the departure-runway entry
        /// point, sets the pushback flags, places taxi blockers along the push path, and replies
        /// "PUSHBACK APPROVED" with a facing direction when one is known.
        /// </summary>
        public void HandlePushbackClearance(CPDLCMessage.Message message)
        {
            if (!currentControllerAI || !playerAircraft)
            {
                SendCPDLCError(message, "HandlePushbackClearance — controller or player aircraft is null");
                return;
            }

            if (!playerAircraft.AircraftData.IsOnGround)
            {
                var notOnGroundMessage = "UNABLE: AIRCRAFT NOT ON GROUND";
                Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(message.toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, notOnGroundMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
                UIEventLog.Invoke(notOnGroundMessage, TransmissionLogType.CPDLC_ATC, true);
                return;
            }

            // A second request after approval is refused, so the readback and blockers are built
            // only once per approval.
            if (playerAircraft.AircraftStateFlags.hasPushbackClearance)
            {
                var alreadyApproved = "UNABLE: PUSHBACK ALREADY APPROVED";
                Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(message.toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, alreadyApproved, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
                UIEventLog.Invoke(alreadyApproved, TransmissionLogType.CPDLC_ATC, true);
                return;
            }

            // Pathing needs the loaded airport instance. Without it the request gets an error
            // reply.
            if (currentAirport == null || currentAirport.airportInstance == null)
            {
                SendCPDLCError(message, "HandlePushbackClearance — airport not loaded");
                return;
            }

            // Calculate outgoing path
            var runway = playerAircraft.FlightPlan.planDepartRunway;
            // Skipped when no departure runway is filed.
            if (!string.IsNullOrEmpty(runway))
            {
                currentAirport.airportInstance.Pathing.GenerateOutgoingPathByGateRadius(
                    playerAircraft.WorldPosition,
                    runway,
                    playerAircraft.AircraftStateFlags.assignedExtendedThreshold);
            }

            // Only synthesise from the closest taxi point when no validated runway entry
            // point has been established yet. Once validatedRunwayEntryPoint is set by a
            // previous readback, always use it directly.
            var runwayPos = playerAircraft.WorldPosition.Position;
            Vector3 validatedEntryPoint;
            // A zero vector means no entry point has been validated yet, so the closest taxi point
            // to the runway is used instead.
            if (playerAircraft.ValidatedRunwayEntryPoint != Vector3.zero)
            {
                validatedEntryPoint = playerAircraft.ValidatedRunwayEntryPoint;
            }
            else
            {
                var runwayPath = currentAirport.airportInstance.Pathing.ReturnRunwayPathById(runway);
                if (runwayPath == null)
                {
                    SendCPDLCError(message, "HandlePushbackClearance — no runway path for the departure runway");
                    return;
                }
                // Search starts from the aircraft's current position.
                validatedEntryPoint = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runway, runwayPos);
            }
            var taxiReadback = currentAirport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                runwayPos,
                validatedEntryPoint,
                runway,
                playerAircraft.RunwayIdCrossingsIssued.ToList(),
                TaxiDirection.Outgoing,
                Vector3.zero,
                true,
                false,
                true,
                true,
                TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                false);

            // Pushback is approved and no longer awaited. The readback is stored without updating
            // the taxi map.
            playerAircraft.AircraftStateFlags.hasPushbackClearance = true;
            playerAircraft.AircraftStateFlags.waitingPushbackClearance = false;
            playerAircraft.SetTaxiReadback(taxiReadback, pushToTaxiMap: false);

            // Blocks each pushback point with a value of 4 for the player's aircraft.
            // HandleTaxiClearance later clears the player's non-tracking blockers.
            if (playerAircraft.IsPlayer)
            {
                if (currentControllerAI.Airport?.airportInstance != null)
                {
                    AirportInstance airportInstance = currentControllerAI.Airport.airportInstance;
                    TaxiPathCalculator pathCalculator = airportInstance.Pathing.PathCalculator;
                    if (taxiReadback != null)
                    {
                        List<WorldPosition> taxiPoints = pathCalculator.CalculatePushbackPath(taxiReadback.taxiPointPath, playerAircraft);
                        if (taxiPoints is not null)
                        {
                            foreach (var taxiBlocker in taxiPoints)
                            {
                                airportInstance.TaxiManager.AddTaxiBlocker(playerAircraft, taxiBlocker, false, 4f);
                            }
                        }
                    }
                }
            }

            // Execute pushback fetch if GSX
            if (playerAircraft.CommonData.GsxDepartureSetting.Value && playerAircraft.IsPlayer)
            {
                Singleton<GSX>.main.ExecutePushbackFlow();
            }

            // A bearing of -1 means the readback has no push direction, and the FACE clause is
            // then omitted.
            var hasPushbackBearing = taxiReadback.pushbackBearing != -1f;
            var facingDirection = hasPushbackBearing ? StringUtilities.GetCompassDirectionCardinal(taxiReadback.pushbackBearing) : "";
            var faceClause = hasPushbackBearing ? $" FACE {facingDirection.ToUpper()}" : "";
            var responseMessage = "PUSHBACK APPROVED" + faceClause;
            EventLogger.Log($"[CPDLC] {responseMessage}", true);

            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(
                message.toCallsign,
                PlayerCallsign,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                responseMessage,
                new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.WU)));

            UIEventLog.Invoke(responseMessage, TransmissionLogType.CPDLC_ATC, true);

            // Lets the tuned controller update what it offers now that pushback is approved.
            if (playerAircraft.TunedControllerAI)
                playerAircraft.TunedControllerAI.TryRefreshActions(playerAircraft);
        }

        /// <summary>
        /// Issues a taxi clearance to the departure runway on the ground. It computes a readback
        /// from the current position, revalidates the entry point where allowed, reuses a readback
        /// the aircraft already holds, sets the taxi flags, clears the player's non-tracking
        /// blockers, and replies with region-specific taxi text.
        /// </summary>
        public void HandleTaxiClearance(CPDLCMessage.Message message)
        {
            if (!currentControllerAI || !playerAircraft)
            {
                SendCPDLCError(message, "HandleTaxiClearance — controller or player aircraft is null");
                return;
            }

            if (!playerAircraft.AircraftData.IsOnGround)
            {
                var notOnGroundMessage = "UNABLE: AIRCRAFT NOT ON GROUND";
                Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(message.toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, notOnGroundMessage, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
                UIEventLog.Invoke(notOnGroundMessage, TransmissionLogType.CPDLC_ATC, true);
                return;
            }

            // Refused once taxi instructions exist, so the flags and readback are set at most once
            // per issue.
            if (playerAircraft.AircraftStateFlags.hasTaxiInstructions)
            {
                var alreadyIssued = "UNABLE: TAXI INSTRUCTIONS ALREADY ISSUED";
                Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(message.toCallsign, PlayerCallsign, CPDLCMessage.MESSAGE_TYPE.CPDLC, alreadyIssued, new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.NE)));
                UIEventLog.Invoke(alreadyIssued, TransmissionLogType.CPDLC_ATC, true);
                return;
            }

            if (currentAirport == null || currentAirport.airportInstance == null)
            {
                SendCPDLCError(message, "HandleTaxiClearance — airport not loaded");
                return;
            }

            var flags = playerAircraft.AircraftStateFlags;
            var taxiInstructions = playerAircraft.CommonData;
            var runway = playerAircraft.FlightPlan.planDepartRunway;

            // A runway is needed both for the entry point and for the reply text.
            if (string.IsNullOrEmpty(runway))
            {
                SendCPDLCError(message, "HandleTaxiClearance — no departure runway assigned");
                return;
            }

            var position = playerAircraft.WorldPosition.Position;
            // Only synthesise from the closest taxi point when no validated runway entry
            // point has been established yet. Once validatedRunwayEntryPoint is set by a
            // previous readback, always use it directly.
            var validatedEntryPoint = playerAircraft.ValidatedRunwayEntryPoint != Vector3.zero
                ? playerAircraft.ValidatedRunwayEntryPoint
                : currentAirport.airportInstance.Pathing.ReturnRunwayPathById(runway).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runway, position);

            var region = currentAirport.region;
            // Only ICAO-region airports use the holding-point wording. Every other region gets the
            // FAA-style text with a hold-short clause.
            bool international = region == Phraseology.ICAO;

            // Build the raw readback first so we know the actual sub-route taxiways.
            // CPDLC can arrive after the aircraft pushes back and has already crossed the first
            // entry point, so revalidate against the post-pushback route before committing it.
            var taxiReadback = currentAirport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                position,
                validatedEntryPoint,
                runway,
                playerAircraft.RunwayIdCrossingsIssued.ToList(),
                TaxiDirection.Outgoing,
                Vector3.zero,
                false,
                false,
                false,
                true,
                TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                false);

            // Revalidation happens only for a full-length departure with no runway crossings
            // issued. When the airport moves the entry point, the readback is rebuilt from the new
            // point.
            if (!flags.isIntersectionDeparture && playerAircraft.RunwayIdCrossingsIssued.Count == 0
                && currentAirport.TryRevalidatePlayerEntryPoint(
                    playerAircraft,
                    taxiInstructions.PlayerData,
                    runway,
                    taxiReadback,
                    validatedEntryPoint,
                    out Vector3 revalidatedEntryPoint))
            {
                validatedEntryPoint = revalidatedEntryPoint;
                taxiReadback = currentAirport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                    position,
                    validatedEntryPoint,
                    runway,
                    playerAircraft.RunwayIdCrossingsIssued.ToList(),
                    TaxiDirection.Outgoing,
                    Vector3.zero,
                    false,
                    false,
                    false,
                    true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                    false);
            }

            // Detect if taxi route goes backwards (AWAY from runway) relative to departure direction
            if (currentAirport.runwaysById.TryGetValue(runway, out RunwayDetails runwayDetails))
            {
                // Set from the freshly computed readback, before any stored readback replaces it.
                flags.isBacktrackDeparture = taxiReadback.ReturnRunwayBacktrack(runwayDetails, taxiInstructions.PlayerData);
            }

            // If we already have a readback stored, just grab it from state
            bool hadExistingReadback = playerAircraft.TaxiReadback.taxiIcao.Count > 0;

            if (hadExistingReadback)
                taxiReadback = playerAircraft.TaxiReadback;

            flags.assignedRunway = runway;
            // The final hold-short point comes from whichever readback was kept.
            flags.finalTaxiPoint = taxiReadback.ReturnFinalHoldShortInPath(runway);
            flags.hasTaxiInstructions = true;
            playerAircraft.AircraftData.TrySetGateUnoccupied();

            // Set readback directly, no recalculation needed in most cases
            if (!hadExistingReadback)
            {
                playerAircraft.SetTaxiReadback(taxiReadback, pushToTaxiMap: true);
            }
            else
            {
                // Still fire the event that tower/ground listens to update info bar
                taxiInstructions.OnNewPlayerTaxiReadback.Invoke();
            }

            if (playerAircraft.IsPlayer)
            {
                if (currentControllerAI.Airport?.airportInstance != null)
                {
                    AirportInstance airportInstance = currentControllerAI.Airport.airportInstance;
                    // Removes the player's non-tracking taxi blockers, such as those placed along
                    // the pushback path, now that taxi is cleared.
                    airportInstance.TaxiManager.ClearNonTrackingTaxiBlockers(playerAircraft);
                }
            }

            playerAircraft.AircraftData.TrySetGateUnoccupied();

            // Generate TTS phrase
            TextSpeakPhrase taxiRoutePhrase = StringUtilities.ParseTaxiRoute(taxiReadback, taxiInstructions);
            TextSpeakPhrase holdShortPhrase = StringUtilities.ParseTaxiHoldShort(taxiReadback, false, region);

            string routeString = taxiRoutePhrase.text.ToUpper();
            string holdShortString = string.IsNullOrEmpty(holdShortPhrase.text) ? "" : " HOLD SHORT RWY " + holdShortPhrase.text.ToUpper();

            string responseMessage;

            // Example: runway 27L with route "A B" gives "TAXI HOLDING POINT RWY 27L VIA A B" for
            // ICAO, or "RWY 27L TAXI VIA A B." followed by any hold-short clause otherwise.
            if (international)
                responseMessage = $"TAXI HOLDING POINT RWY {runway} VIA {routeString}"; // International is a bit longer, but more regimented, so safe
            else
                responseMessage = $"RWY {runway} TAXI VIA {routeString}.{holdShortString}";

            EventLogger.Log($"[CPDLC] Taxi clearance issued: {responseMessage}", true);

            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(
                message.toCallsign,
                PlayerCallsign,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                responseMessage,
                new CPDLCHeader(message.ID.ToString(), CPDLCHeader.ResponseRequired.WU)));

            UIEventLog.Invoke(responseMessage, TransmissionLogType.CPDLC_ATC, true);

            if (playerAircraft.TunedControllerAI)
                playerAircraft.TunedControllerAI.TryRefreshActions(playerAircraft);
        }

        /// <summary>
        /// True only when the tuned controller is a center and the aircraft is strictly above the
        /// regional threshold, 10000 ft for FAA and 19000 ft for ICAO. At exactly 10000 ft, for any
        /// non-center controller, or with no aircraft or controller, it is false.
        /// </summary>
        public bool IsAltitudeAppropriateForCPDLCMessage()
        {
            if (playerAircraft == null)
                return false;

            if (playerAircraft.TunedControllerAI == null)
                return false;

            ControllerAI currentAI = playerAircraft.TunedControllerAI;

            // FAA: FL100 (10,000 ft MSL)
            if (currentAI.Region == Phraseology.FAA && currentAI.IsCenter && playerAircraft.AircraftData.Altitude > 10000f)
                return true;

            // ICAO: FL190 (19,000 ft MSL)
            if (currentAI.Region == Phraseology.ICAO && currentAI.IsCenter && playerAircraft.AircraftData.Altitude > 19000f)
                return true;

            return false;
        }

        /// <summary>
        /// Returns true if there's a pending CPDLC request that should
        /// suppress the "state" variant of an IMTA readback, and clears the flag
        /// </summary>
        public bool PendingCPDLCRequestInSystem()
        {
            bool val = pendingCPDLCRequestInSystem;
            pendingCPDLCRequestInSystem = false;
            return val;
        }

        private static string ExtractFrequencyFromContactMessage(string content)
        {
            if (string.IsNullOrEmpty(content) || !content.Contains("ON @"))
                return null;
            int start = content.IndexOf("ON @");
            if (start < 0) return null;
            start += 4;
            int end = content.IndexOf('@', start);
            if (end < 0) return null;
            return content.Substring(start, end - start);
        }

        /// <summary>
        /// Guaranteed response for any incoming CPDLC message that cannot be processed
        /// </summary>
        private void SendCPDLCError(CPDLCMessage.Message message, string logContext)
        {
            EventLogger.Log("[CPDLC] ERROR - " + logContext, true);
            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(new CPDLCMessage.Message(
                message?.toCallsign ?? "",
                PlayerCallsign,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                "ERROR: PLEASE SUBMIT LOGS TO OUR DISCORD",
                new CPDLCHeader((message?.ID ?? 0).ToString(), CPDLCHeader.ResponseRequired.NE)));
        }
    }
}

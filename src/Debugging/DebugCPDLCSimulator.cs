using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using AICommunicationSystem;
using CPDLCSystem;
using UnityEngine;

namespace Debugging {
    /// <summary>
    /// Static helpers that emulate the different CPDLC / TELEX messages a player
    /// can send to the simulation. Each method packages up the message with the
    /// correct sender / recipient / type / header and pushes it onto the
    /// <see cref="CPDLCSystem.CPDLC_Relay"/> queue.
    ///
    /// Usage (from any console / debug script with a CommonData reference):
    ///     DebugCPDLCSimulator.SendLogon(commonData, "XYZ");
    ///     DebugCPDLCSimulator.SendTaxiRequest(commonData);
    ///     DebugCPDLCSimulator.SendPdcRequest(commonData);
    ///     DebugCPDLCSimulator.SendWilco(commonData);
    /// </summary>
    public static class DebugCPDLCSimulator {

        private const string LOG_TAG = "[DebugCPDLCSim]";

        /// <summary> Send a LOGON request to a specific controller by station code. </summary>
        public static void SendLogon(CommonData cd, string stationCode) {
            // ValidatePlayer also checks for the relay, which Enqueue later dereferences without a
            // check.
            if (!ValidatePlayer(cd))
                return;
            if (string.IsNullOrWhiteSpace(stationCode)) {
                Debug.LogWarning($"{LOG_TAG} Logon skipped — station code is empty.");
                return;
            }
            // Station codes are trimmed and upper-cased, so " xyz " is sent as "XYZ".
            string station = stationCode.Trim().ToUpper();
            Enqueue(
                GetCallsign(cd),
                station,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                "REQUEST LOGON",
                header: new CPDLCHeader(null, CPDLCHeader.ResponseRequired.Y));
            EventLogger.Log($"[CPDLC] {LOG_TAG} Sent LOGON to {station}");
        }

        /// <summary> Send a LOGOFF to the currently targeted controller. </summary>
        public static void SendLogoff(CommonData cd) {
            if (!ValidatePlayer(cd))
                return;
            string station = GetTargetStation(cd);
            // GetTargetStation returns "" when neither a tuned controller nor a closest airport is
            // available.
            if (string.IsNullOrEmpty(station)) {
                Debug.LogWarning($"{LOG_TAG} Logoff skipped — no station to target.");
                return;
            }
            Enqueue(
                GetCallsign(cd),
                station,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                "LOGOFF",
                header: new CPDLCHeader(null, CPDLCHeader.ResponseRequired.NE));
            EventLogger.Log($"[CPDLC] {LOG_TAG} Sent LOGOFF to {station}");
        }

        /// <summary> Send a TELEX PDC request to the departure station. </summary>
        public static void SendPdcRequest(CommonData cd) {
            if (!ValidatePlayer(cd))
                return;

            FlightPlan flightPlan = cd.PlayerData.playerAircraft.FlightPlan;
            string callsign = flightPlan.planCallsign;
            string icaoType = cd.PlayerData.playerAircraft.AircraftData.IcaoType;
            string departure = flightPlan.planDepartureIcao;
            string destination = flightPlan.planDestinationIcao;
            string atcStation = GetDepartureStation(cd);
            string atisLetter = cd.PlayerData.playerAircraft.ReturnDepartureAirport()?.atisInformationLetter;
            // When the departure airport or its ATIS letter is missing, "Q" is used so the message
            // keeps its fixed format.
            if (string.IsNullOrEmpty(atisLetter))
                atisLetter = "Q";

            // The stand number is fixed at 25 in every PDC request.
            string content = $"REQUEST PREDEP CLEARANCE {callsign} {icaoType} TO {destination} AT {departure} STAND 25 ATIS {atisLetter}";

            // A TELEX PDC is enqueued with no header.
            Enqueue(
                callsign,
                atcStation,
                CPDLCMessage.MESSAGE_TYPE.TELEX,
                content);

            EventLogger.Log($"[CPDLC] {LOG_TAG} Sent PDC request to {atcStation}: {content}");
        }

        /// <summary> Request a direct-to to a named fix / waypoint. </summary>
        public static void SendDirectTo(CommonData cd, string fix) {
            if (!ValidatePlayer(cd))
                return;
            if (string.IsNullOrWhiteSpace(fix)) {
                Debug.LogWarning($"{LOG_TAG} Direct-to skipped — fix is empty.");
                return;
            }
            // Unlike logoff, an empty target station is not checked here, so the request can go
            // out with an empty recipient.
            string station = GetTargetStation(cd);
            string content = "REQUEST DIRECT TO " + fix.Trim().ToUpper();
            Enqueue(
                GetCallsign(cd),
                station,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                content,
                header: new CPDLCHeader(null, CPDLCHeader.ResponseRequired.Y));
            EventLogger.Log($"[CPDLC] {LOG_TAG} Sent direct-to '{fix}' to {station}");
        }

        /// <summary>
        /// Request a climb or descent to a flight level. <paramref name="flightLevel"/>
        /// accepts either a bare number ("260") or an "FL"-prefixed string ("FL260");
        /// either way it is normalised to the
        /// "REQUEST CLIMB TO FL260" / "REQUEST DESCENT TO FL260" form.
        /// </summary>
        public static void SendAltitudeChange(CommonData cd, string flightLevel, bool isClimb) {
            if (!ValidatePlayer(cd))
                return;
            // "fl260", " FL260 " and "260" all become "FL260"; "FL0", "700" or "abc" give null and
            // the request is skipped.
            string normalised = NormalizeFlightLevel(flightLevel);
            if (string.IsNullOrEmpty(normalised)) {
                Debug.LogWarning($"{LOG_TAG} Altitude change skipped — invalid flight level '{flightLevel}'.");
                return;
            }
            string station = GetTargetStation(cd);
            string verb = isClimb ? "CLIMB" : "DESCENT";
            string content = $"REQUEST {verb} TO {normalised}";
            Enqueue(
                GetCallsign(cd),
                station,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                content,
                header: new CPDLCHeader(null, CPDLCHeader.ResponseRequired.Y));
            EventLogger.Log($"[CPDLC] {LOG_TAG} Sent {verb} to {normalised} to {station}");
        }

        /// <summary> Request pushback clearance. </summary>
        public static void SendPushbackRequest(CommonData cd) {
            if (!ValidatePlayer(cd))
                return;
            string station = GetTargetStation(cd);
            Enqueue(
                GetCallsign(cd),
                station,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                "REQUEST PUSHBACK",
                header: new CPDLCHeader(null, CPDLCHeader.ResponseRequired.Y));
            EventLogger.Log($"[CPDLC] {LOG_TAG} Sent pushback request to {station}");
        }

        /// <summary> Request taxi clearance. </summary>
        public static void SendTaxiRequest(CommonData cd) {
            if (!ValidatePlayer(cd))
                return;
            string station = GetTargetStation(cd);
            Enqueue(
                GetCallsign(cd),
                station,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                "REQUEST TAXI",
                header: new CPDLCHeader(null, CPDLCHeader.ResponseRequired.Y));
            EventLogger.Log($"[CPDLC] {LOG_TAG} Sent taxi request to {station}");
        }

        /// <summary>
        /// Send an arbitrary, fully-specified CPDLC / TELEX message. Escape hatch for
        /// any exchange this class doesn't have a named method for.
        ///
        /// For CPDLC type, the header is minted as
        /// <c>ResponseRequired.Y</c> (matching other request wrappers). For TELEX type,
        /// no header is attached.
        /// </summary>
        public static void SendCustomMessage(CommonData cd, string from, string to, CPDLCMessage.MESSAGE_TYPE type, string content) {
            // This path skips ValidatePlayer, so it works without a player aircraft; cd is not
            // used.
            if (Singleton<CPDLC_Relay>.main == null) {
                Debug.LogWarning($"{LOG_TAG} Custom message skipped — CPDLC_Relay not present.");
                return;
            }
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(content)) {
                Debug.LogWarning($"{LOG_TAG} Custom message skipped — from/to/content must be non-empty.");
                return;
            }
            // Only CPDLC-type messages get a Y header; any other type is sent without one.
            CPDLCHeader header = type == CPDLCMessage.MESSAGE_TYPE.CPDLC
                ? new CPDLCHeader(null, CPDLCHeader.ResponseRequired.Y)
                : null;
            CPDLCMessage.Message message = new CPDLCMessage.Message(from, to, type, content, header);
            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(message);
            EventLogger.Log($"[CPDLC] {LOG_TAG} Sent custom {type} from={from} to={to}: {content}");
        }

        /// <summary> Respond WILCO (will comply) to the most recently received instruction. </summary>
        public static void SendWilco(CommonData cd) {
            SendResponse(cd, "WILCO");
        }

        /// <summary> Respond ROGER (message received) to the most recently received instruction / clearance. </summary>
        public static void SendRoger(CommonData cd) {
            SendResponse(cd, "ROGER");
        }

        /// <summary> Respond UNABLE to a request or instruction. </summary>
        public static void SendUnable(CommonData cd) {
            SendResponse(cd, "UNABLE");
        }

        /// <summary> Respond STANDBY. </summary>
        public static void SendStandby(CommonData cd) {
            SendResponse(cd, "STANDBY");
        }

        /// <summary> Respond AFFIRM. </summary>
        public static void SendAffirm(CommonData cd) {
            SendResponse(cd, "AFFIRM");
        }

        /// <summary> Respond NEGATIVE. </summary>
        public static void SendNegative(CommonData cd) {
            SendResponse(cd, "NEGATIVE");
        }

        /// <summary>
        /// Core response-sender: mints a CPDLC message from the player to the station
        /// that last addressed them, with the given phrase and a header linking it to
        /// the last-received (pending) instruction via its MRN.
        /// </summary>
        private static void SendResponse(CommonData cd, string phrase) {
            if (!ValidatePlayer(cd))
                return;
            CPDLCMessage.Message pendingInstruction = GetPendingInstruction();
            int pdcClearanceMessageId = GetPdcClearanceMessageId();

            string mrn;
            string targetStation;
            // Fallback order: the pending instruction first, then the PDC clearance ID. The
            // display helpers below follow the same order.
            if (pendingInstruction != null) {
                mrn = pendingInstruction.ID.ToString();
                // The reply goes back to whoever sent the instruction, not to GetTargetStation.
                targetStation = pendingInstruction.fromCallsign;
            } else if (pdcClearanceMessageId > 0) {
                mrn = pdcClearanceMessageId.ToString();
                targetStation = GetDepartureStation(cd);
            } else {
                Debug.LogWarning($"{LOG_TAG} {phrase} skipped — no pending instruction or PDC clearance awaiting response.");
                return;
            }

            Enqueue(
                GetCallsign(cd),
                targetStation,
                CPDLCMessage.MESSAGE_TYPE.CPDLC,
                phrase,
                header: new CPDLCHeader(mrn, CPDLCHeader.ResponseRequired.NE));
            EventLogger.Log($"[CPDLC] {LOG_TAG} Sent {phrase} to {targetStation} (MRN={mrn})");
        }

        /// <summary>
        /// Display helper for the debug menu: the ID of the message a response would
        /// reference right now (mirrors <see cref="SendResponse(CommonData, string)"/>'s
        /// fallback order: pending instruction first, then the PDC clearance still
        /// awaiting acknowledgement), or "(none)" if neither applies.
        /// </summary>
        public static string GetPendingInstructionDisplayMrn() {
            CPDLCMessage.Message pending = GetPendingInstruction();
            if (pending != null) {
                return pending.ID.ToString();
            }
            int pdcId = GetPdcClearanceMessageId();
            return pdcId > 0 ? $"{pdcId} (PDC clearance)" : "(none)";
        }

        /// <summary> Display helper: text of the same message <see cref="GetPendingInstructionDisplayMrn"/> points at, or "(none)". </summary>
        public static string GetPendingInstructionDisplayContent() {
            CPDLCMessage.Message pending = GetPendingInstruction();
            if (pending != null) {
                return pending.content;
            }
            int pdcId = GetPdcClearanceMessageId();
            if (pdcId > 0 && Singleton<CPDLC_Relay>.main != null) {
                CPDLCMessage.Message pdcMsg = Singleton<CPDLC_Relay>.main.GetCPDLCMessageByID(pdcId);
                if (pdcMsg != null) {
                    return pdcMsg.content;
                }
            }
            return "(none)";
        }

        /// <summary>
        /// Display helper: the <see cref="CPDLCHeader.ResponseRequired"/> code of the
        /// message <see cref="SendResponse(CommonData, string)"/> would respond to
        /// (pending instruction first, PDC clearance fallback), or "(none)".
        /// </summary>
        public static string GetPendingInstructionDisplayResponseCode() {
            CPDLCMessage.Message pending = GetPendingInstruction();
            // A pending instruction without a header falls through to the PDC lookup rather than
            // returning "(none)".
            if (pending?.header != null) {
                return pending.header.ResponseCode.ToString();
            }
            int pdcId = GetPdcClearanceMessageId();
            if (pdcId > 0 && Singleton<CPDLC_Relay>.main != null) {
                CPDLCMessage.Message pdcMsg = Singleton<CPDLC_Relay>.main.GetCPDLCMessageByID(pdcId);
                if (pdcMsg?.header != null) {
                    return pdcMsg.header.ResponseCode.ToString();
                }
            }
            return "(none)";
        }

        /// <summary>
        /// Display helper for the debug menu: the CPDLC logon code of the centre that
        /// covers the player's position, or an empty string if there is none.
        /// </summary>
        public static string GetCurrentCenterLogonCode(CommonData cd) {
            if (cd?.PlayerData?.playerAircraft == null)
                return "";
            // Null if the delegate has no subscribers, in which case "" is returned.
            ControllerAI center = cd.OnReturnCenterByCoord?.Invoke(cd.PlayerData.playerAircraft);
            if (center == null)
                return "";
            return center.CPDLCLogonCode ?? "";
        }

        /// <summary> Snapshot of the current message queue, useful for debug widgets. </summary>
        public static string GetQueueSnapshot() {
            if (Singleton<CPDLC_Relay>.main == null)
                return "(CPDLC_Relay not present)";
            List<CPDLCMessage.Message> queue = GetQueueList();
            // Null when the field cannot be read as a message list, which is reported separately
            // from an empty queue.
            if (queue == null)
                return "(queue inaccessible)";
            if (queue.Count == 0)
                return "(empty)";
            StringBuilder builder = new StringBuilder();
            foreach (CPDLCMessage.Message msg in queue) {
                string respTag = msg.header != null ? $" MRN={msg.header.MRN} Resp={msg.header.ResponseCode}" : "";
                builder.AppendLine($"[{msg.fromCallsign}→{msg.toCallsign}] {msg.type} #{msg.ID}{respTag} | {msg.content}");
            }
            return builder.ToString();
        }

        // ------------------------------------------------------------------
        // internals
        // ------------------------------------------------------------------

        /// <summary>
        /// True if a player aircraft is active and the CPDLC relay is present;
        /// otherwise logs a warning and returns false.
        /// </summary>
        private static bool ValidatePlayer(CommonData cd) {
            if (cd?.PlayerData?.playerAircraft == null) {
                Debug.LogWarning($"{LOG_TAG} No player aircraft available.");
                return false;
            }
            if (Singleton<CPDLC_Relay>.main == null) {
                Debug.LogWarning($"{LOG_TAG} CPDLC_Relay singleton not present — is the scene running?");
                return false;
            }
            return true;
        }

        /// <summary> The player's own callsign, used as <c>fromCallsign</c> on outgoing messages. </summary>
        private static string GetCallsign(CommonData cd) {
            return cd.PlayerData.playerAircraft.FlightPlan.planCallsign;
        }

        /// <summary>
        /// Best-effort guess at which controller the player is currently talking to:
        /// the tuned controller's CPDLC logon code if one is assigned, otherwise the
        /// closest airport as a fallback.
        /// </summary>
        private static string GetTargetStation(CommonData cd) {
            ControllerAI tuned = cd.PlayerData.playerAircraft.TunedControllerAI;
            // An empty logon code is treated like no tuned controller and falls back to the
            // closest airport.
            if (tuned != null && !string.IsNullOrEmpty(tuned.CPDLCLogonCode))
                return tuned.CPDLCLogonCode;

            Airport closest = cd.PlayerData.playerAircraft.ReturnClosestAirport();
            return closest?.icaoId ?? "";
        }

        /// <summary> Station code to use for departure-related emulators (PDC, etc.). </summary>
        private static string GetDepartureStation(CommonData cd) {
            Airport closest = cd.PlayerData.playerAircraft.ReturnClosestAirport();
            if (closest != null)
                return closest.icaoId;
            // Only when no closest airport is found is the flight plan's departure ICAO used.
            return cd.PlayerData.playerAircraft.FlightPlan.planDepartureIcao;
        }

        /// <summary>
        /// Normalises flight-level inputs into the "FL###" form. Accepts "FL260", "fl260"
        /// or "260" and trims surrounding whitespace.
        /// Returns null if the input doesn't look like a flight level.
        /// </summary>
        private static string NormalizeFlightLevel(string raw) {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            string stripped = raw.Trim().ToUpper();
            if (stripped.StartsWith("FL"))
                stripped = stripped.Substring(2);
            // Reject non-numeric, non-positive or above-600 values.
            if (!int.TryParse(stripped, out int fl) || fl <= 0 || fl > 600)
                return null;
            return $"FL{fl}";
        }

        /// <summary> Mint a CPDLC/TELEX message (header optional — omitted for plain TELEX) and enqueue it. </summary>
        private static void Enqueue(string from, string to, CPDLCMessage.MESSAGE_TYPE type, string content, CPDLCHeader header = null) {
            CPDLCMessage.Message msg = header != null
                ? new CPDLCMessage.Message(from, to, type, content, header)
                : new CPDLCMessage.Message(from, to, type, content);
            // Callers must have confirmed the relay singleton exists first.
            Singleton<CPDLC_Relay>.main.AddCPDLCMessage(msg);
        }

        /// <summary>
        /// The last instruction message delivered to the player, i.e. the thing they're responding to.
        /// <c>null</c> if there is none.
        /// </summary>
        private static CPDLCMessage.Message GetPendingInstruction() {
            // The value is read by reflection from a private static field, so a rename there makes
            // this return null without any error.
            FieldInfo field = typeof(CPDLC_Server).GetField("CPDLCInstructionMessage",
                BindingFlags.NonPublic | BindingFlags.Static);
            return field?.GetValue(null) as CPDLCMessage.Message;
        }

        /// <summary> The PDC clearance message's captured ID, used as a response target when no instruction message exists. </summary>
        private static int GetPdcClearanceMessageId() {
            if (Singleton<CPDLC_Server>.main == null)
                return -1;
            FieldInfo field = typeof(CPDLC_Server).GetField("pdcClearanceMessageID",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // A missing field or a non-int value gives -1, which callers treat as no PDC
            // clearance.
            return field?.GetValue(Singleton<CPDLC_Server>.main) is int id ? id : -1;
        }

        /// <summary>
        /// Read-only view of the relay's private message queue, for <see cref="GetQueueSnapshot"/>.
        /// </summary>
        private static List<CPDLCMessage.Message> GetQueueList() {
            FieldInfo field = typeof(CPDLC_Relay).GetField("cpdlc_message_queue",
                BindingFlags.NonPublic | BindingFlags.Instance);
            return field?.GetValue(Singleton<CPDLC_Relay>.main) as List<CPDLCMessage.Message>;
        }
    }
}

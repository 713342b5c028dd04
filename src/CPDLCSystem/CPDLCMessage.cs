using System;
using JetBrains.Annotations;
using UnityEngine;

namespace CPDLCSystem
{
    public static class CPDLCMessage
    {
        public enum MESSAGE_TYPE
        {
            // normal CPDLC message
            CPDLC,

            // telex - not supported by emulator atm
            TELEX,

            // ping messages
            PING,

            /// <summary>
            /// Polling the messages
            /// </summary>
            POLL,

            /// <summary>
            /// Message brought into the world without deletion.
            /// </summary>
            PEEK
        }

        public class CPDLC_ClearenceMessage
        {
            public string Callsign;
            public string AircraftType;
            public string Destination;
            public string Departure;
            public string StandNumber;
            public string AtisInformation;
        }

        [Serializable]
        public class Message
        {
            public int ID;

            /// <summary>
            /// Set to null if the message does not support CPDLC Headers.
            /// </summary>
            [CanBeNull]
            public CPDLCHeader header;
            public string fromCallsign;
            public string toCallsign;
            public MESSAGE_TYPE type;
            public string content;

            /// <summary>
            /// Every new message takes the next value of the relay's shared counter. Constructing
            /// one therefore needs CPDLC_Relay.main to exist, and it advances the counter even if
            /// the message is never queued.
            /// </summary>
            public Message(string fromCallsign, string toCallsign, MESSAGE_TYPE type, string content)
            {
                ID = Singleton<CPDLC_Relay>.main.lastMessageID++;
                this.fromCallsign = fromCallsign;
                this.toCallsign = toCallsign;
                this.type = type;
                this.content = content;
            }

            public Message(string fromCallsign, string toCallsign, MESSAGE_TYPE type, string content, CPDLCHeader header)
            {
                ID = Singleton<CPDLC_Relay>.main.lastMessageID++;
                this.fromCallsign = fromCallsign;
                this.toCallsign = toCallsign;
                this.type = type;
                this.content = content;
                this.header = header;
            }

            public string getRawMessageString()
            {
                if (header != null)
                {
                    // With a header the output is framed as /data2/ID/MRN/ResponseCode/content.
                    // Without one the bare content is returned unchanged.
                    return $"/data2/{ID}/{header.MRN}/{header.ResponseCode}/{content}";
                }

                return content;
            }

            /// <summary>
            /// Only CPDLC messages get a header. The content is split on '/', and a leading slash
            /// gives an empty first token. For example "/DATA2/7/W/NE/TEXT" splits into "",
            /// "DATA2", "7", "W", "NE", "TEXT", so 7 is the ID, W the filter token and NE the
            /// response code.
            /// </summary>
            public void parseCPDLCHeadersIntoMessage()
            {
                if (type != MESSAGE_TYPE.CPDLC)
                    return;

                // These defaults apply when a token is missing or can't be parsed: an empty filter
                // token and response code NE.
                int MRN = -1;
                string CPDLC_Response_Filter_Token = "";
                CPDLCHeader.ResponseRequired responseCode = CPDLCHeader.ResponseRequired.NE;

                string[] tokens = content.Trim().Split('/');

                // if Message ID token exists and is valid, parse it.
                if (tokens.Length > 2 && Int32.TryParse(tokens[2], out MRN))
                {
                    // The parsed number replaces the ID taken in the constructor, so lookups by ID
                    // then use the number sent in the packet rather than the counter value.
                    ID = MRN;
                }

                if (tokens.Length > 3 && !String.IsNullOrEmpty(tokens[3]))
                {
                    CPDLC_Response_Filter_Token = tokens[3];
                }

                if (tokens.Length > 4 && Enum.TryParse(tokens[4], out CPDLCHeader.ResponseRequired parsedResponseCode))
                {
                    responseCode = parsedResponseCode;
                }

                // A header is attached even when no header tokens were found, so
                // getRawMessageString will then frame the content with /data2/.
                header = new CPDLCHeader(CPDLC_Response_Filter_Token, responseCode);
            }

            public string ReturnMessageWithoutCPDLCHeader()
            {
                // Strips a leading /DATA2/x/y/z/ block in any letter case. The pattern is anchored
                // at the start, and unlike the parser the content isn't trimmed first, so leading
                // whitespace leaves the block in place.
                return System.Text.RegularExpressions.Regex.Replace(content, @"^/DATA2/[^/]*/[^/]*/[^/]*/", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // is this packet a contentious reply of this packet we've sent?
            public bool IsAMessageResponse()
            {
                // NO is matched as a whole word, so NOW or NOTE don't count. The other keywords
                // match anywhere in the text, including inside longer words.
                if (content.ToUpper().Contains("YES") || System.Text.RegularExpressions.Regex.IsMatch(content.ToUpper(), @"\bNO\b") || content.ToUpper().Contains("ROGER") || content.ToUpper().Contains("WILCO")
                    || content.ToUpper().Contains("UNABLE") || content.ToUpper().Contains("AFFIRM") || content.ToUpper().Contains("NEGATIVE")
                    || content.ToUpper().Contains("NOT REQUIRED"))
                {
                    return true;
                }

                return false;
                
            }

            public bool IsAStandbyResponse()
            {
                // Both the STBY and STDBY spellings are accepted, in any letter case.
                if (content.ToUpper().Contains("STBY") || content.ToUpper().Contains("STDBY"))
                {
                    return true;
                }

                else
                {
                    return false;
                }
            }
            
            /// <summary>
            /// Checks through if this message is a confirmation message
            /// </summary>
            /// <returns>If this message is a confirmation message (ROGER/WILCO)</returns>
            public bool IsAConfirmationResponse()
            {
                // This check doesn't upper-case the text first, so only upper-case keywords match.
                // Content queued through AddCPDLCMessage is already upper case.
                return content.Contains("ROGER") || content.Contains("WILCO") || content.Contains("ACCEPT");
            }

            public bool IsARejectionResponse()
            {
                string responseText = content.ToUpper();
                if (responseText.Contains("UNABLE") || responseText.Contains("REJECT") || responseText.Contains("NEGATIVE"))
                {
                    return true;
                }

                return false;
            }
            
            /// <summary>
            /// Checks if a message is a logon-related message so we can append it to logs.
            /// As logon status is only accepted with an index number, we need to be able to append it and check if it's logon related
            /// so we can track the state of the connection from this end without the ATCs.
            /// </summary>
            /// <returns>Whether the message is a CPDLC message or Log ON/OFF message</returns>
            public bool IsALogonRelatedMessage()
            {
                return content.ToUpper().Contains("REQUEST LOGON") || content.ToUpper().Contains("LOGOFF");
            }

            /// <summary>
            /// True for LOGOFF and the listed requests, matched by substring on upper-cased text.
            /// </summary>
            public bool IsAMessageThatRequiresLogin()
            {
                string responseText = content.ToUpper();
                return responseText.Contains("LOGOFF") ||
                responseText.Contains("REQUEST DIRECT TO") ||
                responseText.Contains("REQUEST FL") ||
                responseText.Contains("REQUEST CLIMB TO") ||
                responseText.Contains("REQUEST DESCENT TO");
            }
        }

        /// <summary>
        /// Each field is picked by its position after a keyword. The token after CLEARANCE is the
        /// callsign and the next one the aircraft type; the tokens after TO, AT, STAND and ATIS
        /// give destination, departure, stand and ATIS letter. Keywords must be exact, whole,
        /// upper-case tokens, and the first occurrence wins.
        /// </summary>
        public static CPDLC_ClearenceMessage ParseClearance(string message)
        {
            EventLogger.Log("[CPDLC] Attempting to parse clearance request: " + message);
            // we're expecting it to be in the format given.

            CPDLC_ClearenceMessage ccm = new();

            // split the message by the spaces. We can then iterate through each token and check for the keyword.
            string[] tokens = message.Split(' ');

            // NOTE: sometimes the required token count is 11, other times it's 13. Seems unpredictable
            // a log lets us check that it's the token count that is causing the issue
            if (tokens.Length != 13 && tokens.Length != 11)
            {
                // An unexpected word count is only logged. Parsing carries on, and fields whose
                // keyword is absent stay null.
                EventLogger.Log("[CPDLC] WARNING — Clearance request contains unexpected word count.\n" +
                              "Length: " + tokens.Length + "\n" +
                              "Raw Message: " + message, true);
            }
            
            // IndexOf returns -1 for a missing keyword, so adding 1 gives 0, which the > 0 checks
            // below reject.
            int index_callsign = Array.IndexOf(tokens, "CLEARANCE") + 1;
            int index_acType = index_callsign + 1;
            int index_destination = Array.IndexOf(tokens, "TO") + 1;
            int index_departure = Array.IndexOf(tokens, "AT") + 1;
            int index_stand_num = Array.IndexOf(tokens, "STAND") + 1;
            int index_atis_info = Array.IndexOf(tokens, "ATIS") + 1;

            // The upper bound rejects a keyword that is the last token, e.g. ATIS with nothing
            // after it.
            if (index_callsign > 0 && index_callsign < tokens.Length)
            {
                ccm.Callsign = tokens[index_callsign];
            }
            
            if (index_acType > 0 && index_acType < tokens.Length)
            {
                ccm.AircraftType = tokens[index_acType];
            }

            if (index_destination > 0 && index_destination < tokens.Length)
            {
                ccm.Destination = tokens[index_destination];
            }
            
            if (index_departure > 0 && index_departure < tokens.Length)
            {
                ccm.Departure = tokens[index_departure];
            }
            
            if (index_stand_num > 0 && index_stand_num < tokens.Length)
            {
                ccm.StandNumber = tokens[index_stand_num];
            }
            
            if (index_atis_info > 0 && index_atis_info < tokens.Length)
            {
                ccm.AtisInformation = tokens[index_atis_info];
            }

            EventLogger.Log($"== Parsed clearance ==\n" + $"Callsign: {ccm.Callsign}\n" + $"Aircraft Type: {ccm.AircraftType}\n" + 
                $"Destination: {ccm.Destination}\n" + $"Departure: {ccm.Departure}\n" + $"Stand Number: {ccm.StandNumber}\n" + $"Atis Information: {ccm.AtisInformation}");

            return ccm;
        }
        
        /// <summary>
        /// Returns the next frequency the player shall report up once on the ground with their clearance.
        /// </summary>
        /// <returns>The next frequency as a string</returns>
        public static string ReturnClearanceNextFrequency(Airport airport, string stationICAO, string runway, CommonData commonData)
        {
            // This is the fallback when the airport has none of the three frequencies or the
            // lookup throws. Every result is wrapped in @ markers like this one.
            string output = "@CENTER@";

            try
            {
                // Ground takes priority over tower, and tower over departure; only the first one
                // available is used.
                if (airport.hasGroundFrequency)
                {
                    // does the airport have a ground frequency
                    output = "@GROUND";
                    output = "@" + (StringUtilities.ReturnTextSpeakFrequencyByAirport(stationICAO, Frequency.Ground, airport.region, commonData, runway).text ?? "@GROUND") + "@";
                }
                else if (airport.hasTowerFrequency)
                {
                    // does the airport have a tower frequency?
                    output = "@" + (StringUtilities.ReturnTextSpeakFrequencyByAirport(stationICAO, Frequency.Tower, airport.region, commonData, runway).text ?? "@TOWER") + "@";
                }
                else if (airport.hasDepartureFrequency)
                {
                    // does the airport have an approach or centre unit covering the departure?
                    output = "@" + (StringUtilities.ReturnTextSpeakFrequencyByAirport(stationICAO, Frequency.Departure, airport.region, commonData, runway).text ?? "@DEPARTURE") + "@";
                }
            }
            catch (Exception e)
            {
                // Errors are logged rather than rethrown, and output keeps whatever was last
                // assigned before the failure.
                EventLogger.Log(
                    $"[CPDLC] ReturnClearanceNextFrequency failed for station '{stationICAO}' runway '{runway}': {e.Message}");
            }
            return output;
        }
        
        /// <summary>
        /// Returns the next frequency the player should be on when departing the given airport/runway.
        /// </summary>
        /// <param name="airport">The airport being departed from</param>
        /// <param name="stationICAO">The station ICAO code</param>
        /// <param name="runway">The runway being used</param>
        /// <param name="commonData">Common data</param>
        /// <returns>The next frequency as a string</returns>
        public static Frequency ReturnDepartureNextFrequency(Airport airport, string stationICAO, string runway, CommonData commonData)
        {
            // Center is returned when neither branch applies or an exception occurs. stationICAO
            // and runway are used only in the log line.
            Frequency output = Frequency.Center;
            
            try
            {
                
                // If the station has its own specific departure frequency, then go for it.
                if (airport.hasOperationsDefinedFrequencies && airport.hasSpecificDepartureFrequency)
                {
                    // A specific departure frequency counts only when the airport also has
                    // operations-defined frequencies.
                    output = Frequency.Departure;
                }
                // else maybe the approach takes care of that frequency?
                else if (airport.hasApproachDepartureFrequency)
                {
                    output = Frequency.ApproachDeparture;
                }
            }
            catch (Exception e)
            {
                EventLogger.Log(
                    $"[CPDLC] ReturnDepartureNextFrequency failed for station '{stationICAO}' runway '{runway}': {e.Message}");
            }
            return output;
        }
        
        /// <summary>
        /// Returns the ATIS phraseology for the given region.
        /// </summary>
        /// <param name="airport">The airport to get phraseology for</param>
        /// <returns>The ATIS code phrase</returns>
        public static string GenerateATISInfo(Airport airport)
        {
            if (airport == null) return "";
            Phraseology region = airport.region;
            string atis = airport.atisInformationLetter;
            
            Phraseology phraseology = region;

            if (airport == null || string.IsNullOrEmpty(atis)) return "";
            
            // FAA style gives e.g. "INFORMATION K CURRENT" and ICAO style gives "ATIS @K@". Any
            // other phraseology, a null airport or an empty letter yields an empty string.
            if (phraseology == Phraseology.FAA)
                return "INFORMATION " + atis + " CURRENT";

            if (phraseology == Phraseology.ICAO)
                return "ATIS @" + atis + "@";

            return "";
        }
    }
}

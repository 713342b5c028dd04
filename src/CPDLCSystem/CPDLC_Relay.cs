using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using JetBrains.Annotations;
using UnityEngine;
using System.Text;
using System.IO;

namespace CPDLCSystem
{
    
    /// <summary>
    /// Local HTTP relay. Clients send CPDLC and telex packets to connect.html and poll for packets
    /// addressed to them; packets wait in an in-memory queue until polled or removed.
    /// </summary>
    public class CPDLC_Relay : Singleton<CPDLC_Relay>
    {
        HttpListener listener;
        /// <summary>
        /// Only requests to localhost on port 57700 reach the listener.
        /// </summary>
        string http_url = "http://localhost:57700/";
        /// <summary>
        /// Shared counter read and post-incremented by every Message constructor, so the first
        /// message gets ID 1.
        /// </summary>
        [SerializeField]
        public int lastMessageID = 1;


        [SerializeField]
        List<CPDLCMessage.Message> cpdlc_message_queue = new();

        [SerializeField]
        public bool CPDLC_SERVER_STARTED = false;

        [Header("References")] 
        [SerializeField]
        protected CommonData commonData;

        /// <summary>
        /// Requests are served one at a time. Each is read, answered and closed before the next
        /// GetContextAsync, so queue changes from two requests never overlap.
        /// </summary>
        private async Task HandleIncomingConnections()
        {
            while (listener is { IsListening: true })
            {
                try
                {
                // Closing the listener makes this wait fail. The catch logs that, and the loop
                // condition then ends the loop.
                HttpListenerContext context = await listener.GetContextAsync();

                // Peel out the requests and response objects
                HttpListenerRequest request = context.Request;
                HttpListenerResponse resp = context.Response;

                // get the url
                string urlpath = request.Url.AbsolutePath;
                
                // force url to be in lower case
                urlpath = urlpath.ToLower();
                byte[] data = Array.Empty<byte>();
                resp.ContentType = "text/html";
                resp.ContentEncoding = Encoding.UTF8;

                // Wildcard CORS headers let browser pages from any origin call the relay.
                resp.Headers.Add("Access-Control-Allow-Origin", "*"); //fix CORS-issue
                resp.Headers.Add("Access-Control-Allow-Credentials", "true");
                // The path is lower-cased and matched by substring, so any path containing
                // /connect.html is routed here.
                if (urlpath.Contains("/connect.html"))
                {
                    // message in queue
                    string from = "";
                    string to = "";
                    string type = "";
                    string message = "";
                    
                    //
                    // Parse the body data
                    //  /connect.html?from=CALLSIGN&to=CALLSIGN&type=(TELEX/CPDLC/HOTLINE/POLL/ETC)&packet=(PACKET IN RAW STRING)
                    if (request.QueryString["from"] != null)
                    {
                       from = request.QueryString["from"];
                       from = from.ToUpper();
                    }
                    if (request.QueryString["to"] != null)
                    {
                       to = request.QueryString["to"];
                       to = to.ToUpper();
                    }
                    if (request.QueryString["type"] != null)
                    {
                       type = request.QueryString["type"];
                       type = type.ToUpper();
                    }
                    if (request.QueryString["packet"] != null)
                    {
                       message = request.QueryString["packet"];
                       message = message.ToUpper();
                    }
                    // The form body is read only when the query string supplied no type. Any key
                    // present in the body then replaces the query value, e.g.
                    // type=CPDLC&from=AAA&to=BBB&packet=TEXT.
                    if (string.IsNullOrEmpty(type))
                    {
                        // Web Event has posted the data.
                        using (StreamReader rawBody = new(request.InputStream, request.ContentEncoding))
                        {
                            string body = await rawBody.ReadToEndAsync();
                            Dictionary<string, string> kv = ParseFormBody(body); // Assume this parses 'type=CPDLC&from=EGPF&to=EGLL&packet=TEST MESSAGE'

                            // The CPDLC Web Reader isn't sharp and does funky things to the body, so only sanitise entries that we need to.
                            if (kv.ContainsKey("from"))
                            {
                                from = kv["from"].ToUpper();
                            }
                            if (kv.ContainsKey("to"))
                            {
                                to = kv["to"].ToUpper();
                            }
                            if (kv.ContainsKey("type"))
                            {
                                type = kv["type"].ToUpper();
                            }
                            if (kv.ContainsKey("packet"))
                            {
                                message = kv["packet"].ToUpper();
                            }
                        }
                    }
                    CPDLCMessage.MESSAGE_TYPE typeParsed;

                    try
                    {
                        // An empty or unknown type throws here and is answered with 400.
                        // Enum.Parse also accepts a numeric string, which then falls to the
                        // default case below because that switch compares the raw text.
                        typeParsed = Enum.Parse<CPDLCMessage.MESSAGE_TYPE>(type?.ToUpper());
                    }
                    catch
                    {
                        EventLogger.Log($"[CPDLC] Could not parse message type. Type supplied: {type}");
                        resp.StatusCode = 400;
                        data = Encoding.UTF8.GetBytes($"Bad Request: Invalid message type - {type}");
                        // write it to the wire
                        await resp.OutputStream.WriteAsync(data, 0, data.Length);
                        
                        // The response is already written and closed, so continue skips the shared
                        // write at the end of the loop.
                        resp.Close();
                        continue;
                    }
                    
                    from = StringUtilities.NormaliseCallsign(from); // tidy the callsign up
                    
                    // The message is built before the type switch, so POLL, PEEK and PING requests
                    // also advance lastMessageID.
                    CPDLCMessage.Message cpdlcMessage = new(from, to, typeParsed, message);

                    if (typeParsed != CPDLCMessage.MESSAGE_TYPE.PEEK && typeParsed != CPDLCMessage.MESSAGE_TYPE.PING
                                                                     && typeParsed != CPDLCMessage.MESSAGE_TYPE.POLL)
                    {
                        EventLogger.Log($"[CPDLC] CPDLC_Relay: Inbound {type} from={from} to={to} content={message}");
                    }

                    switch (type)
                    {
                        case "POLL":
                            // POLL returns and removes the packets addressed to the caller, using
                            // the caller's own from callsign as the filter.
                            data = Encoding.UTF8.GetBytes(HandleGetCPDLCMessage(from)); //the return packet is the type and then the body.
                            break;
                        case "PEEK":
                            // PEEK returns the same packets but leaves them queued.
                            data = Encoding.UTF8.GetBytes(HandleGetCPDLCMessage(from, false)); //the return packet is the type and then the body.
                            break;
                        case "CPDLC":
                            // Headers must be parsed before the next line strips them from the
                            // content.
                            cpdlcMessage.parseCPDLCHeadersIntoMessage(); // this also updates the ID of the message to it's MRN
                            cpdlcMessage.content = cpdlcMessage.ReturnMessageWithoutCPDLCHeader();

                            data = Encoding.UTF8.GetBytes("ok");
                            break;
                        case "PING":
                            if (!string.IsNullOrEmpty(message))
                            {
                               // A non-empty ping packet is echoed back in braces, e.g. "ok
                               // {HELLO}".
                               data = Encoding.UTF8.GetBytes("ok {" + message + "}"); //the return packet is the type and then the body.
                            }
                            else
                            {
                               data = Encoding.UTF8.GetBytes("ok");
                            }
                            break;
                        case "TELEX":
                            data = Encoding.UTF8.GetBytes("ok");
                            break;
                        default:
                            data = Encoding.UTF8.GetBytes("unhandled_type_called - " + type);
                            EventLogger.Log("CPDLC_Relay: There was an unhandled CPDLC type call made.. type called was " + type + ".");
                            break;
                    }

                    // Only CPDLC and TELEX packets are queued; the other types only produce a
                    // reply.
                    if (type == "CPDLC" || type == "TELEX")
                    {
                        AddCPDLCMessage(cpdlcMessage);
                    }
                }
                else if (urlpath.Contains("/atis"))
                {
                    data = ACARSSystem.HandleATISRequest(request, resp, commonData);
                }
                else if (urlpath.Contains("/metar"))
                {
                    data = ACARSSystem.HandleMETARRequest(request, resp, commonData);
                }
                else
                {
                    // Don't recognise this request
                    EventLogger.Log($"[CPDLC] Unknown URL path requested: {urlpath}");
                    resp.StatusCode = 404;
                    data = Encoding.UTF8.GetBytes("Not Found: " + urlpath);
                }

                // And write it immediately to the net stream.
                await resp.OutputStream.WriteAsync(data, 0, data.Length);
                // Every branch that reaches here has its reply in data, and the response must be
                // closed to complete the request.
                resp.Close();
                
                // Yield back to the event loop so other tasks can run
                await Task.Yield();
                }
                catch (Exception e)
                {
                    // A failure in one request is logged, and the loop continues with the next
                    // request.
                    EventLogger.Log($"[CPDLC] Error handling request: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Splits form-encoded text into keys and values. Pairs without exactly one '=' are
        /// dropped, so "a=b=c" and a bare "flag" are ignored. A repeated key keeps its last value.
        /// </summary>
        public Dictionary<string, string> ParseFormBody(string body)
        {
            Dictionary<string, string> formData = new();
            foreach (var pair in body.Split('&'))
            {
                var keyValue = pair.Split('=');
                if (keyValue.Length == 2)
                {
                    // '+' becomes a space before percent-decoding, so an encoded %2B still ends up
                    // as a literal plus.
                    string key = Uri.UnescapeDataString(keyValue[0].Replace('+', ' '));
                    string value = Uri.UnescapeDataString(keyValue[1].Replace('+', ' '));
                    formData[key] = value;
                }
            }

            return formData;
        }

        /// <summary>
        /// The output starts with "ok " and adds one line per matching packet, e.g. "ok {AAA telex
        /// {TEXT}}\n" for a headerless telex. An empty queue returns plain "ok"; a queue with
        /// nothing for this caller returns "ok " with a trailing space.
        /// </summary>
        string HandleGetCPDLCMessage(string fromFilter, bool delete = true)
        {
            // nb: Returns data in the form of the following:
            // ANSPCALLSIGN i {raw ACARS message}

            if (cpdlc_message_queue.Count <= 0)
            {
                return "ok"; // nothing to send yet.
            }

            string returnMessageString = "ok ";

            string normalizedFilter = StringUtilities.NormaliseCallsign(fromFilter);
            // Matches on the recipient, comparing normalised callsigns on both sides.
            var matching = cpdlc_message_queue
                .FindAll(x => StringUtilities.NormaliseCallsign(x.toCallsign) == normalizedFilter)
                .ToList();

            // The loop walks the separate list returned by FindAll, so removing entries from the
            // queue inside it does not disturb the enumeration.
            foreach (CPDLCMessage.Message message in matching)
            {
                returnMessageString +=
                    $"{{{message.fromCallsign} {message.type.ToString().ToLower()} {{{message.getRawMessageString()}}}}}\n";
                
                // if telex or cpdlc, delete the packets that have been transmitted as they should've been dealt with.
                if (delete)
                {
                    cpdlc_message_queue.Remove(message);
                }
            }

            return returnMessageString;
        }

        /// <summary>
        /// Adds a message to the relay's message queue.
        /// </summary>
        /// <param name="message">The message to add to the queue</param>
        public void AddCPDLCMessage(CPDLCMessage.Message message)
        {
            // Content is stored upper case whatever the caller passes, so the case-sensitive
            // IsAConfirmationResponse sees upper-case text for queued messages.
            message.content = message.content.ToUpper();
            cpdlc_message_queue.Add(message); // add the CPDLC / Telex Message to the queue to be read in time
            string header = message.header != null
                ? $" MRN={message.header.MRN} Resp={message.header.ResponseCode}"
                : "";
            EventLogger.Log($"[CPDLC] Message queued: ID={message.ID} Type={message.type} From={message.fromCallsign} To={message.toCallsign}{header} Content={message.content}");
        }

        /// <summary>
        /// Explicitly removes a CPDLC/Telex message from the queue.
        /// </summary>
        /// <param name="message">The message to remove</param>
        public void RemoveCPDLCMessage([CanBeNull] CPDLCMessage.Message message)
        {
            // Null is ignored. Otherwise removal uses reference equality, since Message doesn't
            // override Equals, and only the first occurrence is removed.
            if (message == null)
            {
                return;
            }
            
            if (cpdlc_message_queue.Contains(message))
            {
                cpdlc_message_queue.Remove(message);
                return;
            }
        }

        /// <summary>
        /// Returns a CPDLC message by the given message ID, if it occurs in the message queue.
        ///
        /// If the message does not exist, null / "" is returned.
        /// </summary>
        /// <param name="msgID">The message ID to get</param>
        /// <returns>Either a Message object, or null</returns>
        public CPDLCMessage.Message GetCPDLCMessageByID(int msgID)
        {
            // Returns the first match, or null when no queued message has that ID.
            return cpdlc_message_queue.Find(x => x.ID == msgID);
        }

        /// <summary>
        /// Gets all CPDLC messages queued for a specific station. Note, this KILLS the message
        /// after being called. Use GetCPDLCMessagesFromStation to get sent messages.
        /// </summary>
        /// <param name="toCallsign">The station to get messages for</param>
        /// <returns>List of Messages</returns>
        public CPDLCMessage.Message[] GetCPDLCMessagesForStation(string toCallsign)
        {
            // A destructive read: matching messages are removed from the queue before the array is
            // returned.
            string normalized = StringUtilities.NormaliseCallsign(toCallsign);
            var matching = cpdlc_message_queue
                .FindAll(x => StringUtilities.NormaliseCallsign(x.toCallsign) == normalized)
                .ToArray();

            // kill the messages
            foreach (var message in matching)
            {
                RemoveCPDLCMessage(message);
            }

            return matching;
        }

        /// <summary>
        /// Gets all CPDLC messages FROM a station
        /// </summary>
        /// <param name="fromCallsign">Station to get messages from</param>
        /// <returns>Message Array</returns>
        public CPDLCMessage.Message[] GetCPDLCMessagesFromStation(string fromCallsign)
        {
            // Leaves the queue untouched.
            string normalized = StringUtilities.NormaliseCallsign(fromCallsign);
            var matching = cpdlc_message_queue
                .FindAll(x => StringUtilities.NormaliseCallsign(x.fromCallsign) == normalized)
                .ToArray();
            
            return matching;
        }

        /// <summary>
        /// Clears all queued CPDLC messages in the queue. Note, this is very harsh, and is usually only called
        /// by the UI when we disconnect.
        /// </summary>
        public void ClearAllCPDLCMessages()
        {
            cpdlc_message_queue.Clear();
        }

        // manual server start/stop control - these will be auto triggered by the system.

        public void StartServer()
        {
            EventLogger.Log("[CPDLC] Starting server on "+this.http_url, false);
            // start the CPDLC system
            listener = new HttpListener();
            listener.Prefixes.Add(http_url);
            // Start throws if the prefix can't be registered, e.g. when the port is taken; the
            // started flag then stays false.
            listener.Start();
            EventLogger.Log("[CPDLC] Server started");
            CPDLC_SERVER_STARTED = true;
            // The returned task is discarded; the loop's own catch handles per-request errors.
            _ = HandleIncomingConnections();
        }

        public void StopServer()
        {
            // Does nothing unless StartServer completed. Closing the listener also ends the
            // request loop.
            if (CPDLC_SERVER_STARTED)
            {
                listener?.Close();
                CPDLC_SERVER_STARTED = false;
                EventLogger.Log("[CPDLC] Server stopped");
            }
        }
    }
}

/*
 * Connects the app to a local server process over a websocket and, on its own, to the simulator
 * through SimConnectBindingWrapper. ConnectToSimConnectWS reads the port from the key-binding
 * config, and Update drains the socket's message queue on the main thread. OnMessageReceived turns
 * replies into flag changes or Unity events. Facility data uses a polling handshake: a Request
 * method resets three flags, IsFacilityDataReady sends the query once and waits, and the replies
 * set those flags. COM frequency changes go through the direct connection after ConvertToHz turns
 * text into hertz. AircraftIdentityData is a fixed-layout struct whose raw byte fields are decoded
 * to text up to the first zero byte.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;
using System;
using System.Security.AccessControl;
using System.Linq.Expressions;
using Newtonsoft.Json;
using TMPro;


//
// Provide telemetry from sim (most interactions are not received)
// To send instructions to Sim @SendToSimConnect().
[StructLayout(LayoutKind.Sequential)]
public struct AircraftIdentityData
{
    /// <summary>
    /// ByValTStr stores the string inline as a fixed 32-character buffer, so longer values are cut
    /// off when marshalled.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string atcType;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string atcId;

    public int isHeavy;

    /// <summary>
    /// Kept as raw bytes and decoded by hand through the properties below, which stop at the first
    /// zero byte.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    private byte[] atcModelRaw;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    private byte[] titleRaw;

    /// <summary>
    /// A default-constructed struct has null arrays; these properties return "" instead of
    /// throwing.
    /// </summary>
    public string atcModel => atcModelRaw != null ? GetStringFromByteArray(atcModelRaw) : "";
    public string title => titleRaw != null ? GetStringFromByteArray(titleRaw) : "";

    /// <summary>
    /// Decodes up to the first zero byte, or the whole array if there is none: bytes {0x41, 0x42,
    /// 0x00, 0x43} give "AB". ASCII decoding turns any byte above 127 into '?'.
    /// </summary>
    private static string GetStringFromByteArray(byte[] bytes)
    {
        if (bytes == null) return "";

        int nullIndex = Array.IndexOf(bytes, (byte)0);
        if (nullIndex < 0) nullIndex = bytes.Length;

        if (nullIndex == 0) return "";

        return System.Text.Encoding.ASCII.GetString(bytes, 0, nullIndex);
    }
}
public class ServerCommunicator : Singleton<ServerCommunicator>
{
    /// <summary>
    /// Inspector-assigned assets; the events are raised from OnMessageReceived and the error event
    /// from the socket's close handler.
    /// </summary>
    [SerializeField] private CommonData commonData;
    [SerializeField] private BoolEvent onPushToTalk;
    [SerializeField] private BoolValue pushToTalkDown;
    [SerializeField] private BoolValue isOnAtcInterface;
    [SerializeField] private VoidEvent onDoActionOne;
    [SerializeField] private VoidEvent onToggleAlwaysOnTop;
    [SerializeField] private VoidEvent onToggleTaxiArrows;
    [SerializeField] private ErrorEvent onDisplayFatalError;

    private NativeWebSocket.WebSocket websocketClient;
    
    public string facilityDataJson = string.Empty;
    public bool loadRawfileOnly;
    /// <summary>
    /// These three flags carry the facility handshake between the Request methods,
    /// OnMessageReceived and the two polling methods below.
    /// </summary>
    private bool facilityDataReady = false;
    private bool awaitingFacilityResponse = false;
    private bool fatalSceneryErrorSeen = false;

    public SimConnectBindingWrapper simConnectBindingWrapper;
    public bool isInitializedDirectSimmconnect = false;
    public bool IsConnected { get; private set; }
    public bool HasFailedToConnect { get; private set; }
    /// <summary>
    /// True only when the websocket is up, the setting is enabled and the direct connection is
    /// open.
    /// </summary>
    public bool IsSimConnected { get{ return IsConnected && commonData.IsSimconnectEnababled.Value && isInitializedDirectSimmconnect; }}
    public bool MicIsOn { get; private set; }
    public bool testFacilityDataReady= false;

    public void ConnectToSimConnectWS(){

        KeyBindingMapper.Configuration config = KeyBindingMapper.ReadConfigFromFile();
        int port = config.sim_port;

        string url =  $"ws://127.0.0.1:{port}/sim_data";
        EventLogger.Log("ServerCommunicator, connecting to server process using "+url, true);

        websocketClient = new NativeWebSocket.WebSocket(url);

        websocketClient.OnOpen += () =>
        {
            EventLogger.Log("ServerComunicator connected", true);
            IsConnected = true;
            HasFailedToConnect = false;
        };

        websocketClient.OnError += (e) =>
        {
            EventLogger.Log("[Simconnect] ServerComunicator Error: " + e,false);
        };

        // A close, including a failed first connect, marks the connection failed and, while the
        // player is running, shows a fatal error.
        websocketClient.OnClose += (e) =>
        {
            EventLogger.Log("ServerComunicator disconnected", true);
            HasFailedToConnect = true;
            IsConnected = false;
            if(Application.isPlaying)
            {
                onDisplayFatalError.Invoke("The connection to the TorriLio server process has been lost.",true,false);
            }
        };

        websocketClient.OnMessage += (bytes) =>
        {
            var message = System.Text.Encoding.UTF8.GetString(bytes);
            OnMessageReceived(message);
        };

        websocketClient.Connect();
    }
    /// <summary>
    /// Does nothing if already open. Result 0 is success; on any other result the flag stays false,
    /// so a later call tries again with a new wrapper.
    /// </summary>
    public void ConnectToSimconnectDLL()
    {
        if (isInitializedDirectSimmconnect) {return;}
        simConnectBindingWrapper = new SimConnectBindingWrapper();
        int result = simConnectBindingWrapper.OpenSimConnect();
        if (result == 0) // HR_OK
        {
            simConnectBindingWrapper.RegisterDataDefinition();
            isInitializedDirectSimmconnect =true;
            EventLogger.Log("[Simconnect] DirectSimconnect: SimConnect is open, definition registered.", false);
        }
    }
    public void DisconnectToSimconnectDLL()
    {
        if (! isInitializedDirectSimmconnect){return;}
        simConnectBindingWrapper.CloseSimConnect();
        isInitializedDirectSimmconnect =false;

    }
    /// <summary>
    /// Known plain-text replies are handled first; anything else must be a JSON object with a
    /// "response" field, or parsing and the lookup throw.
    /// </summary>
    private void OnMessageReceived(string message)
    {
       
        switch (message) {
            case "pong":
                return;
            case "SCENERY_FILE_BAD":
                fatalSceneryErrorSeen = true;
                facilityDataReady = true;
                awaitingFacilityResponse = false;
                return;
            case "NO_FACILITY_DATA_READY":
                facilityDataReady = false;
                awaitingFacilityResponse = false;
                return;
            case "FacilitiesDataReady":
                facilityDataReady = true;
                awaitingFacilityResponse = false;
                return;
        }
      
        JObject message_data = JObject.Parse(message);
        string response = message_data["response"].ToString();

        // Mic state is applied only while the ATC interface is active, and events fire only on a
        // change, so repeated "on" messages raise nothing.
        if (response == "MicState" && isOnAtcInterface.Value)
        {
            string payload = message_data["payload"].ToString();
            // payload is read through ToString and parsed again, which works whether it arrives as
            // a nested object or as a string holding JSON.
            JObject payload_data = JObject.Parse(payload);
            string micstate = payload_data.GetValue("microphone_state").ToString();
            if (micstate == "on" && !MicIsOn)
            {
                MicIsOn = true;
                onPushToTalk.Invoke(true);
                pushToTalkDown.SetValue(true);

                return;
            }
            if (micstate == "off" && MicIsOn)
            {
                MicIsOn = false;
                onPushToTalk.Invoke(false);
                pushToTalkDown.SetValue(false);

                return;
            }
        }
        if (response == "ToggleOnTop")
        {
            onToggleAlwaysOnTop.Invoke();
            return;
        }
        if (response == "FirstButton")
        {
            onDoActionOne.Invoke();
            return;
        }
        if (response == "ToggleTaxiArrows")
        {
            onToggleTaxiArrows.Invoke();
            return;
        }
       
    }
    /// <summary>
    /// When the flag says connected but the socket is not Open, the message is dropped without a
    /// log.
    /// </summary>
    public void SendToSimConnect(string message){
        if (!IsConnected)
        {
            EventLogger.LogError("ServerComunicator not connected. Cannot send message.");
            return;
        }
        if(websocketClient.State == NativeWebSocket.WebSocketState.Open)
        {
            websocketClient.SendText(message);
        }
    }
    /// <summary>
    /// Read-and-clear: returns true once per SCENERY_FILE_BAD reply, then false until another
    /// arrives.
    /// </summary>
    public bool IsFacilityFatalErrorSeen()
    {
        bool hadFatalError = fatalSceneryErrorSeen;
        if (fatalSceneryErrorSeen)
        {
            fatalSceneryErrorSeen = false;
        }

        return hadFatalError;
    }
    /// <summary>
    /// First call sends GetFacilitiesData and returns false; later calls return false until a reply
    /// clears the waiting flag. After FacilitiesDataReady it keeps returning true until a Request
    /// method resets it, and after NO_FACILITY_DATA_READY the next call asks again.
    /// SCENERY_FILE_BAD also reports ready, so callers check IsFacilityFatalErrorSeen as well.
    /// </summary>
    public bool IsFacilityDataReady()
    {
        if (awaitingFacilityResponse)
        {
            return false;
        }

        if (facilityDataReady)
        {
            awaitingFacilityResponse = false;
            return true;
        }

        SendToSimConnect("GetFacilitiesData");
        awaitingFacilityResponse = true;
        return false;
    }
    /// <summary>
    /// The wrapper receives the standby frequency, read from PlayerData.comm1Value, first and the
    /// new active frequency second; if either fails to convert, nothing is sent.
    /// </summary>
    public void SetCommFrequency(string frequency)
    {
        if (!IsConnected || !isInitializedDirectSimmconnect)
        {
            EventLogger.LogError("SimConnect is not running - cannot set frequency");
            return;

        }

        int frequency_hrz = ConvertToHz(frequency);
        if (frequency_hrz == -1) { return; }
        int standby_frequency_hrz = ConvertToHz(commonData.PlayerData.comm1Value);
        if (standby_frequency_hrz == -1) { return; }
        EventLogger.Log($"[Comms] Set Frequency Com1: {frequency_hrz}",true);
        simConnectBindingWrapper.UpdateCom1(standby_frequency_hrz, frequency_hrz);
    }
    /// <summary>
    /// Unlike COM1, only the new frequency is checked; a standby value that fails to convert is
    /// passed on as -1.
    /// </summary>
    public void SetCom2Frequency(string frequency)
    {
        if (!IsConnected || !isInitializedDirectSimmconnect)
        {
            EventLogger.LogError("SimConnect is not running - cannot set COM2 frequency");
            return;
        }
        int frequency_hrz = ConvertToHz(frequency);
        if (frequency_hrz == -1) { return; }
        int standby_frequency_hrz = ConvertToHz(commonData.PlayerData.comm2Value);
        EventLogger.Log($"[Comms] Set Frequency Com2: {frequency_hrz} (standby {standby_frequency_hrz})", true);
        simConnectBindingWrapper.UpdateCom2(standby_frequency_hrz, frequency_hrz, commonData.PlayerData.simIs2024);
    }
    /// <summary>
    /// Needs three integer digits starting with 1 and at most three decimals, scaled to hertz:
    /// "118.25" gives 11825, then four more zeros, 118250000; "122." gives 122000000. Characters
    /// are not checked to be digits. The largest accepted input, 199.999, gives 199999000, which
    /// fits in an int.
    /// </summary>
    public int ConvertToHz(string frequency)
    {
        int converted = 0;
        if (string.IsNullOrEmpty(frequency)) { return -1; }
        string[] split = frequency.Split('.');
        if (split.Length != 2) { return -1; }
        if (split[0].Length != 3) { return -1; }
        if (split[0][0] != '1') { return -1; }
        if (split[1].Length > 3) { return -1; }

        for (int i = 0; i < split[0].Length; i++) { converted = 10*converted + (split[0][i] - '0'); }
        for (int i = 0; i < split[1].Length; i++) { converted = 10*converted + (split[1][i] - '0'); }
        int power = 6-split[1].Length;
        for(int i =0;i<power;i++){converted=10*converted;}
        return converted;
    }
    /// <summary>
    /// Resetting both flags makes the next IsFacilityDataReady call start a fresh query; unlike
    /// RequestFacilityData, facilityDataJson is kept.
    /// </summary>
    public void RequestTrafficFacilityData(string airportICAO)
    {
        facilityDataReady = false;
        awaitingFacilityResponse = false;

        string request = "LoadTrafficFacilitiesData:" + airportICAO;
        SendToSimConnect(request);
    }
    public void RequestFacilityData(string airportICAO)
    {
        facilityDataReady = false;
        facilityDataJson = string.Empty; // clearing old data reading, stops race conditions
        awaitingFacilityResponse = false;
        string request = "LoadFacilitiesData:" + airportICAO;
        SendToSimConnect(request);
    }
    public void UpdateJWTInConnectServer(string jwt)
    {
        string request = "UpdateJWT:" + jwt;
        SendToSimConnect(request);
    }

    /// <summary>
    /// Checked here so config writes made while offline don't log the not-connected error from
    /// SendToSimConnect.
    /// </summary>
    public void SendKeyBindReload()
    {
        if(IsConnected)
        {
            SendToSimConnect("KeyBindReload");
        }
    }

    /// <summary>
    /// NativeWebSocket queues incoming events, and the handlers set in ConnectToSimConnectWS run
    /// from this call on Unity's main thread, only while IsConnected.
    /// </summary>
    void Update()
    {
        if (websocketClient != null && IsConnected)
        {
            websocketClient.DispatchMessageQueue();
        }
    }
    /// <summary>
    /// Skipped entirely while QuitBlocked is set. Errors from releasing stands are swallowed so the
    /// socket close and the disconnect below still run.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (ApplicationQuitGuard.QuitBlocked) { return; }

        try
        {
            simConnectBindingWrapper?.TaltarexJetwayReleaseAllStands();
        }
        catch { }

        if (websocketClient != null && websocketClient.State == NativeWebSocket.WebSocketState.Open)
        {
            websocketClient.Close();
        }
        DisconnectToSimconnectDLL();
    }
}

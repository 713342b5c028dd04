using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

// This script is used to store the airline codes and callsigns in code as a ScriptableObject
// It is used to generate traffic with the correct airline codes and callsigns

[CreateAssetMenu(menuName = "TorriLio/Airline Codes Asset")]
public class AirlineCodes : ScriptableObject
{
    [Serializable]
    public struct CodeCallsign
    {
        public string icao;
        public string callsign;
        public string callsignPronunciation;
        public string trafficCallsign;
        public string trafficCallsignPronunciation;
        public bool isCargo;
        public bool isVa;
        public bool isVaCargo;
    }

    [field: SerializeField] public LiveryRegistrationOverrides RegistrationOverrides { get; private set; }

    [field: SerializeField] public List<CodeCallsign> CallsignData { get; private set; } = new List<CodeCallsign>();

    // Dictionary to store VA callsigns by icao code
    public Dictionary<string, string> CallsignsByIcao { get; private set; } = new Dictionary<string, string>();
    // Dictionary to store traffic callsigns by icao code
    public Dictionary<string, string> TrafficCallsignsByIcao { get; private set; } = new Dictionary<string, string>();
    // Dictionary to store callsign pronunciations by callsign
    public Dictionary<string, string> CallsignPronunciationsByCallsign { get; private set; } = new Dictionary<string, string>();
    // Dictionary to store cargo status by icao code
    public Dictionary<string, bool> CargoByIcao { get; private set; } = new Dictionary<string, bool>();
    // Dictionary to store VA cargo status by icao code
    public Dictionary<string, bool> VaCargoByIcao { get; private set; } = new Dictionary<string, bool>();

    public string ReturnCallsignByIcao(string icao, CommonData commonData)
    {

        // Ensure the ICAO code is not empty
        if (icao == "")
        {
            return "";
        }

        // Convert the ICAO code to uppercase
        icao = icao.ToUpper();

        // The VA preference selects which callsign set is searched; both sets share the same ICAO
        // keys.
        Dictionary<string, string> activeCallsigns = commonData.PreferVaAirlines.Value
            ? CallsignsByIcao
            : TrafficCallsignsByIcao;

        // Search the callsigns by ICAO dictionary for the ICAO code
        foreach (string key in activeCallsigns.Keys)
        {
            // Compares against upper-cased keys, so keys stored in mixed case still match, at the
            // cost of a linear scan.
            if (key.ToUpper() == icao)
            {
                return activeCallsigns[key];
            }
        }


        // If player aircraft's callsign, return aircraftType in playerdata
        if (commonData.PlayerData.aircraftType != "") // if player aircraft, return aircraftType
        {
            return commonData.PlayerData.aircraftType;
        }

        // If the ICAO code is not found, return an empty string
        return ""; // If aircraft not found

    }

    public string ReturnCallsignPronunciationByCallsign(string callsign)
    {
        // Ensure the callsign is not empty
        if (string.IsNullOrEmpty(callsign))
        {
            return "";
        }

        // Convert the callsign to uppercase
        callsign = callsign.ToUpper();

        // Search the callsign pronunciation by callsign dictionary for the callsign
        if (CallsignPronunciationsByCallsign.ContainsKey(callsign))
        {
            return CallsignPronunciationsByCallsign[callsign];
        }

        // If the callsign is not found, return the callsign itself
        return callsign;
    }

    // Computes whether an aircraft is a cargo operator from the FAA classification
    // stored in the airlines DB, with per-registration exclusion overrides applied
    // first (e.g. combi-operating airliners whose FAA operator record is "C").
    public bool ReturnIsCargoByIcao(string icao, string tailNumber)
    {
        // A per-registration override beats the airline data; Inherit falls through to the
        // airline's cargo flag.
        LiveryRegistrationOverrides.LiveryRegistrationOverride? registrationOverride = RegistrationOverrides.GetOverride(tailNumber, null);
        if (registrationOverride.HasValue
            && registrationOverride.Value.cargo != LiveryRegistrationOverrides.CargoOverride.Inherit)
        {
            return registrationOverride.Value.cargo == LiveryRegistrationOverrides.CargoOverride.IsCargo;
        }

        if (string.IsNullOrEmpty(icao))
        {
            return false;
        }

        // Unknown airlines are treated as passenger operators.
        if (CargoByIcao.TryGetValue(icao.ToUpper(), out bool isCargo))
        {
            return isCargo;
        }

        return false;
    }

    // Returns the traffic callsign for an ICAO, or empty string when unknown.
    public string ReturnTrafficCallsignByIcao(string icao, PlayerData playerData) {
        // A null ICAO throws here; callers must pass a non-null string.
        icao = icao.ToUpper();
        if (TrafficCallsignsByIcao.ContainsKey(icao)) {
            return TrafficCallsignsByIcao[icao];
        } else {
            return "";
        }
    }

    // Returns the operator-side ICAO for a schedule callsign (e.g. AAL1 -> AAL ->
    // American) so a coded leg can be attributed to the VA/airline the player is
    // actually flying with; empty when the callsign is unknown or is the player's
    // own registration.
    public string ReturnAirlineIcaoFromCallsign(string callsign, string registration, PlayerData playerData) {
        if (string.IsNullOrEmpty(callsign) || callsign.Length < 3) {
            return string.Empty;
        }

        // Player callsign, not an airline
        if (!string.IsNullOrEmpty(registration)
            && string.Equals(StringUtilities.NormalizeRegistration(callsign), StringUtilities.NormalizeRegistration(registration),
                System.StringComparison.OrdinalIgnoreCase)) {
            return string.Empty;
        }

        // The first three characters are taken as the airline code, e.g. "AAL123" gives "AAL".
        string icao = callsign.Substring(0, 3).ToUpper();
        if (string.IsNullOrEmpty(ReturnTrafficCallsignByIcao(icao, playerData))) {
            return string.Empty;
        }
        return icao;
    }

    // Computes whether a player-controlled aircraft is a cargo operator: when VA
    // airlines are preferred, the VA-specific cargo flag is used when present instead
    // of the base airline data, otherwise it falls back to the FAA classification.
    public bool ReturnPlayerIsCargoByIcao(string icao, string tailNumber, CommonData commonData)
    {
        // VaCargoByIcao only holds airlines with a VA callsign, so airlines without one fall back
        // to the base cargo flag even when VA is preferred.
        if (commonData.PreferVaAirlines.Value && !string.IsNullOrEmpty(icao)
            && VaCargoByIcao.TryGetValue(icao.ToUpper(), out bool vaIsCargo))
        {
            return vaIsCargo;
        }

        return ReturnIsCargoByIcao(icao, tailNumber);
    }

    // Initialize the dictionaries on Awake or OnValidate
    private void Awake() // needed for startsettings building dictionaries on load in build
    {
        BuildDictionary();
    }

    private void OnValidate()
    {
        BuildDictionary();
    }

    // Populate the dictionaries from the list
    private void BuildDictionary()
    {
        CallsignsByIcao.Clear();
        CallsignPronunciationsByCallsign.Clear();
        TrafficCallsignsByIcao.Clear();
        CargoByIcao.Clear();
        VaCargoByIcao.Clear();

        foreach (CodeCallsign callsignCode in CallsignData)
        {
            CallsignsByIcao[callsignCode.icao] = callsignCode.callsign;
            TrafficCallsignsByIcao[callsignCode.icao] = callsignCode.trafficCallsign;
            CargoByIcao[callsignCode.icao] = callsignCode.isCargo;
            // VA cargo status only exists where a VA callsign was written.
            if (callsignCode.isVa) {
                VaCargoByIcao[callsignCode.icao] = callsignCode.isVaCargo;
            }
            // Several airlines can share a callsign; the first pronunciation seen is kept, and
            // later ones are ignored.
            if (!CallsignPronunciationsByCallsign.ContainsKey(callsignCode.callsign.ToUpper()))
            {
                CallsignPronunciationsByCallsign.Add(callsignCode.callsign.ToUpper(), callsignCode.callsignPronunciation);
            }
            // When the traffic and VA callsigns are equal, only the VA pronunciation, added first,
            // is stored.
            if (!CallsignPronunciationsByCallsign.ContainsKey(callsignCode.trafficCallsign.ToUpper()))
            {
                CallsignPronunciationsByCallsign.Add(callsignCode.trafficCallsign.ToUpper(), callsignCode.trafficCallsignPronunciation);
            }

                
        }
    }

    // Editor helper to look up callsigns and pronunciations by ICAO code
    [SerializeField] private string searchCallsign;
    private void SearchCallsignByIcao()
    {
        if (CallsignsByIcao.ContainsKey(searchCallsign)) 
        {
            EventLogger.Log("[Airlines] Entry "+searchCallsign+" found:",false);
            // Throws KeyNotFoundException if the key is present in a different case, because the
            // pronunciation keys are upper-cased.
            EventLogger.Log("[Airlines] Traffic callsign "+ TrafficCallsignsByIcao[searchCallsign] + " pronounced "+CallsignPronunciationsByCallsign[TrafficCallsignsByIcao[searchCallsign].ToUpper()],false);
            EventLogger.Log("[Airlines] VA callsign "+ CallsignsByIcao[searchCallsign] + " pronounced "+CallsignPronunciationsByCallsign[CallsignsByIcao[searchCallsign].ToUpper()],false);
    }
        else
        {
            EventLogger.Log("[Airlines] Callsign " + searchCallsign + " not found", false);
        }
    }

    // Method to populate the codes from the json, to be called by the LoadDatabase method in startSettings.cs
    private void LoadAirlineDB()
    {
        CallsignData.Clear();
        List<FAAAirlineJson> jsonData = JsonConvert.DeserializeObject<List<FAAAirlineJson>>(File.ReadAllText(Constants.rawAirlinesPath));

        HashSet<string> animatedIcaos = new HashSet<string>();

        foreach (FAAAirlineJson airline in jsonData)
        {
            // Entries with neither callsign are dropped. A row whose callsign is empty but not
            // null is still kept, with an empty traffic callsign.
            if (airline.callsign != null || airline.va_callsign != null)
            {
                CodeCallsign callsignCode;
                callsignCode = default;
                bool hasVaCallsign = !string.IsNullOrEmpty(airline.va_callsign);
                bool hasVaPronunciation = !string.IsNullOrEmpty(airline.va_callsign_pronunciation);
                bool hasTrafficCallsign = !string.IsNullOrEmpty(airline.callsign);
                bool hasTrafficPronunciation = !string.IsNullOrEmpty(airline.callsign_pronunciation);

                callsignCode.icao = airline.icao;
                // Missing traffic callsigns borrow the VA callsign, so both dictionaries always
                // hold a value for every kept airline.
                callsignCode.trafficCallsign = hasTrafficCallsign
                    ? airline.callsign
                    : airline.va_callsign;
                callsignCode.trafficCallsignPronunciation = hasTrafficPronunciation
                    ? airline.callsign_pronunciation
                    : callsignCode.trafficCallsign;
                callsignCode.callsign = hasVaCallsign
                    ? airline.va_callsign
                    : callsignCode.trafficCallsign;
                // Pronunciation falls back in order: VA pronunciation, VA callsign text, traffic
                // pronunciation, traffic callsign text.
                if (hasVaPronunciation)
                {
                    callsignCode.callsignPronunciation = airline.va_callsign_pronunciation;
                }
                else if (hasVaCallsign)
                {
                    callsignCode.callsignPronunciation = callsignCode.callsign;
                }
                else if (hasTrafficPronunciation)
                {
                    callsignCode.callsignPronunciation = airline.callsign_pronunciation;
                }
                else
                {
                    callsignCode.callsignPronunciation = callsignCode.trafficCallsign;
                }
                callsignCode.isCargo = airline.type == "C";
                callsignCode.isVa = hasVaCallsign;
                // No VA-specific type -> identical to the base classification.
                callsignCode.isVaCargo = string.IsNullOrEmpty(airline.va_type)
                    ? callsignCode.isCargo
                    : airline.va_type == "C";
                animatedIcaos.Add(airline.icao);
                CallsignData.Add(callsignCode);
            }
        }
        BuildDictionary();
    }

    // Method to delete callsign and codes, to be called by the SyncDatasheets method in startSettings.cs
    private void ClearAirlineCodes()
    {
        // The lookup dictionaries are left filled until BuildDictionary runs again.
        CallsignData.Clear();
    }
}

// Raw DB entry for airlines
[Serializable]
public class FAAAirlineJson
{
    public string icao { get; set; }
    public string callsign { get; set; }
    public string callsign_pronunciation { get; set; }
    public string va_callsign { get; set; }
    public string  va_callsign_pronunciation { get; set; }
    public string type { get; set; }
    public string va_type { get; set; }
}

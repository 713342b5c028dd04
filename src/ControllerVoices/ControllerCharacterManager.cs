/*
 * Resolves a controller character for a position by trying three sources in order. It first looks
 * for an exact airport ICAO entry, then a sliced area-code match, then the accent index that
 * accentLookup gives for the coordinate, with fallbackCharacterSet as the last resort. The lookup
 * dictionaries are built in Awake, and the lookup answers onControllerVoiceRequest only while the
 * component is enabled. The chosen set does the random pick itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
    public class ControllerCharacterManager : MonoBehaviour
    {
        [SerializeField]
        private AccentLookup accentLookup;

        [SerializeField]
        private ControllerVoiceRequestEvent onControllerVoiceRequest;

        [SerializeField]
        private ControllerCharacterSet fallbackCharacterSet;

        [SerializeField]
        private string testAirportIcao;

        [SerializeField]
        private string testAreaCode;

        [SerializeField]
        private WorldCoordinate testCoord;

        [Space]
        [SerializeField]
        private List<ControllerSetByAirport> characterSetsByAirport = new();

        [SerializeField]
        private List<ControllerCharacterSet> characterSets = new();

        /// <summary>
        /// setsByIndex is keyed by each set's AccentIndex and setsByAreaCode by each entry in its
        /// AccentAreaCodes. Both are filled only at runtime.
        /// </summary>
        Dictionary<int, ControllerCharacterSet> setsByIndex = new();
        Dictionary<string, ControllerCharacterSet> setsByAreaCode = new();

        public ControllerCharacter ReturnCharacterByCodePosition(string areaCode, WorldCoordinate lookupCoord, string airportIcao)
        {
            // Try Airport ICAO first
            ControllerCharacter returnedCharacter;

            if (!string.IsNullOrEmpty(airportIcao))
            {
                // Airports are matched by exact string in list order, so the first entry with that
                // ICAO wins.
                foreach (var setByAirport in characterSetsByAirport)
                {
                    if (setByAirport.airportIcao != airportIcao)
                        continue;

                    returnedCharacter = setByAirport.controllerSet.ReturnRandomControllerCharacter(VoiceGender.Unspecified);
                    EventLogger.Log($"[VoiceMap] Returned character via Airport: {returnedCharacter.name}");
                    return returnedCharacter;
                }
            }

            // Slice area codes to compare to just first one or two
            if (!string.IsNullOrEmpty(areaCode))
            {
                // Codes starting with C, K, Y, T, U or Z are compared on their first character and
                // all others on two. For example, "KJFK" becomes "K" and "EGLL" becomes "EG", so
                // AccentAreaCodes keys must equal these slices to be found.
                int sliceIndex = 2;

                if (areaCode.StartsWith('C') ||
                    areaCode.StartsWith('K') ||
                    areaCode.StartsWith('Y') ||
                    areaCode.StartsWith('T') ||
                    areaCode.StartsWith('U') ||
                    areaCode.StartsWith('Z'))
                {
                    sliceIndex = 1;
                }

                string slicedAreaCode = areaCode.Substring(0, sliceIndex);

                if (setsByAreaCode.ContainsKey(slicedAreaCode))
                {
                    returnedCharacter = setsByAreaCode[slicedAreaCode].ReturnRandomControllerCharacter(VoiceGender.Unspecified);

                    // An area-code match that yields no character returns null at once instead of
                    // trying the coordinate lookup.
                    if (!returnedCharacter)
                        return null;

                    EventLogger.Log($"[VoiceMap] Returned character via Area Code: {returnedCharacter.name}");
                    return returnedCharacter;
                }
            }


            // Fallback to accent lookup by coordinate
            int indexFromVoiceMap = accentLookup.ReturnAccentIndexFromCoord(lookupCoord);

            // Reached when neither the airport nor the area code matched, including when both are
            // empty. An index with no registered set logs an error and uses fallbackCharacterSet,
            // or returns null if none is assigned.
            if (!setsByIndex.ContainsKey(indexFromVoiceMap))
            {
                EventLogger.LogError($"[VoiceMap] Accent index {indexFromVoiceMap} not found! Using fallback set.");

                if (!fallbackCharacterSet)
                    return null;

                return fallbackCharacterSet.ReturnRandomControllerCharacter(VoiceGender.Unspecified);
            }
                
            returnedCharacter = setsByIndex[indexFromVoiceMap].ReturnRandomControllerCharacter(VoiceGender.Unspecified);
            EventLogger.Log($"[VoiceMap] Returned character via Accent Map: {returnedCharacter.name}");
            return returnedCharacter;
        }
        
        /// <summary>
        /// Awake runs before OnEnable, so the dictionaries are filled before the request event can
        /// reach the lookup.
        /// </summary>
        void Awake()
        {
            CreateDictionary();
        }

        void OnEnable()
        {
            // Paired with the removal in OnDisable so that a disabled or destroyed manager stops
            // answering requests.
            onControllerVoiceRequest.OnEvent += ReturnCharacterByCodePosition;
        }

        void OnDisable()
        {
            onControllerVoiceRequest.OnEvent -= ReturnCharacterByCodePosition;
        }

        void CreateDictionary()
        {
            setsByIndex.Clear();

            EventLogger.Log("[VoiceMap] BUILDING CHARACTER DICTIONARY");

            // A null entry logs an error and returns, leaving every later set out of both
            // dictionaries.
            foreach (var controllerSet in characterSets)
            {
                if (controllerSet == null)
                {
                    EventLogger.LogError("NULL CHARACTER  SET FOUND");
                    return;
                }
                
                // A set whose AccentIndex is already taken is skipped entirely, area codes
                // included, and the first set listed keeps the index.
                if (setsByIndex.ContainsKey(controllerSet.AccentIndex))
                {
                    EventLogger.LogError($"DUPLICATE ACCENT INDEX FOUND! Area code: {controllerSet.AccentIndex} for Character Set: {controllerSet.name}");
                    continue;
                }

                setsByIndex.Add(controllerSet.AccentIndex, controllerSet);

                foreach (var areaCode in controllerSet.AccentAreaCodes)
                {

                    // A duplicate area code stays with the first set that claimed it.
                    if (setsByAreaCode.ContainsKey(areaCode))
                    {
                        EventLogger.LogError("DUPLICATE AREA CODE FOUND! Area code: " + areaCode + " for Character Set: " + controllerSet.name);
                        continue;
                    }

                    setsByAreaCode.Add(areaCode, controllerSet);
                }
            }
        }

        /// <summary>
        /// Runs the full lookup with the serialized test values.
        /// </summary>
        private void TestReturnController()
        {
            ReturnCharacterByCodePosition(testAreaCode, testCoord, testAirportIcao);
        }

        [System.Serializable]
        struct ControllerSetByAirport
        {
            public string airportIcao;
            public ControllerCharacterSet controllerSet;
        }
    }
}

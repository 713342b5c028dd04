/*
 * Keeps a serialized list of excluded airline ICAO codes, each with a note, and mirrors the codes
 * into an upper-cased set so lookups ignore case. The set is rebuilt from the list on Awake and
 * OnValidate. IsExcluded reads only the set, so list changes count only after a rebuild.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "TorriLio/Airline Exclusions Asset")]
public class AirlineExclusions : ScriptableObject
{
    [Serializable]
    public struct AirlineExclusion
    {
        public string icao;
        public string note;
    }

    [field: SerializeField] public List<AirlineExclusion> Exclusions { get; private set; } = new List<AirlineExclusion>();

    /// <summary>
    /// Upper-cased copy of Exclusions. Null or empty codes are skipped and duplicates collapse into
    /// one entry.
    /// </summary>
    private readonly HashSet<string> excludedIcaos = new HashSet<string>();

    // Case-insensitive lookup used by the schedule parked aircraft seeder.
    public bool IsExcluded(string icao)
    {
        if (string.IsNullOrEmpty(icao))
        {
            // A null or empty code is never reported as excluded.
            return false;
        }

        return excludedIcaos.Contains(icao.ToUpper());
    }

    private void BuildSet()
    {
        excludedIcaos.Clear();
        foreach (AirlineExclusion entry in Exclusions)
        {
            if (!string.IsNullOrEmpty(entry.icao))
            {
                excludedIcaos.Add(entry.icao.ToUpper());
            }
        }
    }

    [SerializeField] private string searchIcao;
    /// <summary>
    /// Editor helper that logs whether searchIcao would be excluded, using the same
    /// case-insensitive check.
    /// </summary>
    private void SearchByIcao()
    {
        if (IsExcluded(searchIcao))
        {
            EventLogger.Log("[Airlines] Airline " + searchIcao + " is EXCLUDED from schedule parked seeding.", false);
        }
        else
        {
            EventLogger.Log("[Airlines] Airline " + searchIcao + " is not excluded.", false);
        }
    }

    private void Awake()
    {
        BuildSet();
    }

    private void OnValidate()
    {
        BuildSet();
    }

}

using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// User-specified asset holding per-registration overrides for livery matching.
/// Lets the controller pin specific tails to a specific paint (operator) or to
/// a cargo/passenger classification, while still using FS-handler routes,
/// callsigns, and airline lookups.
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Livery Registration Overrides")]
public class LiveryRegistrationOverrides : ScriptableObject
{
    public enum CargoOverride
    {
        // No cargo override for this tail - use the route's natural cargo flag.
        Inherit = 0,
        // Force passenger rendering, even on cargo routes.
        NotCargo = 1,
        // Force cargo rendering, even on passenger routes.
        IsCargo = 2
    }

    [Serializable]
    public struct LiveryRegistrationOverride
    {
        // Normalized tail (uppercase, no dash). Required.
        public string registration;

        // Optional ICAO aircraft type filter (uppercase). Empty = applies to any type.
        public string icaoType;

        // Optional ICAO operator code that must appear in the candidate livery's
        // airline token. Empty = no operator pin.
        public string paintOperator;

        // Force cargo vs passenger livery selection.
        public CargoOverride cargo;

        // Free-text annotation, ignored by the matching pipeline.
        public string notes;
    }

    [field: SerializeField]
    public List<LiveryRegistrationOverride> OverrideData { get; private set; } = new();

    // Lazy-built lookup: normalized reg -> all overrides with that reg.
    // Multiple entries per reg are expected (different paints, different airframes).
    private Dictionary<string, List<LiveryRegistrationOverride>> overridesByNormReg;

    /// <summary>
    /// The lookup is built once and reset to null by LoadOverrides and ClearOverrides. Edits to
    /// OverrideData made elsewhere are not seen until it is reset.
    /// </summary>
    private void EnsureLookup()
    {
        if (overridesByNormReg != null) return;

        var lookup = new Dictionary<string, List<LiveryRegistrationOverride>>(OverrideData.Count);
        foreach (var o in OverrideData)
        {
            var norm = StringUtilities.NormalizeRegistration(o.registration);
            // Entries whose registration normalizes to empty can never match, so they are dropped.
            if (string.IsNullOrEmpty(norm)) continue;

            if (!lookup.TryGetValue(norm, out var bucket))
            {
                bucket = new List<LiveryRegistrationOverride>(1);
                lookup[norm] = bucket;
            }
            bucket.Add(o);
        }

        overridesByNormReg = lookup;
    }

    /// <summary>
    /// Returns the override matching the (registration, optional ICAO type) pair, or null.
    /// Match preference:
    ///   1) exact registration + matching icaoType
    ///   2) exact registration with no icaoType filter (any type)
    /// </summary>
    public LiveryRegistrationOverride? GetOverride(string registration, string icaoType)
    {
        if (string.IsNullOrEmpty(registration)) return null;
        EnsureLookup();

        var norm = StringUtilities.NormalizeRegistration(registration);
        if (string.IsNullOrEmpty(norm)) return null;
        if (!overridesByNormReg.TryGetValue(norm, out var bucket)) return null;

        LiveryRegistrationOverride? typeSpecific = null;
        LiveryRegistrationOverride? typeless = null;

        for (int i = 0; i < bucket.Count; i++)
        {
            var o = bucket[i];

            // Typeless entries are remembered and the scan continues, because a type-specific
            // match takes priority. When several typeless entries exist, the last one is kept.
            if (string.IsNullOrEmpty(o.icaoType))
            {
                typeless = o;
                continue;
            }

            // A type-specific entry is only usable when a type is supplied. Otherwise only a
            // typeless override can be returned.
            if (!string.IsNullOrEmpty(icaoType)
                && string.Equals(o.icaoType, icaoType, System.StringComparison.OrdinalIgnoreCase))
            {
                typeSpecific = o;
                break;
            }
        }

        return typeSpecific ?? typeless;
    }

    private void LoadOverrides()
    {
        OverrideData.Clear();
        overridesByNormReg = null;

        // A missing file throws here. Null JSON ("null") is handled below.
        string json = File.ReadAllText(Constants.rawLiveryRegOverridesPath);

        List<LiveryRegistrationOverrideRaw> items =
            JsonConvert.DeserializeObject<List<LiveryRegistrationOverrideRaw>>(json);

        if (items == null)
        {
            EventLogger.Log("[LiveryOverrides] Failed to parse livery_reg_overrides.json - nothing loaded", isDebug: true);
            return;
        }

        foreach (var item in items)
        {
            OverrideData.Add(new LiveryRegistrationOverride
            {
                registration = StringUtilities.NormalizeRegistration(item.registration),
                icaoType     = string.IsNullOrEmpty(item.icaotype) ? "" : item.icaotype.ToUpperInvariant(),
                paintOperator = string.IsNullOrEmpty(item.paintOperator) ? "" : item.paintOperator.ToUpperInvariant(),
                cargo        = item.cargo.HasValue ? (item.cargo.Value ? CargoOverride.IsCargo : CargoOverride.NotCargo) : CargoOverride.Inherit,
                notes        = item.notes ?? ""
            });
        }

        EventLogger.Log($"[LiveryOverrides] Loaded {OverrideData.Count} registration override(s)", isDebug: true);
    }

    private void ClearOverrides()
    {
        OverrideData.Clear();
        overridesByNormReg = null;
    }
}

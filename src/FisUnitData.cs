using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Radio-service (LARS/FISO) unit registry, plus the in-range and tunable subsets
/// refreshed by <see cref="FisRangeManager"/>.
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Fis Unit Data Asset")]
public class FisUnitData : ScriptableObject
{
    /// <summary>
    /// Both subsets hold references to FisUnits entries and are overwritten wholesale on each set
    /// call.
    /// </summary>
    private readonly List<FisUnit> inRangeUnits = new List<FisUnit>();

    // Units whose frequency can be tuned, bound and labelled even when the aircraft
    // is outside the service coverage.
    private readonly List<FisUnit> tunableUnits = new List<FisUnit>();

    /// <summary>
    /// Keeps data serialized under the old LarsUnits property name after the rename.
    /// </summary>
    [field: FormerlySerializedAs("<LarsUnits>k__BackingField")]
    [field: SerializeField]
    public List<FisUnit> FisUnits { get; private set; } = new List<FisUnit>();

    /// <summary>Units currently covering the player aircraft, refreshed by <see cref="FisRangeManager"/>.</summary>
    public IReadOnlyList<FisUnit> InRangeUnits => inRangeUnits;

    /// <summary>
    /// Copies the list contents, so the caller may keep reusing its own list; null leaves the set
    /// empty.
    /// </summary>
    public void SetInRangeUnits(List<FisUnit> units)
    {
        inRangeUnits.Clear();
        if (units != null) inRangeUnits.AddRange(units);
    }

    /// <summary>Units whose tuned frequency the player may bind and which are labelled.</summary>
    public void SetTunableUnits(List<FisUnit> units)
    {
        tunableUnits.Clear();
        if (units != null) tunableUnits.AddRange(units);
    }

    /// <summary>
    /// In-range unit tuned to <paramref name="frequency"/> ("XXX.XXX"), or false
    /// when no in-range unit uses that frequency.
    /// </summary>
    public bool TryGetInRangeUnitByFrequency(string frequency, out FisUnit unit)
    {
        return TryGetUnitByFrequency(inRangeUnits, frequency, out unit);
    }

    /// <summary>Unit tuned to <paramref name="frequency"/> within tune range (the bindable set).</summary>
    public bool TryGetTunableUnitByFrequency(string frequency, out FisUnit unit)
    {
        return TryGetUnitByFrequency(tunableUnits, frequency, out unit);
    }

    /// <summary>
    /// An exact string match always wins over channel equivalence, even when an equivalent unit
    /// comes earlier in the list.
    /// </summary>
    private static bool TryGetUnitByFrequency(List<FisUnit> units, string frequency, out FisUnit unit)
    {
        unit = null;
        if (string.IsNullOrEmpty(frequency)) return false;

        // Pass 1 - exact match on the trimmed frequency string.
        string trimmed = StringUtilities.TrimFrequency(frequency);
        foreach (FisUnit candidate in units)
        {
            if (candidate == null || string.IsNullOrEmpty(candidate.frequency)) continue;
            if (StringUtilities.TrimFrequency(candidate.frequency) != trimmed) continue;
            unit = candidate;
            return true;
        }

        // Pass 2 - 25 kHz / 8.33 kHz channel equivalence.
        foreach (FisUnit candidate in units)
        {
            if (candidate == null || string.IsNullOrEmpty(candidate.frequency)) continue;
            // Candidates are compared with the trimmed input; a match is logged because it is
            // inexact.
            if (!FrequencyChannel.AreEquivalent(candidate.frequency, trimmed)) continue;
            EventLogger.Log($"[Comms] Tuned {trimmed} matched LARS {candidate.radioCallsign} " +
                            $"{candidate.frequency} via 25/8.33 channel equivalence", true);
            unit = candidate;
            return true;
        }

        return false;
    }
}

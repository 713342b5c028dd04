using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Recomputes <see cref="FisUnitData.InRangeUnits"/> and the tunable set from the player
/// aircraft on a coarse interval (the coverage circles are 25-60nm, so per-frame work
/// would be pointless).
/// </summary>
public class FisRangeManager : MonoBehaviour
{
    [SerializeField]
    private CommonData commonData;

    /// <summary>
    /// At the default 5 seconds a sweep runs at most once per interval, however high the frame
    /// rate.
    /// </summary>
    [Tooltip("Seconds between in-range recomputations. Coverage circles are 25-60nm wide, " +
             "so a coarse scan cycle is ample and keeps per-frame cost at zero.")]
    [SerializeField]
    private float scanIntervalSeconds = 5f;

    /// <summary>
    /// At the default 200nm a unit with 30nm coverage is tunable out to 200nm, while one with more
    /// than 200nm coverage keeps its own radius.
    /// </summary>
    [Tooltip("Radio-physics tune range (nm): a unit is TUNABLE (bindable/labelled) within " +
             "max(coverage, this) of its position, while SERVICE semantics keep the real " +
             "coverage circle. Lets a pilot tune and call a unit well before its area.")]
    [SerializeField]
    private float tuneRangeNm = 200f;

    /// <summary>
    /// Scratch lists are reused every scan to avoid allocation; FisUnitData copies their contents,
    /// so clearing them later does not touch the published sets.
    /// </summary>
    private readonly List<FisUnit> scratch = new List<FisUnit>();
    private readonly List<FisUnit> tunableScratch = new List<FisUnit>();
    private float lastScanTime = -999f;

    private void RebuildInRangeSet()
    {
        FisUnitData data = commonData.FisUnitData;
        if (data == null) return;

        scratch.Clear();
        tunableScratch.Clear();

        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        // No player yet or a non-VFR flight: nothing is in range.
        if (player == null || !player.AircraftStateFlags.isVfr)
        {
            // Both sets are published empty so that units from a previous VFR flight do not
            // linger.
            data.SetInRangeUnits(scratch);
            data.SetTunableUnits(tunableScratch);
            return;
        }

        WorldCoordinate playerCoordinate = player.WorldPosition.worldCoord;
        float playerAltitudeFt = player.AircraftData.Altitude;

        foreach (FisUnit unit in data.FisUnits)
        {
            if (unit == null) continue;

            // A unit is tunable within the larger of its coverage and the tune range,
            // regardless of altitude; service coverage below keeps the real volume.
            float distanceNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                playerCoordinate, unit.Position);
            // Tunability is decided before the altitude check, so an aircraft above a unit's
            // vertical limit can still tune it.
            if (distanceNm <= Mathf.Max(unit.coverageRadiusNm, tuneRangeNm))
                tunableScratch.Add(unit);

            // Altitude floor first - above it the aircraft is clear of the radar volume
            // regardless of horizontal position, so skip the polygon test entirely.
            if (playerAltitudeFt > unit.verticalLimitFt) continue;

            // Polygon units ignore the coverage radius; circle units reuse the distance already
            // computed.
            bool inHorizontal = unit.HasChartBoundary
                ? unit.ContainsPoint(playerCoordinate)
                : distanceNm <= unit.coverageRadiusNm;
            if (!inHorizontal) continue;

            scratch.Add(unit);
        }

        data.SetInRangeUnits(scratch);
        data.SetTunableUnits(tunableScratch);
    }

    private void Update()
    {
        // Starting lastScanTime at -999 makes the first Update scan at once.
        if (Time.time - lastScanTime < scanIntervalSeconds) return;
        lastScanTime = Time.time;
        RebuildInRangeSet();
    }
}

/*
 * Keeps circular taxi blockers around an airport and reports whether a point falls inside one, so
 * an aircraft can check a position before taxiing into it. Each blocker is held in two places: a
 * flat list that collision queries scan, and a per-aircraft index used to skip an aircraft's own
 * blockers and to clear them together, so the add and remove paths update both. Blockers locked to
 * the player never block the player. The periodic Update pass moves them onto the player
 * aircraft's position, or drops them from the flat list once the player is not at the airport.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

public class AirportTaxiManager : MonoBehaviour
{
    [SerializeField] AirportInstance airportInstance;
    [SerializeField] CommonData commonData;

    [SerializeField] bool drawTaxiBlockers = true;
    /// <summary>
    /// Update skips its pass while fewer than this many seconds have passed since
    /// updateCycleStartTime.
    /// </summary>
    [SerializeField] float updateDutyCycleSeconds = 1;
    float updateCycleStartTime;
    private List<TaxiBlocker> taxiBlockers = new List<TaxiBlocker>();
    public ReadOnlyCollection<TaxiBlocker> TaxiBlockers
    {
        // The wrapper is over the live list rather than a copy, so callers see later additions and
        // removals but cannot change the list through it.
        get { return new ReadOnlyCollection<TaxiBlocker>(taxiBlockers); }
    }

    /// <summary>
    /// Each list holds the same instances as taxiBlockers, so the reference lookups in
    /// DetectCollision and the removals match entries in both collections.
    /// </summary>
    private Dictionary<Aircraft, List<TaxiBlocker>> blockersByAircraft = new Dictionary<Aircraft, List<TaxiBlocker>>();

    public void AddTaxiBlocker(Aircraft blockingAircraft, Vector3 blockerPos, bool lockToPlayer, float blockerRadius = 5)
    {
        // Wraps the scene position with commonData.PlayerData into a WorldPosition, then hands off
        // to the WorldPosition overload.
        WorldPosition trueBlockerPos = new WorldPosition(blockerPos, commonData.PlayerData);
        AddTaxiBlocker(blockingAircraft, trueBlockerPos, lockToPlayer, blockerRadius);
    }

    public void AddTaxiBlocker(Aircraft blockingAircraft, WorldPosition blockerPos, bool lockToPlayer, float blockerRadius = 5)
    {
        var newBlocker = new TaxiBlocker(blockingAircraft, blockerPos, lockToPlayer, blockerRadius);
        taxiBlockers.Add(newBlocker);
        // An aircraft's first blocker creates its list and later ones are appended, so one
        // aircraft can own several blockers.
        if (blockersByAircraft.ContainsKey(blockingAircraft))
            blockersByAircraft[blockingAircraft].Add(newBlocker);
        else
            blockersByAircraft.Add(blockingAircraft, new List<TaxiBlocker>() { newBlocker });
    }

    /// <summary>
    /// Scans in insertion order and returns the first matching blocker, so when circles overlap the
    /// earliest added one is reported; returns (false, null) when none contains queryPos.
    /// </summary>
    public (bool, TaxiBlocker) DetectCollision(Aircraft aircraft, Vector3 queryPos)
    {
        for (int i = 0; i < taxiBlockers.Count; i++)
        {
            // aircraft is the player and the blocker is locked so it should not block player, skip this blocker
            if (aircraft.IsPlayer && taxiBlockers[i].lockBlockerToPlayer)
                continue;

            // Check if this blocker belongs to the querying aircraft
            // if it does, skip this blocker
            if (blockersByAircraft.ContainsKey(aircraft))
            {
                if (blockersByAircraft[aircraft].Contains(taxiBlockers[i]))
                    continue;
            }

            // With radius 5, a point 4 units away is blocked but one exactly 5 units away is not,
            // because the test is strictly less than.
            if (taxiBlockers[i].ReturnPositionBlocked(queryPos))
            {
                return (true, taxiBlockers[i]);
            }
        }

        return (false, null);
    }

    public bool DetectCollisionSingleBlocker(Vector3 queryPos, TaxiBlocker queryBlocker)
    {
        // A blocker no longer in the manager reports no collision, even though its own circle
        // would still contain the point.
        if (!taxiBlockers.Contains(queryBlocker))
            return false;

        if (queryBlocker.ReturnPositionBlocked(queryPos))
            return true;

        return false;
    }

    /// <summary>
    /// Checks if a taxi blocker is still active.
    /// </summary>
    /// <param name="queryBlocker">The blocker to check if still exists.</param>
    /// <returns>True if the blocker is still active/exists, false if it has been removed.</returns>
    public bool ReturnBlockerExists(TaxiBlocker queryBlocker)
    {
        return taxiBlockers.Contains(queryBlocker);
    }

    public void ClearTaxiBlockers(Aircraft targetAircraft)
    {
        if (!blockersByAircraft.ContainsKey(targetAircraft))
            return;

        // The per-aircraft list is only read here; the whole entry is dropped from the index after
        // the loop.
        foreach (TaxiBlocker taxiBlocker in blockersByAircraft[targetAircraft])
        {
            taxiBlockers.Remove(taxiBlocker);
        }

        blockersByAircraft.Remove(targetAircraft);
    }

    public void RemoveTaxiBlocker(Aircraft aircraft, TaxiBlocker blocker)
    {
        taxiBlockers.Remove(blocker);
        if (!blockersByAircraft.ContainsKey(aircraft))
            return;

        blockersByAircraft[aircraft].Remove(blocker);
        if (blockersByAircraft[aircraft].Count == 0)
            blockersByAircraft.Remove(aircraft);
    }

    /// <summary>
    /// Returns the index's own list rather than a copy, so changes the caller makes alter the
    /// manager's index; returns null when the aircraft owns no blockers.
    /// </summary>
    public List<TaxiBlocker> ReturnBlockersForAircraft(Aircraft aircraft)
    {
        if (blockersByAircraft.TryGetValue(aircraft, out var blockers))
            return blockers;
        return null;
    }

    public void ClearNonTrackingTaxiBlockers(Aircraft targetAircraft)
    {
        if (!blockersByAircraft.ContainsKey(targetAircraft))
            return;

        var blockerList = blockersByAircraft[targetAircraft];
        // Iterate backwards to safely remove items
        for (int i = blockerList.Count - 1; i >= 0; i--)
        {
            // Player-locked blockers stay in both collections, and only the others are removed
            // from each.
            if (!blockerList[i].lockBlockerToPlayer)
            {
                taxiBlockers.Remove(blockerList[i]);
                blockerList.RemoveAt(i);
            }
        }

        // Remove the key entirely if all blockers were non-tracking
        if (blockerList.Count == 0)
            blockersByAircraft.Remove(targetAircraft);
    }

    private void Start()
    {
        updateCycleStartTime = Time.time;
    }

    private void Update()
    {
        // re-position taxi blockers that are locked to the player
        if (Time.time - updateCycleStartTime < updateDutyCycleSeconds)
            return;

        // iterate backwards to safely remove items
        for (int i = taxiBlockers.Count - 1; i >= 0; i--)
        {
            TaxiBlocker taxiBlocker = taxiBlockers[i];
            // Only player-locked blockers are touched; every other blocker keeps the position it
            // was created with.
            if (taxiBlocker.lockBlockerToPlayer)
            {
                // remove taxi blockers that are locked to player if they are not at the airport
                if (!airportInstance.PlayerAtAirport)
                    taxiBlockers.Remove(taxiBlocker);
                else
                    taxiBlocker.blockerPos = airportInstance.PlayerAircraftRef.WorldPosition;
            }
        }
    }

    /// <summary>
    /// A circle of radius blockerRadius around blockerPos, recorded against the aircraft that
    /// placed it.
    /// </summary>
    public class TaxiBlocker
    {
        public Aircraft blockingAircraft;
        public WorldPosition blockerPos;
        public float blockerRadius;
        public bool lockBlockerToPlayer;

        public TaxiBlocker(Aircraft blockingAircraft, WorldPosition blockerPos, bool lockBlockerToPlayer, float blockerRadius)
        {
            this.blockingAircraft = blockingAircraft;
            this.blockerPos = blockerPos;
            this.blockerRadius = blockerRadius;
            this.lockBlockerToPlayer = lockBlockerToPlayer;
        }

        public bool ReturnPositionBlocked(Vector3 queryPos)
        {
            // Uses full 3D distance, so a height difference counts toward the radius.
            return Vector3.Distance(queryPos, blockerPos.Position) < blockerRadius;
        }
    }
}

/*
 * Holds one loaded Airport at runtime, together with the per-airport controllers wired in the
 * inspector. SyncAirport links the Airport and this component to each other and computes a world
 * position, and SyncControllers passes the airport to every IAirportController on the same
 * GameObject. The component also tracks which aircraft are registered at the airport, which of
 * them is the player, and their taxi blockers. It carries an ATIS ready flag with a timestamp.
 * Every 5 s, Update tries, at most once successfully, to replace the field elevation with the
 * measured ground altitude of the player or of another on-ground sim aircraft.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

public class AirportInstance : MonoBehaviour
{
    [field: SerializeField] public Pathing.AirportPathing Pathing { get; private set; }
    [field: SerializeField] public AirportAtisController AtisController { get; private set; }
    [field: SerializeField] public AirportGateController GateController { get; private set; }
    [field: SerializeField] public TaxiReservationSystem ReservationSystem { get; private set; }
    [field: SerializeField] public AirportRunwayController RunwayController { get; private set; }
    [field: SerializeField] public AirportTaxiManager TaxiManager { get; private set; }
    [field: SerializeField] public Pathing.AirportVisualizer AirportVisualizer { get; private set; }
    [field: SerializeField] public CircuitManager CircuitManager { get; private set; }
    [field: SerializeField] public IntersectionManager IntersectionManager { get; private set; }
    [field: SerializeField] public TrafficAI.SimInjector simInjector { get; private set; }
    [field: SerializeField] public StringEvent OnRequestStaticAIAircraft { get; private set; }
    [field: SerializeField] public StringEvent OnRequestGroundAIAircraft { get; private set; }

    [SerializeField] private CommonData commonData;
    [SerializeField] private List<Aircraft> aircraftAtAirport = new List<Aircraft>();
    /// <summary>
    /// Stays -1 until SetAirportDataObjectId is called.
    /// </summary>
    public int AirportDataObjectID { get; private set; } = -1;
    public CommonData CommonData
    {
        get
        {
            return commonData;
        }
    }

    public ReadOnlyCollection<Aircraft> AircraftAtAirport
    {
        get
        {
            if (aircraftAtAirport.Count > 0)
            {
                // The getter removes null entries from the underlying list as a side effect, then
                // returns a read-only wrapper over that live list, not a snapshot.
                aircraftAtAirport.RemoveAll(item => item == null);
            }
            return new ReadOnlyCollection<Aircraft>(aircraftAtAirport);
        }
    }
    public bool PlayerAtAirport
    {
        get
        {
            // True only between a player aircraft's RegisterAircraft and its UnregisterAircraft.
            return PlayerAircraftRef != null;
        }
    }
    public Aircraft PlayerAircraftRef { get; private set; }
    public WorldPosition WorldPos { get; private set; } = null;
    public bool NewAtisReady { get; private set; }
    private bool ElevationUpdateComplete = false;
    public float NewAtisTimestamp { get; private set; }
    public Airport Airport { get; private set; } = null;
    private const float dutyCycle = 5.0f;
    private float cycleTimer = 0.0f;
    private ControllerVoices.ControllerCharacter _atisCharacter;
    public ControllerVoices.ControllerCharacter AtisCharacter
    {
        get
        {
            // Resolved lazily on first access, which requires SyncAirport to have set Airport. If
            // the voice request returns null, it is asked again on the next access.
            if (_atisCharacter == null)
            {
                WorldCoordinate airportCoordinate = new WorldCoordinate(this.Airport.latitude, this.Airport.longitude);
                _atisCharacter = commonData.OnControllerVoiceRequest.Invoke(this.Airport.areaCode, airportCoordinate, this.Airport.icaoId);
            }
            return _atisCharacter;
        }
    }
    /// <summary>
    /// An ATIS counts as relevant for 60 s after SetNewAtisReady.
    /// </summary>
    private const float atisRelevancyDuration = 60f; // seconds

    public void SyncAirport(Airport airport)
    {
        this.Airport = airport;
        // The back-reference lets code holding the Airport reach this instance; WorldPos is built
        // from the airport's coordinates and the player data.
        airport.airportInstance = this;

        WorldCoordinate airportCoordinate = new WorldCoordinate(airport.latitude, airport.longitude);
        WorldPos = new WorldPosition(airportCoordinate, commonData.PlayerData);
    }

    public void SyncControllers(Airport airport)
    {
        // Sync every IAirportController component on this object
        IAirportController[] controllers = GetComponents<IAirportController>();

        foreach (var controller in controllers)
        {
            controller.SyncAirport(airport, this);
        }
    }

    public bool RegisterAircraft(Aircraft aircraft)
    {
        // Duplicates are rejected, so each aircraft is in the list at most once.
        if (aircraftAtAirport.Contains(aircraft))
        {
            return false; // Aircraft already registered
        }
        aircraftAtAirport.Add(aircraft);
        if (aircraft is PlayerAircraft)
        {
            PlayerAircraftRef = aircraft;
            // A player aircraft becomes PlayerAircraftRef and gets a taxi blocker at its current
            // position.
            TaxiManager.AddTaxiBlocker(aircraft, aircraft.WorldPosition.Position, true, 3f);
        }
        return true;
    }
    public void UnregisterAircraft(Aircraft aircraft)
    {
        // Taxi blockers are cleared even for an aircraft that was never registered, before the
        // early return below.
        TaxiManager.ClearTaxiBlockers(aircraft);
        if (!aircraftAtAirport.Contains(aircraft))
        {
            return;
        }
        if (aircraft is PlayerAircraft)
        {
            PlayerAircraftRef = null;
        }
        // Runway and circuit state are cleaned up before the aircraft leaves the list.
        RunwayController.CleanupOnAircraftRemoval(aircraft);
        CircuitManager.UnregisterCircuitAircraft(aircraft);
        aircraftAtAirport.Remove(aircraft);
    }

    public void DestroyInstance()
    {
        // First, unregister all aircraft to clean up references
        foreach (var aircraft in new List<Aircraft>(aircraftAtAirport))
        {
            if (!aircraft.IsPlayer)
            {
                UnregisterAircraft(aircraft);
                aircraft.Remove(true);
            }
        }
        Destroy(gameObject);
    }

    public void SetNewAtisReady()
    {
        NewAtisReady = true;
        NewAtisTimestamp = Time.time;
    }
    public void SetAirportDataObjectId(int objectId)
    {
        AirportDataObjectID = objectId;
    }

    public bool ReturnAtisRelevant()
    {
        // Calculate the time difference between the current time and the time when the ATIS was generated
        float timeDifference = Time.time - NewAtisTimestamp;

        // Return true if the time difference is less than the relevancy duration, otherwise return false
        return timeDifference < atisRelevancyDuration;
    }

    public void ConsumeAtisReady()
    {
        NewAtisReady = false;
    }
    public List<Aircraft> ReturnAircraftWaitingToCrossTargetRunway(string runwayId, float waitDurationThreshold)
    {
        // Selects aircraft holding short of a hold-short whose runway path includes runwayId, and
        // that have waited at least the threshold. An aircraft is left out only when its assigned
        // runway is runwayId and its final taxi point targets this same hold-short.
        return aircraftAtAirport.FindAll(x => x.AircraftStateFlags.isWaitingRunwayHoldShort &&
                    x.AircraftStateFlags.runwayHoldShort != null &&
                    x.AircraftStateFlags.runwayHoldShort.RunwayPathContainsIdentifier(runwayId) &&
                    x.AircraftStateFlags.waitingRunwayCrossingTime >= waitDurationThreshold &&
                    (x.AircraftStateFlags.assignedRunway != runwayId ||
                     x.AircraftStateFlags.finalTaxiPoint == null ||
                     x.AircraftStateFlags.finalTaxiPoint.RunwayHoldShortTarget != x.AircraftStateFlags.runwayHoldShort));
    }

    public void TriggerAirportInstanceDataUpdate()
    {
        if (!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
        {
            return;
        }

        // After one successful correction, the check never runs again.
        if (ElevationUpdateComplete) return;

        // Example: groundAltitude 12.2 ceils to 13; with elevationFeet 10, the elevation becomes
        // 13 and the update event fires. If the player's value equals the current elevation,
        // nothing is set and the other-aircraft check below still runs.
        if (PlayerAtAirport && PlayerAircraftRef.AircraftData.IsOnGround && Mathf.Ceil(commonData.PlayerData.groundAltitude) > 0
        && Mathf.Ceil(commonData.PlayerData.groundAltitude) != this.Airport.elevationFeet)
        {
            this.Airport.elevationFeet = (int)Mathf.Ceil(commonData.PlayerData.groundAltitude);
            commonData.OnAirportElevationUpdate.Invoke(this.Airport.icaoId, (int)Mathf.Ceil(commonData.PlayerData.groundAltitude));
            ElevationUpdateComplete = true;
            return;
        }

        // Only the first registered aircraft that is in the sim, on the ground and above altitude
        // 0 is considered.
        Aircraft aircraft = aircraftAtAirport.Find(x => x.AircraftData.InSim && x.AircraftData.IsOnGround && x.AircraftData.GroundAltitude > 0);
        if (aircraft == null) return;

        int calculatedElevation = (int)Mathf.Ceil(aircraft.AircraftData.GroundAltitude);

        // A matching value leaves ElevationUpdateComplete false, so the check repeats on later
        // cycles.
        if (calculatedElevation > 0 && calculatedElevation != this.Airport.elevationFeet)
        {
            this.Airport.elevationFeet = calculatedElevation;
            commonData.OnAirportElevationUpdate.Invoke(this.Airport.icaoId, calculatedElevation);
            ElevationUpdateComplete = true;
        }
    }

    private void Update()
    {
        // cycleTimer starts at 0, so the first update runs once Time.time reaches 5, and later
        // ones run at least 5 s apart.
        if (Time.time - cycleTimer < dutyCycle)
        {
            return;
        }
        cycleTimer = Time.time;
        TriggerAirportInstanceDataUpdate();
    }
}

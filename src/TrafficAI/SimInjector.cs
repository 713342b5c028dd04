/*
 * Bridges the traffic AI and the flight simulator through the SimConnect binding wrapper held by
 * the ServerCommunicator singleton. Each frame, Update pumps sim dispatch. At most once per 0.1 s
 * it copies the player aircraft's state into PlayerData and resolves pending spawns. Each inject
 * method reserves a request id from a 1000-slot pool shared by aircraft, objects, tugs and
 * markers, records a definition, sends the injection and queues a pending request. Update polls
 * each pending id until the sim reports an object id, then runs type-specific setup and callbacks
 * and releases the id. Most other methods forward per-object commands, preferring an aircraft's
 * NativeAnim where present, and convert altitudes between barometric and true using the player's
 * baro datum offset.
 */
using System;
using System.Collections.Generic;
using Debugging.Performance;
using Unity.Profiling;
using UnityEngine;
using ATC;

namespace TrafficAI {
    /// <summary>
    /// Provides Unity interface for AircraftInjector
    /// </summary>
    public class SimInjector : MonoBehaviour {
        /// <summary>
        /// Shared player state: GetPlayerAircraftData writes it every duty cycle, and both altitude
        /// conversions read the baro datum offset from it; it must be assigned before Update first
        /// runs.
        /// </summary>
        [SerializeField] private PlayerData playerData;
        
        // Duty-cycling state for this component's Update() body.
        private const float dutyCycleIntervalMax = 0.1f;
        /// <summary>
        /// Update skips its heavy pass while less than this many seconds have passed since
        /// dutyCycleTimer; after each pass it is reset to dutyCycleIntervalMax.
        /// </summary>
        private float dutyCycleInterval = 0.1f;
        /// <summary>
        /// Time.time of the last full pass. It starts at 0, so the first full pass happens once
        /// Time.time reaches 0.1; a frame at 0.05 only pumps dispatch.
        /// </summary>
        private float dutyCycleTimer;

        // The player's effective baro datum is blended in smoothly across a band centred
        // on the transition altitude to avoid a visual jump in climbing aircraft.
        private const float baroBlendHalfBandFeet = 1000f;

        /// <summary>
        /// Struct to hold metadata for spawning an Aircraft GameObject upon registration with SimConnect
        /// </summary>
        private struct AircraftSpawnRequest {
            /// <summary>
            /// Pool id from GetAvailableRequestIdFromPool, in 1..1000; Update passes it to
            /// GetRegisteredObjectId and uses it to find the matching definition.
            /// </summary>
            public int requestId;
            public Aircraft aircraft;
            /// <summary>
            /// Invoked once, after the spawned aircraft has its sim id and initial setup, and
            /// before the request is removed from the pending list.
            /// </summary>
            public Action<Aircraft> onSpawnCallback;

            public AircraftSpawnRequest(int requestId, Aircraft aircraft, Action<Aircraft> onSpawnCallback) {
                this.requestId = requestId;
                this.aircraft = aircraft;
                this.onSpawnCallback = onSpawnCallback;
            }
        }
        // Holding spot until SimConnect gets back to us
        private List<AircraftSpawnRequest> pendingAircraftSpawnRequests = new List<AircraftSpawnRequest>();

        /// <summary>
        /// Pending object spawn: the AirportInstance is given the sim object id when it resolves,
        /// and then the callback runs.
        /// </summary>
        private struct ObjectSpawnRequest {
            public int requestId;
            public AirportInstance airportInstance;
            public Action<AirportInstance> onSpawnCallback;

            public ObjectSpawnRequest(int requestId, AirportInstance airportInstance, Action<AirportInstance> onSpawnCallback) {
                this.requestId = requestId;
                this.airportInstance = airportInstance;
                this.onSpawnCallback = onSpawnCallback;
            }
        }
        // Holding spot until SimConnect gets back to us
        private List<ObjectSpawnRequest> pendingObjectSpawnRequests = new List<ObjectSpawnRequest>();

        /// <summary>
        /// Pending tug spawn: it has no callback, because the controller itself receives the sim
        /// object id through UpdateTugObjectId.
        /// </summary>
        private struct TugSpawnRequest {
            public int requestId;
            public PushbackTugController tugController;

            public TugSpawnRequest(int requestId, PushbackTugController tugController) {
                this.requestId = requestId;
                this.tugController = tugController;
            }
        }
        // Holding spot until SimConnect gets back to us
        private List<TugSpawnRequest> pendingTugSpawnRequests = new List<TugSpawnRequest>();

        /// <summary>
        /// Pending marker spawn: no game object is attached, so the callback receives only the raw
        /// sim object id.
        /// </summary>
        private struct MarkerSpawnRequest {
            public int requestId;
            public Action<int> onSpawnCallback;

            public MarkerSpawnRequest(int requestId, Action<int> onSpawnCallback) {
                this.requestId = requestId;
                this.onSpawnCallback = onSpawnCallback;
            }
        }
        // Holding spot until SimConnect gets back to us
        private List<MarkerSpawnRequest> pendingMarkerSpawnRequests = new List<MarkerSpawnRequest>();

        /// <summary>
        /// Slot i set to true means request id i+1 is in use. All four request kinds share this
        /// pool, so at most 1000 injections can be outstanding at once. An id is freed only when
        /// Update resolves its spawn or drops an orphaned or undefined entry.
        /// </summary>
        private bool[] requestIdPool = new bool[1000];

        /// <summary>
        /// Definitions of aircraft whose injection is still awaiting a sim object id; Update
        /// removes each one when its request resolves, so the list holds only in-flight injections.
        /// </summary>
        public List<SimAircraftDefinition> simAircrafts = new List<SimAircraftDefinition>();

        /// <summary>
        /// Same role as simAircrafts for airport objects, looked up by request id when
        /// GetRegisteredObjectId reports a result.
        /// </summary>
        public List<SimObjectDefinition> simObjects = new List<SimObjectDefinition>();

        /// <summary>
        /// Tug definitions, kept apart from simObjects so each pending loop in Update searches only
        /// its own kind.
        /// </summary>
        public List<SimObjectDefinition> tugObjects = new List<SimObjectDefinition>();

        /// <summary>
        /// Marker definitions; the marker loop reads the stored latitude, longitude and heading
        /// back from these to place the marker.
        /// </summary>
        public List<SimObjectDefinition> markerObjects = new List<SimObjectDefinition>();

        /// <summary>
        /// Linear scan for the lowest free slot, which it marks taken; it returns the slot index
        /// plus one so ids start at 1 (for example, a free slot 0 yields id 1). When all 1000 slots
        /// are taken it returns -1, which every inject method treats as failure.
        /// </summary>
        int GetAvailableRequestIdFromPool()
        {
            for (int i = 0; i < requestIdPool.Length; i++)
            {
                if (!requestIdPool[i])
                {
                    requestIdPool[i] = true;
                    return i + 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Inverse of the allocator: id 5 clears slot 4. Ids outside 1..1000, such as the -1
        /// failure value or 0, are ignored and leave the pool unchanged.
        /// </summary>
        void RestoreRequestId(int requestId)
        {
            if (requestId < 1 || requestId > requestIdPool.Length) return;
            requestIdPool[requestId - 1] = false;
        }

        /// <summary>
        /// List.Find returns null when nothing matches, and Update relies on that null to leave a
        /// request pending. This lookup and the ones below compare request ids, not sim object ids.
        /// </summary>
        public SimAircraftDefinition FindAircraftByRequestId(int requestId)
        {
            return simAircrafts.Find(
                delegate (SimAircraftDefinition aSimAircraft) {
                    return aSimAircraft.requestId == requestId;
                }
            );
        }

        public SimObjectDefinition FindObjectByRequestId(int requestId)
        {
            return simObjects.Find(
                delegate (SimObjectDefinition aSimObject) {
                    return aSimObject.requestId == requestId;
                }
            );
        }

        public SimObjectDefinition FindTugByRequestId(int requestId)
        {
            return tugObjects.Find(
                delegate (SimObjectDefinition aTugObject) {
                    return aTugObject.requestId == requestId;
                }
            );
        }

        /// <summary>
        /// When no definition matches, Find yields null and the Remove call finds nothing to drop,
        /// so the list is unchanged; with duplicate request ids, only the first match is removed.
        /// </summary>
        public void RemoveAircraftDefinitionByRequestId(int requestId)
        {
            simAircrafts.Remove(
                simAircrafts.Find(
                    delegate (SimAircraftDefinition aSimAircraft) {
                        return aSimAircraft.requestId == requestId;
                    }
                )
            );
        }

        public void RemoveObjectDefinitionByRequestId(int requestId)
        {
            simObjects.Remove(
                simObjects.Find(
                    delegate (SimObjectDefinition aSimObject) {
                        return aSimObject.requestId == requestId;
                    }
                )
            );
        }

        public void RemoveTugDefinitionByRequestId(int requestId)
        {
            tugObjects.Remove(
                tugObjects.Find(
                    delegate (SimObjectDefinition aTugObject) {
                        return aTugObject.requestId == requestId;
                    }
                )
            );
        }

        public SimObjectDefinition FindMarkerByRequestId(int requestId)
        {
            return markerObjects.Find(
                delegate (SimObjectDefinition aMarker) {
                    return aMarker.requestId == requestId;
                }
            );
        }

        public void RemoveMarkerDefinitionByRequestId(int requestId)
        {
            markerObjects.Remove(
                markerObjects.Find(
                    delegate (SimObjectDefinition aMarker) {
                        return aMarker.requestId == requestId;
                    }
                )
            );
        }

        /// <summary>
        /// Pumps the wrapper's message dispatch; Update calls it on every frame before the
        /// duty-cycle gate, so dispatch runs at frame rate even when the heavier work is skipped.
        /// It does nothing until the direct connection is initialized.
        /// </summary>
        public void GetNextDispatch() {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return;
            }

            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetNextDispatch();
        }

        /// <summary>
        /// Takes one snapshot of the player aircraft from the wrapper and copies it field by field
        /// into PlayerData, firing aircraft callbacks only for radio fields that changed since the
        /// previous snapshot.
        /// </summary>
        public void GetPlayerAircraftData() {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return;
            }

            PlayerAircraftData data = Singleton<ServerCommunicator>.main.simConnectBindingWrapper.PlayerAircraftData();

            playerData.playerLatitude = data.latitude;
            playerData.playerLongitude = data.longitude;

            playerData.altitude = (float)data.altitude; // altitude is the simconnect altitude_indicated (pilot context aware data), we are more interested in raw true and pressure altitudes
            playerData.pressureAltitude = (float)data.altitude_pressure;
            playerData.trueAltitude = (float)data.altitude_true;
            // Placed after both altitude assignments, so any use of them inside PlayerData sees
            // this snapshot's values rather than the previous cycle's.
            playerData.TickBaroDatumOffset();

            playerData.trueHeading = (float)data.heading;
            playerData.magneticHeading = (float)data.heading_magnetic;

            playerData.SetComm1Double(data.com1);
            playerData.SetComm2Double(data.com2);
            
            playerData.comm1Vol = data.com1vol;
            playerData.comm2Vol = data.com2vol;

            // A status of 0 counts as on. The tune call fires only when the on state flips: going
            // from status 1 to 0 sets comm1On true and calls TryTuneFrequency once, instead of on
            // every 0.1 s cycle.
            if(playerData.comm1On != (data.com1status == 0)) {
                playerData.comm1On = data.com1status == 0;
                if(playerData.playerAircraft)
                    playerData.playerAircraft.TryTuneFrequency(playerData.comm1Value);
            }

            // Edge-triggered the same way as COM1; a change in COM2 power re-notifies the aircraft
            // with the current COM2 frequency.
            if(playerData.comm2On != (data.com2status == 0)) {
                playerData.comm2On = data.com2status == 0;
                if(playerData.playerAircraft)
                    playerData.playerAircraft.OnComm2FrequencyChanged(playerData.comm2Value);
            }

            // Transmit flags are copied every cycle with no change handling, unlike the on and
            // receive flags around them.
            playerData.comm1Transmit = data.com1transmit != 0;
            playerData.comm2Transmit = data.com2transmit != 0;

            // Receive flags are edge-triggered: a flip on COM1 calls OnComm1ReceiveChanged, while
            // a flip on COM2 reuses OnComm2FrequencyChanged with the current COM2 value.
            if(playerData.comm1Receive != (data.com1receive != 0)) {
                playerData.comm1Receive = data.com1receive != 0;
                if(playerData.playerAircraft)
                    playerData.playerAircraft.OnComm1ReceiveChanged();
            }
            if(playerData.comm2Receive != (data.com2receive != 0)) {
                playerData.comm2Receive = data.com2receive != 0;
                if(playerData.playerAircraft)
                    playerData.playerAircraft.OnComm2FrequencyChanged(playerData.comm2Value);
            }

            // Only states above 1 count as on, so transponder states 0 and 1 both give
            // transponderOn false.
            playerData.transponderOn = data.xpndr_state > 1;
            playerData.transponderIdent = data.xpndr_ident != 0;

            // The integer casts truncate toward zero: an airspeed of 142.9 is stored as 142.
            playerData.airspeedKnots = (int)data.airspeed;
            playerData.groundVelocity = (int)data.groundspeed;
            playerData.groundAltitude = (int)data.groundaltitude;

            playerData.ambientWindDirection = (float)data.wind_direction;
            playerData.ambientWindVelocity = (float)data.wind_velocity;

            playerData.simZuluSecondsOfDay = data.zulu_time;
            playerData.simDayOfWeekNum = data.day_of_week;
            playerData.simDayOfYearNum = data.day_of_year;

            // Camera values 11 through 17 mark the sim as inactive; any value at or below 10 or at
            // or above 18 marks it active.
            playerData.simIsActive = data.camera <= 10 || data.camera >= 18;

            playerData.timeOfDay = StringUtilities.MapDaySecondsToTimeOfDay(data.local_time);
            playerData.simLocalSecondsOfDay = data.local_time;

            // Engines count as running if engine 1 or engine 2 reports exactly 1; no other engine
            // is consulted.
            playerData.isOnGround = data.on_ground == 1;
            playerData.areEnginesRunning = data.engine_1_on == 1 || data.engine_2_on == 1;

            // Compute if the sim's clock is within 24 hours of now. Falls to false initially
            // and once csl-injector reports an unparsed wall-clock value (-1).
            long nowSeconds = (long)(DateTime.UtcNow - new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // nowSeconds counts seconds since 0001-01-01 UTC, and the offset is that count minus
            // the sim's absolute time. The window [-2, 86402) allows two seconds of slack beyond a
            // 0 to 24 hour lag. A sim clock one hour behind gives 3600 and true; a clock five
            // seconds ahead gives -5 and false.
            float simZuluOffsetSeconds = nowSeconds - data.absolute_time;
            playerData.simWith24HoursOfNow = simZuluOffsetSeconds >= -2f && simZuluOffsetSeconds < 86402f;
            // The offset is stored truncated toward zero, so 3600.7 becomes 3600.
            playerData.simZuluOffsetSeconds = (int)simZuluOffsetSeconds;

            int transponderValue = (int)data.xpndr;
            // D4 left-pads to four digits: a transponder value of 700 becomes "0700", and 1200
            // stays "1200".
            playerData.transponderValue = transponderValue.ToString("D4");

            // A one-shot capture: the flag is cleared right after copying, so the assigned squawk
            // takes the sim transponder code once per request, not every cycle.
            if(playerData.captureTransponderAsAssigned && playerData.playerAircraft != null)
            {
                playerData.playerAircraft.AircraftStateFlags.assignedSquawk = playerData.transponderValue;
                playerData.captureTransponderAsAssigned = false;
            }

            if(playerData.playerAircraft != null)
            {
                AircraftPerformance.AircraftPerformanceData playerPerfData = playerData.playerAircraft.AircraftPerformanceData;
                // SimConnect's WingSpan variable is spelled out in feet, but its filled from the sim cfgs, which can have a wide variety of units
                // Its semantics here mirror the player FAC's sim_radius, which csl-injector reports converted to meters
                playerPerfData.simRadius = data.wing_span / 2.0f;
                // The updated performance data is handed back through the setter after simRadius
                // changes; a wing span of 36 gives a simRadius of 18.
                playerData.playerAircraft.SetAircraftPerformanceData(playerPerfData);
            }
        }

        /// <summary>
        /// Returns a default AircraftIdentityData when the direct connection is not initialized, so
        /// callers receive an empty value rather than an exception.
        /// </summary>
        public AircraftIdentityData GetPlayerAircraftIdentity()
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return new AircraftIdentityData();
            }

            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetAircraftIdentity();
        }

        /// <summary>
        /// A default SimObjectData is returned when the connection is not initialized.
        /// </summary>
        public SimObjectData GetTrafficData(int objectId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return new SimObjectData();
            }

            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetTrafficData(objectId);
        }

        /// <summary>
        /// -1 is the not-connected result, which callers need to tell apart from a real ground
        /// altitude.
        /// </summary>
        public double GetObjectGroundAlt(int objectId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }

            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetGroundAlt(objectId);
        }

        /// <summary>
        /// Left-pads with zeros to four characters: "42" gives "0042". For input of four or more
        /// characters, paddingNeeded is zero or negative, so the loop never runs and the input
        /// comes back unchanged.
        /// </summary>
        string PadTransponderCode(string xpndr)
        {
            int paddingNeeded = 4 - xpndr.Length;

            string padding = "";

            for (int i = 0; i < paddingNeeded; i++)
            {
                padding += "0";
            }

            padding = padding + xpndr;

            return padding;
        }

        /// <summary>
        /// Registers an AIController as asking to be spawned with the simulator
        /// 
        /// If AircraftInjector is set, this begins injection immediately
        /// </summary>
        public bool TryInjectAircraftFromFeeder(Aircraft aircraft, bool is2024, Action<Aircraft> callback)
        {
            // The definition carries the true altitude from ReturnTrueAltitudeForInjection rather
            // than the raw barometric altitude. The livery is set only on the 2024 path; otherwise
            // it is an empty string.
            SimAircraftDefinition definition = new SimAircraftDefinition();
            definition.IsOnGround(aircraft.AircraftData.IsOnGround)
                .WithLatitude(aircraft.WorldPosition.worldCoord.latitude)
                .WithLongitude(aircraft.WorldPosition.worldCoord.longitude)
                .WithAltitude(
                    ReturnTrueAltitudeForInjection(
                        aircraft,
                        aircraft.AircraftData.Altitude
                    )
                )
                .WithAircraftType(aircraft.AircraftData.TrafficTitle)
                .WithLivery(is2024 ? aircraft.AircraftData.TrafficLivery : "")
                .WithHeading(aircraft.AircraftData.HeadingTrue)
                .WithTailNumber(aircraft.AircraftData.TailNumber)
                .WithBank(aircraft.AircraftData.Roll)
                .WithPitch(aircraft.AircraftData.Pitch)
                ;

            // The id is reserved only after the definition is built. On failure, the logged
            // requestId and simId are still the definition's defaults, nothing is added to any
            // list, and the caller gets false.
            int availableRequestId = GetAvailableRequestIdFromPool();
            if (availableRequestId < 0) {
                OnFailureToInjectAircraft(definition);
                return false;
            }

            definition.externalId = aircraft.AircraftData.TrafficExternalId;
            definition.requestId = availableRequestId;

            // The definition is stored before the injection call so that Update can find it by
            // request id whenever the registration resolves.
            simAircrafts.Add(definition);

            // The 2024 call is used only when a livery is present; is2024 with an empty livery
            // falls back to the plain InjectAircraft call.
            if(is2024 && !string.IsNullOrEmpty(definition.livery))
            {
                Singleton<ServerCommunicator>.main.simConnectBindingWrapper.InjectAircraft2024(availableRequestId, definition);
            }
            else
            {
                Singleton<ServerCommunicator>.main.simConnectBindingWrapper.InjectAircraft(availableRequestId, definition);
            }

            // Queued for Update to poll; the aircraft, callback and id travel together until
            // GetRegisteredObjectId returns a nonzero object id.
            pendingAircraftSpawnRequests.Add(new(availableRequestId, aircraft, callback));

            // Marked as injecting until Update resolves the spawn and clears this flag alongside
            // setting InSim.
            aircraft.AircraftData.SetInjectingSim(true);

            return true;
        }

        void OnFailureToInjectAircraft(SimAircraftDefinition aircraftDefinition)
        {
            EventLogger.Log(
                string.Format("[Traffic] Failed to inject AI Aircraft. RequestID: {0}, ObjectID: {1}", aircraftDefinition.requestId, aircraftDefinition.simId),
                false
            );
        }

        /// <summary>
        /// The removal is sent only for a positive sim id with an initialized connection, and it is
        /// logged. The method returns true on every path, including when nothing was sent.
        /// </summary>
        public bool RemoveAircraft(int simId)
        {
            if (simId > 0 && Singleton<ServerCommunicator>.main != null && Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
            {
                Singleton<ServerCommunicator>.main.simConnectBindingWrapper.RemoveAircraft(simId);

                EventLogger.Log(
                    string.Format("[Traffic] Removing object id: {0}", simId),
                    false);
            }

            return true;
        }

        /// <summary>
        /// Same reserve, record, inject and queue sequence as the aircraft path, without altitude,
        /// attitude or livery; the AirportInstance receives the sim id when Update resolves it.
        /// </summary>
        public bool TryInjectObject(string objectName, string externalId, double latitude, double longitude, float heading, AirportInstance airportInstance, Action<AirportInstance> callback)
        {
            SimObjectDefinition definition = new SimObjectDefinition();
            definition.WithLatitude(latitude)
                .WithLongitude(longitude)
                .WithHeading(heading)
                .WithObjectftType(objectName)
                ;

            int availableRequestId = GetAvailableRequestIdFromPool();
            if (availableRequestId < 0) {
                OnFailureToInjectObject(definition);
                return false;
            }

            definition.externalId = externalId;
            definition.requestId = availableRequestId;
            
            simObjects.Add(definition);

            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.InjectObject(availableRequestId, definition);
            
            pendingObjectSpawnRequests.Add(new(availableRequestId, airportInstance, callback));

            return true;
        }

        /// <summary>
        /// Same sequence as TryInjectObject, but into tugObjects. On resolution, Update gives the
        /// controller its sim id and switches engine 1 off.
        /// </summary>
        public bool TryInjectTug(string tugModel, string externalId, double latitude, double longitude, float heading, PushbackTugController tugController)
        {
            SimObjectDefinition definition = new SimObjectDefinition();
            definition.WithLatitude(latitude)
                .WithLongitude(longitude)
                .WithHeading(heading)
                .WithObjectftType(tugModel)
                ;

            int availableRequestId = GetAvailableRequestIdFromPool();
            if (availableRequestId < 0) {
                OnFailureToInjectObject(definition);
                return false;
            }
            
            definition.requestId = availableRequestId;
            definition.externalId = externalId;

            tugObjects.Add(definition);

            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.InjectObject(availableRequestId, definition);
            
            pendingTugSpawnRequests.Add(new(availableRequestId, tugController));

            return true;
        }

        /// <summary>
        /// This path checks the connection before reserving an id and returns false when it is
        /// unavailable. Markers carry no external id.
        /// </summary>
        public bool TryInjectMarker(string objectName, double latitude, double longitude, float heading, Action<int> onSpawnCallback)
        {
            if (Singleton<ServerCommunicator>.main == null || !Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
            {
                return false;
            }

            SimObjectDefinition definition = new SimObjectDefinition();
            definition.WithLatitude(latitude)
                .WithLongitude(longitude)
                .WithHeading(heading)
                .WithObjectftType(objectName)
                ;

            int availableRequestId = GetAvailableRequestIdFromPool();
            if (availableRequestId < 0) {
                OnFailureToInjectObject(definition);
                return false;
            }

            definition.requestId = availableRequestId;

            markerObjects.Add(definition);

            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.InjectObject(availableRequestId, definition);

            pendingMarkerSpawnRequests.Add(new(availableRequestId, onSpawnCallback));

            return true;
        }

        void OnFailureToInjectObject(SimObjectDefinition objectDefinition)
        {
            EventLogger.Log(
                string.Format("[Traffic] Failed to inject AI Aircraft. RequestID: {0}, ObjectID: {1}", objectDefinition.requestId, objectDefinition.simId),
                false
            );
        }

        /// <summary>
        /// Guarded like RemoveAircraft and sends the same wrapper removal call; it also returns
        /// true on every path.
        /// </summary>
        public bool RemoveObject(int simId)
        {
            if (simId > 0 && Singleton<ServerCommunicator>.main != null && Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
            {
                Singleton<ServerCommunicator>.main.simConnectBindingWrapper.RemoveAircraft(simId);

                EventLogger.Log(
                    string.Format("[Traffic] Removing object id: {0}", simId),
                    false);
            }

            return true;
        }

        /// <summary>
        /// Returns whatever status the wrapper's UpdateXPNDR produces for that sim object.
        /// </summary>
        public int UpdateTransponder(int simId, string code, bool transponderOn)
        {
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.UpdateXPNDR(simId, code, transponderOn);
        }

        /// <summary>
        /// -1 means not connected; otherwise the wrapper's result is passed through.
        /// </summary>
        public int SetTrafficCallsign(int simId, string callsign)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetTrafficCallsign(simId, callsign);
        }

        public int UpdateAircraftBeaconLights(int simId, bool state)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetBeaconLights(simId, state);
        }

        /// <summary>
        /// Overload pattern shared by the light, spoiler and flap methods: a null aircraft gives
        /// -1. An aircraft with NativeAnim is animated locally and returns 0 without any sim call.
        /// Otherwise the sim-id overload runs with the aircraft's SimObjectId.
        /// </summary>
        public int UpdateAircraftBeaconLights(Aircraft aircraft, bool state)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetBeaconLight(state);
                return 0;
            }
            return UpdateAircraftBeaconLights(aircraft.AircraftData.SimObjectId, state);
        }

        public int UpdateAircraftLandingLights(int simId, bool state)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetLandingLights(simId, state);
        }

        /// <summary>
        /// Same overload pattern as the beacon lights: a NativeAnim aircraft sets its landing light
        /// locally and returns 0.
        /// </summary>
        public int UpdateAircraftLandingLights(Aircraft aircraft, bool state)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetLandingLight(state);
                return 0;
            }
            return UpdateAircraftLandingLights(aircraft.AircraftData.SimObjectId, state);
        }

        public int UpdateAircraftTaxiLights(int simId, bool state)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetTaxiLights(simId, state);
        }

        /// <summary>
        /// Same overload pattern for taxi lights.
        /// </summary>
        public int UpdateAircraftTaxiLights(Aircraft aircraft, bool state)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetTaxiLight(state);
                return 0;
            }
            return UpdateAircraftTaxiLights(aircraft.AircraftData.SimObjectId, state);
        }

        public int UpdateAircraftNavLights(int simId, bool state)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetNavLights(simId, state);
        }

        /// <summary>
        /// Same overload pattern for nav lights.
        /// </summary>
        public int UpdateAircraftNavLights(Aircraft aircraft, bool state)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetNavLight(state);
                return 0;
            }
            return UpdateAircraftNavLights(aircraft.AircraftData.SimObjectId, state);
        }

        public int UpdateAircraftStrobeLights(int simId, bool state)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetStrobeLights(simId, state);
        }

        /// <summary>
        /// Same overload pattern for strobe lights.
        /// </summary>
        public int UpdateAircraftStrobeLights(Aircraft aircraft, bool state)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetStrobeLight(state);
                return 0;
            }
            return UpdateAircraftStrobeLights(aircraft.AircraftData.SimObjectId, state);
        }

        /// <summary>
        /// Toggles the sim's altitude freeze for the object; Update enables it on every resolved
        /// aircraft spawn.
        /// </summary>
        public int UpdateFreezeState(int simId, bool state)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetFreezeAIAltitude(simId, state);
        }

        public int UpdateFreezeAttitudeState(int simId, bool state)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetFreezeAIAttitude(simId, state);
        }
        
        /// <summary>
        /// The taxi lights are switched off first, and their result is discarded; only the gear-up
        /// result is returned.
        /// </summary>
        public int AircraftGearUp(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetTaxiLights(simId, false);
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetGearUp(simId);
        }
        
        /// <summary>
        /// Forwards an explicit altitude for the object; it returns -1 when not connected.
        /// </summary>
        public int AircraftForceAlt(int simId, double alt)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.ForceAltitude(simId, alt);
        }
        
        public int AircraftForcePitch(int simId, double pitch)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.ForcePitch(simId, pitch);
        }
        
        /// <summary>
        /// Update uses this on ground spawns, and AircraftToInitialState uses it for aircraft
        /// already in the sim.
        /// </summary>
        public int AircraftForceGearDown(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.ForceGearDown(simId);
        }
        
        public int AircraftGearDown(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetGearDown(simId);
        }
        
        /// <summary>
        /// Each throttle method sends one fixed preset, 10, 40, 90 or 100, chosen by the method
        /// rather than passed as a value.
        /// </summary>
        public int AircraftThrottle10(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetThrottle10(simId);
        }
        
        public int AircraftThrottle100(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetThrottle100(simId);
        }
        
        public int AircraftThrottle90(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetThrottle90(simId);
        }
        
        public int AircraftThrottle40(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetThrottle40(simId);
        }
        
        public int AircraftSpoilersOn(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetSpoilersOn(simId);
        }

        /// <summary>
        /// A NativeAnim aircraft gets a spoiler target of 100 locally; others get the sim command.
        /// </summary>
        public int AircraftSpoilersOn(Aircraft aircraft)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetSpoilersTarget(100f);
                return 0;
            }
            return AircraftSpoilersOn(aircraft.AircraftData.SimObjectId);
        }

        public int AircraftSpoilersOff(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetSpoilersOff(simId);
        }

        public int AircraftSpoilersOff(Aircraft aircraft)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetSpoilersTarget(0f);
                // Also retract reverser: disengaging spoilers implies disengaging reverser.
                aircraft.NativeAnim.SetReverserActive(false);
                return 0;
            }
            return AircraftSpoilersOff(aircraft.AircraftData.SimObjectId);
        }
        
        public int AircraftFlapsSet(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetFlaps(simId);
        }

        /// <summary>
        /// Flaps map to a NativeAnim target of 100 when set and 0 when retracted, mirroring the
        /// spoiler pair.
        /// </summary>
        public int AircraftFlapsSet(Aircraft aircraft)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetFlapsTarget(100f);
                return 0;
            }
            return AircraftFlapsSet(aircraft.AircraftData.SimObjectId);
        }
        
        public int AircraftFlapsRetract(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.RetractFlaps(simId);
        }

        public int AircraftFlapsRetract(Aircraft aircraft)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetFlapsTarget(0f);
                return 0;
            }
            return AircraftFlapsRetract(aircraft.AircraftData.SimObjectId);
        }
        
        public int AircraftReversersOn(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetReversersOn(simId);
        }

        /// <summary>
        /// Unlike the other overloads, the NativeAnim branch also sends the sim command, so both
        /// branches return the wrapper's result.
        /// </summary>
        public int AircraftReversersOn(Aircraft aircraft)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetReverserActive(true);
                return AircraftReversersOn(aircraft.AircraftData.SimObjectId);
            }
            return AircraftReversersOn(aircraft.AircraftData.SimObjectId);
        }

        /// <summary>
        /// Only a NativeAnim aircraft is affected; there is no sim command on either branch, and a
        /// non-null aircraft always gets 0.
        /// </summary>
        public int AircraftReversersOff(Aircraft aircraft)
        {
            if (aircraft == null) return -1;
            if (aircraft.NativeAnim != null) {
                aircraft.NativeAnim.SetReverserActive(false);
                return 0;
            }
            return 0;
        }

        public int AircraftEnginesStart(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetEngineStart(simId);
        }
        
        public int AircraftEnginesShutdown(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetEngineShutdown(simId);
        }

        /// <summary>
        /// Switches one numbered engine on or off; Update uses this with engine 1 to stop a freshly
        /// spawned tug.
        /// </summary>
        public int AircraftEngineStateChange(int simId, int engineNumber, bool state)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetEngineState(simId, engineNumber, state);
        }

        /// <summary>
        /// Stops engines 1 through 4 in order; only engine 4's result is returned, and the first
        /// three are discarded.
        /// </summary>
        public int AircraftEnginesAllStop(int simId)
        {
            if(!Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
			{
                return -1;
            }
            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetEngineState(simId, 1, false);
            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetEngineState(simId, 2, false);
            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetEngineState(simId, 3, false);
            return Singleton<ServerCommunicator>.main.simConnectBindingWrapper.SetEngineState(simId, 4, false);
        }

        /// <summary>
        /// Snaps native engines off where present, then issues the per-engine stop
        /// through SetEngineState.
        /// </summary>
        public int AircraftEnginesAllStop(Aircraft aircraft)
        {
            // A null aircraft gives -1 before anything else is touched.
            if (aircraft == null) return -1;
            int simId = aircraft.AircraftData.SimObjectId;
            // NativeAnim engines are snapped off and ticked with a zero time step through the
            // wrapper; the per-engine sim stop below then runs in either case.
            if (aircraft.NativeAnim != null &&
                Singleton<ServerCommunicator>.main.simConnectBindingWrapper != null) {
                aircraft.NativeAnim.SnapAllOff();
                aircraft.NativeAnim.Tick(0f, simId, Singleton<ServerCommunicator>.main.simConnectBindingWrapper);
            }
            return AircraftEnginesAllStop(simId);
        }
        
        /// <summary>
        /// Sends 601 flight-control updates in one synchronous loop. Yaw steps by 2: down to -100
        /// by i=49, up to +100 by 149, back to 0 by 199. Pitch repeats this over 200–399 and roll
        /// over 400–599, and i=600 zeroes all three. It returns 1 on every call.
        /// </summary>
        public int TriggerControlCheck(int simId)
        {
            float deflectionPitch = 0.0f;
            float deflectionRoll = 0.0f;
            float deflectionYaw = 0.0f;
            
            for (int i = 0; i <= 600; i++)
            {
                if (i < 50)
                {
                    deflectionYaw -= 2;
                }
                else if (i >= 50 && i < 150)
                {
                    deflectionYaw += 2;
                }
                else if (i >= 150 && i < 200)
                {
                    deflectionYaw -= 2;
                }
                else if (i >= 200 && i < 250)
                {
                    deflectionPitch -= 2;
                }
                else if (i >= 250 && i < 350)
                {
                    deflectionPitch += 2;
                }
                else if (i >= 350 && i < 400)
                {
                    deflectionPitch -= 2;
                }
                else if (i >= 400 && i < 450)
                {
                    deflectionRoll -= 2;
                }
                else if (i >= 450 && i < 550)
                {
                    deflectionRoll += 2;
                }
                else if (i >= 550 && i < 600)
                {
                    deflectionRoll -= 2;
                }
                else
                {
                    deflectionPitch = 0;
                    deflectionRoll = 0;
                    deflectionYaw = 0;
                }

                Singleton<ServerCommunicator>.main.simConnectBindingWrapper.UpdateFlightControls(simId, deflectionRoll, deflectionPitch, deflectionYaw);
            }

            return 1;
        }

        /// <summary>
        /// 
        /// OLD OFF STATE LOGIC - no time of day asignment, legacy, just off state
        /// 
        /// </summary>
        public void AircraftToInitialState(Aircraft aircraft)
        {
            // Sim commands are sent only while the aircraft is in the sim, but the primary light
            // flag is cleared either way.
            if(aircraft.AircraftData.InSim)
            {
                AircraftEnginesAllStop(aircraft);
                AircraftForceGearDown(aircraft.AircraftData.SimObjectId);
            }
            
            aircraft.AircraftData.SetIsPrimaryLightOn(false);
        }

        /// <summary>
        /// 
        /// OLD PARKED STATE LOGIC - this is for actual parking situations, lights off
        /// 
        /// </summary>
        public void AircraftToLandedParkState(Aircraft aircraft)
        {
            // Each light is turned off through its aircraft overload, so NativeAnim aircraft are
            // handled locally before the engines are stopped.
            if(aircraft.AircraftData.InSim)
            {
                UpdateAircraftTaxiLights(aircraft, false);

                UpdateAircraftBeaconLights(aircraft, false);

                UpdateAircraftNavLights(aircraft, false);

                UpdateAircraftStrobeLights(aircraft, false);

                UpdateAircraftLandingLights(aircraft, false);

                AircraftEnginesAllStop(aircraft);
            }

            aircraft.AircraftData.SetIsPrimaryLightOn(false);
        }

        /// <summary>
        /// 
        /// This is when we get a taxi clearance. For this behavior, turn on taxi light.
        /// 
        /// </summary>
        public void AircraftToTaxiState(Aircraft aircraft)
        {
            if(aircraft.AircraftData.InSim)
            {
                // Goes through the injector referenced by the aircraft's data, not necessarily
                // this instance.
                aircraft.AircraftData.TrafficInjector.UpdateAircraftTaxiLights(aircraft, true);
            }
        }

        /// <summary>
        /// 
        /// This is when the aircraft is getting pushed back at gate. Turn on beacons and nav light.
        /// 
        /// </summary>
        public void AircraftToPushbackState(Aircraft aircraft)
        {
            if(aircraft.AircraftData.InSim)
            {
                // Beacon and nav lights come on together through the aircraft's own injector.
                aircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(aircraft, true);
                aircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(aircraft, true);
            }
        }

        public void AircraftToLineUpState(Aircraft aircraft)
        {
            // The landing light flag is set even when the aircraft is not in the sim; only the sim
            // commands depend on InSim.
            aircraft.AircraftData.SetIsLandingLightOn(true);

            if(aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft, true);
                aircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(aircraft, true);
            }
        }

        public void AircraftToClearanceState(Aircraft aircraft)
        {
            if(aircraft.AircraftData.InSim)
            {
                // Only the nav light is switched on here, leaving the other lights as they were.
                aircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(aircraft, true);
            }
        }

        /// <summary>
        /// Converts a traffic aircraft's barometric altitude to the true altitude fed
        /// to the simulator. When traffic baro datum correction is enabled, the player's
        /// baro datum offset is blended in across a band around the transition altitude;
        /// otherwise the barometric altitude is used as is.
        /// </summary>
        public float ReturnTrueAltitudeForInjection(Aircraft aircraft, float baroAltitudeFeet)
        {
            // Any missing link in the null-conditional chain counts as disabled, and the
            // barometric altitude is returned unchanged.
            if(!(aircraft.CommonData?.VersionMaster?.BuildVersion?.EnableTrafficBaroDatumCorrection ?? false)) {
                return baroAltitudeFeet;
            }

            float transitionAltitudeFeet = ReturnTransitionAltitudeFeet(aircraft);
            // The blend ramps linearly from 0 at transition minus 1000 ft to 1 at transition plus
            // 1000 ft. With an 18000 ft transition, 17000 gives 0, 18000 gives 0.5, and 19000 or
            // above gives 1. With an offset of 300 at 18500 ft, the blend is 0.75, so 18725 is
            // returned.
            float blend = Mathf.Clamp01(
                (baroAltitudeFeet - (transitionAltitudeFeet - baroBlendHalfBandFeet)) / (baroBlendHalfBandFeet * 2f)
            );
            // Below the band, the offset lookup is skipped entirely.
            if(blend <= 0f)
                return baroAltitudeFeet;

            // The offset is looked up at the barometric altitude itself, then scaled by the blend.
            return baroAltitudeFeet + playerData.ReturnBaroDatumOffsetAtAltitude(baroAltitudeFeet) * blend;
        }

        /// <summary>
        /// Converts a simulator true altitude back to a barometric altitude using the
        /// player's baro datum offset at that altitude.
        /// </summary>
        public float ReturnBaroAltitudeFromSimTrueAltitude(float simTrueAltitudeFeet)
        {
            // Subtracts the full offset at every altitude, with no transition-band blending.
            return simTrueAltitudeFeet - playerData.ReturnBaroDatumOffsetAtAltitude(simTrueAltitudeFeet);
        }

        /// <summary>
        /// Returns 18000 when there is no flight plan, when the chosen field does not parse as an
        /// integer, or when it parses to zero or less. After a descent instruction, the
        /// destination's value is used; otherwise the origin's. "6000" gives 6000, and an empty
        /// string gives 18000.
        /// </summary>
        private static float ReturnTransitionAltitudeFeet(Aircraft aircraft)
        {
            FlightPlan flightPlan = aircraft.FlightPlan;
            if(flightPlan == null)
                return 18000f;

            int transitionAltitudeFeetParsed;
            if(!int.TryParse(
                aircraft.AircraftStateFlags.hasDescentInstruction
                    ? flightPlan.planDestinationTransitionAltitude
                    : flightPlan.planOriginTransitionAltitude,
                out transitionAltitudeFeetParsed
            ) || transitionAltitudeFeetParsed <= 0) {
                return 18000f;
            }
            return transitionAltitudeFeetParsed;
        }

        /// <summary>
        /// Skips aircraft that are null or not in the sim. Parked aircraft are skipped unless
        /// forceUpdate is set, which Update's spawn resolution passes so new parked aircraft still
        /// receive an initial placement.
        /// </summary>
        public void UpdateAircraft(int simId, Aircraft aircraft, bool forceUpdate = false, float freezeAltitude = -1)
        {
            if(aircraft == null || !aircraft.AircraftData.InSim)
            {
                return;
            }

            // Don't bother setting an interpolated object
            if(!forceUpdate && aircraft.AILogicController.CurrentLogicState is TrafficParkedState)
            {
                return;
            }

            using ProfilerMarker.AutoScope injectScope = InjectionTelemetry.MarkerSimConnectCall.Auto();

            WorldCoordinate worldCoordinate;
            if(aircraft.AILogicController.CurrentLogicState is TrafficParkedState)
            {
                // aircraft.WorldPosition.worldCoord is running stale after the switch and it's what we should use in the future, always, but this is the smallest change
                worldCoordinate = TransformUtilities.InverseTransformCoord(aircraft.transform.position, playerData);
            }
            else
            {
                worldCoordinate = aircraft.WorldPosition.worldCoord;
            }

            // A NativeAnim aircraft receives engines 1 and 2 from Nodal1 and Nodal2, with zeros
            // for the other slots and Nodal1 repeated in the last group, then ticks with the
            // frame's delta time. Other aircraft send the same engine 1 and 2 values through
            // UpdateEngines.
            if (aircraft.NativeAnim != null) {
                float n = aircraft.AircraftData.EngineData1.Nodal1;
                float n2 = aircraft.AircraftData.EngineData2.Nodal1;
                float egt = aircraft.AircraftData.EngineData1.Nodal2;
                float egt2 = aircraft.AircraftData.EngineData2.Nodal2;
                aircraft.NativeAnim.SetEngineState(n, n2, 0f, 0f, egt, egt2, 0f, 0f, n, n2, 0f, 0f);
                aircraft.NativeAnim.Tick(Time.deltaTime, simId, Singleton<ServerCommunicator>.main.simConnectBindingWrapper);
            } else {
                Singleton<ServerCommunicator>.main.simConnectBindingWrapper.UpdateEngines(
                    simId,
                    aircraft.AircraftData.EngineData1.Nodal1,
                    aircraft.AircraftData.EngineData2.Nodal1,
                    aircraft.AircraftData.EngineData1.Nodal2,
                    aircraft.AircraftData.EngineData2.Nodal2,
                    aircraft.AircraftData.EngineData1.Nodal1,
                    aircraft.AircraftData.EngineData2.Nodal1
                );
            }

            // Ground aircraft go through the ground update with centre-of-gravity height. Pitch
            // comes from the live value during a takeoff roll and from the static pitch otherwise.
            if(aircraft.AircraftData.IsOnGround)
            {
                Singleton<ServerCommunicator>.main.simConnectBindingWrapper.UpdateAircraftGroundAlternate(
                    simId,
                    worldCoordinate.latitude,
                    worldCoordinate.longitude,
                    aircraft.AircraftData.HeadingTrue,
                    aircraft.AircraftData.AirSpeedKnots,
                    aircraft.AircraftData.CGHeightFeet,
                    (aircraft.AircraftStateFlags.startedTakeoffPitch ? // Override pitch during takeoff rolls
                        aircraft.AircraftData.Pitch : aircraft.AircraftData.StaticPitchDegrees)
                );
            }
            else
            {
                // A freeze altitude is used only when it exceeds -1 and lies above the aircraft's
                // altitude, and it bypasses the baro conversion. With freeze 5000 and altitude
                // 4800, 5000 is sent; at 5200, the converted 5200 is sent. The default -1 never
                // applies.
                double trafficAltitude = freezeAltitude > -1 && freezeAltitude > aircraft.AircraftData.Altitude ? freezeAltitude : ReturnTrueAltitudeForInjection(aircraft, aircraft.AircraftData.Altitude);
                Singleton<ServerCommunicator>.main.simConnectBindingWrapper.UpdateAircraft(
                    simId,
                    trafficAltitude,
                    worldCoordinate.latitude,
                    worldCoordinate.longitude,
                    aircraft.AircraftData.HeadingTrue,
                    aircraft.AircraftData.Roll,
                    aircraft.AircraftData.Pitch,
                    aircraft.AircraftData.AirSpeedKnots
                );
            }
        }

        /// <summary>
        /// Sends a ground position and heading with a zero last argument; there is no connection
        /// check here.
        /// </summary>
        public void UpdateObject(int simId, WorldCoordinate worldCoordinate, float heading)
        {
            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.UpdateAircraftGround(
                simId,
                worldCoordinate.latitude,
                worldCoordinate.longitude,
                heading,
                0
            );
        }

        private void Update() {
            // Runs every frame, ahead of the duty-cycle gate below.
            GetNextDispatch();

            if (Time.time - dutyCycleTimer < dutyCycleInterval)
            {
                return;
            }
            dutyCycleTimer = Time.time;
            // The interval is restored to its maximum after each full pass.
            dutyCycleInterval = dutyCycleIntervalMax;

            // The player snapshot is refreshed before the spawn checks, so setup in this pass uses
            // this cycle's baro offset.
            GetPlayerAircraftData();

            // If no spawn requests are being awaited, do not go looking for the response
            if(pendingAircraftSpawnRequests.Count == 0 &&
                pendingObjectSpawnRequests.Count == 0 && 
                pendingTugSpawnRequests.Count == 0 &&
                pendingMarkerSpawnRequests.Count == 0) {
                return;
            }

            // Status is returned in a non-sequential order. e.g. '2' might return before '1'
            // The returned values are then mapped back to the pending requests by request ID

            for (int i = pendingAircraftSpawnRequests.Count - 1; i >= 0; i--)
            {
                // Each pending list is walked backwards so RemoveAt(i) only shifts entries already
                // visited; with three pending, removing index 2 and then 1 leaves index 0 valid.
                int searchRequestId = pendingAircraftSpawnRequests[i].requestId;
                int getRegisteredObjectId = Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetRegisteredObjectId(searchRequestId);

                // Zero means the sim has not registered the request yet; the entry stays pending
                // with its pool id held until a later pass.
                if (getRegisteredObjectId == 0)
                {
                    continue;
                }

                SimAircraftDefinition simAircraft = FindAircraftByRequestId(searchRequestId);

                // With no matching definition, the request is left pending and the id is not
                // released.
                if (simAircraft == null)
                {
                    continue;
                }
                
                simAircraft.simId = getRegisteredObjectId;

                // Aircraft is a Unity component, so a destroyed one compares equal to null here
                // even though the reference is still stored.
                Aircraft aircraft = pendingAircraftSpawnRequests[i].aircraft;

                // AI controllers can be destroyed (e.g. level unload or teardown) while an async 
                // injection is still in flight. Remove the now-orphaned sim object so it never spawns ghost.
                if (aircraft == null)
                {
                    EventLogger.Log(
                        string.Format("[Traffic] Spawn resolved for a destroyed aircraft (requestId {0}, objectId {1}) — removing orphaned sim object", searchRequestId, getRegisteredObjectId),
                        false
                    );
                    RemoveAircraft(getRegisteredObjectId);
                    pendingAircraftSpawnRequests.RemoveAt(i);
                    RemoveAircraftDefinitionByRequestId(searchRequestId);
                    RestoreRequestId(searchRequestId);
                    continue;
                }
                
                // InSim must be true before the forced UpdateAircraft below, because
                // UpdateAircraft returns early for aircraft not in the sim.
                aircraft.AircraftData.SetSimObjectId(getRegisteredObjectId);

                aircraft.AircraftData.SetInSim(true);
                aircraft.AircraftData.SetInjectingSim(false);

                // Setup commands run only while the sim is connected; the callback and cleanup
                // below run either way.
                if (Singleton<ServerCommunicator>.main.IsSimConnected)
                {
                    // Ground spawns get gear down, engines stopped, altitude frozen and every
                    // light off. Airborne spawns get lights off and the freeze, but no gear or
                    // engine commands. Both are then marked frozen.
                    if (aircraft.AircraftData.IsOnGround) {
                        AircraftForceGearDown(getRegisteredObjectId);
                        AircraftEnginesAllStop(aircraft);
                        UpdateFreezeState(getRegisteredObjectId, true);
                        UpdateAircraftNavLights(aircraft, false);
                        UpdateAircraftBeaconLights(aircraft, false);
                        UpdateAircraftStrobeLights(aircraft, false);
                        UpdateAircraftLandingLights(aircraft, false);
                        UpdateAircraftTaxiLights(aircraft, false);
                        aircraft.AircraftData.SetIsStateFrozen(true);
                    } else {
                        UpdateAircraftNavLights(aircraft, false);
                        UpdateAircraftBeaconLights(aircraft, false);
                        UpdateAircraftStrobeLights(aircraft, false);
                        UpdateAircraftNavLights(aircraft, false);
                        UpdateAircraftBeaconLights(aircraft, false);
                        UpdateAircraftStrobeLights(aircraft, false);
                        UpdateAircraftLandingLights(aircraft, false);
                        UpdateFreezeState(getRegisteredObjectId, true);
                        aircraft.AircraftData.SetIsStateFrozen(true);
                    }

                    // forceUpdate true pushes the first position even for parked aircraft, and the
                    // callsign is set right after.
                    aircraft.AircraftData.TrafficInjector.UpdateAircraft(getRegisteredObjectId, aircraft, true);
                    SetTrafficCallsign(getRegisteredObjectId, aircraft.FlightPlan.planCallsign);
                }
                
                // The callback runs before RemoveAt, while index i still refers to this request;
                // then the definition is dropped and the id is returned to the pool.
                pendingAircraftSpawnRequests[i].onSpawnCallback?.Invoke(aircraft);

                pendingAircraftSpawnRequests.RemoveAt(i);
                RemoveAircraftDefinitionByRequestId(searchRequestId);
                RestoreRequestId(searchRequestId);
            }

            for (int i = pendingObjectSpawnRequests.Count - 1; i >= 0; i--)
            {
                int searchRequestId = pendingObjectSpawnRequests[i].requestId;
                int getRegisteredObjectId = Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetRegisteredObjectId(searchRequestId);
                
                if (getRegisteredObjectId == 0)
                {
                    continue;
                }

                SimObjectDefinition simObject = FindObjectByRequestId(searchRequestId);

                if (simObject == null)
                {
                    continue;
                }
                
                simObject.simId = getRegisteredObjectId;

                AirportInstance airportInstance = pendingObjectSpawnRequests[i].airportInstance;
                
                // The airport instance receives the sim id before its callback runs, so the
                // callback can rely on it.
                airportInstance.SetAirportDataObjectId(getRegisteredObjectId);

                pendingObjectSpawnRequests[i].onSpawnCallback?.Invoke(airportInstance);
                
                pendingObjectSpawnRequests.RemoveAt(i);
                
                RemoveObjectDefinitionByRequestId(searchRequestId);
                RestoreRequestId(searchRequestId);
            }

            for (int i = pendingTugSpawnRequests.Count - 1; i >= 0; i--)
            {
                int searchRequestId = pendingTugSpawnRequests[i].requestId;
                int getRegisteredObjectId = Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetRegisteredObjectId(searchRequestId);
                
                if (getRegisteredObjectId == 0)
                {
                    continue;
                }

                SimObjectDefinition simObject = FindTugByRequestId(searchRequestId);

                if (simObject == null)
                {
                    continue;
                }
                
                simObject.simId = getRegisteredObjectId;
                
                // The tug controller receives its sim id, and engine 1 is switched off straight
                // after spawning.
                pendingTugSpawnRequests[i].tugController.UpdateTugObjectId(getRegisteredObjectId);

                AircraftEngineStateChange(getRegisteredObjectId, 1, false);
                
                pendingTugSpawnRequests.RemoveAt(i);
                
                RemoveTugDefinitionByRequestId(searchRequestId);
                RestoreRequestId(searchRequestId);
            }

            for (int i = pendingMarkerSpawnRequests.Count - 1; i >= 0; i--)
            {
                int searchRequestId = pendingMarkerSpawnRequests[i].requestId;
                int getRegisteredObjectId = Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetRegisteredObjectId(searchRequestId);

                if (getRegisteredObjectId == 0)
                {
                    continue;
                }

                SimObjectDefinition simObject = FindMarkerByRequestId(searchRequestId);

                // Unlike the other loops, a marker without a definition is dropped and its id
                // released rather than left pending.
                if (simObject == null)
                {
                    pendingMarkerSpawnRequests.RemoveAt(i);
                    RestoreRequestId(searchRequestId);
                    continue;
                }

                simObject.simId = getRegisteredObjectId;

                SimConnectBindingWrapper marker = Singleton<ServerCommunicator>.main.simConnectBindingWrapper;
                // The marker is placed at its recorded latitude, longitude and heading with zero
                // speed, height and pitch, then frozen for AI control, altitude and attitude.
                marker.UpdateAircraftGroundAlternate(getRegisteredObjectId, simObject.latitude, simObject.longitude, simObject.heading, 0, 0, 0);
                marker.SetFreezeAIControl(getRegisteredObjectId, true);
                marker.SetFreezeAIAltitude(getRegisteredObjectId, true);
                marker.SetFreezeAIAttitude(getRegisteredObjectId, true);

                // The callback receives only the registered sim object id, after the placement and
                // freezes above.
                pendingMarkerSpawnRequests[i].onSpawnCallback?.Invoke(getRegisteredObjectId);

                pendingMarkerSpawnRequests.RemoveAt(i);

                RemoveMarkerDefinitionByRequestId(searchRequestId);
                RestoreRequestId(searchRequestId);
            }
        }
    }
}

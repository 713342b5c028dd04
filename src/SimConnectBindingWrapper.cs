/*
 * Exposes a native simulator bridge library to Unity code through P/Invoke declarations and thin
 * public methods that mostly pass their arguments straight through and return the native int codes
 * unchanged. Callers open the connection and inject aircraft or scenery objects described by
 * SimAircraftDefinition or SimObjectDefinition. They then address each injected object by its
 * integer id in the update, light, gear, engine, radio and jetway calls, and finally remove
 * objects and close. The externs are static, so every wrapper instance talks to the same loaded
 * library and whatever state it holds; the class itself keeps only RegisteredObjectId.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class SimConnectBindingWrapper
{
    
    // sim connect dll example
    [DllImport("TaltarexSimConnect.dll")]
    private static extern int openSimConnect();

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int closeSimConnect();

    /// <summary>
    /// The result comes back by value from the native return, so the managed type's field layout
    /// must match the native struct exactly; the same holds for getTrafficData and
    /// getAircraftIdentity below.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll")]
    private static extern PlayerAircraftData getAircraftData();

    [DllImport("TaltarexSimConnect.dll")]
    private static extern SimObjectData getTrafficData(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern double getGroundAlt(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern double getPlaneAlt(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern AircraftIdentityData getAircraftIdentity();

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int getNextDispatch();

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int registerDataDefinition();

    /// <summary>
    /// Arguments bind by position, so this managed order must match the native parameter list
    /// exactly. By default strings marshal as ANSI char pointers, bool as a 4-byte BOOL and long as
    /// a 64-bit integer, and the native signature has to accept those widths.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll")]
    private static extern int injectAircraft(Int32 requestId, string aiType, string tailNumber, double alt, double lat, double lon, double hdng, double p, double b, long aspd, bool onground);

    /// <summary>
    /// Identical to injectAircraft except that a livery string sits between the type and the tail
    /// number, which shifts every later argument one slot.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll")]
    private static extern int injectAircraft2024(Int32 requestId, string aiType, string aiLivery, string tailNumber, double alt, double lat, double lon, double hdng, double p, double b, long aspd, bool onground);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int injectObject(Int32 requestId, string objectType, double lat, double lon, double hdng);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int injectStaticAircraft(Int32 requestId, string aiType, string tailNumber, string airportICAO);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int getRegisteredObjectId(int requestId);

    // Jetway stand management

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int requestJetwayData(string airportIcao);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int getJetwayDataCount();

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayDockByParking(int aircraftObjId, int parkingIndex);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayUndockByParking(int aircraftObjId, int parkingIndex);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayDockAllByParking(int aircraftObjId, int parkingIndex);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayUndockAllByParking(int aircraftObjId, int parkingIndex);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayDockUniqueGate(int aircraftObjId, double gateLat, double gateLon);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayUndockUniqueGate(int aircraftObjId, double gateLat, double gateLon);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayGetStatus(int jetwayObjId);

    /// <summary>
    /// A blittable uint array is passed as a pointer to its first element, and the native side
    /// learns the length only from skipCount. For example, an array of 3 ids with skipCount 5 would
    /// make it read past the end.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayReverifyDocked(uint[] skipAircraftIds, int skipCount);

    /// <summary>
    /// Within this class it is reached only through RefreshJetwayData, which always passes 0 for
    /// clearNow.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll")]
    private static extern int requestJetwayDataEx(string airportIcao, int clearNow);

    /// <summary>
    /// Each ref double marshals as a pointer, so the native function writes the coordinates
    /// straight into the caller's variables.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayGetHandlePos(int parkingIndex, ref double x, ref double y, ref double z);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayForceDockByParking(int aircraftObjId, int parkingIndex);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayForceDockAllByParking(int aircraftObjId, int parkingIndex);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern void taltarexJetwayEvictAircraft(int aircraftObjId);

    /// <summary>
    /// Same pointer-plus-count contract as taltarexJetwayReverifyDocked: count must not exceed
    /// ids.Length.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayPrimeAircraftRegions(uint[] ids, int count);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern void taltarexJetwayShutdown();

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int taltarexJetwayReleaseAllStands();

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int enumerateSimObjectsAndLiveries(int requestId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int isEnumerationComplete();

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int isLiveryPresent(string liveryName);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int getInstalledLiveryCount();

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int dumpInstalledLiveries(string filePath);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateAircraftGroundAlternate(int objectId, double lat, double lon, double hdng, double aspd, double cgAltitude, double staticPitch);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateAircraftGround(int objectId, double lat, double lon, double hdng, double aspd);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateAircraft(int objectId, double alt, double lat, double lon, double hdng, double p, double b, double aspd);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateEngines(int objectId, double e1n1, double e2n1, double e1n2, double e2n2, double throttle1, double throttle2);

    /// <summary>
    /// The struct is passed by reference, so the native side can read it and write back into the
    /// caller's copy; its layout must match the native definition.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateNativeTrafficState(int objectId, ref NativeTrafficAnimState state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int removeAircraft(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateCom1Direct(int oldfrequency, int newfrequency);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateCom2(int frequency);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateCom2Direct(int oldfrequency, int newfrequency);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateCom2DirectMSFS2020(int oldfrequency, int newfrequency);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateCom1MSFS2020(int frequency);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateCom2MSFS2020(int frequency);

    /// <summary>
    /// The explicit EntryPoint binds this managed name to that exported symbol string rather than
    /// to a symbol named after the method, so the two can differ.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "?updateCom2MSFS2020@@YAHH@Z")]
    private static extern int updateCom2MSFS2020Mangled(int frequency);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateCom1A380(int frequency);

    /// <summary>
    /// The transponder code goes across as a marshalled string rather than a number; the native
    /// side does the parsing.
    /// </summary>
    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateXPNDR(int objectId, string transponder, bool transponderOn);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setNavLights(int objectId, bool state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setLandingLights(int objectId, bool state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setTaxiLights(int objectId, bool state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setBeaconLights(int objectId, bool state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setStrobeLights(int objectId, bool state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setFreezeAIControl(int objectId, bool state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setFreezeAIAltitude(int objectId, bool state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setFreezeAIAttitude(int objectId, bool state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setGearUp(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setGearDown(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setSpoilersOn(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setSpoilersOff(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setFlaps(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int retractFlaps(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setReversersOn(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setThrottle10(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setThrottle40(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setThrottle90(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setThrottle100(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setThrottle(int objectId, int pct);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setBaro(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int forceGearDown(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setEngineStartup(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setEngineShutdown(int objectId);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setEngineState(int objectId, int engine, bool state);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int forceAltitude(int objectId, double alt);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setOnGround(int objectId, bool onGround);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int forcePitch(int objectId, double pitch);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int setTrafficCallsign(int objectId, string callsign);

    [DllImport("TaltarexSimConnect.dll")]
    private static extern int updateFlightControls(int objectId, float rudder, float elevator, float aileron);

    /// <summary>
    /// Defaults to -1 until a caller assigns an id; nothing in this class sets it.
    /// </summary>
    public int RegisteredObjectId { get; set; } = -1;

    public int OpenSimConnect()
    {
        // There is no exception handling here, unlike CloseSimConnect. If the library or export
        // cannot be found, the P/Invoke call throws DllNotFoundException or
        // EntryPointNotFoundException straight to the caller.
        return openSimConnect();
    }

    public void CloseSimConnect()
    {
        // Closing is wrapped so that a failed close, such as a missing library or export, is
        // logged instead of thrown; the native return code is discarded either way.
        try
        {
            closeSimConnect();
        }
        catch (Exception ex)
        {
            EventLogger.Log("Failed to close sim connect correctly.. error: " + ex.Message, true);
        }
    }

    public int InjectStaticAircraft(int requestId, string aiType, string tailNumber, string airportICAO)
    {
        return injectStaticAircraft(requestId, aiType, tailNumber, airportICAO);
        
    }

    public int InjectAircraft(int requestId, SimAircraftDefinition simAircraft)
    {
        // Reads the definition's fields at call time and does not send livery; only
        // InjectAircraft2024 passes it. airSpeed goes across as the whole-number long stored by
        // WithAirSpeed.
        return injectAircraft(requestId, simAircraft.aircraftType, simAircraft.tailNumber, simAircraft.altitude, simAircraft.latitude, simAircraft.longitude, simAircraft.heading, simAircraft.pitch, simAircraft.bank, simAircraft.airSpeed, simAircraft.onGround);
    }

    public int InjectAircraft2024(int requestId, SimAircraftDefinition simAircraft)
    {
        // Same field mapping as InjectAircraft plus simAircraft.livery. Which of the two to call
        // is the caller's choice; nothing here selects it.
        return injectAircraft2024(requestId, simAircraft.aircraftType, simAircraft.livery, simAircraft.tailNumber, simAircraft.altitude, simAircraft.latitude, simAircraft.longitude, simAircraft.heading, simAircraft.pitch, simAircraft.bank, simAircraft.airSpeed, simAircraft.onGround);
    }

    public int InjectObject(int requestId, SimObjectDefinition simObject)
    {
        // Only objectType, position and heading reach the native call; the other
        // SimObjectDefinition fields stay on the managed side.
        return injectObject(requestId, simObject.objectType, simObject.latitude, simObject.longitude, simObject.heading);
    }

    public int RemoveAircraft(int objectId)
    {
        return removeAircraft(objectId);
    }

    // ---- Jetway stand management -------------------------------------------

    public int RequestJetwayData(string airportIcao)
    {
        return requestJetwayData(airportIcao);
    }

    public int GetJetwayDataCount()
    {
        return getJetwayDataCount();
    }

    public int TaltarexJetwayDockByParking(int aircraftObjId, int parkingIndex)
    {
        return taltarexJetwayDockByParking(aircraftObjId, parkingIndex);
    }

    public int TaltarexJetwayUndockByParking(int aircraftObjId, int parkingIndex)
    {
        return taltarexJetwayUndockByParking(aircraftObjId, parkingIndex);
    }

    public int TaltarexJetwayDockAllByParking(int aircraftObjId, int parkingIndex)
    {
        return taltarexJetwayDockAllByParking(aircraftObjId, parkingIndex);
    }

    public int TaltarexJetwayUndockAllByParking(int aircraftObjId, int parkingIndex)
    {
        return taltarexJetwayUndockAllByParking(aircraftObjId, parkingIndex);
    }

    public int TaltarexJetwayDockUniqueGate(int aircraftObjId, double gateLat, double gateLon)
    {
        return taltarexJetwayDockUniqueGate(aircraftObjId, gateLat, gateLon);
    }

    public int TaltarexJetwayUndockUniqueGate(int aircraftObjId, double gateLat, double gateLon)
    {
        return taltarexJetwayUndockUniqueGate(aircraftObjId, gateLat, gateLon);
    }

    public int TaltarexJetwayGetStatus(int jetwayObjId)
    {
        return taltarexJetwayGetStatus(jetwayObjId);
    }

    public int TaltarexJetwayReverifyDocked(uint[] skipAircraftIds, int skipCount)
    {
        return taltarexJetwayReverifyDocked(skipAircraftIds, skipCount);
    }

    public int RefreshJetwayData(string airportIcao)
    {
        // Goes through the extended entry point with clearNow fixed at 0, while RequestJetwayData
        // uses the plain one.
        return requestJetwayDataEx(airportIcao, 0);
    }

    /// <summary>
    /// Returns true on success and fills x/y/z for one parking slot, false otherwise.
    /// </summary>
    public bool TaltarexJetwayGetHandlePos(int parkingIndex, out double x, out double y, out double z)
    {
        // The out parameters must be definitely assigned before they can be passed by ref, so they
        // start at zero; on a non-zero result the caller sees whatever the native side left there,
        // zero if it wrote nothing.
        x = 0.0;
        y = 0.0;
        z = 0.0;
        int result = taltarexJetwayGetHandlePos(parkingIndex, ref x, ref y, ref z);
        // Only a native result of exactly 0 counts as success; 1, -1 or any other code returns
        // false.
        return result == 0;
    }

    public int TaltarexJetwayForceDockByParking(int aircraftObjId, int parkingIndex)
    {
        return taltarexJetwayForceDockByParking(aircraftObjId, parkingIndex);
    }

    public int TaltarexJetwayForceDockAllByParking(int aircraftObjId, int parkingIndex)
    {
        return taltarexJetwayForceDockAllByParking(aircraftObjId, parkingIndex);
    }

    public void TaltarexJetwayEvictAircraft(int aircraftObjId)
    {
        taltarexJetwayEvictAircraft(aircraftObjId);
    }

    public int TaltarexJetwayPrimeAircraftRegions(uint[] ids, int count)
    {
        return taltarexJetwayPrimeAircraftRegions(ids, count);
    }

    public void TaltarexJetwayShutdown()
    {
        taltarexJetwayShutdown();
    }

    public int TaltarexJetwayReleaseAllStands()
    {
        return taltarexJetwayReleaseAllStands();
    }

    public int RegisterDataDefinition()
    {
        return registerDataDefinition();
    }

    public int GetRegisteredObjectId(int requestId)
    {
        return getRegisteredObjectId(requestId);
    }

    public int EnumerateSimObjectsAndLiveries(int requestId)
    {
        return enumerateSimObjectsAndLiveries(requestId);
    }

    public bool IsEnumerationComplete()
    {
        // Only a native return of exactly 1 means complete. A return of 0, 2 or -1 all give false,
        // so callers polling this will keep waiting on any other code.
        return isEnumerationComplete() == 1;
    }

    public bool IsLiveryPresent(string liveryName)
    {
        // The same exact-1 test as IsEnumerationComplete: any other native code, including other
        // non-zero values, reports the livery as absent.
        return isLiveryPresent(liveryName) == 1;
    }

    public int GetInstalledLiveryCount()
    {
        return getInstalledLiveryCount();
    }

    public int DumpInstalledLiveries(string filePath)
    {
        return dumpInstalledLiveries(filePath);
    }



    public int UpdateAircraftGroundAlternate(int objectId, double lat, double lon, double heading, double speed, double cgAltitude, double staticPitch)
    {
        return updateAircraftGroundAlternate(objectId, lat, lon, heading, speed, cgAltitude, staticPitch);
    }

    public int UpdateAircraftGround(int objectId, double lat, double lon,  double heading, double speed)
    {
        return updateAircraftGround(objectId, lat, lon, heading, speed);
    }

    public int UpdateAircraft(int objectId, double alt, double lat, double lon, double heading, double roll, double pitch, double speed)
    {
        // This wrapper takes heading, roll, pitch, but the native signature expects pitch then
        // bank, so the two are swapped here. For example, UpdateAircraft(id, alt, lat, lon, 90, 5,
        // 2, 250) sends pitch 2 and bank 5.
        return updateAircraft(objectId, alt, lat, lon, heading, pitch, roll, speed);
    }

    public int UpdateEngines(int objectId, double e1n1, double e2n1, double e1n2, double e2n2, double throttle1, double throttle2)
    {
        return updateEngines(objectId, e1n1, e2n1, e1n2, e2n2, throttle1, throttle2);
    }

    public int UpdateNativeTrafficState(int objectId, ref NativeTrafficAnimState state)
    {
        // Forwards the caller's struct by reference, so any values the native side writes back
        // land in the caller's variable.
        return updateNativeTrafficState(objectId, ref state);
    }

    public int SetStrobeLights(int objectid, bool state)
    {
        return setStrobeLights(objectid, state);
    }

    public int SetFreezeAIControl(int objectid, bool state)
    {
        return setFreezeAIControl(objectid, state);
    }

    public int SetFreezeAIAltitude(int objectid, bool state)
    {
        return setFreezeAIAltitude(objectid, state);
    }

    public int SetFreezeAIAttitude(int objectid, bool state)
    {
        return setFreezeAIAttitude(objectid, state);
    }

    public int UpdateCom1A380(int frequency)
    {
        return updateCom1A380(frequency);
    }

    public int UpdateCom1(int oldfrequency, int newfrequency)
    {

        // Always uses the Direct entry point with both the old and the new frequency; there is no
        // version switch here as there is for COM2.
        return updateCom1Direct(oldfrequency, newfrequency);
    }

    public int UpdateCom2(int oldFrequency, int newFrequency, bool msfs2024 )
    {
        // The msfs2024 flag picks the native entry point: true calls updateCom2Direct, false calls
        // updateCom2DirectMSFS2020. Both receive the old and the new frequency in that order.
        if (msfs2024)
        {
            return updateCom2Direct(oldFrequency, newFrequency);
        }
        else
        {
            return updateCom2DirectMSFS2020(oldFrequency, newFrequency);
        }
    }

    public int UpdateXPNDR(int objectid, string transponder, bool transponderOn)
    {
        return updateXPNDR(objectid, transponder, transponderOn);
    }

    public int SetNavLights(int objectid, bool state)
    {
        return setNavLights(objectid, state);
    }

    public int SetLandingLights(int objectid, bool state)
    {
        return setLandingLights(objectid, state);
    }

    public int SetTaxiLights(int objectid, bool state)
    {
        return setTaxiLights(objectid, state);
    }

    public int SetBeaconLights (int objectid, bool state)
    {
        return setBeaconLights(objectid, state);
    }

    public int SetGearUp(int objectid)
    {
        return setGearUp(objectid);
    }

    public int SetGearDown(int objectid)
    {
        return setGearDown(objectid);
    }

    public int SetSpoilersOn(int objectid)
    {
        return setSpoilersOn(objectid);
    }

    public int SetSpoilersOff(int objectid)
    {
        return setSpoilersOff(objectid);
    }

    public int SetFlaps(int objectid)
    {
        return setFlaps(objectid);
    }

    public int RetractFlaps(int objectid)
    {
        return retractFlaps(objectid);
    }

    public int SetReversersOn(int objectid)
    {
        return setReversersOn(objectid);
    }

    public int SetThrottle10(int objectid)
    {
        return setThrottle10(objectid);
    }

    public int SetThrottle40(int objectid)
    {
        return setThrottle40(objectid);
    }

    public int SetThrottle90(int objectid)
    {
        return setThrottle90(objectid);
    }

    public int SetThrottle100(int objectid)
    {
        return setThrottle100(objectid);
    }

    public int SetThrottle(int objectid, int pct)
    {
        return setThrottle(objectid, pct);
    }

    public int ForceAltitude(int objectid, double alt)
    {
        return forceAltitude(objectid, alt);
    }

    public int SetOnGround(int objectid, bool onGround)
    {
        return setOnGround(objectid, onGround);
    }

    public int ForcePitch(int objectid, double pitch)
    {
        return forcePitch(objectid, pitch);
    }

    public int SetTrafficCallsign(int objectid, string callsign)
    {
        return setTrafficCallsign(objectid, callsign);
    }

    public int SetBaro(int objectid)
    {
        return setBaro(objectid);
    }
      
    public int ForceGearDown(int objectid)
    {
        return forceGearDown(objectid);
    }

    public int SetEngineStart(int objectid)
    {
        // Forwards to the native setEngineStartup, so the managed and native names differ here.
        return setEngineStartup(objectid);
    }

    public int SetEngineShutdown(int objectid)
    {
        return setEngineShutdown(objectid);
    }

    public int SetEngineState(int objectid, int engineNumber, bool state)
    {
        return setEngineState(objectid, engineNumber, state);
    }

    public int UpdateFlightControls(int objectid, float rudder, float elevator, float aileron)
    {
        return updateFlightControls(objectid, rudder, elevator, aileron);
    }

    public PlayerAircraftData PlayerAircraftData()
    {
        return getAircraftData();
    }

    public SimObjectData GetTrafficData(int objectId)
    {
        return getTrafficData(objectId);
    }

    public double GetGroundAlt(int objectId)
    {
        return getGroundAlt(objectId);
    }

    public double GetPlaneAlt(int objectId)
    {
        return getPlaneAlt(objectId);
    }

    public AircraftIdentityData GetAircraftIdentity()
    {
        return getAircraftIdentity();
    }


    public void GetNextDispatch()
    {
         // The native int result is discarded, so a caller cannot tell from this method what the
         // call returned.
         getNextDispatch();   
    }
}
/// <summary>
/// A mutable fluent builder: each With method assigns one field and returns this same instance. A
/// chain therefore edits one shared object, and reusing a definition for a second aircraft carries
/// over every field set before.
/// </summary>
public class SimAircraftDefinition
{
    public double altitude = 0.0;
    public double latitude = 0.0;
    public double longitude = 0.0;
    public double heading = 0.0;
    public double pitch = 0.0;
    public double bank = 0.0;
    /// <summary>
    /// Held as a whole number because injectAircraft and injectAircraft2024 take aspd as a long.
    /// </summary>
    public long airSpeed = 0;
    public int throttle = 0;
    public bool onGround;
    public int requestId;
    public int simId;
    public string aircraftType = string.Empty;
    public string tailNumber = string.Empty;
    public string livery = string.Empty;
    public string externalId = string.Empty;

    /// <summary>
    /// The float argument widens to the double field, so float rounding survives. For example,
    /// 10000.1f is stored as 10000.099609375.
    /// </summary>
    public SimAircraftDefinition WithAltitude(float alt)
    {
        altitude = alt;
        return this;
    }

    /// <summary>
    /// Latitude and longitude take double, unlike the float-based setters, so coordinates keep full
    /// double precision.
    /// </summary>
    public SimAircraftDefinition WithLatitude(double lat)
    {
        latitude = lat;
        return this;
    }

    public SimAircraftDefinition WithLongitude(double lon)
    {
        longitude = lon;
        return this;
    }

    /// <summary>
    /// Float argument widened to the double field; the same applies to WithPitch and WithBank.
    /// </summary>
    public SimAircraftDefinition WithHeading(float head)
    {
        heading = head;
        return this;
    }

    public SimAircraftDefinition WithPitch(float pitch)
    {
        this.pitch = pitch;
        return this;
    }

    public SimAircraftDefinition WithBank(float bank)
    {
        this.bank = bank;
        return this;
    }
    public SimAircraftDefinition WithAirSpeed(float airSpeed)
    {
        // The cast truncates toward zero, dropping the fraction: 249.7f becomes 249, and -0.5f
        // becomes 0.
        this.airSpeed = (long)airSpeed;
        return this;
    }
    /// <summary>
    /// Only this field is stored; neither inject call in SimConnectBindingWrapper sends it to the
    /// sim.
    /// </summary>
    public SimAircraftDefinition WithThrottle(int throttle)
    {
        this.throttle = throttle;
        return this;
    }

    /// <summary>
    /// Despite its name, this is a setter that stores the flag and returns the builder;
    /// injectAircraft receives it as onground.
    /// </summary>
    public SimAircraftDefinition IsOnGround(bool torf)
    {
        onGround = torf;
        return this;
    }

    public SimAircraftDefinition WithAircraftType(string aircraftType)
    {
        this.aircraftType = aircraftType;
        return this;
    }

    public SimAircraftDefinition WithTailNumber(string tailNumber)
    {
        this.tailNumber = tailNumber;
        return this;
    }

    public SimAircraftDefinition WithLivery(string livery)
    {
        this.livery = livery;
        return this;
    }
}

/// <summary>
/// The same fluent, mutating pattern as SimAircraftDefinition, for non-aircraft objects that
/// InjectObject places by type, position and heading.
/// </summary>
public class SimObjectDefinition
{
    public string objectType = string.Empty;
    public double latitude;
    public double longitude;
    public double heading;
    public int requestId;
    public int simId;
    public string externalId = string.Empty;

    public SimObjectDefinition WithLatitude(double lat)
    {
        this.latitude = lat;
        return this;
    }

    public SimObjectDefinition WithLongitude(double lon)
    {
        this.longitude = lon;
        return this;
    }

    /// <summary>
    /// The float heading is widened into the double field, so a value like 123.4f keeps float
    /// rounding rather than exactly 123.4.
    /// </summary>
    public SimObjectDefinition WithHeading(float head)
    {
        this.heading = head;
        return this;
    }

    /// <summary>
    /// Sets the objectType string that InjectObject forwards as the native object type.
    /// </summary>
    public SimObjectDefinition WithObjectftType(string objectType)
    {
        this.objectType = objectType;
        return this;
    }
}

/* Stand-in for the simulator library's connection, player-aircraft, injection and AI-control
 * exports (the ones SimConnectBindingWrapper imports), acting on the simulated world. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "sim.h"

/* Every export takes the lock, moves the world on to now and checks the connection. */
#define ENTER() sim_lock(); sim_check_settings_if_open()
#define LEAVE(v) do { sim_unlock(); return (v); } while (0)

static void sim_check_settings_if_open(void)
{
    if (g_sim.open) { sim_check_settings(); sim_advance(); }
}

/* ---- connection ---------------------------------------------------------------------------- */

EXPORT int openSimConnect(void)
{
    sim_lock();
    if (sim_ensure_loaded() != 0) LEAVE(SIM_E_FAIL);
    g_sim.open = 1;
    g_sim.last_advance = sim_now_monotonic();
    fprintf(stderr, "[Simulator] connection open (settings %s)\n", g_sim.settings_path);
    LEAVE(SIM_S_OK);
}

/* Closing the connection removes the objects this client created, as the simulator does. */
EXPORT int closeSimConnect(void)
{
    sim_lock();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    jetway_clear();
    g_sim.object_count = 0;
    g_sim.request_count = 0;
    g_sim.pending_assignments = 0;
    g_sim.open = 0;
    g_sim.registered_definition = 0;
    LEAVE(SIM_S_OK);
}

EXPORT int registerDataDefinition(void)
{
    ENTER();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    g_sim.registered_definition = 1;
    LEAVE(SIM_S_OK);
}

/* Delivers what the simulator has queued: object ids for injected objects, the end of a livery
 * enumeration and requested jetway data. Returns how many messages were handled. */
EXPORT int getNextDispatch(void)
{
    ENTER();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    int handled = 0;
    for (int i = 0; i < g_sim.request_count; i++) {
        if (!g_sim.requests[i].registered) {
            g_sim.requests[i].registered = 1;
            handled++;
        }
    }
    g_sim.pending_assignments = 0;
    if (g_sim.enumeration_requested && !g_sim.enumeration_complete) {
        g_sim.enumeration_complete = 1;
        handled++;
    }
    if (g_sim.jetway_request_pending) {
        jetway_dispatch();
        handled++;
    }
    LEAVE(handled);
}

/* ---- player aircraft ----------------------------------------------------------------------- */

EXPORT PlayerAircraftData getAircraftData(void)
{
    PlayerAircraftData d;
    ENTER();
    if (!g_sim.open || !g_sim.registered_definition) {
        memset(&d, 0, sizeof d);
        d.absolute_time = -1;
    } else {
        sim_fill_player(&d);
    }
    sim_unlock();
    return d;
}

EXPORT AircraftIdentityData getAircraftIdentity(void)
{
    AircraftIdentityData id;
    memset(&id, 0, sizeof id);
    ENTER();
    if (g_sim.open) {
        sim_copy_str(id.atcType, sizeof id.atcType, g_sim.p.atc_type);
        sim_copy_str(id.atcId, sizeof id.atcId, g_sim.p.atc_id);
        id.isHeavy = g_sim.p.heavy;
        sim_copy_str(id.atcModel, sizeof id.atcModel, g_sim.p.atc_model);
        sim_copy_str(id.title, sizeof id.title, g_sim.p.title);
    }
    sim_unlock();
    return id;
}

/* Frequencies arrive in hertz. The "direct" calls take the frequency in use and the new one:
 * the new one becomes active and the old one goes to standby, as a swap does. */
static int set_com(int radio, int old_hz, int new_hz, int swap)
{
    ENTER();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    if (new_hz < 118000000 || new_hz > 136990000) LEAVE(SIM_E_INVALIDARG);
    double *active = radio == 1 ? &g_sim.p.com1 : &g_sim.p.com2;
    double *standby = radio == 1 ? &g_sim.p.com1_standby : &g_sim.p.com2_standby;
    if (swap && old_hz > 0) *standby = old_hz / 1e6;
    *active = new_hz / 1e6;
    LEAVE(SIM_S_OK);
}

EXPORT int updateCom1Direct(int oldfrequency, int newfrequency) { return set_com(1, oldfrequency, newfrequency, 1); }
EXPORT int updateCom2Direct(int oldfrequency, int newfrequency) { return set_com(2, oldfrequency, newfrequency, 1); }
EXPORT int updateCom2DirectMSFS2020(int oldfrequency, int newfrequency) { return set_com(2, oldfrequency, newfrequency, 1); }
EXPORT int updateCom2(int frequency) { return set_com(2, 0, frequency, 0); }
EXPORT int updateCom1MSFS2020(int frequency) { return set_com(1, 0, frequency, 0); }
EXPORT int updateCom2MSFS2020(int frequency) { return set_com(2, 0, frequency, 0); }
EXPORT int updateCom1A380(int frequency) { return set_com(1, 0, frequency, 0); }

/* ---- injection ----------------------------------------------------------------------------- */

static simobj_t *new_object(int request_id, int kind)
{
    if (g_sim.object_count == g_sim.object_cap) {
        g_sim.object_cap = g_sim.object_cap ? g_sim.object_cap * 2 : 64;
        g_sim.objects = realloc(g_sim.objects, sizeof(simobj_t) * g_sim.object_cap);
    }
    simobj_t *o = &g_sim.objects[g_sim.object_count++];
    memset(o, 0, sizeof *o);
    o->id = g_sim.next_object_id++;
    o->kind = kind;
    o->gear_down = 1;
    /* A request id names the newest object asked for under it; its id is known after dispatch. */
    request_t *r = NULL;
    for (int i = 0; i < g_sim.request_count; i++)
        if (g_sim.requests[i].request_id == request_id) { r = &g_sim.requests[i]; break; }
    if (!r) {
        if (g_sim.request_count == g_sim.request_cap) {
            g_sim.request_cap = g_sim.request_cap ? g_sim.request_cap * 2 : 64;
            g_sim.requests = realloc(g_sim.requests, sizeof(request_t) * g_sim.request_cap);
        }
        r = &g_sim.requests[g_sim.request_count++];
    }
    r->request_id = request_id;
    r->object_id = o->id;
    r->registered = 0;
    g_sim.pending_assignments++;
    return o;
}

static void place(simobj_t *o, double alt, double lat, double lon, double hdg, int on_ground)
{
    o->lat = lat;
    o->lon = lon;
    o->heading = hdg;
    o->on_ground = on_ground;
    double ground = sim_ground_elevation(lat, lon);
    o->alt_ft = on_ground ? ground + o->cg_alt_ft : (alt < ground ? ground : alt);
}

static int inject_aircraft(int requestId, const char *aiType, const char *livery, const char *tail,
                           double alt, double lat, double lon, double hdng, double p, double b,
                           long long aspd, int onground)
{
    ENTER();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    if (!aiType || !*aiType || fabs(lat) > 90 || fabs(lon) > 180) LEAVE(SIM_E_INVALIDARG);
    simobj_t *o = new_object(requestId, OBJ_AIRCRAFT);
    sim_copy_str(o->type, sizeof o->type, aiType);
    sim_copy_str(o->livery, sizeof o->livery, livery);
    sim_copy_str(o->tail, sizeof o->tail, tail);
    sim_copy_str(o->callsign, sizeof o->callsign, tail);
    o->pitch = p;
    o->bank = b;
    o->speed_kt = (double)aspd;
    place(o, alt, lat, lon, hdng, onground);
    LEAVE(SIM_S_OK);
}

EXPORT int injectAircraft(int requestId, const char *aiType, const char *tailNumber, double alt, double lat, double lon,
                          double hdng, double p, double b, long long aspd, int onground)
{
    return inject_aircraft(requestId, aiType, "", tailNumber, alt, lat, lon, hdng, p, b, aspd, onground);
}

EXPORT int injectAircraft2024(int requestId, const char *aiType, const char *aiLivery, const char *tailNumber, double alt,
                              double lat, double lon, double hdng, double p, double b, long long aspd, int onground)
{
    return inject_aircraft(requestId, aiType, aiLivery, tailNumber, alt, lat, lon, hdng, p, b, aspd, onground);
}

EXPORT int injectObject(int requestId, const char *objectType, double lat, double lon, double hdng)
{
    ENTER();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    if (!objectType || !*objectType) LEAVE(SIM_E_INVALIDARG);
    simobj_t *o = new_object(requestId, OBJ_SCENERY);
    sim_copy_str(o->type, sizeof o->type, objectType);
    o->freeze_control = 1;
    place(o, 0, lat, lon, hdng, 1);
    LEAVE(SIM_S_OK);
}

/* A parked aircraft is put at the airport's reference point; the airport must be one the
 * settings file names. */
EXPORT int injectStaticAircraft(int requestId, const char *aiType, const char *tailNumber, const char *airportICAO)
{
    ENTER();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    if (!aiType || !*aiType || !airportICAO) LEAVE(SIM_E_INVALIDARG);
    airport_t *a = NULL;
    for (int i = 0; i < g_sim.airport_count; i++)
        if (!strcasecmp(g_sim.airports[i].icao, airportICAO)) a = &g_sim.airports[i];
    if (!a) LEAVE(SIM_E_INVALIDARG);
    simobj_t *o = new_object(requestId, OBJ_PARKED);
    sim_copy_str(o->type, sizeof o->type, aiType);
    sim_copy_str(o->tail, sizeof o->tail, tailNumber);
    sim_copy_str(o->callsign, sizeof o->callsign, tailNumber);
    o->freeze_control = 1;
    place(o, 0, a->lat, a->lon, 0, 1);
    LEAVE(SIM_S_OK);
}

/* 0 until the simulator has assigned the object (on a dispatch). */
EXPORT int getRegisteredObjectId(int requestId)
{
    ENTER();
    int id = 0;
    for (int i = 0; i < g_sim.request_count; i++)
        if (g_sim.requests[i].request_id == requestId && g_sim.requests[i].registered)
            id = sim_find_object(g_sim.requests[i].object_id) ? g_sim.requests[i].object_id : 0;
    LEAVE(id);
}

EXPORT int removeAircraft(int objectId)
{
    ENTER();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    for (int i = 0; i < g_sim.object_count; i++) {
        if (g_sim.objects[i].id == objectId) {
            jetway_on_object_removed(objectId);
            g_sim.objects[i] = g_sim.objects[--g_sim.object_count];
            LEAVE(SIM_S_OK);
        }
    }
    LEAVE(SIM_E_INVALIDARG);
}

/* ---- queries ------------------------------------------------------------------------------- */

EXPORT SimObjectData getTrafficData(int objectId)
{
    SimObjectData d = { 0, 0, 0 };
    ENTER();
    if (g_sim.open) {
        simobj_t *o = sim_find_object(objectId);
        if (o) {
            d.groundAltitude = sim_ground_elevation(o->lat, o->lon);
            d.planeAltitude = o->alt_ft;
            d.groundVelocity = o->speed_kt;
        }
    }
    sim_unlock();
    return d;
}

/* The object's height above the ground below it, in feet. Object 0 is the user's aircraft, as in the simulator. */
EXPORT double getGroundAlt(int objectId)
{
    ENTER();
    if (!g_sim.open) LEAVE(0.0);
    if (objectId == 0) LEAVE(g_sim.p.alt_ft - sim_ground_elevation(g_sim.p.lat, g_sim.p.lon));
    simobj_t *o = sim_find_object(objectId);
    LEAVE(o ? o->alt_ft - sim_ground_elevation(o->lat, o->lon) : 0.0);
}

EXPORT double getPlaneAlt(int objectId)
{
    ENTER();
    if (!g_sim.open) LEAVE(0.0);
    if (objectId == 0) LEAVE(g_sim.p.alt_ft);
    simobj_t *o = sim_find_object(objectId);
    LEAVE(o ? o->alt_ft : 0.0);
}

/* ---- moving injected objects --------------------------------------------------------------- */

#define OBJECT_OR_FAIL(id)                                  \
    ENTER();                                                \
    if (!g_sim.open) LEAVE(SIM_E_FAIL);                     \
    simobj_t *o = sim_find_object(id);                      \
    if (!o) LEAVE(SIM_E_INVALIDARG)

EXPORT int updateAircraftGround(int objectId, double lat, double lon, double hdng, double aspd)
{
    OBJECT_OR_FAIL(objectId);
    o->speed_kt = aspd;
    o->pitch = 0;
    o->bank = 0;
    o->cg_alt_ft = 0;
    place(o, 0, lat, lon, hdng, 1);
    jetway_on_object_moved(o);
    LEAVE(SIM_S_OK);
}

EXPORT int updateAircraftGroundAlternate(int objectId, double lat, double lon, double hdng, double aspd,
                                         double cgAltitude, double staticPitch)
{
    OBJECT_OR_FAIL(objectId);
    o->speed_kt = aspd;
    o->pitch = staticPitch;
    o->bank = 0;
    o->cg_alt_ft = cgAltitude;
    place(o, 0, lat, lon, hdng, 1);
    jetway_on_object_moved(o);
    LEAVE(SIM_S_OK);
}

EXPORT int updateAircraft(int objectId, double alt, double lat, double lon, double hdng, double p, double b, double aspd)
{
    OBJECT_OR_FAIL(objectId);
    o->speed_kt = aspd;
    o->pitch = p;
    o->bank = b;
    place(o, alt, lat, lon, hdng, 0);
    /* At or below the ground the aircraft is on it. */
    if (o->alt_ft <= sim_ground_elevation(lat, lon)) o->on_ground = 1;
    jetway_on_object_moved(o);
    LEAVE(SIM_S_OK);
}

EXPORT int forceAltitude(int objectId, double alt)
{
    OBJECT_OR_FAIL(objectId);
    double ground = sim_ground_elevation(o->lat, o->lon);
    o->alt_ft = alt < ground ? ground : alt;
    o->on_ground = o->alt_ft <= ground;
    LEAVE(SIM_S_OK);
}

EXPORT int setOnGround(int objectId, int onGround)
{
    OBJECT_OR_FAIL(objectId);
    o->on_ground = onGround != 0;
    if (o->on_ground) o->alt_ft = sim_ground_elevation(o->lat, o->lon) + o->cg_alt_ft;
    LEAVE(SIM_S_OK);
}

EXPORT int forcePitch(int objectId, double pitch)
{
    OBJECT_OR_FAIL(objectId);
    o->pitch = pitch;
    LEAVE(SIM_S_OK);
}

EXPORT int updateFlightControls(int objectId, float rudder, float elevator, float aileron)
{
    OBJECT_OR_FAIL(objectId);
    o->rudder = rudder;
    o->elevator = elevator;
    o->aileron = aileron;
    LEAVE(SIM_S_OK);
}

static double clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }

EXPORT int updateEngines(int objectId, double e1n1, double e2n1, double e1n2, double e2n2, double throttle1, double throttle2)
{
    OBJECT_OR_FAIL(objectId);
    o->n1[0] = clamp(e1n1, 0, 110); o->n1[1] = clamp(e2n1, 0, 110);
    o->n2[0] = clamp(e1n2, 0, 110); o->n2[1] = clamp(e2n2, 0, 110);
    o->thr[0] = clamp(throttle1, -100, 100); o->thr[1] = clamp(throttle2, -100, 100);
    LEAVE(SIM_S_OK);
}

/* The simulator takes the animation state, keeps what is in range and writes the values it
 * holds back into the caller's copy. */
EXPORT int updateNativeTrafficState(int objectId, NativeTrafficAnimState *state)
{
    if (!state) return SIM_E_INVALIDARG;
    OBJECT_OR_FAIL(objectId);
    NativeTrafficAnimState *s = state;
    double *pct[] = { &s->flapsLeft, &s->flapsRight, &s->slatsLeft, &s->slatsRight, &s->spoilersLeft, &s->spoilersRight,
                      &s->n1_1, &s->n1_2, &s->n1_3, &s->n1_4, &s->n2_1, &s->n2_2, &s->n2_3, &s->n2_4,
                      &s->thr1, &s->thr2, &s->thr3, &s->thr4, &s->jetThrust1, &s->jetThrust2, &s->jetThrust3, &s->jetThrust4 };
    /* Surfaces 0..100 %, N1/N2 0..110 %, throttles -100..100 % (reverse below 0), thrust >= 0. */
    for (size_t i = 0; i < 6; i++) *pct[i] = clamp(*pct[i], 0, 100);
    for (size_t i = 6; i < 14; i++) *pct[i] = clamp(*pct[i], 0, 110);
    for (size_t i = 14; i < 18; i++) *pct[i] = clamp(*pct[i], -100, 100);
    for (size_t i = 18; i < 22; i++) *pct[i] = clamp(*pct[i], 0, 1e9);
    int32_t *flags[] = { &s->lightNav, &s->lightBeacon, &s->lightLanding, &s->lightTaxi, &s->lightStrobe,
                         &s->eng1Combustion, &s->eng2Combustion, &s->eng3Combustion, &s->eng4Combustion };
    for (size_t i = 0; i < sizeof flags / sizeof flags[0]; i++) *flags[i] = *flags[i] != 0;
    o->anim = *s;
    o->has_anim = 1;
    o->lights = (s->lightNav ? LIGHT_NAV : 0) | (s->lightBeacon ? LIGHT_BEACON : 0) | (s->lightLanding ? LIGHT_LANDING : 0) |
                (s->lightTaxi ? LIGHT_TAXI : 0) | (s->lightStrobe ? LIGHT_STROBE : 0);
    o->engines[0] = s->eng1Combustion; o->engines[1] = s->eng2Combustion;
    o->engines[2] = s->eng3Combustion; o->engines[3] = s->eng4Combustion;
    o->n1[0] = s->n1_1; o->n1[1] = s->n1_2; o->n1[2] = s->n1_3; o->n1[3] = s->n1_4;
    o->n2[0] = s->n2_1; o->n2[1] = s->n2_2; o->n2[2] = s->n2_3; o->n2[3] = s->n2_4;
    o->thr[0] = s->thr1; o->thr[1] = s->thr2; o->thr[2] = s->thr3; o->thr[3] = s->thr4;
    o->spoilers = s->spoilersLeft > 0 || s->spoilersRight > 0;
    LEAVE(SIM_S_OK);
}

/* Transponder of an injected aircraft, or of the user's aircraft for object 0. */
EXPORT int updateXPNDR(int objectId, const char *transponder, int transponderOn)
{
    ENTER();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    if (!transponder || strlen(transponder) > 4 || strspn(transponder, "01234567") != strlen(transponder))
        LEAVE(SIM_E_INVALIDARG);
    if (objectId == 0) {
        g_sim.p.xpndr_code = atoi(transponder);
        g_sim.p.xpndr_state = transponderOn ? 4 : 1;
        LEAVE(SIM_S_OK);
    }
    simobj_t *o = sim_find_object(objectId);
    if (!o) LEAVE(SIM_E_INVALIDARG);
    sim_copy_str(o->xpndr, sizeof o->xpndr, transponder);
    o->xpndr_on = transponderOn != 0;
    LEAVE(SIM_S_OK);
}

EXPORT int setTrafficCallsign(int objectId, const char *callsign)
{
    if (!callsign) return SIM_E_INVALIDARG;
    OBJECT_OR_FAIL(objectId);
    sim_copy_str(o->callsign, sizeof o->callsign, callsign);
    LEAVE(SIM_S_OK);
}

static int set_light(int objectId, int bit, int state)
{
    OBJECT_OR_FAIL(objectId);
    if (state) o->lights |= bit; else o->lights &= ~bit;
    LEAVE(SIM_S_OK);
}

EXPORT int setNavLights(int objectId, int state) { return set_light(objectId, LIGHT_NAV, state); }
EXPORT int setLandingLights(int objectId, int state) { return set_light(objectId, LIGHT_LANDING, state); }
EXPORT int setTaxiLights(int objectId, int state) { return set_light(objectId, LIGHT_TAXI, state); }
EXPORT int setBeaconLights(int objectId, int state) { return set_light(objectId, LIGHT_BEACON, state); }
EXPORT int setStrobeLights(int objectId, int state) { return set_light(objectId, LIGHT_STROBE, state); }

EXPORT int setFreezeAIControl(int objectId, int state) { OBJECT_OR_FAIL(objectId); o->freeze_control = state != 0; LEAVE(SIM_S_OK); }
EXPORT int setFreezeAIAltitude(int objectId, int state) { OBJECT_OR_FAIL(objectId); o->freeze_alt = state != 0; LEAVE(SIM_S_OK); }
EXPORT int setFreezeAIAttitude(int objectId, int state) { OBJECT_OR_FAIL(objectId); o->freeze_att = state != 0; LEAVE(SIM_S_OK); }

/* Gear can't be raised on the ground. */
EXPORT int setGearUp(int objectId) { OBJECT_OR_FAIL(objectId); if (o->on_ground) LEAVE(SIM_E_FAIL); o->gear_down = 0; LEAVE(SIM_S_OK); }
EXPORT int setGearDown(int objectId) { OBJECT_OR_FAIL(objectId); o->gear_down = 1; LEAVE(SIM_S_OK); }
EXPORT int forceGearDown(int objectId) { OBJECT_OR_FAIL(objectId); o->gear_down = 1; LEAVE(SIM_S_OK); }
EXPORT int setSpoilersOn(int objectId) { OBJECT_OR_FAIL(objectId); o->spoilers = 1; LEAVE(SIM_S_OK); }
EXPORT int setSpoilersOff(int objectId) { OBJECT_OR_FAIL(objectId); o->spoilers = 0; LEAVE(SIM_S_OK); }
/* Each flaps call moves the handle one notch, as the FLAPS_INCR event does. */
EXPORT int setFlaps(int objectId) { OBJECT_OR_FAIL(objectId); if (o->flaps < 4) o->flaps++; LEAVE(SIM_S_OK); }
EXPORT int retractFlaps(int objectId) { OBJECT_OR_FAIL(objectId); o->flaps = 0; LEAVE(SIM_S_OK); }
EXPORT int setReversersOn(int objectId) { OBJECT_OR_FAIL(objectId); o->reversers = 1; o->throttle_pct = -20; LEAVE(SIM_S_OK); }

static int set_throttle(int objectId, int pct)
{
    OBJECT_OR_FAIL(objectId);
    if (pct < -100 || pct > 100) LEAVE(SIM_E_INVALIDARG);
    o->throttle_pct = pct;
    if (pct >= 0) o->reversers = 0;
    for (int i = 0; i < 4; i++) o->thr[i] = pct;
    LEAVE(SIM_S_OK);
}

EXPORT int setThrottle10(int objectId) { return set_throttle(objectId, 10); }
EXPORT int setThrottle40(int objectId) { return set_throttle(objectId, 40); }
EXPORT int setThrottle90(int objectId) { return set_throttle(objectId, 90); }
EXPORT int setThrottle100(int objectId) { return set_throttle(objectId, 100); }
EXPORT int setThrottle(int objectId, int pct) { return set_throttle(objectId, pct); }

/* Sets the object's altimeter to the world's QNH. */
EXPORT int setBaro(int objectId) { OBJECT_OR_FAIL(objectId); o->baro_set = 1; LEAVE(SIM_S_OK); }

EXPORT int setEngineStartup(int objectId) { OBJECT_OR_FAIL(objectId); for (int i = 0; i < 4; i++) o->engines[i] = 1; LEAVE(SIM_S_OK); }
EXPORT int setEngineShutdown(int objectId) { OBJECT_OR_FAIL(objectId); for (int i = 0; i < 4; i++) o->engines[i] = 0; LEAVE(SIM_S_OK); }

/* Engines are numbered 1 to 4. */
EXPORT int setEngineState(int objectId, int engine, int state)
{
    OBJECT_OR_FAIL(objectId);
    if (engine < 1 || engine > 4) LEAVE(SIM_E_INVALIDARG);
    o->engines[engine - 1] = state != 0;
    LEAVE(SIM_S_OK);
}

/* ---- installed models and liveries --------------------------------------------------------- */

EXPORT int enumerateSimObjectsAndLiveries(int requestId)
{
    (void)requestId;
    ENTER();
    if (!g_sim.open) LEAVE(SIM_E_FAIL);
    g_sim.enumeration_requested = 1;
    g_sim.enumeration_complete = 0;
    LEAVE(SIM_S_OK);
}

EXPORT int isEnumerationComplete(void)
{
    ENTER();
    LEAVE(g_sim.enumeration_complete ? 1 : 0);
}

EXPORT int isLiveryPresent(const char *liveryName)
{
    ENTER();
    if (!g_sim.enumeration_complete || !liveryName) LEAVE(0);
    for (int i = 0; i < g_sim.livery_count; i++)
        if (!strcasecmp(g_sim.liveries[i], liveryName)) LEAVE(1);
    LEAVE(0);
}

EXPORT int getInstalledLiveryCount(void)
{
    ENTER();
    LEAVE(g_sim.enumeration_complete ? g_sim.livery_count : 0);
}

/* Writes one livery title a line; returns how many were written, or -1. */
EXPORT int dumpInstalledLiveries(const char *filePath)
{
    ENTER();
    if (!g_sim.enumeration_complete || !filePath) LEAVE(-1);
    FILE *f = fopen(filePath, "w");
    if (!f) LEAVE(-1);
    for (int i = 0; i < g_sim.livery_count; i++) fprintf(f, "%s\n", g_sim.liveries[i]);
    fclose(f);
    LEAVE(g_sim.livery_count);
}

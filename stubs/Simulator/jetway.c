/* Stand-in for the simulator library's jetway exports: the jetways the settings file places at an
 * airport's stands, loaded on request, docked to and undocked from injected aircraft. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "sim.h"

/* Result codes the program's jetway controller reads. */
#define JW_AIRCRAFT_MISS -5
#define JW_NOT_FOUND -6
#define JW_CALL_FAILED -9
#define JW_NO_CONNECTION -30
#define JW_NO_DATA -31
#define JW_NO_MATCH -32
#define JW_AMBIGUOUS -33

#define JW_REACH_M 150.0   /* an aircraft farther than this from the jetway can't be served */
#define JW_GATE_RADIUS_M 60.0

void jetway_clear(void)
{
    free(g_sim.jetways);
    g_sim.jetways = NULL;
    g_sim.jetway_count = 0;
    g_sim.jetway_icao[0] = 0;
}

/* Loads the requested airport's jetways; a refresh of the same airport keeps their states. */
void jetway_dispatch(void)
{
    g_sim.jetway_request_pending = 0;
    airport_t *a = NULL;
    for (int i = 0; i < g_sim.airport_count; i++)
        if (!strcasecmp(g_sim.airports[i].icao, g_sim.jetway_requested_icao)) a = &g_sim.airports[i];
    int same = !strcasecmp(g_sim.jetway_icao, g_sim.jetway_requested_icao);
    jetway_t *old = g_sim.jetways;
    int old_count = g_sim.jetway_count;
    g_sim.jetways = NULL;
    g_sim.jetway_count = 0;
    if (a && a->jetway_count) {
        g_sim.jetways = calloc(a->jetway_count, sizeof(jetway_t));
        g_sim.jetway_count = a->jetway_count;
        for (int i = 0; i < a->jetway_count; i++) {
            jetway_t *j = &g_sim.jetways[i];
            *j = a->jetways[i];
            j->object_id = g_sim.next_object_id++;
            if (same && i < old_count && old[i].parking_index == j->parking_index) {
                j->object_id = old[i].object_id;
                j->extended = old[i].extended;
                j->docked_aircraft = old[i].docked_aircraft;
                j->retracted_by_sim = old[i].retracted_by_sim;
            }
        }
    }
    free(old);
    sim_copy_str(g_sim.jetway_icao, sizeof g_sim.jetway_icao, g_sim.jetway_requested_icao);
}

static int request(const char *icao, int clear_now)
{
    sim_lock();
    int r = 0;
    if (!g_sim.open) r = JW_NO_CONNECTION;
    else if (!icao || !*icao) r = SIM_E_INVALIDARG;
    else {
        if (clear_now) jetway_clear();
        sim_copy_str(g_sim.jetway_requested_icao, sizeof g_sim.jetway_requested_icao, icao);
        g_sim.jetway_request_pending = 1;
    }
    sim_unlock();
    return r;
}

EXPORT int requestJetwayData(const char *airportIcao) { return request(airportIcao, 1); }
EXPORT int requestJetwayDataEx(const char *airportIcao, int clearNow) { return request(airportIcao, clearNow); }

EXPORT int getJetwayDataCount(void)
{
    sim_lock();
    int n = g_sim.open ? g_sim.jetway_count : 0;
    sim_unlock();
    return n;
}

static simobj_t *served_aircraft(int id)
{
    simobj_t *o = sim_find_object(id);
    return o && o->kind != OBJ_SCENERY ? o : NULL;
}

static int in_reach(jetway_t *j, simobj_t *o)
{
    return sim_distance_m(j->lat, j->lon, o->lat, o->lon) <= JW_REACH_M;
}

/* Docks (dock=1) or undocks the jetways in matches. One jetway: 0 done, 2 already retracted on
 * undock, JW_CALL_FAILED when it serves another aircraft or can't reach. All: how many handled. */
static int toggle(jetway_t **m, int n, int objId, int dock, int force, int all)
{
    if (n == 0) return JW_NO_MATCH;
    if (!all && n > 1) return JW_AMBIGUOUS;
    simobj_t *o = served_aircraft(objId);
    if (!o) return JW_AIRCRAFT_MISS;
    int handled = 0, result = JW_CALL_FAILED;
    for (int i = 0; i < n; i++) {
        jetway_t *j = m[i];
        if (dock) {
            if (j->extended && j->docked_aircraft != objId && !force) continue;
            if (!in_reach(j, o)) continue;
            j->extended = 1;
            j->docked_aircraft = objId;
            j->retracted_by_sim = 0;
            handled++;
            result = 0;
        } else {
            if (j->extended && j->docked_aircraft != objId) continue;
            result = j->extended ? 0 : 2;
            j->extended = 0;
            j->docked_aircraft = 0;
            j->retracted_by_sim = 0;
            handled++;
        }
    }
    if (all) return handled ? handled : JW_CALL_FAILED;
    return result;
}

static int by_parking(int objId, int parkingIndex, int dock, int force, int all)
{
    sim_lock();
    sim_advance();
    int r;
    if (!g_sim.open) r = JW_NO_CONNECTION;
    else if (!g_sim.jetway_count) r = JW_NO_DATA;
    else {
        jetway_t **m = malloc(sizeof(jetway_t *) * g_sim.jetway_count);
        int n = 0;
        for (int i = 0; i < g_sim.jetway_count; i++)
            if (g_sim.jetways[i].parking_index == parkingIndex) m[n++] = &g_sim.jetways[i];
        r = toggle(m, n, objId, dock, force, all);
        free(m);
    }
    sim_unlock();
    return r;
}

static int by_gate(int objId, double lat, double lon, int dock)
{
    sim_lock();
    sim_advance();
    int r;
    if (!g_sim.open) r = JW_NO_CONNECTION;
    else if (!g_sim.jetway_count) r = JW_NO_DATA;
    else {
        jetway_t **m = malloc(sizeof(jetway_t *) * g_sim.jetway_count);
        int n = 0;
        for (int i = 0; i < g_sim.jetway_count; i++)
            if (sim_distance_m(lat, lon, g_sim.jetways[i].lat, g_sim.jetways[i].lon) <= JW_GATE_RADIUS_M) m[n++] = &g_sim.jetways[i];
        r = toggle(m, n, objId, dock, 0, 0);
        free(m);
    }
    sim_unlock();
    return r;
}

EXPORT int taltarexJetwayDockByParking(int a, int p) { return by_parking(a, p, 1, 0, 0); }
EXPORT int taltarexJetwayUndockByParking(int a, int p) { return by_parking(a, p, 0, 0, 0); }
EXPORT int taltarexJetwayDockAllByParking(int a, int p) { return by_parking(a, p, 1, 0, 1); }
EXPORT int taltarexJetwayUndockAllByParking(int a, int p) { return by_parking(a, p, 0, 0, 1); }
EXPORT int taltarexJetwayForceDockByParking(int a, int p) { return by_parking(a, p, 1, 1, 0); }
EXPORT int taltarexJetwayForceDockAllByParking(int a, int p) { return by_parking(a, p, 1, 1, 1); }
EXPORT int taltarexJetwayDockUniqueGate(int a, double lat, double lon) { return by_gate(a, lat, lon, 1); }
EXPORT int taltarexJetwayUndockUniqueGate(int a, double lat, double lon) { return by_gate(a, lat, lon, 0); }

/* 1 extended, 0 retracted. */
EXPORT int taltarexJetwayGetStatus(int jetwayObjId)
{
    sim_lock();
    int r = JW_NOT_FOUND;
    for (int i = 0; i < g_sim.jetway_count; i++)
        if (g_sim.jetways[i].object_id == jetwayObjId) r = g_sim.jetways[i].extended;
    sim_unlock();
    return r;
}

/* Jetways the simulator pulled back because their aircraft moved away are docked again when the
 * aircraft is back in reach, unless it is in the skip list. Returns how many. */
EXPORT int taltarexJetwayReverifyDocked(const uint32_t *skipAircraftIds, int skipCount)
{
    sim_lock();
    sim_advance();
    int redocked = 0;
    for (int i = 0; i < g_sim.jetway_count; i++) {
        jetway_t *j = &g_sim.jetways[i];
        if (!j->retracted_by_sim || !j->docked_aircraft) continue;
        int skip = 0;
        for (int s = 0; s < skipCount && skipAircraftIds; s++)
            if ((int)skipAircraftIds[s] == j->docked_aircraft) skip = 1;
        simobj_t *o = served_aircraft(j->docked_aircraft);
        if (skip || !o || !in_reach(j, o)) continue;
        j->extended = 1;
        j->retracted_by_sim = 0;
        redocked++;
    }
    sim_unlock();
    return redocked;
}

/* The handle (the end that meets the door) in metres east, up and north of the jetway's base:
 * at rest it lies 12 m out along the jetway's heading; extended it stops 3 m short of the
 * aircraft it serves. */
EXPORT int taltarexJetwayGetHandlePos(int parkingIndex, double *x, double *y, double *z)
{
    sim_lock();
    sim_advance();
    int r;
    if (!g_sim.open) r = JW_NO_CONNECTION;
    else if (!g_sim.jetway_count) r = JW_NO_DATA;
    else {
        jetway_t *j = NULL;
        for (int i = 0; i < g_sim.jetway_count && !j; i++)
            if (g_sim.jetways[i].parking_index == parkingIndex) j = &g_sim.jetways[i];
        if (!j) r = JW_NO_MATCH;
        else {
            double bearing = j->heading, dist = 12.0;
            simobj_t *o = j->extended ? sim_find_object(j->docked_aircraft) : NULL;
            if (o) {
                double dn = (o->lat - j->lat) * 111320.0;
                double de = (o->lon - j->lon) * 111320.0 * cos(j->lat * M_PI / 180.0);
                bearing = atan2(de, dn) * 180.0 / M_PI;
                dist = sqrt(dn * dn + de * de) - 3.0;
                if (dist < 1.0) dist = 1.0;
            }
            *x = dist * sin(bearing * M_PI / 180.0);
            *y = 4.5;
            *z = dist * cos(bearing * M_PI / 180.0);
            r = 0;
        }
    }
    sim_unlock();
    return r;
}

void jetway_on_object_moved(simobj_t *o)
{
    for (int i = 0; i < g_sim.jetway_count; i++) {
        jetway_t *j = &g_sim.jetways[i];
        if (j->extended && j->docked_aircraft == o->id && !in_reach(j, o)) {
            j->extended = 0;
            j->retracted_by_sim = 1;
        }
    }
}

void jetway_on_object_removed(int object_id)
{
    for (int i = 0; i < g_sim.jetway_count; i++) {
        jetway_t *j = &g_sim.jetways[i];
        if (j->docked_aircraft == object_id) {
            j->extended = 0;
            j->docked_aircraft = 0;
            j->retracted_by_sim = 0;
        }
    }
}

EXPORT void taltarexJetwayEvictAircraft(int aircraftObjId)
{
    sim_lock();
    jetway_on_object_removed(aircraftObjId);
    sim_unlock();
}

/* Returns how many of the ids the simulator knows as aircraft. */
EXPORT int taltarexJetwayPrimeAircraftRegions(const uint32_t *ids, int count)
{
    sim_lock();
    int known = 0;
    for (int i = 0; i < count && ids; i++)
        if (served_aircraft((int)ids[i])) known++;
    sim_unlock();
    return known;
}

EXPORT void taltarexJetwayShutdown(void)
{
    sim_lock();
    jetway_clear();
    g_sim.jetway_request_pending = 0;
    sim_unlock();
}

/* Retracts every extended jetway; returns how many. */
EXPORT int taltarexJetwayReleaseAllStands(void)
{
    sim_lock();
    int n = 0;
    for (int i = 0; i < g_sim.jetway_count; i++) {
        jetway_t *j = &g_sim.jetways[i];
        if (j->extended) n++;
        j->extended = 0;
        j->docked_aircraft = 0;
        j->retracted_by_sim = 0;
    }
    sim_unlock();
    return n;
}

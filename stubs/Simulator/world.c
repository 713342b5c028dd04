/* Stand-in for the flight simulator's world: the player aircraft read from the settings file and
 * moved with time, the airports, terrain, weather and clock it knows, and the injected objects. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <math.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include "sim.h"

sim_t g_sim = { .lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP, .next_object_id = 100 };

#define DEG2RAD (M_PI / 180.0)
#define EARTH_R 6371008.8
#define FT_PER_M 3.28083989501

double sim_now_monotonic(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

void sim_lock(void) { pthread_mutex_lock(&g_sim.lock); }
void sim_unlock(void) { pthread_mutex_unlock(&g_sim.lock); }

void sim_copy_str(char *dst, size_t size, const char *src)
{
    if (!size) return;
    snprintf(dst, size, "%s", src ? src : "");
}

/* ---- geometry ------------------------------------------------------------------------------ */

double sim_distance_m(double lat1, double lon1, double lat2, double lon2)
{
    double p1 = lat1 * DEG2RAD, p2 = lat2 * DEG2RAD;
    double dp = p2 - p1, dl = (lon2 - lon1) * DEG2RAD;
    double a = sin(dp / 2) * sin(dp / 2) + cos(p1) * cos(p2) * sin(dl / 2) * sin(dl / 2);
    return 2 * EARTH_R * atan2(sqrt(a), sqrt(1 - a));
}

void sim_destination(double lat, double lon, double bearing_deg, double dist_m, double *olat, double *olon)
{
    double d = dist_m / EARTH_R, b = bearing_deg * DEG2RAD;
    double p1 = lat * DEG2RAD, l1 = lon * DEG2RAD;
    double p2 = asin(sin(p1) * cos(d) + cos(p1) * sin(d) * cos(b));
    double l2 = l1 + atan2(sin(b) * sin(d) * cos(p1), cos(d) - sin(p1) * sin(p2));
    *olat = p2 / DEG2RAD;
    *olon = fmod(l2 / DEG2RAD + 540.0, 360.0) - 180.0;
}

static double norm360(double h)
{
    h = fmod(h, 360.0);
    return h < 0 ? h + 360.0 : h;
}

int sim_nearest_airport(double lat, double lon, double max_km)
{
    int best = -1;
    double best_d = max_km * 1000.0;
    for (int i = 0; i < g_sim.airport_count; i++) {
        double d = sim_distance_m(lat, lon, g_sim.airports[i].lat, g_sim.airports[i].lon);
        if (d <= best_d) { best_d = d; best = i; }
    }
    return best;
}

/* Terrain is flat at the nearest airport's elevation within 15 km, else at the terrain setting. */
double sim_ground_elevation(double lat, double lon)
{
    int a = sim_nearest_airport(lat, lon, 15.0);
    return a >= 0 ? g_sim.airports[a].elevation_ft : g_sim.p.terrain_ft;
}

/* ---- settings ------------------------------------------------------------------------------ */

enum { K_DOUBLE, K_INT, K_FLOAT, K_STR, K_CLOCK };

typedef struct {
    const char *section;
    const char *key;
    int type;
    size_t offset;
    size_t size;
} keydef;

#define PD(f) offsetof(player_world_t, f)
static const keydef keys[] = {
    { "aircraft", "title", K_STR, PD(title), sizeof(((player_world_t *)0)->title) },
    { "aircraft", "atc_type", K_STR, PD(atc_type), 32 },
    { "aircraft", "atc_id", K_STR, PD(atc_id), 32 },
    { "aircraft", "atc_model", K_STR, PD(atc_model), 32 },
    { "aircraft", "heavy", K_INT, PD(heavy), 0 },
    { "aircraft", "wing_span_ft", K_DOUBLE, PD(wing_span_ft), 0 },
    { "aircraft", "latitude", K_DOUBLE, PD(lat), 0 },
    { "aircraft", "longitude", K_DOUBLE, PD(lon), 0 },
    { "aircraft", "altitude_ft", K_DOUBLE, PD(alt_ft), 0 },
    { "aircraft", "heading_true", K_DOUBLE, PD(heading), 0 },
    { "aircraft", "airspeed_kt", K_DOUBLE, PD(airspeed_kt), 0 },
    { "aircraft", "vertical_speed_fpm", K_DOUBLE, PD(vs_fpm), 0 },
    { "aircraft", "turn_rate_dps", K_DOUBLE, PD(turn_rate_dps), 0 },
    { "aircraft", "on_ground", K_INT, PD(on_ground), 0 },
    { "aircraft", "engine_1_on", K_INT, PD(engine_on[0]), 0 },
    { "aircraft", "engine_2_on", K_INT, PD(engine_on[1]), 0 },
    { "aircraft", "com1", K_DOUBLE, PD(com1), 0 },
    { "aircraft", "com1_standby", K_DOUBLE, PD(com1_standby), 0 },
    { "aircraft", "com2", K_DOUBLE, PD(com2), 0 },
    { "aircraft", "com2_standby", K_DOUBLE, PD(com2_standby), 0 },
    { "aircraft", "com1_volume", K_FLOAT, PD(com1vol), 0 },
    { "aircraft", "com2_volume", K_FLOAT, PD(com2vol), 0 },
    { "aircraft", "com1_status", K_INT, PD(com1status), 0 },
    { "aircraft", "com2_status", K_INT, PD(com2status), 0 },
    { "aircraft", "com1_transmit", K_INT, PD(com1transmit), 0 },
    { "aircraft", "com2_transmit", K_INT, PD(com2transmit), 0 },
    { "aircraft", "com1_receive", K_INT, PD(com1receive), 0 },
    { "aircraft", "com2_receive", K_INT, PD(com2receive), 0 },
    { "aircraft", "transponder", K_INT, PD(xpndr_code), 0 },
    { "aircraft", "transponder_state", K_INT, PD(xpndr_state), 0 },
    { "aircraft", "transponder_ident", K_INT, PD(xpndr_ident), 0 },
    { "aircraft", "camera", K_INT, PD(camera), 0 },
    { "world", "magnetic_variation", K_DOUBLE, PD(magvar), 0 },
    { "world", "terrain_elevation_ft", K_DOUBLE, PD(terrain_ft), 0 },
    { "world", "wind_direction", K_DOUBLE, PD(wind_dir), 0 },
    { "world", "wind_velocity_kt", K_DOUBLE, PD(wind_kt), 0 },
    { "world", "qnh_hpa", K_DOUBLE, PD(qnh_hpa), 0 },
    { "world", "utc_offset_h", K_DOUBLE, PD(utc_offset_h), 0 },
    { "world", "time", K_CLOCK, PD(clock_offset_s), 0 },
};

static void apply_key(const keydef *k, const char *v)
{
    char *base = (char *)&g_sim.p + k->offset;
    switch (k->type) {
    case K_DOUBLE: *(double *)base = atof(v); break;
    case K_INT: *(int *)base = atoi(v); break;
    case K_FLOAT: *(float *)base = (float)atof(v); break;
    case K_STR: sim_copy_str(base, k->size, v); break;
    case K_CLOCK: {
        /* "now" runs the sim clock with the real one; "YYYY-MM-DDTHH:MM:SSZ" starts it there. */
        struct tm tm = { 0 };
        if (strcasecmp(v, "now") != 0 && strptime(v, "%Y-%m-%dT%H:%M:%S", &tm)) {
            time_t want = timegm(&tm);
            *(double *)base = (double)want - (double)time(NULL);
        } else {
            *(double *)base = 0;
        }
        break;
    }
    }
}

static void settings_defaults(void)
{
    player_world_t *p = &g_sim.p;
    memset(p, 0, sizeof *p);
    p->on_ground = 1;
    p->com1 = 122.800; p->com1_standby = 122.800;
    p->com2 = 122.800; p->com2_standby = 122.800;
    p->com1vol = 1.0f; p->com2vol = 1.0f;
    p->com1transmit = 1; p->com1receive = 1;
    p->xpndr_code = 7000; p->xpndr_state = 1;
    p->camera = 2;
    p->qnh_hpa = 1013.25;
    p->utc_offset_h = NAN;
    p->alt_ft = NAN;
}

static void free_world_sections(void)
{
    for (int i = 0; i < g_sim.airport_count; i++) free(g_sim.airports[i].jetways);
    free(g_sim.airports);
    g_sim.airports = NULL; g_sim.airport_count = 0;
    for (int i = 0; i < g_sim.livery_count; i++) free(g_sim.liveries[i]);
    free(g_sim.liveries);
    g_sim.liveries = NULL; g_sim.livery_count = 0;
    for (int i = 0; i < g_sim.gsx.parking_count; i++) free(g_sim.gsx.parking[i]);
    free(g_sim.gsx.parking);
    g_sim.gsx.parking = NULL; g_sim.gsx.parking_count = 0;
    for (int i = 0; i < g_sim.gsx.operator_count; i++) free(g_sim.gsx.operators[i]);
    free(g_sim.gsx.operators);
    g_sim.gsx.operators = NULL; g_sim.gsx.operator_count = 0;
}

static char **push_str(char **arr, int *count, const char *s)
{
    arr = realloc(arr, sizeof(char *) * (*count + 1));
    arr[(*count)++] = strdup(s);
    return arr;
}

/* Airports ([airport ICAO]), installed liveries ([liveries]) and the ground-handling add-on
 * ([gsx]) are taken whole from the file each time it is read. */
void sim_load_world_sections(void)
{
    ini_file *ini = g_sim.settings;
    free_world_sections();
    for (int i = 0; i < ini->count; i++) {
        ini_section *s = &ini->sections[i];
        if (strncasecmp(s->name, "airport ", 8) == 0) {
            g_sim.airports = realloc(g_sim.airports, sizeof(airport_t) * (g_sim.airport_count + 1));
            airport_t *a = &g_sim.airports[g_sim.airport_count++];
            memset(a, 0, sizeof *a);
            sim_copy_str(a->icao, sizeof a->icao, s->name + 8);
            for (int j = 0; j < s->count; j++) {
                const char *k = s->entries[j].key, *v = s->entries[j].value;
                if (!k) continue;
                if (!strcasecmp(k, "name")) sim_copy_str(a->name, sizeof a->name, v);
                else if (!strcasecmp(k, "latitude")) a->lat = atof(v);
                else if (!strcasecmp(k, "longitude")) a->lon = atof(v);
                else if (!strcasecmp(k, "elevation_ft")) a->elevation_ft = atof(v);
                else if (!strcasecmp(k, "jetway")) {
                    jetway_t jw = { 0 };
                    if (sscanf(v, "%d , %lf , %lf , %lf", &jw.parking_index, &jw.lat, &jw.lon, &jw.heading) >= 3) {
                        a->jetways = realloc(a->jetways, sizeof(jetway_t) * (a->jetway_count + 1));
                        a->jetways[a->jetway_count++] = jw;
                    }
                }
            }
        } else if (!strcasecmp(s->name, "liveries")) {
            for (int j = 0; j < s->count; j++)
                if (!s->entries[j].key) g_sim.liveries = push_str(g_sim.liveries, &g_sim.livery_count, s->entries[j].value);
        } else if (!strcasecmp(s->name, "gsx")) {
            g_sim.gsx.installed = 0;
            g_sim.gsx.toolbar = 0;
            g_sim.gsx.menu_file[0] = 0;
            for (int j = 0; j < s->count; j++) {
                const char *k = s->entries[j].key, *v = s->entries[j].value;
                if (!k) continue;
                if (!strcasecmp(k, "installed")) g_sim.gsx.installed = atoi(v);
                else if (!strcasecmp(k, "toolbar")) g_sim.gsx.toolbar = atoi(v);
                else if (!strcasecmp(k, "menu_file")) sim_copy_str(g_sim.gsx.menu_file, sizeof g_sim.gsx.menu_file, v);
                else if (!strcasecmp(k, "parking")) g_sim.gsx.parking = push_str(g_sim.gsx.parking, &g_sim.gsx.parking_count, v);
                else if (!strcasecmp(k, "operator")) g_sim.gsx.operators = push_str(g_sim.gsx.operators, &g_sim.gsx.operator_count, v);
            }
        }
    }
}

static char chosen_settings[1024];

/* Stand-in only: names the settings file to read at the next open (tests use it, since a .NET
 * process can't change the environment its native code sees). Drops the state read so far. */
EXPORT int simUseSettingsFile(const char *path)
{
    sim_lock();
    if (g_sim.open) { sim_unlock(); return SIM_E_FAIL; }
    sim_copy_str(chosen_settings, sizeof chosen_settings, path);
    ini_free(g_sim.settings);
    g_sim.settings = NULL;
    sim_unlock();
    return SIM_S_OK;
}

static void settings_path(char *out, size_t size)
{
    if (chosen_settings[0]) { sim_copy_str(out, size, chosen_settings); return; }
    const char *env = getenv("SIM_SETTINGS_FILE");
    if (env && *env) { sim_copy_str(out, size, env); return; }
    /* Default: simulator.ini beside this library. */
    Dl_info info;
    if (dladdr((void *)settings_path, &info) && info.dli_fname) {
        char dir[1024];
        sim_copy_str(dir, sizeof dir, info.dli_fname);
        char *slash = strrchr(dir, '/');
        if (slash) { *slash = 0; snprintf(out, size, "%s/simulator.ini", dir); return; }
    }
    sim_copy_str(out, size, "simulator.ini");
}

static long long file_mtime_ns(const char *path)
{
    struct stat st;
    if (stat(path, &st) != 0) return -1;
    return (long long)st.st_mtim.tv_sec * 1000000000LL + st.st_mtim.tv_nsec;
}

/* Applies every known key whose value differs from the previous read, so editing the speed in
 * the file changes the speed without sending the aircraft back to where the file started it. */
static void apply_settings(ini_file *now, ini_file *before)
{
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++) {
        const char *v = ini_get(now, keys[i].section, keys[i].key);
        if (!v) continue;
        const char *old = before ? ini_get(before, keys[i].section, keys[i].key) : NULL;
        if (old && strcmp(old, v) == 0) continue;
        apply_key(&keys[i], v);
    }
}

int sim_ensure_loaded(void)
{
    if (g_sim.settings) return 0;
    settings_path(g_sim.settings_path, sizeof g_sim.settings_path);
    ini_file *ini = ini_load(g_sim.settings_path);
    if (!ini) {
        fprintf(stderr, "[Simulator] cannot read settings file %s\n", g_sim.settings_path);
        return -1;
    }
    settings_defaults();
    g_sim.settings = ini;
    g_sim.settings_mtime_ns = file_mtime_ns(g_sim.settings_path);
    g_sim.last_settings_check = sim_now_monotonic();
    sim_load_world_sections();
    apply_settings(ini, NULL);
    if (isnan(g_sim.p.utc_offset_h)) g_sim.p.utc_offset_h = round(g_sim.p.lon / 15.0);
    if (isnan(g_sim.p.alt_ft) || g_sim.p.on_ground) {
        double ground = sim_ground_elevation(g_sim.p.lat, g_sim.p.lon);
        if (isnan(g_sim.p.alt_ft) || g_sim.p.alt_ft < ground) g_sim.p.alt_ft = ground;
        if (g_sim.p.on_ground) g_sim.p.alt_ft = ground;
    }
    g_sim.last_advance = sim_now_monotonic();
    gsx_reset();
    return 0;
}

void sim_check_settings(void)
{
    double now = sim_now_monotonic();
    if (now - g_sim.last_settings_check < 0.25) return;
    g_sim.last_settings_check = now;
    long long m = file_mtime_ns(g_sim.settings_path);
    if (m < 0 || m == g_sim.settings_mtime_ns) return;
    ini_file *ini = ini_load(g_sim.settings_path);
    if (!ini) return;
    g_sim.settings_mtime_ns = m;
    sim_advance();
    apply_settings(ini, g_sim.settings);
    ini_free(g_sim.settings);
    g_sim.settings = ini;
    sim_load_world_sections();
}

/* ---- time ---------------------------------------------------------------------------------- */

/* The airspeed is indicated; the aircraft moves through the air at true airspeed, which grows as
 * the air thins with altitude (standard-atmosphere density ratio). */
static double true_airspeed_kt(const player_world_t *p)
{
    double alt = p->alt_ft > 0 ? p->alt_ft : 0;
    double sigma = alt <= 36089 ? pow(1 - 6.875e-6 * alt, 4.2559) : pow(0.7519, 4.2559) * exp(-(alt - 36089) / 20806);
    return p->airspeed_kt / sqrt(sigma);
}

static double ground_speed_kt(double *track_out)
{
    player_world_t *p = &g_sim.p;
    double h = p->heading * DEG2RAD;
    double tas = true_airspeed_kt(p);
    double vx = tas * sin(h), vy = tas * cos(h);
    if (!p->on_ground) {
        /* Wind blows from wind_dir. */
        double w = p->wind_dir * DEG2RAD;
        vx -= p->wind_kt * sin(w);
        vy -= p->wind_kt * cos(w);
    }
    if (track_out) *track_out = norm360(atan2(vx, vy) / DEG2RAD);
    return sqrt(vx * vx + vy * vy);
}

static void advance_objects(double dt)
{
    for (int i = 0; i < g_sim.object_count; i++) {
        simobj_t *o = &g_sim.objects[i];
        if (o->freeze_control || o->speed_kt <= 0) continue;
        sim_destination(o->lat, o->lon, o->heading, o->speed_kt * 1852.0 * dt / 3600.0, &o->lat, &o->lon);
        if (o->on_ground) o->alt_ft = sim_ground_elevation(o->lat, o->lon) + o->cg_alt_ft;
        jetway_on_object_moved(o);
    }
}

void sim_advance(void)
{
    double now = sim_now_monotonic();
    double dt = now - g_sim.last_advance;
    if (dt <= 0) return;
    g_sim.last_advance = now;
    player_world_t *p = &g_sim.p;

    p->heading = norm360(p->heading + p->turn_rate_dps * dt);
    double track;
    double gs = ground_speed_kt(&track);
    if (gs > 0)
        sim_destination(p->lat, p->lon, track, gs * 1852.0 * dt / 3600.0, &p->lat, &p->lon);
    double ground = sim_ground_elevation(p->lat, p->lon);
    if (p->on_ground) {
        p->alt_ft = ground;
        if (p->vs_fpm > 0) { p->on_ground = 0; p->alt_ft += p->vs_fpm * dt / 60.0; }
    } else {
        p->alt_ft += p->vs_fpm * dt / 60.0;
        if (p->alt_ft <= ground) { p->alt_ft = ground; p->on_ground = 1; p->vs_fpm = 0; }
    }
    advance_objects(dt);
}

void sim_fill_player(PlayerAircraftData *d)
{
    player_world_t *p = &g_sim.p;
    memset(d, 0, sizeof *d);
    d->latitude = p->lat;
    d->longitude = p->lon;
    d->altitude_true = p->alt_ft;
    /* The altimeter is set to QNH, so indicated altitude reads true altitude; pressure altitude
     * is referred to 1013.25 hPa at about 27 ft per hPa. */
    d->altitude = p->alt_ft;
    d->altitude_pressure = p->alt_ft + (1013.25 - p->qnh_hpa) * 27.0;
    d->heading = p->heading;
    d->heading_magnetic = norm360(p->heading - p->magvar);
    d->airspeed = p->airspeed_kt;
    d->groundspeed = ground_speed_kt(NULL);
    d->groundaltitude = sim_ground_elevation(p->lat, p->lon);
    d->wind_direction = p->wind_dir;
    d->wind_velocity = p->wind_kt;
    d->com1 = p->com1;
    d->com2 = p->com2;
    d->com1vol = p->com1vol;
    d->com2vol = p->com2vol;
    d->com1status = p->com1status;
    d->com2status = p->com2status;
    d->com1transmit = p->com1transmit;
    d->com2transmit = p->com2transmit;
    d->com1receive = p->com1receive;
    d->com2receive = p->com2receive;
    d->xpndr = p->xpndr_code;
    d->xpndr_state = p->xpndr_state;
    d->xpndr_ident = p->xpndr_ident;

    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    time_t simt = (time_t)floor(ts.tv_sec + ts.tv_nsec / 1e9 + p->clock_offset_s);
    struct tm z;
    gmtime_r(&simt, &z);
    d->zulu_time = z.tm_hour * 3600 + z.tm_min * 60 + z.tm_sec;
    long local = d->zulu_time + (long)llround(p->utc_offset_h * 3600.0);
    d->local_time = (int32_t)(((local % 86400) + 86400) % 86400);
    d->day_of_week = z.tm_wday;
    d->day_of_year = z.tm_yday + 1;
    d->absolute_time = (int64_t)simt + 62135596800LL; /* seconds from 0001-01-01 to 1970-01-01 */
    d->camera = p->camera;
    d->on_ground = p->on_ground;
    d->engine_1_on = p->engine_on[0];
    d->engine_2_on = p->engine_on[1];
    d->wing_span = (float)p->wing_span_ft;
}

simobj_t *sim_find_object(int id)
{
    for (int i = 0; i < g_sim.object_count; i++)
        if (g_sim.objects[i].id == id) return &g_sim.objects[i];
    return NULL;
}

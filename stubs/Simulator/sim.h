/* Stand-in for the flight simulator behind the simulator library: shared declarations of the
 * simulated player aircraft, the world it flies in and the objects the program injects. */
#ifndef SIM_H
#define SIM_H

#include <stdint.h>
#include <pthread.h>

#define EXPORT __attribute__((visibility("default")))

/* HRESULTs the native calls answer with. */
#define SIM_S_OK 0
#define SIM_E_FAIL ((int)0x80004005u)
#define SIM_E_INVALIDARG ((int)0x80070057u)

/* ---- interop layouts (field order is the contract with src/) ---------------------------- */

typedef struct {
    double latitude;
    double longitude;
    double altitude;
    double altitude_pressure;
    double altitude_true;
    double heading;
    double heading_magnetic;
    double airspeed;
    double groundspeed;
    double groundaltitude;
    double wind_direction;
    double wind_velocity;
    double com1;
    double com2;
    float com1vol;
    float com2vol;
    int32_t com1status;
    int32_t com2status;
    int32_t com1transmit;
    int32_t com2transmit;
    int32_t com1receive;
    int32_t com2receive;
    double xpndr;
    int32_t xpndr_state;
    int32_t xpndr_ident;
    int32_t zulu_time;
    int32_t local_time;
    int32_t day_of_week;
    int32_t day_of_year;
    int64_t absolute_time;
    int32_t camera;
    int32_t on_ground;
    int32_t engine_1_on;
    int32_t engine_2_on;
    float wing_span;
} PlayerAircraftData;

typedef struct {
    double groundAltitude;
    double planeAltitude;
    double groundVelocity;
} SimObjectData;

typedef struct {
    char atcType[32];
    char atcId[32];
    int32_t isHeavy;
    char atcModel[32];
    char title[256];
} AircraftIdentityData;

typedef struct {
    double flapsLeft, flapsRight, slatsLeft, slatsRight, spoilersLeft, spoilersRight;
    double n1_1, n1_2, n1_3, n1_4;
    double n2_1, n2_2, n2_3, n2_4;
    double thr1, thr2, thr3, thr4;
    double jetThrust1, jetThrust2, jetThrust3, jetThrust4;
    int32_t lightNav, lightBeacon, lightLanding, lightTaxi, lightStrobe;
    int32_t eng1Combustion, eng2Combustion, eng3Combustion, eng4Combustion;
} NativeTrafficAnimState;

/* ---- settings file (INI) ------------------------------------------------------------------ */

typedef struct {
    char *key;   /* NULL for a bare line */
    char *value; /* the whole line for a bare line */
} ini_entry;

typedef struct {
    char *name;
    ini_entry *entries;
    int count;
} ini_section;

typedef struct {
    ini_section *sections;
    int count;
} ini_file;

ini_file *ini_load(const char *path);
void ini_free(ini_file *ini);
ini_section *ini_section_get(ini_file *ini, const char *name);
const char *ini_get(ini_file *ini, const char *section, const char *key);

/* ---- the world ---------------------------------------------------------------------------- */

enum { LIGHT_NAV = 1, LIGHT_LANDING = 2, LIGHT_TAXI = 4, LIGHT_BEACON = 8, LIGHT_STROBE = 16 };
enum { OBJ_AIRCRAFT = 1, OBJ_SCENERY = 2, OBJ_PARKED = 3 };

typedef struct {
    int object_id;       /* jetways are sim objects too */
    int parking_index;
    double lat, lon, heading;
    int extended;        /* 1 docked to an aircraft */
    int docked_aircraft; /* object id it serves */
    int retracted_by_sim;/* the aircraft moved away while docked */
} jetway_t;

typedef struct {
    char icao[8];
    char name[64];
    double lat, lon, elevation_ft;
    jetway_t *jetways;
    int jetway_count;
} airport_t;

typedef struct {
    int id;
    int kind;
    char type[128];
    char livery[128];
    char tail[32];
    char callsign[32];
    char xpndr[8];
    int xpndr_on;
    double lat, lon, alt_ft, heading, pitch, bank, speed_kt, cg_alt_ft;
    int on_ground;
    int lights;
    int freeze_control, freeze_alt, freeze_att;
    int gear_down, spoilers, flaps, reversers, throttle_pct, baro_set;
    int engines[4];
    double n1[4], n2[4], thr[4];
    float rudder, elevator, aileron;
    NativeTrafficAnimState anim;
    int has_anim;
} simobj_t;

typedef struct {
    int request_id;
    int object_id;
    int registered;
} request_t;

typedef struct {
    /* player aircraft */
    double lat, lon, alt_ft, heading, airspeed_kt, vs_fpm, turn_rate_dps;
    int on_ground;
    int engine_on[2];
    double com1, com1_standby, com2, com2_standby;
    float com1vol, com2vol;
    int com1status, com2status, com1transmit, com2transmit, com1receive, com2receive;
    int xpndr_code, xpndr_state, xpndr_ident;
    int camera;
    double wing_span_ft;
    char title[256], atc_type[32], atc_id[32], atc_model[32];
    int heavy;
    /* world */
    double magvar, terrain_ft, wind_dir, wind_kt, qnh_hpa, utc_offset_h;
    double clock_offset_s; /* sim clock minus real clock */
} player_world_t;

typedef struct {
    int installed;
    int toolbar;
    char menu_file[512];
    char **parking; int parking_count;
    char **operators; int operator_count;
    /* L:vars */
    int menu_open, menu_state, menu_updated, page, page_offset;
    float remote_control, pushback_status;
    int chosen_parking; /* -1 none */
    int follow_me;
} gsx_t;

typedef struct {
    pthread_mutex_t lock;
    int open;
    int registered_definition;
    char settings_path[1024];
    long long settings_mtime_ns;
    double last_settings_check;
    ini_file *settings;      /* last file read, to apply only what changed */
    player_world_t p;
    double last_advance;     /* monotonic seconds */
    airport_t *airports; int airport_count;
    char **liveries; int livery_count;
    simobj_t *objects; int object_count, object_cap;
    int next_object_id;
    request_t *requests; int request_count, request_cap;
    /* queued dispatch messages */
    int pending_assignments;
    int enumeration_requested, enumeration_complete;
    char jetway_requested_icao[8];
    int jetway_request_pending;
    jetway_t *jetways; int jetway_count; /* jetway data loaded for one airport */
    char jetway_icao[8];
    gsx_t gsx;
} sim_t;

extern sim_t g_sim;

double sim_now_monotonic(void);
void sim_lock(void);
void sim_unlock(void);
int sim_ensure_loaded(void);        /* reads the settings file once; 0 ok */
void sim_check_settings(void);      /* re-reads the settings file when it changed */
void sim_advance(void);             /* moves the world on to now */
simobj_t *sim_find_object(int id);
double sim_ground_elevation(double lat, double lon);
int sim_nearest_airport(double lat, double lon, double max_km);
void sim_destination(double lat, double lon, double bearing_deg, double dist_m, double *olat, double *olon);
double sim_distance_m(double lat1, double lon1, double lat2, double lon2);
void sim_copy_str(char *dst, size_t size, const char *src);
void sim_load_world_sections(void);
void sim_fill_player(PlayerAircraftData *d);
void jetway_on_object_moved(simobj_t *o);
void jetway_on_object_removed(int object_id);
void jetway_clear(void);
void jetway_dispatch(void);
void gsx_reset(void);

#endif

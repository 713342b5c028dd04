/* Stand-in for the ground-handling add-on as the simulator library's gsx* exports see it: its
 * menu variables, and the menu file it writes (title line, then one option a line) for the
 * parking, follow-me, handling-operator and services pages, with parking and operators from the
 * settings file's [gsx] section. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "sim.h"

enum { PAGE_NONE, PAGE_SERVICES, PAGE_PARKING, PAGE_FOLLOWME, PAGE_OPERATOR, PAGE_CHANGE_PARKING };

#define PARKING_PER_PAGE 10
#define MAX_OPTIONS 16

static const char *services[] = {
    "Request Deboarding", "Request Catering Service", "Request Refueling", "Request Boarding",
    "Prepare for Push-back and Departure", "Operate jetway", "Customize parking positions",
};
#define SERVICE_PUSHBACK 4

static int push_operator; /* the operator page was reached from the pushback request */

void gsx_reset(void)
{
    gsx_t *g = &g_sim.gsx;
    g->menu_open = g->menu_state = g->menu_updated = 0;
    g->page = PAGE_NONE;
    g->page_offset = 0;
    g->remote_control = 0;
    g->pushback_status = 0;
    g->chosen_parking = -1;
    g->follow_me = 0;
}

static const char *airport_name(void)
{
    int a = sim_nearest_airport(g_sim.p.lat, g_sim.p.lon, 15.0);
    if (a < 0) return "this location";
    return g_sim.airports[a].name[0] ? g_sim.airports[a].name : g_sim.airports[a].icao;
}

static int page_options(const char **opts, char *title, size_t title_size)
{
    gsx_t *g = &g_sim.gsx;
    int n = 0;
    switch (g->page) {
    case PAGE_SERVICES:
        snprintf(title, title_size, "Activate Services at %s", airport_name());
        for (size_t i = 0; i < sizeof services / sizeof services[0]; i++) opts[n++] = services[i];
        break;
    case PAGE_PARKING:
        snprintf(title, title_size, "Select parking at %s", airport_name());
        for (int i = g->page_offset; i < g->parking_count && n < PARKING_PER_PAGE; i++) opts[n++] = g->parking[i];
        if (g->parking_count > PARKING_PER_PAGE) opts[n++] = "Next Page";
        break;
    case PAGE_FOLLOWME:
        snprintf(title, title_size, "Request Follow Me?");
        opts[n++] = "Yes, request a Follow Me car";
        opts[n++] = "No, thanks";
        break;
    case PAGE_OPERATOR:
        snprintf(title, title_size, "Select handling operator");
        opts[n++] = "GSX choice";
        for (int i = 0; i < g->operator_count && n < MAX_OPTIONS; i++) opts[n++] = g->operators[i];
        break;
    case PAGE_CHANGE_PARKING:
        snprintf(title, title_size, "Change parking?");
        opts[n++] = g->chosen_parking >= 0 && g->chosen_parking < g->parking_count ? g->parking[g->chosen_parking] : "";
        opts[n++] = "Yes, select another position";
        opts[n++] = "No, keep this position";
        break;
    default:
        title[0] = 0;
    }
    return n;
}

static void show(int page)
{
    gsx_t *g = &g_sim.gsx;
    g->page = page;
    g->menu_state = page == PAGE_NONE ? 0 : 1;
    g->menu_open = page != PAGE_NONE;
    g->menu_updated = 1;
    if (page == PAGE_NONE || !g->menu_file[0]) return;
    const char *opts[MAX_OPTIONS];
    char title[128];
    int n = page_options(opts, title, sizeof title);
    FILE *f = fopen(g->menu_file, "w");
    if (!f) return;
    fprintf(f, "%s\n", title);
    for (int i = 0; i < n; i++) fprintf(f, "%s\n", opts[i]);
    fclose(f);
}

static double player_groundspeed(void)
{
    PlayerAircraftData d;
    sim_fill_player(&d);
    return d.groundspeed;
}

EXPORT float gsxGetStarted(void)
{
    sim_lock();
    sim_ensure_loaded();
    float r = g_sim.gsx.installed ? 1.0f : 0.0f;
    sim_unlock();
    return r;
}

EXPORT int getGSXDisplayToolbar(void)
{
    sim_lock();
    sim_ensure_loaded();
    int r = g_sim.gsx.installed && g_sim.gsx.toolbar;
    sim_unlock();
    return r;
}

/* True once after each menu change. */
EXPORT int gsxGetMenuStateUpdate(void)
{
    sim_lock();
    int r = g_sim.gsx.menu_updated;
    g_sim.gsx.menu_updated = 0;
    sim_unlock();
    return r;
}

/* 1 while a menu is shown and waiting for a choice, 0 closed. */
EXPORT int gsxGetMenuState(void)
{
    sim_lock();
    int r = g_sim.gsx.menu_state;
    sim_unlock();
    return r;
}

EXPORT float gsxGetRemoteControl(void)
{
    sim_lock();
    float r = g_sim.gsx.remote_control;
    sim_unlock();
    return r;
}

EXPORT float gsxSetRemoteControl(float value)
{
    sim_lock();
    g_sim.gsx.remote_control = value;
    sim_unlock();
    return value;
}

/* 0 none, 1 requested, 2 handling confirmed; back to 0 once the aircraft is airborne. */
EXPORT float gsxGetPushbackStatus(void)
{
    sim_lock();
    if (g_sim.open) { sim_check_settings(); sim_advance(); }
    if (!g_sim.p.on_ground) g_sim.gsx.pushback_status = 0;
    float r = g_sim.gsx.pushback_status;
    sim_unlock();
    return r;
}

/* Opening shows the services page to an aircraft standing on the ground, and the parking pages
 * to one arriving (airborne or rolling). */
EXPORT float gsxSetMenuOpen(float value)
{
    sim_lock();
    sim_ensure_loaded();
    if (g_sim.open) { sim_check_settings(); sim_advance(); }
    gsx_t *g = &g_sim.gsx;
    if (!g->installed) { sim_unlock(); return 0; }
    if (value == 0) {
        show(PAGE_NONE);
    } else if (g_sim.p.on_ground && player_groundspeed() < 1.0) {
        push_operator = 0;
        show(PAGE_SERVICES);
    } else {
        push_operator = 0;
        g->page_offset = 0;
        show(g->chosen_parking >= 0 ? PAGE_CHANGE_PARKING : PAGE_PARKING);
    }
    sim_unlock();
    return value;
}

EXPORT float gsxSetMenuChoice(float value)
{
    sim_lock();
    gsx_t *g = &g_sim.gsx;
    const char *opts[MAX_OPTIONS];
    char title[128];
    int n = page_options(opts, title, sizeof title);
    int c = (int)lroundf(value);
    if (!g->installed || g->menu_state != 1 || c < 0 || c >= n) { sim_unlock(); return -1; }
    switch (g->page) {
    case PAGE_SERVICES:
        if (c == SERVICE_PUSHBACK) {
            g->pushback_status = 1;
            push_operator = 1;
            show(PAGE_OPERATOR);
        } else {
            show(PAGE_NONE);
        }
        break;
    case PAGE_PARKING:
        if (strcmp(opts[c], "Next Page") == 0) {
            g->page_offset += PARKING_PER_PAGE;
            if (g->page_offset >= g->parking_count) g->page_offset = 0;
            show(PAGE_PARKING);
        } else {
            g->chosen_parking = g->page_offset + c;
            show(PAGE_FOLLOWME);
        }
        break;
    case PAGE_FOLLOWME:
        g->follow_me = c == 0;
        show(PAGE_OPERATOR);
        break;
    case PAGE_OPERATOR:
        if (push_operator) g->pushback_status = 2;
        push_operator = 0;
        show(PAGE_NONE);
        break;
    case PAGE_CHANGE_PARKING:
        if (c == 1) { g->page_offset = 0; show(PAGE_PARKING); }
        else show(PAGE_NONE);
        break;
    }
    sim_unlock();
    return value;
}

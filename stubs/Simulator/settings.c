/* Stand-in for the simulator's own configuration: a small INI reader for the scenario settings
 * file (sections, key = value lines, bare lines, ';' or '#' comments). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include "sim.h"

static char *trim(char *s)
{
    while (*s && isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static void strip_comment(char *s)
{
    /* A comment starts at ';' or '#' at the line start or after white space. */
    for (char *c = s; *c; c++) {
        if ((*c == ';' || *c == '#') && (c == s || isspace((unsigned char)c[-1]))) {
            *c = 0;
            return;
        }
    }
}

static ini_section *add_section(ini_file *ini, const char *name)
{
    ini->sections = realloc(ini->sections, sizeof(ini_section) * (ini->count + 1));
    ini_section *s = &ini->sections[ini->count++];
    s->name = strdup(name);
    s->entries = NULL;
    s->count = 0;
    return s;
}

static void add_entry(ini_section *s, const char *key, const char *value)
{
    s->entries = realloc(s->entries, sizeof(ini_entry) * (s->count + 1));
    s->entries[s->count].key = key ? strdup(key) : NULL;
    s->entries[s->count].value = strdup(value);
    s->count++;
}

ini_file *ini_load(const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    ini_file *ini = calloc(1, sizeof(ini_file));
    ini_section *cur = add_section(ini, "");
    char line[4096];
    while (fgets(line, sizeof line, f)) {
        strip_comment(line);
        char *t = trim(line);
        if (!*t) continue;
        if (*t == '[') {
            char *end = strchr(t, ']');
            if (end) *end = 0;
            cur = add_section(ini, trim(t + 1));
            continue;
        }
        char *eq = strchr(t, '=');
        if (eq) {
            *eq = 0;
            add_entry(cur, trim(t), trim(eq + 1));
        } else {
            add_entry(cur, NULL, t);
        }
    }
    fclose(f);
    return ini;
}

void ini_free(ini_file *ini)
{
    if (!ini) return;
    for (int i = 0; i < ini->count; i++) {
        ini_section *s = &ini->sections[i];
        for (int j = 0; j < s->count; j++) {
            free(s->entries[j].key);
            free(s->entries[j].value);
        }
        free(s->entries);
        free(s->name);
    }
    free(ini->sections);
    free(ini);
}

ini_section *ini_section_get(ini_file *ini, const char *name)
{
    if (!ini) return NULL;
    for (int i = 0; i < ini->count; i++)
        if (strcasecmp(ini->sections[i].name, name) == 0) return &ini->sections[i];
    return NULL;
}

const char *ini_get(ini_file *ini, const char *section, const char *key)
{
    ini_section *s = ini_section_get(ini, section);
    if (!s) return NULL;
    /* The last line naming a key wins. */
    for (int j = s->count - 1; j >= 0; j--)
        if (s->entries[j].key && strcasecmp(s->entries[j].key, key) == 0) return s->entries[j].value;
    return NULL;
}

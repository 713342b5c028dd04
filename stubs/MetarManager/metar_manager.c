/* Stand-in for metar_manager.dll: keeps the session token and the temperature it is given, in
 * this process, and hands out copies the caller frees with free_metar_key. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *token;
static int64_t temperature;

EXPORT void update_token(const char *jwt)
{
    char *copy = jwt ? strdup(jwt) : NULL;
    pthread_mutex_lock(&lock);
    free(token);
    token = copy;
    pthread_mutex_unlock(&lock);
}

/* A copy of the token kept (empty when none was given yet); release it with free_metar_key. */
EXPORT char *get_token(void)
{
    pthread_mutex_lock(&lock);
    char *copy = strdup(token ? token : "");
    pthread_mutex_unlock(&lock);
    return copy;
}

EXPORT void *free_metar_key(void *key)
{
    free(key);
    return NULL;
}

EXPORT void store_temperature(int64_t value)
{
    pthread_mutex_lock(&lock);
    temperature = value;
    pthread_mutex_unlock(&lock);
}

EXPORT int64_t get_temperature(void)
{
    pthread_mutex_lock(&lock);
    int64_t v = temperature;
    pthread_mutex_unlock(&lock);
    return v;
}

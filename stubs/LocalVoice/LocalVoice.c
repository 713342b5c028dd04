/* Stand-in for the LocalVoice DLL (offline phonemizer and voice model): speaks the text it is
 * given into the WAV path, and gives its phonemes as IPA, by handing on to Debian's espeak-ng. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

extern char **environ;

/* Resource ids the program asks for, as the library's embedded resources were numbered. */
#define RES_PHONEME_DICT 1003
#define RES_VOICE_MODEL 1007
#define RES_VOICE_CONFIG 1008
#define ESPEAK_RATE 22050 /* espeak-ng writes 22050 Hz mono WAV */

#define ERR_NO_ESPEAK -1
#define ERR_BAD_RESOURCE -2
#define ERR_NOT_INITIALISED -3
#define ERR_BAD_ARGS -4
#define ERR_SYNTH_FAILED -5

typedef struct {
    int sample_rate;
} model_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int phonemizer_ready;
static model_t *models[16];
static int model_count;

static const char *espeak(void)
{
    const char *e = getenv("LOCALVOICE_ESPEAK");
    return e && *e ? e : "espeak-ng";
}

static const char *voice(void)
{
    const char *v = getenv("LOCALVOICE_VOICE");
    return v && *v ? v : "en";
}

/* Runs espeak-ng with argv (NULL-terminated), feeding text on stdin when given and collecting
 * stdout into out (NUL-terminated) when given. Returns the exit status or -1. */
static int run(char *const argv[], const char *text, char *out, size_t out_size)
{
    int in_pipe[2] = { -1, -1 }, out_pipe[2] = { -1, -1 };
    if (text && pipe2(in_pipe, O_CLOEXEC) != 0) return -1;
    if (pipe2(out_pipe, O_CLOEXEC) != 0) { if (text) { close(in_pipe[0]); close(in_pipe[1]); } return -1; }
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    if (text) {
        posix_spawn_file_actions_adddup2(&fa, in_pipe[0], 0);
        posix_spawn_file_actions_addclose(&fa, in_pipe[1]);
    } else {
        posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", 0, 0);
    }
    posix_spawn_file_actions_adddup2(&fa, out_pipe[1], 1);
    posix_spawn_file_actions_addclose(&fa, out_pipe[0]);
    posix_spawn_file_actions_addopen(&fa, 2, "/dev/null", 1, 0);
    pid_t pid;
    int rc = posix_spawnp(&pid, argv[0], &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    if (text) close(in_pipe[0]);
    close(out_pipe[1]);
    if (rc != 0) {
        if (text) close(in_pipe[1]);
        close(out_pipe[0]);
        return -1;
    }
    if (text) {
        size_t len = strlen(text), off = 0;
        while (off < len) {
            ssize_t w = write(in_pipe[1], text + off, len - off);
            if (w <= 0) break;
            off += (size_t)w;
        }
        close(in_pipe[1]);
    }
    size_t got = 0;
    char buf[4096];
    ssize_t r;
    while ((r = read(out_pipe[0], buf, sizeof buf)) > 0) {
        if (out && got + 1 < out_size) {
            size_t take = (size_t)r < out_size - 1 - got ? (size_t)r : out_size - 1 - got;
            memcpy(out + got, buf, take);
            got += take;
        }
    }
    close(out_pipe[0]);
    if (out && out_size) out[got] = 0;
    int status = 0;
    pid_t w;
    while ((w = waitpid(pid, &status, 0)) < 0 && errno == EINTR) {}
    /* A host that reaps every child (ECHILD here) leaves the outcome to the caller's checks. */
    if (w < 0) return errno == ECHILD ? 0 : -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

static int espeak_available(void)
{
    char *argv[] = { (char *)espeak(), "--version", NULL };
    return run(argv, NULL, NULL, 0) == 0;
}

EXPORT int LocalVoice_InitPhonemizerFromResource(int dictResId, int configResId)
{
    if (dictResId != RES_PHONEME_DICT || configResId != RES_VOICE_CONFIG) return ERR_BAD_RESOURCE;
    if (!espeak_available()) return ERR_NO_ESPEAK;
    pthread_mutex_lock(&lock);
    phonemizer_ready = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT void *LocalVoice_LoadEmbeddedModel(int resId, int sampleRate)
{
    if (resId != RES_VOICE_MODEL || sampleRate != ESPEAK_RATE) return NULL;
    if (!espeak_available()) return NULL;
    pthread_mutex_lock(&lock);
    model_t *m = NULL;
    if (model_count < (int)(sizeof models / sizeof models[0])) {
        m = calloc(1, sizeof *m);
        m->sample_rate = sampleRate;
        models[model_count++] = m;
    }
    pthread_mutex_unlock(&lock);
    return m;
}

static int known_model(void *handle)
{
    for (int i = 0; i < model_count; i++)
        if (models[i] == handle) return 1;
    return 0;
}

/* Speaker ids pick one of espeak-ng's voice variants; the length scale sets the speaking rate
 * (1.0 is espeak-ng's 175 words a minute, larger is slower); noise raises the pitch range and
 * noiseW the gap between words. The path may use either slash. */
EXPORT int LocalVoice_TextToFile(void *handle, const char *text, int sid, float noise, float length, float noiseW,
                                 const char *wavPath)
{
    static const char *variants[] = { "m1", "m2", "m3", "m4", "m5", "m6", "m7", "f1", "f2", "f3", "f4" };
    if (!text || !*text || !wavPath || !*wavPath || length <= 0) return ERR_BAD_ARGS;
    pthread_mutex_lock(&lock);
    int ok = phonemizer_ready && known_model(handle);
    pthread_mutex_unlock(&lock);
    if (!ok) return ERR_NOT_INITIALISED;

    char path[4096];
    snprintf(path, sizeof path, "%s", wavPath);
    for (char *c = path; *c; c++) if (*c == '\\') *c = '/';

    int nv = (int)(sizeof variants / sizeof variants[0]);
    char voice_arg[128], rate[16], pitch[16], gap[16];
    snprintf(voice_arg, sizeof voice_arg, "%s+%s", voice(), variants[((sid % nv) + nv) % nv]);
    int wpm = (int)(175.0f / length + 0.5f);
    if (wpm < 80) wpm = 80;
    if (wpm > 450) wpm = 450;
    snprintf(rate, sizeof rate, "%d", wpm);
    int p = 30 + (int)(noise * 40.0f);
    snprintf(pitch, sizeof pitch, "%d", p < 0 ? 0 : p > 99 ? 99 : p);
    int g = (int)(noiseW * 2.0f);
    snprintf(gap, sizeof gap, "%d", g < 0 ? 0 : g);

    /* Written beside the target and renamed into place, so the program (which waits for the file) never reads half of it. */
    char part[4112];
    snprintf(part, sizeof part, "%s.part", path);
    char *argv[] = { (char *)espeak(), "-v", voice_arg, "-s", rate, "-p", pitch, "-g", gap, "-w", part, "--stdin", NULL };
    int rc = run(argv, text, NULL, 0);
    struct stat st;
    if (rc != 0 || stat(part, &st) != 0 || st.st_size <= 44 || rename(part, path) != 0) { unlink(part); return ERR_SYNTH_FAILED; }
    return 0;
}

/* Writes the IPA of the text (UTF-8) into outIpa and returns its length in bytes. */
EXPORT int LocalVoice_TextToIPA(const char *text, unsigned char *outIpa, int maxLen)
{
    if (!text || !outIpa || maxLen <= 0) return ERR_BAD_ARGS;
    pthread_mutex_lock(&lock);
    int ok = phonemizer_ready;
    pthread_mutex_unlock(&lock);
    if (!ok) return ERR_NOT_INITIALISED;
    char *argv[] = { (char *)espeak(), "-q", "--ipa", "-v", (char *)voice(), "--stdin", NULL };
    char *buf = malloc((size_t)maxLen + 1);
    int rc = run(argv, text, buf, (size_t)maxLen + 1);
    if (rc != 0) { free(buf); return ERR_SYNTH_FAILED; }
    /* One line per clause: join them with spaces and trim the ends. */
    size_t n = 0;
    for (char *c = buf; *c; c++) {
        char ch = *c == '\n' ? ' ' : *c;
        if (ch == ' ' && (n == 0 || outIpa[n - 1] == ' ')) continue;
        if ((int)n < maxLen) outIpa[n++] = (unsigned char)ch;
    }
    while (n > 0 && outIpa[n - 1] == ' ') n--;
    if ((int)n < maxLen) outIpa[n] = 0;
    free(buf);
    return (int)n;
}

EXPORT void LocalVoice_Shutdown(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < model_count; i++) free(models[i]);
    model_count = 0;
    phonemizer_ready = 0;
    pthread_mutex_unlock(&lock);
}

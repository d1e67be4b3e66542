// Stands in for Windows' service control manager and the session calls the service makes:
// advapi32 StartServiceCtrlDispatcher, RegisterServiceCtrlHandlerEx, SetServiceStatus,
// CreateProcessAsUser; kernel32 WTSGetActiveConsoleSessionId, CloseHandle; wtsapi32
// WTSQueryUserToken; userenv CreateEnvironmentBlock, DestroyEnvironmentBlock. Mono binds them to
// libscm.so through <dllmap> in App.config. SIGTERM or SIGINT sends the service a stop, SIGHUP a
// session change for a logon and SIGUSR1 one for a lock; each status the service reports is a
// line on stderr. The console session is the X display of $DISPLAY, its user the owner of that
// display's socket.
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_TOKEN 1008

typedef uint16_t wchar;
typedef struct { const wchar *name; void (*main)(uint32_t argc, wchar **argv); } table_entry;
typedef uint32_t (*handler_ex)(uint32_t control, uint32_t type, void *data, void *context);
typedef struct { uint32_t type, state, accepted, exit_code, specific_exit_code, checkpoint, wait_hint; } service_status;
typedef struct { void *process, *thread; uint32_t pid, tid; } process_information;
// A handle: a user token (uid, gid) or a process (pid).
typedef struct { uid_t uid; gid_t gid; pid_t pid; } handle;

static char *utf8(const wchar *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(3 * n + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

// ---- the service control manager ----

static struct { char *name; handler_ex handler; void *context; uint32_t accepted; } service;
static int signals[2];
uint32_t WTSGetActiveConsoleSessionId(void);

// ServiceMain runs on a thread of its own; a zero byte on the pipe tells the dispatcher it returned.
static void *service_main(void *entry)
{
    static wchar *argv[2];
    argv[0] = (wchar *)((const table_entry *)entry)->name;
    ((const table_entry *)entry)->main(1, argv);
    unsigned char done = 0;
    if (write(signals[1], &done, 1) < 0) { }
    return NULL;
}

// As on Windows, the calling thread delivers the controls that the signals stand for until
// ServiceMain has returned, so the process never ends in the middle of a handler.
int StartServiceCtrlDispatcher(const table_entry *table)
{
    if (!table || !table[0].main) { errno = ERROR_INVALID_PARAMETER; return 0; }
    pthread_t t;
    if (pipe2(signals, O_CLOEXEC) || pthread_create(&t, NULL, service_main, (void *)table)) return 0;
    unsigned char sig;
    while (read(signals[0], &sig, 1) == 1 && sig) {
        uint32_t session[2] = { sizeof session, WTSGetActiveConsoleSessionId() }; // WTSSESSION_NOTIFICATION
        uint32_t control = sig == SIGTERM || sig == SIGINT ? 0x01 : 0x0E, accept = control == 0x01 ? 0x01 : 0x80;
        if (!(service.accepted & accept)) { fprintf(stderr, "scm: %s does not accept control %u\n", service.name, control); continue; }
        fprintf(stderr, "scm: %s control %u\n", service.name, control);
        if (control == 0x0E) service.handler(control, sig == SIGHUP ? 5 /* WTS_SESSION_LOGON */ : 7 /* WTS_SESSION_LOCK */, session, service.context);
        else service.handler(control, 0, NULL, service.context);
    }
    pthread_join(t, NULL);
    return 1;
}

static void on_signal(int sig)
{
    int e = errno;
    unsigned char b = sig;
    if (write(signals[1], &b, 1) < 0) { }
    errno = e;
}

void *RegisterServiceCtrlHandlerEx(const wchar *name, handler_ex handler, void *context)
{
    if (!name || !handler) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    service.name = utf8(name);
    service.handler = handler;
    service.context = context;
    struct sigaction sa = { .sa_handler = on_signal, .sa_flags = SA_RESTART };
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);
    sigaction(SIGHUP, &sa, NULL);
    sigaction(SIGUSR1, &sa, NULL);
    return &service;
}

int SetServiceStatus(void *h, const service_status *s)
{
    static const char *states[] = { "?", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING", "CONTINUE_PENDING", "PAUSE_PENDING", "PAUSED" };
    if (h != &service) { errno = ERROR_INVALID_HANDLE; return 0; }
    service.accepted = s->accepted;
    fprintf(stderr, "scm: %s %s (checkpoint %u, wait %u ms, accepts 0x%x)\n", service.name,
            s->state < 8 ? states[s->state] : "?", s->checkpoint, s->wait_hint, s->accepted);
    return 1;
}

// ---- sessions and processes ----

uint32_t WTSGetActiveConsoleSessionId(void)
{
    const char *d = getenv("DISPLAY");
    return d && d[0] == ':' ? (uint32_t)atoi(d + 1) : 0xFFFFFFFF;
}

int WTSQueryUserToken(uint32_t session, void **token)
{
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/tmp/.X11-unix/X%u", session);
    if (session == 0xFFFFFFFF || stat(path, &st)) { errno = ERROR_NO_TOKEN; return 0; }
    handle *h = calloc(1, sizeof *h);
    h->uid = st.st_uid;
    h->gid = st.st_gid;
    *token = h;
    return 1;
}

int CloseHandle(void *h)
{
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(h);
    return 1;
}

// The block is a copy of this process's environment (as an environ array, the form
// CreateProcessAsUser here takes).
int CreateEnvironmentBlock(char ***env, void *token, int inherit)
{
    size_t n = 0;
    while (environ[n]) n++;
    *env = calloc(n + 1, sizeof **env);
    for (size_t i = 0; i < n; i++) (*env)[i] = strdup(environ[i]);
    return 1;
}

int DestroyEnvironmentBlock(char **env)
{
    for (char **e = env; *e; e++) free(*e);
    free(env);
    return 1;
}

// A PE file with a CLI header (data directory 14) runs under mono.
static int is_dotnet(const char *path)
{
    unsigned char b[1024];
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(b, 1, sizeof b, f);
    fclose(f);
    if (n < 64 || b[0] != 'M' || b[1] != 'Z') return 0;
    uint32_t pe;
    memcpy(&pe, b + 0x3c, 4);
    if ((size_t)pe + 24 + 112 + 15 * 8 > n || memcmp(b + pe, "PE\0\0", 4)) return 0;
    const unsigned char *opt = b + pe + 24;
    uint32_t clr;
    memcpy(&clr, opt + (opt[0] == 0x0b && opt[1] == 0x02 ? 112 : 96) + 14 * 8, 4);
    return clr != 0;
}

static void *reap(void *pid)
{
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

// Runs the command line (split at spaces outside quotes) as a child of this process, as the
// token's user, with the given environment block.
int CreateProcessAsUser(handle *token, const wchar *app, wchar *cmd, void *pa, void *ta, int inherit,
                        uint32_t flags, char **env, const wchar *dir, void *startup, process_information *pi)
{
    if (!token || !cmd) { errno = ERROR_INVALID_PARAMETER; return 0; }
    char *line = utf8(cmd), *argv[66] = { "mono" }, **args = argv + 1;
    int n = 0, quoted = 0;
    for (char *r = line, *w = line; *r && n < 64; ) {
        while (*r == ' ' && !quoted) r++;
        if (!*r) break;
        args[n++] = w;
        for (; *r && (quoted || *r != ' '); r++) if (*r == '"') quoted = !quoted; else *w++ = *r;
        if (*r) r++;
        *w++ = 0;
    }
    if (app) args[0] = utf8(app);
    if (!n) { errno = ERROR_INVALID_PARAMETER; return 0; }
    char **exec = is_dotnet(args[0]) ? argv : args;
    pid_t pid = fork();
    if (pid == 0) {
        if (token->uid != geteuid() && (setgid(token->gid) || setuid(token->uid))) _exit(127);
        execvpe(exec[0], exec, env ? env : environ);
        _exit(127);
    }
    free(line);
    if (app) free(args[0]);
    if (pid < 0) return 0;
    // A thread per child reaps it, so that its exit shows (a zombie still answers kill(pid, 0)).
    pthread_t t;
    pthread_create(&t, NULL, reap, (void *)(intptr_t)pid);
    pthread_detach(t);
    pi->process = calloc(1, sizeof(handle));
    pi->thread = calloc(1, sizeof(handle));
    ((handle *)pi->process)->pid = ((handle *)pi->thread)->pid = pid;
    pi->pid = pi->tid = pid;
    return 1;
}

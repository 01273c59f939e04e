/* Stands in for the Windows service control manager on this machine (net10.0 build only): the
 * advapi32 calls that ServiceControl.cs makes, built with cc into the output folder as
 * advapi32.dll. A service is a key of the registry stand-in,
 * registry/HKEY_LOCAL_MACHINE/SYSTEM/CurrentControlSet/Services/<name>; ChangeServiceConfig
 * writes its values (Start as a dword) as the real SCM does; the running state is the file
 * scm/<name> holding running, stopped or paused (no file: stopped). Errors come back through
 * errno, which .NET hands out as the last Win32 error. */
#include "standin.h"

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_INVALID_SERVICE_CONTROL 1052
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DISABLED 1058
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_DATABASE_DOES_NOT_EXIST 1065
#define RPC_S_SERVER_UNAVAILABLE 1722

#define SERVICE_QUERY_CONFIG 0x0001
#define SERVICE_CHANGE_CONFIG 0x0002
#define SERVICE_QUERY_STATUS 0x0004
#define SERVICE_START 0x0010
#define SERVICE_STOP 0x0020
#define SERVICE_PAUSE_CONTINUE 0x0040
#define SERVICE_INTERROGATE 0x0080
#define SERVICE_NO_CHANGE 0xFFFFFFFFu

#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4
#define SERVICE_PAUSED 7

typedef struct {
    uint32_t dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
        dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
} SERVICE_STATUS;

#define MAGIC_SCM 0x53434D48u
#define MAGIC_SVC 0x53564348u

typedef struct {
    uint32_t magic, access;
    char name[512];               /* the service's key name as stored */
    char key[STANDIN_PATH];       /* its registry folder */
} handle;

static int fail(int code) { errno = code; return 0; }

/* GENERIC_* rights as the SCM maps them for a service. */
static uint32_t map_access(uint32_t a)
{
    if (a & 0x80000000u) a |= SERVICE_QUERY_CONFIG | SERVICE_QUERY_STATUS | SERVICE_INTERROGATE | 0x0008;
    if (a & 0x40000000u) a |= SERVICE_CHANGE_CONFIG;
    if (a & 0x20000000u) a |= SERVICE_START | SERVICE_STOP | SERVICE_PAUSE_CONTINUE | 0x0100;
    if (a & 0x10000000u) a |= 0xF01FF;
    return a;
}

static handle *check(void *h, uint32_t magic)
{
    handle *p = h;
    return p && p->magic == magic ? p : NULL;
}

void *OpenSCManagerW(const wchar16 *machine, const wchar16 *database, uint32_t access)
{
    char db[256];
    if (machine && machine[0]) { errno = RPC_S_SERVER_UNAVAILABLE; return NULL; }
    utf16_to_utf8(database, db, sizeof db);
    if (database && strcasecmp(db, "ServicesActive") != 0) { errno = ERROR_DATABASE_DOES_NOT_EXIST; return NULL; }
    handle *h = calloc(1, sizeof *h);
    h->magic = MAGIC_SCM;
    h->access = access;
    return h;
}

void *OpenServiceW(void *scm, const wchar16 *name, uint32_t access)
{
    char root[STANDIN_PATH], dir[STANDIN_PATH], svc[512], key[STANDIN_PATH];
    if (!check(scm, MAGIC_SCM)) { errno = ERROR_INVALID_HANDLE; return NULL; }
    utf16_to_utf8(name, svc, sizeof svc);
    standin_root(root, sizeof root);
    const char *path[] = { "registry", "HKEY_LOCAL_MACHINE", "SYSTEM", "CurrentControlSet", "Services", svc };
    snprintf(dir, sizeof dir, "%s", root);
    for (size_t i = 0; i < sizeof path / sizeof *path; i++) {
        if (!svc[0] || !standin_find(dir, path[i], 1, key, sizeof key)) { errno = ERROR_SERVICE_DOES_NOT_EXIST; return NULL; }
        snprintf(dir, sizeof dir, "%s", key);
    }
    handle *h = calloc(1, sizeof *h);
    h->magic = MAGIC_SVC;
    h->access = map_access(access);
    snprintf(h->key, sizeof h->key, "%s", dir);
    snprintf(h->name, sizeof h->name, "%s", strrchr(dir, '/') + 1);
    return h;
}

int CloseServiceHandle(void *h)
{
    handle *p = check(h, MAGIC_SCM) ? h : check(h, MAGIC_SVC);
    if (!p) return fail(ERROR_INVALID_HANDLE);
    p->magic = 0;
    free(p);
    return 1;
}

/* The value file of a key ("<name>.<kind>"), any kind, into out; 0 when there is none. */
static int find_value(const char *key, const char *name, char *out, size_t n)
{
    DIR *d = opendir(key);
    if (!d) return 0;
    struct dirent *e;
    int found = 0;
    while (!found && (e = readdir(d))) {
        char stem[1024];
        snprintf(stem, sizeof stem, "%s", e->d_name);
        char *dot = strrchr(stem, '.');
        if (!dot || dot == stem) continue;
        *dot = 0;
        if (standin_same(stem, name)) { snprintf(out, n, "%s/%s", key, e->d_name); found = 1; }
    }
    closedir(d);
    return found;
}

static long read_dword(const char *key, const char *name, long missing)
{
    char file[STANDIN_PATH], text[64] = { 0 };
    if (!find_value(key, name, file, sizeof file) || strcmp(file + strlen(file) - 6, ".dword") != 0) return missing;
    FILE *f = fopen(file, "r");
    if (!f) return missing;
    size_t got = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[got] = 0;
    return (long)(int32_t)strtoll(text, NULL, 0);
}

/* Replaces the value (keeping the name as first written) with text of the given kind. */
static int write_value(const char *key, const char *name, const char *kind, const char *text)
{
    char file[STANDIN_PATH], stem[1024], tmp[STANDIN_PATH], dest[STANDIN_PATH];
    snprintf(stem, sizeof stem, "%s", name);
    if (find_value(key, name, file, sizeof file)) {
        const char *base = strrchr(file, '/') + 1;
        snprintf(stem, sizeof stem, "%.*s", (int)(strrchr(base, '.') - base), base);
        unlink(file);
    }
    snprintf(dest, sizeof dest, "%s/%s.%s", key, stem, kind);
    snprintf(tmp, sizeof tmp, "%s.tmp-%d", dest, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f) return fail(ERROR_ACCESS_DENIED);
    fputs(text, f);
    if (fclose(f) != 0 || rename(tmp, dest) != 0) return fail(ERROR_ACCESS_DENIED);
    return 1;
}

static int write_dword(const char *key, const char *name, uint32_t v)
{
    char text[32];
    snprintf(text, sizeof text, "%d", (int32_t)v);
    return write_value(key, name, "dword", text);
}

static int write_string(const char *key, const char *name, const char *kind, const wchar16 *s)
{
    char text[STANDIN_PATH];
    utf16_to_utf8(s, text, sizeof text);
    return write_value(key, name, kind, text);
}

int ChangeServiceConfigW(void *service, uint32_t type, uint32_t start, uint32_t errorControl,
    const wchar16 *binaryPath, const wchar16 *loadOrderGroup, uint32_t *tagId, const wchar16 *dependencies,
    const wchar16 *serviceStartName, const wchar16 *password, const wchar16 *displayName)
{
    handle *h = check(service, MAGIC_SVC);
    (void)tagId; (void)password;    /* a password lives with the LSA, not in the service's key */
    if (!h) return fail(ERROR_INVALID_HANDLE);
    if (!(h->access & SERVICE_CHANGE_CONFIG)) return fail(ERROR_ACCESS_DENIED);
    if (start != SERVICE_NO_CHANGE && start > 4) return fail(ERROR_INVALID_PARAMETER);
    if (dependencies) return fail(ERROR_CALL_NOT_IMPLEMENTED);
    if (type != SERVICE_NO_CHANGE && !write_dword(h->key, "Type", type)) return 0;
    if (start != SERVICE_NO_CHANGE && !write_dword(h->key, "Start", start)) return 0;
    if (errorControl != SERVICE_NO_CHANGE && !write_dword(h->key, "ErrorControl", errorControl)) return 0;
    if (binaryPath && !write_string(h->key, "ImagePath", "expand_sz", binaryPath)) return 0;
    if (loadOrderGroup && !write_string(h->key, "Group", "sz", loadOrderGroup)) return 0;
    if (serviceStartName && !write_string(h->key, "ObjectName", "sz", serviceStartName)) return 0;
    if (displayName && !write_string(h->key, "DisplayName", "sz", displayName)) return 0;
    return 1;
}

/* scm/<name>: running, stopped, paused or the state's number; no file is stopped. */
static void state_file(const handle *h, char *out, size_t n)
{
    char root[STANDIN_PATH], dir[STANDIN_PATH];
    standin_root(root, sizeof root);
    snprintf(dir, sizeof dir, "%s/scm", root);
    if (!standin_find(dir, h->name, 0, out, n)) snprintf(out, n, "%s/%s", dir, h->name);
}

static uint32_t read_state(const handle *h)
{
    char file[STANDIN_PATH], text[64] = { 0 };
    state_file(h, file, sizeof file);
    FILE *f = fopen(file, "r");
    if (!f) return SERVICE_STOPPED;
    size_t got = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[got] = 0;
    text[strcspn(text, " \r\n")] = 0;
    if (!strcasecmp(text, "running")) return SERVICE_RUNNING;
    if (!strcasecmp(text, "paused")) return SERVICE_PAUSED;
    long v = strtol(text, NULL, 10);
    return v >= 1 && v <= 7 ? (uint32_t)v : SERVICE_STOPPED;
}

static int write_state(const handle *h, const char *state)
{
    char root[STANDIN_PATH], dir[STANDIN_PATH], file[STANDIN_PATH];
    standin_root(root, sizeof root);
    mkdir(root, 0755);
    snprintf(dir, sizeof dir, "%s/scm", root);
    mkdir(dir, 0755);
    state_file(h, file, sizeof file);
    FILE *f = fopen(file, "w");
    if (!f) return fail(ERROR_ACCESS_DENIED);
    fprintf(f, "%s\n", state);
    fclose(f);
    return 1;
}

static void fill_status(const handle *h, SERVICE_STATUS *s)
{
    memset(s, 0, sizeof *s);
    s->dwServiceType = (uint32_t)read_dword(h->key, "Type", 0);
    s->dwCurrentState = read_state(h);
    /* The stand-in takes stop, pause and continue from a started service. */
    if (s->dwCurrentState == SERVICE_RUNNING || s->dwCurrentState == SERVICE_PAUSED) s->dwControlsAccepted = 0x1 | 0x2;
}

int StartServiceW(void *service, uint32_t argc, const wchar16 **argv)
{
    handle *h = check(service, MAGIC_SVC);
    (void)argc; (void)argv;
    if (!h) return fail(ERROR_INVALID_HANDLE);
    if (!(h->access & SERVICE_START)) return fail(ERROR_ACCESS_DENIED);
    if (read_dword(h->key, "Start", -1) == 4) return fail(ERROR_SERVICE_DISABLED);
    if (read_state(h) != SERVICE_STOPPED) return fail(ERROR_SERVICE_ALREADY_RUNNING);
    return write_state(h, "running");
}

int ControlService(void *service, uint32_t control, SERVICE_STATUS *status)
{
    handle *h = check(service, MAGIC_SVC);
    if (!h) return fail(ERROR_INVALID_HANDLE);
    uint32_t need = control == 1 ? SERVICE_STOP : control == 2 || control == 3 ? SERVICE_PAUSE_CONTINUE
        : control == 4 ? SERVICE_INTERROGATE : 0;
    if (!need) return fail(ERROR_INVALID_SERVICE_CONTROL);
    if (!(h->access & need)) return fail(ERROR_ACCESS_DENIED);
    uint32_t state = read_state(h);
    if (state == SERVICE_STOPPED) return fail(ERROR_SERVICE_NOT_ACTIVE);
    if (control == 1 && !write_state(h, "stopped")) return 0;
    if (control == 2 && !write_state(h, "paused")) return 0;
    if (control == 3 && !write_state(h, "running")) return 0;
    if (status) fill_status(h, status);
    return 1;
}

int QueryServiceStatus(void *service, SERVICE_STATUS *status)
{
    handle *h = check(service, MAGIC_SVC);
    if (!h) return fail(ERROR_INVALID_HANDLE);
    if (!(h->access & SERVICE_QUERY_STATUS)) return fail(ERROR_ACCESS_DENIED);
    fill_status(h, status);
    return 1;
}

/* .NET looks for the name with and without the W of CharSet.Unicode. */
void *OpenSCManager(const wchar16 *, const wchar16 *, uint32_t) __attribute__((alias("OpenSCManagerW")));
void *OpenService(void *, const wchar16 *, uint32_t) __attribute__((alias("OpenServiceW")));
int ChangeServiceConfig(void *, uint32_t, uint32_t, uint32_t, const wchar16 *, const wchar16 *, uint32_t *,
    const wchar16 *, const wchar16 *, const wchar16 *, const wchar16 *) __attribute__((alias("ChangeServiceConfigW")));
int StartService(void *, uint32_t, const wchar16 **) __attribute__((alias("StartServiceW")));

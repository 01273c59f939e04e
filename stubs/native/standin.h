/* Stands in for Windows on this machine (net10.0 build only): what the native stand-ins
 * (advapi32.c, shell32.c) share: the stand-in root, UTF-16 text from .NET, and names in the store
 * matched ignoring case with '/' written as %4, as stubs/Standin.cs does. */
#ifndef STANDIN_H
#define STANDIN_H

#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

typedef uint16_t wchar16;

#define STANDIN_PATH 4096

/* .NET keeps its own copy of the environment (a test that points SYSOPT_STANDIN_ROOT elsewhere
 * changes only that copy), so stubs/Standin.cs hands each library a function that writes the
 * root it reads; without it, the root comes from the process environment. */
typedef int (*standin_root_fn)(char *buf, int len);
static standin_root_fn standin_root_provider;

void StandinSetRootProvider(standin_root_fn f) { standin_root_provider = f; }

/* SYSOPT_STANDIN_ROOT, else <LocalApplicationData>/SysOptimizer-standin, where .NET puts
 * LocalApplicationData on Linux: $XDG_DATA_HOME, else $HOME/.local/share. */
static inline void standin_root(char *out, size_t n)
{
    if (standin_root_provider && standin_root_provider(out, (int)n)) return;
    const char *env = getenv("SYSOPT_STANDIN_ROOT");
    if (env && *env) { snprintf(out, n, "%s", env); return; }
    const char *xdg = getenv("XDG_DATA_HOME");
    if (xdg && xdg[0] == '/') { snprintf(out, n, "%s/SysOptimizer-standin", xdg); return; }
    const char *home = getenv("HOME");
    snprintf(out, n, "%s/.local/share/SysOptimizer-standin", home ? home : "");
}

/* UTF-16 (as .NET marshals a Unicode string) to UTF-8; returns the number of units read. */
static inline size_t utf16_to_utf8(const wchar16 *s, char *out, size_t n)
{
    size_t i = 0, o = 0;
    while (s && s[i] && o + 4 < n) {
        uint32_t c = s[i++];
        if (c >= 0xD800 && c < 0xDC00 && s[i] >= 0xDC00 && s[i] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i++] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return i;
}

/* Does the stored file name stand for name, ignoring case? */
static inline int standin_same(const char *file, const char *name)
{
    char un[1024];
    size_t o = 0;
    for (size_t i = 0; file[i] && o + 1 < sizeof un; i++) {
        if (file[i] == '%' && file[i + 1] == '4') { un[o++] = '/'; i++; }
        else un[o++] = file[i];
    }
    un[o] = 0;
    return strcasecmp(un, name) == 0;
}

/* The entry of dir named name (ignoring case) into out; 0 when there is none. */
static inline int standin_find(const char *dir, const char *name, int want_dir, char *out, size_t n)
{
    DIR *d = opendir(dir);
    if (!d) return 0;
    struct dirent *e;
    int found = 0;
    while (!found && (e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..") || !standin_same(e->d_name, name)) continue;
        snprintf(out, n, "%s/%s", dir, e->d_name);
        struct stat st;
        found = stat(out, &st) == 0 && (S_ISDIR(st.st_mode) != 0) == (want_dir != 0);
    }
    closedir(d);
    return found;
}

#endif

/* Stands in for the Windows shell's file operation on this machine (net10.0 build only): the
 * SHFileOperation call of SafeDelete.cs, built with cc into the output folder as shell32.dll.
 * FO_DELETE with FOF_ALLOWUNDO moves each path into <stand-in root>/$Recycle.Bin/ as Windows
 * does: the item as $R<id><ext> beside a $I<id><ext> record (version 2: size, deletion time,
 * original path), where the PowerShell stand-in measures and empties the bin. Without
 * FOF_ALLOWUNDO the paths are deleted for good. */
#define _XOPEN_SOURCE 700
#include "standin.h"
#include <fcntl.h>
#include <ftw.h>
#include <time.h>

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x0040
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_CALL_NOT_IMPLEMENTED 120

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const wchar16 *pFrom;
    const wchar16 *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;    /* BOOL */
    void *hNameMappings;
    const wchar16 *lpszProgressTitle;
} SHFILEOPSTRUCTW;

static int64_t tree_bytes;
static int add_size(const char *p, const struct stat *st, int flag, struct FTW *f)
{
    (void)p; (void)f;
    if (flag == FTW_F) tree_bytes += st->st_size;
    return 0;
}

static int remove_entry(const char *p, const struct stat *st, int flag, struct FTW *f)
{
    (void)st; (void)flag; (void)f;
    return remove(p);
}

static int remove_tree(const char *path) { return nftw(path, remove_entry, 32, FTW_DEPTH | FTW_PHYS); }

/* Copies a tree, for a bin on another file system than the path. */
static int copy_tree(const char *src, const char *dst)
{
    struct stat st;
    if (lstat(src, &st) != 0) return -1;
    if (S_ISLNK(st.st_mode)) {
        char target[STANDIN_PATH];
        ssize_t n = readlink(src, target, sizeof target - 1);
        if (n < 0) return -1;
        target[n] = 0;
        return symlink(target, dst);
    }
    if (S_ISDIR(st.st_mode)) {
        if (mkdir(dst, st.st_mode & 07777) != 0) return -1;
        DIR *d = opendir(src);
        if (!d) return -1;
        struct dirent *e;
        int rc = 0;
        while (rc == 0 && (e = readdir(d))) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            char s[STANDIN_PATH], t[STANDIN_PATH];
            snprintf(s, sizeof s, "%s/%s", src, e->d_name);
            snprintf(t, sizeof t, "%s/%s", dst, e->d_name);
            rc = copy_tree(s, t);
        }
        closedir(d);
        return rc;
    }
    int in = open(src, O_RDONLY), out = in < 0 ? -1 : open(dst, O_WRONLY | O_CREAT | O_EXCL, st.st_mode & 07777);
    char buf[65536];
    ssize_t n = 0;
    while (out >= 0 && (n = read(in, buf, sizeof buf)) > 0)
        if (write(out, buf, (size_t)n) != n) { n = -1; break; }
    if (in >= 0) close(in);
    if (out >= 0) close(out);
    return in < 0 || out < 0 || n < 0 ? -1 : 0;
}

static void put64(FILE *f, int64_t v) { for (int i = 0; i < 8; i++) fputc((int)((uint64_t)v >> (8 * i)) & 0xFF, f); }

static int recycle(const char *path, const wchar16 *original, size_t units)
{
    char root[STANDIN_PATH], bin[STANDIN_PATH], r[STANDIN_PATH], info[STANDIN_PATH], id[7];
    standin_root(root, sizeof root);
    mkdir(root, 0755);
    snprintf(bin, sizeof bin, "%s/$Recycle.Bin", root);
    mkdir(bin, 0755);
    const char *base = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    const char *dot = strrchr(base, '.');
    const char *ext = dot && dot != base ? dot : "";
    static const char alnum[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    static unsigned seed;
    if (!seed) seed = (unsigned)time(NULL) ^ (unsigned)getpid();
    struct stat st;
    do {
        for (int i = 0; i < 6; i++) id[i] = alnum[rand_r(&seed) % 36];
        id[6] = 0;
        snprintf(r, sizeof r, "%s/$R%s%s", bin, id, ext);
    } while (lstat(r, &st) == 0);
    snprintf(info, sizeof info, "%s/$I%s%s", bin, id, ext);

    tree_bytes = 0;
    nftw(path, add_size, 32, FTW_PHYS);
    if (rename(path, r) != 0) {
        if (errno != EXDEV) return ERROR_ACCESS_DENIED;
        if (copy_tree(path, r) != 0) { remove_tree(r); return ERROR_ACCESS_DENIED; }
        remove_tree(path);
    }
    FILE *f = fopen(info, "wb");
    if (!f) return 0;
    put64(f, 2);
    put64(f, tree_bytes);
    put64(f, ((int64_t)time(NULL) + 11644473600LL) * 10000000LL);  /* FILETIME */
    uint32_t len = (uint32_t)units + 1;
    for (int i = 0; i < 4; i++) fputc((int)(len >> (8 * i)) & 0xFF, f);
    for (size_t i = 0; i < units; i++) { fputc(original[i] & 0xFF, f); fputc(original[i] >> 8, f); }
    fputc(0, f); fputc(0, f);
    fclose(f);
    return 0;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    int first = 0;
    if (!op) return ERROR_CALL_NOT_IMPLEMENTED;
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != FO_DELETE) return ERROR_CALL_NOT_IMPLEMENTED;
    /* pFrom: paths each ended by a NUL, the list by a second NUL. */
    for (const wchar16 *p = op->pFrom; p && *p;) {
        char path[STANDIN_PATH];
        size_t units = utf16_to_utf8(p, path, sizeof path);
        struct stat st;
        int rc;
        if (lstat(path, &st) != 0) rc = ERROR_FILE_NOT_FOUND;
        else if (op->fFlags & FOF_ALLOWUNDO) rc = recycle(path, p, units);
        else rc = remove_tree(path) == 0 ? 0 : ERROR_ACCESS_DENIED;
        if (rc && !first) first = rc;
        p += units + 1;
    }
    return first;
}

int SHFileOperation(SHFILEOPSTRUCTW *) __attribute__((alias("SHFileOperationW")));

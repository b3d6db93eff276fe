/* A stand-in for Windows' kernel32.dll on Linux, for the setup under Mono:
 * the free space of a folder, moving a file, and the program file of a
 * running process, read from /proc. Strings arrive as UTF-16. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 1
#define MOVEFILE_COPY_ALLOWED 2

/* UTF-16 to a new UTF-8 string. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0, i, o = 0;
    char *s;
    while (w[n]) n++;
    s = malloc(n * 3 + 1);
    if (s == NULL) return NULL;
    for (i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = (char)(0xC0 | c >> 6); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { s[o++] = (char)(0xE0 | c >> 12); s[o++] = (char)(0x80 | (c >> 6 & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else { s[o++] = (char)(0xF0 | c >> 18); s[o++] = (char)(0x80 | (c >> 12 & 0x3F)); s[o++] = (char)(0x80 | (c >> 6 & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    s[o] = 0;
    return s;
}

/* UTF-8 into a UTF-16 buffer of `room` units with its terminating zero; the
 * units written without it, or -1 when it does not fit. */
static int utf16(const char *s, uint16_t *w, int room)
{
    const unsigned char *p = (const unsigned char *)s;
    int o = 0;
    while (*p)
    {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3Fu) << 12; c |= (*p++ & 0x3Fu) << 6; c |= *p++ & 0x3Fu; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3Fu) << 6; c |= *p++ & 0x3Fu; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3Fu; }
        if (c >= 0x10000)
        {
            if (o + 2 >= room) return -1;
            c -= 0x10000;
            w[o++] = (uint16_t)(0xD800 + (c >> 10));
            w[o++] = (uint16_t)(0xDC00 + (c & 0x3FF));
        }
        else
        {
            if (o + 1 >= room) return -1;
            w[o++] = (uint16_t)c;
        }
    }
    w[o] = 0;
    return o;
}

int GetDiskFreeSpaceExW(const uint16_t *folder, uint64_t *freeToCaller, uint64_t *total, uint64_t *totalFree)
{
    struct statvfs v;
    char *path = utf8(folder);
    int ok = path != NULL && statvfs(path, &v) == 0;
    free(path);
    if (!ok) return 0;
    if (freeToCaller) *freeToCaller = (uint64_t)v.f_bavail * v.f_frsize;
    if (total) *total = (uint64_t)v.f_blocks * v.f_frsize;
    if (totalFree) *totalFree = (uint64_t)v.f_bfree * v.f_frsize;
    return 1;
}

/* A copy for a move that crosses file systems, kept with the source's mode. */
static int copy(const char *from, const char *to)
{
    char buffer[1 << 16];
    ssize_t n = 0;
    struct stat st;
    int in = open(from, O_RDONLY), out = -1, ok = 0;
    if (in >= 0 && fstat(in, &st) == 0) out = open(to, O_WRONLY | O_CREAT | O_TRUNC, st.st_mode & 0777);
    if (out >= 0)
    {
        while ((n = read(in, buffer, sizeof buffer)) > 0)
            if (write(out, buffer, (size_t)n) != n) { n = -1; break; }
        ok = n == 0;
    }
    if (in >= 0) close(in);
    if (out >= 0 && close(out) != 0) ok = 0;
    if (ok) ok = unlink(from) == 0;
    else if (out >= 0) unlink(to);
    return ok;
}

int MoveFileExW(const uint16_t *fromW, const uint16_t *toW, uint32_t flags)
{
    char *from = utf8(fromW), *to = utf8(toW);
    int ok = 0;
    if (from != NULL && to != NULL)
    {
        if (!(flags & MOVEFILE_REPLACE_EXISTING) && access(to, F_OK) == 0) errno = EEXIST;
        else if (rename(from, to) == 0) ok = 1;
        else if (errno == EXDEV && (flags & MOVEFILE_COPY_ALLOWED)) ok = copy(from, to);
    }
    free(from);
    free(to);
    return ok;
}

/* A process handle is its id, while /proc can name its program file. */
void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char link[64], target[8];
    int *handle;
    (void)access;
    (void)inherit;
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    if (pid <= 0 || readlink(link, target, sizeof target) < 0) return NULL;
    handle = malloc(sizeof *handle);
    if (handle != NULL) *handle = pid;
    return handle;
}

int QueryFullProcessImageNameW(void *process, uint32_t flags, uint16_t *name, int *size)
{
    char link[64], target[4096];
    ssize_t n;
    int units;
    (void)flags;
    if (process == NULL || name == NULL || size == NULL) { errno = EINVAL; return 0; }
    snprintf(link, sizeof link, "/proc/%d/exe", *(int *)process);
    n = readlink(link, target, sizeof target - 1);
    if (n < 0) return 0;
    target[n] = 0;
    units = utf16(target, name, *size);
    if (units < 0) { errno = ENAMETOOLONG; return 0; }
    *size = units;
    return 1;
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}

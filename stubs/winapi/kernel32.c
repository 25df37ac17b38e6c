/*
 * Stand-in for the kernel32.dll functions DralaVik imports, built as libkernel32.dll.so for Mono
 * on Linux: CreateFileW, GetFileInformationByHandleEx and CloseHandle report a file's attributes
 * and reparse tag from the placeholder table in libcldapi.dll.so; DefineDosDeviceW and
 * QueryDosDeviceW keep this process's drive letters in a table of their own.
 */
#define _GNU_SOURCE
#include "winstub.h"

#include <errno.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define OPEN_EXISTING 3
#define FILE_ATTRIBUTE_TAG_INFO_CLASS 9
#define FILE_ATTRIBUTE_ARCHIVE 0x20u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400u
#define FILE_ATTRIBUTE_PINNED 0x80000u
#define FILE_ATTRIBUTE_UNPINNED 0x100000u
#define DDD_RAW_TARGET_PATH 0x1u
#define DDD_REMOVE_DEFINITION 0x2u
#define DDD_EXACT_MATCH_ON_REMOVE 0x4u
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

typedef struct { uint32_t FileAttributes, ReparseTag; } FILE_ATTRIBUTE_TAG_INFO;

typedef struct device {
    WCHAR name[8];
    WCHAR *target;
    struct device *next;
} device;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static device *devices;

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static int wsame(const WCHAR *a, const WCHAR *b, int ignore_case)
{
    for (;; a++, b++) {
        WCHAR x = *a, y = *b;
        if (ignore_case && x >= 'a' && x <= 'z') x -= 32;
        if (ignore_case && y >= 'a' && y <= 'z') y -= 32;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)flags; (void)template_file;
    if (disposition != OPEN_EXISTING) { errno = ERROR_INVALID_PARAMETER; return (void *)-1; }
    char *path = stub_utf8(name);
    stub_handle *h = path ? stub_open(path) : NULL;
    free(path);
    if (!h) { errno = ERROR_FILE_NOT_FOUND; return (void *)-1; }
    return h;
}

int32_t GetFileInformationByHandleEx(stub_handle *h, int32_t info_class, FILE_ATTRIBUTE_TAG_INFO *info, uint32_t size)
{
    struct stat st;
    if (!h || info_class != FILE_ATTRIBUTE_TAG_INFO_CLASS || size < sizeof *info || fstat(h->fd, &st) != 0) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    stub_state state = stub_get_state(h->dev, h->ino);
    info->FileAttributes = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_ARCHIVE;
    info->ReparseTag = 0;
    if (state.placeholder) {
        info->FileAttributes |= FILE_ATTRIBUTE_REPARSE_POINT | (state.on_disk ? 0 : FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS);
        info->ReparseTag = IO_REPARSE_TAG_CLOUD;
    }
    if (state.pin == CF_PIN_STATE_PINNED) info->FileAttributes |= FILE_ATTRIBUTE_PINNED;
    if (state.pin == CF_PIN_STATE_UNPINNED) info->FileAttributes |= FILE_ATTRIBUTE_UNPINNED;
    return 1;
}

int32_t CloseHandle(stub_handle *h)
{
    stub_close(h);
    return 1;
}

/* Defines (or with DDD_REMOVE_DEFINITION removes) a drive letter such as "K:" for this process. */
int32_t DefineDosDeviceW(uint32_t flags, const WCHAR *name, const WCHAR *target)
{
    if (!name || wlen(name) >= 8 || (!(flags & DDD_REMOVE_DEFINITION) && !target)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    WCHAR *full = NULL;
    if (target) {
        static const WCHAR prefix[] = { '\\', '?', '?', '\\', 0 };
        size_t p = (flags & DDD_RAW_TARGET_PATH) ? 0 : 4, n = wlen(target);
        full = malloc((p + n + 1) * sizeof(WCHAR));
        memcpy(full, prefix, p * sizeof(WCHAR));
        memcpy(full + p, target, (n + 1) * sizeof(WCHAR));
    }
    int32_t ok = 1;
    pthread_mutex_lock(&lock);
    device **at = &devices;
    while (*at && !wsame((*at)->name, name, 1)) at = &(*at)->next;
    if (flags & DDD_REMOVE_DEFINITION) {
        if (!*at || ((flags & DDD_EXACT_MATCH_ON_REMOVE) && full && !wsame((*at)->target, full, 0))) {
            errno = ERROR_FILE_NOT_FOUND;
            ok = 0;
        } else {
            device *d = *at;
            *at = d->next;
            free(d->target);
            free(d);
        }
        free(full);
    } else {
        if (!*at) {
            *at = calloc(1, sizeof **at);
            memcpy((*at)->name, name, (wlen(name) + 1) * sizeof(WCHAR));
        }
        free((*at)->target);
        (*at)->target = full;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Answers as Windows does: the target, then two terminating NULs; the count includes them. */
uint32_t QueryDosDeviceW(const WCHAR *name, WCHAR *buffer, uint32_t max)
{
    uint32_t count = 0;
    pthread_mutex_lock(&lock);
    device *d = devices;
    while (d && name && !wsame(d->name, name, 1)) d = d->next;
    if (!name || !d) errno = ERROR_FILE_NOT_FOUND;
    else if (wlen(d->target) + 2 > max) errno = ERROR_INSUFFICIENT_BUFFER;
    else {
        size_t n = wlen(d->target);
        memcpy(buffer, d->target, n * sizeof(WCHAR));
        buffer[n] = buffer[n + 1] = 0;
        count = (uint32_t)(n + 2);
    }
    pthread_mutex_unlock(&lock);
    return count;
}

/*
 * Stand-in for Windows' Cloud Files API (cldapi.dll), built as libcldapi.dll.so so that
 * DralaVik's CloudFiles class runs under Mono on Linux. It has only the functions CloudFiles
 * imports, with the 64-bit struct layouts CloudFiles declares. A placeholder is an ordinary file
 * here: created sparse at its size, with its content "not on disk" until the connected fetch
 * callback has transferred all of it. The table of placeholder state lives in this library and
 * is shared with libkernel32.dll.so (see winstub.h).
 */
#define _GNU_SOURCE
#include "winstub.h"

#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define S_OK 0
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define HR_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define HR_ALREADY_EXISTS ((HRESULT)0x800700B7)
#define HR_MORE_DATA ((HRESULT)0x800700EA)
#define HR_NOT_A_CLOUD_FILE ((HRESULT)0x80070178)
#define HR_PROVIDER_NOT_RUNNING ((HRESULT)0x8007016A)
#define HR_NOT_UNDER_SYNC_ROOT ((HRESULT)0x80070185)
#define HR_FILE_PINNED ((HRESULT)0x8007017E)

#define CF_CALLBACK_TYPE_FETCH_DATA 0
#define CF_CALLBACK_TYPE_NONE 0xFFFFFFFFu
#define CF_OPERATION_TYPE_TRANSFER_DATA 0
#define CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC 0x2
#define CF_CONVERT_FLAG_MARK_IN_SYNC 0x1
#define CF_UPDATE_FLAG_MARK_IN_SYNC 0x2
#define CF_UPDATE_FLAG_DEHYDRATE 0x4
#define CF_PLACEHOLDER_STATE_PLACEHOLDER 0x1
#define CF_PLACEHOLDER_STATE_PARTIAL 0x10

/* ---- struct layouts, as CloudFiles declares them ---- */

typedef struct { int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime; uint32_t FileAttributes; } FILE_BASIC_INFO;
typedef struct { FILE_BASIC_INFO BasicInfo; int64_t FileSize; } CF_FS_METADATA;

typedef struct {
    const WCHAR *RelativeFileName;
    CF_FS_METADATA FsMetadata;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    uint32_t Flags;
    HRESULT Result;
    int64_t CreateUsn;
} CF_PLACEHOLDER_CREATE_INFO;

typedef struct {
    uint32_t StructSize;
    int64_t ConnectionKey;
    void *CallbackContext;
    const WCHAR *VolumeGuidName, *VolumeDosName;
    uint32_t VolumeSerialNumber;
    int64_t SyncRootFileId;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    int64_t FileId, FileSize;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    const WCHAR *NormalizedPath;
    int64_t TransferKey;
    uint8_t PriorityHint;
    void *CorrelationVector, *ProcessInfo;
    int64_t RequestKey;
} CF_CALLBACK_INFO;

typedef struct {
    uint32_t ParamSize, Reserved, FetchFlags, Reserved2;
    int64_t RequiredFileOffset, RequiredLength, OptionalFileOffset, OptionalLength, LastDehydrationTime;
    uint32_t LastDehydrationReason, Reserved3;
} CF_CALLBACK_PARAMETERS;

typedef struct {
    uint32_t StructSize, Type;
    int64_t ConnectionKey, TransferKey;
    void *CorrelationVector, *SyncStatus;
    int64_t RequestKey;
} CF_OPERATION_INFO;

typedef struct {
    uint32_t ParamSize, Reserved, TransferFlags;
    HRESULT CompletionStatus;
    const void *Buffer;
    int64_t Offset, Length;
    int64_t Reserved2;
} CF_OPERATION_PARAMETERS;

typedef void (*CF_CALLBACK)(const CF_CALLBACK_INFO *info, const CF_CALLBACK_PARAMETERS *params);
typedef struct { uint32_t Type; CF_CALLBACK Callback; } CF_CALLBACK_REGISTRATION;

/* ---- the shared table ---- */

typedef struct entry {
    dev_t dev;
    ino_t ino;
    stub_state state;
    unsigned char *identity;
    uint32_t identity_length;
    struct entry *next;
} entry;

typedef struct root {
    char *path;
    int64_t key;       /* connection key, 0 while not connected */
    CF_CALLBACK fetch;
    void *context;
    struct root *next;
} root;

typedef struct {
    int64_t key, connection;
    int fd;
    int64_t size, received;
    int failed;
} transfer;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static entry *entries;
static root *roots;
static int64_t next_key = 1;
static transfer *current_transfer;

static entry *find_entry(dev_t dev, ino_t ino, int create)
{
    for (entry *e = entries; e; e = e->next)
        if (e->dev == dev && e->ino == ino) return e;
    if (!create) return NULL;
    entry *e = calloc(1, sizeof *e);
    e->dev = dev;
    e->ino = ino;
    e->next = entries;
    entries = e;
    return e;
}

static void set_identity(entry *e, const void *identity, uint32_t length)
{
    free(e->identity);
    e->identity = length ? malloc(length) : NULL;
    if (length) memcpy(e->identity, identity, length);
    e->identity_length = length;
}

static root *find_root(const char *path)
{
    for (root *r = roots; r; r = r->next)
        if (strcmp(r->path, path) == 0) return r;
    return NULL;
}

/* The connected root that holds the path, the deepest one if roots nest. */
static root *connected_root_of(const char *path)
{
    root *best = NULL;
    for (root *r = roots; r; r = r->next) {
        size_t n = strlen(r->path);
        if (r->key && strncmp(r->path, path, n) == 0 && (path[n] == '/' || path[n] == 0)
            && (!best || n > strlen(best->path)))
            best = r;
    }
    return best;
}

/* FILETIME (100 ns since 1601) to a timespec. */
static struct timespec from_filetime(int64_t ft)
{
    int64_t unix100 = ft - 116444736000000000LL;
    struct timespec ts = { unix100 / 10000000, (unix100 % 10000000) * 100 };
    return ts;
}

/* Drops a file's content and leaves it at its size, all sparse; the write time stays. */
static int drop_content(int fd, int64_t size, const struct timespec *mtime)
{
    struct timespec times[2] = { { 0, UTIME_OMIT }, *mtime };
    if (ftruncate(fd, 0) != 0 || ftruncate(fd, size) != 0) return -1;
    return futimens(fd, times);
}

/* ---- shared with libkernel32.dll.so ---- */

char *stub_utf8(const WCHAR *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

stub_handle *stub_open(const char *path)
{
    int fd = open(path, O_RDWR);
    if (fd < 0 && (errno == EISDIR || errno == EACCES)) fd = open(path, O_RDONLY);
    struct stat st;
    if (fd < 0 || fstat(fd, &st) != 0) {
        if (fd >= 0) close(fd);
        return NULL;
    }
    stub_handle *h = malloc(sizeof *h);
    h->fd = fd;
    h->path = strdup(path);
    h->dev = st.st_dev;
    h->ino = st.st_ino;
    return h;
}

void stub_close(stub_handle *h)
{
    if (!h) return;
    close(h->fd);
    free(h->path);
    free(h);
}

stub_state stub_get_state(dev_t dev, ino_t ino)
{
    stub_state state = { 0, 0, 0, 0 };
    pthread_mutex_lock(&lock);
    entry *e = find_entry(dev, ino, 0);
    if (e) state = e->state;
    pthread_mutex_unlock(&lock);
    return state;
}

/* ---- sync roots ---- */

HRESULT CfRegisterSyncRoot(const WCHAR *path, const void *registration, const void *policies, uint32_t flags)
{
    (void)registration; (void)policies; (void)flags;
    char *p = stub_utf8(path);
    struct stat st;
    if (!p || stat(p, &st) != 0 || !S_ISDIR(st.st_mode)) { free(p); return HR_FILE_NOT_FOUND; }
    pthread_mutex_lock(&lock);
    if (!find_root(p)) {
        root *r = calloc(1, sizeof *r);
        r->path = p;
        r->next = roots;
        roots = r;
        p = NULL;
    }
    pthread_mutex_unlock(&lock);
    free(p);
    return S_OK;
}

HRESULT CfUnregisterSyncRoot(const WCHAR *path)
{
    char *p = stub_utf8(path);
    HRESULT hr = HR_NOT_UNDER_SYNC_ROOT;
    pthread_mutex_lock(&lock);
    for (root **at = &roots; *at; at = &(*at)->next) {
        if (strcmp((*at)->path, p) == 0) {
            root *r = *at;
            *at = r->next;
            free(r->path);
            free(r);
            hr = S_OK;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    free(p);
    return hr;
}

HRESULT CfConnectSyncRoot(const WCHAR *path, const CF_CALLBACK_REGISTRATION *table, void *context, uint32_t flags, int64_t *key)
{
    (void)flags;
    char *p = stub_utf8(path);
    HRESULT hr = HR_NOT_UNDER_SYNC_ROOT;
    pthread_mutex_lock(&lock);
    root *r = find_root(p);
    if (r) {
        r->fetch = NULL;
        for (; table && table->Type != CF_CALLBACK_TYPE_NONE; table++)
            if (table->Type == CF_CALLBACK_TYPE_FETCH_DATA) r->fetch = table->Callback;
        r->context = context;
        r->key = next_key++;
        *key = r->key;
        hr = S_OK;
    }
    pthread_mutex_unlock(&lock);
    free(p);
    return hr;
}

HRESULT CfDisconnectSyncRoot(int64_t key)
{
    HRESULT hr = E_INVALIDARG;
    pthread_mutex_lock(&lock);
    for (root *r = roots; r; r = r->next) {
        if (key && r->key == key) {
            r->key = 0;
            r->fetch = NULL;
            hr = S_OK;
        }
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

/* ---- placeholders ---- */

HRESULT CfCreatePlaceholders(const WCHAR *base, CF_PLACEHOLDER_CREATE_INFO *infos, uint32_t count, uint32_t flags, uint32_t *processed)
{
    (void)flags;
    char *dir = stub_utf8(base);
    HRESULT hr = S_OK;
    *processed = 0;
    for (uint32_t i = 0; i < count; i++) {
        CF_PLACEHOLDER_CREATE_INFO *info = &infos[i];
        char *name = stub_utf8(info->RelativeFileName);
        char *full = malloc(strlen(dir) + strlen(name) + 2);
        strcpy(full, dir);
        strcat(full, "/");
        strcat(full, name);
        int is_dir = (info->FsMetadata.BasicInfo.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
        struct stat st;
        int fd = -1;
        if (lstat(full, &st) == 0) info->Result = HR_ALREADY_EXISTS;
        else if (is_dir ? mkdir(full, 0755) != 0 || (fd = open(full, O_RDONLY)) < 0
                        : (fd = open(full, O_CREAT | O_EXCL | O_RDWR, 0644)) < 0 || ftruncate(fd, info->FsMetadata.FileSize) != 0)
            info->Result = E_FAIL;
        else {
            struct timespec times[2] = { from_filetime(info->FsMetadata.BasicInfo.LastAccessTime), from_filetime(info->FsMetadata.BasicInfo.LastWriteTime) };
            futimens(fd, times);
            fstat(fd, &st);
            pthread_mutex_lock(&lock);
            entry *e = find_entry(st.st_dev, st.st_ino, 1);
            e->state.placeholder = 1;
            e->state.on_disk = is_dir;
            e->state.in_sync = (info->Flags & CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC) != 0;
            e->state.pin = 0;
            set_identity(e, info->FileIdentity, info->FileIdentityLength);
            pthread_mutex_unlock(&lock);
            info->Result = S_OK;
            (*processed)++;
        }
        if (fd >= 0) close(fd);
        if (info->Result < 0 && hr >= 0) hr = info->Result;
        free(name);
        free(full);
    }
    free(dir);
    return hr;
}

HRESULT CfOpenFileWithOplock(const WCHAR *path, uint32_t flags, stub_handle **handle)
{
    (void)flags;
    char *p = stub_utf8(path);
    *handle = p ? stub_open(p) : NULL;
    free(p);
    return *handle ? S_OK : HR_FILE_NOT_FOUND;
}

HRESULT CfCloseHandle(stub_handle *handle)
{
    stub_close(handle);
    return S_OK;
}

HRESULT CfUpdatePlaceholder(stub_handle *h, const CF_FS_METADATA *meta, const void *identity, uint32_t identity_length,
    const void *ranges, uint32_t range_count, uint32_t flags, void *usn, void *overlapped)
{
    (void)ranges; (void)range_count; (void)usn; (void)overlapped;
    struct stat st;
    if (!h || fstat(h->fd, &st) != 0) return E_INVALIDARG;
    HRESULT hr = S_OK;
    pthread_mutex_lock(&lock);
    entry *e = find_entry(h->dev, h->ino, 0);
    if (!e || !e->state.placeholder) hr = HR_NOT_A_CLOUD_FILE;
    else if ((flags & CF_UPDATE_FLAG_DEHYDRATE) && e->state.pin == CF_PIN_STATE_PINNED) hr = HR_FILE_PINNED;
    else {
        int64_t size = st.st_size;
        struct timespec mtime = st.st_mtim;
        if (meta) {
            size = meta->FileSize;
            mtime = from_filetime(meta->BasicInfo.LastWriteTime);
            struct timespec times[2] = { { 0, UTIME_OMIT }, mtime };
            if (!S_ISDIR(st.st_mode) && ftruncate(h->fd, size) != 0) hr = E_FAIL;
            futimens(h->fd, times);
        }
        if (identity) set_identity(e, identity, identity_length);
        if (hr >= 0 && (flags & CF_UPDATE_FLAG_DEHYDRATE) && !S_ISDIR(st.st_mode)) {
            if (drop_content(h->fd, size, &mtime) != 0) hr = E_FAIL;
            else e->state.on_disk = 0;
        }
        if (hr >= 0 && (flags & CF_UPDATE_FLAG_MARK_IN_SYNC)) e->state.in_sync = 1;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

HRESULT CfConvertToPlaceholder(stub_handle *h, const void *identity, uint32_t identity_length, uint32_t flags, void *usn, void *overlapped)
{
    (void)usn; (void)overlapped;
    if (!h) return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    entry *e = find_entry(h->dev, h->ino, 1);
    e->state.placeholder = 1;
    e->state.on_disk = 1;
    if (flags & CF_CONVERT_FLAG_MARK_IN_SYNC) e->state.in_sync = 1;
    if (identity) set_identity(e, identity, identity_length);
    pthread_mutex_unlock(&lock);
    return S_OK;
}

HRESULT CfSetInSyncState(stub_handle *h, int32_t in_sync, uint32_t flags, void *usn)
{
    (void)flags; (void)usn;
    if (!h) return E_INVALIDARG;
    HRESULT hr = HR_NOT_A_CLOUD_FILE;
    pthread_mutex_lock(&lock);
    entry *e = find_entry(h->dev, h->ino, 0);
    if (e && e->state.placeholder) {
        e->state.in_sync = in_sync;
        hr = S_OK;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

HRESULT CfSetPinState(stub_handle *h, int32_t pin, uint32_t flags, void *overlapped)
{
    (void)flags; (void)overlapped;
    if (!h) return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    find_entry(h->dev, h->ino, 1)->state.pin = pin;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

/* Basic info class: PinState, InSyncState, FileId, SyncRootFileId, FileIdentityLength, FileIdentity. */
HRESULT CfGetPlaceholderInfo(stub_handle *h, int32_t info_class, void *buffer, uint32_t length, uint32_t *returned)
{
    if (!h || info_class != 0) return E_INVALIDARG;
    HRESULT hr = HR_NOT_A_CLOUD_FILE;
    pthread_mutex_lock(&lock);
    entry *e = find_entry(h->dev, h->ino, 0);
    if (e && e->state.placeholder) {
        uint32_t need = 28 + e->identity_length;
        *returned = need;
        if (length < need) hr = HR_MORE_DATA;
        else {
            unsigned char *b = buffer;
            int64_t file_id = (int64_t)h->ino, root_id = 0;
            memcpy(b, &e->state.pin, 4);
            memcpy(b + 4, &e->state.in_sync, 4);
            memcpy(b + 8, &file_id, 8);
            memcpy(b + 16, &root_id, 8);
            memcpy(b + 24, &e->identity_length, 4);
            if (e->identity_length) memcpy(b + 28, e->identity, e->identity_length);
            hr = S_OK;
        }
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

/* Content is fetched whole here, so a placeholder is partial (none of it on disk) or full. */
uint32_t CfGetPlaceholderStateFromAttributeTag(uint32_t attributes, uint32_t tag)
{
    if ((tag & 0xFFFF0FFFu) != IO_REPARSE_TAG_CLOUD) return 0;
    return CF_PLACEHOLDER_STATE_PLACEHOLDER
        | ((attributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) ? CF_PLACEHOLDER_STATE_PARTIAL : 0);
}

/* ---- hydration ---- */

HRESULT CfHydratePlaceholder(stub_handle *h, int64_t offset, int64_t length, uint32_t flags, void *overlapped)
{
    (void)offset; (void)length; (void)flags; (void)overlapped;
    struct stat st;
    if (!h || fstat(h->fd, &st) != 0) return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    entry *e = find_entry(h->dev, h->ino, 0);
    root *r = connected_root_of(h->path);
    if (!e || !e->state.placeholder) { pthread_mutex_unlock(&lock); return HR_NOT_A_CLOUD_FILE; }
    if (e->state.on_disk) { pthread_mutex_unlock(&lock); return S_OK; }
    if (!r || !r->fetch || current_transfer) { pthread_mutex_unlock(&lock); return HR_PROVIDER_NOT_RUNNING; }

    transfer t = { next_key++, r->key, h->fd, st.st_size, 0, 0 };
    CF_CALLBACK_INFO info;
    memset(&info, 0, sizeof info);
    info.StructSize = sizeof info;
    info.ConnectionKey = r->key;
    info.CallbackContext = r->context;
    info.FileId = (int64_t)st.st_ino;
    info.FileSize = st.st_size;
    info.FileIdentity = e->identity;
    info.FileIdentityLength = e->identity_length;
    info.TransferKey = t.key;
    info.RequestKey = t.key;
    CF_CALLBACK_PARAMETERS params;
    memset(&params, 0, sizeof params);
    params.ParamSize = sizeof params;
    params.RequiredLength = st.st_size;
    CF_CALLBACK fetch = r->fetch;
    current_transfer = &t;
    pthread_mutex_unlock(&lock);

    /* The provider answers on this thread, calling CfExecute for each chunk. */
    fetch(&info, &params);

    pthread_mutex_lock(&lock);
    current_transfer = NULL;
    struct timespec times[2] = { { 0, UTIME_OMIT }, st.st_mtim };
    futimens(h->fd, times);
    HRESULT hr = E_FAIL;
    if (!t.failed && t.received >= t.size) {
        e->state.on_disk = 1;
        hr = S_OK;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

HRESULT CfExecute(const CF_OPERATION_INFO *op, const CF_OPERATION_PARAMETERS *params)
{
    if (!op || !params || op->Type != CF_OPERATION_TYPE_TRANSFER_DATA) return E_INVALIDARG;
    HRESULT hr = E_INVALIDARG;
    pthread_mutex_lock(&lock);
    transfer *t = current_transfer;
    if (t && t->key == op->TransferKey && t->connection == op->ConnectionKey) {
        if (params->CompletionStatus < 0) {
            t->failed = 1;
            hr = S_OK;
        } else if (params->Offset >= 0 && params->Length >= 0 && params->Offset + params->Length <= t->size
                   && pwrite(t->fd, params->Buffer, (size_t)params->Length, params->Offset) == params->Length) {
            t->received += params->Length;
            hr = S_OK;
        } else {
            t->failed = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

/*
 * Stands in for the Dokan driver's user-mode library (dokan2.dll), which DokanNet calls.
 * The driver cannot run here. This library keeps a list of mounts and nothing else: a mount
 * returns a handle and reports Mounted through the operations table it is given, and an unmount
 * ends the waits on that handle. It serves no file-system requests.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <errno.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;

#define DOKAN_SUCCESS 0
#define DOKAN_ERROR (-1)
#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 258u
#define INFINITE 0xFFFFFFFFu

/* DOKAN_OPTIONS as DokanNet lays it out; only the mount point is read. */
typedef struct {
    uint16_t Version;
    uint8_t SingleThread;
    uint32_t Options;
    uint64_t GlobalContext;
    const WCHAR *MountPoint;
    const WCHAR *UNCName;
    uint32_t Timeout;
} DOKAN_OPTIONS;

/* DOKAN_FILE_INFO as DokanNet reads it. */
typedef struct {
    int64_t Context;
    uint64_t DokanContext;
    DOKAN_OPTIONS *DokanOptions;
    void *ProcessingContext;
    int32_t ProcessId;
    uint8_t IsDirectory, DeletePending, PagingIo, SynchronousIo, NoCache, WriteToEndOfFile;
} DOKAN_FILE_INFO;

typedef int32_t (*MountedFn)(const WCHAR *mountPoint, DOKAN_FILE_INFO *info);

/* DOKAN_OPERATIONS: 25 callbacks in DokanNet's order; Mounted is the 21st. */
typedef struct {
    void *before[20];
    MountedFn Mounted;
    void *after[4];
} DOKAN_OPERATIONS;

typedef struct mount {
    struct mount *next;
    WCHAR mountPoint[64];
    int running;
    int closed;   /* DokanCloseHandle was called */
    int waiters;  /* registered waits still holding the handle */
} mount;

typedef void (*WaitCallback)(void *context, BOOL timedOut);

typedef struct {
    mount *handle;
    WaitCallback callback;
    void *context;
    uint32_t milliseconds;
} waiter;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static mount *mounts;

static int same_mount_point(const WCHAR *a, const WCHAR *b)
{
    while (*a && *a == *b) { a++; b++; }
    return *a == *b;
}

static void free_if_unused(mount *m)
{
    if (!m->closed || m->waiters > 0) return;
    for (mount **p = &mounts; *p; p = &(*p)->next) {
        if (*p == m) { *p = m->next; break; }
    }
    free(m);
}

/* Waits under the lock until the mount ends; returns WAIT_TIMEOUT when the time runs out. */
static uint32_t wait_closed(mount *m, uint32_t milliseconds)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += milliseconds / 1000;
    until.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    while (m->running) {
        if (milliseconds == INFINITE) {
            pthread_cond_wait(&changed, &lock);
        } else if (pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT) {
            return m->running ? WAIT_TIMEOUT : WAIT_OBJECT_0;
        }
    }
    return WAIT_OBJECT_0;
}

void DokanInit(void) {}

void DokanShutdown(void) {}

uint32_t DokanVersion(void) { return 200; }

int32_t DokanCreateFileSystem(DOKAN_OPTIONS *options, DOKAN_OPERATIONS *operations, mount **handle)
{
    DOKAN_FILE_INFO info;
    mount *m;
    size_t n = 0;
    *handle = NULL;
    if (!options || !operations || !options->MountPoint) return DOKAN_ERROR;
    m = calloc(1, sizeof *m);
    if (!m) return DOKAN_ERROR;
    while (options->MountPoint[n] && n < 63) { m->mountPoint[n] = options->MountPoint[n]; n++; }
    m->running = 1;
    pthread_mutex_lock(&lock);
    m->next = mounts;
    mounts = m;
    pthread_mutex_unlock(&lock);
    *handle = m;
    /* The mount point is not passed on: DokanNet measures it with msvcrt's wcslen, which under
       Mono is the C library's and counts 4-byte characters. */
    memset(&info, 0, sizeof info);
    info.DokanOptions = options;
    if (operations->Mounted) operations->Mounted(NULL, &info);
    return DOKAN_SUCCESS;
}

uint32_t DokanWaitForFileSystemClosed(mount *handle, uint32_t milliseconds)
{
    uint32_t result;
    pthread_mutex_lock(&lock);
    result = wait_closed(handle, milliseconds);
    pthread_mutex_unlock(&lock);
    return result;
}

static void *wait_thread(void *arg)
{
    waiter *w = arg;
    uint32_t result;
    pthread_mutex_lock(&lock);
    result = wait_closed(w->handle, w->milliseconds);
    w->handle->waiters--;
    free_if_unused(w->handle);
    pthread_mutex_unlock(&lock);
    w->callback(w->context, result == WAIT_TIMEOUT);
    free(w);
    return NULL;
}

BOOL DokanRegisterWaitForFileSystemClosed(mount *handle, waiter **waitHandle, WaitCallback callback,
                                          void *context, uint32_t milliseconds)
{
    pthread_t thread;
    waiter *w = calloc(1, sizeof *w);
    *waitHandle = NULL;
    if (!w || !handle) { free(w); return 0; }
    w->handle = handle;
    w->callback = callback;
    w->context = context;
    w->milliseconds = milliseconds;
    pthread_mutex_lock(&lock);
    handle->waiters++;
    pthread_mutex_unlock(&lock);
    if (pthread_create(&thread, NULL, wait_thread, w) != 0) {
        pthread_mutex_lock(&lock);
        handle->waiters--;
        pthread_mutex_unlock(&lock);
        free(w);
        return 0;
    }
    pthread_detach(thread);
    *waitHandle = w;
    return 1;
}

/* DokanNet calls this from inside the callback, after which the waiting thread frees the wait. */
BOOL DokanUnregisterWaitForFileSystemClosed(waiter *waitHandle, BOOL waitForCallbacks)
{
    (void)waitForCallbacks;
    return waitHandle != NULL;
}

BOOL DokanRemoveMountPoint(const WCHAR *mountPoint)
{
    BOOL removed = 0;
    pthread_mutex_lock(&lock);
    for (mount *m = mounts; m; m = m->next) {
        if (m->running && same_mount_point(m->mountPoint, mountPoint)) {
            m->running = 0;
            removed = 1;
            pthread_cond_broadcast(&changed);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return removed;
}

void DokanCloseHandle(mount *handle)
{
    if (!handle) return;
    pthread_mutex_lock(&lock);
    handle->running = 0;
    handle->closed = 1;
    pthread_cond_broadcast(&changed);
    free_if_unused(handle);
    pthread_mutex_unlock(&lock);
}


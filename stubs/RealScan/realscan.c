/* Stand-in for the fingerprint scanner's native SDK: it plays one attached scanner with
 * synthetic images for Linux builds and tests; it is not the vendor's library.
 * Unplug/plug it by creating/removing "scanner.unplugged" in the current directory
 * (or the path in REALSCAN_UNPLUG_FILE). */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { UID = 1, FRAME_MS = 100, AUTO_MS = 3000 };
enum { PREVIEW_W = 400, PREVIEW_H = 375, FINAL_W = 800, FINAL_H = 750 };

typedef struct {
    int deviceType;
    unsigned char productName[16], deviceID[16], firmwareVersion[16];
    int lastInputTime, lastScanTime;
    int reserved[64];
} RSDeviceInfo;

typedef void (*count_cb)(int numDetectedDevices);
typedef void (*disc_cb)(int deviceHandle);
typedef void (*prev_cb)(int, int, unsigned char *, int, int, double, unsigned char);
typedef void (*res_cb)(int, int, unsigned char *, int, int, double, unsigned char, int, int);

/* All state is guarded by mu; callbacks are only ever called with mu released. */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static int handle = 1, attached = 1, watching, mode, fingers;
static count_cb on_count;
static disc_cb on_disc;
static prev_cb on_prev;
static res_cb on_res;
static pthread_t cap_thr;
/* cap_gen changes on every start/stop; a capture thread runs while its gen is current. */
static int cap_gen, cap_live, cap_force, cap_joinable, cap_joining;

static long ms_since(const struct timespec *t0)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return (t.tv_sec - t0->tv_sec) * 1000L + (t.tv_nsec - t0->tv_nsec) / 1000000L;
}

/* Synthetic whorl: evenly spaced rings (octagonal distance) in an elliptical fingertip on
 * white; centre and phase move with the frame number. s scales the pattern to the size. */
static void draw(unsigned char *img, int w, int h, int frame, int s)
{
    long long rx = w * 3 / 8, ry = h * 9 / 20, cx = w / 2 + (frame % 9 - 4) * s, cy = h / 2;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            long long dx = llabs(x - cx), dy = llabs(y - cy) * 5 / 6;
            long long r = dx > dy ? dx + dy * 3 / 8 : dy + dx * 3 / 8;
            int t = (int)(r * 32 / (10 * s) + frame * 3) & 31;
            int out = dx * dx * 1024 / (rx * rx) + (y - cy) * (y - cy) * 1024 / (ry * ry) > 1024;
            img[y * w + x] = (unsigned char)(out ? 235 : 40 + (t < 16 ? t : 31 - t) * 12);
        }
}

/* Ends any capture with no result; joins its thread unless called from that thread. */
static void stop_capture(void)
{
    int join = 0, self;
    pthread_t t;
    pthread_mutex_lock(&mu);
    for (;;) { /* if another caller is joining, wait until it is done */
        t = cap_thr;
        self = (cap_joinable || cap_joining) && pthread_equal(t, pthread_self());
        if (!cap_joining || cap_joinable || self) break;
        pthread_cond_wait(&cv, &mu);
    }
    cap_gen++;
    cap_live = cap_force = 0;
    pthread_cond_broadcast(&cv);
    if (cap_joinable && self) pthread_detach(t);
    else if (cap_joinable) join = cap_joining = 1;
    cap_joinable = 0;
    pthread_mutex_unlock(&mu);
    if (!join) return;
    pthread_join(t, NULL);
    pthread_mutex_lock(&mu);
    cap_joining = 0;
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
}

/* Previews every FRAME_MS; one final image after AUTO_MS, or one tick after a force. */
static void *capture_main(void *arg)
{
    int gen = (int)(intptr_t)arg, frame = 0, forced = 0, fin = 0;
    unsigned char *img = malloc(FINAL_W * FINAL_H);
    struct timespec start, tick;
    clock_gettime(CLOCK_REALTIME, &start);
    pthread_mutex_lock(&mu);
    while (img && gen == cap_gen && !fin) {
        int rc = 0;
        clock_gettime(CLOCK_REALTIME, &tick);
        tick.tv_nsec += FRAME_MS * 1000000L;
        if (tick.tv_nsec >= 1000000000L) { tick.tv_sec++; tick.tv_nsec -= 1000000000L; }
        while (gen == cap_gen && !cap_force && rc != ETIMEDOUT)
            rc = pthread_cond_timedwait(&cv, &mu, &tick);
        if (gen != cap_gen) break;
        if (cap_force) { cap_force = 0; forced = 1; continue; } /* let the caller reply first */
        fin = forced || ms_since(&start) >= AUTO_MS;
        if (fin) cap_live = 0;
        int h = handle, m = mode, f = fingers;
        prev_cb pcb = on_prev;
        res_cb rcb = on_res;
        pthread_mutex_unlock(&mu);
        double ts = ms_since(&start) / 1000.0;
        if (fin) {
            draw(img, FINAL_W, FINAL_H, frame, 2);
            if (rcb) rcb(h, 0, img, FINAL_W, FINAL_H, ts, 1, m, f);
        } else {
            draw(img, PREVIEW_W, PREVIEW_H, frame, 1);
            if (pcb) pcb(h, 0, img, PREVIEW_W, PREVIEW_H, ts, 0);
        }
        frame++;
        pthread_mutex_lock(&mu);
    }
    if (gen == cap_gen) cap_live = 0;
    pthread_mutex_unlock(&mu);
    free(img);
    return NULL;
}

/* Plays one unplug (arg 1) or plug (arg 0) and calls the matching callback. */
static void *plug_event(void *arg)
{
    pthread_mutex_lock(&mu);
    int h = handle;
    if (arg) {
        attached = 0;
        pthread_mutex_unlock(&mu);
        stop_capture();
        pthread_mutex_lock(&mu);
        disc_cb cb = on_disc;
        pthread_mutex_unlock(&mu);
        if (cb) cb(h);
    } else {
        handle++;
        attached = 1;
        on_prev = NULL; /* per-handle registrations belonged to the old handle */
        on_res = NULL;
        count_cb cb = on_count;
        pthread_mutex_unlock(&mu);
        if (cb) cb(1);
    }
    return NULL;
}

/* Polls the control file and plays its changes one at a time. Each event runs on a short
 * thread of its own (joined here): a managed host may wait at exit for any live native
 * thread that has called back into it. */
static void *watch_main(void *arg)
{
    const char *path = getenv("REALSCAN_UNPLUG_FILE");
    struct timespec poll = {0, 200000000L};
    pthread_t t;
    if (!path || !*path) path = "scanner.unplugged";
    (void)arg;
    for (;; nanosleep(&poll, NULL)) {
        int gone = access(path, F_OK) == 0;
        pthread_mutex_lock(&mu);
        int change = gone == attached; /* only this thread changes attached */
        pthread_mutex_unlock(&mu);
        if (change && pthread_create(&t, NULL, plug_event, (void *)(intptr_t)gone) == 0)
            pthread_join(t, NULL);
    }
    return NULL;
}

/* Locks mu; says whether h is the current handle (and the scanner attached, if need). */
static int lock_handle(int h, int need)
{
    pthread_mutex_lock(&mu);
    return h == handle && (attached || !need);
}

static int unlock_rc(int ok)
{
    pthread_mutex_unlock(&mu);
    return ok ? 0 : -1;
}

int RS_RegisterDeviceCountCallbackEx(count_cb cb)
{
    pthread_mutex_lock(&mu);
    on_count = cb;
    return unlock_rc(1);
}

int RS_RegisterDeviceDisconnectCallback(disc_cb cb)
{
    pthread_mutex_lock(&mu);
    on_disc = cb;
    return unlock_rc(1);
}

int RS_RegisterResultCaptureCallback(int h, res_cb cb)
{
    int ok = lock_handle(h, 0);
    if (ok) on_res = cb;
    return unlock_rc(ok);
}

int RS_RegisterPreviewImageDataCallback(int h, prev_cb cb)
{
    int ok = lock_handle(h, 0);
    if (ok) on_prev = cb;
    return unlock_rc(ok);
}

int RS_SetCaptureMode(int h, int captureMode, int captureOption, int withModeLED)
{
    int ok = lock_handle(h, 0);
    (void)captureOption, (void)withModeLED;
    if (ok) mode = captureMode;
    return unlock_rc(ok);
}

int RS_SetDetactableFingers(int h, int detactableFingers)
{
    int ok = lock_handle(h, 0);
    if (ok) fingers = detactableFingers;
    return unlock_rc(ok);
}

int RS_InitializeDevices(int *numOfDevice)
{
    pthread_t t;
    pthread_mutex_lock(&mu);
    if (!watching && pthread_create(&t, NULL, watch_main, NULL) == 0) {
        pthread_detach(t);
        watching = 1;
    }
    if (numOfDevice) *numOfDevice = attached;
    return unlock_rc(watching);
}

int RS_GetDeviceInfoFromIndex(int index, int *deviceHandle, int *nUID)
{
    pthread_mutex_lock(&mu);
    int ok = index == 0 && attached;
    if (deviceHandle) *deviceHandle = ok ? handle : -1;
    if (ok && nUID) *nUID = UID;
    return unlock_rc(ok);
}

int RS_GetDeviceInfoEx(int h, RSDeviceInfo *info, int *nUID)
{
    int ok = lock_handle(h, 1) && info;
    if (ok) {
        memset(info, 0, sizeof *info);
        info->deviceType = 1;
        strcpy((char *)info->productName, "Slap StandIn");
        strcpy((char *)info->deviceID, "10523SA01"); /* 5-digit serial number first */
        memcpy(info->firmwareVersion, "01.00.00", 8);
        if (nUID) *nUID = UID;
    }
    return unlock_rc(ok);
}

int RS_StartCapture(int h, int autoCapture, int timeout)
{
    pthread_t t;
    int ok;
    (void)autoCapture, (void)timeout;
    for (;;) {
        if (unlock_rc(lock_handle(h, 1))) return -1;
        stop_capture();
        ok = lock_handle(h, 1);
        if (!ok || !cap_joinable) break;
        pthread_mutex_unlock(&mu); /* another start slipped in: stop that one too */
    }
    ok = ok && pthread_create(&t, NULL, capture_main, (void *)(intptr_t)cap_gen) == 0;
    if (ok) {
        cap_thr = t;
        cap_joinable = cap_live = 1;
    }
    return unlock_rc(ok);
}

/* Wakes the capture thread, which then sends its final image on its own. */
int RS_TakeForceCaptureImage(int h)
{
    int ok = lock_handle(h, 1) && cap_live;
    if (ok) cap_force = 1;
    pthread_cond_broadcast(&cv);
    return unlock_rc(ok);
}

int RS_AbortCapture(int h)
{
    if (unlock_rc(lock_handle(h, 0))) return -1;
    stop_capture();
    return 0;
}

int RS_ExitDevice(int h)
{
    return RS_AbortCapture(h);
}

int RS_ExitAllDevices(void)
{
    stop_capture();
    return 0;
}

/* NIST-style quality 1 (best) .. 5 (worst) from the pixel variance. */
int RS_SegQuality(unsigned char *img, int w, int h, int slapType, int *nistQuality)
{
    long long n = (long long)abs(w) * h, sum = 0, sq = 0;
    (void)slapType;
    if (!img || !nistQuality || n <= 0) return -1;
    for (long long i = 0; i < n; i++)
        sum += img[i], sq += img[i] * img[i];
    long long var = (sq - sum * sum / n) / n;
    *nistQuality = var >= 3600 ? 1 : var >= 1600 ? 2 : var >= 625 ? 3 : var >= 100 ? 4 : 5;
    return 0;
}

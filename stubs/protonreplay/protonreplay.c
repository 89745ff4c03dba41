/*
 * Stand-in for libprotonreplay, this replay recorder's native bridge to a Blackmagic DeckLink card
 * (capture, a frame ring in RAM with a tail on disk, playout, clips, exports) and to a Contour
 * ShuttleXpress. Neither the card nor its SDK can be had here, so this library simulates one card
 * and does the rest of the work for real on what that card delivers.
 *
 * The card: one device, SDI in and out. It delivers 1080 progressive v210 in the mode that
 * PRN_STANDIN_MODE names (Hp25 when unset), `phases` phase frames per input frame: a dark picture
 * with colour bars, a white bar that travels a step every phase frame, and a square whose place
 * is the phase, each stamped with a BCD timecode counted from the start. While the file that
 * PRN_STANDIN_UNPLUG names exists, the card is unplugged: it leaves the device list and delivers
 * nothing. The ShuttleXpress reads 5-byte reports from the FIFO or hidraw device PRN_SHUTTLE names.
 *
 * Entry points, structs and result codes are those src/Engine/Native.cs binds.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <poll.h>
#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define OK 0
#define E_FAIL -1
#define E_ARG -2
#define E_NODEV -3
#define E_STATE -4
#define E_GONE -5
#define E_UNSUPPORTED -6
#define E_NOMEM -7
#define E_IO -9
#define E_DISKFULL -10

#define WIDTH 1920
#define HEIGHT 1080
#define ROWBYTES 5120 /* v210: 1920 / 48 * 128 */
#define FRAMEBYTES ((size_t)ROWBYTES * HEIGHT)
/* One slot, rounded up to whole 16 KiB blocks as ReplayEngine.FrameBudget sizes v210. */
#define SLOTBYTES ((FRAMEBYTES + 16383) / 16384 * 16384)
#define MAX_CLIPS 4096
#define MAX_CHANNELS 4
#define PERSISTENT_ID 0x50524e5354414e44LL

static uint32_t fourcc(const char *s) {
    return ((uint32_t)s[0] << 24) | ((uint32_t)s[1] << 16) | ((uint32_t)s[2] << 8) | (uint32_t)s[3];
}
#define V210 0x76323130u

/* ---- structs, laid out as Native.cs lays them out ---------------------------------------- */

typedef struct {
    char display_name[128], model_name[128];
    int64_t persistent_id, topological_id;
    int32_t sub_device_index, sub_device_count;
    uint32_t profile_id, duplex, input_connections, output_connections, flags;
    int32_t min_preroll_frames;
} prn_device_info;

typedef struct {
    int32_t running, signal;
    uint32_t display_mode, pixel_format, detected_flags, detected_colorspace;
    int32_t detected_eotf, width, height, row_bytes;
    int64_t frame_duration, time_scale;
    int32_t packing, phases, slot_width, slot_height, slot_row_bytes, memory_locked;
    uint64_t slot_count, slot_capacity, ring_bytes, encode_lost, decode_failed, decode_slow,
        decode_worst_us, disk_slots, disk_written, disk_lost;
    int32_t disk_error;
    uint64_t frames_captured, frames_dropped, frames_no_signal, format_changes;
    int64_t newest, oldest;
} prn_input_status;

typedef struct {
    int64_t index, capture_frame;
    int32_t phase, width, height, row_bytes;
    uint32_t pixel_format;
    int64_t hw_time_us;
    uint32_t timecode;
    uint8_t timecode_flags, timecode_repeat;
    uint16_t reserved;
} prn_frame_info;

typedef struct {
    int32_t source;
    uint32_t display_mode;
    int32_t live_phase;
    uint32_t buffered;
    uint64_t frames_completed, frames_late, frames_dropped, frames_black, schedule_errors;
    int64_t shown_index;
} prn_output_status;

typedef struct {
    double position, speed;
    int32_t clip, loop;
    int64_t clip_frames;
    int32_t follow_live, reserved;
} prn_replay_state;

typedef struct {
    uint32_t codec;
    char name[64], details[64], extension[8];
    double bits_per_pixel;
} prn_export_format_info;

typedef struct {
    int64_t frames, written, lost;
    int32_t state, error, width, height, row_bytes;
    uint32_t pixel_format;
    double phase_rate;
} prn_clip_status;

typedef struct {
    int32_t connected, open_result, ring, jog;
    uint32_t buttons, pressed, reports;
    int32_t report_length;
    uint8_t last_report[8];
    uint8_t product[64];
} prn_shuttle_state;

/* ---- modes and time ------------------------------------------------------------------------ */

typedef struct { const char *code; int64_t duration, scale; } mode_t_;
static const mode_t_ MODES[] = {
    {"23ps", 1001, 24000}, {"24ps", 1000, 24000}, {"Hp25", 1000, 25000}, {"Hp29", 1001, 30000},
    {"Hp30", 1000, 30000}, {"Hi50", 1000, 25000}, {"Hi59", 1001, 30000}, {"Hp50", 1000, 50000},
    {"Hp59", 1001, 60000}, {"Hp60", 1000, 60000},
};

static const mode_t_ *find_mode(uint32_t code) {
    for (size_t i = 0; i < sizeof MODES / sizeof MODES[0]; i++)
        if (fourcc(MODES[i].code) == code) return &MODES[i];
    return NULL;
}

static double now_s(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* ---- the device ------------------------------------------------------------------------------ */

static pthread_mutex_t g_device_lock = PTHREAD_MUTEX_INITIALIZER;
static uint64_t g_generation = 1;
static int g_was_plugged = -1;

/* True while the card is in; a change of state is a new device generation. */
static int plugged(void) {
    const char *f = getenv("PRN_STANDIN_UNPLUG");
    struct stat st;
    int in = !(f && *f && stat(f, &st) == 0);
    pthread_mutex_lock(&g_device_lock);
    if (g_was_plugged != in) {
        if (g_was_plugged >= 0) g_generation++;
        g_was_plugged = in;
    }
    pthread_mutex_unlock(&g_device_lock);
    return in;
}

const char *prn_decklink_version(void) { return "stand-in 1.0"; }

uint64_t prn_device_generation(void) {
    plugged();
    pthread_mutex_lock(&g_device_lock);
    uint64_t g = g_generation;
    pthread_mutex_unlock(&g_device_lock);
    return g;
}

int prn_device_count(void) { return plugged() ? 1 : 0; }

int prn_device_info_get(int index, prn_device_info *info) {
    if (!info) return E_ARG;
    if (index != 0 || !plugged()) return E_NODEV;
    memset(info, 0, sizeof *info);
    snprintf(info->display_name, sizeof info->display_name, "DeckLink stand-in");
    snprintf(info->model_name, sizeof info->model_name, "Simulated card (stand-in)");
    info->persistent_id = PERSISTENT_ID;
    info->topological_id = 1;
    info->sub_device_count = 1;
    info->profile_id = fourcc("fdup");
    info->duplex = fourcc("fdup");
    info->input_connections = 1;  /* SDI */
    info->output_connections = 1; /* SDI */
    info->flags = 1u | (1u << 7) | (1u << 8); /* format detection, capture, playback */
    info->min_preroll_frames = 3;
    return OK;
}

/* ---- the engine ------------------------------------------------------------------------------ */

typedef struct {
    int64_t capture_frame, hw_us;
    int32_t phase;
    uint32_t timecode;
} meta_t;

typedef struct {
    int used, state, error, fd;
    char *path;
    uint8_t *mem; /* frames in memory when there is no path */
    meta_t *meta;
    int64_t frames, written, lost, known; /* known: leading frames whose header is known */
    double phase_rate;
} clip_t;

typedef struct {
    int used, source, hold, live_phase, clip, loop, follow_live;
    uint32_t mode;
    double rate, opened_at, updated_at, position, speed, range_in, range_out;
    int64_t shown;
} channel_t;

typedef struct engine {
    pthread_mutex_t lock;
    pthread_cond_t arrived, workers_done;
    uint64_t buffer_bytes;
    uint8_t *ring;
    meta_t *ring_meta;
    int64_t *ring_index;
    int64_t ram_cap;
    int locked;
    double seconds;
    uint32_t ring_format, clip_format;
    int quad_order[4];
    /* capture */
    pthread_t thread;
    int running, stop, phases, packing;
    const mode_t_ *mode;
    int64_t newest, captured, dropped;
    /* disk tail */
    int disk_fd, disk_error;
    int64_t disk_slots, disk_written, disk_lost;
    int64_t *disk_index;
    uint8_t *background;
    uint8_t *scratch; /* a frame read back from a file, used only under lock */
    channel_t channels[MAX_CHANNELS];
    clip_t clips[MAX_CLIPS];
    int workers;
} engine;

void *prn_engine_create(uint64_t buffer_bytes, uint32_t flags) {
    int64_t slots = (int64_t)(buffer_bytes / SLOTBYTES);
    if (slots < 1) return NULL;
    engine *e = calloc(1, sizeof *e);
    if (!e) return NULL;
    /* Reserved only: pages are touched, and so taken, as frames arrive. */
    e->ring = mmap(NULL, (size_t)slots * SLOTBYTES, PROT_READ | PROT_WRITE,
                   MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE, -1, 0);
    if (e->ring == MAP_FAILED) { free(e); return NULL; }
    /* Locked as they fault in, so the lock costs nothing up front (MLOCK_ONFAULT). */
    if (flags & 2) e->locked = syscall(SYS_mlock2, e->ring, (size_t)slots * SLOTBYTES, 1) == 0;
    e->buffer_bytes = buffer_bytes;
    e->ram_cap = slots;
    e->ring_meta = calloc((size_t)slots, sizeof *e->ring_meta);
    e->ring_index = malloc((size_t)slots * sizeof *e->ring_index);
    for (int64_t i = 0; i < slots; i++) e->ring_index[i] = -1;
    e->ring_format = V210;
    e->scratch = malloc(FRAMEBYTES);
    e->newest = -1;
    e->disk_fd = -1;
    for (int i = 0; i < 4; i++) e->quad_order[i] = i;
    pthread_mutex_init(&e->lock, NULL);
    pthread_cond_init(&e->arrived, NULL);
    pthread_cond_init(&e->workers_done, NULL);
    return e;
}

/* ---- the picture ---------------------------------------------------------------------------- */

/* One v210 group of six pixels of one colour. */
static void v210_group(uint8_t *p, unsigned y, unsigned cb, unsigned cr) {
    uint32_t w[4] = {cb | y << 10 | cr << 20, y | cb << 10 | y << 20, cr | y << 10 | cb << 20,
                     y | cr << 10 | y << 20};
    memcpy(p, w, 16);
}

static void fill_box(uint8_t *frame, int x0, int y0, int w, int h, unsigned y, unsigned cb, unsigned cr) {
    for (int row = y0; row < y0 + h && row < HEIGHT; row++)
        for (int x = x0 / 6 * 6; x < x0 + w && x < WIDTH; x += 6)
            v210_group(frame + (size_t)row * ROWBYTES + x / 6 * 16, y, cb, cr);
}

/* Dark grey over the top two thirds, the 75 % colour bars below (BT.709 values). */
static void draw_background(uint8_t *f) {
    memset(f, 0, FRAMEBYTES);
    fill_box(f, 0, 0, WIDTH, HEIGHT * 2 / 3, 160, 512, 512);
    static const unsigned bars[8][3] = {{721, 512, 512}, {674, 176, 543}, {581, 589, 176},
                                        {534, 253, 207}, {251, 771, 817}, {204, 435, 848},
                                        {111, 848, 481}, {64, 512, 512}};
    for (int b = 0; b < 8; b++)
        fill_box(f, b * 240, HEIGHT * 2 / 3, 240, HEIGHT / 3, bars[b][0], bars[b][1], bars[b][2]);
}

static uint32_t bcd(int64_t frame, int fps) {
    int ff = (int)(frame % fps), s = (int)(frame / fps);
    int ss = s % 60, mm = s / 60 % 60, hh = s / 3600 % 24;
#define B(v) ((uint32_t)(((v) / 10) << 4 | ((v) % 10)))
    return B(hh) << 24 | B(mm) << 16 | B(ss) << 8 | B(ff);
#undef B
}

/* ---- the ring ------------------------------------------------------------------------------ */

static int64_t oldest_of(engine *e) {
    if (e->newest < 0) return -1;
    int64_t held = e->ram_cap + e->disk_slots;
    if (held > e->newest + 1) held = e->newest + 1;
    return e->newest - held + 1;
}

/* The header of a frame on the disk tail, worked out from its index. */
static int disk_header(engine *e, int64_t index, meta_t *meta) {
    if (e->disk_fd < 0 || index < oldest_of(e) || index > e->newest || e->disk_index[index % e->disk_slots] != index)
        return 0;
    meta->capture_frame = index / e->phases;
    meta->phase = (int32_t)(index % e->phases);
    meta->timecode = bcd(meta->capture_frame, (int)llround((double)e->mode->scale / e->mode->duration));
    meta->hw_us = 0;
    return 1;
}

/* A held frame's pixels and header: in RAM, or read back from the disk tail into tmp. */
static const uint8_t *frame_at(engine *e, int64_t index, meta_t *meta, uint8_t *tmp) {
    if (index < 0 || index > e->newest || index < oldest_of(e)) return NULL;
    int64_t slot = index % e->ram_cap;
    if (e->ring_index[slot] == index) {
        if (meta) *meta = e->ring_meta[slot];
        return e->ring + slot * SLOTBYTES;
    }
    meta_t m;
    if (!tmp || !disk_header(e, index, &m)) return NULL;
    if (pread(e->disk_fd, tmp, FRAMEBYTES, (off_t)(index % e->disk_slots) * SLOTBYTES) != (ssize_t)FRAMEBYTES) return NULL;
    if (meta) *meta = m;
    return tmp;
}

/* A held frame's header, wherever the frame is. */
static int header_at(engine *e, int64_t index, meta_t *meta) {
    return frame_at(e, index, meta, NULL) != NULL || disk_header(e, index, meta);
}

/* The next slot: the frame it held goes to the disk tail first, if there is one. */
static uint8_t *next_slot(engine *e, const meta_t *meta) {
    int64_t index = e->newest + 1, slot = index % e->ram_cap;
    int64_t leaving = e->ring_index[slot];
    if (leaving >= 0 && e->disk_fd >= 0) {
        int64_t ds = leaving % e->disk_slots;
        if (pwrite(e->disk_fd, e->ring + slot * SLOTBYTES, FRAMEBYTES, (off_t)ds * SLOTBYTES) ==
            (ssize_t)FRAMEBYTES) {
            e->disk_index[ds] = leaving;
            e->disk_written++;
        } else {
            e->disk_error = errno ? errno : EIO;
            e->disk_index[ds] = -1;
            e->disk_lost++;
        }
    }
    e->ring_index[slot] = index;
    e->ring_meta[slot] = *meta;
    return e->ring + slot * SLOTBYTES;
}

static void *capture(void *arg) {
    engine *e = arg;
    double period = (double)e->mode->duration / e->mode->scale;
    int fps = (int)llround(1 / period);
    double next = now_s();
    for (;;) {
        pthread_mutex_lock(&e->lock);
        int stop = e->stop;
        pthread_mutex_unlock(&e->lock);
        if (stop) break;
        double t = now_s();
        if (t < next) {
            struct timespec d = {0, (long)((next - t) * 1e9)};
            nanosleep(&d, NULL);
            continue;
        }
        next += period;
        if (!plugged()) continue;
        /* A frame time that has passed by more than one frame is lost, as on a card. */
        if (now_s() > next + period) {
            pthread_mutex_lock(&e->lock);
            e->dropped++;
            pthread_mutex_unlock(&e->lock);
            continue;
        }
        pthread_mutex_lock(&e->lock);
        int64_t frame = e->captured;
        for (int p = 0; p < e->phases; p++) {
            meta_t m = {frame, (int64_t)(now_s() * 1e6), p, bcd(frame, fps)};
            uint8_t *f = next_slot(e, &m);
            memcpy(f, e->background, FRAMEBYTES);
            int64_t index = e->newest + 1;
            /* The bar moves 12 pixels every phase frame; the square sits where the phase is. */
            fill_box(f, (int)(index * 12 % WIDTH), 0, 48, HEIGHT * 2 / 3, 940, 512, 512);
            fill_box(f, 60 + p * 240, 60, 120, 120, 600, 300, 700);
            e->newest = index;
        }
        e->captured++;
        pthread_cond_broadcast(&e->arrived);
        pthread_mutex_unlock(&e->lock);
    }
    return NULL;
}

int prn_input_start(engine *e, int device, int packing, int phases) {
    if (!e || phases < 1 || phases > 16) return E_ARG;
    if (device != 0 || !plugged()) return E_NODEV;
    if (e->running) return E_STATE;
    const char *m = getenv("PRN_STANDIN_MODE");
    const mode_t_ *mode = find_mode(fourcc(m && strlen(m) == 4 ? m : "Hp25"));
    if (!mode) mode = find_mode(fourcc("Hp25"));
    int64_t cap = (int64_t)(e->buffer_bytes / SLOTBYTES);
    if (e->seconds > 0) {
        int64_t want = (int64_t)ceil(e->seconds * phases * mode->scale / mode->duration);
        if (want > 0 && want < cap) cap = want;
    }
    pthread_mutex_lock(&e->lock);
    /* A new shape of signal starts the ring over. */
    if (cap != e->ram_cap || phases != e->phases || mode != e->mode) {
        e->ram_cap = cap;
        for (int64_t i = 0; i < cap; i++) e->ring_index[i] = -1;
        if (e->disk_index)
            for (int64_t i = 0; i < e->disk_slots; i++) e->disk_index[i] = -1;
        e->newest = -1;
    }
    e->phases = phases;
    e->packing = packing;
    e->mode = mode;
    e->stop = 0;
    if (!e->background) {
        e->background = malloc(FRAMEBYTES);
        draw_background(e->background);
    }
    e->running = 1;
    pthread_mutex_unlock(&e->lock);
    if (pthread_create(&e->thread, NULL, capture, e) != 0) {
        e->running = 0;
        return E_FAIL;
    }
    return OK;
}

int prn_input_stop(engine *e) {
    if (!e) return E_ARG;
    if (!e->running) return OK;
    pthread_mutex_lock(&e->lock);
    e->stop = 1;
    pthread_mutex_unlock(&e->lock);
    pthread_join(e->thread, NULL);
    e->running = 0;
    return OK;
}

int prn_input_get_status(engine *e, prn_input_status *s) {
    if (!e || !s) return E_ARG;
    memset(s, 0, sizeof *s);
    pthread_mutex_lock(&e->lock);
    int in = plugged();
    s->running = e->running;
    s->signal = e->running && in;
    if (e->mode) {
        s->display_mode = fourcc(e->mode->code);
        s->frame_duration = e->mode->duration;
        s->time_scale = e->mode->scale;
    }
    s->pixel_format = V210;
    s->detected_colorspace = fourcc("r709");
    s->width = WIDTH;
    s->height = HEIGHT;
    s->row_bytes = ROWBYTES;
    s->packing = e->packing;
    s->phases = e->phases;
    s->slot_width = WIDTH;
    s->slot_height = HEIGHT;
    s->slot_row_bytes = ROWBYTES;
    s->memory_locked = e->locked;
    s->slot_count = (uint64_t)(e->newest + 1 < e->ram_cap ? e->newest + 1 : e->ram_cap);
    s->slot_capacity = (uint64_t)e->ram_cap;
    s->ring_bytes = s->slot_count * SLOTBYTES;
    s->disk_slots = (uint64_t)e->disk_slots;
    s->disk_written = (uint64_t)e->disk_written;
    s->disk_lost = (uint64_t)e->disk_lost;
    s->disk_error = e->disk_error;
    s->frames_captured = (uint64_t)e->captured;
    s->frames_dropped = (uint64_t)e->dropped;
    s->newest = e->newest;
    s->oldest = oldest_of(e);
    pthread_mutex_unlock(&e->lock);
    return OK;
}

int prn_ring_open_disk(engine *e, const char *path, uint64_t bytes) {
    if (!e || !path || bytes < SLOTBYTES) return E_ARG;
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0644);
    if (fd < 0) return E_IO;
    if (ftruncate(fd, (off_t)(bytes / SLOTBYTES * SLOTBYTES)) != 0) {
        close(fd);
        return errno == EFBIG ? -12 : E_DISKFULL;
    }
    pthread_mutex_lock(&e->lock);
    if (e->disk_fd >= 0) close(e->disk_fd);
    free(e->disk_index);
    e->disk_slots = (int64_t)(bytes / SLOTBYTES);
    e->disk_index = malloc((size_t)e->disk_slots * sizeof *e->disk_index);
    for (int64_t i = 0; i < e->disk_slots; i++) e->disk_index[i] = -1;
    e->disk_fd = fd;
    e->disk_error = 0;
    pthread_mutex_unlock(&e->lock);
    return OK;
}

int prn_ring_close_disk(engine *e) {
    if (!e) return E_ARG;
    pthread_mutex_lock(&e->lock);
    if (e->disk_fd >= 0) close(e->disk_fd);
    e->disk_fd = -1;
    free(e->disk_index);
    e->disk_index = NULL;
    e->disk_slots = 0;
    pthread_mutex_unlock(&e->lock);
    return OK;
}

/* Only v210 is held; 0 for clips means the ring's own format. */
int prn_ring_set_format(engine *e, uint32_t f) { if (!e) return E_ARG; if (f != V210) return E_UNSUPPORTED; e->ring_format = f; return OK; }
uint32_t prn_ring_get_format(engine *e) { return e ? e->ring_format : 0; }
int prn_clip_set_format(engine *e, uint32_t f) { if (!e) return E_ARG; if (f != 0 && f != V210) return E_UNSUPPORTED; e->clip_format = f; return OK; }
uint32_t prn_clip_get_format(engine *e) { return e ? e->clip_format : 0; }
int prn_ring_set_seconds(engine *e, double seconds) { if (!e || seconds < 0) return E_ARG; e->seconds = seconds; return OK; }

int prn_input_set_quad_order(engine *e, const int *order) {
    if (!e || !order) return E_ARG;
    for (int i = 0; i < 4; i++) if (order[i] < 0 || order[i] > 3) return E_ARG;
    memcpy(e->quad_order, order, sizeof e->quad_order);
    return OK;
}

static void to_info(prn_frame_info *info, int64_t index, const meta_t *m) {
    memset(info, 0, sizeof *info);
    info->index = index;
    info->capture_frame = m->capture_frame;
    info->phase = m->phase;
    info->width = WIDTH;
    info->height = HEIGHT;
    info->row_bytes = ROWBYTES;
    info->pixel_format = V210;
    info->hw_time_us = m->hw_us;
    info->timecode = m->timecode;
}

int prn_input_snapshot(engine *e, void *dst, uint64_t size, int timeout_ms, prn_frame_info *info) {
    if (!e || !info) return E_ARG;
    if (size < FRAMEBYTES) return E_ARG;
    pthread_mutex_lock(&e->lock);
    int64_t after = e->newest;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout_ms / 1000;
    until.tv_nsec += (long)(timeout_ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    while (e->newest == after)
        if (pthread_cond_timedwait(&e->arrived, &e->lock, &until) == ETIMEDOUT) break;
    int r = E_STATE;
    meta_t m;
    const uint8_t *f = e->newest > after ? frame_at(e, e->newest, &m, NULL) : NULL;
    if (f) {
        memcpy(dst, f, FRAMEBYTES);
        to_info(info, e->newest, &m);
        r = OK;
    }
    pthread_mutex_unlock(&e->lock);
    return r;
}

int prn_frame_get_info(engine *e, int64_t index, prn_frame_info *info) {
    if (!e || !info) return E_ARG;
    memset(info, 0, sizeof *info);
    pthread_mutex_lock(&e->lock);
    meta_t m;
    int r = header_at(e, index, &m) ? OK : E_GONE;
    if (r == OK) to_info(info, index, &m);
    pthread_mutex_unlock(&e->lock);
    return r;
}

int prn_frame_copy(engine *e, int64_t index, void *dst, int dst_row_bytes, prn_frame_info *info) {
    if (!e || !dst || !info || dst_row_bytes < ROWBYTES) return E_ARG;
    memset(info, 0, sizeof *info);
    pthread_mutex_lock(&e->lock);
    meta_t m;
    const uint8_t *f = frame_at(e, index, &m, e->scratch);
    if (f) {
        for (int row = 0; row < HEIGHT; row++)
            memcpy((uint8_t *)dst + (size_t)row * dst_row_bytes, f + (size_t)row * ROWBYTES, ROWBYTES);
        to_info(info, index, &m);
    }
    pthread_mutex_unlock(&e->lock);
    return f ? OK : E_GONE;
}

int prn_ingest_test_frame(engine *e, const void *data, int width, int height, int row_bytes,
                          uint32_t pixel_format, int packing, int phases) {
    (void)packing;
    if (!e || !data || width != WIDTH || height != HEIGHT || row_bytes < ROWBYTES || phases < 1) return E_ARG;
    if (pixel_format != V210) return E_UNSUPPORTED;
    pthread_mutex_lock(&e->lock);
    if (!e->mode) e->mode = find_mode(fourcc("Hp25"));
    if (!e->phases) e->phases = phases;
    int64_t index = e->newest + 1;
    meta_t m = {index / e->phases, (int64_t)(now_s() * 1e6), (int32_t)(index % e->phases), 0xFFFFFFFFu};
    uint8_t *f = next_slot(e, &m);
    for (int row = 0; row < HEIGHT; row++)
        memcpy(f + (size_t)row * ROWBYTES, (const uint8_t *)data + (size_t)row * row_bytes, ROWBYTES);
    e->newest = index;
    pthread_cond_broadcast(&e->arrived);
    pthread_mutex_unlock(&e->lock);
    return OK;
}

/* ---- v210 to BGRA --------------------------------------------------------------------------- */

/* Per colorimetry, what one 10-bit code of R', G' or B' shows as on an sRGB-like screen: SDR as
 * it is, HLG through its inverse OETF and the system gamma of 1.2, then back to a 2.4 gamma. */
static uint8_t g_lut[3][1024];
static pthread_once_t g_lut_once = PTHREAD_ONCE_INIT;

static void build_luts(void) {
    for (int v = 0; v < 1024; v++) {
        double x = v / 1023.0;
        g_lut[0][v] = g_lut[1][v] = (uint8_t)lround(x * 255);
        const double a = 0.17883277, b = 0.28466892, c = 0.55991073;
        double lin = x <= 0.5 ? x * x / 3 : (exp((x - c) / a) + b) / 12;
        g_lut[2][v] = (uint8_t)lround(pow(pow(lin, 1.2), 1 / 2.4) * 255);
    }
}

static int convert(const uint8_t *src, int src_row_bytes, int width, int height, int down,
                   int color, uint8_t *dst, int dst_row_bytes) {
    if (!src || !dst || down < 1 || color < 0 || color > 2 || width <= 0 || height <= 0) return E_ARG;
    if (dst_row_bytes < width / down * 4) return E_ARG;
    pthread_once(&g_lut_once, build_luts);
    /* Limited-range Y'CbCr to R'G'B' in 1/4096ths, BT.709 or BT.2020 coefficients. */
    double kr = color == 0 ? 0.2126 : 0.2627, kb = color == 0 ? 0.0722 : 0.0593, kg = 1 - kr - kb;
    int ys = (int)lround(1023.0 / 876 * 4096);
    int crr = (int)lround(2 * (1 - kr) * 1023.0 / 896 * 4096), cbb = (int)lround(2 * (1 - kb) * 1023.0 / 896 * 4096);
    int cbg = (int)lround(2 * (1 - kb) * kb / kg * 1023.0 / 896 * 4096);
    int crg = (int)lround(2 * (1 - kr) * kr / kg * 1023.0 / 896 * 4096);
    const uint8_t *lut = g_lut[color];
    int ow = width / down, oh = height / down;
    for (int oy = 0; oy < oh; oy++) {
        const uint32_t *row = (const uint32_t *)(src + (size_t)(oy * down) * src_row_bytes);
        uint8_t *out = dst + (size_t)oy * dst_row_bytes;
        for (int ox = 0; ox < ow; ox++) {
            int x = ox * down, g = x / 6, k = x % 6;
            const uint32_t *w = row + g * 4;
            unsigned y, cb, cr;
            switch (k) {
            case 0: y = w[0] >> 10; break;
            case 1: y = w[1]; break;
            case 2: y = w[1] >> 20; break;
            case 3: y = w[2] >> 10; break;
            case 4: y = w[3]; break;
            default: y = w[3] >> 20; break;
            }
            if (k < 2) { cb = w[0]; cr = w[0] >> 20; }
            else if (k < 4) { cb = w[1] >> 10; cr = w[2]; }
            else { cb = w[2] >> 20; cr = w[3] >> 10; }
            int Y = ((int)(y & 1023) - 64) * ys, U = (int)(cb & 1023) - 512, V = (int)(cr & 1023) - 512;
            int r = (Y + crr * V) >> 12, gg = (Y - cbg * U - crg * V) >> 12, b = (Y + cbb * U) >> 12;
            r = r < 0 ? 0 : r > 1023 ? 1023 : r;
            gg = gg < 0 ? 0 : gg > 1023 ? 1023 : gg;
            b = b < 0 ? 0 : b > 1023 ? 1023 : b;
            out[ox * 4] = lut[b];
            out[ox * 4 + 1] = lut[gg];
            out[ox * 4 + 2] = lut[r];
            out[ox * 4 + 3] = 255;
        }
    }
    return OK;
}

int prn_convert_v210_to_bgra(const void *src, int src_row_bytes, int width, int height, int down,
                             int color, void *dst, int dst_row_bytes) {
    return convert(src, src_row_bytes, width, height, down, color, dst, dst_row_bytes);
}

int prn_frame_preview_bgra(engine *e, int64_t index, int down, int color, void *dst,
                           int dst_row_bytes, prn_frame_info *info) {
    if (!e || !info) return E_ARG;
    memset(info, 0, sizeof *info);
    pthread_mutex_lock(&e->lock);
    meta_t m;
    const uint8_t *f = frame_at(e, index, &m, e->scratch);
    int r = f ? convert(f, ROWBYTES, WIDTH, HEIGHT, down, color, dst, dst_row_bytes) : E_GONE;
    if (r == OK) to_info(info, index, &m);
    pthread_mutex_unlock(&e->lock);
    return r;
}

/* ---- clips --------------------------------------------------------------------------------- */

static clip_t *clip_get(engine *e, int k) {
    return e && k >= 0 && k < MAX_CLIPS && e->clips[k].used ? &e->clips[k] : NULL;
}

/* A clip frame's pixels, from memory or its file; NULL until it is written. Called locked. */
static const uint8_t *clip_frame(clip_t *c, int64_t frame, uint8_t *tmp) {
    if (frame < 0 || frame >= c->written) return NULL;
    if (c->mem) return c->mem + frame * SLOTBYTES;
    if (pread(c->fd, tmp, FRAMEBYTES, (off_t)(frame * FRAMEBYTES)) != (ssize_t)FRAMEBYTES) return NULL;
    return tmp;
}

static int clip_new(engine *e, int64_t frames, const char *path, double rate) {
    int k = 0;
    while (k < MAX_CLIPS && e->clips[k].used) k++;
    if (k == MAX_CLIPS) return E_NOMEM;
    clip_t *c = &e->clips[k];
    memset(c, 0, sizeof *c);
    c->fd = -1;
    if (path) {
        c->fd = open(path, O_RDWR | O_CREAT | O_EXCL | O_CLOEXEC, 0644);
        if (c->fd < 0) return errno == EEXIST ? -11 : E_IO;
        c->path = strdup(path);
    } else {
        c->mem = mmap(NULL, (size_t)frames * SLOTBYTES, PROT_READ | PROT_WRITE,
                      MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE, -1, 0);
        if (c->mem == MAP_FAILED) { c->mem = NULL; return E_NOMEM; }
    }
    c->meta = calloc((size_t)frames, sizeof *c->meta);
    c->frames = frames;
    c->phase_rate = rate;
    c->used = 1;
    return k;
}

typedef struct { engine *e; int clip, from_clip; int64_t first; } job_t;

/* Copies the frames into the clip, one at a time, so the ring keeps running meanwhile. */
static void *save_worker(void *arg) {
    job_t *j = arg;
    engine *e = j->e;
    uint8_t *frame = malloc(FRAMEBYTES);
    pthread_mutex_lock(&e->lock);
    clip_t *c = &e->clips[j->clip];
    int64_t frames = c->frames;
    pthread_mutex_unlock(&e->lock);
    for (int64_t i = 0; i < frames; i++) {
        meta_t m = {0, 0, 0, 0xFFFFFFFFu};
        pthread_mutex_lock(&e->lock);
        const uint8_t *f;
        if (j->from_clip >= 0) {
            clip_t *src = &e->clips[j->from_clip];
            f = src->used ? clip_frame(src, j->first + i, e->scratch) : NULL;
            if (f) m = src->meta[j->first + i];
        } else {
            f = frame_at(e, j->first + i, &m, e->scratch);
        }
        if (f) memcpy(frame, f, FRAMEBYTES);
        else {
            /* A frame already gone is kept as black, and counted. */
            fill_box(frame, 0, 0, WIDTH, HEIGHT, 64, 512, 512);
            c->lost++;
        }
        uint8_t *mem = c->mem;
        int fd = c->fd;
        pthread_mutex_unlock(&e->lock);
        int err = 0;
        if (mem) memcpy(mem + i * SLOTBYTES, frame, FRAMEBYTES);
        else if (pwrite(fd, frame, FRAMEBYTES, (off_t)(i * FRAMEBYTES)) != (ssize_t)FRAMEBYTES)
            err = errno ? errno : ENOSPC;
        pthread_mutex_lock(&e->lock);
        if (err) {
            c->state = -1;
            c->error = err;
            pthread_mutex_unlock(&e->lock);
            break;
        }
        c->meta[i] = m;
        c->written = i + 1;
        pthread_mutex_unlock(&e->lock);
    }
    pthread_mutex_lock(&e->lock);
    if (c->state == 0 && c->path) {
        /* The timecodes, one 32-bit word a frame, in path + ".tc". */
        char tc[4096];
        snprintf(tc, sizeof tc, "%s.tc", c->path);
        FILE *out = fopen(tc, "wb");
        int ok = out != NULL;
        for (int64_t i = 0; ok && i < frames; i++) ok = fwrite(&c->meta[i].timecode, 4, 1, out) == 1;
        if (out && fclose(out) != 0) ok = 0;
        if (!ok) { c->state = -1; c->error = errno ? errno : EIO; }
    }
    if (c->state == 0) c->state = 1;
    e->workers--;
    pthread_cond_broadcast(&e->workers_done);
    pthread_mutex_unlock(&e->lock);
    free(frame);
    free(j);
    return NULL;
}

static int start_save(engine *e, int from_clip, int64_t first, int64_t last, const char *path, double rate) {
    pthread_mutex_lock(&e->lock);
    int k = clip_new(e, last - first + 1, path, rate);
    if (k < 0) { pthread_mutex_unlock(&e->lock); return k; }
    /* The headers of the frames still held are known at once, before their pictures are copied. */
    clip_t *c = &e->clips[k];
    for (meta_t m; c->known < c->frames; c->known++) {
        if (from_clip >= 0) {
            clip_t *src = &e->clips[from_clip];
            if (first + c->known >= src->known && first + c->known >= src->written) break;
            m = src->meta[first + c->known];
        } else if (!header_at(e, first + c->known, &m)) break;
        c->meta[c->known] = m;
    }
    job_t *j = malloc(sizeof *j);
    *j = (job_t){e, k, from_clip, first};
    pthread_t t;
    e->workers++;
    if (pthread_create(&t, NULL, save_worker, j) != 0) {
        e->workers--;
        e->clips[k].state = -1;
        e->clips[k].error = EAGAIN;
        free(j);
    } else {
        pthread_detach(t);
    }
    pthread_mutex_unlock(&e->lock);
    return k;
}

int prn_clip_save(engine *e, int64_t in, int64_t out, const char *path) {
    if (!e || in < 0 || out < in) return E_ARG;
    if (e->newest < 0 || !e->mode) return E_STATE;
    double rate = (double)e->mode->scale / e->mode->duration * e->phases;
    return start_save(e, -1, in, out, path, rate);
}

int prn_clip_save_range(engine *e, int clip, int64_t first, int64_t last, const char *path) {
    clip_t *c = clip_get(e, clip);
    if (!c) return E_ARG;
    if (first < 0 || last < first || last >= c->frames) return E_ARG;
    return start_save(e, clip, first, last, path, c->phase_rate);
}

int prn_clip_open(engine *e, const char *path, int width, int height, int row_bytes,
                  uint32_t pixel_format, double phase_rate) {
    if (!e || !path) return E_ARG;
    if (pixel_format != V210) return E_UNSUPPORTED;
    if (width != WIDTH || height != HEIGHT || row_bytes != ROWBYTES) return E_UNSUPPORTED;
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return errno == ENOENT ? E_ARG : E_IO;
    struct stat st;
    fstat(fd, &st);
    int64_t frames = (int64_t)(st.st_size / FRAMEBYTES);
    pthread_mutex_lock(&e->lock);
    int k = 0;
    while (k < MAX_CLIPS && e->clips[k].used) k++;
    if (k == MAX_CLIPS) { pthread_mutex_unlock(&e->lock); close(fd); return E_NOMEM; }
    clip_t *c = &e->clips[k];
    memset(c, 0, sizeof *c);
    c->used = 1;
    c->fd = fd;
    c->path = strdup(path);
    c->frames = c->written = c->known = frames;
    c->phase_rate = phase_rate;
    c->state = 1;
    c->meta = calloc((size_t)(frames ? frames : 1), sizeof *c->meta);
    char tc[4096];
    snprintf(tc, sizeof tc, "%s.tc", path);
    FILE *in = fopen(tc, "rb");
    for (int64_t i = 0; i < frames; i++) {
        uint32_t v = 0xFFFFFFFFu;
        if (in && fread(&v, 4, 1, in) != 1) v = 0xFFFFFFFFu;
        c->meta[i].timecode = v;
        c->meta[i].capture_frame = i;
    }
    if (in) fclose(in);
    pthread_mutex_unlock(&e->lock);
    return k;
}

int prn_clip_get_status(engine *e, int clip, prn_clip_status *s) {
    if (!s) return E_ARG;
    pthread_mutex_lock(&e->lock);
    clip_t *c = clip_get(e, clip);
    if (c) {
        memset(s, 0, sizeof *s);
        s->frames = c->frames;
        s->written = c->written;
        s->lost = c->lost;
        s->state = c->state;
        s->error = c->error;
        s->width = WIDTH;
        s->height = HEIGHT;
        s->row_bytes = ROWBYTES;
        s->pixel_format = V210;
        s->phase_rate = c->phase_rate;
    }
    pthread_mutex_unlock(&e->lock);
    return c ? OK : E_ARG;
}

int prn_clip_frame_info(engine *e, int clip, int64_t frame, prn_frame_info *info) {
    if (!info) return E_ARG;
    memset(info, 0, sizeof *info);
    pthread_mutex_lock(&e->lock);
    clip_t *c = clip_get(e, clip);
    int r = !c ? E_ARG : frame < 0 || (frame >= c->written && frame >= c->known) ? E_GONE : OK;
    if (r == OK) to_info(info, frame, &c->meta[frame]);
    pthread_mutex_unlock(&e->lock);
    return r;
}

int prn_clip_preview_bgra(engine *e, int clip, int64_t frame, int down, int color, void *dst, int dst_row_bytes) {
    pthread_mutex_lock(&e->lock);
    clip_t *c = clip_get(e, clip);
    const uint8_t *f = c ? clip_frame(c, frame, e->scratch) : NULL;
    int r = !c ? E_ARG : !f ? E_GONE : convert(f, ROWBYTES, WIDTH, HEIGHT, down, color, dst, dst_row_bytes);
    pthread_mutex_unlock(&e->lock);
    return r;
}

static void clip_free(clip_t *c) {
    if (c->fd >= 0) close(c->fd);
    if (c->mem) munmap(c->mem, (size_t)c->frames * SLOTBYTES);
    free(c->meta);
    free(c->path);
    memset(c, 0, sizeof *c);
}

int prn_clip_close(engine *e, int clip) {
    if (!e) return E_ARG;
    pthread_mutex_lock(&e->lock);
    clip_t *c = clip_get(e, clip);
    int r = !c ? E_ARG : c->state == 0 ? E_STATE : OK;
    if (r == OK) {
        for (int ch = 0; ch < MAX_CHANNELS; ch++)
            if (e->channels[ch].used && e->channels[ch].clip == clip) {
                e->channels[ch].clip = -1;
                e->channels[ch].follow_live = 1;
            }
        clip_free(c);
    }
    pthread_mutex_unlock(&e->lock);
    return r;
}

/* ---- exports ------------------------------------------------------------------------------- */

int prn_export_format_count(void) { return 1; }

int prn_export_format_get(int index, prn_export_format_info *info) {
    if (index != 0 || !info) return E_ARG;
    memset(info, 0, sizeof *info);
    info->codec = V210;
    snprintf(info->name, sizeof info->name, "Uncompressed 10-bit 4:2:2");
    snprintf(info->details, sizeof info->details, "YUV4MPEG2, planar 4:2:2 at 10 bits");
    snprintf(info->extension, sizeof info->extension, "y4m");
    info->bits_per_pixel = 128.0 / 6;
    return OK;
}

/* Writes the clip as YUV4MPEG2, 4:2:2 at 10 bits (16-bit little-endian samples), one frame of
 * the file for each frame of the clip, stamped at frameDuration/timeScale. */
int prn_clip_export(engine *e, int clip, const char *path, uint32_t codec, int64_t duration,
                    int64_t scale, double *progress) {
    if (!e || !path || duration <= 0 || scale <= 0) return E_ARG;
    if (codec != V210) return E_UNSUPPORTED;
    pthread_mutex_lock(&e->lock);
    clip_t *c = clip_get(e, clip);
    int64_t frames = c ? c->frames : 0;
    int state = c ? c->state : 0;
    pthread_mutex_unlock(&e->lock);
    if (!c) return E_ARG;
    if (state != 1) return E_STATE;
    FILE *out = fopen(path, "wb");
    if (!out) return E_IO;
    fprintf(out, "YUV4MPEG2 W%d H%d F%lld:%lld Ip A1:1 C422p10 XYSCSS=422P10\n", WIDTH, HEIGHT,
            (long long)scale, (long long)duration);
    uint8_t *frame = malloc(FRAMEBYTES);
    uint16_t *y = malloc(WIDTH * HEIGHT * 2), *u = malloc(WIDTH * HEIGHT), *v = malloc(WIDTH * HEIGHT);
    int r = OK;
    for (int64_t i = 0; i < frames && r == OK; i++) {
        pthread_mutex_lock(&e->lock);
        const uint8_t *f = c->used ? clip_frame(c, i, e->scratch) : NULL;
        if (f) memcpy(frame, f, FRAMEBYTES);
        pthread_mutex_unlock(&e->lock);
        if (!f) { r = E_GONE; break; }
        for (int row = 0; row < HEIGHT; row++) {
            const uint32_t *w = (const uint32_t *)(frame + (size_t)row * ROWBYTES);
            uint16_t *yy = y + row * WIDTH, *uu = u + row * WIDTH / 2, *vv = v + row * WIDTH / 2;
            for (int g = 0; g < WIDTH / 6; g++, w += 4) {
                uint16_t *Y = yy + g * 6, *U = uu + g * 3, *V = vv + g * 3;
                U[0] = w[0] & 1023; Y[0] = w[0] >> 10 & 1023; V[0] = w[0] >> 20 & 1023;
                Y[1] = w[1] & 1023; U[1] = w[1] >> 10 & 1023; Y[2] = w[1] >> 20 & 1023;
                V[1] = w[2] & 1023; Y[3] = w[2] >> 10 & 1023; U[2] = w[2] >> 20 & 1023;
                Y[4] = w[3] & 1023; V[2] = w[3] >> 10 & 1023; Y[5] = w[3] >> 20 & 1023;
            }
        }
        if (fputs("FRAME\n", out) == EOF || fwrite(y, 2, WIDTH * HEIGHT, out) != WIDTH * HEIGHT ||
            fwrite(u, 2, WIDTH * HEIGHT / 2, out) != WIDTH * HEIGHT / 2 ||
            fwrite(v, 2, WIDTH * HEIGHT / 2, out) != WIDTH * HEIGHT / 2)
            r = errno == ENOSPC ? E_DISKFULL : E_IO;
        if (progress) { double done = (double)(i + 1) / frames; __atomic_store(progress, &done, __ATOMIC_RELAXED); }
    }
    if (fclose(out) != 0 && r == OK) r = E_IO;
    free(frame); free(y); free(u); free(v);
    return r;
}

/* ---- output and replay ----------------------------------------------------------------------- */

static double base_rate(engine *e) {
    return e->mode ? (double)e->mode->scale / e->mode->duration : 0;
}

static int64_t live_index(engine *e, channel_t *ch) {
    if (e->newest < 0 || e->phases < 1) return -1;
    int64_t i = e->newest - ((e->newest % e->phases) - ch->live_phase + e->phases) % e->phases;
    return i >= oldest_of(e) ? i : e->newest;
}

/* Where the playhead may go now: the clip's frames, or the frames held, within the range. */
static void bounds(engine *e, channel_t *ch, double *lo, double *hi) {
    clip_t *c = clip_get(e, ch->clip);
    if (c) { *lo = 0; *hi = (double)(c->frames - 1); }
    else { *lo = (double)oldest_of(e); *hi = (double)e->newest; }
    if (ch->range_in >= 0 && ch->range_out >= ch->range_in) {
        if (ch->range_in > *lo) *lo = ch->range_in;
        if (ch->range_out < *hi) *hi = ch->range_out;
    }
}

/* Brings the playhead up to now: it moves at speed times the phase rate, a clip's own rate in a
 * clip, and stops at an end unless it loops; on the buffer the live edge is no end. */
static void advance(engine *e, channel_t *ch) {
    double t = now_s(), dt = t - ch->updated_at;
    ch->updated_at = t;
    if (ch->follow_live) { ch->position = (double)live_index(e, ch); return; }
    clip_t *c = clip_get(e, ch->clip);
    double rate = c ? c->phase_rate : base_rate(e) * e->phases;
    double lo, hi;
    ch->position += ch->speed * rate * dt;
    bounds(e, ch, &lo, &hi);
    int ends = c != NULL || ch->range_in >= 0;
    if (ch->position > hi) {
        if (ch->loop && ends && hi > lo) ch->position = lo + fmod(ch->position - lo, hi - lo + 1);
        else { ch->position = hi; if (ends && ch->speed > 0) ch->speed = 0; }
    } else if (ch->position < lo) {
        if (ch->loop && ends && hi > lo) ch->position = hi - fmod(lo - ch->position, hi - lo + 1);
        else { ch->position = lo; if (ch->speed < 0) ch->speed = 0; }
    }
}

static channel_t *channel(engine *e, int k) {
    return e && k >= 0 && k < MAX_CHANNELS && e->channels[k].used ? &e->channels[k] : NULL;
}

int prn_output_open(engine *e, int device, uint32_t mode, int source) {
    if (!e || source < 0 || source > 2) return E_ARG;
    if (device != 0 || !plugged()) return E_NODEV;
    const mode_t_ *m = find_mode(mode);
    if (!m) return E_UNSUPPORTED;
    pthread_mutex_lock(&e->lock);
    int k = 0;
    while (k < MAX_CHANNELS && e->channels[k].used) k++;
    if (k == MAX_CHANNELS) { pthread_mutex_unlock(&e->lock); return E_STATE; }
    channel_t *ch = &e->channels[k];
    memset(ch, 0, sizeof *ch);
    ch->used = 1;
    ch->source = source;
    ch->mode = mode;
    ch->rate = (double)m->scale / m->duration;
    ch->opened_at = ch->updated_at = now_s();
    ch->clip = -1;
    ch->follow_live = 1;
    ch->hold = 1;
    ch->range_in = ch->range_out = -1;
    ch->shown = -1;
    pthread_mutex_unlock(&e->lock);
    return k;
}

int prn_output_close(engine *e, int k) {
    pthread_mutex_lock(&e->lock);
    channel_t *ch = channel(e, k);
    if (ch) ch->used = 0;
    pthread_mutex_unlock(&e->lock);
    return ch ? OK : E_ARG;
}

int prn_output_get_status(engine *e, int k, prn_output_status *s) {
    if (!s) return E_ARG;
    pthread_mutex_lock(&e->lock);
    channel_t *ch = channel(e, k);
    if (ch) {
        advance(e, ch);
        memset(s, 0, sizeof *s);
        s->source = ch->source;
        s->display_mode = ch->mode;
        s->live_phase = ch->live_phase;
        s->buffered = 3;
        s->frames_completed = (uint64_t)((now_s() - ch->opened_at) * ch->rate);
        int64_t shown = ch->source == 1 ? live_index(e, ch) : ch->source == 2 ? (int64_t)floor(ch->position + 1e-9) : -1;
        if (shown >= 0 || !ch->hold) ch->shown = shown;
        s->shown_index = ch->shown;
    }
    pthread_mutex_unlock(&e->lock);
    return ch ? OK : E_ARG;
}

#define CHANNEL_CALL(body)                                   \
    pthread_mutex_lock(&e->lock);                            \
    channel_t *ch = channel(e, k);                           \
    int r = ch ? OK : E_ARG;                                 \
    if (ch) { advance(e, ch); body; }                        \
    pthread_mutex_unlock(&e->lock);                          \
    return r;

int prn_output_set_hold(engine *e, int k, int hold) { CHANNEL_CALL(ch->hold = hold != 0) }
int prn_output_set_source(engine *e, int k, int source) {
    if (source < 0 || source > 2) return E_ARG;
    CHANNEL_CALL(ch->source = source)
}
int prn_output_set_live_phase(engine *e, int k, int phase) {
    if (phase < 0 || (e->phases && phase >= e->phases)) return E_ARG;
    CHANNEL_CALL(ch->live_phase = phase)
}

int64_t prn_output_live_index(engine *e, int k) {
    pthread_mutex_lock(&e->lock);
    channel_t *ch = channel(e, k);
    int64_t i = ch ? live_index(e, ch) : E_ARG;
    pthread_mutex_unlock(&e->lock);
    return i;
}

int prn_replay_get(engine *e, int k, prn_replay_state *s) {
    if (!s) return E_ARG;
    CHANNEL_CALL({
        clip_t *c = clip_get(e, ch->clip);
        memset(s, 0, sizeof *s);
        s->position = ch->position;
        s->speed = ch->speed;
        s->clip = ch->clip;
        s->loop = ch->loop;
        s->clip_frames = c ? c->frames : 0;
        s->follow_live = ch->follow_live;
    })
}

static void place(engine *e, channel_t *ch, double position) {
    double lo, hi;
    ch->follow_live = 0;
    bounds(e, ch, &lo, &hi);
    ch->position = position < lo ? lo : position > hi ? hi : position;
}

int prn_replay_seek(engine *e, int k, double position) { CHANNEL_CALL(place(e, ch, position)) }

int prn_replay_set_speed(engine *e, int k, double speed) {
    if (!isfinite(speed)) return E_ARG;
    CHANNEL_CALL({ ch->follow_live = 0; ch->speed = speed; })
}

int prn_replay_step(engine *e, int k, int frames) {
    CHANNEL_CALL({ ch->speed = 0; place(e, ch, ch->position + frames); })
}

int prn_replay_set_range(engine *e, int k, double in, double out) {
    if (!(in == -1 && out == -1) && (in < 0 || out < in)) return E_ARG;
    CHANNEL_CALL({ ch->range_in = in; ch->range_out = out; })
}

int prn_replay_load_clip(engine *e, int k, int clip) {
    pthread_mutex_lock(&e->lock);
    channel_t *ch = channel(e, k);
    int r = !ch ? E_ARG : clip >= 0 && !clip_get(e, clip) ? E_ARG : OK;
    if (r == OK) {
        advance(e, ch);
        ch->clip = clip;
        ch->speed = 0;
        ch->range_in = ch->range_out = -1;
        ch->follow_live = clip < 0;
        ch->position = clip < 0 ? (double)live_index(e, ch) : 0;
    }
    pthread_mutex_unlock(&e->lock);
    return r;
}

int prn_replay_set_loop(engine *e, int k, int loop) { CHANNEL_CALL(ch->loop = loop != 0) }

void prn_engine_destroy(engine *e) {
    if (!e) return;
    prn_input_stop(e);
    pthread_mutex_lock(&e->lock);
    while (e->workers > 0) pthread_cond_wait(&e->workers_done, &e->lock);
    pthread_mutex_unlock(&e->lock);
    for (int k = 0; k < MAX_CLIPS; k++)
        if (e->clips[k].used) clip_free(&e->clips[k]);
    prn_ring_close_disk(e);
    munmap(e->ring, (size_t)(e->buffer_bytes / SLOTBYTES) * SLOTBYTES);
    free(e->ring_meta);
    free(e->ring_index);
    free(e->background);
    free(e->scratch);
    free(e);
}

/* ---- the ShuttleXpress ---------------------------------------------------------------------- */

static pthread_mutex_t g_shuttle_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t g_shuttle_thread;
static int g_shuttle_running, g_shuttle_stop, g_shuttle_fd = -1, g_shuttle_open_result;
static int g_ring, g_jog, g_last_jog_byte = -1;
static uint32_t g_buttons, g_pressed, g_reports;
static uint8_t g_report[8];

/* Opens the report source when it is there, and reads 5-byte reports from it: ring (signed),
 * jog (a counter), a spare byte, then the buttons word. */
static void *shuttle_reader(void *arg) {
    (void)arg;
    const char *path = getenv("PRN_SHUTTLE");
    for (;;) {
        pthread_mutex_lock(&g_shuttle_lock);
        int stop = g_shuttle_stop, fd = g_shuttle_fd;
        pthread_mutex_unlock(&g_shuttle_lock);
        if (stop) break;
        if (fd < 0) {
            /* Read and write, so a FIFO with no writer yet neither blocks nor reads as ended. */
            fd = path && *path ? open(path, O_RDWR | O_NONBLOCK | O_CLOEXEC) : -1;
            if (fd < 0 && path && *path) fd = open(path, O_RDONLY | O_NONBLOCK | O_CLOEXEC);
            pthread_mutex_lock(&g_shuttle_lock);
            g_shuttle_fd = fd;
            g_shuttle_open_result = fd < 0 ? -errno : 0;
            g_last_jog_byte = -1;
            pthread_mutex_unlock(&g_shuttle_lock);
            if (fd < 0) { sleep(1); continue; }
        }
        struct pollfd p = {fd, POLLIN, 0};
        if (poll(&p, 1, 100) <= 0) continue;
        uint8_t r[5];
        ssize_t n = read(fd, r, sizeof r);
        if (n <= 0) {
            if (n < 0 && (errno == EAGAIN || errno == EINTR)) continue;
            pthread_mutex_lock(&g_shuttle_lock);
            close(g_shuttle_fd);
            g_shuttle_fd = -1;
            pthread_mutex_unlock(&g_shuttle_lock);
            continue;
        }
        if (n < 5) continue;
        uint32_t buttons = (uint32_t)r[3] | (uint32_t)r[4] << 8;
        pthread_mutex_lock(&g_shuttle_lock);
        g_ring = (int8_t)r[0];
        if (g_last_jog_byte >= 0) g_jog += (int8_t)(uint8_t)(r[1] - g_last_jog_byte);
        g_last_jog_byte = r[1];
        g_pressed |= buttons & ~g_buttons;
        g_buttons = buttons;
        g_reports++;
        memcpy(g_report, r, 5);
        pthread_mutex_unlock(&g_shuttle_lock);
    }
    return NULL;
}

int prn_shuttle_start(void) {
    pthread_mutex_lock(&g_shuttle_lock);
    int running = g_shuttle_running;
    g_shuttle_stop = 0;
    pthread_mutex_unlock(&g_shuttle_lock);
    if (running) return OK;
    if (pthread_create(&g_shuttle_thread, NULL, shuttle_reader, NULL) != 0) return E_FAIL;
    g_shuttle_running = 1;
    return OK;
}

void prn_shuttle_stop(void) {
    if (!g_shuttle_running) return;
    pthread_mutex_lock(&g_shuttle_lock);
    g_shuttle_stop = 1;
    pthread_mutex_unlock(&g_shuttle_lock);
    pthread_join(g_shuttle_thread, NULL);
    g_shuttle_running = 0;
    if (g_shuttle_fd >= 0) close(g_shuttle_fd);
    g_shuttle_fd = -1;
}

int prn_shuttle_poll(prn_shuttle_state *s) {
    if (!s) return E_ARG;
    memset(s, 0, sizeof *s);
    pthread_mutex_lock(&g_shuttle_lock);
    s->connected = g_shuttle_fd >= 0;
    s->open_result = g_shuttle_open_result;
    s->ring = g_ring;
    s->jog = g_jog;
    s->buttons = g_buttons;
    s->pressed = g_pressed;
    g_pressed = 0;
    s->reports = g_reports;
    s->report_length = g_reports ? 5 : 0;
    memcpy(s->last_report, g_report, sizeof s->last_report);
    if (s->connected) snprintf((char *)s->product, sizeof s->product, "ShuttleXpress");
    pthread_mutex_unlock(&g_shuttle_lock);
    return OK;
}

/* ---- the rest ------------------------------------------------------------------------------- */

/* Hands the folder to the desktop's opener; fails when there is none or it fails. */
int prn_open_folder(const char *path) {
    if (!path) return E_ARG;
    pid_t pid;
    char *argv[] = {"xdg-open", (char *)path, NULL};
    extern char **environ;
    if (posix_spawnp(&pid, "xdg-open", NULL, NULL, argv, environ) != 0) return E_FAIL;
    int status;
    if (waitpid(pid, &status, 0) < 0 || !WIFEXITED(status) || WEXITSTATUS(status) != 0) return E_FAIL;
    return OK;
}

/* Only macOS tags a window's colour space. */
int prn_window_color_space(void *handle, int space) { (void)handle; (void)space; return E_UNSUPPORTED; }

/*
 * スタンドイン: Tobii アイトラッカーのライブラリ TobiiGazeCore32.dll の代わり。
 * Stand-in for the tracker's own library (a device that is not here). It answers the functions
 * that Tobii/TobiiSDK.cs declares, with the struct layouts of Tobii/tobii_gaze_native.cs, and
 * plays gaze samples from the text file that TOBIIGAZE_STANDIN_SAMPLES names, one a line:
 *   status  left: gx gy ex ey ez  right: gx gy ex ey ez
 * (status is the TrackingStatus number; g is the gaze point on the display, e the eye position in
 * the track box, all normalized). No variable or no file: no tracker is connected.
 * Built with gcc into libTobiiGazeCore32.so, which Mono loads for "TobiiGazeCore32.dll".
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum {
    SUCCESS = 0, INVALID_PARAMETER = 4, INVALID_OPERATION = 5, NOT_CONNECTED = 205,
    FW_OPERATION_FAILED = 536872194
};
enum { BOTH_EYES_TRACKED = 1, ONLY_LEFT_EYE_TRACKED = 2, ONE_EYE_TRACKED_PROBABLY_LEFT = 3,
       ONE_EYE_TRACKED_PROBABLY_RIGHT = 5, ONLY_RIGHT_EYE_TRACKED = 6 };
enum { FAILED_OR_INVALID = -1, VALID_AND_USED_IN_CALIBRATION = 1 };

#define CALIBRATION_DATA_CAPACITY 4194304
#define MAX_POINTS 512
#define SAMPLE_INTERVAL_US 33000

typedef struct { double x, y; } point2d;
typedef struct { float x, y; } point2df;
typedef struct { double x, y, z; } point3d;
typedef struct {
    point3d eye_position_from_eye_tracker_mm;
    point3d eye_position_in_track_box_normalized;
    point3d gaze_point_from_eye_tracker_mm;
    point2d gaze_point_on_display_normalized;
} eye_data;
typedef struct { uint64_t timestamp; int tracking_status; eye_data left, right; } gaze_data;
typedef struct {
    point2df true_position;
    point2df left_map_position; int left_status;
    point2df right_map_position; int right_status;
} calibration_point_data;
typedef struct { unsigned char data[CALIBRATION_DATA_CAPACITY]; uint32_t actual_size; } calibration;
typedef struct { point3d p[8]; } track_box;

typedef void (*async_callback)(int error_code, void *user_data);
typedef void (*gaze_callback)(const gaze_data *data, const void *extensions, void *user_data);

typedef struct { int status; point2d gaze[2]; point3d eye[2]; } sample;

typedef struct pending {
    async_callback callback;
    int error_code;
    void *user_data;
    struct pending *next;
} pending;

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    sample *samples;
    size_t sample_count, current;
    int delivered, connected, calibrating, stop_loop;
    gaze_callback on_gaze;
    void *gaze_user_data;
    uint64_t next_sample_us;
    pending *head, *tail;
    calibration_point_data points[MAX_POINTS];
    uint32_t point_count;
} tracker;

/* トラックボックスは装置の固定の形 (mm): 前面 z=450、背面 z=750。 */
static const track_box s_track_box = {{
    { 100,  80, 450}, {-100,  80, 450}, {-100, -80, 450}, { 100, -80, 450},
    { 160, 130, 750}, {-160, 130, 750}, {-160, -130, 750}, { 160, -130, 750}
}};

static uint64_t now_us(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000u + (uint64_t)ts.tv_nsec / 1000u;
}

static int left_tracked(int status)
{
    return status == BOTH_EYES_TRACKED || status == ONLY_LEFT_EYE_TRACKED || status == ONE_EYE_TRACKED_PROBABLY_LEFT;
}

static int right_tracked(int status)
{
    return status == BOTH_EYES_TRACKED || status == ONLY_RIGHT_EYE_TRACKED || status == ONE_EYE_TRACKED_PROBABLY_RIGHT;
}

static const char *samples_path(void)
{
    const char *path = getenv("TOBIIGAZE_STANDIN_SAMPLES");
    return (path != NULL && path[0] != '\0') ? path : NULL;
}

static int load_samples(tracker *t, const char *path)
{
    FILE *f = fopen(path, "r");
    char line[1024];
    size_t capacity = 0;
    if (f == NULL)
        return 0;
    while (fgets(line, sizeof line, f) != NULL) {
        sample s;
        if (sscanf(line, "%d %lf %lf %lf %lf %lf %lf %lf %lf %lf %lf", &s.status,
                   &s.gaze[0].x, &s.gaze[0].y, &s.eye[0].x, &s.eye[0].y, &s.eye[0].z,
                   &s.gaze[1].x, &s.gaze[1].y, &s.eye[1].x, &s.eye[1].y, &s.eye[1].z) != 11)
            continue;
        if (t->sample_count == capacity) {
            capacity = capacity ? capacity * 2 : 16;
            t->samples = realloc(t->samples, capacity * sizeof(sample));
        }
        t->samples[t->sample_count++] = s;
    }
    fclose(f);
    return t->sample_count > 0;
}

/* 非同期の結果はイベントループで呼ぶために積んでおく。lock を持って呼ぶこと。 */
static void post(tracker *t, async_callback callback, int error_code, void *user_data)
{
    pending *p;
    if (callback == NULL)
        return;
    p = calloc(1, sizeof *p);
    p->callback = callback;
    p->error_code = error_code;
    p->user_data = user_data;
    if (t->tail != NULL)
        t->tail->next = p;
    else
        t->head = p;
    t->tail = p;
    pthread_cond_signal(&t->wake);
}

static void fill_eye(eye_data *eye, const sample *s, int index)
{
    memset(eye, 0, sizeof *eye);
    eye->gaze_point_on_display_normalized = s->gaze[index];
    eye->eye_position_in_track_box_normalized = s->eye[index];
}

void tobiigaze_get_connected_eye_tracker(char *url, int url_size, int *error_code)
{
    const char *path = samples_path();
    FILE *f = path != NULL ? fopen(path, "r") : NULL;
    if (f == NULL) {
        *error_code = NOT_CONNECTED;
        return;
    }
    fclose(f);
    if ((int)strlen(path) >= url_size) {
        *error_code = INVALID_PARAMETER;
        return;
    }
    strcpy(url, path);
    *error_code = SUCCESS;
}

void *tobiigaze_create(const char *url, int *error_code)
{
    tracker *t = calloc(1, sizeof *t);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_mutex_init(&t->lock, NULL);
    pthread_cond_init(&t->wake, &attr);
    pthread_condattr_destroy(&attr);
    if (url == NULL || !load_samples(t, url))
        *error_code = NOT_CONNECTED;
    else
        *error_code = SUCCESS;
    return t;
}

void tobiigaze_destroy(void *instance)
{
    tracker *t = instance;
    while (t->head != NULL) {
        pending *p = t->head;
        t->head = p->next;
        free(p);
    }
    pthread_cond_destroy(&t->wake);
    pthread_mutex_destroy(&t->lock);
    free(t->samples);
    free(t);
}

void tobiigaze_connect(void *instance, int *error_code)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    t->connected = t->sample_count > 0;
    *error_code = t->connected ? SUCCESS : NOT_CONNECTED;
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_disconnect(void *instance)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    t->connected = 0;
    t->calibrating = 0;
    t->on_gaze = NULL;
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_run_event_loop(void *instance, int *error_code)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    while (!t->stop_loop) {
        uint64_t now = now_us();
        if (t->head != NULL) {
            pending *p = t->head;
            t->head = p->next;
            if (t->head == NULL)
                t->tail = NULL;
            pthread_mutex_unlock(&t->lock);
            p->callback(p->error_code, p->user_data);
            free(p);
            pthread_mutex_lock(&t->lock);
        } else if (t->on_gaze != NULL && now >= t->next_sample_us) {
            gaze_callback on_gaze = t->on_gaze;
            void *user_data = t->gaze_user_data;
            gaze_data data;
            /* 次のサンプルへ (ファイルの終わりで先頭に戻る)。最初は先頭のサンプル。 */
            if (t->delivered)
                t->current = (t->current + 1) % t->sample_count;
            t->delivered = 1;
            data.timestamp = now;
            data.tracking_status = t->samples[t->current].status;
            fill_eye(&data.left, &t->samples[t->current], 0);
            fill_eye(&data.right, &t->samples[t->current], 1);
            t->next_sample_us = now + SAMPLE_INTERVAL_US;
            pthread_mutex_unlock(&t->lock);
            on_gaze(&data, NULL, user_data);
            pthread_mutex_lock(&t->lock);
        } else if (t->on_gaze != NULL) {
            struct timespec until;
            until.tv_sec = (time_t)(t->next_sample_us / 1000000u);
            until.tv_nsec = (long)(t->next_sample_us % 1000000u) * 1000;
            pthread_cond_timedwait(&t->wake, &t->lock, &until);
        } else {
            pthread_cond_wait(&t->wake, &t->lock);
        }
    }
    pthread_mutex_unlock(&t->lock);
    *error_code = SUCCESS;
}

void tobiigaze_break_event_loop(void *instance)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    t->stop_loop = 1;
    pthread_cond_signal(&t->wake);
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_start_tracking(void *instance, gaze_callback callback, int *error_code, void *user_data)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    if (!t->connected) {
        *error_code = NOT_CONNECTED;
    } else {
        t->on_gaze = callback;
        t->gaze_user_data = user_data;
        t->next_sample_us = 0;
        *error_code = SUCCESS;
        pthread_cond_signal(&t->wake);
    }
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_stop_tracking(void *instance, int *error_code)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    t->on_gaze = NULL;
    *error_code = t->connected ? SUCCESS : NOT_CONNECTED;
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_get_track_box(void *instance, track_box *box, int *error_code)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    if (t->connected) {
        *box = s_track_box;
        *error_code = SUCCESS;
    } else {
        memset(box, 0, sizeof *box);
        *error_code = NOT_CONNECTED;
    }
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_calibration_start_async(void *instance, async_callback callback, void *user_data)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    if (!t->connected) {
        post(t, callback, NOT_CONNECTED, user_data);
    } else {
        /* 新しいキャリブレーションは記録済みの点を捨てて始める */
        t->calibrating = 1;
        t->point_count = 0;
        post(t, callback, SUCCESS, user_data);
    }
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_calibration_stop_async(void *instance, async_callback callback, void *user_data)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    t->calibrating = 0;
    post(t, callback, t->connected ? SUCCESS : NOT_CONNECTED, user_data);
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_calibration_add_point_async(void *instance, const point2d *point, async_callback callback, void *user_data)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    if (!t->connected) {
        post(t, callback, NOT_CONNECTED, user_data);
    } else if (!t->calibrating || t->point_count == MAX_POINTS) {
        post(t, callback, INVALID_OPERATION, user_data);
    } else {
        const sample *s = &t->samples[t->current];
        calibration_point_data *d = &t->points[t->point_count++];
        d->true_position.x = (float)point->x;
        d->true_position.y = (float)point->y;
        d->left_map_position.x = (float)s->gaze[0].x;
        d->left_map_position.y = (float)s->gaze[0].y;
        d->left_status = left_tracked(s->status) ? VALID_AND_USED_IN_CALIBRATION : FAILED_OR_INVALID;
        d->right_map_position.x = (float)s->gaze[1].x;
        d->right_map_position.y = (float)s->gaze[1].y;
        d->right_status = right_tracked(s->status) ? VALID_AND_USED_IN_CALIBRATION : FAILED_OR_INVALID;
        post(t, callback, SUCCESS, user_data);
    }
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_calibration_compute_and_set_async(void *instance, async_callback callback, void *user_data)
{
    tracker *t = instance;
    int result = FW_OPERATION_FAILED;
    uint32_t i;
    pthread_mutex_lock(&t->lock);
    if (!t->connected) {
        result = NOT_CONNECTED;
    } else if (!t->calibrating) {
        result = INVALID_OPERATION;
    } else {
        for (i = 0; i < t->point_count; i++) {
            if (t->points[i].left_status == VALID_AND_USED_IN_CALIBRATION || t->points[i].right_status == VALID_AND_USED_IN_CALIBRATION)
                result = SUCCESS;
        }
    }
    post(t, callback, result, user_data);
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_get_calibration(void *instance, calibration *calibration, int *error_code)
{
    tracker *t = instance;
    pthread_mutex_lock(&t->lock);
    if (!t->connected) {
        calibration->actual_size = 0;
        *error_code = NOT_CONNECTED;
    } else {
        calibration->actual_size = t->point_count * (uint32_t)sizeof(calibration_point_data);
        memcpy(calibration->data, t->points, calibration->actual_size);
        *error_code = SUCCESS;
    }
    pthread_mutex_unlock(&t->lock);
}

void tobiigaze_get_calibration_point_data_items(const calibration *calibration, calibration_point_data *point_data_items,
                                                uint32_t point_data_items_capacity, uint32_t *point_data_items_size, int *error_code)
{
    uint32_t count = calibration->actual_size / (uint32_t)sizeof(calibration_point_data);
    if (count > point_data_items_capacity)
        count = point_data_items_capacity;
    memcpy(point_data_items, calibration->data, count * sizeof(calibration_point_data));
    *point_data_items_size = count;
    *error_code = SUCCESS;
}

/* A stand-in for Windows' winmm.dll on Linux, for the setup under Mono: a
 * null audio device. waveOutOpen succeeds; each buffer written is marked
 * WHDR_DONE once its playing time has passed, in the order written; the
 * other calls do nothing. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define WHDR_DONE 1
#define QUEUE 64

/* WAVEHDR and WAVEFORMATEX as the caller lays them out. */
struct header
{
    void *data;
    uint32_t length, recorded;
    uintptr_t user;
    volatile uint32_t flags;
    uint32_t loops;
    void *next;
    uintptr_t reserved;
};

struct format
{
    uint16_t tag, channels;
    uint32_t rate, bytesPerSecond;
    uint16_t align, bits, extra;
};

struct device
{
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    uint32_t bytesPerSecond;
    struct header *queue[QUEUE];
    int first, count, stop;
};

static void *play(void *arg)
{
    struct device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->stop)
    {
        struct header *h;
        struct timespec t;
        if (d->count == 0) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        h = d->queue[d->first];
        /* The buffer's playing time, then it is handed back. */
        clock_gettime(CLOCK_REALTIME, &t);
        {
            uint64_t ns = (uint64_t)h->length * 1000000000u / d->bytesPerSecond + (uint64_t)t.tv_nsec;
            t.tv_sec += (time_t)(ns / 1000000000u);
            t.tv_nsec = (long)(ns % 1000000000u);
        }
        while (!d->stop && pthread_cond_timedwait(&d->wake, &d->lock, &t) == 0 && d->count > 0 && d->queue[d->first] == h)
            ;
        if (d->count > 0 && d->queue[d->first] == h)
        {
            h->flags |= WHDR_DONE;
            d->first = (d->first + 1) % QUEUE;
            d->count--;
        }
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

int waveOutOpen(void **handle, uint32_t id, const struct format *format, void *callback, void *instance, uint32_t flags)
{
    struct device *d;
    (void)id; (void)callback; (void)instance; (void)flags;
    if (handle == NULL || format == NULL || format->bytesPerSecond == 0) return 11;   /* MMSYSERR_INVALPARAM */
    d = calloc(1, sizeof *d);
    if (d == NULL) return 7;                                                          /* MMSYSERR_NOMEM */
    d->bytesPerSecond = format->bytesPerSecond;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    if (pthread_create(&d->thread, NULL, play, d) != 0) { free(d); return 1; }
    *handle = d;
    return 0;
}

int waveOutWrite(void *handle, struct header *h, uint32_t size)
{
    struct device *d = handle;
    int full;
    (void)size;
    pthread_mutex_lock(&d->lock);
    full = d->count == QUEUE;
    if (!full)
    {
        h->flags &= ~(uint32_t)WHDR_DONE;
        d->queue[(d->first + d->count++) % QUEUE] = h;
        pthread_cond_signal(&d->wake);
    }
    pthread_mutex_unlock(&d->lock);
    return full ? 1 : 0;
}

int waveOutClose(void *handle)
{
    struct device *d = handle;
    pthread_mutex_lock(&d->lock);
    d->stop = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return 0;
}

int waveOutReset(void *handle) { (void)handle; return 0; }
int waveOutPrepareHeader(void *handle, void *h, uint32_t size) { (void)handle; (void)h; (void)size; return 0; }
int waveOutUnprepareHeader(void *handle, void *h, uint32_t size) { (void)handle; (void)h; (void)size; return 0; }

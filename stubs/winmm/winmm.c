/* Stand-in for winmm's waveOut functions: only what this plug-in calls, in plain form. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define NOERROR 0
#define INVALHANDLE 5
#define INVALPARAM 11
#define BADFORMAT 32
#define STILLPLAYING 33
#define DONE 1
#define PREPARED 2
#define INQUEUE 16

#pragma pack(push, 2)
typedef struct { uint16_t format, channels; uint32_t rate, bytesPerSecond; uint16_t blockAlign, bits, extra; } WaveFormat;
#pragma pack(pop)
typedef struct WaveHeader { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct WaveHeader *next; uintptr_t reserved; } WaveHeader;

typedef struct Buffer { WaveHeader *header; uint64_t end; struct Buffer *next; } Buffer;
typedef struct Device {
 uintptr_t id; uint32_t rate, channels, blockAlign;
 pthread_mutex_t lock; pthread_cond_t wake; pthread_t thread;
 Buffer *first, *last; uint64_t end; int stop;
 struct Device *next;
} Device;

static pthread_mutex_t devicesLock = PTHREAD_MUTEX_INITIALIZER;
static Device *devices;
static uintptr_t lastId;

static uint64_t now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return (uint64_t)t.tv_sec * 1000000000u + (uint64_t)t.tv_nsec; }
static void setFlags(WaveHeader *h, uint32_t set, uint32_t clear) { uint32_t f = __atomic_load_n(&h->flags, __ATOMIC_ACQUIRE); __atomic_store_n(&h->flags, (f & ~clear) | set, __ATOMIC_RELEASE); }

/* Marks the first queued buffer done and frees its entry. Called with the device locked. */
static void finishFirst(Device *d) {
 Buffer *b = d->first; d->first = b->next; if (!d->first) d->last = NULL;
 setFlags(b->header, DONE, INQUEUE); free(b);
}

/* Plays the queue back to back: each buffer is marked done once its end time has passed. */
static void *play(void *arg) {
 Device *d = arg;
 pthread_mutex_lock(&d->lock);
 while (!d->stop) {
  if (!d->first) { pthread_cond_wait(&d->wake, &d->lock); continue; }
  uint64_t t = now();
  if (t >= d->first->end) { finishFirst(d); continue; }
  struct timespec until = { (time_t)(d->first->end / 1000000000u), (long)(d->first->end % 1000000000u) };
  pthread_cond_timedwait(&d->wake, &d->lock, &until);
 }
 pthread_mutex_unlock(&d->lock);
 return NULL;
}

/* Finds an open device and returns it locked, or NULL. */
static Device *lockDevice(void *handle) {
 pthread_mutex_lock(&devicesLock);
 Device *d = devices;
 while (d && d->id != (uintptr_t)handle) d = d->next;
 if (d) pthread_mutex_lock(&d->lock);
 pthread_mutex_unlock(&devicesLock);
 return d;
}

unsigned int waveOutOpen(void **handle, unsigned int device, const WaveFormat *format, uintptr_t callback, uintptr_t instance, unsigned int flags) {
 (void)device; (void)callback; (void)instance; (void)flags;
 if (!handle || !format) return INVALPARAM;
 if (format->format != 1 || format->bits != 16 || format->channels == 0 || format->rate == 0 || format->blockAlign != format->channels * 2) return BADFORMAT;
 Device *d = calloc(1, sizeof *d);
 if (!d) return INVALPARAM;
 d->rate = format->rate; d->channels = format->channels; d->blockAlign = format->blockAlign;
 pthread_condattr_t attr; pthread_condattr_init(&attr); pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
 pthread_mutex_init(&d->lock, NULL); pthread_cond_init(&d->wake, &attr); pthread_condattr_destroy(&attr);
 if (pthread_create(&d->thread, NULL, play, d) != 0) { pthread_cond_destroy(&d->wake); pthread_mutex_destroy(&d->lock); free(d); return INVALPARAM; }
 pthread_mutex_lock(&devicesLock);
 d->id = ++lastId; d->next = devices; devices = d;
 pthread_mutex_unlock(&devicesLock);
 *handle = (void *)d->id;
 return NOERROR;
}

unsigned int waveOutPrepareHeader(void *handle, WaveHeader *header, unsigned int size) {
 if (!header || size < sizeof *header) return INVALPARAM;
 Device *d = lockDevice(handle);
 if (!d) return INVALHANDLE;
 setFlags(header, PREPARED, 0);
 pthread_mutex_unlock(&d->lock);
 return NOERROR;
}

unsigned int waveOutUnprepareHeader(void *handle, WaveHeader *header, unsigned int size) {
 if (!header || size < sizeof *header) return INVALPARAM;
 Device *d = lockDevice(handle);
 if (!d) return INVALHANDLE;
 unsigned int result = NOERROR;
 if (__atomic_load_n(&header->flags, __ATOMIC_ACQUIRE) & INQUEUE) result = STILLPLAYING;
 else setFlags(header, 0, PREPARED);
 pthread_mutex_unlock(&d->lock);
 return result;
}

unsigned int waveOutWrite(void *handle, WaveHeader *header, unsigned int size) {
 if (!header || size < sizeof *header) return INVALPARAM;
 Device *d = lockDevice(handle);
 if (!d) return INVALHANDLE;
 if (__atomic_load_n(&header->flags, __ATOMIC_ACQUIRE) & INQUEUE) { pthread_mutex_unlock(&d->lock); return STILLPLAYING; }
 Buffer *b = malloc(sizeof *b);
 if (!b) { pthread_mutex_unlock(&d->lock); return INVALPARAM; }
 const char *path = getenv("WAVEOUT_FILE");
 if (path && *path) {
  FILE *f = fopen(path, "ab");
  if (f) { if (header->length) fwrite(header->data, 1, header->length, f); fclose(f); }
 }
 uint64_t start = now(); if (d->end > start) start = d->end;
 d->end = start + (uint64_t)header->length * 1000000000u / ((uint64_t)d->rate * d->blockAlign);
 b->header = header; b->end = d->end; b->next = NULL;
 if (d->last) d->last->next = b; else d->first = b;
 d->last = b;
 setFlags(header, INQUEUE, DONE);
 pthread_cond_signal(&d->wake);
 pthread_mutex_unlock(&d->lock);
 return NOERROR;
}

unsigned int waveOutReset(void *handle) {
 Device *d = lockDevice(handle);
 if (!d) return INVALHANDLE;
 while (d->first) finishFirst(d);
 d->end = 0;
 pthread_cond_signal(&d->wake);
 pthread_mutex_unlock(&d->lock);
 return NOERROR;
}

unsigned int waveOutClose(void *handle) {
 pthread_mutex_lock(&devicesLock);
 Device **p = &devices;
 while (*p && (*p)->id != (uintptr_t)handle) p = &(*p)->next;
 Device *d = *p;
 if (d) *p = d->next;
 pthread_mutex_unlock(&devicesLock);
 if (!d) return INVALHANDLE;
 pthread_mutex_lock(&d->lock);
 while (d->first) finishFirst(d);
 d->stop = 1;
 pthread_cond_signal(&d->wake);
 pthread_mutex_unlock(&d->lock);
 pthread_join(d->thread, NULL);
 pthread_cond_destroy(&d->wake); pthread_mutex_destroy(&d->lock);
 free(d);
 return NOERROR;
}

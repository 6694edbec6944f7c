/*
 * AudioApi stand-in: a plain stand-in for the native AudioApi.dll (sound device and DSP library)
 * that FenviVo.Audio calls, written from the 39 DllImports of FenviVo.Audio. It is not that
 * library. Built with gcc into bin/libAudioApi.so (FenviVoAudio.csproj, target AudioApiStandIn);
 * Mono loads it for "AudioApi.dll" through the dllmap in FenviVo.Audio.dll.config.
 *
 * - Devices: one playback device ("Stand-in Speakers") and one recording device ("Stand-in
 *   Microphone"), both system id 0. CreatePlayerRecorder opens the one device of its kind for any
 *   name (null asks for the default), as a wave mapper would; each handle has its own format,
 *   8000 Hz 16-bit mono PCM until set.
 * - Record: a thread of the handle's own calls the start callback, then the frame callback with
 *   frames of frameLength bytes of the set format at the format's pace, until Stop or Close.
 *   The frames hold a 1 kHz sine at a quarter of full scale on every channel (no real microphone).
 * - Play: buffers are copied and queued; a thread of the handle's own consumes each at the
 *   format's pace (bytes / average bytes per second), then calls its finished callback with its
 *   frame id. A looped buffer repeats until Stop. Stop and Close drop the buffers not yet
 *   finished, without their callbacks. No callback runs after Stop, Close or Destroy returns.
 * - Mixer: device 0 has the four controls the callers name (speaker and wave-out volume,
 *   microphone volume on the wave-in line: 0..65535; microphone mute: 0..1); each keeps the value
 *   last set, held within its min/max. EnableMixerControl sets the mute switch to its flag
 *   (nonzero: muted), as for a boolean control.
 * - G.711 (A-law) compress/decompress and GetDTMF (Goertzel) do the work for real.
 * - AEC, NR, G.723 and G.729 are plain stand-ins that pass the samples through unchanged: AEC
 *   output is the reference input, NR has no latency, G.723 and G.729 have a ratio of 1.
 *
 * Char pointers are 16-bit (C# char). The DllImport default calling convention (Winapi) is the
 * platform's C convention here. Error codes are the MMSYSERR_* values of WavePlayerRecorder.
 */
#include <dlfcn.h>
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define API __attribute__((visibility("default")))

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALPARAM 11

typedef uint16_t wchar16;

/* ----------------------------------------------------------------------------------------------
 * Handles: every object lives in one table under an id that is never reused. A handle taken
 * from the table holds a reference, so an object outlives every call and thread still using it.
 */
enum { K_DEVICE = 1, K_AEC, K_NR, K_CODEC };

typedef struct object
{
	int64_t id;
	int kind;
	int refs;
	void (*destroy)(struct object *o);
} object_t;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static object_t **g_objects;
static int g_count, g_capacity;
static int64_t g_next_id = 1;

static int64_t add_object(object_t *o, int kind, void (*destroy)(object_t *))
{
	int64_t id = 0;
	o->kind = kind;
	o->refs = 1;
	o->destroy = destroy;
	pthread_mutex_lock(&g_lock);
	if (g_count == g_capacity)
	{
		int capacity = g_capacity ? g_capacity * 2 : 16;
		object_t **grown = realloc(g_objects, capacity * sizeof(object_t *));
		if (grown)
		{
			g_objects = grown;
			g_capacity = capacity;
		}
	}
	if (g_count < g_capacity)
	{
		id = o->id = g_next_id++;
		g_objects[g_count++] = o;
	}
	pthread_mutex_unlock(&g_lock);
	if (!id)
		destroy(o);
	return id;
}

/* remove: 0 takes a reference, 1 takes the table's own reference out of the table. */
static object_t *find_object(int64_t id, int kind, int remove)
{
	object_t *o = NULL;
	pthread_mutex_lock(&g_lock);
	for (int i = 0; i < g_count; i++)
	{
		if (g_objects[i]->id == id && g_objects[i]->kind == kind)
		{
			o = g_objects[i];
			if (remove)
				g_objects[i] = g_objects[--g_count];
			else
				o->refs++;
			break;
		}
	}
	pthread_mutex_unlock(&g_lock);
	return o;
}

static void release_object(object_t *o)
{
	pthread_mutex_lock(&g_lock);
	int refs = --o->refs;
	pthread_mutex_unlock(&g_lock);
	if (refs == 0)
		o->destroy(o);
}

/* ----------------------------------------------------------------------------------------------
 * Devices
 */
typedef struct
{
	uint16_t wFormatTag;
	uint16_t nChannels;
	uint32_t nSamplesPerSec;
	uint32_t nAvgBytesPerSec;
	uint16_t nBlockAlign;
	uint16_t wBitsPerSample;
} PCMWAVEFORMAT;

typedef struct
{
	void *pBuffer;
	int32_t bufferLength;
} RECORDER_EVENT;

typedef void (*start_callback)(int64_t id);
typedef void (*frame_callback)(int64_t id, RECORDER_EVENT *e);
typedef void (*play_callback)(int64_t id, uint32_t frameId);

enum { C_PLAYER = 0, C_RECORDER = 1 };
static const char *const DEVICE_NAMES[] = { "Stand-in Speakers", "Stand-in Microphone" };

typedef struct buffer
{
	struct buffer *next;
	uint8_t *data;
	int length;
	int loop;
	uint32_t bytes_per_sec;
	play_callback callback;
	uint32_t frame_id;
} buffer_t;

typedef struct worker
{
	struct device *device;
	int stop;
} worker_t;

typedef struct device
{
	object_t base;
	int config;
	int open;
	pthread_mutex_t lock;
	pthread_cond_t cond;
	PCMWAVEFORMAT format;
	worker_t *worker;	/* the running worker, NULL when none */
	int workers;		/* threads not yet past their last callback */
	buffer_t *head, *tail;
	int frame_length;
	start_callback on_start;
	frame_callback on_frame;
	double phase;
} device_t;

static __thread device_t *t_device;	/* the device whose worker runs on this thread */
static pthread_key_t g_worker_key;	/* the worker running on this thread */
static pthread_once_t g_worker_key_once = PTHREAD_ONCE_INIT;

/* Windows' runtime treats native threads that call into managed code as background threads, while
 * Mono waits at exit for a thread that its callbacks attached. So a worker attaches itself to Mono
 * before its first callback (looked up at run time; nothing happens outside Mono) as a background
 * thread that Mono need not wait for; at exit Mono ends it when it next calls back. */
static int never_wait(void *thread)
{
	(void)thread;
	return 0;
}

static void attach_as_background(void)
{
	void *(*root_domain)(void) = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_root_domain");
	void *(*attach)(void *) = (void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_thread_attach");
	void (*set_manage)(void *, int (*)(void *)) =
		(void (*)(void *, int (*)(void *)))dlsym(RTLD_DEFAULT, "mono_thread_set_manage_callback");
	if (root_domain && attach && set_manage && root_domain())
		set_manage(attach(root_domain()), never_wait);
}

static void free_buffers(device_t *d)
{
	while (d->head)
	{
		buffer_t *b = d->head;
		d->head = b->next;
		free(b->data);
		free(b);
	}
	d->tail = NULL;
}

static void destroy_device(object_t *o)
{
	device_t *d = (device_t *)o;
	free_buffers(d);
	pthread_cond_destroy(&d->cond);
	pthread_mutex_destroy(&d->lock);
	free(d);
}

static void set_format(device_t *d, uint32_t rate, uint16_t channels, uint16_t bits, uint16_t tag)
{
	d->format.wFormatTag = tag;
	d->format.nChannels = channels;
	d->format.nSamplesPerSec = rate;
	d->format.wBitsPerSample = bits;
	d->format.nBlockAlign = (uint16_t)(channels * bits / 8);
	d->format.nAvgBytesPerSec = rate * d->format.nBlockAlign;
}

static device_t *get_device(int64_t id)
{
	return (device_t *)find_object(id, K_DEVICE, 0);
}

static void add_ns(struct timespec *t, int64_t ns)
{
	ns += t->tv_nsec;
	t->tv_sec += ns / 1000000000;
	t->tv_nsec = ns % 1000000000;
}

/* Waits on the device's condition until the deadline or a stop; the lock is held. */
static int wait_until(device_t *d, worker_t *w, const struct timespec *deadline)
{
	while (!w->stop)
	{
		if (pthread_cond_timedwait(&d->cond, &d->lock, deadline) == ETIMEDOUT)
			break;
	}
	return !w->stop;
}

static void end_worker(device_t *d, worker_t *w)
{
	pthread_setspecific(g_worker_key, NULL);
	if (d->worker == w)
		d->worker = NULL;
	d->workers--;
	pthread_cond_broadcast(&d->cond);
	pthread_mutex_unlock(&d->lock);
	free(w);
	release_object(&d->base);
}

/* A worker ended by its runtime (Mono ends attached threads at exit with pthread_exit, between
 * callbacks' managed frames) still ends as a worker, so Stop and Destroy do not wait for it. */
static void worker_gone(void *w)
{
	device_t *d = ((worker_t *)w)->device;
	pthread_mutex_lock(&d->lock);
	end_worker(d, w);
}

static void make_worker_key(void)
{
	pthread_key_create(&g_worker_key, worker_gone);
}

static void fill_frame(device_t *d, uint8_t *frame, int length)
{
	int channels = d->format.nChannels, bits = d->format.wBitsPerSample;
	int samples = d->format.nBlockAlign ? length / d->format.nBlockAlign : 0;
	double step = 2 * M_PI * 1000.0 / d->format.nSamplesPerSec;
	memset(frame, 0, length);
	for (int i = 0; i < samples; i++)
	{
		int value = (int)(8191.0 * sin(d->phase));
		d->phase = fmod(d->phase + step, 2 * M_PI);
		for (int c = 0; c < channels; c++)
		{
			uint8_t *p = frame + (i * channels + c) * (bits / 8);
			if (bits == 8)
				p[0] = (uint8_t)(128 + (value >> 8));
			else
			{
				p[0] = (uint8_t)(value & 0xff);
				p[1] = (uint8_t)((value >> 8) & 0xff);
			}
		}
	}
}

static void *record_thread(void *arg)
{
	worker_t *w = arg;
	device_t *d = w->device;
	int64_t id = d->base.id;
	uint8_t *frame = malloc(d->frame_length);
	struct timespec next;
	t_device = d;
	pthread_setspecific(g_worker_key, w);
	attach_as_background();
	clock_gettime(CLOCK_MONOTONIC, &next);
	d->on_start(id);
	pthread_mutex_lock(&d->lock);
	while (frame && !w->stop && d->format.nAvgBytesPerSec > 0 && d->format.nSamplesPerSec > 0)
	{
		add_ns(&next, (int64_t)d->frame_length * 1000000000 / d->format.nAvgBytesPerSec);
		if (!wait_until(d, w, &next))
			break;
		fill_frame(d, frame, d->frame_length);
		RECORDER_EVENT e = { frame, d->frame_length };
		frame_callback on_frame = d->on_frame;
		pthread_mutex_unlock(&d->lock);
		on_frame(id, &e);
		pthread_mutex_lock(&d->lock);
	}
	free(frame);
	end_worker(d, w);
	return NULL;
}

static void *play_thread(void *arg)
{
	worker_t *w = arg;
	device_t *d = w->device;
	int64_t id = d->base.id;
	int attached = 0;
	t_device = d;
	pthread_setspecific(g_worker_key, w);
	pthread_mutex_lock(&d->lock);
	while (!w->stop && d->head)
	{
		buffer_t *b = d->head;
		struct timespec end;
		clock_gettime(CLOCK_MONOTONIC, &end);
		add_ns(&end, (int64_t)b->length * 1000000000 / b->bytes_per_sec);
		if (!wait_until(d, w, &end))
			break;
		if (b->loop)
			continue;
		d->head = b->next;
		if (!d->head)
			d->tail = NULL;
		pthread_mutex_unlock(&d->lock);
		if (!attached++)
			attach_as_background();
		b->callback(id, b->frame_id);
		free(b->data);
		free(b);
		pthread_mutex_lock(&d->lock);
	}
	end_worker(d, w);
	return NULL;
}

/* Starts a detached worker for the device; the lock is held. */
static uint32_t start_worker(device_t *d, void *(*run)(void *))
{
	pthread_t thread;
	pthread_attr_t attr;
	worker_t *w = calloc(1, sizeof(worker_t));
	if (!w)
		return MMSYSERR_NOMEM;
	w->device = d;
	pthread_once(&g_worker_key_once, make_worker_key);
	pthread_attr_init(&attr);
	pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
	pthread_mutex_lock(&g_lock);
	d->base.refs++;
	pthread_mutex_unlock(&g_lock);
	d->worker = w;
	d->workers++;
	if (pthread_create(&thread, &attr, run, w) != 0)
	{
		d->worker = NULL;
		d->workers--;
		pthread_mutex_lock(&g_lock);
		d->base.refs--;
		pthread_mutex_unlock(&g_lock);
		free(w);
		pthread_attr_destroy(&attr);
		return MMSYSERR_NOMEM;
	}
	pthread_attr_destroy(&attr);
	return MMSYSERR_NOERROR;
}

/* Stops the worker and drops the queued buffers, then waits until no callback can run, unless
 * called from the device's own worker (a callback that stops its device). */
static void stop_device(device_t *d)
{
	pthread_mutex_lock(&d->lock);
	if (d->worker)
	{
		d->worker->stop = 1;
		d->worker = NULL;
	}
	free_buffers(d);
	pthread_cond_broadcast(&d->cond);
	while (d->workers > 0 && t_device != d)
		pthread_cond_wait(&d->cond, &d->lock);
	pthread_mutex_unlock(&d->lock);
}

API int64_t CreatePlayerRecorder(int config, const wchar16 *pDeviceName)
{
	(void)pDeviceName;
	if (config != C_PLAYER && config != C_RECORDER)
		return 0;
	device_t *d = calloc(1, sizeof(device_t));
	if (!d)
		return 0;
	pthread_condattr_t attr;
	pthread_condattr_init(&attr);
	pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
	pthread_cond_init(&d->cond, &attr);
	pthread_condattr_destroy(&attr);
	pthread_mutex_init(&d->lock, NULL);
	d->config = config;
	set_format(d, 8000, 1, 16, 1);
	return add_object(&d->base, K_DEVICE, destroy_device);
}

API void DestroyPlayerRecorder(int64_t id)
{
	device_t *d = (device_t *)find_object(id, K_DEVICE, 1);
	if (d)
	{
		stop_device(d);
		release_object(&d->base);
	}
}

API void SetAudioFormat(int64_t id, uint32_t dwSampleRate, uint16_t wChannels, uint16_t wBitsPerSample, uint16_t wFormatTag)
{
	device_t *d = get_device(id);
	if (d)
	{
		pthread_mutex_lock(&d->lock);
		set_format(d, dwSampleRate, wChannels, wBitsPerSample, wFormatTag);
		pthread_mutex_unlock(&d->lock);
		release_object(&d->base);
	}
}

API void SetPhoneAudioFormat(int64_t id)
{
	SetAudioFormat(id, 8000, 1, 16, 1);
}

API PCMWAVEFORMAT GetAudioFormat(int64_t id)
{
	PCMWAVEFORMAT format;
	memset(&format, 0, sizeof(format));
	device_t *d = get_device(id);
	if (d)
	{
		pthread_mutex_lock(&d->lock);
		format = d->format;
		pthread_mutex_unlock(&d->lock);
		release_object(&d->base);
	}
	return format;
}

API uint32_t Play(int64_t id, const uint8_t *pBuffer, int bufferLength, int loop, play_callback pCallback, uint32_t frameId)
{
	device_t *d = get_device(id);
	if (!d)
		return MMSYSERR_INVALHANDLE;
	uint32_t err = MMSYSERR_NOERROR;
	pthread_mutex_lock(&d->lock);
	if (!d->open)
		err = MMSYSERR_INVALHANDLE;
	else if (d->config != C_PLAYER)
		err = MMSYSERR_NOTSUPPORTED;
	else if (!pBuffer || bufferLength <= 0 || !pCallback || d->format.nAvgBytesPerSec == 0)
		err = MMSYSERR_INVALPARAM;
	else
	{
		buffer_t *b = calloc(1, sizeof(buffer_t));
		uint8_t *data = malloc(bufferLength);
		if (!b || !data)
		{
			free(b);
			free(data);
			err = MMSYSERR_NOMEM;
		}
		else
		{
			memcpy(data, pBuffer, bufferLength);
			b->data = data;
			b->length = bufferLength;
			b->loop = loop != 0;
			b->bytes_per_sec = d->format.nAvgBytesPerSec;
			b->callback = pCallback;
			b->frame_id = frameId;
			if (d->tail)
				d->tail->next = b;
			else
				d->head = b;
			d->tail = b;
			if (!d->worker)
				err = start_worker(d, play_thread);
		}
	}
	pthread_mutex_unlock(&d->lock);
	release_object(&d->base);
	return err;
}

API uint32_t Record(int64_t id, int frameLength, start_callback pStartCallback, frame_callback pFrameFinishedCallback)
{
	device_t *d = get_device(id);
	if (!d)
		return MMSYSERR_INVALHANDLE;
	uint32_t err = MMSYSERR_NOERROR;
	pthread_mutex_lock(&d->lock);
	if (!d->open)
		err = MMSYSERR_INVALHANDLE;
	else if (d->config != C_RECORDER || (d->format.wBitsPerSample != 8 && d->format.wBitsPerSample != 16))
		err = MMSYSERR_NOTSUPPORTED;
	else if (frameLength <= 0 || !pStartCallback || !pFrameFinishedCallback || d->format.nAvgBytesPerSec == 0)
		err = MMSYSERR_INVALPARAM;
	else if (d->worker)
		err = MMSYSERR_ALLOCATED;
	else
	{
		d->frame_length = frameLength;
		d->on_start = pStartCallback;
		d->on_frame = pFrameFinishedCallback;
		err = start_worker(d, record_thread);
	}
	pthread_mutex_unlock(&d->lock);
	release_object(&d->base);
	return err;
}

API uint32_t Stop(int64_t id)
{
	device_t *d = get_device(id);
	if (!d)
		return MMSYSERR_INVALHANDLE;
	stop_device(d);
	release_object(&d->base);
	return MMSYSERR_NOERROR;
}

API uint32_t Close(int64_t id)
{
	device_t *d = get_device(id);
	if (!d)
		return MMSYSERR_INVALHANDLE;
	stop_device(d);
	pthread_mutex_lock(&d->lock);
	d->open = 0;
	pthread_mutex_unlock(&d->lock);
	release_object(&d->base);
	return MMSYSERR_NOERROR;
}

API uint32_t Init(int64_t id)
{
	device_t *d = get_device(id);
	if (!d)
		return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&d->lock);
	d->open = 1;
	pthread_mutex_unlock(&d->lock);
	release_object(&d->base);
	return MMSYSERR_NOERROR;
}

API int GetSystemID(int64_t id)
{
	device_t *d = get_device(id);
	if (!d)
		return -1;
	release_object(&d->base);
	return 0;
}

API unsigned char IsActive(int64_t id)
{
	device_t *d = get_device(id);
	if (!d)
		return 0;
	pthread_mutex_lock(&d->lock);
	unsigned char active = d->config == C_RECORDER ? d->worker != NULL : d->head != NULL;
	pthread_mutex_unlock(&d->lock);
	release_object(&d->base);
	return active;
}

/* Copies an ASCII name into a 16-bit buffer; returns the characters written. */
static int put_name(const char *name, wchar16 *out, int capacity)
{
	int n = 0;
	for (; name[n] && n < capacity; n++)
		out[n] = (wchar16)name[n];
	return n;
}

API void GetName(int64_t id, wchar16 *pDeviceName, int *deviceNameLength)
{
	device_t *d = get_device(id);
	int written = 0;
	if (d)
	{
		if (pDeviceName && deviceNameLength)
			written = put_name(DEVICE_NAMES[d->config], pDeviceName, *deviceNameLength);
		release_object(&d->base);
	}
	if (deviceNameLength)
		*deviceNameLength = written;
}

/* Writes the names of the devices of the kind, separated by devicesSeparator, sets
 * devicesLength to the characters written and returns the number of devices listed. */
API uint32_t QuerySoundDevices(int config, int devicesSeparator, wchar16 *pDevices, int *devicesLength)
{
	(void)devicesSeparator;	/* one device of each kind: no separator is written */
	uint32_t count = 0;
	int written = 0;
	if ((config == C_PLAYER || config == C_RECORDER) && pDevices && devicesLength)
	{
		const char *name = DEVICE_NAMES[config];
		if ((int)strlen(name) <= *devicesLength)
		{
			written = put_name(name, pDevices, *devicesLength);
			count = 1;
		}
	}
	if (devicesLength)
		*devicesLength = written;
	return count;
}

/* ----------------------------------------------------------------------------------------------
 * Mixer: the controls of device 0.
 */
typedef struct
{
	uint32_t dst, src, type, min, max, value;
} control_t;

#define MIXER_NO_SOURCE 0x100Bu
#define MIXER_VOLUME 0x50030001u
#define MIXER_MUTE 0x20010002u

static control_t g_controls[] =
{
	{ 4, MIXER_NO_SOURCE, MIXER_VOLUME, 0, 65535, 32768 },		/* speakers volume */
	{ 4, 0x1008, MIXER_VOLUME, 0, 65535, 32768 },			/* wave-out volume on speakers */
	{ 7, 0x1003, MIXER_VOLUME, 0, 65535, 32768 },			/* microphone volume on wave-in */
	{ 7, 0x1003, MIXER_MUTE, 0, 1, 0 },				/* microphone mute on wave-in */
};

static control_t *find_control(int devID, uint32_t dst, uint32_t src, uint32_t type)
{
	if (devID != 0)
		return NULL;
	for (size_t i = 0; i < sizeof(g_controls) / sizeof(g_controls[0]); i++)
	{
		control_t *c = &g_controls[i];
		if (c->dst == dst && c->src == src && c->type == type)
			return c;
	}
	return NULL;
}

API int SetMixerControlValue(int devID, uint32_t dstType, uint32_t srcType, uint32_t controlType, uint32_t val)
{
	pthread_mutex_lock(&g_lock);
	control_t *c = find_control(devID, dstType, srcType, controlType);
	if (c)
		c->value = val < c->min ? c->min : val > c->max ? c->max : val;
	pthread_mutex_unlock(&g_lock);
	return c != NULL;
}

API int EnableMixerControl(int devID, uint32_t dstType, uint32_t srcType, uint32_t controlType, int enable)
{
	pthread_mutex_lock(&g_lock);
	control_t *c = find_control(devID, dstType, srcType, controlType);
	if (c && controlType == MIXER_MUTE)
		c->value = enable ? 1 : 0;
	pthread_mutex_unlock(&g_lock);
	return c != NULL && controlType == MIXER_MUTE;
}

static uint32_t control_field(int devID, uint32_t dst, uint32_t src, uint32_t type, size_t offset)
{
	pthread_mutex_lock(&g_lock);
	control_t *c = find_control(devID, dst, src, type);
	uint32_t value = c ? *(uint32_t *)((char *)c + offset) : 0;
	pthread_mutex_unlock(&g_lock);
	return value;
}

API uint32_t GetMixerControlValue(int devID, uint32_t dstType, uint32_t srcType, uint32_t controlType)
{
	return control_field(devID, dstType, srcType, controlType, offsetof(control_t, value));
}

API uint32_t GetMixerControlMaxValue(int devID, uint32_t dstType, uint32_t srcType, uint32_t controlType)
{
	return control_field(devID, dstType, srcType, controlType, offsetof(control_t, max));
}

API uint32_t GetMixerControlMinValue(int devID, uint32_t dstType, uint32_t srcType, uint32_t controlType)
{
	return control_field(devID, dstType, srcType, controlType, offsetof(control_t, min));
}

/* ----------------------------------------------------------------------------------------------
 * Echo canceller (pass-through) and noise reduction (pass-through).
 */
typedef struct
{
	int32_t algoType;
	int32_t channels, sampleFrequency, bitsPerSample;
	int32_t echotail;
	int32_t adaptation, zeroCoeff, nlp, toneDisabling, antiHowling;
	int32_t frameSize;
} AECOptions;

typedef struct
{
	object_t base;
	AECOptions options;
} aec_t;

static void destroy_plain(object_t *o)
{
	free(o);
}

/* The frame size the stand-in works in: 10 ms of the PCM type, in bytes. */
static void set_frame_size(AECOptions *o)
{
	o->frameSize = o->sampleFrequency / 100 * o->channels * (o->bitsPerSample / 8);
}

static AECOptions default_options(void)
{
	AECOptions o;
	memset(&o, 0, sizeof(o));
	o.channels = 1;
	o.sampleFrequency = 8000;
	o.bitsPerSample = 16;
	o.echotail = 64;
	o.adaptation = 1;
	set_frame_size(&o);
	return o;
}

API int64_t CreateAEC(void)
{
	aec_t *a = calloc(1, sizeof(aec_t));
	if (!a)
		return 0;
	a->options = default_options();
	return add_object(&a->base, K_AEC, destroy_plain);
}

API void DestroyAEC(int64_t id)
{
	object_t *o = find_object(id, K_AEC, 1);
	if (o)
		release_object(o);
}

static AECOptions aec_options(int64_t id, int defaults)
{
	AECOptions options;
	memset(&options, 0, sizeof(options));
	aec_t *a = (aec_t *)find_object(id, K_AEC, 0);
	if (a)
	{
		pthread_mutex_lock(&g_lock);
		options = defaults ? default_options() : a->options;
		pthread_mutex_unlock(&g_lock);
		release_object(&a->base);
	}
	return options;
}

API AECOptions GetOptions(int64_t id)
{
	return aec_options(id, 0);
}

API AECOptions GetDefaultAndSupportedOptions(int64_t id)
{
	return aec_options(id, 1);
}

API void SetOptions(int64_t id, AECOptions options)
{
	aec_t *a = (aec_t *)find_object(id, K_AEC, 0);
	if (a)
	{
		set_frame_size(&options);
		pthread_mutex_lock(&g_lock);
		a->options = options;
		pthread_mutex_unlock(&g_lock);
		release_object(&a->base);
	}
}

API unsigned char ProcessAEC(int64_t id, const uint8_t *reference, const uint8_t *echo, uint8_t *output, int frameSize)
{
	(void)echo;
	object_t *o = find_object(id, K_AEC, 0);
	if (!o)
		return 0;
	release_object(o);
	if (!reference || !output || frameSize < 0)
		return 0;
	memcpy(output, reference, frameSize);
	return 1;
}

typedef struct
{
	object_t base;
	int32_t frame_size;
} nr_t;

API int64_t CreateNR(int32_t frameSize, int32_t samplesPerSecond, int32_t initFrames)
{
	(void)initFrames;
	if (frameSize <= 0 || samplesPerSecond <= 0)
		return 0;
	nr_t *n = calloc(1, sizeof(nr_t));
	if (!n)
		return 0;
	n->frame_size = frameSize;
	return add_object(&n->base, K_NR, destroy_plain);
}

API unsigned char DestroyNR(int64_t id)
{
	object_t *o = find_object(id, K_NR, 1);
	if (o)
		release_object(o);
	return o != NULL;
}

API unsigned char ProcessNR(int64_t id, const uint8_t *inFrame, uint8_t *outFrame)
{
	nr_t *n = (nr_t *)find_object(id, K_NR, 0);
	if (!n)
		return 0;
	if (inFrame && outFrame)
		memcpy(outFrame, inFrame, n->frame_size);
	release_object(&n->base);
	return inFrame && outFrame;
}

API int32_t GetLatencyInBytesNR(int64_t id)
{
	object_t *o = find_object(id, K_NR, 0);
	if (o)
		release_object(o);
	return 0;
}

/* ----------------------------------------------------------------------------------------------
 * Codecs: G.711 A-law for real (the code book of ALawEncoder/ALawDecoder); G.723 and G.729 pass
 * the 16-bit samples through (ratio 1). Frame lengths: G.711 20 ms, G.723 30 ms, G.729 10 ms of
 * 8000 Hz 16-bit PCM. The calls return the bytes written, or -1 for a bad handle.
 */
enum { CODEC_G723 = 0, CODEC_G729 = 1, CODEC_G711 = 2 };

typedef struct
{
	object_t base;
	int codec;
	int pcm_frame;
	int ratio;
} codec_t;

static uint8_t alaw_encode(int pcm)
{
	int sign = (pcm & 0x8000) >> 8;
	if (sign)
		pcm = -pcm;
	if (pcm > 32767)
		pcm = 32767;
	int exponent = 7;
	for (int mask = 0x4000; (pcm & mask) == 0 && exponent > 0; exponent--, mask >>= 1)
		;
	int mantissa = (pcm >> (exponent == 0 ? 4 : exponent + 3)) & 0x0f;
	return (uint8_t)((sign | (exponent << 4) | mantissa) ^ 0xd5);
}

static int16_t alaw_decode(uint8_t alaw)
{
	alaw ^= 0xd5;
	int exponent = (alaw & 0x70) >> 4;
	int value = ((alaw & 0x0f) << 4) + 8;
	if (exponent != 0)
		value += 0x100;
	if (exponent > 1)
		value <<= exponent - 1;
	return (int16_t)((alaw & 0x80) ? -value : value);
}

API int64_t CreateCodec(int codec)
{
	static const int frames[] = { 480, 160, 320 };
	if (codec < CODEC_G723 || codec > CODEC_G711)
		return 0;
	codec_t *c = calloc(1, sizeof(codec_t));
	if (!c)
		return 0;
	c->codec = codec;
	c->pcm_frame = frames[codec];
	c->ratio = codec == CODEC_G711 ? 2 : 1;
	return add_object(&c->base, K_CODEC, destroy_plain);
}

API void DestroyCodec(int64_t id)
{
	object_t *o = find_object(id, K_CODEC, 1);
	if (o)
		release_object(o);
}

static int encode(int64_t id, const uint8_t *pcm, int length, uint8_t *bits)
{
	codec_t *c = (codec_t *)find_object(id, K_CODEC, 0);
	if (!c)
		return -1;
	int written = -1;
	if (pcm && bits && length >= 0)
	{
		if (c->codec == CODEC_G711)
		{
			written = length / 2;
			for (int i = 0; i < written; i++)
				bits[i] = alaw_encode(pcm[2 * i] | pcm[2 * i + 1] << 8);
		}
		else
		{
			written = length;
			memcpy(bits, pcm, length);
		}
	}
	release_object(&c->base);
	return written;
}

static int decode(int64_t id, const uint8_t *bits, int length, uint8_t *pcm)
{
	codec_t *c = (codec_t *)find_object(id, K_CODEC, 0);
	if (!c)
		return -1;
	int written = -1;
	if (pcm && bits && length >= 0)
	{
		if (c->codec == CODEC_G711)
		{
			for (int i = 0; i < length; i++)
			{
				int16_t s = alaw_decode(bits[i]);
				pcm[2 * i] = (uint8_t)(s & 0xff);
				pcm[2 * i + 1] = (uint8_t)((s >> 8) & 0xff);
			}
			written = length * 2;
		}
		else
		{
			written = length;
			memcpy(pcm, bits, length);
		}
	}
	release_object(&c->base);
	return written;
}

static int codec_field(int64_t id, int which)
{
	codec_t *c = (codec_t *)find_object(id, K_CODEC, 0);
	if (!c)
		return 0;
	int value = which == 0 ? c->ratio : which == 1 ? c->pcm_frame : c->pcm_frame / c->ratio;
	release_object(&c->base);
	return value;
}

API int32_t GetCompressionRatio(int64_t id)
{
	return codec_field(id, 0);
}

API int32_t GetPcmFrameLength(int64_t id)
{
	return codec_field(id, 1);
}

API int32_t GetCompressedFrameLength(int64_t id)
{
	return codec_field(id, 2);
}

API int CompressFrame(int64_t id, const uint8_t *pPcmFrame, uint8_t *pCompressedFrame)
{
	return encode(id, pPcmFrame, GetPcmFrameLength(id), pCompressedFrame);
}

API int Compress(int64_t id, const uint8_t *pPcmStream, int pcmStreamLength, uint8_t *pBitStream)
{
	return encode(id, pPcmStream, pcmStreamLength, pBitStream);
}

API int DeCompressFrame(int64_t id, const uint8_t *pCompressedFrame, uint8_t *pPcmFrame)
{
	return decode(id, pCompressedFrame, GetCompressedFrameLength(id), pPcmFrame);
}

API int DeCompress(int64_t id, const uint8_t *pBitStream, int bitStreamLength, uint8_t *pPcmStream)
{
	return decode(id, pBitStream, bitStreamLength, pPcmStream);
}

/* ----------------------------------------------------------------------------------------------
 * DTMF detection: Goertzel power of the 8 DTMF tones over the whole buffer, each as its share of
 * the buffer's energy (a lone full tone gives 1, each tone of a clean key 0.5). A key is found
 * when its row and column tones together hold at least half of dMinMagFactor, each is
 * nScaleFactor times stronger than every other tone of its group, neither is nScaleFactor times
 * stronger than the other (twist), and each has an amplitude of at least 32. pDTMFCode[0] gets the
 * key, or 0 when there is none. Returns 0, or MMSYSERR_INVALPARAM for bad arguments.
 */
API uint32_t GetDTMF(const int16_t *pSrc, int nSrcLen, wchar16 *pDTMFCode, int nCodeLen, int nSampleRate, int nScaleFactor, double dMinMagFactor)
{
	static const double rows[] = { 697, 770, 852, 941 };
	static const double columns[] = { 1209, 1336, 1477, 1633 };
	static const char keys[4][4] =
	{
		{ '1', '2', '3', 'A' }, { '4', '5', '6', 'B' }, { '7', '8', '9', 'C' }, { '*', '0', '#', 'D' }
	};
	if (!pSrc || nSrcLen <= 0 || !pDTMFCode || nCodeLen < 1 || nSampleRate <= 0)
		return MMSYSERR_INVALPARAM;
	memset(pDTMFCode, 0, nCodeLen * sizeof(wchar16));

	double energy = 0, share[8];
	for (int i = 0; i < nSrcLen; i++)
		energy += (double)pSrc[i] * pSrc[i];
	if (energy == 0)
		return MMSYSERR_NOERROR;
	for (int f = 0; f < 8; f++)
	{
		double coeff = 2 * cos(2 * M_PI * (f < 4 ? rows[f] : columns[f - 4]) / nSampleRate);
		double s1 = 0, s2 = 0;
		for (int i = 0; i < nSrcLen; i++)
		{
			double s = pSrc[i] + coeff * s1 - s2;
			s2 = s1;
			s1 = s;
		}
		share[f] = (s1 * s1 + s2 * s2 - coeff * s1 * s2) / (energy * nSrcLen / 2);
	}

	double factor = nScaleFactor > 1 ? nScaleFactor : 1;
	int best[2] = { 0, 4 };
	for (int g = 0; g < 2; g++)
		for (int f = g * 4; f < g * 4 + 4; f++)
			if (share[f] > share[best[g]])
				best[g] = f;
	for (int f = 0; f < 8; f++)
		if (f != best[0] && f != best[1] && share[f] * factor > share[best[f / 4]])
			return MMSYSERR_NOERROR;
	double row = share[best[0]], column = share[best[1]];
	double rms = sqrt(energy / nSrcLen);
	if (row + column < 0.5 * dMinMagFactor || row > column * factor || column > row * factor
		|| sqrt(2 * row) * rms < 32 || sqrt(2 * column) * rms < 32)
		return MMSYSERR_NOERROR;
	pDTMFCode[0] = (wchar16)keys[best[0]][best[1] - 4];
	return MMSYSERR_NOERROR;
}

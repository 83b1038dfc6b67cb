/* Stand-in for Zalrafen.Pure.dll, the product's native clip decoder, with the entry points that the
   kernel's ClipEngine (009 Video/ClipEngine.cs, class FFAPI) calls. A plain stand-in: it decodes nothing.
   Initialisation succeeds; video players, their controls, audio players and waveforms are handed out as
   handles; loading any clip fails as a clip that can't be decoded (the player's state PS_Error with error
   AVE_UnknownFormat and the signal AVS_Error, an audio load returns 0), a waveform ends Failed. No frame,
   no sample, no position. Built by the kernel's project with gcc into libZalrafen.Pure.so, which
   Zalrafen.Kernel.dll.config maps Zalrafen.Pure.dll to. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))

enum { PS_Error, PS_Busy, PS_Empty };                        /* AVPlayerState */
enum { AVE_Ok, AVE_BadFile, AVE_UnknownFormat };             /* AVPlayerError */
enum { AVS_Error = 0x08 };                                   /* AVSignals */
enum { APS_Empty = 0, APS_Error = 4 };                       /* AudioPlayerState */
enum { WS_Failed = 2 };                                      /* WaveformStatus */

/* The records ClipEngine reads back, laid out as its structures are marshalled. */
typedef struct
{
	int32_t SizeX, SizeY, FrameRateNum, FrameRateDen;
	int64_t CommonTimebaseNum, CommonTimebaseDen;
	int32_t AudioChannels, AudioFrequency;
	float PixelAspect;
	int32_t HasAlpha, HasAudio;
	int64_t TotalFrames;
	int32_t FirstFrameFound, CanLoopBackwards;
	uint16_t VideoCodec[256], AudioCodec[256], ContainerFormat[256], PixelFormatName[256];
	int32_t ColorSpace;
} AVPlayerInfo;

typedef struct
{
	int64_t Duration;
	int32_t DurationMode;
	int64_t CpuMemory;
	int32_t VideoFrameRequestedCount, DeInterlaceOddLines, DeInterlaceField, ResourceBytesReady;
	int64_t ResourceGpuBytes, ResourceCpuBytes;
} AVPlayerStats;

typedef struct
{
	int64_t FirstSample, LastSample, Position;
	int32_t Error, State, PlayMode;
	int64_t CpuMemory;
	int32_t ScrubSize;
	int64_t PositionByTime;
	float PositionError;
	int64_t SamplesCompensated;
} AudioPlayerInfo;

typedef struct { int32_t Status, SampleRate, SampleCount, BytesUsed; } WaveformInfo;

/* One table for players, controls and audio players; a handle is its index + 1. A control names the
   player it drives. */
typedef struct { int used, player, state, error, signals, playMode; } Slot;

static Slot *slots;
static int slotCount;

static int NewSlot(int player)
{
	int i;
	for (i = 0; i < slotCount && slots[i].used; i++);
	if (i == slotCount)
	{
		Slot *grown = realloc(slots, (slotCount + 16) * sizeof(Slot));
		if (!grown) return 0;
		slots = grown;
		memset(slots + slotCount, 0, 16 * sizeof(Slot));
		slotCount += 16;
	}
	slots[i].used = 1;
	slots[i].player = player;
	slots[i].state = PS_Empty;
	return i + 1;
}

static Slot *Get(int handle)
{
	static Slot none;
	if (handle < 1 || handle > slotCount || !slots[handle - 1].used) { memset(&none, 0, sizeof none); return &none; }
	return &slots[handle - 1];
}

static void Free(int handle) { if (handle >= 1 && handle <= slotCount) memset(&slots[handle - 1], 0, sizeof(Slot)); }

static void *NewFailedWaveform(void)
{
	WaveformInfo *wf = calloc(1, sizeof(WaveformInfo));
	if (wf) wf->Status = WS_Failed;
	return wf;
}

API void InitFfmpeg(void) { }
API void ExitFfmpeg(void) { }

/* No decoder library inside, so no licence text: an empty string. */
API int GetLicenseInfo(uint16_t *buffer, int buffersize)
{
	if (buffersize < 2) return 0;
	buffer[0] = 0;
	return 1;
}

/* video players */
API int NewAVPlayer(void) { return NewSlot(0); }
API void DeleteAVPlayer(int hnd) { Free(hnd); }
API int GetAVPlayerState(int hnd) { return Get(hnd)->state; }
API int GetAVPlayerError(int hnd) { return Get(hnd)->error; }
API void GetAVPlayerInfo(int hnd, AVPlayerInfo *info) { memset(info, 0, sizeof *info); }
API void GetAVPlayerStats(int hnd, AVPlayerStats *stats) { memset(stats, 0, sizeof *stats); }
API int GetAVPlayerMetadata(int hnd, int index, void *info) { return 0; }
API void AVPlayerPreloadLoop(int hnd, int64_t time) { }
API void SetAVPlayerSceneActive(int hnd, int active) { }
API void *AVPlayerCreateWaveform(int hnd, int maxbytes) { return NewFailedWaveform(); }

API int AVPlayerPullSignals(int hnd)
{
	Slot *p = Get(hnd);
	int signals = p->signals;
	p->signals = 0;
	return signals;
}

/* controls */
API int NewAVControl(int player) { return Get(player)->used ? NewSlot(player) : 0; }
API void DeleteAVControl(int hnd) { Free(hnd); }

/* Whatever the file, it can't be decoded here. */
API void AVControlLoad(int hnd, void *cfg, void *para, int frameratenum, int framerateden, int startstate)
{
	Slot *p = Get(Get(hnd)->player);
	if (!p->used) return;
	p->state = PS_Error;
	p->error = AVE_UnknownFormat;
	p->signals |= AVS_Error;
}

API void AVControlUnload(int hnd)
{
	Slot *p = Get(Get(hnd)->player);
	if (!p->used) return;
	p->state = PS_Empty;
	p->error = AVE_Ok;
	p->signals = 0;
}

/* No frame: the texture handle comes back Null. */
API int AVControlUpdateVideo(int hnd, int64_t clusterclock, int field, int rendertodisk, int frn, int frd, uint32_t *texhandle)
{
	*texhandle = 0;
	return 0;
}

API void AVControlTick(int hnd) { }
API void AVControlFlush(int hnd) { }
API int AVControlUnflush(int hnd) { return 0; }
API void AVControlPlay(int hnd, int dir) { }
API void AVControlSeekStart(int hnd) { }
API void AVControlForcePause(int hnd, int p) { }
API void AVControlSeekFrames(int hnd, int n) { }
API void AVControlSeek(int hnd, int64_t tick) { }
API void AVControlTimelineControl(int hnd, int64_t tick) { }
API int64_t GetAVControlTick(int hnd) { return 0; }
API int GetAVControlStatus(int hnd) { return 0; }
API void SetAVControlLoopMode(int hnd, int mode) { }
API void SetAVControlLoopPointsInSeconds(int hnd, float l0, float l1, float l2, float l3) { }
API void SetAVControlAudioStreamPara(int hnd, void *para, int nPara) { }
API int AVControlTimebaseIsValid(int hnd) { return 0; }
API float AVControlTickToSeconds(int hnd, int64_t tick) { return 0; }
API int64_t AVControlSecondsToTick(int hnd, float time, int interlaced, int field) { return 0; }
API void AVControlSeekInSeconds(int hnd, float time, int interlaced, int field) { }
API void AVControlSeekInFrames(int hnd, int64_t time) { }
API int64_t AVControlConvertFrameToTick(int hnd, int64_t time) { return 0; }

/* audio players: state lives in the slot's state field as an AudioPlayerState */
API int NewAudioPlayer(void)
{
	int hnd = NewSlot(0);
	Get(hnd)->state = APS_Empty;
	return hnd;
}

API void DeleteAudioPlayer(int hnd) { Free(hnd); }

API int AudioPlayerLoad(int hnd, const uint16_t *name, void *para)
{
	Slot *p = Get(hnd);
	if (!p->used) return 0;
	p->state = APS_Error;
	p->error = AVE_UnknownFormat;
	return 0;
}

API void AudioPlayerUnload(int hnd)
{
	Slot *p = Get(hnd);
	if (!p->used) return;
	p->state = APS_Empty;
	p->error = AVE_Ok;
}

API void GetAudioPlayerInfo(int hnd, AudioPlayerInfo *info)
{
	Slot *p = Get(hnd);
	memset(info, 0, sizeof *info);
	info->Error = p->error;
	info->State = p->state;
	info->PlayMode = p->playMode;
}

API int SetAudioPlayerPlayMode(int hnd, int mode)
{
	Slot *p = Get(hnd);
	if (p->used) p->playMode = mode;
	return p->state;
}

API int GetAudioPlayerError(int hnd) { return Get(hnd)->error; }
API void AudioPlayerRestart(int hnd) { }
API void SetAudioPlayerLoop(int hnd, int loopall) { }
API int GetAudioPlayerCompleteSignal(int hnd) { return 0; }
API int64_t GetAudioPlayerDuration(int hnd) { return 0; }
API int64_t GetAudioPlayerPosition(int hnd) { return 0; }
API void SetAudioPlayerPosition(int hnd, int64_t pos) { }
API int GetAudioPlayerSampleRate(int hnd) { return 0; }
API int GetAudioPlayerMetadata(int hnd, int index, void *mi) { return 0; }
API void SetAudioPlayerStreamPara(int hnd, void *para, int nPara) { }
API void *AudioPlayerCreateWaveform(int hnd, int maxbytes) { return NewFailedWaveform(); }
API void *TickAllAudioPlayers(void) { return NULL; }

/* waveforms: none can be decoded, each reports Failed */
API void *WaveformLoad(const void *name, void *guid, int streamindex, int maxbytes) { return NewFailedWaveform(); }
API void WaveformDelete(void *wf) { free(wf); }
API void WaveformGetInfo(void *wf, WaveformInfo *info) { *info = *(WaveformInfo *)wf; }
API int WaveformUpdateBuffer32Argb(void *wf, int sample0, int sample1, int lines, void *buffer, int stride, uint32_t basecolor) { return 0; }
API int WaveformUpdateBufferSpectrum(void *wf, int sample0, int sample1, int lines, void *buffer, int stride, uint32_t basecolor) { return 0; }
API int AnyWaveformStatusChanged(void) { return 0; }

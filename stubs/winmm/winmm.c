// Stands in for the wave-out part of Windows' winmm.dll (the sound output device), only the entries
// NAudio.WinMM's WaveOutEvent calls here: waveOutOpen, waveOutPrepareHeader, waveOutWrite,
// waveOutSetVolume, waveOutReset, waveOutUnprepareHeader and waveOutClose. It plays 16-bit PCM in the
// format it was opened with: each written buffer, scaled by the volume last set, is appended as raw
// samples to the file that $WINMM_OUT names at open (nothing is written while it is unset), and its
// header is marked done at once, so WaveOutEvent refills it. Mono loads it as libwinmm.so from
// NAudio.WinMM.dll's folder for DllImport("winmm.dll").
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSec; uint16_t blockAlign, bits, extra; } WaveFormat;
#pragma pack(pop)
typedef struct { int16_t *data; uint32_t length, recorded; void *user; uint32_t flags, loops; void *next, *reserved; } WaveHdr;
typedef struct { WaveFormat fmt; uint32_t volume; char *path; } WaveOut;

enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16, WAVERR_BADFORMAT = 32 };

uint32_t waveOutOpen(WaveOut **h, uintptr_t device, const WaveFormat *fmt, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    if (fmt->bits != 16) return WAVERR_BADFORMAT;
    WaveOut *w = calloc(1, sizeof *w);
    w->fmt = *fmt;
    w->volume = 0xFFFFFFFF;
    const char *p = getenv("WINMM_OUT");
    if (p && *p) w->path = strdup(p);
    *h = w;
    return 0;
}

uint32_t waveOutPrepareHeader(WaveOut *h, WaveHdr *hdr, uint32_t size) { hdr->flags |= WHDR_PREPARED; return 0; }
uint32_t waveOutUnprepareHeader(WaveOut *h, WaveHdr *hdr, uint32_t size) { hdr->flags &= ~WHDR_PREPARED; return 0; }

uint32_t waveOutWrite(WaveOut *h, WaveHdr *hdr, uint32_t size)
{
    if (h->path)
    {
        // Volume: low word left (and mono), high word right; 0xFFFF is full. Channel 1 is right.
        uint32_t n = hdr->length / 2, vol[2] = { h->volume & 0xFFFF, h->volume >> 16 };
        int16_t *s = malloc(hdr->length);
        for (uint32_t i = 0; i < n; i++) s[i] = (int16_t)(hdr->data[i] * (int32_t)vol[i % h->fmt.channels == 1] / 0xFFFF);
        FILE *f = fopen(h->path, "ab");
        if (f) { fwrite(s, 2, n, f); fclose(f); }
        free(s);
    }
    hdr->flags = (hdr->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    return 0;
}

uint32_t waveOutSetVolume(WaveOut *h, uint32_t volume) { h->volume = volume; return 0; }
// Buffers are done as soon as they are written: there is nothing queued to drop.
uint32_t waveOutReset(WaveOut *h) { return 0; }
uint32_t waveOutClose(WaveOut *h) { free(h->path); free(h); return 0; }

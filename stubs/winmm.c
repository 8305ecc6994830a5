/* Stand-in for the Windows sound output (winmm.dll) that NAudio's WaveOutEvent plays through:
   each buffer written is marked done and, where WAVEOUT_FILE names a file, its 16-bit PCM bytes
   are appended to that file. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* WAVEHDR, as WaveOutEvent passes it. */
typedef struct WaveHeader
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct WaveHeader *lpNext;
    uintptr_t reserved;
} WaveHeader;

enum { MMSYSERR_NOERROR = 0, MMSYSERR_ERROR = 1 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16 };

/* The handle is the file the sound goes to, or this when no file is named. */
static char no_file;

int waveOutOpen(void **handle, uintptr_t device, const void *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    const char *name = getenv("WAVEOUT_FILE");
    if (name == NULL || *name == '\0')
    {
        *handle = &no_file;
        return MMSYSERR_NOERROR;
    }
    *handle = fopen(name, "ab");
    return *handle != NULL ? MMSYSERR_NOERROR : MMSYSERR_ERROR;
}

int waveOutPrepareHeader(void *handle, WaveHeader *header, uint32_t size)
{
    header->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(void *handle, WaveHeader *header, uint32_t size)
{
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(void *handle, WaveHeader *header, uint32_t size)
{
    if (handle != &no_file)
    {
        fwrite(header->lpData, 1, header->dwBufferLength, handle);
        fflush(handle);
    }
    header->dwFlags = (header->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    return MMSYSERR_NOERROR;
}

int waveOutReset(void *handle)
{
    return MMSYSERR_NOERROR;
}

int waveOutClose(void *handle)
{
    if (handle != &no_file)
    {
        fclose(handle);
    }
    return MMSYSERR_NOERROR;
}

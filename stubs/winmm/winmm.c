/* Stand-in for the Windows sound device (winmm.dll): only what the mod calls. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2

/* Same layout as the mod's WAVEHDR: 48 bytes on 64-bit. */
typedef struct WAVEHDR
{
    void *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    intptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct WAVEHDR *lpNext;
    intptr_t reserved;
} WAVEHDR;

/* One open device: it remembers the last header written on it. */
typedef struct
{
    WAVEHDR *last;
} Device;

EXPORT int waveOutOpen(void **phwo, int uDeviceID, const void *pwfx, intptr_t dwCallback, intptr_t dwInstance, uint32_t fdwOpen)
{
    *phwo = calloc(1, sizeof(Device));
    return 0;
}

EXPORT int waveOutPrepareHeader(void *hwo, WAVEHDR *pwh, int cbwh)
{
    pwh->dwFlags |= WHDR_PREPARED;
    return 0;
}

EXPORT int waveOutUnprepareHeader(void *hwo, WAVEHDR *pwh, int cbwh)
{
    pwh->dwFlags &= ~(uint32_t)WHDR_PREPARED;
    return 0;
}

/* Plays the buffer: appends its bytes to the file named by WINMM_STANDIN_OUT when that is set. */
EXPORT int waveOutWrite(void *hwo, WAVEHDR *pwh, int cbwh)
{
    const char *path = getenv("WINMM_STANDIN_OUT");
    if (path != NULL && path[0] != '\0')
    {
        FILE *out = fopen(path, "ab");
        if (out != NULL)
        {
            fwrite(pwh->lpData, 1, pwh->dwBufferLength, out);
            fclose(out);
        }
    }
    ((Device *)hwo)->last = pwh;
    pwh->dwFlags |= WHDR_DONE;
    return 0;
}

EXPORT int waveOutReset(void *hwo)
{
    Device *device = hwo;
    if (device->last != NULL)
    {
        device->last->dwFlags |= WHDR_DONE;
    }
    return 0;
}

/* Stand-in for the Windows sound device (winmm.dll): only what the mod calls. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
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
_Static_assert(sizeof(WAVEHDR) == 48, "WAVEHDR must match the mod's struct");

/* One open device: it remembers the last header written on it. */
typedef struct
{
    WAVEHDR *last;
} Device;

EXPORT int waveOutOpen(void **phwo, int uDeviceID, const void *pwfx,
                       intptr_t dwCallback, intptr_t dwInstance, uint32_t fdwOpen)
{
    (void)uDeviceID; (void)pwfx; (void)dwCallback; (void)dwInstance; (void)fdwOpen;
    if (phwo == NULL)
    {
        return MMSYSERR_INVALPARAM;
    }
    Device *device = calloc(1, sizeof(Device));
    if (device == NULL)
    {
        return MMSYSERR_NOMEM;
    }
    *phwo = device;
    return MMSYSERR_NOERROR;
}

EXPORT int waveOutPrepareHeader(void *hwo, WAVEHDR *pwh, int cbwh)
{
    (void)cbwh;
    if (hwo == NULL)
    {
        return MMSYSERR_INVALHANDLE;
    }
    if (pwh == NULL)
    {
        return MMSYSERR_INVALPARAM;
    }
    pwh->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

EXPORT int waveOutUnprepareHeader(void *hwo, WAVEHDR *pwh, int cbwh)
{
    (void)cbwh;
    if (hwo == NULL)
    {
        return MMSYSERR_INVALHANDLE;
    }
    if (pwh == NULL)
    {
        return MMSYSERR_INVALPARAM;
    }
    pwh->dwFlags &= ~(uint32_t)WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/* "Plays" the buffer: appends its bytes to $WINMM_STANDIN_OUT when that is set. */
EXPORT int waveOutWrite(void *hwo, WAVEHDR *pwh, int cbwh)
{
    (void)cbwh;
    if (hwo == NULL)
    {
        return MMSYSERR_INVALHANDLE;
    }
    if (pwh == NULL)
    {
        return MMSYSERR_INVALPARAM;
    }
    const char *path = getenv("WINMM_STANDIN_OUT");
    if (path != NULL && path[0] != '\0' && pwh->lpData != NULL)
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
    return MMSYSERR_NOERROR;
}

EXPORT int waveOutReset(void *hwo)
{
    if (hwo == NULL)
    {
        return MMSYSERR_INVALHANDLE;
    }
    Device *device = hwo;
    if (device->last != NULL)
    {
        device->last->dwFlags |= WHDR_DONE;
    }
    return MMSYSERR_NOERROR;
}

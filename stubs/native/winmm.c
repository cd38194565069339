/* Stand-in for Windows' winmm.dll: PlaySound from memory. No sound device here, so it prints the
   tone it would play, its length taken from the WAV header it is given. */
#include <stdio.h>
#include <string.h>
#include <stdint.h>

#define SND_MEMORY 0x0004

static uint32_t u32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t u16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }

int PlaySound(const void *sound, void *module, unsigned int flags)
{
    const unsigned char *w = sound;
    (void)module;
    if (!(flags & SND_MEMORY) || w == NULL || memcmp(w, "RIFF", 4) != 0 || memcmp(w + 8, "WAVE", 4) != 0)
        return 0;
    /* The canonical 44-byte header: fmt chunk at 12, data chunk at 36. */
    uint32_t rate = u32(w + 24), bytesPerSecond = u32(w + 28);
    uint16_t bits = u16(w + 34);
    uint32_t data = u32(w + 40);
    printf("[winmm] PlaySound %u ms (%u Hz, %u-bit)\n", bytesPerSecond ? (unsigned)(data * 1000ull / bytesPerSecond) : 0u, rate, bits);
    fflush(stdout);
    return 1;
}

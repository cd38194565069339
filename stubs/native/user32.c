/* Stand-in for Windows' user32.dll: the two calls the project makes (GetAsyncKeyState, MessageBeep).
   The player, which holds the keyboard here, reports the keys it holds down this frame through
   SetKeyDown. */
#include <stdio.h>

static unsigned char held[256];

void SetKeyDown(int key, int down)
{
    if (key >= 0 && key < 256) held[key] = down != 0;
}

/* The high bit set means the key is down now, as the Windows call reports it. */
short GetAsyncKeyState(int key)
{
    return key >= 0 && key < 256 && held[key] ? (short)0x8000 : 0;
}

int MessageBeep(unsigned int type)
{
    printf("[user32] MessageBeep 0x%02x\n", type);
    fflush(stdout);
    return 1;
}

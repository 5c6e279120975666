/* Stand-in for the two user32.dll calls of BringAutoCadToFront, built to libuser32.so, where Mono
   looks for user32.dll. There is no window to raise here, so both report success. */
#include <stdint.h>

int SetForegroundWindow(void *window)
{
    return 1;
}

int SetWindowPos(void *window, void *insertAfter, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags)
{
    return 1;
}

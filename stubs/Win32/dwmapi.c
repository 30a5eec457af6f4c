/* Stand-in for dwmapi.dll: a window's extended frame bounds are its rectangle in the stand-in
 * desktop file. */
#include "desktop.h"

#define DWMWA_EXTENDED_FRAME_BOUNDS 9

int DwmGetWindowAttribute(long hwnd, int attribute, void *value, int size)
{
    window_t w;
    if (attribute != DWMWA_EXTENDED_FRAME_BOUNDS || size < (int)sizeof(RECT) || !find_window(hwnd, &w))
        return (int)0x80070057;
    *(RECT *)value = w.rect;
    return 0;
}

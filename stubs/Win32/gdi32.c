/* Stand-in for the gdi32.dll device context calls DisplayScalingObserver makes (Mono maps gdi32 to
 * libgdiplus; CalbeFen.dll.config maps these names here). The one monitor is 1080 physical lines
 * high; its logical height follows the stand-in desktop's DPI. */
#include "desktop.h"

#define VERTRES 10
#define DESKTOPVERTRES 117

void *CreateDC(const char *driver, const char *device, const char *output, void *data)
{
    return (void *)1;
}

int GetDeviceCaps(void *dc, int index)
{
    if (index == DESKTOPVERTRES) return 1080;
    return index == VERTRES ? 1080 * 96 / desktop_dpi() : 0;
}

void *DeleteDC(void *dc)
{
    return (void *)1;
}

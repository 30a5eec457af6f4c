/* Stand-in for shcore.dll: the one monitor has the DPI of the stand-in desktop file (96 unless it
 * says otherwise). */
#include "desktop.h"

int GetDpiForMonitor(long monitor, int type, unsigned *dpiX, unsigned *dpiY)
{
    *dpiX = *dpiY = desktop_dpi();
    return 0;
}

/* Stand-in for the Windows desktop behind user32, dwmapi, shcore and gdi32: window facts come from
 * the file named by STANDIN_DESKTOP (format in stubs/UIAutomationClient/Desktop.cs), read on each
 * call; what the file does not say gets a plain value (96 DPI, one monitor, nothing in front). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct {
    long hwnd, parent;
    int pid, visible, show;
    RECT rect;
    char cls[256], title[256];
} window_t;

#define MAX_WINDOWS 256

/* Splits a line on '|' in place; returns the number of fields. */
static int split(char *line, char **fields, int max)
{
    int n = 0;
    line[strcspn(line, "\r\n")] = 0;
    while (n < max) {
        fields[n++] = line;
        char *bar = strchr(line, '|');
        if (!bar) break;
        *bar = 0;
        line = bar + 1;
    }
    return n;
}

/* Reads the windows of the desktop file; also its DPI and foreground window where it gives them. */
static int read_desktop(window_t *windows, int *dpi, long *foreground)
{
    const char *path = getenv("STANDIN_DESKTOP");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[2048], *f[12];
    int count = 0;
    if (dpi) *dpi = 96;
    if (foreground) *foreground = 0;
    if (!file) return 0;
    while (fgets(line, sizeof line, file)) {
        int n = split(line, f, 12);
        if (f[0][0] == 'D' && n > 1 && dpi) *dpi = atoi(f[1]);
        if (f[0][0] == 'F' && n > 1 && foreground) *foreground = atol(f[1]);
        if (f[0][0] == 'W' && n == 12 && count < MAX_WINDOWS && windows) {
            window_t *w = &windows[count++];
            w->hwnd = atol(f[1]);
            w->parent = atol(f[2]);
            w->pid = strcmp(f[3], "self") ? atoi(f[3]) : getpid();
            w->rect = (RECT){ atoi(f[4]), atoi(f[5]), atoi(f[6]), atoi(f[7]) };
            w->visible = atoi(f[8]);
            w->show = atoi(f[9]);
            snprintf(w->cls, sizeof w->cls, "%s", f[10]);
            snprintf(w->title, sizeof w->title, "%s", f[11]);
        }
    }
    fclose(file);
    return count;
}

/* Fills *out with the window of the handle; returns 0 when the desktop has none. */
static int find_window(long hwnd, window_t *out)
{
    static window_t windows[MAX_WINDOWS];
    int count = read_desktop(windows, NULL, NULL);
    for (int i = 0; i < count; i++)
        if (windows[i].hwnd == hwnd) { *out = windows[i]; return 1; }
    return 0;
}

static int desktop_dpi(void)
{
    int dpi;
    read_desktop(NULL, &dpi, NULL);
    return dpi;
}

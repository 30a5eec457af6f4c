/* Stand-in for user32.dll: windows from the stand-in desktop file, and low-level hooks fed with
 * the mouse and keyboard events listed in the file named by STANDIN_INPUT, one a line:
 *   M|message|x|y|mouseData     mouse event (message as WM_LBUTTONDOWN = 513, ...)
 *   K|message|vkCode            keyboard event (message as WM_KEYUP = 257, ...)
 *   F|hwnd                      the foreground window changes
 * Each hook set with SetWindowsHookEx gets the events of its kind, in order, on its own thread. */
#include <pthread.h>
#include <stdint.h>
#include "desktop.h"

typedef int (*hook_proc)(int code, int message, void *data);
typedef struct { POINT pt; int mouseData, flags, time; void *extra; } MSLLHOOKSTRUCT;
typedef struct { int vkCode, scanCode, flags, time; void *extra; } KBDLLHOOKSTRUCT;
typedef struct { int length, flags, showCmd; POINT min, max; RECT normal; } WINDOWPLACEMENT;

#define WH_KEYBOARD_LL 13
#define WH_MOUSE_LL 14
#define MAX_HOOKS 64

static struct { int type, active; hook_proc proc; } hooks[MAX_HOOKS];
static int hook_count;
static volatile long foreground = -1;
static volatile POINT cursor;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int copy_text(const char *text, uint16_t *buffer, int size)
{
    int n = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s && n < size - 1) {
        unsigned c = *s++;
        if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        buffer[n++] = (uint16_t)c;
    }
    if (size > 0) buffer[n] = 0;
    return n;
}

int IsWindowVisible(long hwnd)
{
    window_t w;
    return find_window(hwnd, &w) && w.visible;
}

int GetWindowRect(long hwnd, RECT *rect)
{
    window_t w;
    if (!find_window(hwnd, &w)) return 0;
    *rect = w.rect;
    return 1;
}

int GetWindowPlacement(long hwnd, WINDOWPLACEMENT *placement)
{
    window_t w;
    if (!find_window(hwnd, &w)) return 0;
    placement->flags = 0;
    placement->showCmd = w.show;
    placement->min = placement->max = (POINT){ 0, 0 };
    placement->normal = w.rect;
    return 1;
}

/* Moves and placements are accepted for windows the desktop has; the desktop file stays as it is. */
int MoveWindow(long hwnd, int x, int y, int width, int height, int repaint)
{
    window_t w;
    return find_window(hwnd, &w);
}

int SetWindowPlacement(long hwnd, const WINDOWPLACEMENT *placement)
{
    window_t w;
    return find_window(hwnd, &w);
}

int GetWindowTextW(long hwnd, uint16_t *buffer, int size)
{
    window_t w;
    return find_window(hwnd, &w) ? copy_text(w.title, buffer, size) : copy_text("", buffer, size);
}

int GetClassNameW(long hwnd, uint16_t *buffer, int size)
{
    window_t w;
    return find_window(hwnd, &w) ? copy_text(w.cls, buffer, size) : copy_text("", buffer, size);
}

int GetWindowThreadProcessId(long hwnd, int *pid)
{
    window_t w;
    int found = find_window(hwnd, &w);
    if (pid) *pid = found ? w.pid : 0;
    return found ? w.pid : 0;
}

long GetParent(long hwnd)
{
    window_t w;
    return find_window(hwnd, &w) ? w.parent : 0;
}

/* GA_PARENT (1) gives the parent, GA_ROOT (2) and GA_ROOTOWNER (3) the top-level window. */
long GetAncestor(long hwnd, unsigned flags)
{
    window_t w;
    if (!find_window(hwnd, &w)) return 0;
    if (flags == 1) return w.parent;
    while (w.parent && find_window(w.parent, &w)) ;
    return w.hwnd;
}

/* The first visible window in file order holding the point is the one in front. */
long WindowFromPoint(POINT point)
{
    static window_t windows[MAX_WINDOWS];
    int count = read_desktop(windows, NULL, NULL);
    for (int i = 0; i < count; i++) {
        RECT r = windows[i].rect;
        if (windows[i].visible && point.x >= r.left && point.x < r.right && point.y >= r.top && point.y < r.bottom)
            return windows[i].hwnd;
    }
    return 0;
}

long GetForegroundWindow(void)
{
    long from_file;
    if (foreground >= 0) return foreground;
    read_desktop(NULL, NULL, &from_file);
    return from_file;
}

long GetShellWindow(void)
{
    return 0;
}

int GetCursorPos(POINT *point)
{
    point->x = cursor.x;
    point->y = cursor.y;
    return 1;
}

int LogicalToPhysicalPointForPerMonitorDPI(long hwnd, POINT *point)
{
    int dpi = desktop_dpi();
    point->x = point->x * dpi / 96;
    point->y = point->y * dpi / 96;
    return 1;
}

long MonitorFromPoint(POINT point, unsigned flags)
{
    return 1;
}

static void *feed(void *arg)
{
    int id = (int)(intptr_t)arg;
    const char *path = getenv("STANDIN_INPUT");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256], *f[5];
    usleep(100000);
    while (file && fgets(line, sizeof line, file) && hooks[id].active) {
        int n = split(line, f, 5);
        if (f[0][0] == 'F' && n > 1) foreground = atol(f[1]);
        if (f[0][0] == 'M' && n > 4 && hooks[id].type == WH_MOUSE_LL) {
            MSLLHOOKSTRUCT data = { { atoi(f[2]), atoi(f[3]) }, atoi(f[4]), 0, 0, NULL };
            cursor.x = data.pt.x;
            cursor.y = data.pt.y;
            hooks[id].proc(0, (int)strtol(f[1], NULL, 0), &data);
            usleep(30000);
        }
        if (f[0][0] == 'K' && n > 2 && hooks[id].type == WH_KEYBOARD_LL) {
            KBDLLHOOKSTRUCT data = { atoi(f[2]), 0, 0, 0, NULL };
            hooks[id].proc(0, (int)strtol(f[1], NULL, 0), &data);
            usleep(30000);
        }
    }
    if (file) fclose(file);
    return NULL;
}

int SetWindowsHookEx(int type, hook_proc proc, void *module, int thread)
{
    pthread_t feeder;
    pthread_mutex_lock(&lock);
    int id = hook_count < MAX_HOOKS ? hook_count++ : -1;
    pthread_mutex_unlock(&lock);
    if (id < 0 || (type != WH_KEYBOARD_LL && type != WH_MOUSE_LL)) return 0;
    hooks[id].type = type;
    hooks[id].proc = proc;
    hooks[id].active = 1;
    pthread_create(&feeder, NULL, feed, (void *)(intptr_t)id);
    pthread_detach(feeder);
    return id + 1;
}

int UnhookWindowsHookEx(int hook)
{
    if (hook < 1 || hook > hook_count) return 0;
    hooks[hook - 1].active = 0;
    return 1;
}

int CallNextHookEx(int hook, int code, int message, void *data)
{
    return 0;
}

/* Stand-in for user32.dll on Linux (built to libuser32.dll.so by stubs/user32.targets), so the
 * static calls Alrara.Display makes into user32 run here: EnumDisplayMonitors/GetMonitorInfoW
 * (Monitors.All/Primary/ByDevice) list the 1920x1080 primary monitor "\\.\DISPLAY1" and, while
 * the display-layout stand-in (stubs/VirtualDisplayStandIn.cs) shows it, the virtual monitor
 * "\\.\DISPLAY2" where that stand-in put it (it calls StandInListVirtualMonitor on each show,
 * move and hide); and an input desktop that always opens (SessionLock: the PC is unlocked). */
#include <stdint.h>
#include <string.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct {                    /* MONITORINFOEXW */
    uint32_t cbSize;
    RECT rcMonitor, rcWork;
    uint32_t dwFlags;
    uint16_t szDevice[32];          /* WCHAR is UTF-16 on Windows, not wchar_t */
} MONITORINFOEXW;
typedef int (*MONITORENUMPROC)(void *monitor, void *hdc, RECT *rect, intptr_t data);

static const RECT primary = { 0, 0, 1920, 1080 };
static RECT virtual_rect;
static int virtual_shown;
#define HMONITOR_PRIMARY ((void *)1)
#define HMONITOR_VIRTUAL ((void *)2)

/* Not a user32 export: the display-layout stand-in tells this one where the virtual monitor is. */
void StandInListVirtualMonitor(int shown, int x, int y, int w, int h)
{
    RECT r = { x, y, x + w, y + h };
    virtual_rect = r;
    virtual_shown = shown;
}

int EnumDisplayMonitors(void *hdc, const RECT *clip, MONITORENUMPROC proc, intptr_t data)
{
    RECT r = primary;
    (void)clip;
    if (!proc(HMONITOR_PRIMARY, hdc, &r, data)) return 1;
    r = virtual_rect;
    if (virtual_shown) proc(HMONITOR_VIRTUAL, hdc, &r, data);
    return 1;
}

int GetMonitorInfoW(void *monitor, MONITORINFOEXW *info)
{
    const char *name = monitor == HMONITOR_PRIMARY ? "\\\\.\\DISPLAY1" : "\\\\.\\DISPLAY2";
    if (info->cbSize < 40 || !(monitor == HMONITOR_PRIMARY || (monitor == HMONITOR_VIRTUAL && virtual_shown))) return 0;
    info->rcMonitor = info->rcWork = monitor == HMONITOR_PRIMARY ? primary : virtual_rect;
    info->dwFlags = monitor == HMONITOR_PRIMARY;    /* MONITORINFOF_PRIMARY */
    if (info->cbSize >= sizeof(MONITORINFOEXW)) {
        memset(info->szDevice, 0, sizeof info->szDevice);
        for (size_t i = 0; name[i]; i++) info->szDevice[i] = (uint16_t)name[i];
    }
    return 1;
}

void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access)
{
    (void)flags; (void)inherit; (void)access;
    return (void *)1;
}

int CloseDesktop(void *desktop) { return desktop != 0; }

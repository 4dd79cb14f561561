/* Stand-in for user32.dll on Linux (built to libuser32.dll.so by stubs/user32.targets), so the
 * static calls Alrara.Display makes into user32 run here: one 1920x1080 primary monitor
 * "\\.\DISPLAY1" for EnumDisplayMonitors/GetMonitorInfoW (Monitors.Primary/ByDevice), and an
 * input desktop that always opens (SessionLock: the PC is unlocked). */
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
#define HMONITOR_PRIMARY ((void *)1)

int EnumDisplayMonitors(void *hdc, const RECT *clip, MONITORENUMPROC proc, intptr_t data)
{
    RECT r = primary;
    (void)clip;
    proc(HMONITOR_PRIMARY, hdc, &r, data);
    return 1;
}

int GetMonitorInfoW(void *monitor, MONITORINFOEXW *info)
{
    static const char name[] = "\\\\.\\DISPLAY1";
    if (monitor != HMONITOR_PRIMARY || info->cbSize < 40) return 0;
    info->rcMonitor = info->rcWork = primary;
    info->dwFlags = 1;              /* MONITORINFOF_PRIMARY */
    if (info->cbSize >= sizeof(MONITORINFOEXW)) {
        memset(info->szDevice, 0, sizeof info->szDevice);
        for (size_t i = 0; i < sizeof name - 1; i++) info->szDevice[i] = (uint16_t)name[i];
    }
    return 1;
}

void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access)
{
    (void)flags; (void)inherit; (void)access;
    return (void *)1;
}

int CloseDesktop(void *desktop) { return desktop != 0; }

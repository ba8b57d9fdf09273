/*
 * Stand-in for the Windows API that ShallowSeaControl P/Invokes (user32,
 * kernel32, shcore, dwmapi) when it runs under Mono on Linux.  Mono has none
 * of these DLLs; the build compiles this one file into libuser32.so,
 * libkernel32.so, libshcore.so and libdwmapi.so beside ShallowSeaControl.exe.
 * It is a plain stand-in: there is no Windows window manager to ask, so every
 * call answers what a desktop with no foreground window, no per-monitor DPI and
 * no other instance's window would answer.  Windows builds never use it.
 */
#include <stdint.h>
#include <string.h>

typedef struct { int32_t x, y; } point_native;

void *GetForegroundWindow(void) { return 0; }
void *MonitorFromPoint(point_native point, uint32_t flags) { (void)point; (void)flags; return 0; }
uint32_t GetDpiForSystem(void) { return 96; }
int32_t ShowWindow(void *window, int32_t command) { (void)window; (void)command; return 1; }
int32_t IsWindowVisible(void *window) { return window != 0; }
int32_t IsZoomed(void *window) { (void)window; return 0; }
int32_t ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int32_t message, void *wparam, void *lparam)
{ (void)window; (void)message; (void)wparam; (void)lparam; return 0; }
/* No other top-level window exists to be found, owned or posted to. */
void *FindWindowEx(void *parent, void *after, const uint16_t *class_name, const uint16_t *title)
{ (void)parent; (void)after; (void)class_name; (void)title; return 0; }
uint32_t GetWindowThreadProcessId(void *window, uint32_t *process_id) { (void)window; if (process_id) *process_id = 0; return 0; }
int32_t PostMessage(void *window, uint32_t message, void *wparam, void *lparam)
{ (void)window; (void)message; (void)wparam; (void)lparam; return 0; }

/* kernel32: a process started without STARTF_USESHOWWINDOW (104 bytes on x64). */
void GetStartupInfo(void *info) { memset(info, 0, 104); *(int32_t *)info = 104; }

/* shcore: E_NOTIMPL, so the caller falls back to GetDpiForSystem. */
int32_t GetDpiForMonitor(void *monitor, int32_t type, uint32_t *x, uint32_t *y)
{ (void)monitor; (void)type; if (x) *x = 0; if (y) *y = 0; return (int32_t)0x80004001u; }

/* dwmapi: corner and border attributes have no compositor to reach; S_OK. */
int32_t DwmSetWindowAttribute(void *window, int32_t attribute, const void *value, int32_t size)
{ (void)window; (void)attribute; (void)value; (void)size; return 0; }

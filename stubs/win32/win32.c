/*
 * Stand-in for the Windows API that ShallowSeaControl P/Invokes (user32,
 * kernel32, shcore, dwmapi) when it runs under Mono on Linux.  Mono has none
 * of these DLLs; the build compiles this one file into libuser32.so,
 * libkernel32.so, libshcore.so and libdwmapi.so beside ShallowSeaControl.exe.
 * It is a plain stand-in: there is no Windows window manager to ask, so the
 * calls answer what a desktop with no foreground window and no per-monitor DPI
 * would answer.  Messages to another instance's window go through the X server:
 * FindWindowEx looks for a top-level window by its title, GetWindowThreadProcessId
 * asks the X-Resource extension for its owner, and PostMessage sends the message
 * as the X client message that Mono's Windows Forms reads as a posted message.
 * Windows builds never use it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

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
static Display *display(void)
{
    static Display *opened;
    if (!opened) opened = XOpenDisplay(NULL);
    return opened;
}

static char *utf8_from_utf16(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *at++ = (char)c;
        else if (c < 0x800) { *at++ = (char)(0xC0 | c >> 6); *at++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *at++ = (char)(0xE0 | c >> 12); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
        else { *at++ = (char)(0xF0 | c >> 18); *at++ = (char)(0x80 | (c >> 12 & 0x3F)); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
    }
    *at = 0;
    return out;
}

static int has_title(Display *d, Window window, const char *title)
{
    Atom type;
    int format;
    unsigned long count, left;
    unsigned char *name = NULL;
    int same = XGetWindowProperty(d, window, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False,
        XInternAtom(d, "UTF8_STRING", False), &type, &format, &count, &left, &name) == Success &&
        name != NULL && strcmp((const char *)name, title) == 0;
    if (name) XFree(name);
    return same;
}

/* Top-level windows only (parent 0), found by title, in stacking order after "after". */
void *FindWindowEx(void *parent, void *after, const uint16_t *class_name, const uint16_t *title)
{
    Display *d = display();
    Window root, up, *children = NULL;
    unsigned int count = 0;
    (void)class_name;
    if (!d || parent || !title || !XQueryTree(d, DefaultRootWindow(d), &root, &up, &children, &count)) return 0;
    char *wanted = utf8_from_utf16(title);
    void *found = 0;
    int passed = after == 0;
    for (unsigned int i = 0; i < count && !found; i++) {
        if (!passed) { passed = (Window)(uintptr_t)after == children[i]; continue; }
        if (has_title(d, children[i], wanted)) found = (void *)(uintptr_t)children[i];
    }
    free(wanted);
    if (children) XFree(children);
    return found;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process_id)
{
    Display *d = display();
    uint32_t pid = 0;
    XResClientIdSpec spec = { (XID)(uintptr_t)window, XRES_CLIENT_ID_PID_MASK };
    long count = 0;
    XResClientIdValue *values = NULL;
    if (d && window && XResQueryClientIds(d, 1, &spec, &count, &values) == Success) {
        for (long i = 0; i < count; i++) {
            pid_t owner = XResGetClientPid(&values[i]);
            if (owner > 0) pid = (uint32_t)owner;
        }
        XResClientIdsDestroy(count, values);
    }
    if (process_id) *process_id = pid;
    return pid ? 1 : 0;
}

/* Mono keeps a form's handle on the client window inside its top-level window. */
int32_t PostMessage(void *window, uint32_t message, void *wparam, void *lparam)
{
    Display *d = display();
    if (!d || !window) return 0;
    Window top = (Window)(uintptr_t)window, root, up, *children = NULL, handle = top;
    unsigned int count = 0;
    if (XQueryTree(d, top, &root, &up, &children, &count) && count > 0) handle = children[0];
    if (children) XFree(children);
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = top;
    event.xclient.format = 32;
    event.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    event.xclient.data.l[0] = (long)handle;
    event.xclient.data.l[1] = (long)message;
    event.xclient.data.l[2] = (long)(intptr_t)wparam;
    event.xclient.data.l[3] = (long)(intptr_t)lparam;
    int sent = XSendEvent(d, top, False, NoEventMask, &event);
    XFlush(d);
    return sent != 0;
}

/* kernel32: a process started without STARTF_USESHOWWINDOW (104 bytes on x64). */
void GetStartupInfo(void *info) { memset(info, 0, 104); *(int32_t *)info = 104; }

/* shcore: E_NOTIMPL, so the caller falls back to GetDpiForSystem. */
int32_t GetDpiForMonitor(void *monitor, int32_t type, uint32_t *x, uint32_t *y)
{ (void)monitor; (void)type; if (x) *x = 0; if (y) *y = 0; return (int32_t)0x80004001u; }

/* dwmapi: corner and border attributes have no compositor to reach; S_OK. */
int32_t DwmSetWindowAttribute(void *window, int32_t attribute, const void *value, int32_t size)
{ (void)window; (void)attribute; (void)value; (void)size; return 0; }

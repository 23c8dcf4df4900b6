/* Stands in for Windows' user32.dll: the window functions that WindowTitle declares, on X11. A
   window handle is the X window's id; the top-level windows are the root window's children. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include "utf16.h"

#define EVENT_OBJECT_NAMECHANGE 0x800C

typedef int (*EnumCallback)(void *window, void *parameter);
typedef void (*EventCallback)(void *hook, uint32_t type, void *window, int32_t object, int32_t child,
    uint32_t thread, uint32_t time);

struct hook
{
    Display *display;
    EventCallback callback;
    uint32_t pid;
    volatile int stop;
    pthread_t thread;
};

/* The hook's thread and the program's own both call in: one display, used by one at a time. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *shared;

/* A window that went away between two calls fails the call, as on Windows, not the program. */
static int ignore(Display *display, XErrorEvent *error) { return 0; }

static Display *open_display(void)
{
    XSetErrorHandler(ignore);
    return XOpenDisplay(NULL);
}

/* Returns the shared display, locked: the caller unlocks it. */
static Display *display(void)
{
    pthread_mutex_lock(&lock);
    if (!shared) shared = open_display();
    return shared;
}

/* The pid of the client that made the window, which the X server knows from its connection. */
static uint32_t owner(Display *display, Window window)
{
    XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    pid_t pid = -1;
    if (XResQueryClientIds(display, 1, &spec, &count, &ids) == Success)
        for (long i = 0; i < count && pid == -1; i++) pid = XResGetClientPid(&ids[i]);
    XResClientIdsDestroy(count, ids);
    return pid == -1 ? 0 : pid;
}

static unsigned int top_windows(Display *display, Window **windows)
{
    Window root, parent;
    unsigned int count = 0;
    if (!XQueryTree(display, DefaultRootWindow(display), &root, &parent, windows, &count)) *windows = NULL;
    return count;
}

int EnumWindows(EnumCallback callback, void *parameter)
{
    Window *windows;
    unsigned int count = top_windows(display(), &windows);
    pthread_mutex_unlock(&lock);
    int go = 1;
    /* XQueryTree lists them bottom first. */
    while (go && count) go = callback((void *)windows[--count], parameter);
    XFree(windows);
    return go;
}

int IsWindowVisible(void *window)
{
    XWindowAttributes attributes;
    int visible = XGetWindowAttributes(display(), (Window)window, &attributes)
        && attributes.map_state == IsViewable;
    pthread_mutex_unlock(&lock);
    return visible;
}

int GetWindowTextW(void *window, uint16_t *text, int count)
{
    Display *d = display();
    Atom names[] = { XInternAtom(d, "_NET_WM_NAME", False), XA_WM_NAME };
    Atom utf8 = XInternAtom(d, "UTF8_STRING", False), type = None;
    unsigned char *data = NULL;
    unsigned long length = 0, after;
    int format;
    for (int i = 0; i < 2 && type == None; i++)
        if (XGetWindowProperty(d, (Window)window, names[i], 0, 65536, False, AnyPropertyType, &type, &format,
                &length, &after, &data) != Success) type = None;
    pthread_mutex_unlock(&lock);
    size_t left = length;
    int n = convert("UTF-16LE", type == utf8 ? "UTF-8" : "ISO-8859-1", (char *)data, &left, (char *)text,
        (count - 1) * 2) / 2;
    text[n] = 0;
    XFree(data);
    return n;
}

int SetWindowTextW(void *window, uint16_t *text)
{
    size_t units = 0;
    while (text[units]) units++;
    size_t left = units * 2;
    char utf8[units * 3 + 1];
    int length = convert("UTF-8", "UTF-16LE", (char *)text, &left, utf8, sizeof utf8);
    Display *d = display();
    Atom type = XInternAtom(d, "UTF8_STRING", False);
    XChangeProperty(d, (Window)window, XInternAtom(d, "_NET_WM_NAME", False), type, 8, PropModeReplace,
        (unsigned char *)utf8, length);
    XChangeProperty(d, (Window)window, XA_WM_NAME, type, 8, PropModeReplace, (unsigned char *)utf8, length);
    XFlush(d);
    pthread_mutex_unlock(&lock);
    return 1;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *pid)
{
    *pid = owner(display(), (Window)window);
    pthread_mutex_unlock(&lock);
    /* On Linux the first thread's id is the pid. */
    return *pid;
}

/* Reports each change of a watched window's caption until UnhookWinEvent. */
static void *watch(void *parameter)
{
    struct hook *hook = parameter;
    Atom name = XInternAtom(hook->display, "_NET_WM_NAME", False);
    struct pollfd connection = { ConnectionNumber(hook->display), POLLIN };
    while (!hook->stop)
    {
        if (!XPending(hook->display))
        {
            poll(&connection, 1, 100);
            continue;
        }
        XEvent event;
        XNextEvent(hook->display, &event);
        if (event.type == PropertyNotify && (event.xproperty.atom == name || event.xproperty.atom == XA_WM_NAME))
            hook->callback(hook, EVENT_OBJECT_NAMECHANGE, (void *)event.xproperty.window, 0, 0, hook->pid,
                event.xproperty.time);
    }
    return NULL;
}

/* Watches only name changes, the one event the program asks for, on the windows that the process has. */
void *SetWinEventHook(uint32_t first, uint32_t last, void *module, EventCallback callback, uint32_t pid,
    uint32_t thread, uint32_t flags)
{
    struct hook *hook = calloc(1, sizeof *hook);
    hook->display = open_display();
    hook->callback = callback;
    hook->pid = pid;
    Window *windows;
    unsigned int count = top_windows(hook->display, &windows);
    for (unsigned int i = 0; i < count; i++)
        if (owner(hook->display, windows[i]) == pid) XSelectInput(hook->display, windows[i], PropertyChangeMask);
    XFree(windows);
    XFlush(hook->display);
    pthread_create(&hook->thread, NULL, watch, hook);
    return hook;
}

int UnhookWinEvent(void *parameter)
{
    struct hook *hook = parameter;
    hook->stop = 1;
    pthread_join(hook->thread, NULL);
    XCloseDisplay(hook->display);
    free(hook);
    return 1;
}

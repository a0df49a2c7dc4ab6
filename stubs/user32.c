/* Stand-in for the Windows libraries that the program calls (user32, kernel32, shcore, dwmapi),
 * for running it under Mono and Xvfb. It is not Windows: each function answers from the X server
 * through Xlib, XFixes, XTest and X-Resource, and only the functions that the program calls are
 * here. The Makefile beside it builds it as libuser32.so and links the other names to it.
 * The user's own keys and mouse reach the low-level hooks through FeedKey and FeedMouse, which
 * must be called on the thread that installed the hooks (see README). */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wparam, void *lparam);
typedef struct { int32_t x, y; } POINT;
typedef struct { DWORD vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; DWORD mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;
typedef struct { uint16_t wVk, wScan; DWORD dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { int32_t dx, dy; DWORD mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, LLKHF_INJECTED = 0x10, LLKHF_UP = 0x80, KEYEVENTF_KEYUP = 2,
       WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_CLIPBOARDUPDATE = 0x31D, WM_MOUSEWHEEL = 0x20A,
       SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_NOZORDER = 4, MAX = 32 };

/* One connection of our own, used under this lock by the watcher thread and every call. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Window root, own;
static Atom clipboard, targets, post_atom, stub_property;
static int fixes_event, x_error;
static unsigned sequence;
static Window listeners[MAX];
static XErrorHandler previous;
static struct { int type; HOOKPROC proc; } hooks[MAX];
static int hook_count;
static __thread int current = -1;

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { x_error = 1; return 0; }
    return previous ? previous(d, e) : 0;
}

/* The pid of the client that made the window, through X-Resource; 0 when unknown. Called with
 * the lock held. */
static DWORD client_pid(Window window)
{
    XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values = NULL;
    long count = 0;
    DWORD pid = 0;
    if (XResQueryClientIds(dpy, 1, &spec, &count, &values) != Success) return 0;
    for (long i = 0; i < count; i++)
        if (XResGetClientIdType(&values[i]) == XRES_CLIENT_ID_PID) pid = XResGetClientPid(&values[i]);
    XResClientIdsDestroy(count, values);
    return pid;
}

/* Counts each write to CLIPBOARD and posts WM_CLIPBOARDUPDATE to the listeners, as Mono's driver
 * reads a posted message (shared/NOTES.md). Mono writes one DataObject as a burst of owners of
 * this process, part of it when its thread next reads events: such owners within 1000 ms of the
 * burst's first are one write. Called with the lock held. */
static void drain(void)
{
    static Time burst;
    static int burst_open;
    while (XPending(dpy))
    {
        XEvent e;
        XNextEvent(dpy, &e);
        if (e.type != fixes_event + XFixesSelectionNotify) continue;
        XFixesSelectionNotifyEvent *change = (XFixesSelectionNotifyEvent *)&e;
        if (change->owner == None) continue;
        int mine = client_pid(change->owner) == (DWORD)getpid();
        if (mine && burst_open && change->selection_timestamp - burst < 1000) continue;
        burst = change->selection_timestamp;
        burst_open = mine;
        sequence++;
        for (int i = 0; i < MAX; i++)
        {
            if (!listeners[i]) continue;
            XClientMessageEvent m = { ClientMessage };
            m.window = listeners[i]; m.message_type = post_atom; m.format = 32;
            m.data.l[0] = listeners[i]; m.data.l[1] = WM_CLIPBOARDUPDATE;
            XSendEvent(dpy, listeners[i], False, NoEventMask, (XEvent *)&m);
        }
        XFlush(dpy);
    }
}

static void *watch(void *unused)
{
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;)
    {
        poll(&p, 1, 100);
        pthread_mutex_lock(&lock); drain(); pthread_mutex_unlock(&lock);
    }
    return unused;
}

static void open_display(void)
{
    int error;
    pthread_t thread;
    dpy = XOpenDisplay(NULL);
    if (!dpy) return;
    previous = XSetErrorHandler(on_error);
    root = DefaultRootWindow(dpy);
    own = XCreateSimpleWindow(dpy, root, 0, 0, 1, 1, 0, 0, 0);
    clipboard = XInternAtom(dpy, "CLIPBOARD", False);
    targets = XInternAtom(dpy, "TARGETS", False);
    post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    stub_property = XInternAtom(dpy, "STUB_TARGETS", False);
    XFixesQueryExtension(dpy, &fixes_event, &error);
    XFixesSelectSelectionInput(dpy, root, clipboard, XFixesSetSelectionOwnerNotifyMask);
    XSync(dpy, False);
    pthread_create(&thread, NULL, watch, NULL);
}

/* Takes the lock and makes sure the connection is open; false when there is no display. */
static int enter(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, open_display);
    pthread_mutex_lock(&lock);
    if (dpy) return 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

static void leave(void) { pthread_mutex_unlock(&lock); }

/* The round trip brings every change that the server made before it, a write of this process
 * included, so the count is current when it returns. */
unsigned GetClipboardSequenceNumber(void)
{
    if (!enter()) return 0;
    XSync(dpy, False);
    drain();
    unsigned result = sequence;
    leave();
    return result;
}

static int set_listener(Window from, Window to)
{
    int done = 0;
    if (!enter()) return 0;
    for (int i = 0; i < MAX && !done; i++)
        if (listeners[i] == from) { listeners[i] = to; done = 1; }
    leave();
    return done;
}

int AddClipboardFormatListener(void *hwnd) { return hwnd && set_listener(0, (Window)hwnd); }

int RemoveClipboardFormatListener(void *hwnd) { return hwnd && set_listener((Window)hwnd, 0); }

void *GetClipboardOwner(void)
{
    if (!enter()) return NULL;
    Window owner = XGetSelectionOwner(dpy, clipboard);
    leave();
    return (void *)owner;
}

/* The owner's TARGETS, less the ones that name no data; 0 when nobody owns the clipboard. An owner
 * that does not answer within half a second counts as holding one format. */
int CountClipboardFormats(void)
{
    int count = 0;
    if (!enter()) return 0;
    if (XGetSelectionOwner(dpy, clipboard) != None)
    {
        XEvent e;
        struct timeval start, now;
        struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
        count = 1;
        XConvertSelection(dpy, clipboard, targets, stub_property, own, CurrentTime);
        XFlush(dpy);
        gettimeofday(&start, NULL);
        for (;;)
        {
            if (XCheckTypedWindowEvent(dpy, own, SelectionNotify, &e))
            {
                Atom type, *atoms;
                int format;
                unsigned long items, after;
                if (e.xselection.property != None &&
                    XGetWindowProperty(dpy, own, stub_property, 0, 1024, True, XA_ATOM, &type, &format, &items, &after,
                                       (unsigned char **)&atoms) == Success && atoms)
                {
                    count = 0;
                    for (unsigned long i = 0; i < items; i++)
                    {
                        char *name = XGetAtomName(dpy, atoms[i]);
                        if (name && strcmp(name, "TARGETS") && strcmp(name, "TIMESTAMP") && strcmp(name, "MULTIPLE") &&
                            strcmp(name, "SAVE_TARGETS")) count++;
                        XFree(name);
                    }
                    XFree(atoms);
                }
                break;
            }
            gettimeofday(&now, NULL);
            long spent = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_usec - start.tv_usec) / 1000;
            if (spent >= 500) break;
            poll(&p, 1, 500 - spent);
            XPending(dpy);
        }
    }
    drain();
    leave();
    return count;
}

/* The top-level window (a child of the root) that holds the window, or the window itself. */
static Window top_level(Window window)
{
    Window parent = window, top = window, root_return, *children;
    unsigned count;
    while (parent && parent != root)
    {
        top = parent;
        if (!XQueryTree(dpy, top, &root_return, &parent, &children, &count)) return window;
        if (children) XFree(children);
    }
    return top;
}

/* The top-level window that has the input focus; with PointerRoot, the one under the pointer. */
void *GetForegroundWindow(void)
{
    Window focus, child, root_return;
    int revert, rx, ry, x, y;
    unsigned mask;
    if (!enter()) return NULL;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus == PointerRoot || focus == None)
        focus = XQueryPointer(dpy, root, &root_return, &child, &rx, &ry, &x, &y, &mask) ? child : None;
    else
        focus = top_level(focus);
    leave();
    return (void *)focus;
}

/* The pid of the window's client. Threads are not known, so the pid stands for the window's
 * thread: 0 only when the window does not exist. */
DWORD GetWindowThreadProcessId(void *hwnd, DWORD *process)
{
    XWindowAttributes attributes;
    DWORD pid = 0;
    if (process) *process = 0;
    if (!hwnd || !enter()) return 0;
    x_error = 0;
    int exists = XGetWindowAttributes(dpy, (Window)hwnd, &attributes) && !x_error;
    if (exists) pid = client_pid((Window)hwnd);
    leave();
    if (!exists) return 0;
    if (process) *process = pid;
    return pid ? pid : 1;
}

/* Monitors are the X screens, numbered from 1. Flags 0 (MONITOR_DEFAULTTONULL) give none for a
 * point off the screen. */
void *MonitorFromPoint(POINT point, DWORD flags)
{
    if (!enter()) return NULL;
    Screen *screen = DefaultScreenOfDisplay(dpy);
    int inside = point.x >= 0 && point.y >= 0 && point.x < WidthOfScreen(screen) && point.y < HeightOfScreen(screen);
    intptr_t monitor = inside || flags ? DefaultScreen(dpy) + 1 : 0;
    leave();
    return (void *)monitor;
}

/* The screen's DPI from its size in pixels and millimetres. */
int32_t GetDpiForMonitor(void *monitor, int type, unsigned *dpi_x, unsigned *dpi_y)
{
    if (!monitor || !enter()) return 0x80070057; /* E_INVALIDARG */
    int number = (int)(intptr_t)monitor - 1;
    *dpi_x = (unsigned)(DisplayWidth(dpy, number) * 25.4 / DisplayWidthMM(dpy, number) + 0.5);
    *dpi_y = (unsigned)(DisplayHeight(dpy, number) * 25.4 / DisplayHeightMM(dpy, number) + 0.5);
    leave();
    return 0;
}

int32_t DwmSetWindowAttribute(void *hwnd, DWORD attribute, const void *value, DWORD size) { return 0; }

void *GetModuleHandle(const uint16_t *name) { return (void *)&hooks; }

int SetWindowPos(void *hwnd, void *after, int x, int y, int width, int height, unsigned flags)
{
    if (!enter()) return 0;
    Window top = top_level((Window)hwnd);
    if (!(flags & SWP_NOMOVE)) XMoveWindow(dpy, top, x, y);
    if (!(flags & SWP_NOSIZE)) XResizeWindow(dpy, top, width, height);
    if (!(flags & SWP_NOZORDER)) XRaiseWindow(dpy, top);
    XFlush(dpy);
    leave();
    return 1;
}

void *SetWindowsHookEx(int type, HOOKPROC proc, void *module, DWORD thread)
{
    void *handle = NULL;
    if ((type != WH_KEYBOARD_LL && type != WH_MOUSE_LL) || !proc || !enter()) return NULL;
    if (hook_count < MAX) { hooks[hook_count].type = type; hooks[hook_count].proc = proc; handle = (void *)(intptr_t)++hook_count; }
    leave();
    return handle;
}

int UnhookWindowsHookEx(void *hook)
{
    intptr_t index = (intptr_t)hook - 1;
    if (index < 0 || index >= hook_count || !hooks[index].proc) return 0;
    hooks[index].proc = NULL;
    return 1;
}

/* Calls the newest hook of the type below index; the chain goes on through CallNextHookEx. */
static intptr_t call_hooks(int type, int index, int code, intptr_t message, void *data)
{
    for (int i = index; i >= 0; i--)
    {
        if (hooks[i].type != type || !hooks[i].proc) continue;
        int saved = current;
        current = i;
        intptr_t result = hooks[i].proc(code, message, data);
        current = saved;
        return result;
    }
    return 0;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t message, void *data)
{
    return current < 0 ? 0 : call_hooks(hooks[current].type, current - 1, code, message, data);
}

static DWORD now_ms(void)
{
    struct timeval t;
    gettimeofday(&t, NULL);
    return (DWORD)(t.tv_sec * 1000 + t.tv_usec / 1000);
}

static KeySym key_symbol(unsigned vk)
{
    if ((vk >= 'A' && vk <= 'Z')) return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    switch (vk)
    {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    default: return NoSymbol;
    }
}

/* Hands a key to the keyboard hooks on this thread; one that no hook swallows goes to the X
 * server. False when it could not be delivered. */
static int key_event(unsigned vk, int up, DWORD flags, uintptr_t extra)
{
    KBDLLHOOKSTRUCT event = { vk, 0, flags | (up ? LLKHF_UP : 0), now_ms(), extra };
    if (!enter()) return 0;
    KeyCode code = XKeysymToKeycode(dpy, key_symbol(vk));
    leave();
    if (!code) return 0;
    event.scanCode = code;
    if (call_hooks(WH_KEYBOARD_LL, hook_count - 1, 0, up ? WM_KEYUP : WM_KEYDOWN, &event)) return 1;
    if (!enter()) return 0;
    int sent = XTestFakeKeyEvent(dpy, code, !up, CurrentTime);
    XSync(dpy, False);
    leave();
    return sent;
}

int FeedKey(unsigned vk, int up) { return key_event(vk, up, 0, 0); }

/* A mouse message (WM_MOUSEMOVE, WM_LBUTTONDOWN/UP, WM_RBUTTONDOWN/UP, WM_MOUSEWHEEL) at a point of
 * the screen, with the wheel's delta, handed to the mouse hooks and then to the X server. */
int FeedMouse(unsigned message, int x, int y, int wheel)
{
    MSLLHOOKSTRUCT event = { { x, y }, (DWORD)(uint16_t)wheel << 16, 0, now_ms(), 0 };
    if (call_hooks(WH_MOUSE_LL, hook_count - 1, 0, message, &event)) return 1;
    if (!enter()) return 0;
    XTestFakeMotionEvent(dpy, -1, x, y, CurrentTime);
    if (message == WM_MOUSEWHEEL)
        for (int notch = 0; notch < (wheel < 0 ? -wheel : wheel) / 120; notch++)
        {
            XTestFakeButtonEvent(dpy, wheel > 0 ? 4 : 5, True, CurrentTime);
            XTestFakeButtonEvent(dpy, wheel > 0 ? 4 : 5, False, CurrentTime);
        }
    else if (message >= 0x201 && message <= 0x205)
        XTestFakeButtonEvent(dpy, message < 0x204 ? 1 : 3, message == 0x201 || message == 0x204, CurrentTime);
    XSync(dpy, False);
    leave();
    return 1;
}

/* Keyboard INPUTs go through the hooks like the user's own keys, marked as injected. */
unsigned SendInput(unsigned count, INPUT *inputs, int size)
{
    unsigned inserted = 0;
    if (size != (int)sizeof(INPUT)) return 0;
    for (unsigned i = 0; i < count; i++)
    {
        KEYBDINPUT *key = &inputs[i].u.ki;
        if (inputs[i].type != 1 || !key_event(key->wVk, key->dwFlags & KEYEVENTF_KEYUP, LLKHF_INJECTED, key->dwExtraInfo)) break;
        inserted++;
    }
    return inserted;
}

/* The high bit is set while the key is down on the X server. */
short GetAsyncKeyState(int vk)
{
    char keys[32];
    KeySym symbols[2] = { key_symbol(vk), NoSymbol };
    int down = 0;
    if (vk == 0x10) symbols[1] = XK_Shift_R;
    if (vk == 0x11) symbols[1] = XK_Control_R;
    if (vk == 0x12) symbols[1] = XK_Alt_R;
    if (!enter()) return 0;
    XQueryKeymap(dpy, keys);
    for (int i = 0; i < 2; i++)
    {
        KeyCode code = symbols[i] == NoSymbol ? 0 : XKeysymToKeycode(dpy, symbols[i]);
        if (code && (keys[code / 8] & (1 << (code % 8)))) down = 1;
    }
    leave();
    return down ? (short)0x8000 : 0;
}

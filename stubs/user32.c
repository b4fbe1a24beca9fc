/* Stand-in for Windows' user32.dll on X11, built into libuser32.so, which
   Mono loads for DllImport("user32") and DllImport("user32.dll").
   It holds the eight calls that Form1 and Module1 make, each doing its work
   on the X display; virtual keys: Insert (0x2D) and Caps Lock (0x14). */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <poll.h>
#include <pthread.h>
#include <string.h>

#define WM_HOTKEY 0x0312
#define KEYEVENTF_KEYUP 0x2

/* Calls made from the program's own thread share one connection;
   each hotkey has its own, on its own thread. */
static Display *ui;
static int failed;

static int quiet(Display *d, XErrorEvent *e) { failed = 1; return 0; }

static Display *display(void)
{
    if (!ui)
        ui = XOpenDisplay(NULL);
    return ui;
}

static KeySym keysym(int vk)
{
    return vk == 0x2D ? XK_Insert : vk == 0x14 ? XK_Caps_Lock : NoSymbol;
}

static int key_down(int vk)
{
    char keys[32];
    KeyCode k = XKeysymToKeycode(display(), keysym(vk));
    XQueryKeymap(ui, keys);
    return k && (keys[k / 8] >> (k % 8)) & 1;
}

short GetAsyncKeyState(int vKey)
{
    return key_down(vKey) ? (short)0x8000 : 0;
}

short GetKeyState(int nVirtKey)
{
    XkbStateRec state;
    short r = GetAsyncKeyState(nVirtKey);
    if (nVirtKey == 0x14 && XkbGetState(ui, XkbUseCoreKbd, &state) == Success && (state.locked_mods & LockMask))
        r |= 1;
    return r;
}

void keybd_event(unsigned char bVk, unsigned char bScan, int dwFlags, int dwExtraInfo)
{
    KeyCode k = XKeysymToKeycode(display(), keysym(bVk));
    if (k)
        XTestFakeKeyEvent(ui, k, !(dwFlags & KEYEVENTF_KEYUP), CurrentTime);
    XSync(ui, False);
}

struct hotkey {
    Display *d;
    int hwnd, id, lparam;
    volatile int stop;
    pthread_t thread;
};

static struct hotkey hotkeys[16];

/* Each press of the grabbed key posts WM_HOTKEY to the window, the way
   Mono's X11 driver takes a posted message. */
static void *listen_keys(void *arg)
{
    struct hotkey *h = arg;
    struct pollfd p = { ConnectionNumber(h->d), POLLIN, 0 };
    XEvent e;
    while (!h->stop) {
        while (XPending(h->d)) {
            XNextEvent(h->d, &e);
            if (e.type != KeyPress)
                continue;
            memset(&e, 0, sizeof e);
            e.xclient.type = ClientMessage;
            e.xclient.window = h->hwnd;
            e.xclient.message_type = XInternAtom(h->d, "_SWF_PostMessageAtom", False);
            e.xclient.format = 32;
            e.xclient.data.l[0] = h->hwnd;
            e.xclient.data.l[1] = WM_HOTKEY;
            e.xclient.data.l[2] = h->id;
            e.xclient.data.l[3] = h->lparam;
            XSendEvent(h->d, h->hwnd, False, NoEventMask, &e);
            XFlush(h->d);
        }
        poll(&p, 1, 100);
    }
    XCloseDisplay(h->d);
    return NULL;
}

int RegisterHotKey(int hwnd, int id, int fsModifiers, int vk)
{
    /* MOD_ALT, MOD_CONTROL, MOD_SHIFT, MOD_WIN; Caps Lock and Num Lock don't matter */
    unsigned int mods = (fsModifiers & 1 ? Mod1Mask : 0) | (fsModifiers & 2 ? ControlMask : 0)
        | (fsModifiers & 4 ? ShiftMask : 0) | (fsModifiers & 8 ? Mod4Mask : 0);
    unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    struct hotkey *h = NULL;
    XErrorHandler old;
    Display *d;
    KeyCode k;
    int i;
    for (i = 0; i < 16; i++)
        if (!hotkeys[i].d && !h)
            h = &hotkeys[i];
    if (!h || !(d = XOpenDisplay(NULL)))
        return 0;
    k = XKeysymToKeycode(d, keysym(vk));
    failed = !k;
    old = XSetErrorHandler(quiet);
    for (i = 0; i < 4 && k; i++)
        XGrabKey(d, k, mods | locks[i], DefaultRootWindow(d), False, GrabModeAsync, GrabModeAsync);
    XSync(d, False);
    XSetErrorHandler(old);
    if (failed) {
        XCloseDisplay(d);
        return 0;
    }
    h->d = d;
    h->hwnd = hwnd;
    h->id = id;
    h->lparam = vk << 16 | fsModifiers;
    h->stop = 0;
    pthread_create(&h->thread, NULL, listen_keys, h);
    return 1;
}

int UnregisterHotKey(int hwnd, int id)
{
    int i;
    for (i = 0; i < 16; i++)
        if (hotkeys[i].d && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i].stop = 1;
            pthread_join(hotkeys[i].thread, NULL);
            hotkeys[i].d = NULL;
            return 1;
        }
    return 0;
}

static Window find(Display *d, Window w, const char *title)
{
    Window root, parent, *children, found = 0;
    unsigned int i, n;
    char *name = NULL;
    if (XFetchName(d, w, &name) && name) {
        if (!strcmp(name, title))
            found = w;
        XFree(name);
    }
    if (!found && XQueryTree(d, w, &root, &parent, &children, &n)) {
        for (i = 0; i < n && !found; i++)
            found = find(d, children[i], title);
        if (children)
            XFree(children);
    }
    return found;
}

/* The window with that title; the class name, which the program leaves empty, is not looked at. */
int FindWindowA(const char *lpClassName, const char *lpWindowName)
{
    return display() && lpWindowName ? (int)find(ui, DefaultRootWindow(ui), lpWindowName) : 0;
}

int ShowWindowAsync(int hWnd, int nCmdShow)
{
    if (nCmdShow)
        XMapRaised(display(), hWnd);
    else
        XUnmapWindow(display(), hWnd);
    XFlush(ui);
    return 1;
}

int SetForegroundWindow(int hwnd)
{
    XErrorHandler old = XSetErrorHandler(quiet);
    failed = 0;
    XRaiseWindow(display(), hwnd);
    XSetInputFocus(ui, hwnd, RevertToParent, CurrentTime);
    XSync(ui, False);
    XSetErrorHandler(old);
    return !failed;
}

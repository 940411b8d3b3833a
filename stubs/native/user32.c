/* Stand-in for the user32.dll functions that the app's MainForm calls (built into libuser32.so).
   GetSystemMetrics and SetWindowPos answer as Windows does on success. RegisterHotKey grabs its
   key on the X server's root window; a thread with its own display connection hands each press
   to the window as WM_HOTKEY, posted the way Mono's Windows Forms takes a message from outside:
   a ClientMessage of the atom _SWF_PostMessageAtom holding {hwnd, message, wParam, lParam}. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>

int GetSystemMetrics(int index)
{
    /* SM_CYFRAME and SM_CXPADDEDBORDER at 96 DPI */
    return index == 33 || index == 92 ? 4 : 0;
}

enum { WM_HOTKEY = 0x0312, MAXKEYS = 32 };
static struct { intptr_t hwnd; int id; unsigned mods, vk, state; KeyCode code; } keys[MAXKEYS];
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Atom post_atom;
static int grab_failed;

/* A hotkey fires whatever the Caps Lock and Num Lock states are, so each is grabbed with all four. */
static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void deliver(XKeyEvent *k)
{
    unsigned state = k->state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
    for (int i = 0; i < MAXKEYS; i++)
        if (keys[i].hwnd && keys[i].code == k->keycode && keys[i].state == state) {
            XEvent e = { 0 };
            e.xclient.type = ClientMessage;
            e.xclient.window = (Window)keys[i].hwnd;
            e.xclient.message_type = post_atom;
            e.xclient.format = 32;
            e.xclient.data.l[0] = keys[i].hwnd;
            e.xclient.data.l[1] = WM_HOTKEY;
            e.xclient.data.l[2] = keys[i].id;
            e.xclient.data.l[3] = (long)(keys[i].vk << 16 | (keys[i].mods & 0xF));
            XSendEvent(dpy, e.xclient.window, False, NoEventMask, &e);
        }
    XFlush(dpy);
}

/* Polls rather than blocks, as a press may already sit in Xlib's queue after another thread's XSync. */
static void *reader(void *unused)
{
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        poll(&p, 1, 200);
        pthread_mutex_lock(&mu);
        while (XPending(dpy)) {
            XEvent e;
            XNextEvent(dpy, &e);
            if (e.type == KeyPress) deliver(&e.xkey);
        }
        pthread_mutex_unlock(&mu);
    }
    return NULL;
}

static int on_error(Display *d, XErrorEvent *e)
{
    grab_failed = 1;
    return 0;
}

static void grab(int i, int on)
{
    for (int l = 0; l < 4; l++)
        if (on) XGrabKey(dpy, keys[i].code, keys[i].state | locks[l], DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, keys[i].code, keys[i].state | locks[l], DefaultRootWindow(dpy));
}

int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk)
{
    int ok = 0, i;
    pthread_t t;
    if (vk < 0x70 || vk > 0x87) return 0; /* VK_F1 to VK_F24 */
    pthread_mutex_lock(&mu);
    if (!dpy && (dpy = XOpenDisplay(NULL))) {
        post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
        if (pthread_create(&t, NULL, reader, NULL) == 0) pthread_detach(t);
    }
    for (i = 0; i < MAXKEYS && keys[i].hwnd; i++);
    if (dpy && i < MAXKEYS && (keys[i].code = XKeysymToKeycode(dpy, XK_F1 + (vk - 0x70)))) {
        /* MOD_ALT, MOD_CONTROL, MOD_SHIFT, MOD_WIN */
        keys[i].state = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
        keys[i].mods = mods;
        keys[i].vk = vk;
        keys[i].id = id;
        /* a key that another client holds fails with BadAccess */
        XSync(dpy, False);
        int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
        grab_failed = 0;
        grab(i, 1);
        XSync(dpy, False);
        XSetErrorHandler(old);
        if (!grab_failed) { keys[i].hwnd = hwnd; ok = 1; }
        else grab(i, 0), XFlush(dpy);
    }
    pthread_mutex_unlock(&mu);
    return ok;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAXKEYS; i++)
        if (keys[i].hwnd == hwnd && keys[i].id == id) {
            grab(i, 0);
            XFlush(dpy);
            keys[i].hwnd = 0;
            ok = 1;
        }
    pthread_mutex_unlock(&mu);
    return ok;
}

int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, unsigned flags) { return 1; }

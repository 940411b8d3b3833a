/* Stand-in for user32.dll's low-level input hooks: SetWindowsHookEx (WH_KEYBOARD_LL,
   WH_MOUSE_LL), CallNextHookEx, UnhookWindowsHookEx. A thread reads the X server's key and
   button events through the RECORD extension and calls the hook procedures with a
   KBDLLHOOKSTRUCT or MSLLHOOKSTRUCT, as Windows does, though not on the installing thread. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xproto.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <pthread.h>
#include <stdint.h>

typedef intptr_t (*HOOKPROC)(int code, uintptr_t w, intptr_t l);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { int32_t x, y; uint32_t mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, MAXHOOKS = 16 };
static struct { int id; HOOKPROC proc; } hooks[MAXHOOKS];
/* held while the procedures run, so none is called once UnhookWindowsHookEx has returned */
static pthread_mutex_t mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Display *ctl, *data;
static XRecordContext ctx;
static int alt_down;

/* keysym -> vk code; ext marks the keys Windows flags as extended (LLKHF_EXTENDED) */
static const struct { unsigned ks; unsigned char vk, ext; } keymap[] = {
    {XK_BackSpace, 0x08}, {XK_Tab, 0x09}, {XK_Return, 0x0D}, {XK_Pause, 0x13}, {XK_Caps_Lock, 0x14},
    {XK_Escape, 0x1B}, {XK_Prior, 0x21, 1}, {XK_Next, 0x22, 1}, {XK_End, 0x23, 1}, {XK_Home, 0x24, 1},
    {XK_Left, 0x25, 1}, {XK_Up, 0x26, 1}, {XK_Right, 0x27, 1}, {XK_Down, 0x28, 1}, {XK_Print, 0x2C, 1},
    {XK_Insert, 0x2D, 1}, {XK_Delete, 0x2E, 1}, {XK_Super_L, 0x5B, 1}, {XK_Super_R, 0x5C, 1},
    {XK_Menu, 0x5D, 1}, {XK_KP_Multiply, 0x6A}, {XK_KP_Add, 0x6B}, {XK_KP_Subtract, 0x6D},
    {XK_KP_Decimal, 0x6E}, {XK_KP_Delete, 0x2E}, {XK_KP_Divide, 0x6F, 1}, {XK_KP_Enter, 0x0D, 1},
    {XK_KP_Home, 0x24}, {XK_KP_Left, 0x25}, {XK_KP_Up, 0x26}, {XK_KP_Right, 0x27}, {XK_KP_Down, 0x28},
    {XK_KP_Prior, 0x21}, {XK_KP_Next, 0x22}, {XK_KP_End, 0x23}, {XK_KP_Begin, 0x0C}, {XK_KP_Insert, 0x2D},
    {XK_Num_Lock, 0x90, 1}, {XK_Scroll_Lock, 0x91}, {XK_Shift_L, 0xA0}, {XK_Shift_R, 0xA1},
    {XK_Control_L, 0xA2}, {XK_Control_R, 0xA3, 1}, {XK_Alt_L, 0xA4}, {XK_Alt_R, 0xA5, 1},
    {XK_ISO_Level3_Shift, 0xA5, 1}, {XK_semicolon, 0xBA}, {XK_equal, 0xBB}, {XK_comma, 0xBC},
    {XK_minus, 0xBD}, {XK_period, 0xBE}, {XK_slash, 0xBF}, {XK_grave, 0xC0}, {XK_bracketleft, 0xDB},
    {XK_backslash, 0xDC}, {XK_bracketright, 0xDD}, {XK_apostrophe, 0xDE}, {XK_less, 0xE2},
};

static unsigned vk_of(KeySym ks, unsigned *ext)
{
    *ext = 0;
    if (ks >= XK_a && ks <= XK_z) return ks - XK_a + 'A';
    if ((ks >= XK_A && ks <= XK_Z) || (ks >= XK_0 && ks <= XK_9) || ks == XK_space) return ks;
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + (ks - XK_F1);
    if (ks >= XK_KP_0 && ks <= XK_KP_9) return 0x60 + (ks - XK_KP_0);
    for (unsigned i = 0; i < sizeof keymap / sizeof *keymap; i++)
        if (keymap[i].ks == ks) { *ext = keymap[i].ext; return keymap[i].vk; }
    return 0;
}

struct call { int id; uintptr_t msg; void *s; };

static void *dispatch(void *arg)
{
    struct call *c = arg;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAXHOOKS; i++)
        if (hooks[i].proc && hooks[i].id == c->id) hooks[i].proc(0 /* HC_ACTION */, c->msg, (intptr_t)c->s);
    pthread_mutex_unlock(&mu);
    return NULL;
}

/* Mono attaches a native thread on its first call into a managed delegate and waits for it at
   exit, so the procedures run on a short-lived thread each time and the reader never calls in. */
static void call_hooks(int id, uintptr_t msg, void *s)
{
    struct call c = { id, msg, s };
    pthread_t t;
    if (pthread_create(&t, NULL, dispatch, &c) == 0) pthread_join(t, NULL);
}

static void on_event(XPointer unused, XRecordInterceptData *d)
{
    xEvent *e = (xEvent *)d->data;
    if (d->category == XRecordFromServer) {
        int type = e->u.u.type & 0x7f, det = e->u.u.detail, up = type == KeyRelease || type == ButtonRelease;
        uint32_t time = e->u.keyButtonPointer.time;
        if (type == KeyPress || type == KeyRelease) {
            unsigned ext;
            KBDLLHOOKSTRUCT k = { vk_of(XkbKeycodeToKeysym(ctl, det, 0, 0), &ext), det - 8, 0, time, 0 };
            if (k.vkCode == 0xA4 || k.vkCode == 0xA5) alt_down = !up;
            k.flags = ext | (alt_down ? 0x20 : 0) | (up ? 0x80 : 0); /* LLKHF_ALTDOWN, LLKHF_UP */
            /* WM_KEYDOWN/WM_KEYUP, or WM_SYSKEYDOWN/WM_SYSKEYUP while Alt is held */
            if (k.vkCode) call_hooks(WH_KEYBOARD_LL, (alt_down ? 0x104 : 0x100) + up, &k);
        } else {
            /* X buttons 1 left, 2 middle, 3 right, 4/5 wheel up/down, 8/9 back/forward */
            static const uint16_t down_msg[] = { 0, 0x201, 0x207, 0x204, 0x20A, 0x20A, 0, 0, 0x20B, 0x20B };
            MSLLHOOKSTRUCT m = { e->u.keyButtonPointer.rootX, e->u.keyButtonPointer.rootY, 0, 0, time, 0 };
            int wheel = det == 4 || det == 5;
            if (det < 10 && down_msg[det] && !(wheel && up)) {
                if (wheel) m.mouseData = (uint32_t)((det == 4 ? 120 : -120) * 65536);
                else if (det >= 8) m.mouseData = (uint32_t)(det - 7) << 16; /* XBUTTON1, XBUTTON2 */
                call_hooks(WH_MOUSE_LL, down_msg[det] + (wheel ? 0 : up), &m);
            }
        }
    }
    XRecordFreeData(d);
}

static void *record_loop(void *unused)
{
    XRecordEnableContext(data, ctx, on_event, NULL);
    return NULL;
}

static int start(void)
{
    XRecordClientSpec all = XRecordAllClients;
    XRecordRange *r;
    pthread_t t;
    Display *d;
    if (!(ctl = ctl ? ctl : XOpenDisplay(NULL)) || !(d = XOpenDisplay(NULL)) || !(r = XRecordAllocRange())) return 0;
    r->device_events.first = KeyPress;
    r->device_events.last = ButtonRelease;
    ctx = XRecordCreateContext(ctl, 0, &all, 1, &r, 1);
    XFree(r);
    XSync(ctl, False);
    data = d;
    if (!ctx || pthread_create(&t, NULL, record_loop, NULL)) { data = NULL; return 0; }
    return pthread_detach(t) == 0;
}

void *SetWindowsHookEx(int id, HOOKPROC proc, void *mod, uint32_t thread)
{
    void *h = NULL;
    pthread_mutex_lock(&mu);
    if ((id == WH_KEYBOARD_LL || id == WH_MOUSE_LL) && proc && (data || start()))
        for (int i = 0; i < MAXHOOKS && !h; i++)
            if (!hooks[i].proc) { hooks[i].id = id; hooks[i].proc = proc; h = (void *)(intptr_t)(i + 1); }
    pthread_mutex_unlock(&mu);
    return h;
}

/* The reader calls every hook of the type in turn, so there is no next one to call here. */
intptr_t CallNextHookEx(void *hook, int code, uintptr_t w, intptr_t l)
{
    return 0;
}

int UnhookWindowsHookEx(void *hook)
{
    intptr_t i = (intptr_t)hook - 1;
    int ok;
    pthread_mutex_lock(&mu);
    if ((ok = i >= 0 && i < MAXHOOKS && hooks[i].proc)) hooks[i].proc = NULL;
    pthread_mutex_unlock(&mu);
    return ok;
}

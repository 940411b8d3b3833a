/* Stand-in for the desktop's window manager under Xvfb: carries out the EWMH requests that Mono's
   Windows Forms sends for maximize, minimize and restore, so that window states work there.
   Mono reads _NET_WM_STATE as 32-bit items although Xlib hands out longs, so on 64-bit it sees
   only the first half of the list: each atom is set twice. Prints "ready" once it listens. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdio.h>

#define MAXWIN 64
static struct { Window w; int x, y; unsigned cx, cy; } saved[MAXWIN];

static void set_state(Display *d, Window w, Atom st, Atom a, Atom b)
{
    Atom v[4] = { a, b, a, b };
    XChangeProperty(d, w, st, XA_ATOM, 32, PropModeReplace, (unsigned char *)v, a ? 4 : 0);
}

int main(void)
{
    Display *d = XOpenDisplay(NULL);
    if (!d) return 1;
    Window root = DefaultRootWindow(d);
    Atom st = XInternAtom(d, "_NET_WM_STATE", False), change = XInternAtom(d, "WM_CHANGE_STATE", False);
    Atom mh = XInternAtom(d, "_NET_WM_STATE_MAXIMIZED_HORZ", False);
    Atom mv = XInternAtom(d, "_NET_WM_STATE_MAXIMIZED_VERT", False);
    Atom hidden = XInternAtom(d, "_NET_WM_STATE_HIDDEN", False);
    Atom active = XInternAtom(d, "_NET_ACTIVE_WINDOW", False);
    XSelectInput(d, root, SubstructureNotifyMask);
    XSync(d, False);
    puts("ready");
    fflush(stdout);
    for (XEvent e;;)
    {
        XNextEvent(d, &e);
        if (e.type != ClientMessage) continue;
        Window w = e.xclient.window;
        if (e.xclient.message_type == change && e.xclient.data.l[0] == IconicState)
        {
            set_state(d, w, st, hidden, hidden);
            XUnmapWindow(d, w);
        }
        else if (e.xclient.message_type == active)
        {
            /* activating a minimized window shows it again */
            Atom type, *v = NULL; int fmt; unsigned long n, rest;
            if (XGetWindowProperty(d, w, st, 0, 1, False, XA_ATOM, &type, &fmt, &n, &rest, (unsigned char **)&v) == Success && v)
            {
                if (n && v[0] == hidden) { set_state(d, w, st, 0, 0); XMapWindow(d, w); }
                XFree(v);
            }
        }
        else if (e.xclient.message_type == st && ((Atom)e.xclient.data.l[1] == mh || (Atom)e.xclient.data.l[1] == mv))
        {
            int i = 0, free_slot = -1;
            for (; i < MAXWIN && saved[i].w != w; i++)
                if (!saved[i].w && free_slot < 0) free_slot = i;
            if (i == MAXWIN) { if (free_slot < 0) continue; i = free_slot; }
            /* remove, or toggle when maximized: back to the saved size */
            if (e.xclient.data.l[0] == 0 || (e.xclient.data.l[0] == 2 && saved[i].w))
            {
                set_state(d, w, st, 0, 0);
                if (saved[i].w) XMoveResizeWindow(d, w, saved[i].x, saved[i].y, saved[i].cx, saved[i].cy);
                saved[i].w = 0;
                continue;
            }
            if (!saved[i].w)
            {
                Window r; unsigned bw, depth;
                XGetGeometry(d, w, &r, &saved[i].x, &saved[i].y, &saved[i].cx, &saved[i].cy, &bw, &depth);
                saved[i].w = w;
            }
            set_state(d, w, st, mv, mh);
            XMoveResizeWindow(d, w, 0, 0, DisplayWidth(d, DefaultScreen(d)), DisplayHeight(d, DefaultScreen(d)));
        }
    }
}

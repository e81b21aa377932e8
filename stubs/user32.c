/*
 * Stand-in for user32.dll: the window functions the program calls, done through Xlib on the
 * display Mono uses (DISPLAY). A window handle here is an X window id. Windows-only parts that
 * X11 has no counterpart for (edit-control messages, the message filter between privilege
 * levels) are answered without effect.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "wide.h"

static Display *dpy;
static int failed;

static int on_error(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }

/* Opens our own connection once; X errors of our calls (a window that is gone) are caught, not fatal. */
static Display *display(void) {
	if (!dpy) dpy = XOpenDisplay(NULL);
	return dpy;
}

typedef int (*handler_t)(Display *, XErrorEvent *);
static handler_t begin(void) { failed = 0; return XSetErrorHandler(on_error); }
static void end(handler_t old) { XSync(dpy, False); XSetErrorHandler(old); }

/* Whether the window's _NET_WM_NAME, else its WM_NAME, equals title. */
static int named(Window w, const char *title) {
	Atom type; int fmt; unsigned long n, left; unsigned char *v = NULL;
	int same = 0;
	if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False,
			XInternAtom(dpy, "UTF8_STRING", False), &type, &fmt, &n, &left, &v) == Success && v) {
		same = strcmp((char *)v, title) == 0;
		XFree(v);
		return same;
	}
	char *name = NULL;
	if (XFetchName(dpy, w, &name) && name) { same = strcmp(name, title) == 0; XFree(name); }
	return same;
}

/* Depth-first search under w for a window named title. */
static Window find(Window w, const char *title) {
	if (named(w, title)) return w;
	Window root, parent, *kids = NULL, hit = 0;
	unsigned int n = 0;
	if (!XQueryTree(dpy, w, &root, &parent, &kids, &n)) return 0;
	for (unsigned int i = 0; i < n && !hit; i++) hit = find(kids[i], title);
	if (kids) XFree(kids);
	return hit;
}

/* The class name means nothing under X11, so only the title is matched; 0 when none. */
intptr_t FindWindowW(const uint16_t *cls, const uint16_t *title) {
	(void)cls;
	if (!title || !display()) return 0;
	char *t = u16to8(title);
	handler_t old = begin();
	Window w = find(DefaultRootWindow(dpy), t);
	end(old);
	free(t);
	return (intptr_t)w;
}

/* 0 (SW_HIDE) unmaps; 5 (SW_SHOW) and 9 (SW_RESTORE) map and raise. Returns whether it was visible. */
int ShowWindow(intptr_t h, int cmd) {
	if (!display()) return 0;
	XWindowAttributes a;
	handler_t old = begin();
	int was = XGetWindowAttributes(dpy, (Window)h, &a) && a.map_state == IsViewable;
	if (cmd == 0) XUnmapWindow(dpy, (Window)h);
	else if (cmd == 5 || cmd == 9) XMapRaised(dpy, (Window)h);
	end(old);
	return was;
}

/* Raises the window and gives it the input focus; FALSE for a window that doesn't exist. */
int SetForegroundWindow(intptr_t h) {
	if (!display()) return 0;
	XWindowAttributes a;
	handler_t old = begin();
	int ok = XGetWindowAttributes(dpy, (Window)h, &a) && !failed;
	if (ok) {
		XRaiseWindow(dpy, (Window)h);
		if (a.map_state == IsViewable) XSetInputFocus(dpy, (Window)h, RevertToParent, CurrentTime);
	}
	end(old);
	return ok && !failed;
}

/* Mono's X11 windows have no Windows edit control behind them (EM_SETCUEBANNER has no target). */
intptr_t SendMessageW(intptr_t h, int msg, intptr_t w, const uint16_t *l) { (void)h; (void)msg; (void)w; (void)l; return 0; }

/* X11 has no message filter between privilege levels. */
int ChangeWindowMessageFilter(uint32_t msg, uint32_t flag) { (void)msg; (void)flag; return 1; }

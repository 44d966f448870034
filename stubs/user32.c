/* Stand-in for Windows' user32.dll and gdi32.dll, so that src/NativeMethods.cs runs under Mono on
 * X11. It holds only the calls NativeMethods declares. Mono finds it as libuser32.so for
 * "user32.dll"; stubs/start maps "gdi32.dll" to it too. A window handle is an X window id; a DC
 * only remembers the object selected into it. UpdateLayeredWindow accepts the call and succeeds
 * without drawing. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef int BOOL;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { void *selected; } DC;

extern int GdipDisposeImage(void *image);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static XErrorHandler previous_handler;
static int x_failed;
static char default_bitmap; /* what a new DC holds, like Windows' 1x1 stock bitmap */
static Window moved_child, moved_top; /* the last SetParent: its handle and the window it moved */

static int record_error(Display *d, XErrorEvent *e) { (void)d; (void)e; x_failed = 1; return 0; }

/* Each call runs on this library's own connection, with an X error recorded instead of ending
 * the process; the previous handler is put back afterwards. */
static Display *begin(void) {
    pthread_mutex_lock(&lock);
    if (!display) display = XOpenDisplay(NULL);
    x_failed = 0;
    previous_handler = XSetErrorHandler(record_error);
    return display;
}

static BOOL end(BOOL ok) {
    if (display) XSync(display, False);
    XSetErrorHandler(previous_handler);
    ok = ok && display && !x_failed;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Mono's Form.Handle is the client window inside the form's own top-level window: moving and
 * reparenting act on that top-level window, the one whose parent is the root (or, once SetParent
 * has moved it, the one it moved). */
static Window top_level(Display *d, Window w) {
    Window root, parent, *children;
    unsigned int count;
    if (w == moved_child) return moved_top;
    while (XQueryTree(d, w, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root || parent == 0) break;
        w = parent;
    }
    return w;
}

BOOL SetProcessDPIAware(void) { return 1; }

BOOL IsWindow(uintptr_t hwnd) {
    XWindowAttributes a;
    Display *d = begin();
    return end(d && hwnd && XGetWindowAttributes(d, (Window)hwnd, &a));
}

BOOL GetClientRect(uintptr_t hwnd, RECT *rect) {
    XWindowAttributes a;
    Display *d = begin();
    BOOL ok = d && hwnd && XGetWindowAttributes(d, (Window)hwnd, &a);
    if (!end(ok)) return 0;
    rect->left = rect->top = 0;
    rect->right = a.width;
    rect->bottom = a.height;
    return 1;
}

uintptr_t SetParent(uintptr_t child, uintptr_t parent) {
    Window root, old = 0, *children;
    unsigned int count;
    Display *d = begin();
    if (d && child && parent) {
        Window top = top_level(d, (Window)child);
        if (XQueryTree(d, top, &root, &old, &children, &count) && children) XFree(children);
        XReparentWindow(d, top, (Window)parent, 0, 0);
        moved_child = (Window)child;
        moved_top = top;
    }
    return end(old != 0) ? old : 0;
}

BOOL MoveWindow(uintptr_t hwnd, int x, int y, int width, int height, BOOL repaint) {
    (void)repaint;
    Display *d = begin();
    if (d && hwnd && width > 0 && height > 0) {
        XMoveResizeWindow(d, top_level(d, (Window)hwnd), x, y, (unsigned)width, (unsigned)height);
    }
    return end(d && hwnd && width > 0 && height > 0);
}

short GetAsyncKeyState(int key) {
    Window root, child;
    int rx, ry, wx, wy;
    unsigned int mask = 0, wanted = key == 1 ? Button1Mask : key == 2 ? Button3Mask : key == 4 ? Button2Mask : 0;
    Display *d = begin();
    BOOL ok = d && XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
    return end(ok) && (mask & wanted) ? (short)0x8000 : 0;
}

void *GetDC(uintptr_t hwnd) {
    (void)hwnd;
    DC *dc = calloc(1, sizeof *dc);
    if (dc) dc->selected = &default_bitmap;
    return dc;
}

int ReleaseDC(uintptr_t hwnd, void *dc) { (void)hwnd; free(dc); return dc != NULL; }

void *CreateCompatibleDC(void *dc) { (void)dc; return GetDC(0); }

BOOL DeleteDC(void *dc) { free(dc); return dc != NULL; }

void *SelectObject(void *dc, void *object) {
    if (!dc || !object) return NULL;
    void *old = ((DC *)dc)->selected;
    ((DC *)dc)->selected = object;
    return old;
}

/* Under Mono, Bitmap.GetHbitmap hands out a GDI+ bitmap clone: deleting it frees that clone. */
BOOL DeleteObject(void *object) {
    if (!object || object == &default_bitmap) return 0;
    return GdipDisposeImage(object) == 0;
}

BOOL UpdateLayeredWindow(uintptr_t hwnd, void *dst_dc, void *dst, void *size, void *src_dc, void *src, int key, void *blend, int flags) {
    (void)hwnd; (void)dst_dc; (void)dst; (void)size; (void)src_dc; (void)src; (void)key; (void)blend; (void)flags;
    return 1;
}

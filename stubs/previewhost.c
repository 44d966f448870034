/* Stand-in for the preview pane of Windows' Screen Saver dialog: opens a window (320x240, or the
 * WIDTHxHEIGHT given as its first argument), prints the window id, starts the program through
 * stubs/start with "/p <window id>", and ends when the window is closed (a close request or the
 * Escape key) or destroyed. On closing it first moves the embedded preview out, unmapped, since
 * Mono cannot outlive its window being destroyed by another client: the preview then finds the
 * host gone (IsWindow) and closes itself. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv) {
    unsigned int width = 320, height = 240;
    char exe[PATH_MAX], start[PATH_MAX + 16], id[32];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    Display *d = XOpenDisplay(NULL);
    if (n <= 0 || !d) { fprintf(stderr, "previewhost: no display\n"); return 1; }
    exe[n] = 0;
    if (argc > 1) sscanf(argv[1], "%ux%u", &width, &height);
    Window w = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, width, height, 0, 0, 0x202020);
    Atom close_request = XInternAtom(d, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(d, w, &close_request, 1);
    XStoreName(d, w, "Screen Saver preview");
    XSelectInput(d, w, StructureNotifyMask | KeyPressMask);
    XMapWindow(d, w);
    XSync(d, False);
    snprintf(id, sizeof id, "%lu", (unsigned long)w);
    snprintf(start, sizeof start, "%s/../start", dirname(exe));
    printf("%s\n", id);
    fflush(stdout);
    if (fork() == 0) {
        execl(start, start, "/p", id, (char *)NULL);
        _exit(127);
    }
    for (;;) {
        XEvent e;
        XNextEvent(d, &e);
        if (e.type == DestroyNotify && e.xdestroywindow.window == w) break;
        if ((e.type == ClientMessage && (Atom)e.xclient.data.l[0] == close_request)
            || (e.type == KeyPress && XLookupKeysym(&e.xkey, 0) == XK_Escape)) {
            Window root, parent, *children;
            unsigned int count, i;
            if (XQueryTree(d, w, &root, &parent, &children, &count)) {
                for (i = 0; i < count; i++) {
                    XUnmapWindow(d, children[i]);
                    XReparentWindow(d, children[i], root, 0, 0);
                }
                if (children) XFree(children);
            }
            XDestroyWindow(d, w);
            break;
        }
    }
    XCloseDisplay(d);
    return 0;
}

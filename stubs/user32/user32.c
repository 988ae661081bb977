/*
 * Stand-in for the user32 calls the program makes, for Mono on Linux, which loads this file as
 * libuser32.so from beside the program. A Mono window handle is an X11 window: GetWindowRect asks
 * the X server where that window lies on the screen. This host has no global hotkeys, so
 * RegisterHotKey only answers that it took the key.
 */
#include <X11/Xlib.h>

typedef struct { int left, top, right, bottom; } RECT;

int GetWindowRect(unsigned long window, RECT *rect) {
    static Display *display;
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!display && !(display = XOpenDisplay(0))) return 0;
    if (!XGetWindowAttributes(display, window, &attributes)) return 0;
    XTranslateCoordinates(display, window, attributes.root, 0, 0, &x, &y, &child);
    rect->left = x; rect->top = y;
    rect->right = x + attributes.width; rect->bottom = y + attributes.height;
    return 1;
}

int RegisterHotKey(unsigned long window, int id, unsigned modifiers, unsigned key) { return 1; }

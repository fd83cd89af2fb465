/*
 * Stand-in for Windows' user32.dll and gdi32.dll on X11, for the calls the library makes:
 * GetDC, ReleaseDC, PrintWindow, GetPixel, EnumChildWindows, GetClassName, GetWindowInfo and
 * SetWindowPos. A window handle is an X window id of the display in DISPLAY, 0 being the screen
 * (the root window). A device context is a libgdiplus graphics on a snapshot of the window, so
 * that System.Drawing's Graphics.FromHdc sees the window's size.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef void *HWND;
typedef void *HDC;

/* The libgdiplus calls used here. */
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
extern int GdipCloneImage(void *image, void **clone);
extern int GdipDisposeImage(void *image);
extern int GdipGetImageGraphicsContext(void *image, void **graphics);
extern int GdipCreateFromHDC(void *hdc, void **graphics);
extern int GdipDrawImageI(void *graphics, void *image, int x, int y);
extern int GdipDeleteGraphics(void *graphics);
extern int GdipBitmapGetPixel(void *bitmap, int x, int y, uint32_t *argb);

#define PixelFormat32bppARGB 0x26200A
#define CLR_INVALID 0xFFFFFFFF
#define WS_CHILD 0x40000000u
#define WS_VISIBLE 0x10000000u
#define WS_EX_TOPMOST 0x00000008u
#define SWP_NOSIZE 0x0001u
#define SWP_NOMOVE 0x0002u
#define SWP_NOZORDER 0x0004u
#define HWND_TOP ((intptr_t)0)
#define HWND_BOTTOM ((intptr_t)1)
#define HWND_TOPMOST ((intptr_t)-1)
#define HWND_NOTOPMOST ((intptr_t)-2)

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct {
    uint32_t cbSize;
    RECT rcWindow;
    RECT rcClient;
    uint32_t dwStyle, dwExStyle, dwWindowStatus, cxWindowBorders, cyWindowBorders;
    uint16_t atomWindowType, wCreatorVersion;
} WINDOWINFO;

typedef int (*WNDENUMPROC)(HWND, intptr_t);

/* A device context handed out by GetDC: the graphics is the HDC, the bitmap its snapshot. */
typedef struct dc { void *graphics, *bitmap; struct dc *next; } dc;

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Display *display;
static dc *dcs;
static int x_error;

static int on_error(Display *d, XErrorEvent *e) { (void)d; (void)e; x_error = 1; return 0; }

/* Takes the lock and the display, with X errors recorded instead of ending the process. */
static XErrorHandler begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display) display = XOpenDisplay(NULL);
    x_error = 0;
    return XSetErrorHandler(on_error);
}

static void end(XErrorHandler previous)
{
    if (display) XSync(display, False);
    XSetErrorHandler(previous);
    pthread_mutex_unlock(&lock);
}

static Window window_of(HWND hwnd) { return hwnd ? (Window)(uintptr_t)hwnd : DefaultRootWindow(display); }

/* An opaque 32-bit libgdiplus bitmap of what the window shows now, or NULL. */
static void *snapshot(Window w)
{
    XWindowAttributes attributes;
    if (!XGetWindowAttributes(display, w, &attributes) || x_error) return NULL;
    XImage *image = XGetImage(display, w, 0, 0, attributes.width, attributes.height, AllPlanes, ZPixmap);
    XSync(display, False);
    if (!image || x_error) { if (image) XDestroyImage(image); return NULL; }
    int width = attributes.width, height = attributes.height;
    uint32_t *pixels = malloc((size_t)width * height * 4);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            unsigned long p = XGetPixel(image, x, y);
            uint32_t r = (p & image->red_mask) * 255 / image->red_mask;
            uint32_t g = (p & image->green_mask) * 255 / image->green_mask;
            uint32_t b = (p & image->blue_mask) * 255 / image->blue_mask;
            pixels[y * width + x] = 0xFF000000u | r << 16 | g << 8 | b;
        }
    XDestroyImage(image);
    void *view = NULL, *bitmap = NULL;
    if (GdipCreateBitmapFromScan0(width, height, width * 4, PixelFormat32bppARGB, (unsigned char *)pixels, &view) == 0) {
        GdipCloneImage(view, &bitmap);
        GdipDisposeImage(view);
    }
    free(pixels);
    return bitmap;
}

HDC GetDC(HWND hwnd)
{
    XErrorHandler previous = begin();
    void *bitmap = display ? snapshot(window_of(hwnd)) : NULL, *graphics = NULL;
    if (bitmap && GdipGetImageGraphicsContext(bitmap, &graphics) == 0) {
        dc *entry = malloc(sizeof(dc));
        entry->graphics = graphics;
        entry->bitmap = bitmap;
        entry->next = dcs;
        dcs = entry;
    } else if (bitmap)
        GdipDisposeImage(bitmap);
    end(previous);
    return graphics;
}

int ReleaseDC(HWND hwnd, HDC hdc)
{
    (void)hwnd;
    int released = 0;
    pthread_mutex_lock(&lock);
    for (dc **entry = &dcs; *entry; entry = &(*entry)->next)
        if ((*entry)->graphics == hdc) {
            dc *found = *entry;
            *entry = found->next;
            GdipDeleteGraphics(found->graphics);
            GdipDisposeImage(found->bitmap);
            free(found);
            released = 1;
            break;
        }
    pthread_mutex_unlock(&lock);
    return released;
}

uint32_t GetPixel(HDC hdc, int x, int y)
{
    uint32_t colour = CLR_INVALID, argb;
    pthread_mutex_lock(&lock);
    for (dc *entry = dcs; entry; entry = entry->next)
        if (entry->graphics == hdc) {
            if (GdipBitmapGetPixel(entry->bitmap, x, y, &argb) == 0)
                colour = (argb & 0xFF) << 16 | (argb & 0xFF00) | (argb >> 16 & 0xFF);
            break;
        }
    pthread_mutex_unlock(&lock);
    return colour;
}

/* Draws the window as it is now into the device context hdcBlt. */
int PrintWindow(HWND hwnd, HDC hdcBlt, unsigned int flags)
{
    (void)flags;
    XErrorHandler previous = begin();
    void *bitmap = display ? snapshot(window_of(hwnd)) : NULL, *graphics = NULL;
    int printed = 0;
    if (bitmap) {
        if (GdipCreateFromHDC(hdcBlt, &graphics) == 0) {
            printed = GdipDrawImageI(graphics, bitmap, 0, 0) == 0;
            GdipDeleteGraphics(graphics);
        }
        GdipDisposeImage(bitmap);
    }
    end(previous);
    return printed;
}

/* Calls back for each child, topmost first, each followed by its own descendants when deep. */
static int enumerate(Window parent, WNDENUMPROC callback, intptr_t lParam, int deep)
{
    Window root, up, *children = NULL;
    unsigned int count = 0;
    int go_on = 1;
    if (!XQueryTree(display, parent, &root, &up, &children, &count)) return 1;
    for (int i = (int)count - 1; i >= 0 && go_on; i--) {
        go_on = callback((HWND)(uintptr_t)children[i], lParam);
        if (go_on && deep) go_on = enumerate(children[i], callback, lParam, deep);
    }
    if (children) XFree(children);
    return go_on;
}

int EnumChildWindows(HWND hWndParent, WNDENUMPROC lpEnumFunc, intptr_t lParam)
{
    XErrorHandler previous = begin();
    if (display) enumerate(window_of(hWndParent), lpEnumFunc, lParam, hWndParent != NULL);
    end(previous);
    return 1;
}

/* The X class hint's class, or empty where there is none. */
int GetClassName(HWND hWnd, char *lpClassName, int nMaxCount)
{
    XErrorHandler previous = begin();
    XClassHint hint = { NULL, NULL };
    int length = 0;
    if (nMaxCount > 0) {
        lpClassName[0] = 0;
        if (display && XGetClassHint(display, window_of(hWnd), &hint) && hint.res_class) {
            strncpy(lpClassName, hint.res_class, nMaxCount - 1);
            lpClassName[nMaxCount - 1] = 0;
            length = (int)strlen(lpClassName);
        }
    }
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    end(previous);
    return length;
}

static Atom atom(const char *name) { return XInternAtom(display, name, False); }

static int is_above(Window w)
{
    Atom type, *states = NULL, flag = atom("_NET_WM_STATE_ABOVE");
    int format, above = 0;
    unsigned long count = 0, after;
    if (XGetWindowProperty(display, w, atom("_NET_WM_STATE"), 0, 64, False, XA_ATOM, &type, &format, &count, &after,
            (unsigned char **)&states) == Success && states) {
        for (unsigned long i = 0; i < count; i++)
            if (states[i] == flag) above = 1;
        XFree(states);
    }
    return above;
}

/* The window's rectangle on the screen, its client area (the inside of its border), and style. */
int GetWindowInfo(HWND hwnd, WINDOWINFO *pwi)
{
    XErrorHandler previous = begin();
    XWindowAttributes attributes;
    Window w = display ? window_of(hwnd) : 0, child, root, parent, *children = NULL;
    unsigned int count;
    int x, y, found = 0;
    if (w && XGetWindowAttributes(display, w, &attributes) && !x_error
            && XTranslateCoordinates(display, w, attributes.root, 0, 0, &x, &y, &child)
            && XQueryTree(display, w, &root, &parent, &children, &count)) {
        int border = attributes.border_width;
        pwi->rcClient = (RECT){ x, y, x + attributes.width, y + attributes.height };
        pwi->rcWindow = (RECT){ x - border, y - border, x + attributes.width + border, y + attributes.height + border };
        pwi->dwStyle = (attributes.map_state == IsViewable ? WS_VISIBLE : 0) | (parent != root ? WS_CHILD : 0);
        pwi->dwExStyle = is_above(w) ? WS_EX_TOPMOST : 0;
        pwi->dwWindowStatus = 0;
        pwi->cxWindowBorders = pwi->cyWindowBorders = (uint32_t)border;
        pwi->atomWindowType = 0;
        pwi->wCreatorVersion = 0;
        found = 1;
    }
    if (children) XFree(children);
    end(previous);
    return found;
}

/* The top-level window (a child of the root) that holds w. */
static Window top_level(Window w)
{
    Window root, parent, *children = NULL;
    unsigned int count;
    while (XQueryTree(display, w, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root || parent == 0) break;
        w = parent;
    }
    return w;
}

/* Adds or removes _NET_WM_STATE_ABOVE on the window, and asks a window manager to do the same. */
static void set_above(Window w, int above)
{
    Atom state = atom("_NET_WM_STATE"), flag = atom("_NET_WM_STATE_ABOVE");
    if (above && !is_above(w))
        XChangeProperty(display, w, state, XA_ATOM, 32, PropModeAppend, (unsigned char *)&flag, 1);
    else if (!above)
        XDeleteProperty(display, w, state);
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.window = w;
    event.xclient.message_type = state;
    event.xclient.format = 32;
    event.xclient.data.l[0] = above ? 1 : 0;
    event.xclient.data.l[1] = (long)flag;
    XSendEvent(display, DefaultRootWindow(display), False, SubstructureRedirectMask | SubstructureNotifyMask, &event);
}

/* Moves, sizes and restacks the window's top-level window; it never takes the focus. */
int SetWindowPos(HWND hWnd, HWND hWndInsertAfter, int X, int Y, int cx, int cy, unsigned int uFlags)
{
    XErrorHandler previous = begin();
    if (!display || !hWnd) { end(previous); return 0; }
    Window w = top_level((Window)(uintptr_t)hWnd);
    intptr_t after = (intptr_t)hWndInsertAfter;
    if (!(uFlags & SWP_NOMOVE)) XMoveWindow(display, w, X, Y);
    if (!(uFlags & SWP_NOSIZE) && cx > 0 && cy > 0) XResizeWindow(display, w, (unsigned)cx, (unsigned)cy);
    if (!(uFlags & SWP_NOZORDER)) {
        if (after == HWND_TOPMOST || after == HWND_NOTOPMOST) set_above(w, after == HWND_TOPMOST);
        if (after == HWND_BOTTOM) XLowerWindow(display, w);
        else if (after != HWND_NOTOPMOST) XRaiseWindow(display, w);
    }
    end(previous);
    return !x_error;
}

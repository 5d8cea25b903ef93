/* Stand-in for user32.dll: GetDC, ReleaseDC and UpdateLayeredWindow. Under Mono a window handle
   is an X window and a selected bitmap a libgdiplus image. UpdateLayeredWindow puts the frame, at
   the given size, into an X child window of its own that covers the window and has the frame as
   its background, so the X server itself keeps it on screen whatever Mono paints beneath. There is
   no compositor under Xvfb: transparent pixels show black, and the blend's constant alpha is not
   applied. */
#include <stdint.h>
#include <stdlib.h>
#include "gpufile.h"

typedef struct _XDisplay Display;
typedef int (*error_handler)(Display *, void *);
extern Display *XOpenDisplay(const char *name);
extern int XDefaultScreen(Display *display);
extern int XDefaultDepth(Display *display, int screen);
extern unsigned long XCreateSimpleWindow(Display *display, unsigned long parent, int x, int y, unsigned int width,
    unsigned int height, unsigned int border_width, unsigned long border, unsigned long background);
extern int XMapWindow(Display *display, unsigned long window);
extern int XResizeWindow(Display *display, unsigned long window, unsigned int width, unsigned int height);
extern unsigned long XCreatePixmap(Display *display, unsigned long drawable, unsigned int width, unsigned int height, unsigned int depth);
extern int XFreePixmap(Display *display, unsigned long pixmap);
extern int XSetWindowBackgroundPixmap(Display *display, unsigned long window, unsigned long pixmap);
extern int XClearWindow(Display *display, unsigned long window);
extern int XSync(Display *display, int discard);
extern error_handler XSetErrorHandler(error_handler handler);
extern int GdipCreateFromXDrawable_linux(unsigned long drawable, Display *display, void **graphics);
extern int GdipSetCompositingMode(void *graphics, int mode);
extern int GdipDrawImageI(void *graphics, void *image, int x, int y);
extern int GdipDeleteGraphics(void *graphics);

#define CompositingModeSourceCopy 1
#define MAX_LAYERS 32

struct size { int32_t width, height; };

static Display *display;
static int x_failed;
static struct { unsigned long parent, child; } layers[MAX_LAYERS];
static int next_layer;

static int record_error(Display *failing, void *event) { (void)failing; (void)event; x_failed = 1; return 0; }

struct stub_dc *GetDC(void *window)
{
    (void)window;
    return calloc(1, sizeof(struct stub_dc));
}

int ReleaseDC(void *window, struct stub_dc *dc)
{
    (void)window;
    if (dc == NULL) return 0;
    free(dc);
    return 1;
}

static unsigned long layer_of(unsigned long parent, const struct size *size)
{
    int i;
    for (i = 0; i < MAX_LAYERS; i++)
        if (layers[i].parent == parent) {
            XResizeWindow(display, layers[i].child, (unsigned)size->width, (unsigned)size->height);
            return layers[i].child;
        }
    i = next_layer++ % MAX_LAYERS;
    layers[i].parent = parent;
    layers[i].child = XCreateSimpleWindow(display, parent, 0, 0, (unsigned)size->width, (unsigned)size->height, 0, 0, 0);
    XMapWindow(display, layers[i].child);
    return layers[i].child;
}

int UpdateLayeredWindow(void *window, struct stub_dc *destination_dc, void *destination, const struct size *size,
    struct stub_dc *source_dc, void *source, uint32_t key, void *blend, uint32_t flags)
{
    void *graphics = NULL;
    unsigned long child, pixmap;
    int drawn = 0;
    error_handler previous;
    (void)destination_dc; (void)destination; (void)source; (void)key; (void)blend; (void)flags;
    if (window == NULL || size == NULL || size->width <= 0 || size->height <= 0 || source_dc == NULL || source_dc->selected == NULL) return 0;
    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL) return 0;
    /* A window that is already gone fails the call instead of ending the process. */
    previous = XSetErrorHandler(record_error);
    x_failed = 0;
    child = layer_of((unsigned long)(uintptr_t)window, size);
    pixmap = XCreatePixmap(display, child, (unsigned)size->width, (unsigned)size->height,
        (unsigned)XDefaultDepth(display, XDefaultScreen(display)));
    XSync(display, 0);
    if (!x_failed && GdipCreateFromXDrawable_linux(pixmap, display, &graphics) == 0) {
        GdipSetCompositingMode(graphics, CompositingModeSourceCopy);
        drawn = GdipDrawImageI(graphics, source_dc->selected, 0, 0) == 0;
        GdipDeleteGraphics(graphics);
        XSetWindowBackgroundPixmap(display, child, pixmap);
        XClearWindow(display, child);
    }
    XFreePixmap(display, pixmap);
    XSync(display, 0);
    XSetErrorHandler(previous);
    return drawn && !x_failed;
}

/* Stand-in for user32.dll: GetDC, ReleaseDC and UpdateLayeredWindow. Under Mono a window handle
   is an X window and a selected bitmap a libgdiplus image, so UpdateLayeredWindow draws the frame
   onto the window through libgdiplus. There is no compositor under Xvfb: transparent pixels show
   black, and the constant alpha of the blend is not applied. */
#include <stdint.h>
#include <stdlib.h>
#include "gpufile.h"

typedef struct _XDisplay Display;
extern Display *XOpenDisplay(const char *name);
extern int XFlush(Display *display);
extern int GdipCreateFromXDrawable_linux(unsigned long drawable, Display *display, void **graphics);
extern int GdipSetCompositingMode(void *graphics, int mode);
extern int GdipDrawImageI(void *graphics, void *image, int x, int y);
extern int GdipDeleteGraphics(void *graphics);

#define CompositingModeSourceCopy 1

static Display *display;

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

int UpdateLayeredWindow(void *window, struct stub_dc *destination_dc, void *destination, void *size,
    struct stub_dc *source_dc, void *source, uint32_t key, void *blend, uint32_t flags)
{
    void *graphics = NULL;
    int drawn;
    (void)destination_dc; (void)destination; (void)size; (void)source; (void)key; (void)blend; (void)flags;
    if (window == NULL || source_dc == NULL || source_dc->selected == NULL) return 0;
    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL) return 0;
    if (GdipCreateFromXDrawable_linux((unsigned long)(uintptr_t)window, display, &graphics) != 0) return 0;
    GdipSetCompositingMode(graphics, CompositingModeSourceCopy);
    drawn = GdipDrawImageI(graphics, source_dc->selected, 0, 0) == 0;
    GdipDeleteGraphics(graphics);
    XFlush(display);
    return drawn;
}

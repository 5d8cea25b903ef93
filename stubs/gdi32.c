/* Stand-in for gdi32.dll: the D3DKMT adapter calls answering from the stand-in GPU file
   (gpufile.h), and the memory DC and bitmap calls AlphaWindow makes. Under Mono a bitmap handle
   from Bitmap.GetHbitmap is a libgdiplus image, which DeleteObject disposes. */
#include <stdint.h>
#include <stdlib.h>
#include "gpufile.h"

#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER ((int32_t)0xC000000D)
#define STATUS_NOT_SUPPORTED ((int32_t)0xC00000BB)
#define KMTQAITYPE_ADAPTERADDRESS 6
#define MAX_OPEN 64

extern int GdipDisposeImage(void *image);

struct open_from_luid { uint32_t luid_low; int32_t luid_high; uint32_t adapter; };
struct query_info { uint32_t adapter; int32_t type; void *data; uint32_t size; };
struct adapter_address { uint32_t bus, device, function; };
struct close_adapter { uint32_t adapter; };

/* An adapter handle is its slot here, plus one; the slot keeps the LUID it was opened with. */
static struct { int used; int32_t luid_high; uint32_t luid_low; } opened[MAX_OPEN];
static char stock_bitmap;

int32_t D3DKMTOpenAdapterFromLuid(struct open_from_luid *open)
{
    struct stub_gpu gpu;
    int slot;
    stub_gpu_read(&gpu);
    if (stub_gpu_find(&gpu, open->luid_high, open->luid_low) == NULL) return STATUS_INVALID_PARAMETER;
    for (slot = 0; slot < MAX_OPEN && opened[slot].used; slot++) {}
    if (slot == MAX_OPEN) return STATUS_INVALID_PARAMETER;
    opened[slot].used = 1;
    opened[slot].luid_high = open->luid_high;
    opened[slot].luid_low = open->luid_low;
    open->adapter = (uint32_t)slot + 1;
    return STATUS_SUCCESS;
}

int32_t D3DKMTQueryAdapterInfo(struct query_info *query)
{
    struct stub_gpu gpu;
    const struct stub_adapter *adapter;
    struct adapter_address *address = query->data;
    uint32_t slot = query->adapter - 1;
    if (slot >= MAX_OPEN || !opened[slot].used) return STATUS_INVALID_PARAMETER;
    if (query->type != KMTQAITYPE_ADAPTERADDRESS) return STATUS_NOT_SUPPORTED;
    if (address == NULL || query->size < sizeof(*address)) return STATUS_INVALID_PARAMETER;
    stub_gpu_read(&gpu);
    adapter = stub_gpu_find(&gpu, opened[slot].luid_high, opened[slot].luid_low);
    if (adapter == NULL) return STATUS_INVALID_PARAMETER;
    address->bus = adapter->bus;
    address->device = adapter->device;
    address->function = adapter->function;
    return STATUS_SUCCESS;
}

int32_t D3DKMTCloseAdapter(struct close_adapter *close)
{
    uint32_t slot = close->adapter - 1;
    if (slot >= MAX_OPEN || !opened[slot].used) return STATUS_INVALID_PARAMETER;
    opened[slot].used = 0;
    return STATUS_SUCCESS;
}

struct stub_dc *CreateCompatibleDC(struct stub_dc *dc)
{
    (void)dc;
    return calloc(1, sizeof(struct stub_dc));
}

void *SelectObject(struct stub_dc *dc, void *object)
{
    void *previous;
    if (dc == NULL || object == NULL) return NULL;
    previous = dc->selected != NULL ? dc->selected : &stock_bitmap;
    dc->selected = object == &stock_bitmap ? NULL : object;
    return previous;
}

int DeleteObject(void *object)
{
    if (object == NULL) return 0;
    if (object == &stock_bitmap) return 1;
    return GdipDisposeImage(object) == 0;
}

int DeleteDC(struct stub_dc *dc)
{
    if (dc == NULL) return 0;
    free(dc);
    return 1;
}

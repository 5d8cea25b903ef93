/* Stand-in for dxgi.dll: CreateDXGIFactory1, with IDXGIFactory1::EnumAdapters1 and
   IDXGIAdapter1::GetDesc1 answering from the stand-in GPU file (gpufile.h), one adapter per entry. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "gpufile.h"

#define S_OK 0u
#define E_NOINTERFACE 0x80004002u
#define E_NOTIMPL 0x80004001u
#define DXGI_ERROR_NOT_FOUND 0x887A0002u
#define DXGI_ADAPTER_FLAG_SOFTWARE 2u

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guid_t;
static const guid_t factory1_id = { 0x770aae78, 0xf26f, 0x4dba, { 0xa8, 0x29, 0x25, 0x3c, 0x83, 0xd1, 0xb3, 0x87 } };

struct adapter_desc1 {
    uint16_t description[128];
    uint32_t vendor_id, device_id, sub_sys_id, revision;
    size_t dedicated_video_memory, dedicated_system_memory, shared_system_memory;
    uint32_t luid_low;
    int32_t luid_high;
    uint32_t flags;
};

struct object {
    void **vtable;
    int references;
    struct adapter_desc1 desc;
};

static uint32_t not_implemented(void) { return E_NOTIMPL; }
static uint32_t query_interface(struct object *self, const guid_t *id, void **out) { (void)self; (void)id; *out = NULL; return E_NOINTERFACE; }
static uint32_t add_ref(struct object *self) { return (uint32_t)++self->references; }
static uint32_t release(struct object *self)
{
    int left = --self->references;
    if (left == 0) free(self);
    return (uint32_t)left;
}

static uint32_t get_desc1(struct object *self, struct adapter_desc1 *desc)
{
    *desc = self->desc;
    return S_OK;
}

static void *adapter_vtable[11] = {
    query_interface, add_ref, release,
    not_implemented, not_implemented, not_implemented, not_implemented,
    not_implemented, not_implemented, not_implemented,
    get_desc1
};

/* UTF-8 to UTF-16, characters outside the Basic Multilingual Plane left out. */
static void widen(uint16_t *target, size_t size, const char *text)
{
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s && n + 1 < size) {
        if (*s < 0x80) target[n++] = *s++;
        else if ((*s & 0xE0) == 0xC0 && s[1]) { target[n++] = (uint16_t)(((s[0] & 0x1F) << 6) | (s[1] & 0x3F)); s += 2; }
        else if ((*s & 0xF0) == 0xE0 && s[1] && s[2]) { target[n++] = (uint16_t)(((s[0] & 0x0F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F)); s += 3; }
        else s++;
    }
    target[n] = 0;
}

static uint32_t enum_adapters1(struct object *self, uint32_t index, struct object **out)
{
    struct stub_gpu gpu;
    const struct stub_adapter *entry;
    struct object *adapter;
    (void)self;
    *out = NULL;
    stub_gpu_read(&gpu);
    if (index >= (uint32_t)gpu.count) return DXGI_ERROR_NOT_FOUND;
    entry = &gpu.adapters[index];
    adapter = calloc(1, sizeof(*adapter));
    adapter->vtable = adapter_vtable;
    adapter->references = 1;
    widen(adapter->desc.description, 128, entry->name);
    adapter->desc.vendor_id = entry->nvidia ? 0x10DE : 0;
    adapter->desc.dedicated_video_memory = (size_t)entry->dedicated_memory;
    adapter->desc.luid_low = entry->luid_low;
    adapter->desc.luid_high = entry->luid_high;
    adapter->desc.flags = entry->software ? DXGI_ADAPTER_FLAG_SOFTWARE : 0;
    *out = adapter;
    return S_OK;
}

static void *factory_vtable[14] = {
    query_interface, add_ref, release,
    not_implemented, not_implemented, not_implemented, not_implemented,
    not_implemented, not_implemented, not_implemented, not_implemented, not_implemented,
    enum_adapters1, not_implemented
};

uint32_t CreateDXGIFactory1(const guid_t *id, void **factory)
{
    struct object *created;
    *factory = NULL;
    if (memcmp(id, &factory1_id, sizeof(guid_t)) != 0) return E_NOINTERFACE;
    created = calloc(1, sizeof(*created));
    created->vtable = factory_vtable;
    created->references = 1;
    *factory = created;
    return S_OK;
}

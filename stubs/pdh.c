/* Stand-in for pdh.dll: the GPU Adapter Memory Dedicated Usage counters, one instance per adapter
   of the stand-in GPU file (gpufile.h), named luid_0xHIGH_0xLOW_phys_0 as Windows names them. Each
   collect reads the usages afresh. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "gpufile.h"

#define PDH_CSTATUS_VALID_DATA 0x00000000u
#define PDH_CSTATUS_NO_INSTANCE 0x800007D1u
#define PDH_MORE_DATA 0x800007D2u
#define PDH_NO_DATA 0x800007D5u
#define PDH_CSTATUS_NO_OBJECT 0xC0000BB8u
#define PDH_CSTATUS_INVALID_DATA 0xC0000BBAu
#define PDH_INVALID_HANDLE 0xC0000BBCu
#define PDH_INVALID_ARGUMENT 0xC0000BBDu
#define PDH_CSTATUS_BAD_COUNTERNAME 0xC0000BC0u
#define PDH_FMT_DOUBLE 0x00000200u

static const char wildcard[] = "\\GPU Adapter Memory(*)\\Dedicated Usage";
static const char instance_format[] = "\\GPU Adapter Memory(luid_0x%08X_0x%08X_phys_0)\\Dedicated Usage";

struct counter {
    struct counter *next;
    int luid_high;
    uint32_t luid_low;
    uint32_t status;
    double value;
};

struct query {
    struct counter *counters;
    int collected;
};

/* UTF-16 to ASCII; other characters become '?'. */
static void narrow(char *target, size_t size, const uint16_t *text)
{
    size_t n = 0;
    while (text[n] && n + 1 < size) { target[n] = text[n] < 0x80 ? (char)text[n] : '?'; n++; }
    target[n] = 0;
}

uint32_t PdhOpenQuery(const uint16_t *source, uintptr_t user, struct query **query)
{
    (void)source; (void)user;
    *query = calloc(1, sizeof(struct query));
    return PDH_CSTATUS_VALID_DATA;
}

uint32_t PdhAddEnglishCounterW(struct query *query, const uint16_t *path, uintptr_t user, struct counter **counter)
{
    char text[512];
    unsigned int high, low;
    struct counter *added;
    (void)user;
    if (query == NULL) return PDH_INVALID_HANDLE;
    narrow(text, sizeof(text), path);
    if (sscanf(text, "\\GPU Adapter Memory(luid_0x%8x_0x%8x_phys_", &high, &low) != 2) return PDH_CSTATUS_BAD_COUNTERNAME;
    added = calloc(1, sizeof(*added));
    added->luid_high = (int)high;
    added->luid_low = low;
    added->status = PDH_NO_DATA;
    added->next = query->counters;
    query->counters = added;
    *counter = added;
    return PDH_CSTATUS_VALID_DATA;
}

uint32_t PdhCollectQueryData(struct query *query)
{
    struct stub_gpu gpu;
    struct counter *counter;
    if (query == NULL) return PDH_INVALID_HANDLE;
    if (query->counters == NULL) return PDH_NO_DATA;
    stub_gpu_read(&gpu);
    for (counter = query->counters; counter != NULL; counter = counter->next) {
        const struct stub_adapter *adapter = stub_gpu_find(&gpu, counter->luid_high, counter->luid_low);
        counter->status = adapter != NULL ? PDH_CSTATUS_VALID_DATA : PDH_CSTATUS_NO_INSTANCE;
        counter->value = adapter != NULL ? (double)adapter->dedicated_usage : 0;
    }
    query->collected = 1;
    return PDH_CSTATUS_VALID_DATA;
}

struct formatted_value {
    uint32_t status;
    double value;
};

uint32_t PdhGetFormattedCounterValue(struct counter *counter, uint32_t format, uint32_t *type, struct formatted_value *value)
{
    if (counter == NULL) return PDH_INVALID_HANDLE;
    if (format != PDH_FMT_DOUBLE || value == NULL) return PDH_INVALID_ARGUMENT;
    if (type != NULL) *type = 0x00010100; /* PERF_COUNTER_LARGE_RAWCOUNT */
    value->status = counter->status;
    value->value = counter->value;
    return counter->status == PDH_CSTATUS_VALID_DATA ? PDH_CSTATUS_VALID_DATA : PDH_CSTATUS_INVALID_DATA;
}

uint32_t PdhExpandWildCardPathW(const uint16_t *source, const uint16_t *path, uint16_t *list, uint32_t *length, uint32_t flags)
{
    char text[512], instance[160];
    struct stub_gpu gpu;
    uint32_t needed = 1, offset = 0;
    int i;
    (void)source; (void)flags;
    narrow(text, sizeof(text), path);
    if (strcmp(text, wildcard) != 0) return PDH_CSTATUS_NO_OBJECT;
    stub_gpu_read(&gpu);
    for (i = 0; i < gpu.count; i++)
        needed += (uint32_t)snprintf(instance, sizeof(instance), instance_format, (unsigned)gpu.adapters[i].luid_high, gpu.adapters[i].luid_low) + 1;
    if (list == NULL || *length < needed) { *length = needed; return PDH_MORE_DATA; }
    for (i = 0; i < gpu.count; i++) {
        int n = snprintf(instance, sizeof(instance), instance_format, (unsigned)gpu.adapters[i].luid_high, gpu.adapters[i].luid_low), c;
        for (c = 0; c <= n; c++) list[offset++] = (unsigned char)instance[c];
    }
    list[offset] = 0;
    *length = needed;
    return PDH_CSTATUS_VALID_DATA;
}

uint32_t PdhCloseQuery(struct query *query)
{
    if (query == NULL) return PDH_INVALID_HANDLE;
    while (query->counters != NULL) {
        struct counter *next = query->counters->next;
        free(query->counters);
        query->counters = next;
    }
    free(query);
    return PDH_CSTATUS_VALID_DATA;
}

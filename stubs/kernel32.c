/* Stand-in for kernel32.dll: GlobalMemoryStatusEx, computed from /proc/meminfo (MemTotal,
   MemAvailable, SwapTotal, SwapFree). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

struct memory_status {
    uint32_t length, memory_load;
    uint64_t total_phys, avail_phys, total_page_file, avail_page_file, total_virtual, avail_virtual, avail_extended_virtual;
};

int GlobalMemoryStatusEx(struct memory_status *status)
{
    char line[256];
    unsigned long long kib, total = 0, available = 0, swap_total = 0, swap_free = 0;
    FILE *file;
    if (status == NULL || status->length != sizeof(*status)) return 0;
    if ((file = fopen("/proc/meminfo", "r")) == NULL) return 0;
    while (fgets(line, sizeof(line), file) != NULL) {
        if (sscanf(line, "MemTotal: %llu kB", &kib) == 1) total = kib * 1024;
        else if (sscanf(line, "MemAvailable: %llu kB", &kib) == 1) available = kib * 1024;
        else if (sscanf(line, "SwapTotal: %llu kB", &kib) == 1) swap_total = kib * 1024;
        else if (sscanf(line, "SwapFree: %llu kB", &kib) == 1) swap_free = kib * 1024;
    }
    fclose(file);
    if (total == 0) return 0;
    memset(&status->total_phys, 0, sizeof(*status) - 2 * sizeof(uint32_t));
    status->memory_load = (uint32_t)((total - available) * 100 / total);
    status->total_phys = total;
    status->avail_phys = available;
    status->total_page_file = total + swap_total;
    status->avail_page_file = available + swap_free;
    return 1;
}

/* Stand-in GPU: parser of the GPU description file shared by the stubs/ libraries. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "gpufile.h"

static char *trim(char *text)
{
    char *end;
    while (*text == ' ' || *text == '\t') text++;
    end = text + strlen(text);
    while (end > text && (end[-1] == '\n' || end[-1] == '\r' || end[-1] == ' ' || end[-1] == '\t')) *--end = 0;
    return text;
}

int stub_gpu_read(struct stub_gpu *gpu)
{
    const char *path = getenv("VRAM_STUB_GPU_FILE");
    char line[512];
    struct stub_adapter *current = NULL;
    FILE *file;
    memset(gpu, 0, sizeof(*gpu));
    gpu->notification_state = 5; /* QUNS_ACCEPTS_NOTIFICATIONS */
    if (path == NULL || (file = fopen(path, "r")) == NULL) return -1;
    while (fgets(line, sizeof(line), file) != NULL) {
        char *text = trim(line), *key, *value, *equals;
        if (*text == 0 || *text == ';' || *text == '#') continue;
        if (strcmp(text, "[adapter]") == 0) {
            current = gpu->count < STUB_MAX_ADAPTERS ? &gpu->adapters[gpu->count++] : NULL;
            continue;
        }
        if ((equals = strchr(text, '=')) == NULL) continue;
        *equals = 0;
        key = trim(text);
        value = trim(equals + 1);
        if (current == NULL) {
            if (strcmp(key, "notification_state") == 0) gpu->notification_state = atoi(value);
            continue;
        }
        if (strcmp(key, "name") == 0) snprintf(current->name, sizeof(current->name), "%s", value);
        else if (strcmp(key, "dedicated_memory") == 0) current->dedicated_memory = strtoull(value, NULL, 0);
        else if (strcmp(key, "dedicated_usage") == 0) current->dedicated_usage = strtoull(value, NULL, 0);
        else if (strcmp(key, "luid_high") == 0) current->luid_high = (int)strtoul(value, NULL, 0);
        else if (strcmp(key, "luid_low") == 0) current->luid_low = (unsigned int)strtoul(value, NULL, 0);
        else if (strcmp(key, "pci") == 0) sscanf(value, "%x:%x.%x", &current->bus, &current->device, &current->function);
        else if (strcmp(key, "software") == 0) current->software = atoi(value);
        else if (strcmp(key, "nvidia") == 0) current->nvidia = atoi(value);
        else if (strcmp(key, "load") == 0) { current->load = (unsigned int)strtoul(value, NULL, 0); current->has_load = 1; }
        else if (strcmp(key, "power_mw") == 0) { current->power_mw = (unsigned int)strtoul(value, NULL, 0); current->has_power = 1; }
        else if (strcmp(key, "temperature") == 0) { current->temperature = (unsigned int)strtoul(value, NULL, 0); current->has_temperature = 1; }
    }
    fclose(file);
    return 0;
}

const struct stub_adapter *stub_gpu_find(const struct stub_gpu *gpu, int luid_high, unsigned int luid_low)
{
    int i;
    for (i = 0; i < gpu->count; i++)
        if (gpu->adapters[i].luid_high == luid_high && gpu->adapters[i].luid_low == luid_low) return &gpu->adapters[i];
    return NULL;
}

const struct stub_adapter *stub_gpu_nvidia(const struct stub_gpu *gpu, unsigned int index)
{
    int i;
    for (i = 0; i < gpu->count; i++)
        if (gpu->adapters[i].nvidia && index-- == 0) return &gpu->adapters[i];
    return NULL;
}

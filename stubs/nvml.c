/* Stand-in for NVIDIA's nvml.dll: the NVIDIA entries (nvidia=1) of the stand-in GPU file
   (gpufile.h) are its devices, with bus id 00000000:BB:DD.F; a sensor key missing from an entry is
   a sensor that answers NOT_SUPPORTED. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include "gpufile.h"

#define NVML_SUCCESS 0
#define NVML_ERROR_UNINITIALIZED 1
#define NVML_ERROR_INVALID_ARGUMENT 2
#define NVML_ERROR_NOT_SUPPORTED 3
#define NVML_ERROR_INSUFFICIENT_SIZE 7
#define NVML_TEMPERATURE_GPU 0

struct pci_info {
    char bus_id_legacy[16];
    unsigned int domain, bus, device, pci_device_id, pci_sub_system_id;
    char bus_id[32];
};

struct utilization { unsigned int gpu, memory; };

static int initialised;

int nvmlInit_v2(void) { initialised++; return NVML_SUCCESS; }

int nvmlShutdown(void)
{
    if (initialised == 0) return NVML_ERROR_UNINITIALIZED;
    initialised--;
    return NVML_SUCCESS;
}

/* A device handle is its index among the NVIDIA entries, plus one. */
static int device(void *handle, struct stub_gpu *gpu, const struct stub_adapter **adapter)
{
    if (!initialised) return NVML_ERROR_UNINITIALIZED;
    stub_gpu_read(gpu);
    *adapter = handle == NULL ? NULL : stub_gpu_nvidia(gpu, (unsigned int)((uintptr_t)handle - 1));
    return *adapter == NULL ? NVML_ERROR_INVALID_ARGUMENT : NVML_SUCCESS;
}

int nvmlDeviceGetCount_v2(unsigned int *count)
{
    struct stub_gpu gpu;
    int i;
    if (!initialised) return NVML_ERROR_UNINITIALIZED;
    stub_gpu_read(&gpu);
    for (*count = 0, i = 0; i < gpu.count; i++) if (gpu.adapters[i].nvidia) ++*count;
    return NVML_SUCCESS;
}

int nvmlDeviceGetHandleByIndex_v2(unsigned int index, void **handle)
{
    struct stub_gpu gpu;
    const struct stub_adapter *adapter;
    int result = device((void *)(uintptr_t)(index + 1), &gpu, &adapter);
    *handle = result == NVML_SUCCESS ? (void *)(uintptr_t)(index + 1) : NULL;
    return result;
}

int nvmlDeviceGetName(void *handle, char *name, unsigned int length)
{
    struct stub_gpu gpu;
    const struct stub_adapter *adapter;
    int result = device(handle, &gpu, &adapter);
    if (result != NVML_SUCCESS) return result;
    if (strlen(adapter->name) >= length) return NVML_ERROR_INSUFFICIENT_SIZE;
    strcpy(name, adapter->name);
    return NVML_SUCCESS;
}

int nvmlDeviceGetPciInfo_v3(void *handle, struct pci_info *pci)
{
    struct stub_gpu gpu;
    const struct stub_adapter *adapter;
    int result = device(handle, &gpu, &adapter);
    if (result != NVML_SUCCESS) return result;
    memset(pci, 0, sizeof(*pci));
    pci->bus = adapter->bus;
    pci->device = adapter->device;
    snprintf(pci->bus_id_legacy, sizeof(pci->bus_id_legacy), "0000:%02X:%02X.%X", adapter->bus, adapter->device, adapter->function);
    snprintf(pci->bus_id, sizeof(pci->bus_id), "00000000:%02X:%02X.%X", adapter->bus, adapter->device, adapter->function);
    return NVML_SUCCESS;
}

int nvmlDeviceGetUtilizationRates(void *handle, struct utilization *utilization)
{
    struct stub_gpu gpu;
    const struct stub_adapter *adapter;
    int result = device(handle, &gpu, &adapter);
    if (result != NVML_SUCCESS) return result;
    if (!adapter->has_load) return NVML_ERROR_NOT_SUPPORTED;
    utilization->gpu = adapter->load;
    utilization->memory = adapter->dedicated_memory ? (unsigned int)(adapter->dedicated_usage * 100 / adapter->dedicated_memory) : 0;
    return NVML_SUCCESS;
}

int nvmlDeviceGetPowerUsage(void *handle, unsigned int *milliwatts)
{
    struct stub_gpu gpu;
    const struct stub_adapter *adapter;
    int result = device(handle, &gpu, &adapter);
    if (result != NVML_SUCCESS) return result;
    if (!adapter->has_power) return NVML_ERROR_NOT_SUPPORTED;
    *milliwatts = adapter->power_mw;
    return NVML_SUCCESS;
}

int nvmlDeviceGetTemperature(void *handle, int sensor, unsigned int *celsius)
{
    struct stub_gpu gpu;
    const struct stub_adapter *adapter;
    int result = device(handle, &gpu, &adapter);
    if (result != NVML_SUCCESS) return result;
    if (sensor != NVML_TEMPERATURE_GPU) return NVML_ERROR_INVALID_ARGUMENT;
    if (!adapter->has_temperature) return NVML_ERROR_NOT_SUPPORTED;
    *celsius = adapter->temperature;
    return NVML_SUCCESS;
}

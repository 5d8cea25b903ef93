/* Stand-in GPU for the stubs/ libraries: reads the plain text file named by the environment
   variable VRAM_STUB_GPU_FILE (see gpu.ini). Every stand-in reads it afresh at each call. */
#ifndef GPUFILE_H
#define GPUFILE_H

#define STUB_MAX_ADAPTERS 16

struct stub_adapter {
    char name[128];
    unsigned long long dedicated_memory, dedicated_usage;
    int luid_high;
    unsigned int luid_low;
    unsigned int bus, device, function;
    int software, nvidia;
    int has_load, has_power, has_temperature;
    unsigned int load, power_mw, temperature;
};

struct stub_gpu {
    int count;
    int notification_state;
    struct stub_adapter adapters[STUB_MAX_ADAPTERS];
};

/* 0 when the file was read, -1 when it is not set or cannot be opened (then no adapter). */
int stub_gpu_read(struct stub_gpu *gpu);

/* The adapter with that LUID, or NULL. */
const struct stub_adapter *stub_gpu_find(const struct stub_gpu *gpu, int luid_high, unsigned int luid_low);

/* The index-th NVIDIA adapter, or NULL. */
const struct stub_adapter *stub_gpu_nvidia(const struct stub_gpu *gpu, unsigned int index);

/* Shared by the gdi32 and user32 stand-ins: a device context holds the image selected into it
   (a libgdiplus image, as Mono's Bitmap.GetHbitmap gives), NULL while it holds its stock bitmap. */
struct stub_dc {
    void *selected;
};

#endif

/* Stand-in for shell32.dll: SHQueryUserNotificationState, with the notification_state of the
   stand-in GPU file (gpufile.h). */
#include <stdint.h>
#include "gpufile.h"

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)

int32_t SHQueryUserNotificationState(int32_t *state)
{
    struct stub_gpu gpu;
    if (stub_gpu_read(&gpu) != 0) return E_FAIL;
    *state = gpu.notification_state;
    return S_OK;
}

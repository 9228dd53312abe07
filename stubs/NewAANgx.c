/*
 * Stand-in for the mod's native NGX wrapper (libNewAANgx.so), which needs NVIDIA's NGX runtime and
 * an RTX GPU that these machines do not have. It holds only the entry points the mod calls, with
 * the signatures DlaaRuntime.cs declares. Each returns the NGX success code for usable arguments;
 * evaluate prints what it was given, so a run shows the values the mod computed. No image is
 * touched.
 */
#include <stdint.h>
#include <stdio.h>

#define NGX_SUCCESS 1
#define NGX_FAIL 0

static int initialized;
static uint32_t created_width, created_height;

int NewAA_NgxInit(const char *project_id, const char *engine_version, const uint16_t *application_data_path,
                  const uint16_t *feature_search_path, void *instance, void *physical_device, void *device,
                  void *get_instance_proc_addr)
{
    (void)get_instance_proc_addr;
    if (!project_id || !engine_version || !application_data_path || !feature_search_path || !instance
        || !physical_device || !device)
        return NGX_FAIL;
    printf("NGX stand-in: init for engine %s on device %p\n", engine_version, device);
    fflush(stdout);
    initialized = 1;
    return NGX_SUCCESS;
}

int NewAA_DlaaSupported(void)
{
    return initialized ? NGX_SUCCESS : NGX_FAIL;
}

int NewAA_DlaaStatus(int *available, int *needs_updated_driver, int *min_driver_major, int *min_driver_minor,
                     int *feature_init_result)
{
    *available = initialized;
    *needs_updated_driver = 0;
    *min_driver_major = 0;
    *min_driver_minor = 0;
    *feature_init_result = initialized ? NGX_SUCCESS : NGX_FAIL;
    return initialized ? NGX_SUCCESS : NGX_FAIL;
}

int NewAA_DlaaCreate(void *command_buffer, uint32_t render_width, uint32_t render_height)
{
    if (!initialized || !command_buffer || render_width == 0 || render_height == 0)
        return NGX_FAIL;
    created_width = render_width;
    created_height = render_height;
    return NGX_SUCCESS;
}

int NewAA_DlaaEvaluate(void *command_buffer,
                       void *color, void *color_view, int color_format,
                       void *depth, void *depth_view, int depth_format,
                       void *motion, void *motion_view, int motion_format,
                       void *output, void *output_view, int output_format,
                       uint32_t width, uint32_t height,
                       float jitter_x, float jitter_y,
                       float motion_scale_x, float motion_scale_y,
                       int reset)
{
    (void)color_format; (void)depth_format; (void)motion_format; (void)output_format;
    if (!command_buffer || !color || !color_view || !depth || !depth_view || !motion || !motion_view || !output
        || !output_view || width != created_width || height != created_height)
        return NGX_FAIL;
    printf("NGX stand-in: evaluate %ux%u jitter (%.4f, %.4f) motion scale (%.0f, %.0f) reset %d\n",
           width, height, jitter_x, jitter_y, motion_scale_x, motion_scale_y, reset);
    fflush(stdout);
    return NGX_SUCCESS;
}

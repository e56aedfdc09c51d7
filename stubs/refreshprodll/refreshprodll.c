/*
 * Stand-in for refreshprodll.dll, the card-reader device library that RalleLor's NativeMethods
 * calls. No card reader is attached here: the cards it reports are read from a list file named by
 * the environment variable RALLELOR_CARDS, one card a line (blank lines and lines starting with #
 * are skipped):
 *
 *     <disk name> <drive it is mounted at> <1 if it supports sanitize, else 0>
 *
 * The structs follow the layouts of rallelor.cs (Win32 BOOL is four bytes).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    int interface_type;
    int media_type;
    unsigned short vid;
    unsigned short pid;
    char name[64];
    int sd_type;
    unsigned int location_id;
    char disk_name[64];
    unsigned int disk_size;
    int device_id;
    char sd_name[64];
    int sanitize_supported;
    int healthcheck_supported;
    int message;
    int ffu_available;
    char mount_point_name[64];
    int fw_version_major;
    int fw_version_minor;
    int card_type;
} prg_dev_t;

typedef struct { char script_path[512], driver_path[512], firmware_path[512], log_file_path[512], dll_log_file_path[512]; int log_level; } prg_init_args_t;
typedef struct { char cid_cache_file_path[512]; } prg_list_devices_args;
typedef struct { char cid_cache_file_path[512]; } prg_sanitize_args;

enum { SUCCESS_RETVAL = 0, GENERAL_ERROR = -1, PRG_SANICAP_NOT_SUPPORTED = -14 };

static prg_dev_t *devices;
static unsigned int device_count;

int prg_lib_init(prg_init_args_t *init_args, void *results)
{
    return SUCCESS_RETVAL;
}

int prg_lib_close(void *args, void *results)
{
    free(devices);
    devices = NULL;
    device_count = 0;
    return SUCCESS_RETVAL;
}

int prg_list_devices(prg_dev_t **dev_list, unsigned int *cnt, prg_list_devices_args *args)
{
    const char *path = getenv("RALLELOR_CARDS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512], disk[64], drive[64];
    int sanitize;

    prg_lib_close(NULL, NULL);
    while (file && fgets(line, sizeof line, file)) {
        if (line[0] == '#' || sscanf(line, "%63s %63s %d", disk, drive, &sanitize) != 3)
            continue;
        devices = realloc(devices, (device_count + 1) * sizeof *devices);
        prg_dev_t *dev = &devices[device_count];
        memset(dev, 0, sizeof *dev);
        dev->interface_type = 1;
        dev->media_type = 1;
        dev->device_id = (int)device_count++;
        strcpy(dev->disk_name, disk);
        strcpy(dev->mount_point_name, drive);
        dev->sanitize_supported = sanitize != 0;
    }
    if (file)
        fclose(file);
    *dev_list = devices;
    *cnt = device_count;
    return path && !file ? GENERAL_ERROR : SUCCESS_RETVAL;
}

int prg_sanitize(prg_dev_t *dev, prg_sanitize_args *args, void *results)
{
    return dev->sanitize_supported ? SUCCESS_RETVAL : PRG_SANICAP_NOT_SUPPORTED;
}

prg_dev_t *prg_get_device(int device_index, prg_list_devices_args *args)
{
    return device_index >= 0 && (unsigned int)device_index < device_count ? &devices[device_index] : NULL;
}

/* Stand-in for AsBatInfo.dll, the BIOS-information DLL (a device): reports the model name from the
   BIOS_MODEL_NAME environment variable, for running the launcher off Windows. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Native layout of SYS_INFO (src/SYS_INFO.cs): Ansi strings, sequential. */
typedef struct
{
    char szSystemManufacturer[256];
    char szSystemSerialNumber[256];
    uint16_t wszModelName[30];
    uint16_t wszBIOSVersion[30];
    uint32_t dwMachineType;
} SYS_INFO;

void Sys_GetInformation(SYS_INFO *info)
{
    const char *model = getenv("BIOS_MODEL_NAME");
    memset(info, 0, sizeof *info);
    if (model)
    {
        iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
        char *in = (char *)model, *out = (char *)info->wszModelName;
        size_t in_left = strlen(model), out_left = sizeof info->wszModelName - 2;
        iconv(cd, &in, &in_left, &out, &out_left);
        iconv_close(cd);
    }
}

/*
 * Stand-in, not the maker's code: the registry calls of the Windows API DLL "advapi32.dll" that
 * CEVDevice.Connect makes. Any key opens; the values written are kept in memory by name
 * (standin_reg.c), where the ISCP plugin stand-in reads them.
 */
#include "standin.h"

#include <stdint.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6

int RegOpenKeyEx(uint32_t hKey, const uint16_t *subKey, uint32_t options, uint32_t sam, uint32_t *phkResult)
{
    *phkResult = hKey != 0 ? 1 : 0;
    return hKey != 0 ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

int RegSetValueEx(uint32_t hKey, const char *valueName, uint32_t reserved, uint32_t type, const void *data, uint32_t cbData)
{
    if (hKey != 1)
        return ERROR_INVALID_HANDLE;
    standin_reg_set(valueName, data, (int)cbData);
    return ERROR_SUCCESS;
}

int RegCloseKey(uint32_t hKey)
{
    return hKey == 1 ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

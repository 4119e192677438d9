/*
 * Stand-in for the platform's native licence library (VALRELIOConfiguration.dll) and the licence
 * server behind it, which are not available here. It always refuses: nothing is licensed, there is
 * no lock ID and no licence data. Only the licence map is "resolved", when a map file is named.
 * Strings arrive as UTF-16 (CharSet.Unicode); a null .NET string arrives as NULL.
 */
#include <stddef.h>
#include <stdint.h>

#define REFUSED 1

int ResolveLicenseMap(const uint16_t *authorizeKey, const uint16_t *configFile)
{
    return configFile != NULL && configFile[0] != 0 ? 0 : REFUSED;
}

int GetFullLicenseInfo(const uint16_t *licenseServiceAddr, int langId, int *memLen, uint8_t *unicodeInfoXml)
{
    *memLen = 0;
    return REFUSED;
}

int GetModuleLicensed(const uint16_t *licenseServiceAddr, uint16_t productId, uint16_t moduleId)
{
    return 0;
}

uint32_t GetLicenseLockID(const uint16_t *licenseServiceAddr)
{
    return 0;
}

int GetModuleLicenseData(const uint16_t *licenseServiceAddr, uint16_t productId, uint16_t moduleId,
                         uint8_t *dataType, int *memLen, uint8_t *unicodeStrData)
{
    *dataType = 0;
    *memLen = 0;
    return REFUSED;
}

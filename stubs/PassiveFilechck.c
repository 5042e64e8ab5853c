/*
 * PassiveFilechck.dll stand-in: the passive licensing library, written from
 * DorteBex's own calls (Passive.cs), not the maker's library. It refuses
 * every licence file it is given; the other calls work from their inputs on
 * this machine. Its errors are read through RalvevexFilechck's NalpGetErrorMsg.
 * Build: gcc -shared -fPIC -o PassiveFilechck.dll PassiveFilechck.c
 */
#include "StubCommon.h"

static int licenseStatus = PROD_PRODINACTIVE;

EXPORT int PSLLibOpen(const char *xmlParams)
{
    return RV_OK;
}

EXPORT int PSLLibClose(void)
{
    return RV_OK;
}

EXPORT int PSLValidateLibrary(int customerID, int productID)
{
    return RV_OK;
}

EXPORT int PSLFree(void *myVar)
{
    free(myVar);
    return RV_OK;
}

EXPORT int PSLGetComputerID(char **computerIdentifier)
{
    *computerIdentifier = computerID();
    return RV_OK;
}

EXPORT int PSLGetLicenseStatus(int *status)
{
    *status = licenseStatus;
    return RV_OK;
}

EXPORT int PSLImportLicense(const char *licenseCode, int *status, const char *certificate)
{
    licenseStatus = PROD_LICENSE_DOESNT_VERIFY;
    *status = licenseStatus;
    return CERTIFICATE_REFUSED;
}

/* With no licence: nothing authorised, no values, no processes */
EXPORT int PSLGetFeatureStatus(const char *featureName, int *featureStatus)
{
    *featureStatus = FEATSTATUS_UNAUTH;
    return RV_OK;
}

EXPORT int PSLGetUDFValue(const char *fieldName, char **fieldValue)
{
    *fieldValue = copy("");
    return RV_OK;
}

EXPORT int PSLGetNumbAvailProc(int *maxProc, int *availProc)
{
    *maxProc = 0;
    *availProc = 0;
    return RV_OK;
}

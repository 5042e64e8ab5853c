/*
 * RalvevexFilechck.dll stand-in: the licensing library that speaks to the
 * licence server, written from DorteBex's own calls (Ralvevex.cs), not the
 * maker's library. It stands for the licence server, so it refuses every
 * licence: trial, licence code, network seat, account, certificate, LTCO and
 * every floating feature, pool and token. The other calls work from their
 * inputs on this machine.
 * Build: gcc -shared -fPIC -o RalvevexFilechck.dll RalvevexFilechck.c
 */
#include "StubCommon.h"

/* Values of Ralvevex.cs: RetVal, LicenseStatus, POOLSTATUS, PrivacyValues */
#define RV_NSL_USER_NOT_AUTHORIZED -1180
#define PROD_NO_LICENSES -50
#define PROD_INVALIDTRIAL -111
#define PROD_LCINACTIVE -114
#define POOLSTATUS_UNAUTH -4
#define PRIVACY_NOT_SET 2

/* The refusals of this stand-in, beside CERTIFICATE_REFUSED */
#define TRIAL_REFUSED -1301
#define LICENSE_CODE_REFUSED -1302
#define NETSEAT_REFUSED -1303
#define REMOTE_CALL_REFUSED -1305
#define FEATURE_REFUSED -1306
#define POOL_REFUSED -1307
#define TOKENS_REFUSED -1308

static const struct
{
    int code;
    const char *text;
} messages[] =
{
    { RV_OK, "No error" },
    { RV_NSL_USER_NOT_AUTHORIZED, "User not authorized: the licence server has no licence for this account" },
    { TRIAL_REFUSED, "Trial refused by the licence server" },
    { LICENSE_CODE_REFUSED, "License code refused by the licence server" },
    { NETSEAT_REFUSED, "Network seat refused: the licence server has no seat to give" },
    { CERTIFICATE_REFUSED, "Activation certificate refused: it does not verify" },
    { REMOTE_CALL_REFUSED, "Long term checkout (LTCO) refused by the licence server" },
    { FEATURE_REFUSED, "Floating feature refused: there is no licence to check it out or in" },
    { POOL_REFUSED, "Element pool refused: there is no licence to check elements out or in" },
    { TOKENS_REFUSED, "Consumption tokens refused: there is no licence to check out or consume them" },
};

static char username[256];
static int licenseStatus = PROD_PRODINACTIVE;
static short privacy = PRIVACY_NOT_SET;
static unsigned int lastTxnID = 0;

static char *certificateRequest(const char *kind, const char *licenseCode, const char *regInfo)
{
    const char *format = "%s\nLicenseCode: %s\nComputerID: %s\nRegInfo: %s\n";
    char *id = computerID();
    int size;
    char *request;
    licenseCode = licenseCode ? licenseCode : "";
    regInfo = regInfo ? regInfo : "";
    size = snprintf(NULL, 0, format, kind, licenseCode, id, regInfo) + 1;
    request = malloc(size);
    snprintf(request, size, format, kind, licenseCode, id, regInfo);
    free(id);
    return request;
}

static int refuse(int status, int error)
{
    licenseStatus = status;
    return error;
}

EXPORT int NalpLibOpen(const char *xmlParams)
{
    return RV_OK;
}

EXPORT int NalpLibClose(void)
{
    return RV_OK;
}

EXPORT int NSAValidateLibrary(int customerID, int productID)
{
    return RV_OK;
}

EXPORT int NalpGetErrorMsg(int errorNumber, char **errorMessage)
{
    char text[128];
    size_t i;
    snprintf(text, sizeof text, "Licensing error %d", errorNumber);
    for (i = 0; i < sizeof messages / sizeof messages[0]; i++)
    {
        if (messages[i].code == errorNumber)
            snprintf(text, sizeof text, "%s", messages[i].text);
    }
    *errorMessage = copy(text);
    return RV_OK;
}

EXPORT int NSLFree(void *myVar)
{
    free(myVar);
    return RV_OK;
}

EXPORT int NSLTestConnection2(unsigned int connTimeOut, unsigned int transTimeOut)
{
    return RV_OK;
}

EXPORT int NSLGetComputerID(char **computerIdentifier)
{
    *computerIdentifier = computerID();
    return RV_OK;
}

EXPORT int NSLGetHostName(char **name)
{
    char text[256];
    hostName(text, sizeof text);
    *name = copy(text);
    return RV_OK;
}

EXPORT int NSLGetLicenseStatus(int *status)
{
    *status = licenseStatus;
    return RV_OK;
}

EXPORT int NSLGetLicense(const char *licenseCode, int *status, const char *regInfo)
{
    int result;
    if (licenseCode == NULL)
        result = refuse(PROD_INVALIDTRIAL, TRIAL_REFUSED);
    else if (strcmp(licenseCode, "netseat") == 0)
        result = refuse(PROD_NO_LICENSES, NETSEAT_REFUSED);
    else if (username[0] != '\0' && strcmp(licenseCode, username) == 0)
        result = refuse(PROD_NO_LICENSES, RV_NSL_USER_NOT_AUTHORIZED);
    else
        result = refuse(PROD_LCINACTIVE, LICENSE_CODE_REFUSED);
    *status = licenseStatus;
    return result;
}

EXPORT int NSLImportCertificate(const char *licenseCode, int *status, const char *certificate)
{
    int result = refuse(PROD_LICENSE_DOESNT_VERIFY, CERTIFICATE_REFUSED);
    *status = licenseStatus;
    return result;
}

EXPORT int NSLReturnLicense(const char *licenseCode, int *status)
{
    *status = licenseStatus;
    return RV_OK;
}

EXPORT int NSLSetCredentials(const char *user, const char *password, void *userAuthenticator, int dataSize, void *data)
{
    snprintf(username, sizeof username, "%s", user ? user : "");
    return RV_OK;
}

EXPORT int NSLClearCredentials(void)
{
    username[0] = '\0';
    return RV_OK;
}

EXPORT int NSLCheckCredentials(void)
{
    return refuse(PROD_NO_LICENSES, RV_NSL_USER_NOT_AUTHORIZED);
}

EXPORT int NSLGetActivationCertReq(const char *licenseCode, const char *regInfo, char **certificate)
{
    *certificate = certificateRequest("ActivationRequest", licenseCode, regInfo);
    return RV_OK;
}

EXPORT int NSLGetDeactivationCertReq(const char *licenseCode, char **certificate)
{
    *certificate = certificateRequest("DeactivationRequest", licenseCode, NULL);
    return RV_OK;
}

EXPORT int NSLRemoteCallV(const char *rpcName, char **returnValue, char **rpcVarNames, char **rpcVarValues)
{
    *returnValue = NULL;
    return REMOTE_CALL_REFUSED;
}

/* With no licence: nothing authorised, no values, no expiry dates, no processes */
EXPORT int NSLGetLicenseInfo(intptr_t *licenseType, intptr_t *activationType)
{
    *licenseType = 0;
    *activationType = 0;
    return RV_OK;
}

EXPORT int NSLGetFeatureStatus(const char *featureName, int *featureStatus)
{
    *featureStatus = FEATSTATUS_UNAUTH;
    return RV_OK;
}

EXPORT int NSLGetUDFValue(const char *fieldName, char **fieldValue)
{
    *fieldValue = copy("");
    return RV_OK;
}

EXPORT int NSLGetPoolInfo(const char *poolName, unsigned int *poolMax, unsigned int *poolAmount, int *poolStatus)
{
    *poolMax = 0;
    *poolAmount = 0;
    *poolStatus = POOLSTATUS_UNAUTH;
    return RV_OK;
}

EXPORT int NSLGetTokenInfo(const char *tokenName, unsigned int *tokenMax, unsigned int *tokenAmount, int *tokenStatus)
{
    return NSLGetPoolInfo(tokenName, tokenMax, tokenAmount, tokenStatus);
}

EXPORT int NSLGetNumbAvailProc(int *maxProc, int *availProc)
{
    *maxProc = 0;
    *availProc = 0;
    return RV_OK;
}

static int noExpiry(int *expirySecs, int *epochSecs)
{
    *expirySecs = 0;
    *epochSecs = 0;
    return RV_OK;
}

static int noExpiryDate(char **expiryDate)
{
    *expiryDate = copy("");
    return RV_OK;
}

EXPORT int NSLGetTrialExpSec(int *expirySecs, int *epochSecs)
{
    return noExpiry(expirySecs, epochSecs);
}

EXPORT int NSLGetSubExpSec(int *expirySecs, int *epochSecs)
{
    return noExpiry(expirySecs, epochSecs);
}

EXPORT int NSLGetLeaseExpSec(int *expirySecs, int *epochSecs)
{
    return noExpiry(expirySecs, epochSecs);
}

EXPORT int NSLGetMaintExpSec(int *expirySecs, int *epochSecs)
{
    return noExpiry(expirySecs, epochSecs);
}

EXPORT int NSLGetTrialExpDate(char **expiryDate)
{
    return noExpiryDate(expiryDate);
}

EXPORT int NSLGetSubExpDate(char **expiryDate)
{
    return noExpiryDate(expiryDate);
}

EXPORT int NSLGetLeaseExpDate(char **expiryDate)
{
    return noExpiryDate(expiryDate);
}

EXPORT int NSLGetMaintExpDate(char **expiryDate)
{
    return noExpiryDate(expiryDate);
}

EXPORT int NSLCheckoutFeature(const char *featureName, int *featureStatus, const char *licenseCode)
{
    *featureStatus = FEATSTATUS_UNAUTH;
    return FEATURE_REFUSED;
}

EXPORT int NSLReturnFeature(const char *featureName, const char *licenseCode)
{
    return FEATURE_REFUSED;
}

EXPORT int NSLCheckoutPool(const char *poolName, unsigned int numToCheckOut, int *poolStatus, const char *licenseCode)
{
    *poolStatus = POOLSTATUS_UNAUTH;
    return POOL_REFUSED;
}

EXPORT int NSLReturnPool(const char *poolName, unsigned int numToCheckIn, const char *licenseCode)
{
    return POOL_REFUSED;
}

EXPORT int NSLCheckoutTokens(const char *tokenName, unsigned int tokenAmount, int *tokenStatus, const char *licenseCode)
{
    *tokenStatus = POOLSTATUS_UNAUTH;
    return TOKENS_REFUSED;
}

EXPORT int NSLConsumeTokens(const char *tokenName, unsigned int tokenAmount, const char *licenseCode)
{
    return TOKENS_REFUSED;
}

/* Analytics: kept on this machine, each call a new transaction */
EXPORT int NSAGetPrivacy(void)
{
    return privacy;
}

EXPORT int NSASetPrivacy(short privacySetting)
{
    privacy = privacySetting;
    return RV_OK;
}

static int transaction(unsigned int *txnID)
{
    *txnID = ++lastTxnID;
    return RV_OK;
}

EXPORT int NSAAppStart(const char *user, const char *clientData, unsigned int *txnID)
{
    return transaction(txnID);
}

EXPORT int NSASysInfo(const char *user, const char *appLanguage, const char *version, const char *edition,
    const char *build, const char *status, const char *clientData, unsigned int *txnID)
{
    return transaction(txnID);
}

EXPORT int NSASendCache(const char *user, unsigned int *txnID)
{
    return RV_OK;
}

EXPORT int NSAAppStop(const char *user, const char *clientData, unsigned int *txnID)
{
    return RV_OK;
}

EXPORT int NSAFeatureStart(const char *user, const char *featureCode, const char *clientData, unsigned int *txnID)
{
    return transaction(txnID);
}

EXPORT int NSAFeatureStop(const char *user, const char *featureCode, const char *clientData, unsigned int *txnID)
{
    return RV_OK;
}

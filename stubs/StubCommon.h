/*
 * Helpers shared by the stand-ins RalvevexFilechck.c and PassiveFilechck.c
 * (not a maker's header): the export mark, strings that the caller frees
 * with NSLFree / PSLFree, the XML parameters of NalpLibOpen / PSLLibOpen and
 * this machine's computer ID.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#include <unistd.h>
#define EXPORT
#endif

/* Values of Ralvevex.cs (RetVal, LicenseStatus, FEATSTATUS) and the refusal of a certificate or licence file */
#define RV_OK 0
#define PROD_LICENSE_DOESNT_VERIFY -5
#define PROD_PRODINACTIVE -110
#define FEATSTATUS_UNAUTH -4
#define CERTIFICATE_REFUSED -1304

static char *copy(const char *text)
{
    char *result = malloc(strlen(text) + 1);
    strcpy(result, text);
    return result;
}

static void hostName(char *name, size_t size)
{
#ifdef _WIN32
    const char *computerName = getenv("COMPUTERNAME");
    snprintf(name, size, "%s", computerName ? computerName : "");
#else
    if (gethostname(name, size) != 0)
        name[0] = '\0';
    name[size - 1] = '\0';
#endif
}

/* The same ID on every run: a hash of this machine's host name */
static char *computerID(void)
{
    char name[256], id[20];
    const char *c;
    unsigned long long hash = 14695981039346656037ULL;
    hostName(name, sizeof name);
    for (c = name; *c; c++)
        hash = (hash ^ (unsigned char)*c) * 1099511628211ULL;
    snprintf(id, sizeof id, "%016llX", hash);
    return copy(id);
}

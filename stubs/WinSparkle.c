/*
 * WinSparkle.dll stand-in: a plain stand-in for the update framework, written
 * from DorteBex's own calls (WinSparkle.cs), not the maker's library. It keeps
 * the appcast address and says on stderr which appcast it would check; it
 * downloads and installs nothing.
 * Build: gcc -shared -fPIC -o WinSparkle.dll WinSparkle.c
 */
#include <stdio.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT
#endif

static char appcastUrl[1024];

EXPORT void win_sparkle_set_appcast_url(const char *url)
{
    snprintf(appcastUrl, sizeof appcastUrl, "%s", url ? url : "");
}

EXPORT void win_sparkle_init(void)
{
    /* nothing to start: the stand-in has no update thread */
}

EXPORT void win_sparkle_cleanup(void)
{
    /* nothing to stop */
}

EXPORT void win_sparkle_check_update_with_ui(void)
{
    fprintf(stderr, "WinSparkle stand-in: would check the appcast %s for updates\n", appcastUrl);
}

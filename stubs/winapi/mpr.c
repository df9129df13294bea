/*
 * Stand-in for the Windows Mpr network-share function that RalraVel calls (built by the build with
 * gcc as Mpr.dll.so beside the program): a "share" is connected when lpRemoteName is an existing
 * folder on this machine; otherwise it fails with 53 (network path not found).
 */
#include <sys/stat.h>

typedef struct {
    int dwScope, dwType, dwDisplayType, dwUsage;
    const char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

int WNetAddConnection2(const NETRESOURCE *resource, const char *password, const char *username, unsigned int flags)
{
    struct stat st;
    (void)password; (void)username; (void)flags;
    if (resource && resource->lpRemoteName && stat(resource->lpRemoteName, &st) == 0 && S_ISDIR(st.st_mode)) {
        return 0;
    }
    return 53;
}

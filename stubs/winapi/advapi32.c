/*
 * Stand-in for the Windows advapi32 logon functions that RalraVel calls (built by the build with gcc
 * as advapi32.dll.so beside the program). LogonUser succeeds for a user name that exists on this
 * machine and otherwise fails with 1326 (wrong user name or password); the password is not checked,
 * since a program that is not root cannot check it. Impersonation itself changes nothing here.
 * Strings arrive as UTF-16 (CharSet.Unicode).
 */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <uchar.h>

/* UTF-16 to UTF-8 for the user name (characters of the basic plane). */
static void to_utf8(const char16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        char16_t c = *in;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

int LogonUser(const char16_t *user, const char16_t *domain, const char16_t *password, int logon_type, int provider, void **token)
{
    char name[256];
    struct passwd *pw;
    (void)domain; (void)password; (void)logon_type; (void)provider;
    to_utf8(user, name, sizeof name);
    pw = name[0] ? getpwnam(name) : NULL;
    if (!pw) {
        *token = NULL;
        errno = 1326;
        return 0;
    }
    *token = (void *)(intptr_t)(pw->pw_uid + 1);
    return 1;
}

int ImpersonateLoggedOnUser(void *token)
{
    (void)token;
    return 1;
}

int RevertToSelf(void)
{
    return 1;
}

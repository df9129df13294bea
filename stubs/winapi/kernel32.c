/*
 * Stand-in for the Windows kernel32 functions that RalraVel calls (the build compiles it with gcc
 * as libkernel32.so and kernel32.dll.so beside the program). The profile functions work on real
 * ini files: a file that begins with the UTF-16LE mark is read and written in UTF-16LE, any other
 * file as UTF-8. Strings arrive as UTF-8 (CharSet.Auto on Linux). One lock is held around each call.
 */
#include <iconv.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static pthread_mutex_t profile_lock = PTHREAD_MUTEX_INITIALIZER;

/* Converts len bytes of from_code text into a new NUL-terminated to_code buffer; *out_len gets its size. */
static char *convert(const char *from_code, const char *to_code, const char *text, size_t len, size_t *out_len)
{
    size_t cap = len * 2 + 4;
    char *out = malloc(cap);
    iconv_t cd = iconv_open(to_code, from_code);
    char *in = (char *)text, *dst = out;
    size_t in_left = len, out_left = cap - 2;
    if (cd == (iconv_t)-1) { free(out); return NULL; }
    iconv(cd, &in, &in_left, &dst, &out_left);
    iconv_close(cd);
    *out_len = (size_t)(dst - out);
    out[*out_len] = out[*out_len + 1] = 0;
    return out;
}

/* Reads the file as UTF-8 text; *utf16 tells whether it was stored in UTF-16LE. NULL when missing. */
static char *read_profile(const char *path, int *utf16)
{
    FILE *f = fopen(path, "rb");
    long size;
    char *raw, *text;
    size_t len;
    *utf16 = 0;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    raw = malloc((size_t)size + 1);
    size = (long)fread(raw, 1, (size_t)size, f);
    fclose(f);
    raw[size] = 0;
    if (size >= 2 && (unsigned char)raw[0] == 0xFF && (unsigned char)raw[1] == 0xFE) {
        *utf16 = 1;
        text = convert("UTF-16LE", "UTF-8", raw + 2, (size_t)size - 2, &len);
        free(raw);
        return text;
    }
    return raw;
}

static int write_profile(const char *path, const char *text, int utf16)
{
    FILE *f = fopen(path, "wb");
    size_t len = strlen(text);
    if (!f) return 0;
    if (utf16) {
        size_t out_len;
        char *wide = convert("UTF-8", "UTF-16LE", text, len, &out_len);
        fwrite("\xFF\xFE", 1, 2, f);
        fwrite(wide, 1, out_len, f);
        free(wide);
    } else {
        fwrite(text, 1, len, f);
    }
    return fclose(f) == 0;
}

/* Copies a line's span without surrounding blanks into buf. */
static void trimmed(const char *start, const char *end, char *buf, size_t size)
{
    size_t n;
    while (start < end && (*start == ' ' || *start == '\t')) start++;
    while (end > start && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r')) end--;
    n = (size_t)(end - start) < size - 1 ? (size_t)(end - start) : size - 1;
    memcpy(buf, start, n);
    buf[n] = 0;
}

/*
 * Finds key in section. Returns the offset of the key's line (or -1), and sets *section_end to the
 * offset just after the section's last non-blank line (-1 when the section is missing).
 */
static long find_key(const char *text, const char *section, const char *key, long *section_end, long *line_end)
{
    const char *p = text;
    int in_section = 0;
    char buf[4096];
    *section_end = -1;
    while (*p) {
        const char *eol = strchr(p, '\n');
        const char *next = eol ? eol + 1 : p + strlen(p);
        trimmed(p, eol ? eol : next, buf, sizeof buf);
        if (buf[0] == '[') {
            char *close = strrchr(buf, ']');
            if (close) *close = 0;
            in_section = strcasecmp(buf + 1, section) == 0;
            if (in_section) *section_end = next - text;
        } else if (in_section && buf[0]) {
            char *eq = strchr(buf, '=');
            *section_end = next - text;
            if (eq) {
                char name[4096];
                trimmed(buf, eq, name, sizeof name);
                if (strcasecmp(name, key) == 0) {
                    *line_end = next - text;
                    return p - text;
                }
            }
        }
        p = next;
    }
    return -1;
}

long WritePrivateProfileStringW(const char *section, const char *key, const char *value, const char *path)
{
    int utf16 = 0, ok;
    char *text, *out;
    long section_end, line_end = 0, at;
    size_t size;
    if (!section || !key || !value || !path) return 0;
    pthread_mutex_lock(&profile_lock);
    text = read_profile(path, &utf16);
    if (!text) text = calloc(1, 1);
    size = strlen(text) + strlen(section) + strlen(key) + strlen(value) + 16;
    out = malloc(size);
    at = find_key(text, section, key, &section_end, &line_end);
    if (at >= 0) {
        snprintf(out, size, "%.*s%s=%s\r\n%s", (int)at, text, key, value, text + line_end);
    } else if (section_end >= 0) {
        snprintf(out, size, "%.*s%s=%s\r\n%s", (int)section_end, text, key, value, text + section_end);
    } else {
        size_t len = strlen(text);
        const char *sep = len > 0 && text[len - 1] != '\n' ? "\r\n" : "";
        snprintf(out, size, "%s%s[%s]\r\n%s=%s\r\n", text, sep, section, key, value);
    }
    ok = write_profile(path, out, utf16);
    free(out);
    free(text);
    pthread_mutex_unlock(&profile_lock);
    return ok;
}

int GetPrivateProfileStringW(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    int utf16 = 0;
    char value[4096];
    const char *found = def ? def : "";
    long section_end, line_end = 0, at;
    char *text;
    size_t n;
    if (!ret || size <= 0) return 0;
    pthread_mutex_lock(&profile_lock);
    text = read_profile(path, &utf16);
    if (text && section && key) {
        at = find_key(text, section, key, &section_end, &line_end);
        if (at >= 0) {
            const char *eq = strchr(text + at, '=');
            trimmed(eq + 1, text + line_end - (text[line_end - 1] == '\n' ? 1 : 0), value, sizeof value);
            found = value;
        }
    }
    n = strlen(found);
    if (n > (size_t)size - 1) {
        n = (size_t)size - 1;
        while (n > 0 && ((unsigned char)found[n] & 0xC0) == 0x80) n--; /* keep whole UTF-8 characters */
    }
    memcpy(ret, found, n);
    ret[n] = 0;
    free(text);
    pthread_mutex_unlock(&profile_lock);
    return (int)n;
}

int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

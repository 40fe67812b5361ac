/*
 * Stand-in for kernel32.dll's WritePrivateProfileStringW, for DNSBLCheck under
 * Mono on Linux. Mono maps kernel32.dll to its own process: built into a shared
 * library (stubs/start) and loaded with LD_PRELOAD, this function is found there.
 * Written from its one caller, Config.SaveLastAddress: sets key=value in
 * [section] of an INI file, leaving every other line as it is.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

/* a UTF-16 string, as Mono passes CharSet.Unicode, as a new UTF-8 string */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    unsigned char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) { *p++ = c; continue; }
        int more = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        *p++ = (0xFF00 >> (more + 1)) | (c >> (6 * more));
        while (more--) *p++ = 0x80 | ((c >> (6 * more)) & 0x3F);
    }
    *p = 0;
    return (char *)s;
}

/* does the text from s to end, trimmed, equal name, ignoring case? */
static int same(const char *s, const char *end, const char *name)
{
    while (end > s && (end[-1] == ' ' || end[-1] == '\t')) end--;
    return (size_t)(end - s) == strlen(name) && strncasecmp(s, name, end - s) == 0;
}

int WritePrivateProfileStringW(const uint16_t *wsection, const uint16_t *wkey, const uint16_t *wvalue, const uint16_t *wfile)
{
    char *section = utf8(wsection), *key = utf8(wkey), *value = utf8(wvalue), *file = utf8(wfile);
    long len = 0;
    char *text;
    FILE *f = fopen(file, "rb");
    if (f) { fseek(f, 0, SEEK_END); len = ftell(f); rewind(f); }
    text = malloc(len + 1);
    if (f) { len = fread(text, 1, len, f); fclose(f); }
    text[len] = 0;
    const char *eol = strstr(text, "\r\n") ? "\r\n" : "\n";
    char *entry = malloc(strlen(section) + strlen(key) + strlen(value) + 12);
    sprintf(entry, "%s=%s%s", key, value, eol);
    char *out = malloc(len + strlen(entry) + strlen(section) + 8), *o = out;
    char *insert = NULL;   /* in out: after the last non-blank line of the section */
    int in = 0, done = 0;
    for (char *line = text; *line; )
    {
        char *end = strchr(line, '\n');
        end = end ? end + 1 : line + strlen(line);
        char *s = line + strspn(line, " \t"), *eq = memchr(s, '=', end - s);
        char *close = *s == '[' ? memchr(s, ']', end - s) : NULL;
        if (close)
            in = same(s + 1 + strspn(s + 1, " \t"), close, section);
        else if (in && !done && eq && same(s, eq, key))
        {
            o = stpcpy(o, entry);
            insert = o;
            done = 1;
            line = end;
            continue;
        }
        memcpy(o, line, end - line);
        o += end - line;
        if (in && *s != '\r' && *s != '\n' && *s) insert = o;
        line = end;
    }
    if (!done)
    {
        char *add = entry;
        if (!insert)
        {
            add = malloc(strlen(section) + strlen(entry) + 8);
            sprintf(add, "[%s]%s%s", section, eol, entry);
            insert = o;
        }
        size_t gap = insert > out && insert[-1] != '\n' ? strlen(eol) : 0, n = strlen(add);
        memmove(insert + gap + n, insert, o - insert);
        memcpy(insert, eol, gap);
        memcpy(insert + gap, add, n);
        o += gap + n;
        if (add != entry) free(add);
    }
    f = fopen(file, "wb");
    int ok = f && fwrite(out, 1, o - out, f) == (size_t)(o - out);
    if (f && fclose(f) != 0) ok = 0;
    free(section); free(key); free(value); free(file); free(text); free(entry); free(out);
    return ok;
}

/* Stand-in for the two kernel32 functions that Program.cs calls, for running it off Windows
   (mapped from KERNEL32.DLL by App.config). Strings are UTF-16, as the W functions take them. */
#include <ctype.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Converts between UTF-8 and UTF-16LE; returns the number of bytes written. */
static size_t convert(const char *to, const char *from, const char *in, size_t in_len, char *out, size_t out_len)
{
    iconv_t cd = iconv_open(to, from);
    char *pin = (char *)in, *pout = out;
    size_t left = out_len;
    iconv(cd, &pin, &in_len, &pout, &left);
    iconv_close(cd);
    return out_len - left;
}

static size_t utf16_len(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

static void to_utf8(const uint16_t *s, char *out, size_t out_len)
{
    size_t n = convert("UTF-8", "UTF-16LE", (const char *)s, utf16_len(s) * 2, out, out_len - 1);
    out[n] = 0;
}

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s))
        s++;
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* Copies at most size - 1 characters and a NUL; returns the count copied. */
static int copy_out(const char *value, uint16_t *buffer, int size)
{
    uint16_t wide[1024];
    int n = (int)(convert("UTF-16LE", "UTF-8", value, strlen(value), (char *)wide, sizeof wide) / 2);
    if (n > size - 1)
        n = size - 1;
    memcpy(buffer, wide, n * 2);
    buffer[n] = 0;
    return n;
}

int GetPrivateProfileStringW(const uint16_t *app_name, const uint16_t *key_name, const uint16_t *default_value,
                             uint16_t *buffer, int size, const uint16_t *file_name)
{
    char section[256], key[256], def[1024], path[1024], line[1024];
    int in_section = 0;
    to_utf8(app_name, section, sizeof section);
    to_utf8(key_name, key, sizeof key);
    to_utf8(default_value, def, sizeof def);
    to_utf8(file_name, path, sizeof path);
    for (char *p = path; *p; p++)
        if (*p == '\\')
            *p = '/';

    FILE *f = fopen(path, "r");
    if (f)
    {
        while (fgets(line, sizeof line, f))
        {
            char *s = trim(line), *eq = strchr(s, '=');
            if (*s == '[' && s[strlen(s) - 1] == ']')
            {
                s[strlen(s) - 1] = 0;
                in_section = strcasecmp(trim(s + 1), section) == 0;
            }
            else if (in_section && eq)
            {
                *eq = 0;
                if (strcasecmp(trim(s), key) == 0)
                {
                    fclose(f);
                    return copy_out(trim(eq + 1), buffer, size);
                }
            }
        }
        fclose(f);
    }
    return copy_out(def, buffer, size);
}

/* The UI language from the locale settings: zh_TW is 0x0404, zh_CN 0x0804, anything else 0x0409. */
int GetUserDefaultUILanguage(void)
{
    const char *names[] = {"LC_ALL", "LC_MESSAGES", "LANG"};
    for (int i = 0; i < 3; i++)
    {
        const char *locale = getenv(names[i]);
        if (locale && *locale)
            return strncmp(locale, "zh_TW", 5) == 0 ? 0x0404 : strncmp(locale, "zh_CN", 5) == 0 ? 0x0804 : 0x0409;
    }
    return 0x0409;
}

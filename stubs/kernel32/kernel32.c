/*
 * Stand-in for the five Windows kernel32 calls that the plug-in's runner control makes
 * (src/DevWebProcess.cs): GetPrivateProfileString reads the INI file for real; the console calls
 * stop the attached process with SIGINT, as Ctrl+C does on Windows.
 */
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/types.h>

static pid_t attached_pid = 0;

/* UTF-16 to UTF-8, cut to the buffer. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        }
        if (c < 0x80)
        {
            out[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
}

/* UTF-8 to UTF-16, cut to size - 1 units; returns the units written. */
static uint32_t to_utf16(const char *in, uint16_t *out, uint32_t size)
{
    const unsigned char *p = (const unsigned char *)in;
    uint32_t n = 0;
    if (size == 0)
    {
        return 0;
    }
    while (*p && n + 1 < size)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && (*p & 0xC0) == 0x80)
        {
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000)
        {
            if (n + 2 >= size)
            {
                break;
            }
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}

static char *trim(char *s)
{
    char *end;
    while (*s == ' ' || *s == '\t')
    {
        s++;
    }
    end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n'))
    {
        *--end = '\0';
    }
    return s;
}

/* The value of key in [section] of the file, else the default; case-insensitive names. */
uint32_t GetPrivateProfileString(const uint16_t *appName, const uint16_t *keyName, const uint16_t *defaultValue,
                                 uint16_t *returnString, uint32_t size, const uint16_t *fileName)
{
    char section[256], key[256], path[4096], line[4096], value[4096];
    int inSection = 0;
    FILE *file;

    to_utf8(appName, section, sizeof section);
    to_utf8(keyName, key, sizeof key);
    to_utf8(fileName, path, sizeof path);
    to_utf8(defaultValue, value, sizeof value);

    file = fopen(path, "r");
    while (file && fgets(line, sizeof line, file))
    {
        char *text = trim(line);
        char *equals;
        if (*text == '[')
        {
            char *close = strchr(text, ']');
            if (close)
            {
                *close = '\0';
                inSection = strcasecmp(trim(text + 1), section) == 0;
            }
        }
        else if (inSection && (equals = strchr(text, '=')) != NULL)
        {
            *equals = '\0';
            if (strcasecmp(trim(text), key) == 0)
            {
                strncpy(value, trim(equals + 1), sizeof value - 1);
                value[sizeof value - 1] = '\0';
                break;
            }
        }
    }
    if (file)
    {
        fclose(file);
    }
    return to_utf16(value, returnString, size);
}

int AttachConsole(uint32_t processId)
{
    attached_pid = (pid_t)processId;
    return 1;
}

int FreeConsole(void)
{
    attached_pid = 0;
    return 1;
}

int SetConsoleCtrlHandler(void *handlerRoutine, int add)
{
    (void)handlerRoutine;
    (void)add;
    return 1;
}

int GenerateConsoleCtrlEvent(uint32_t ctrlEvent, uint32_t processGroupId)
{
    (void)ctrlEvent;
    (void)processGroupId;
    return attached_pid != 0 && kill(attached_pid, SIGINT) == 0;
}

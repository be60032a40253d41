/*
 * Stand-in for the one kernel32 member the service calls off Windows: GetPrivateProfileString.
 * Built to libkernel32.so beside the exe (kernel32.targets). Reads the INI file for real: [section]
 * and key matched without regard to case, the value trimmed, the default copied when the file,
 * section or key is missing; '\' counts as a path separator. Strings are UTF-8, size in bytes.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;

    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

static int copy_out(const char *value, char *retVal, int size)
{
    int n = (int)strlen(value);

    if (size <= 0) return 0;
    if (n > size - 1) n = size - 1;
    memcpy(retVal, value, n);
    retVal[n] = '\0';
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char path[4096], line[4096];
    char *p, *eq, *name;
    int inSection = 0, result = -1;
    FILE *file;

    snprintf(path, sizeof(path), "%s", filePath ? filePath : "");
    for (p = path; *p; p++)
    {
        if (*p == '\\') *p = '/';
    }

    file = fopen(path, "r");
    if (file != NULL)
    {
        while (result < 0 && fgets(line, sizeof(line), file) != NULL)
        {
            p = trim(line);
            if (*p == '[')
            {
                eq = strchr(p, ']');
                if (eq != NULL) *eq = '\0';
                inSection = section != NULL && strcasecmp(trim(p + 1), section) == 0;
            }
            else if (inSection && key != NULL && (eq = strchr(p, '=')) != NULL)
            {
                *eq = '\0';
                name = trim(p);
                if (strcasecmp(name, key) == 0) result = copy_out(trim(eq + 1), retVal, size);
            }
        }
        fclose(file);
    }

    return result >= 0 ? result : copy_out(def ? def : "", retVal, size);
}

/*
 * Stand-in for the native smart-card platform library (Platform64.dll / Platform32.dll), which
 * cannot be had. It exports what CMSPlatformMethods maps, with the signatures of the delegates in
 * CMSPlatformDLLContract. The machine's registry and installed software are played by files in the
 * folder registry/ under the working directory:
 *   registry/middlewares  one installed middleware a line, written by the user:
 *                         UUID;Name;Publisher;Platform;DisplayVersion;VersionMajor;VersionMinor;Revision;BuildNo
 *   registry/ATRMode, registry/EnrollmentMode, registry/SpringCheck  written by the setters.
 * Each export returns 0 on success and a negative code on failure, and appends one line naming
 * itself and its result to the log file when it is given one. A string result is a buffer that
 * the export allocates, freed by FreeStringData.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define EXPORT __attribute__((visibility("default")))

#define PLT_FILENOTREAD -1
#define PLT_NOVERSION   -2
#define PLT_INVALIDMODE -3
#define PLT_STATEFAILED -4

#define REGISTRY "registry"
#define FIELDS 9
#define FIELD_NAME 1
#define FIELD_PUBLISHER 2

static const char *fieldNames[FIELDS] = { "UUID", "Name", "Publisher", "Platform", "DisplayVersion",
    "VersionMajor", "VersionMinor", "Revision", "BuildNo" };

typedef struct { char *text; size_t length, size; } Buffer;

static void append(Buffer *b, const char *format, ...)
{
    va_list args;
    size_t n;

    va_start(args, format);
    n = (size_t)vsnprintf(NULL, 0, format, args);
    va_end(args);
    if (b->length + n + 1 > b->size) {
        b->size = (b->length + n + 1) * 2;
        b->text = realloc(b->text, b->size);
    }
    va_start(args, format);
    vsnprintf(b->text + b->length, n + 1, format, args);
    va_end(args);
    b->length += n;
}

static void appendString(Buffer *b, const char *s)
{
    append(b, "\"");
    for (; *s; s++) {
        if (*s == '"' || *s == '\\')
            append(b, "\\%c", *s);
        else if ((unsigned char)*s < 0x20)
            append(b, "\\u%04x", *s);
        else
            append(b, "%c", *s);
    }
    append(b, "\"");
}

static int giveString(Buffer *b, char **data, unsigned int *length)
{
    *data = b->text;
    *length = (unsigned int)b->length;
    return 0;
}

static int logResult(const char *logFilePath, const char *name, int result)
{
    FILE *log;

    if (logFilePath && *logFilePath && (log = fopen(logFilePath, "a"))) {
        fprintf(log, "%s returned %d\n", name, result);
        fclose(log);
    }
    return result;
}

/* Reads a whole regular file, NUL-terminated; NULL when it cannot be read. */
static char *readFile(const char *path, size_t *length)
{
    struct stat info;
    FILE *file;
    char *text;
    size_t n;

    if (!path || stat(path, &info) != 0 || !S_ISREG(info.st_mode) || !(file = fopen(path, "rb")))
        return NULL;
    text = malloc((size_t)info.st_size + 1);
    n = fread(text, 1, (size_t)info.st_size, file);
    fclose(file);
    text[n] = 0;
    if (length)
        *length = n;
    return text;
}

static void appendState(Buffer *b, const char *name, const char *unset)
{
    char path[64], *value;

    snprintf(path, sizeof path, REGISTRY "/%s", name);
    value = readFile(path, NULL);
    append(b, "%s", value ? value : unset);
    free(value);
}

static int writeState(const char *name, const char *value)
{
    char path[64];
    FILE *file;

    mkdir(REGISTRY, 0755);
    snprintf(path, sizeof path, REGISTRY "/%s", name);
    if (!(file = fopen(path, "w")))
        return PLT_STATEFAILED;
    fputs(value, file);
    fclose(file);
    return 0;
}

static int isOneOf(const char *value, const char *first, const char *second)
{
    return value && (strcmp(value, first) == 0 || strcmp(value, second) == 0);
}

/* Splits the next line of the middleware list into its fields; 0 at the end of the list. */
static int nextMiddleware(char **cursor, char *fields[FIELDS])
{
    char *line, *end;
    int i;

    while (**cursor) {
        line = *cursor;
        end = strchr(line, '\n');
        *cursor = end ? end + 1 : line + strlen(line);
        if (end)
            *end = 0;
        if (end > line && end[-1] == '\r')
            end[-1] = 0;
        if (!*line)
            continue;
        for (i = 0; i < FIELDS; i++) {
            fields[i] = line;
            end = strchr(line, ';');
            if (end && i < FIELDS - 1) {
                *end = 0;
                line = end + 1;
            } else {
                line += strlen(line);
            }
        }
        return 1;
    }
    return 0;
}

static void appendMiddleware(Buffer *b, char *fields[FIELDS])
{
    int i;

    append(b, "{\"Detected\":\"true\"");
    for (i = 0; i < FIELDS; i++) {
        append(b, ",\"%s\":", fieldNames[i]);
        if (strcmp(fieldNames[i], "VersionMajor") == 0 || strcmp(fieldNames[i], "VersionMinor") == 0)
            append(b, "%d", atoi(fields[i]));
        else
            appendString(b, fields[i]);
    }
    append(b, "}");
}

/* Appends the first middleware whose field holds the text, or {"Detected":"false"}; 1 when found. */
static int appendFirstMiddleware(Buffer *b, int field, const char *text)
{
    char *list = readFile(REGISTRY "/middlewares", NULL), *cursor = list, *fields[FIELDS];
    int found = 0;

    while (list && !found && nextMiddleware(&cursor, fields)) {
        if (strstr(fields[field], text)) {
            appendMiddleware(b, fields);
            found = 1;
        }
    }
    if (!found)
        append(b, "{\"Detected\":\"false\"}");
    free(list);
    return found;
}

static unsigned int word(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (unsigned int)p[3] << 24;
}

/* The file version from the VS_FIXEDFILEINFO block of the file's version resource. */
EXPORT int GetFileVersion(const char *filePath, char **versionNo, unsigned int *versionLength, const char *logFilePath)
{
    size_t length, i;
    unsigned char *file = (unsigned char *)readFile(filePath, &length);
    unsigned int ms, ls;
    int result = file ? PLT_NOVERSION : PLT_FILENOTREAD;
    Buffer b = { 0 };

    for (i = 0; file && i + 16 <= length; i++) {
        if (word(file + i) == 0xFEEF04BD && word(file + i + 4) == 0x00010000) {
            ms = word(file + i + 8);
            ls = word(file + i + 12);
            append(&b, "%u.%u.%u.%u", ms >> 16, ms & 0xFFFF, ls >> 16, ls & 0xFFFF);
            result = giveString(&b, versionNo, versionLength);
            break;
        }
    }
    free(file);
    return logResult(logFilePath, "GetFileVersion", result);
}

EXPORT int OberthurMiddlewareDetection(char **JSON, unsigned int *JSONLength, const char *logFilePath)
{
    Buffer b = { 0 };
    int found;

    append(&b, "{\"OTMiddleware\":");
    found = appendFirstMiddleware(&b, FIELD_PUBLISHER, "Oberthur");
    append(&b, "}");
    giveString(&b, JSON, JSONLength);
    return logResult(logFilePath, "OberthurMiddlewareDetection", found);
}

EXPORT int SupportedMiddlewareDetection(char **JSON, unsigned int *JSONLength, const char *logFilePath)
{
    char *list = readFile(REGISTRY "/middlewares", NULL), *cursor = list, *fields[FIELDS];
    const char *separator = "";
    Buffer b = { 0 };

    append(&b, "{\"Middlewares\":{");
    while (list && nextMiddleware(&cursor, fields)) {
        append(&b, "%s", separator);
        appendString(&b, fields[0]);
        append(&b, ":");
        appendMiddleware(&b, fields);
        separator = ",";
    }
    append(&b, "}}");
    free(list);
    return logResult(logFilePath, "SupportedMiddlewareDetection", giveString(&b, JSON, JSONLength));
}

EXPORT int SetATRMiddlewareDetection(const char *ATRMode, const char *logFilePath)
{
    int result = isOneOf(ATRMode, "GEMSAFE", "PIVMINIDRIVER") ? writeState("ATRMode", ATRMode) : PLT_INVALIDMODE;

    return logResult(logFilePath, "SetATRMiddlewareDetection", result);
}

EXPORT int GetATRMiddlewareDetection(char **ATRMode, unsigned int *ATRModeLength, const char *logFilePath)
{
    Buffer b = { 0 };

    appendState(&b, "ATRMode", "");
    return logResult(logFilePath, "GetATRMiddlewareDetection", giveString(&b, ATRMode, ATRModeLength));
}

EXPORT int DetectIdentityAgent(char **JSON, unsigned int *JSONLength, const char *logFilePath)
{
    Buffer b = { 0 };

    append(&b, "{\"IdentityAgent\":");
    appendFirstMiddleware(&b, FIELD_NAME, "Identity Agent");
    append(&b, ",\"SpringCheck\":\"");
    appendState(&b, "SpringCheck", "OFF");
    append(&b, "\"}");
    return logResult(logFilePath, "DetectIdentityAgent", giveString(&b, JSON, JSONLength));
}

EXPORT int SetIdentityAgentSpringCheck(int onOff, const char *logFilePath)
{
    return logResult(logFilePath, "SetIdentityAgentSpringCheck", writeState("SpringCheck", onOff ? "ON" : "OFF"));
}

EXPORT int SwitchEnrollmentMode(const char *mode, const char *logFilePath)
{
    int result = isOneOf(mode, "AGILE", "COMPATIBILITY") ? writeState("EnrollmentMode", mode) : PLT_INVALIDMODE;

    return logResult(logFilePath, "SwitchEnrollmentMode", result);
}

EXPORT int GetEnrollmentMode(char **enrollmentMode, unsigned int *enrollmentModeLength, const char *logFilePath)
{
    Buffer b = { 0 };

    appendState(&b, "EnrollmentMode", "NOT SET");
    return logResult(logFilePath, "GetEnrollmentMode", giveString(&b, enrollmentMode, enrollmentModeLength));
}

EXPORT void FreeStringData(char **data)
{
    if (data) {
        free(*data);
        *data = NULL;
    }
}

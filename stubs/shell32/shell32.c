/*
 * Stand-in for the Windows shell's Recycle Bin call (shell32.dll SHFileOperation), so that the
 * Browser Companion host's own code runs on Linux. It does only what the host asks of it: FO_DELETE of
 * the one path in pFrom moves that file into the freedesktop trash ($XDG_DATA_HOME/Trash, else
 * ~/.local/share/Trash) under a free name and returns 0. Any other request, and any failure, returns
 * non-zero so the host's own error path runs. Built as libshell32.dll.so, found through LD_LIBRARY_PATH.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define FO_DELETE 3

/* The host's SHFILEOPSTRUCT: UTF-16 strings and pointer-sized handles, natural alignment. */
typedef struct
{
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

/* UTF-16 (first string of the double-NUL list) to UTF-8; 0 when it does not fit. */
static int to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        char buf[4];
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (len == 1) buf[0] = (char)c;
        else if (len == 2) { buf[0] = (char)(0xC0 | c >> 6); buf[1] = (char)(0x80 | (c & 0x3F)); }
        else if (len == 3) { buf[0] = (char)(0xE0 | c >> 12); buf[1] = (char)(0x80 | (c >> 6 & 0x3F)); buf[2] = (char)(0x80 | (c & 0x3F)); }
        else { buf[0] = (char)(0xF0 | c >> 18); buf[1] = (char)(0x80 | (c >> 12 & 0x3F)); buf[2] = (char)(0x80 | (c >> 6 & 0x3F)); buf[3] = (char)(0x80 | (c & 0x3F)); }
        if (n + len >= size) return 0;
        memcpy(out + n, buf, len);
        n += len;
    }
    out[n] = '\0';
    return n > 0;
}

static int make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
    {
        if (*p != '/') continue;
        *p = '\0';
        int failed = mkdir(path, 0700) != 0 && errno != EEXIST;
        *p = '/';
        if (failed) return -1;
    }
    return mkdir(path, 0700) != 0 && errno != EEXIST ? -1 : 0;
}

int SHFileOperation(SHFILEOPSTRUCTW *op)
{
    char source[4096], trash[4096], files[4096], target[4096], info[4096];
    if (op == NULL || op->wFunc != FO_DELETE || op->pFrom == NULL || !to_utf8(op->pFrom, source, sizeof source)) return 1;

    const char *data = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    if (data != NULL && data[0] == '/') snprintf(trash, sizeof trash, "%s/Trash", data);
    else if (home != NULL) snprintf(trash, sizeof trash, "%s/.local/share/Trash", home);
    else return 2;
    snprintf(files, sizeof files, "%s/files", trash);
    snprintf(info, sizeof info, "%s/info", trash);
    if (make_dirs(files) != 0 || make_dirs(info) != 0) return 3;

    const char *slash = strrchr(source, '/');
    const char *name = slash != NULL ? slash + 1 : source;
    struct stat st;
    snprintf(target, sizeof target, "%s/%s", files, name);
    for (int i = 1; lstat(target, &st) == 0; i++)
        snprintf(target, sizeof target, "%s/%s.%d", files, name, i);

    if (rename(source, target) != 0) return 4;

    char infoPath[4200], stamp[32];
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    snprintf(infoPath, sizeof infoPath, "%s/%s.trashinfo", info, strrchr(target, '/') + 1);
    FILE *f = fopen(infoPath, "w");
    if (f != NULL)
    {
        fprintf(f, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", source, stamp);
        fclose(f);
    }
    op->fAnyOperationsAborted = 0;
    return 0;
}

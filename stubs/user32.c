/* Stand-in for Windows' user32.dll, built as libuser32.so beside the launcher for Mono to load.
 * A top-level window is a file in $USER32_WINDOWS_DIR (default /tmp/user32-windows) whose first
 * line is "class<TAB>title" in UTF-8; its handle is the file's inode number. What is done to a
 * window is appended to its file; a message box is written to standard error. */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static const char *windows_dir(void)
{
    const char *dir = getenv("USER32_WINDOWS_DIR");
    return dir && *dir ? dir : "/tmp/user32-windows";
}

/* UTF-16 from Mono to a new UTF-8 string; NULL stays NULL. */
static char *utf8(const uint16_t *text)
{
    if (!text) return NULL;
    size_t units = 0;
    while (text[units]) units++;
    size_t in_left = units * 2, out_left = units * 3 + 1;
    char *result = calloc(out_left, 1), *in = (char *)text, *out = result;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    return result;
}

/* Calls found(path, ino, arg) for each window file until it returns non-zero; returns that ino. */
static uintptr_t each_window(int (*found)(const char *, ino_t, void *), void *arg)
{
    DIR *dir = opendir(windows_dir());
    struct dirent *entry;
    uintptr_t result = 0;
    char path[4096];
    struct stat st;
    while (dir && !result && (entry = readdir(dir)))
    {
        snprintf(path, sizeof path, "%s/%s", windows_dir(), entry->d_name);
        if (stat(path, &st) == 0 && S_ISREG(st.st_mode) && found(path, st.st_ino, arg)) result = st.st_ino;
    }
    if (dir) closedir(dir);
    return result;
}

static int matches(const char *path, ino_t ino, void *arg)
{
    char **wanted = arg, line[4096] = "";
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    if (!fgets(line, sizeof line, file)) line[0] = 0;
    fclose(file);
    line[strcspn(line, "\r\n")] = 0;
    char *tab = strchr(line, '\t');
    if (!tab) return 0;
    *tab = 0;
    return (!wanted[0] || strcmp(wanted[0], line) == 0) && (!wanted[1] || strcmp(wanted[1], tab + 1) == 0);
}

struct append { uintptr_t hwnd; const char *text; };

static int append_if_handle(const char *path, ino_t ino, void *arg)
{
    struct append *job = arg;
    if (ino != job->hwnd) return 0;
    FILE *file = fopen(path, "a");
    if (!file) return 0;
    fprintf(file, "%s\n", job->text);
    fclose(file);
    return 1;
}

static int append(void *hwnd, const char *text)
{
    struct append job = { (uintptr_t)hwnd, text };
    return each_window(append_if_handle, &job) != 0;
}

void *FindWindowW(const uint16_t *class_name, const uint16_t *title)
{
    char *wanted[2] = { utf8(class_name), utf8(title) };
    uintptr_t hwnd = each_window(matches, wanted);
    free(wanted[0]);
    free(wanted[1]);
    return (void *)hwnd;
}

int PostMessageA(void *hwnd, int msg, intptr_t w, intptr_t l)
{
    char text[128];
    snprintf(text, sizeof text, "message %d %ld %ld", msg, (long)w, (long)l);
    return append(hwnd, text);
}

int ShowWindowAsync(void *hwnd, int cmd)
{
    char text[32];
    snprintf(text, sizeof text, "show %d", cmd);
    return append(hwnd, text);
}

int SetForegroundWindow(void *hwnd)
{
    return append(hwnd, "foreground");
}

int MessageBoxW(void *hwnd, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char *body = utf8(text), *title = utf8(caption);
    fprintf(stderr, "%s: %s\n", title ? title : "", body ? body : "");
    free(body);
    free(title);
    return 1;
}

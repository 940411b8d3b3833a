/* Stand-in for msi.dll (Windows Installer): MsiInstallProduct installs the package's files with msitools'
   msiextract and reports to the external UI handler as Windows Installer does. Strings are UTF-16. */
#define _XOPEN_SOURCE 700
#include <fcntl.h>
#include <ftw.h>
#include <iconv.h>
#include <signal.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

typedef int (*UIHandler)(void *ctx, unsigned type, const char16_t *msg);
static UIHandler handler;
static unsigned filter;
static void *context;
static int uiLevel = 5;
static char *logPath, dir[4096], stage[4200];
static size_t prefix; /* length of the package path that INSTALLDIR stands for */
static FILE *logf;

#define ERROR 0x01000000u
#define ACTIONSTART 0x08000000u
#define ACTIONDATA 0x09000000u
#define PROGRESS 0x0A000000u
#define IDCANCEL 2

static char *conv(const char *to, const char *from, const char *s, size_t len, size_t unit)
{
    iconv_t cd = iconv_open(to, from);
    size_t outLen = len * 2 + 4;
    char *out = calloc(outLen, 1), *o = out, *in = (char *)s;
    outLen -= unit;
    iconv(cd, &in, &len, &o, &outLen);
    iconv_close(cd);
    return out;
}

static char *utf8(const char16_t *s)
{
    size_t n = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    return conv("UTF-8", "UTF-16LE", (const char *)s, n * 2, 1);
}

/* Sends one message to the handler if its filter takes it, logs it, and returns the handler's answer. */
static int post(unsigned type, const char *fmt, ...)
{
    char msg[8192];
    int r = 0;
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    if (handler && (filter & (1u << (type >> 24)))) {
        char16_t *w = (char16_t *)conv("UTF-16LE", "UTF-8", msg, strlen(msg), 2);
        r = handler(context, type, w);
        free(w);
    }
    if (logf) fprintf(logf, "MSI (c): %u: %s => %d\n", type >> 24, msg, r);
    return r;
}

static int progress(int kind, long n, int f3, int f4)
{
    return post(PROGRESS, "1: %d 2: %ld 3: %d 4: %d ", kind, n, f3, f4);
}

static int action(const char *name, const char *text)
{
    time_t t = time(NULL);
    char hms[16];
    strftime(hms, sizeof hms, "%H:%M:%S", localtime(&t));
    return post(ACTIONSTART, "Action %s: %s. %s", hms, name, text);
}

static int fileData(const char *rel)
{
    const char *slash = strrchr(rel, '/');
    return post(ACTIONDATA, "File: %s,  Directory: %s/%.*s", slash ? slash + 1 : rel, dir,
                slash ? (int)(slash - rel) : 0, rel);
}

/* Creates the folders leading to p. */
static void parents(char *p)
{
    for (char *s = p + 1; (s = strchr(s, '/')); s++) { *s = 0; mkdir(p, 0755); *s = '/'; }
}

/* Removes p, then its folders down to the first base characters of p, each once it is empty. */
static void prune(char *p, size_t base)
{
    unlink(p);
    for (char *s; (s = strrchr(p, '/')) && (size_t)(s - p) >= base;) { *s = 0; if (rmdir(p)) break; }
}

static void removeFile(const char *rel)
{
    char p[8192];
    snprintf(p, sizeof p, "%s/%s", dir, rel);
    prune(p, strlen(dir));
}

/* Starts msiextract on the package, its output line by line, and returns that output. */
static FILE *msiextract(const char *pkg, const char *opt, const char *target, pid_t *pid)
{
    int fd[2];
    if (pipe(fd)) return NULL;
    if (!(*pid = fork())) {
        dup2(fd[1], 1);
        close(fd[0]);
        dup2(open("/dev/null", O_WRONLY), 2);
        execlp("stdbuf", "stdbuf", "-oL", "msiextract", pkg, opt, target, (char *)NULL);
        _exit(127);
    }
    close(fd[1]);
    return fdopen(fd[0], "r");
}

static int readList(FILE *f, char ***list, int n, size_t skip)
{
    char line[4096];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        *list = realloc(*list, (n + 1) * sizeof **list);
        (*list)[n++] = strdup(line + skip);
    }
    return n;
}

static int rmEntry(const char *p, const struct stat *st, int flag, struct FTW *ftw) { return remove(p); }

/* Moves one extracted file from the staging folder into INSTALLDIR; a file that cannot be written
   asks Retry or Cancel, as Windows Installer does. Returns 0, or 1602 or 1603 to stop. */
static unsigned place(const char *rel)
{
    char from[8192], to[8192];
    int r;
    if (fileData(rel + prefix) == IDCANCEL) return 1602;
    snprintf(from, sizeof from, "%s/%s", stage, rel);
    snprintf(to, sizeof to, "%s/%s", dir, rel + prefix);
    for (parents(to); rename(from, to); parents(to))
        if ((r = post(ERROR | 0x15, "Error 1310. Error writing to file: %s.  Verify that you have access to that directory.", to)) != 4)
            return r == IDCANCEL ? 1602 : 1603;
    return 0;
}

int MsiSetInternalUI(int level, void *hwnd)
{
    int old = uiLevel;
    uiLevel = level;
    return old;
}

UIHandler MsiSetExternalUI(UIHandler h, unsigned f, void *ctx)
{
    UIHandler old = handler;
    handler = h, filter = f, context = ctx;
    return old;
}

unsigned MsiEnableLog(unsigned mode, const char16_t *file, unsigned attributes)
{
    free(logPath);
    logPath = utf8(file);
    return 0;
}

static unsigned install(const char *pkg, const char *cmd)
{
    char **files = NULL, **old = NULL, **done = NULL, path[8192];
    int n = 0, m, k;
    pid_t pid;
    FILE *f = msiextract(pkg, "-l", NULL, &pid);
    n = readList(f, &files, 0, 0);
    fclose(f);
    waitpid(pid, NULL, 0);
    if (!n) {
        post(ERROR | 0x10, "This installation package could not be opened. Verify that the package exists and that "
             "you can access it, or contact the application vendor to verify that this is a valid Windows Installer package.");
        return 1619;
    }
    /* msiextract names files from the package's root; INSTALLDIR is the folder all of them share. */
    prefix = strrchr(files[0], '/') - files[0] + 1;
    for (int i = 1; i < n; i++)
        while (prefix && strncmp(files[i], files[0], prefix)) while (--prefix && files[0][prefix - 1] != '/');
    const char *p = strstr(cmd ? cmd : "", "INSTALLDIR=");
    if (!p) return 1639;
    p += 11;
    snprintf(dir, sizeof dir, "%.*s", *p == '"' ? (int)strcspn(p + 1, "\"") : (int)strcspn(p, " "), p + (*p == '"'));

    if (progress(0, n, 0, 1) == IDCANCEL || progress(2, n, 0, 0) == IDCANCEL) return 1602;

    /* An earlier install in this folder is removed first, as a major upgrade does. */
    snprintf(path, sizeof path, "%s/.msi-manifest", dir);
    if ((f = fopen(path, "r"))) {
        m = readList(f, &old, 0, 0);
        fclose(f);
        if (progress(0, m, 0, 0) == IDCANCEL || action("RemoveFiles", "Removing files") == IDCANCEL
            || progress(1, 1, 1, 0) == IDCANCEL) return 1602;
        for (int i = 0; i < m; i++)
            if (fileData(old[i]) == IDCANCEL) return 1602;
        unlink(path);
        for (int i = 0; i < m; i++) removeFile(old[i]);
    }

    if (progress(0, n, 0, 0) == IDCANCEL || action("InstallFiles", "Copying new files") == IDCANCEL
        || progress(1, 1, 1, 0) == IDCANCEL) return 1602;
    /* msiextract writes into a staging folder; each file it has finished moves into INSTALLDIR. */
    snprintf(stage, sizeof stage, "%s/.msiXXXXXX", dir);
    parents(stage);
    if (!mkdtemp(stage) || !(f = msiextract(pkg, "-C", stage, &pid))) return 1603;
    unsigned rc = 0;
    int placed = 0;
    char line[4096];
    /* A file's name is printed as it starts, so the one before it is complete. */
    for (k = 0; !rc && fgets(line, sizeof line, f); k++) {
        line[strcspn(line, "\n")] = 0;
        done = realloc(done, (k + 1) * sizeof *done);
        done[k] = strdup(line);
        if (k && !(rc = place(done[k - 1]))) placed++;
    }
    if (rc) kill(pid, SIGKILL);
    fclose(f);
    waitpid(pid, NULL, 0);
    if (!rc && k && !(rc = place(done[k - 1]))) placed++;
    nftw(stage, rmEntry, 16, FTW_DEPTH | FTW_PHYS);
    if (rc) {
        /* Rollback: the files copied so far are removed in a backward run. */
        progress(0, placed, 1, 0);
        action("Rollback", "Rolling back action:");
        progress(1, 1, 1, 0);
        for (int i = placed - 1; i >= 0; i--) {
            fileData(done[i] + prefix);
            removeFile(done[i] + prefix);
        }
        removeFile("");
        return rc;
    }
    snprintf(path, sizeof path, "%s/.msi-manifest", dir);
    if ((f = fopen(path, "w"))) {
        for (int i = 0; i < k; i++) fprintf(f, "%s\n", done[i] + prefix);
        fclose(f);
    }
    return 0;
}

unsigned MsiInstallProduct(const char16_t *package, const char16_t *commandLine)
{
    char *pkg = utf8(package), *cmd = utf8(commandLine);
    logf = logPath ? fopen(logPath, "w") : NULL;
    if (logf) fprintf(logf, "=== Logging started: %s %s ===\n", pkg, cmd);
    unsigned r = install(pkg, cmd);
    if (logf) { fprintf(logf, "MainEngineThread is returning %u\n", r); fclose(logf); logf = NULL; }
    free(pkg);
    free(cmd);
    return r;
}

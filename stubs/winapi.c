/* Stand-in for Windows: the kernel32, ntdll, user32, gdi32 and shell32 calls that src/Native.cs
   declares, answered from Linux (/proc, signals, libgdiplus and the freedesktop trash). It is not
   part of the program: src/RamGuard.csproj builds it with gcc when not on Windows, and
   RamGuard.exe.config (beside RamGuard.exe) maps the Windows DLL names to it. */
#define _GNU_SOURCE
#include <dirent.h>
#include <ftw.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u
#define STATUS_ACCESS_DENIED 0xC0000022u
#define HANDLE_BASE 0x10000000

/* ---------- memory ---------- */
typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m) {
    uint64_t total = 0, avail = 0, swap = 0, committed = 0, kb;
    char line[256], key[64];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%63[^:]: %lu", key, &kb) != 2) continue;
        if (!strcmp(key, "MemTotal")) total = kb * 1024;
        else if (!strcmp(key, "MemAvailable")) avail = kb * 1024;
        else if (!strcmp(key, "SwapTotal")) swap = kb * 1024;
        else if (!strcmp(key, "Committed_AS")) committed = kb * 1024;
    }
    fclose(f);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->ullTotalPageFile = total + swap;                     /* the commit limit */
    m->ullAvailPageFile = total + swap > committed ? total + swap - committed : 0;
    m->dwMemoryLoad = total ? (uint32_t)((total - avail) * 100 / total) : 0;
    m->ullTotalVirtual = m->ullAvailVirtual = 1ull << 47;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

/* ---------- processes ---------- */
typedef struct {
    int pid, ppid, threads, nice, session;
    uint64_t utime, stime, start;                 /* clock ticks */
    int64_t rss_anon, vm_rss, vm_swap;            /* bytes */
    char name[256];
} PROC;

static int64_t to100ns(uint64_t ticks) { return (int64_t)(ticks * 10000000ull / (uint64_t)sysconf(_SC_CLK_TCK)); }

/* FILETIME of the boot: 100 ns since 1601 */
static int64_t boot_filetime(void) {
    static int64_t bt = 0;
    char line[256];
    long long s;
    if (bt) return bt;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) if (sscanf(line, "btime %lld", &s) == 1) bt = (s + 11644473600ll) * 10000000ll;
    fclose(f);
    return bt;
}

static int read_proc(int pid, PROC *p) {
    char path[64], buf[4096], line[256], exe[4096];
    memset(p, 0, sizeof *p);
    p->pid = pid;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *open = strchr(buf, '('), *close = strrchr(buf, ')');
    if (!open || !close) return 0;
    size_t cl = (size_t)(close - open - 1) < sizeof p->name - 1 ? (size_t)(close - open - 1) : sizeof p->name - 1;
    memcpy(p->name, open + 1, cl);
    p->name[cl] = 0;
    char state;
    long nice, threads;
    if (sscanf(close + 2, "%c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %lu %lu %*d %*d %*d %ld %ld %*d %lu",
               &state, &p->ppid, &p->utime, &p->stime, &nice, &threads, &p->start) != 7) return 0;
    if (state == 'Z') return 0;                   /* exited, not yet reaped: Windows lists no such process */
    p->nice = (int)nice;
    p->threads = (int)threads;
    snprintf(path, sizeof path, "/proc/%d/status", pid);
    if ((f = fopen(path, "r"))) {
        long v;
        unsigned uid;
        while (fgets(line, sizeof line, f)) {
            if (sscanf(line, "Uid: %u", &uid) == 1) p->session = uid == getuid() ? 0 : 1;
            else if (sscanf(line, "RssAnon: %ld", &v) == 1) p->rss_anon = v * 1024;
            else if (sscanf(line, "VmRSS: %ld", &v) == 1) p->vm_rss = v * 1024;
            else if (sscanf(line, "VmSwap: %ld", &v) == 1) p->vm_swap = v * 1024;
        }
        fclose(f);
    }
    /* the executable's base name; kernel threads and unreadable links keep the short name */
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t el = readlink(path, exe, sizeof exe - 1);
    if (el > 0) {
        exe[el] = 0;
        char *del = strstr(exe, " (deleted)");
        if (del) *del = 0;
        char *base = strrchr(exe, '/');
        base = base ? base + 1 : exe;
        size_t bl = strlen(base) < sizeof p->name - 1 ? strlen(base) : sizeof p->name - 1;
        memcpy(p->name, base, bl);
        p->name[bl] = 0;
    }
    return 1;
}

/* Windows starts a new process for a new image; Linux execs it in the same pid, so a process whose image
   is not its parent's counts as created 100 ns after its start. A fork listed before its exec then does
   not lend its name to the image it becomes. */
static int64_t create_time(const PROC *p) {
    char path[64], mine[4096], theirs[4096];
    snprintf(path, sizeof path, "/proc/%d/exe", p->pid);
    ssize_t ml = readlink(path, mine, sizeof mine);
    snprintf(path, sizeof path, "/proc/%d/exe", p->ppid);
    ssize_t tl = readlink(path, theirs, sizeof theirs);
    int forked = ml > 0 && ml == tl && !memcmp(mine, theirs, (size_t)ml);
    return boot_filetime() + to100ns(p->start) + (forked ? 0 : 1);
}

/* UTF-8 to UTF-16; returns the units written (at most max) */
static int utf16(const char *s, size_t len, WCHAR *out, int max) {
    int n = 0;
    for (size_t i = 0; i < len && n < max;) {
        unsigned char c = (unsigned char)s[i];
        uint32_t cp;
        int k = c < 0x80 ? 1 : c >= 0xF0 ? 4 : c >= 0xE0 ? 3 : c >= 0xC0 ? 2 : 1;
        cp = k == 1 ? c : k == 2 ? c & 0x1F : k == 3 ? c & 0x0F : c & 0x07;
        for (int j = 1; j < k && i + j < len; j++) cp = (cp << 6) | ((unsigned char)s[i + j] & 0x3F);
        i += k;
        if (cp >= 0x10000) {
            if (n + 2 > max) break;
            cp -= 0x10000;
            out[n++] = (WCHAR)(0xD800 + (cp >> 10));
            out[n++] = (WCHAR)(0xDC00 + (cp & 0x3FF));
        } else out[n++] = (WCHAR)cp;
    }
    return n;
}

static int base_priority(int nice) {
    return nice >= 15 ? 4 : nice > 0 ? 6 : nice == 0 ? 8 : nice >= -10 ? 10 : 13;
}

#define PUT(T, off, v) (*(T *)(rec + (off)) = (T)(v))

/* class 5: one SYSTEM_PROCESS_INFORMATION record (256 bytes) per process, its name after it */
uint32_t NtQuerySystemInformation(int cls, uint8_t *buf, int len, int *ret) {
    if (cls != 5) return 0xC0000003u;   /* STATUS_INVALID_INFO_CLASS */
    DIR *d = opendir("/proc");
    if (!d) return STATUS_ACCESS_DENIED;
    struct dirent *e;
    size_t need = 0, last = 0;
    int any = 0;
    PROC p;
    WCHAR name[256];
    while ((e = readdir(d))) {
        int pid = atoi(e->d_name);
        if (pid <= 0 || !read_proc(pid, &p)) continue;
        int nl = utf16(p.name, strlen(p.name), name, 255);
        size_t size = (256 + (size_t)nl * 2 + 2 + 7) & ~(size_t)7;
        if (need + size <= (size_t)len) {
            uint8_t *rec = buf + need;
            memset(rec, 0, size);
            if (any) *(uint32_t *)(buf + last) = (uint32_t)(need - last);  /* the previous record points here */
            PUT(uint32_t, 4, p.threads);
            PUT(int64_t, 8, p.rss_anon);
            PUT(uint64_t, 24, (p.utime + p.stime) * 30000000ull);     /* moves with CPU use */
            PUT(int64_t, 32, create_time(&p));
            PUT(int64_t, 40, to100ns(p.utime));
            PUT(int64_t, 48, to100ns(p.stime));
            PUT(uint16_t, 56, nl * 2);
            PUT(uint16_t, 58, nl * 2 + 2);
            PUT(uintptr_t, 64, (uintptr_t)(rec + 256));
            PUT(int32_t, 72, base_priority(p.nice));
            PUT(uintptr_t, 80, p.pid);
            PUT(uintptr_t, 88, p.ppid == 1 ? 0 : p.ppid);            /* Linux hands an orphan to pid 1 */
            PUT(uint32_t, 100, p.session);
            PUT(int64_t, 144, p.vm_rss);
            PUT(int64_t, 200, p.rss_anon + p.vm_swap);
            memcpy(rec + 256, name, (size_t)nl * 2);
            last = need;
            any = 1;
        }
        need += size;
    }
    closedir(d);
    if (ret) *ret = (int)need;
    return need > (size_t)len ? STATUS_INFO_LENGTH_MISMATCH : 0;
}

static int handle_pid(intptr_t h) { return h == -1 ? getpid() : (int)((h - HANDLE_BASE) / 4); }

/* a handle carries the pid; none for a process that is gone, has exited or can't be signalled */
intptr_t OpenProcess(uint32_t access, BOOL inherit, uint32_t pid) {
    PROC p;
    (void)access; (void)inherit;
    return kill((pid_t)pid, 0) == 0 && read_proc((int)pid, &p) ? HANDLE_BASE + (intptr_t)pid * 4 : 0;
}

BOOL CloseHandle(intptr_t h) { (void)h; return 1; }
intptr_t GetCurrentProcess(void) { return -1; }

BOOL GetProcessTimes(intptr_t h, int64_t *create, int64_t *exit_, int64_t *kernel, int64_t *user) {
    PROC p;
    if (!read_proc(handle_pid(h), &p)) return 0;
    *create = create_time(&p);
    *exit_ = 0;
    *kernel = to100ns(p.stime);
    *user = to100ns(p.utime);
    return 1;
}

BOOL TerminateProcess(intptr_t h, uint32_t code) { (void)code; return kill(handle_pid(h), SIGKILL) == 0; }

/* Linux can't empty another process's working set: success while the process lives */
BOOL SetProcessWorkingSetSize(intptr_t h, intptr_t min, intptr_t max) { (void)min; (void)max; return kill(handle_pid(h), 0) == 0; }

/* class 60: the command line as a UNICODE_STRING followed by its text */
uint32_t NtQueryInformationProcess(intptr_t h, int cls, uint8_t *buf, int len, int *ret) {
    char raw[65536];
    WCHAR text[32767];
    if (cls != 60) return 0xC0000003u;
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/cmdline", handle_pid(h));
    FILE *f = fopen(path, "r");
    if (!f) return STATUS_ACCESS_DENIED;
    size_t n = fread(raw, 1, sizeof raw, f);
    fclose(f);
    while (n > 0 && raw[n - 1] == 0) n--;
    for (size_t i = 0; i < n; i++) if (raw[i] == 0) raw[i] = ' ';
    int units = utf16(raw, n, text, 32766);
    int need = 16 + units * 2 + 2;
    if (ret) *ret = need;
    if (len < need) return STATUS_INFO_LENGTH_MISMATCH;
    uint8_t *rec = buf;
    PUT(uint16_t, 0, units * 2);
    PUT(uint16_t, 2, units * 2 + 2);
    PUT(uintptr_t, 8, (uintptr_t)(buf + 16));
    memcpy(buf + 16, text, (size_t)units * 2);
    PUT(uint16_t, 16 + units * 2, 0);
    return 0;
}

/* ---------- user32: there are no Windows windows here ---------- */
BOOL SetProcessDPIAware(void) { return 1; }
BOOL AllowSetForegroundWindow(uint32_t pid) { (void)pid; return 1; }
intptr_t GetForegroundWindow(void) { return 0; }
uint32_t GetWindowThreadProcessId(intptr_t w, uint32_t *pid) { (void)w; if (pid) *pid = 0; return 0; }
BOOL EnumWindows(void *cb, intptr_t l) { (void)cb; (void)l; return 1; }
BOOL IsWindowVisible(intptr_t w) { (void)w; return 1; }
int GetClassName(intptr_t w, WCHAR *s, int max) { (void)w; if (max > 0) s[0] = 0; return 0; }
int GetWindowText(intptr_t w, WCHAR *s, int max) { (void)w; if (max > 0) s[0] = 0; return 0; }
BOOL IsIconic(intptr_t w) { (void)w; return 0; }
BOOL ShowWindow(intptr_t w, int cmd) { (void)w; (void)cmd; return 1; }
BOOL SetForegroundWindow(intptr_t w) { (void)w; return 1; }

/* ---------- libgdiplus: Mono's Bitmap.GetHicon and Region.FromHrgn work on its objects ---------- */
extern int GdipDisposeImage(void *image);
extern int GdipCreatePath(int fillMode, void **path);
extern int GdipAddPathArcI(void *path, int x, int y, int w, int h, float start, float sweep);
extern int GdipClosePathFigure(void *path);
extern int GdipDeletePath(void *path);
extern int GdipCreateRegionPath(void *path, void **region);
extern int GdipDeleteRegion(void *region);

BOOL DestroyIcon(void *icon) { return GdipDisposeImage(icon) == 0; }

void *CreateRoundRectRgn(int l, int t, int r, int b, int w, int h) {
    void *path = NULL, *rgn = NULL;
    if (GdipCreatePath(0, &path) != 0) return NULL;
    GdipAddPathArcI(path, l, t, w, h, 180, 90);
    GdipAddPathArcI(path, r - w, t, w, h, 270, 90);
    GdipAddPathArcI(path, r - w, b - h, w, h, 0, 90);
    GdipAddPathArcI(path, l, b - h, w, h, 90, 90);
    GdipClosePathFigure(path);
    GdipCreateRegionPath(path, &rgn);
    GdipDeletePath(path);
    return rgn;
}

BOOL DeleteObject(void *obj) { return obj && GdipDeleteRegion(obj) == 0; }

/* ---------- shell32: the freedesktop trash of this user, for the drive "/" ---------- */
typedef struct { uint32_t cbSize; int64_t i64Size, i64NumItems; } SHQUERYRBINFO;

static void trash_dir(char *out, size_t cap, const char *sub) {
    const char *x = getenv("XDG_DATA_HOME");
    if (x && *x) snprintf(out, cap, "%s/Trash/%s", x, sub);
    else snprintf(out, cap, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", sub);
}

static int64_t rb_bytes;
static int sum_size(const char *p, const struct stat *st, int type, struct FTW *ftw) {
    (void)p; (void)ftw;
    if (type == FTW_F) rb_bytes += st->st_size;
    return 0;
}
static int remove_entry(const char *p, const struct stat *st, int type, struct FTW *ftw) {
    (void)st; (void)type;
    if (ftw->level > 0) remove(p);
    return 0;
}

int SHQueryRecycleBin(const WCHAR *root, SHQUERYRBINFO *info) {
    char dir[4096];
    if (!root || root[0] != '/' || root[1] != 0) return (int)0x80004005;   /* E_FAIL: no such drive */
    trash_dir(dir, sizeof dir, "files");
    info->i64Size = info->i64NumItems = 0;
    DIR *d = opendir(dir);
    if (!d) return 0;
    struct dirent *e;
    while ((e = readdir(d))) if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) info->i64NumItems++;
    closedir(d);
    rb_bytes = 0;
    nftw(dir, sum_size, 16, FTW_PHYS);
    info->i64Size = rb_bytes;
    return 0;
}

int SHEmptyRecycleBin(intptr_t w, const WCHAR *root, uint32_t flags) {
    char dir[4096];
    (void)w; (void)flags;
    if (root && (root[0] != '/' || root[1] != 0)) return (int)0x80004005;
    trash_dir(dir, sizeof dir, "files");
    nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    trash_dir(dir, sizeof dir, "info");
    nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    return 0;
}

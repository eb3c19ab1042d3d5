/* Stand-in for the native albeBex DLL ("vWindows.dll", declared in albeBex/AlbeBexDLL.cs) under Mono on Linux.
 * It plays the Windows desktop: the process is on the active session, capture hands out a plain
 * image (gradient, a moving bar, a square at the mouse), injected input and audio playback are
 * only recorded, the virtual webcam keeps the last frame's size (key pushes, the opening of playback
 * and webcam frames are logged), JPEG goes through libturbojpeg, two Start Menu applications are
 * found (every file has the same plain icon), the clipboard holds text. Desktop size: ALBEBEX_DESKTOP_SIZE=WxH (default 1280x720). */
#include <pthread.h>
#include <signal.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <time.h>
#include <unistd.h>
#include <turbojpeg.h>

typedef void (*log_cb)(int severity, const char *tag, const char *message);
typedef bool (*cancel_cb)(void);
typedef bool (*enum_cb)(const uint16_t *fileName, const uint16_t *baseModuleName, const uint16_t *description, const uint16_t *source, bool isLink,
    const uint16_t *linkPath, const uint16_t *linkArguments, const uint16_t *linkDescription, int linkIconIndex, const uint16_t *linkIconPath, const uint16_t *linkWorkingDirectory);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static log_cb logger;
static int desk_w, desk_h;
static unsigned frame_no;
static int mouse_display, mouse_x, mouse_y, mouse_events, key_events, touch_events, last_key;
static long long audio_bytes;
static bool audio_open;
static int cam_w, cam_h, cam_frames;
static uint16_t *clipboard;

static void say(int severity, const char *fmt, ...)
{
    char line[256];
    va_list ap;
    if (!logger) return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    logger(severity, "albeBexDLL", line);
}

static void desktop_size(void)
{
    const char *s = getenv("ALBEBEX_DESKTOP_SIZE");
    int w, h;
    if (desk_w) return;
    if (!s || sscanf(s, "%dx%d", &w, &h) != 2 || w < 16 || h < 16) { w = 1280; h = 720; }
    desk_h = h; desk_w = w;
}

/* Process and session */
void ProcessInitialize(log_cb callback, bool isRemoteServer)
{
    logger = callback;
    desktop_size();
    say('I', "ProcessInitialize(isRemoteServer=%d): desktop %dx%d", isRemoteServer, desk_w, desk_h);
}
void ProcessExit(void) { say('I', "ProcessExit"); }
void SessionShutdown(void) { say('I', "SessionShutdown"); audio_open = false; }
/* This process runs on session 1; the active session is 1 unless ALBEBEX_ACTIVE_SESSION names another
 * (as when the user switches to another Windows session). */
void GetActiveSession(bool *isConnected, uint32_t *sessionId)
{
    const char *s = getenv("ALBEBEX_ACTIVE_SESSION");
    *isConnected = true;
    *sessionId = s ? (uint32_t)atoi(s) : 1;
}
bool IsCurrentProcessOnActiveSession(uint32_t sessionId) { return sessionId == 1; }
void OnRemoteServerConfigurationChange(bool isClientConnected) { say('D', "OnRemoteServerConfigurationChange(%d)", isClientConnected); }
void TurnOffTopmostOnAllWindows(void) { say('D', "TurnOffTopmostOnAllWindows"); }

/* Layout of ClientDataTypes.PerformanceMetrics (Pack=1, 26 ints). */
struct metrics {
    int physKB, freeVirtPct, availPct, usedPct, processors, cpuPct, perCpu[12];
    int disksFreePct, disksFreeKB, appDiskFreePct, appDiskFreeKB, procCpu, procCpuUser, procCpuPriv, procMemKB;
};
/* CPU figures: the busy share of the jiffies in /proc/stat (all CPUs, then each of the first 12) and this process's
 * user and kernel jiffies (/proc/self/stat) against all CPUs' jiffies, since the last call (the first: since boot). */
static unsigned long long cpu_last_total[13], cpu_last_idle[13], proc_last_user, proc_last_sys;
static int busy_pct(int i, unsigned long long total, unsigned long long idle)
{
    unsigned long long dt = total - cpu_last_total[i], di = idle - cpu_last_idle[i];
    cpu_last_total[i] = total; cpu_last_idle[i] = idle;
    return dt ? (int)((dt - di) * 100 / dt) : 0;
}
static void cpu_metrics(struct metrics *m)
{
    char line[512];
    unsigned long long v[8], t, total = 0, all_dt = 0, user, sys;
    int cpu, j;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return;
    while (fgets(line, sizeof line, f) && !strncmp(line, "cpu", 3)) {
        cpu = line[3] == ' ' ? -1 : atoi(line + 3);
        memset(v, 0, sizeof v);
        sscanf(strchr(line, ' '), "%llu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
        t = 0;
        for (j = 0; j < 8; j++) t += v[j];
        if (cpu < 0) { total = t; all_dt = t - cpu_last_total[0]; m->cpuPct = busy_pct(0, t, v[3] + v[4]); }
        else if (cpu < 12) m->perCpu[cpu] = busy_pct(cpu + 1, t, v[3] + v[4]);
    }
    fclose(f);
    if (!total || !(f = fopen("/proc/self/stat", "r"))) return;
    /* fields 14 and 15 (utime, stime), after the command name in parentheses */
    if (fgets(line, sizeof line, f) && strrchr(line, ')')
        && sscanf(strrchr(line, ')') + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu", &user, &sys) == 2 && all_dt) {
        m->procCpuUser = (int)((user - proc_last_user) * 100 / all_dt);
        m->procCpuPriv = (int)((sys - proc_last_sys) * 100 / all_dt);
        m->procCpu = m->procCpuUser + m->procCpuPriv;
        proc_last_user = user; proc_last_sys = sys;
    }
    fclose(f);
}
void GetPerformanceMetrics(struct metrics *m)
{
    long pages = sysconf(_SC_PHYS_PAGES), avail = sysconf(_SC_AVPHYS_PAGES), page = sysconf(_SC_PAGESIZE), rss = 0;
    struct statvfs fs;
    FILE *statm;
    memset(m, 0, sizeof *m);
    pthread_mutex_lock(&lock);
    cpu_metrics(m);
    pthread_mutex_unlock(&lock);
    if ((statm = fopen("/proc/self/statm", "r"))) {
        if (fscanf(statm, "%*s %ld", &rss) == 1) m->procMemKB = (int)(rss * (page / 1024));
        fclose(statm);
    }
    m->physKB = (int)(pages * (page / 1024));
    m->availPct = pages > 0 ? (int)(avail * 100 / pages) : 0;
    m->freeVirtPct = m->availPct;
    m->usedPct = 100 - m->availPct;
    m->processors = (int)sysconf(_SC_NPROCESSORS_ONLN);
    if (statvfs("/", &fs) == 0 && fs.f_blocks > 0) {
        m->disksFreePct = m->appDiskFreePct = (int)(fs.f_bavail * 100 / fs.f_blocks);
        m->disksFreeKB = m->appDiskFreeKB = (int)(fs.f_bavail * (fs.f_frsize / 1024));
    }
}
void MemoryRelease(void *p, bool freeRequested) { if (freeRequested) free(p); }

/* Launchable applications: two Start Menu links; every file has a plain 32x32 BGRA icon. */
static const char *apps[][4] = {
    { "C:\\Windows\\System32\\notepad.exe", "notepad.exe", "Notepad", "C:\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\Accessories\\Notepad.lnk" },
    { "C:\\Windows\\System32\\calc.exe", "calc.exe", "Calculator", "C:\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\Calculator.lnk" },
};
static uint16_t *widen(const char *s, uint16_t *out)
{
    int i = 0;
    do out[i] = (unsigned char)s[i]; while (s[i++]);
    return out;
}
int vUpdateApplications(cancel_cb cancelled) { return cancelled && cancelled() ? 0 : 1; }
int vEnumApplications(enum_cb callback)
{
    uint16_t file[128], module[32], name[32], source[16], link[128], none[1] = { 0 };
    int i;
    for (i = 0; i < 2; i++)
        if (!callback(widen(apps[i][0], file), widen(apps[i][1], module), widen(apps[i][2], name), widen("Start Menu", source), true,
                      widen(apps[i][3], link), none, name, 0, none, none))
            return i + 1;
    return 2;
}
void updateIconsForAllRunningStoreApps(void) {}
void *GetIconByteBufferFromFilepath(const uint16_t *fileName, int *width, int *height, int *bytes)
{
    uint32_t *icon;
    int i;
    *width = *height = *bytes = 0;
    if (!fileName || !fileName[0] || !(icon = malloc(32 * 32 * 4))) return NULL;
    for (i = 0; i < 32 * 32; i++) icon[i] = 0xff2060c0;   /* B c0, G 60, R 20, A ff */
    *width = *height = 32; *bytes = 32 * 32 * 4;
    return icon;
}
void GetIconByteBufferFromFilepathFreeMemory(void *p) { free(p); }

/* Displays and desktop capture: one primary display at 0,0. */
int GetDisplayCount(void) { return 1; }
bool GetDisplayCapabilities(int index, int *x, int *y, int *w, int *h, int *dpi, bool *primary)
{
    desktop_size();
    *x = *y = 0; *w = desk_w; *h = desk_h; *dpi = 96; *primary = index == 0;
    return index == 0;
}
uint8_t *DesktopCaptureFrame(int index, int *w, int *h)
{
    uint8_t *img, *p;
    int x, y, bar, mx, my;
    desktop_size();
    *w = desk_w; *h = desk_h;
    if (index != 0 || !(img = malloc((size_t)desk_w * desk_h * 4))) return NULL;
    pthread_mutex_lock(&lock);
    bar = (int)(frame_no++ * 8 % (unsigned)desk_w); mx = mouse_x; my = mouse_y;
    pthread_mutex_unlock(&lock);
    for (y = 0, p = img; y < desk_h; y++)
        for (x = 0; x < desk_w; x++, p += 4) {
            bool white = (x >= bar && x < bar + 16) || (x >= mx && x < mx + 12 && y >= my && y < my + 12);
            p[0] = white ? 255 : (uint8_t)(255 * y / desk_h);   /* B */
            p[1] = white ? 255 : 64;                          /* G */
            p[2] = white ? 255 : (uint8_t)(255 * x / desk_w);   /* R */
            p[3] = 255;
        }
    return img;
}

/* JPEG. ClientDataTypes.EPixelFormat: RGB, BGR, RGBX, BGRX, XBGR, XRGB, RGBA, BGRA, ABGR, ARGB. */
static int tj_format(int pf)
{
    static const int map[] = { TJPF_RGB, TJPF_BGR, TJPF_RGBX, TJPF_BGRX, TJPF_XBGR, TJPF_XRGB, TJPF_RGBA, TJPF_BGRA, TJPF_ABGR, TJPF_ARGB };
    return pf >= 0 && pf < 10 ? map[pf] : -1;
}
int JpegGetMaxCompressBufferSize(int w, int h) { return (int)tjBufSize(w, h, TJSAMP_444); }
void *JpegCompress(const uint8_t *src, int w, int h, int pf, uint8_t *dst, uint32_t *dstSize, int quality)
{
    tjhandle tj;
    unsigned long size = *dstSize;
    int rc, fmt = tj_format(pf);
    if (!src || !dst || fmt < 0 || size < tjBufSize(w, h, TJSAMP_420) || !(tj = tjInitCompress())) return NULL;
    rc = tjCompress2(tj, src, w, 0, h, fmt, &dst, &size, TJSAMP_420, quality, TJFLAG_NOREALLOC);
    if (rc != 0) say('E', "JpegCompress: %s", tjGetErrorStr2(tj));
    tjDestroy(tj);
    if (rc != 0) return NULL;
    *dstSize = (uint32_t)size;
    return dst;
}
void *JpegDecompressArrayOffset(const uint8_t *jpeg, int offset, uint32_t size, uint8_t *dst, int w, int h, int pf, bool upsideDown)
{
    tjhandle tj;
    uint8_t *out = dst;
    int jw, jh, sub, cs, fmt = tj_format(pf), ok = 0;
    if (!jpeg || fmt < 0 || !(tj = tjInitDecompress())) return NULL;
    if (tjDecompressHeader3(tj, jpeg + offset, size, &jw, &jh, &sub, &cs) != 0)
        say('E', "JpegDecompressArrayOffset: %s", tjGetErrorStr2(tj));
    else if (jw != w || jh != h)
        say('E', "JpegDecompressArrayOffset: image is %dx%d, expected %dx%d", jw, jh, w, h);
    else if (!out && !(out = malloc((size_t)w * h * tjPixelSize[fmt])))
        say('E', "JpegDecompressArrayOffset: out of memory");
    else if (tjDecompress2(tj, jpeg + offset, size, out, w, 0, h, fmt, upsideDown ? TJFLAG_BOTTOMUP : 0) != 0)
        say('E', "JpegDecompressArrayOffset: %s", tjGetErrorStr2(tj));
    else
        ok = 1;
    tjDestroy(tj);
    if (!ok && out != dst) free(out);
    return ok ? out : NULL;
}

/* The client's entry of the "jpeg" library (RemoteRequestManager.cs), mapped here as well. */
void *JpegDecompressAndroidArrayOffset(const uint8_t *jpeg, int offset, int size, uint8_t *dst, int w, int h, int pf, bool upsideDown)
{
    return JpegDecompressArrayOffset(jpeg, offset, (uint32_t)size, dst, w, h, pf, upsideDown);
}

/* Running applications, as the Windows shell sees them: each process started on this desktop (the server
 * hands over the pid its launch returned) has a window of its own on display 0, a rectangle whose
 * picture is plain (a title bar over a colour of its own). The processes are real: they are found in
 * /proc (their name, program and command line), a window goes once its process has ended, and closing
 * one asks its process to end (SIGTERM, as WM_CLOSE) and, when forced, ends it (SIGKILL) after a wait. */
typedef bool (*running_cb)(int window, uint32_t pid, const uint16_t *moduleName, const uint16_t *description, const uint16_t *caption,
    const uint16_t *fileName, int displayIndex, int x, int y, int width, int height);
struct window { int id, pid, x, y, w, h; unsigned long long start; };
static struct window windows[32];
static int window_count, window_ids = 0x10000;

/* The start time of a live process (0 when it has ended or is a zombie). */
static unsigned long long process_start(int pid)
{
    char path[64], buf[1024], *p, state;
    unsigned long long start = 0;
    FILE *f;
    size_t n;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (!(f = fopen(path, "r"))) return 0;
    n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    if (!(p = strrchr(buf, ')')) || sscanf(p + 2, "%c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %*d %*d %llu", &state, &start) != 2) return 0;
    return state == 'Z' || state == 'X' ? 0 : start;
}
static struct window *find_window(int id)
{
    int i;
    for (i = 0; i < window_count; i++)
        if (windows[i].id == id && process_start(windows[i].pid) == windows[i].start) return &windows[i];
    return NULL;
}
void ShellProcessStarted(int pid)
{
    unsigned long long start = process_start(pid);
    int n;
    desktop_size();
    pthread_mutex_lock(&lock);
    if (start && window_count < 32) {
        n = window_ids % 4;
        windows[window_count++] = (struct window){ window_ids++, pid, 60 + 40 * n, 40 + 30 * n, desk_w / 2, desk_h / 2, start };
    }
    pthread_mutex_unlock(&lock);
    say('D', "ShellProcessStarted(%d): %s", pid, start ? "window created" : "no such process");
}
static void read_text(const char *path, char *text, size_t size, bool args)
{
    FILE *f = fopen(path, "r");
    size_t n = f ? fread(text, 1, size - 1, f) : 0, i;
    if (f) fclose(f);
    while (n > 0 && (text[n - 1] == '\n' || text[n - 1] == 0)) n--;
    for (i = 0; args && i < n; i++) if (!text[i]) text[i] = ' ';
    text[n] = 0;
}
int vEnumRunningApplications(running_cb callback)
{
    char path[64], comm[64], exe[256], cmdline[256], *base;
    uint16_t module[256], name[64], caption[256], file[256];
    struct window found[32];
    int i, n = 0, count;
    pthread_mutex_lock(&lock);
    for (i = 0; i < window_count; i++)
        if (process_start(windows[i].pid) == windows[i].start) windows[n++] = windows[i];
    window_count = count = n;
    memcpy(found, windows, sizeof found);
    pthread_mutex_unlock(&lock);
    for (i = 0; i < count; i++) {
        snprintf(path, sizeof path, "/proc/%d/comm", found[i].pid);
        read_text(path, comm, sizeof comm, false);
        snprintf(path, sizeof path, "/proc/%d/cmdline", found[i].pid);
        read_text(path, cmdline, sizeof cmdline, true);
        snprintf(path, sizeof path, "/proc/%d/exe", found[i].pid);
        n = (int)readlink(path, exe, sizeof exe - 1);
        exe[n > 0 ? n : 0] = 0;
        base = strrchr(exe, '/');
        if (!callback(found[i].id, (uint32_t)found[i].pid, widen(base ? base + 1 : exe, module), widen(comm, name), widen(cmdline, caption), widen(exe, file),
                      0, found[i].x, found[i].y, found[i].w, found[i].h))
            return i + 1;
    }
    return count;
}
/* BGRA, w x h: a 24-pixel title bar over a colour made from the pid. */
uint8_t *WindowCaptureFrame(int window, int *w, int *h)
{
    struct window *found, copy;
    uint8_t *img, *p;
    int x, y;
    *w = *h = 0;
    pthread_mutex_lock(&lock);
    found = find_window(window);
    if (found) copy = *found;
    pthread_mutex_unlock(&lock);
    if (!found || !(img = malloc((size_t)copy.w * copy.h * 4))) return NULL;
    for (y = 0, p = img; y < copy.h; y++)
        for (x = 0; x < copy.w; x++, p += 4) {
            bool bar = y < 24;
            p[0] = bar ? 120 : (uint8_t)(copy.pid * 37);
            p[1] = bar ? 40 : (uint8_t)(copy.pid * 91);
            p[2] = bar ? 20 : (uint8_t)(copy.pid * 53);
            p[3] = 255;
        }
    *w = copy.w; *h = copy.h;
    return img;
}
struct closing { int pid, waitMs; unsigned long long start; };
static void *force_close(void *arg)
{
    struct closing c = *(struct closing *)arg;
    free(arg);
    usleep((useconds_t)c.waitMs * 1000);
    if (process_start(c.pid) == c.start) {
        kill(c.pid, SIGKILL);
        say('D', "WindowClose: process %d ended", c.pid);
    }
    return NULL;
}
bool WindowClose(int window, bool forceClose, int waitMs)
{
    struct window *found;
    struct closing *c;
    pthread_t thread;
    int pid = 0;
    unsigned long long start = 0;
    pthread_mutex_lock(&lock);
    if ((found = find_window(window))) { pid = found->pid; start = found->start; }
    pthread_mutex_unlock(&lock);
    if (!pid) return false;
    say('D', "WindowClose(%d, %d, %d): process %d asked to close", window, forceClose, waitMs, pid);
    kill(pid, SIGTERM);
    if (forceClose && (c = malloc(sizeof *c))) {
        *c = (struct closing){ pid, waitMs > 0 ? waitMs : 0, start };
        if (pthread_create(&thread, NULL, force_close, c) == 0) pthread_detach(thread);
        else free(c);
    }
    return true;
}

/* Hooks: with mouse or keyboard events on, each click, scroll and key given as input is queued for the
 * server (as Windows' low-level hooks see injected input); without its passthru it stops there and
 * does not reach the desktop. */
struct hooked { int isKey, display, x, y, code, type, axis, amount, modifiers; };   /* code: the button (-1 for a scroll) or the key */
static struct hooked hooked[64];
static int hooked_first, hooked_count;
static bool hook_mouse, hook_mouse_passthru, hook_keys, hook_keys_passthru;
void InputHookControl(bool mouseEvents, bool mousePassthru, bool keyboardEvents, bool keyboardPassthru)
{
    pthread_mutex_lock(&lock);
    hook_mouse = mouseEvents; hook_mouse_passthru = mousePassthru; hook_keys = keyboardEvents; hook_keys_passthru = keyboardPassthru;
    if (!hook_mouse && !hook_keys) hooked_count = 0;
    pthread_mutex_unlock(&lock);
}
/* Called with the lock held; true when the input stops at the hook. */
static bool hook(int isKey, int code, int type, int axis, int amount, int modifiers)
{
    if (isKey ? !hook_keys : !hook_mouse) return false;
    if (hooked_count < 64)
        hooked[(hooked_first + hooked_count++) % 64] = (struct hooked){ isKey, mouse_display, mouse_x, mouse_y, code, type, axis, amount, modifiers };
    return !(isKey ? hook_keys_passthru : hook_mouse_passthru);
}
bool InputHookNextEvent(bool *isKey, int *display, int *x, int *y, int *code, int *type, int *axis, int *amount, int *modifiers)
{
    struct hooked e;
    pthread_mutex_lock(&lock);
    if (hooked_count == 0) { pthread_mutex_unlock(&lock); return false; }
    e = hooked[hooked_first];
    hooked_first = (hooked_first + 1) % 64; hooked_count--;
    pthread_mutex_unlock(&lock);
    *isKey = e.isKey; *display = e.display; *x = e.x; *y = e.y; *code = e.code; *type = e.type; *axis = e.axis; *amount = e.amount; *modifiers = e.modifiers;
    return true;
}

/* Input: recorded (unless a hook stops it), not delivered anywhere. */
void InputMouseSetPosition(int display, int x, int y)
{
    pthread_mutex_lock(&lock);
    mouse_display = display; mouse_x = x; mouse_y = y; mouse_events++;
    pthread_mutex_unlock(&lock);
}
void InputMouseClick(int button, int clickType, int modifiers)
{
    pthread_mutex_lock(&lock); if (!hook(0, button, clickType, 0, 0, modifiers)) mouse_events++; pthread_mutex_unlock(&lock);
}
void InputMouseScroll(int axis, int amount, int modifiers)
{
    pthread_mutex_lock(&lock); if (!hook(0, -1, 0, axis, amount, modifiers)) mouse_events++; pthread_mutex_unlock(&lock);
}
void InputKeyPush(int virtualKeyCode, int upDown)
{
    pthread_mutex_lock(&lock); if (!hook(1, virtualKeyCode, upDown, 0, 0, 0)) { key_events++; last_key = virtualKeyCode; } pthread_mutex_unlock(&lock);
    say('D', "InputKeyPush(0x%x, %d)", virtualKeyCode, upDown);
}
void InputTouchClick(int display, int x, int y, int eventType)
{
    (void)eventType;
    pthread_mutex_lock(&lock);
    mouse_display = display; mouse_x = x; mouse_y = y; touch_events++;
    pthread_mutex_unlock(&lock);
}
void GetLastMousePosition(int *display, int *x, int *y)
{
    pthread_mutex_lock(&lock); *display = mouse_display; *x = mouse_x; *y = mouse_y; pthread_mutex_unlock(&lock);
}
void InputSendSAS(void) { say('D', "InputSendSAS"); }
void GetInputCounts(int *mouse, int *keys, int *touches, int *lastKey)
{
    pthread_mutex_lock(&lock);
    *mouse = mouse_events; *keys = key_events; *touches = touch_events; *lastKey = last_key;
    pthread_mutex_unlock(&lock);
}

/* Audio playback is counted; the virtual webcam keeps the last frame's size. */
void AudioPlaybackStreamWrite(const uint8_t *data, int offset, int count, long long sequenceNumber)
{
    bool opened;
    (void)data; (void)offset; (void)sequenceNumber;
    pthread_mutex_lock(&lock);
    opened = !audio_open; audio_open = true;
    if (count > 0) audio_bytes += count;
    pthread_mutex_unlock(&lock);
    if (opened) say('D', "AudioPlaybackStream opened");
}
void AudioPlaybackStreamClose(void) { audio_open = false; say('D', "AudioPlaybackStreamClose"); }
long long AudioPlaybackStreamGetBytesWritten(void)
{
    long long n;
    pthread_mutex_lock(&lock); n = audio_bytes; pthread_mutex_unlock(&lock);
    return n;
}
void VirtualWebcamSendRGBData(const uint8_t *rgb24, int w, int h)
{
    (void)rgb24;
    pthread_mutex_lock(&lock); cam_w = w; cam_h = h; cam_frames++; pthread_mutex_unlock(&lock);
    say('D', "VirtualWebcamSendRGBData(%dx%d)", w, h);
}
void VirtualWebcamGetFrameInfo(int *w, int *h, int *frames)
{
    pthread_mutex_lock(&lock); *w = cam_w; *h = cam_h; *frames = cam_frames; pthread_mutex_unlock(&lock);
}

/* Audio endpoints as Windows has them: two playback devices and one recording device, each with its volume
 * (0-100) and mute state, kept for the life of the process; the id "" names the default playback device.
 * A capture stream gives what its device plays as time passes, in whole frames of 16-bit stereo PCM at
 * 48 kHz: a 440 Hz triangle tone scaled by the volume, silent when muted (a recording device plays nothing). */
typedef bool (*audio_cb)(const uint16_t *deviceId, const uint16_t *description, const uint16_t *friendlyName,
    bool isRecording, bool isEnabled, bool isDefault, bool isDefaultCommunications);
static struct audio_device {
    const char *id, *description, *name;
    bool recording, enabled, isDefault, isDefaultComm, muted;
    uint32_t volume;
} audio_devices[] = {
    { "{0.0.0.00000000}.{5f1c2a10-0001-4a00-9000-000000000001}", "Speakers", "Speakers (High Definition Audio Device)", false, true, true, true, false, 80 },
    { "{0.0.0.00000000}.{5f1c2a10-0002-4a00-9000-000000000002}", "Headphones", "Headphones (USB Audio Device)", false, true, false, false, false, 60 },
    { "{0.0.1.00000000}.{5f1c2a10-0003-4a00-9000-000000000003}", "Microphone", "Microphone (High Definition Audio Device)", true, true, true, true, false, 70 },
};
#define AUDIO_DEVICES (int)(sizeof audio_devices / sizeof audio_devices[0])
static struct audio_device *capture_device;
static struct timespec capture_start;
static long long capture_samples;   /* samples per channel handed out since the start */

static struct audio_device *audio_find(const uint16_t *id)
{
    struct audio_device *d;
    int j;
    for (d = audio_devices; id && d < audio_devices + AUDIO_DEVICES; d++) {
        if (!id[0]) {
            if (!d->recording && d->isDefault) return d;
            continue;
        }
        for (j = 0; id[j] && id[j] == (unsigned char)d->id[j]; j++) ;
        if (!id[j] && !d->id[j]) return d;
    }
    return NULL;
}
int AudioEnumDevices(audio_cb callback)
{
    uint16_t id[64], description[32], name[64];
    int i;
    for (i = 0; i < AUDIO_DEVICES; i++) {
        struct audio_device d;
        pthread_mutex_lock(&lock); d = audio_devices[i]; pthread_mutex_unlock(&lock);
        if (!callback(widen(d.id, id), widen(d.description, description), widen(d.name, name), d.recording, d.enabled, d.isDefault, d.isDefaultComm))
            return i + 1;
    }
    return AUDIO_DEVICES;
}
/* The device becomes the default (communications) one of its kind, playback or recording. */
bool AudioSetDefaultDevice(const uint16_t *id, bool isDefault, bool isDefaultCommunications)
{
    struct audio_device *d = audio_find(id);
    int i;
    if (!d) return false;
    pthread_mutex_lock(&lock);
    for (i = 0; i < AUDIO_DEVICES; i++)
        if (audio_devices[i].recording == d->recording) {
            if (isDefault) audio_devices[i].isDefault = &audio_devices[i] == d;
            if (isDefaultCommunications) audio_devices[i].isDefaultComm = &audio_devices[i] == d;
        }
    pthread_mutex_unlock(&lock);
    return true;
}
bool AudioGetState(const uint16_t *id, uint32_t *volume, bool *muted)
{
    struct audio_device *d = audio_find(id);
    if (!d) return false;
    pthread_mutex_lock(&lock); *volume = d->volume; *muted = d->muted; pthread_mutex_unlock(&lock);
    return true;
}
bool AudioSetVolume(const uint16_t *id, uint32_t volume)
{
    struct audio_device *d = audio_find(id);
    if (!d || volume > 100) return false;
    pthread_mutex_lock(&lock); d->volume = volume; pthread_mutex_unlock(&lock);
    return true;
}
bool AudioSetMute(const uint16_t *id, bool muted)
{
    struct audio_device *d = audio_find(id);
    if (!d) return false;
    pthread_mutex_lock(&lock); d->muted = muted; pthread_mutex_unlock(&lock);
    return true;
}
bool AudioCaptureStart(const uint16_t *id, int *sampleRate, int *channels)
{
    struct audio_device *d = audio_find(id);
    if (!d) return false;
    pthread_mutex_lock(&lock);
    capture_device = d; capture_samples = 0;
    clock_gettime(CLOCK_MONOTONIC, &capture_start);
    pthread_mutex_unlock(&lock);
    *sampleRate = 48000; *channels = 2;
    say('D', "AudioCaptureStart(%s)", d->description);
    return true;
}
/* Fills frame with the next size bytes once the device has played them; returns size, or 0 when not yet. */
int AudioCaptureRead(int16_t *frame, int size)
{
    struct timespec now;
    long long played, n;
    int i, amplitude;
    clock_gettime(CLOCK_MONOTONIC, &now);
    pthread_mutex_lock(&lock);
    played = (now.tv_sec - capture_start.tv_sec) * 48000LL + (now.tv_nsec - capture_start.tv_nsec) * 48LL / 1000000;
    if (!capture_device || played - capture_samples < size / 4) { pthread_mutex_unlock(&lock); return 0; }
    amplitude = capture_device->recording || capture_device->muted ? 0 : 16000 * (int)capture_device->volume / 100;
    for (i = 0; i < size / 4; i++) {
        n = (capture_samples + i) * 440 % 48000;    /* phase of the tone, 0..47999 */
        frame[2 * i] = frame[2 * i + 1] = (int16_t)(amplitude * (n < 24000 ? n - 12000 : 36000 - n) / 12000);
    }
    capture_samples += size / 4;
    pthread_mutex_unlock(&lock);
    return size;
}
void AudioCaptureStop(void)
{
    pthread_mutex_lock(&lock); capture_device = NULL; pthread_mutex_unlock(&lock);
    say('D', "AudioCaptureStop");
}

/* Clipboard: UTF-16 text; ClipboardGetText hands out a copy, released with MemoryRelease(p, true). */
void ClipboardSetText(const uint16_t *text)
{
    size_t n = 0;
    uint16_t *copy;
    while (text && text[n]) n++;
    if (!(copy = calloc(n + 1, 2))) return;
    if (n) memcpy(copy, text, n * 2);
    pthread_mutex_lock(&lock); free(clipboard); clipboard = copy; pthread_mutex_unlock(&lock);
}
uint16_t *ClipboardGetText(void)
{
    size_t n = 0;
    uint16_t *copy;
    pthread_mutex_lock(&lock);
    while (clipboard && clipboard[n]) n++;
    if ((copy = calloc(n + 1, 2)) && n) memcpy(copy, clipboard, n * 2);
    pthread_mutex_unlock(&lock);
    return copy;
}

/*
 * STAND-IN for Windows: user32, gdi32, dwmapi, shell32 and kernel32, as far as Native.cs calls
 * them. Windows is the host the program watches; it can't run here, so this library lets the
 * program's own code run under Mono on Linux. It is not Windows and draws nothing:
 *  - window queries find no windows (the live desktop is empty; --fake feeds windows instead);
 *  - a DIB section is real zeroed memory that LayeredSurface draws into;
 *  - showing, placing and layering windows succeed without drawing (there is no compositor);
 *  - the shell accepts notifications; DWM and process queries fail.
 * app.config beside this file maps the Windows DLL names to it.
 */
#include <stdint.h>
#include <stdlib.h>

typedef int BOOL;
typedef void *HANDLE;

/* ---- user32: no windows ---- */
BOOL EnumWindows(void *callback, intptr_t lparam) { (void)callback; (void)lparam; return 1; }
BOOL IsWindow(HANDLE h) { (void)h; return 0; }
BOOL IsWindowVisible(HANDLE h) { (void)h; return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
HANDLE GetAncestor(HANDLE h, unsigned flags) { (void)h; (void)flags; return 0; }
HANDLE GetWindow(HANDLE h, unsigned cmd) { (void)h; (void)cmd; return 0; }
int GetWindowLongW(HANDLE h, int index) { (void)h; (void)index; return 0; }
unsigned GetWindowThreadProcessId(HANDLE h, unsigned *pid) { (void)h; if (pid) *pid = 0; return 0; }
BOOL GetWindowRect(HANDLE h, void *rect) { (void)h; (void)rect; return 0; }
int GetWindowTextLengthW(HANDLE h) { (void)h; return 0; }
int GetWindowTextW(HANDLE h, uint16_t *text, int max) { (void)h; if (text && max > 0) text[0] = 0; return 0; }
int GetClassNameW(HANDLE h, uint16_t *text, int max) { (void)h; if (text && max > 0) text[0] = 0; return 0; }
HANDLE MonitorFromWindow(HANDLE h, unsigned flags) { (void)h; (void)flags; return 0; }
BOOL GetMonitorInfoW(HANDLE m, void *info) { (void)m; (void)info; return 0; }
HANDLE GetDC(HANDLE h) { (void)h; return 0; }
int ReleaseDC(HANDLE h, HANDLE dc) { (void)h; (void)dc; return 0; }
HANDLE SetWinEventHook(unsigned min, unsigned max, HANDLE module, void *proc, unsigned pid, unsigned thread, unsigned flags)
{ (void)min; (void)max; (void)module; (void)proc; (void)pid; (void)thread; (void)flags; return 0; }
BOOL UnhookWinEvent(HANDLE hook) { (void)hook; return 1; }

/* ---- user32: window changes succeed without drawing ---- */
BOOL ShowWindow(HANDLE h, int cmd) { (void)h; (void)cmd; return 1; }
BOOL SetWindowPos(HANDLE h, HANDLE after, int x, int y, int cx, int cy, unsigned flags)
{ (void)h; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags; return 1; }
BOOL UpdateLayeredWindow(HANDLE h, HANDLE screen, void *dest, void *size, HANDLE source, void *at, int key, void *blend, unsigned flags)
{ (void)h; (void)screen; (void)dest; (void)size; (void)source; (void)at; (void)key; (void)blend; (void)flags; return 1; }
BOOL DestroyIcon(HANDLE icon) { (void)icon; return 1; }

/* ---- gdi32: memory DCs and DIB sections ---- */
typedef struct object { int kind; void *bits; struct object *selected; } object;
enum { DC = 1, BITMAP = 2, STOCK = 3 };
/* What a new DC holds before anything is selected into it; never freed. */
static object stock_bitmap = { STOCK, 0, 0 };

typedef struct {
    uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage; int32_t biXPelsPerMeter, biYPelsPerMeter; uint32_t biClrUsed, biClrImportant;
} header;

HANDLE CreateCompatibleDC(HANDLE dc)
{
    (void)dc;
    object *o = calloc(1, sizeof(object));
    if (!o) return 0;
    o->kind = DC;
    o->selected = &stock_bitmap;
    return o;
}

BOOL DeleteDC(HANDLE dc)
{
    object *o = dc;
    if (!o || o->kind != DC) return 0;
    free(o);
    return 1;
}

HANDLE SelectObject(HANDLE dc, HANDLE obj)
{
    object *o = dc;
    if (!o || o->kind != DC || !obj) return 0;
    object *previous = o->selected;
    o->selected = obj;
    return previous;
}

HANDLE CreateDIBSection(HANDLE dc, const header *h, unsigned usage, void **bits, HANDLE section, unsigned offset)
{
    (void)dc; (void)usage; (void)section; (void)offset;
    if (bits) *bits = 0;
    if (!h || h->biWidth <= 0 || h->biHeight == 0 || h->biBitCount == 0) return 0;
    int64_t rows = h->biHeight < 0 ? -(int64_t)h->biHeight : h->biHeight;
    /* Every DIB row is padded to whole 32-bit words. */
    int64_t stride = (((int64_t)h->biWidth * h->biBitCount + 31) / 32) * 4;
    object *o = calloc(1, sizeof(object));
    if (!o) return 0;
    o->kind = BITMAP;
    o->bits = calloc((size_t)rows, (size_t)stride);
    if (!o->bits) { free(o); return 0; }
    if (bits) *bits = o->bits;
    return o;
}

BOOL DeleteObject(HANDLE obj)
{
    object *o = obj;
    if (!o) return 0;
    if (o->kind == BITMAP) { free(o->bits); free(o); }
    return 1;
}

int GetDeviceCaps(HANDLE dc, int index) { (void)dc; (void)index; return 96; }

/* ---- dwmapi: no attributes ---- */
int DwmGetWindowAttribute(HANDLE h, int attribute, void *value, int size) { (void)h; (void)attribute; (void)value; (void)size; return (int)0x80004005; /* E_FAIL */ }

/* ---- shell32: the user accepts notifications (QUNS_ACCEPTS_NOTIFICATIONS) ---- */
int SHQueryUserNotificationState(int *state) { if (state) *state = 5; return 0; }

/* ---- kernel32: no process can be opened ---- */
HANDLE OpenProcess(unsigned access, BOOL inherit, unsigned pid) { (void)access; (void)inherit; (void)pid; return 0; }
BOOL QueryFullProcessImageNameW(HANDLE process, unsigned flags, uint16_t *path, int *size) { (void)process; (void)flags; (void)path; (void)size; return 0; }
BOOL CloseHandle(HANDLE h) { (void)h; return 1; }

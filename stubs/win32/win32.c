/* Stand-in for Windows: Mono on Linux has no user32, gdi32, dwmapi or kernel32. This library
 * answers each function that Bradevex calls as Windows does when the call succeeds, so the
 * program's own code runs unchanged. Nothing here reaches a real window: it is not Windows.
 * The process is unpackaged, unless the environment variable STUB_PACKAGE_FULL_NAME names a
 * package: then GetCurrentPackageFullName answers as for a Store copy.
 * Built by src/Bradevex.csproj with `cc -shared -fPIC`; app.config maps the DLL names here. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef void *HANDLE;
typedef uint16_t WCHAR;

/* Every GDI object handed out is one of these, so DeleteObject knows what it frees. */
enum { OBJ_BITMAP = 1, OBJ_DC = 2, OBJ_REGION = 3 };
typedef struct { int kind; void *bits; HANDLE selected; } object;

static object stock_bitmap = { OBJ_BITMAP, NULL, NULL };
static object screen_dc = { OBJ_DC, NULL, NULL };

static object *make(int kind) {
    object *o = calloc(1, sizeof(object));
    if (o) o->kind = kind;
    return o;
}

/* ---- user32 ---- */
BOOL SetProcessDpiAwarenessContext(HANDLE value) { return 1; }
BOOL SetProcessDPIAware(void) { return 1; }
BOOL PostMessage(HANDLE hwnd, int msg, intptr_t w, intptr_t l) { return 1; }
intptr_t SendMessage(HANDLE hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessageW(HANDLE hwnd, int msg, intptr_t w, intptr_t l) { return 0; }

/* Registered messages live in 0xC000..0xFFFF; the same name always gets the same number. */
#define MAX_NAMES 64
static WCHAR *names[MAX_NAMES];
static int name_count;
static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }
int RegisterWindowMessageW(const WCHAR *name) {
    if (!name || !name[0]) return 0;
    size_t n = wlen(name);
    for (int i = 0; i < name_count; i++)
        if (wlen(names[i]) == n && memcmp(names[i], name, n * sizeof(WCHAR)) == 0) return 0xC000 + i;
    if (name_count == MAX_NAMES) return 0;
    names[name_count] = malloc((n + 1) * sizeof(WCHAR));
    memcpy(names[name_count], name, (n + 1) * sizeof(WCHAR));
    return 0xC000 + name_count++;
}
int RegisterWindowMessage(const WCHAR *name) { return RegisterWindowMessageW(name); }

/* The affinity is kept per window, as Windows does, and read back by GetWindowDisplayAffinity. */
#define MAX_WINDOWS 256
static HANDLE aff_window[MAX_WINDOWS];
static uint32_t aff_value[MAX_WINDOWS];
static int aff_count;
BOOL SetWindowDisplayAffinity(HANDLE hwnd, uint32_t affinity) {
    if (!hwnd) return 0;
    for (int i = 0; i < aff_count; i++)
        if (aff_window[i] == hwnd) { aff_value[i] = affinity; return 1; }
    if (aff_count == MAX_WINDOWS) return 0;
    aff_window[aff_count] = hwnd; aff_value[aff_count++] = affinity;
    return 1;
}
BOOL GetWindowDisplayAffinity(HANDLE hwnd, uint32_t *affinity) {
    *affinity = 0;
    for (int i = 0; i < aff_count; i++)
        if (aff_window[i] == hwnd) *affinity = aff_value[i];
    return hwnd != NULL;
}

HANDLE GetDC(HANDLE hwnd) { return &screen_dc; }
int ReleaseDC(HANDLE hwnd, HANDLE hdc) { return 1; }
BOOL UpdateLayeredWindow(HANDLE hwnd, HANDLE dst, void *pt, void *size, HANDLE src, void *srcpt,
                         uint32_t key, void *blend, uint32_t flags) { return 1; }
/* After a successful call the system owns the region; this stand-in has no use for it. */
int SetWindowRgn(HANDLE hwnd, HANDLE rgn, BOOL redraw) {
    object *o = rgn;
    if (o && o->kind == OBJ_REGION) free(o);
    return 1;
}

/* ---- gdi32 ---- */
HANDLE CreateCompatibleDC(HANDLE hdc) {
    object *dc = make(OBJ_DC);
    if (dc) dc->selected = &stock_bitmap;
    return dc;
}
HANDLE SelectObject(HANDLE hdc, HANDLE obj) {
    object *dc = hdc;
    if (!dc || dc->kind != OBJ_DC || !obj) return NULL;
    HANDLE old = dc->selected;
    dc->selected = obj;
    return old;
}
BOOL DeleteDC(HANDLE hdc) {
    object *dc = hdc;
    if (!dc || dc->kind != OBJ_DC || dc == &screen_dc) return 0;
    free(dc);
    return 1;
}
BOOL DeleteObject(HANDLE obj) {
    object *o = obj;
    if (!o || o == &stock_bitmap) return 0;
    if (o->kind == OBJ_BITMAP) free(o->bits);
    free(o);
    return 1;
}
HANDLE CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h) { return make(OBJ_REGION); }

typedef struct {
    int32_t biSize, biWidth, biHeight; int16_t biPlanes, biBitCount;
    int32_t biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

/* The pixels are really allocated: ModalBackdrop writes its shadow straight into them. */
HANDLE CreateDIBSection(HANDLE hdc, const BITMAPINFOHEADER *bmi, uint32_t usage, void **bits,
                        HANDLE section, uint32_t offset) {
    *bits = NULL;
    if (!bmi || bmi->biWidth <= 0 || bmi->biHeight == 0 || bmi->biBitCount <= 0) return NULL;
    size_t rows = (size_t)(bmi->biHeight < 0 ? -(int64_t)bmi->biHeight : bmi->biHeight);
    size_t stride = (((size_t)bmi->biWidth * bmi->biBitCount + 31) / 32) * 4;
    object *o = make(OBJ_BITMAP);
    if (!o) return NULL;
    o->bits = calloc(rows, stride);
    if (!o->bits) { free(o); return NULL; }
    *bits = o->bits;
    return o;
}

/* ---- dwmapi ---- */
int DwmFlush(void) { return 0; }
int DwmSetWindowAttribute(HANDLE hwnd, int attr, const void *value, int size) { return hwnd ? 0 : (int)0x80070006; }

/* ---- kernel32 ---- */
/* An unpackaged process, as Windows answers it (APPMODEL_ERROR_NO_PACKAGE), unless
 * STUB_PACKAGE_FULL_NAME names a package: then a packaged one, whose name is handed back as
 * Windows does. Package names are plain ASCII, so each byte becomes one WCHAR. */
int GetCurrentPackageFullName(uint32_t *length, WCHAR *name) {
    const char *full = getenv("STUB_PACKAGE_FULL_NAME");
    if (!full || !full[0]) { if (length) *length = 0; return 15700; }
    if (!length) return 87;
    uint32_t need = (uint32_t)strlen(full) + 1;  /* the terminating null counted */
    if (!name || *length < need) { *length = need; return 122; }
    for (uint32_t i = 0; i < need; i++) name[i] = (unsigned char)full[i];
    *length = need;
    return 0;
}

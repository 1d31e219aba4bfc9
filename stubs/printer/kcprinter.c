/* Plain stand-ins of devices for KC Kasir under Mono (mapped in by dllmap in RalnoTec.exe.config):
 * - winspool.drv OpenPrinter/ClosePrinter/DocumentProperties and gdi32.dll CreateDC/GetDeviceCaps/
 *   DeleteDC, the printer driver: the printers are the CUPS queues, and each queue's PPD gives its
 *   forms, custom-size limits, unprintable margins and resolution;
 * - user32.dll GetAsyncKeyState, the keyboard: read from the X server's key state (DISPLAY).
 * The clipboard calls (user32.dll OpenClipboard/GetClipboardData, kernel32.dll GlobalLock/...) are
 * not here: under Mono no path reaches them, as its clipboard always claims a file list.
 * Strings arrive as UTF-16 (CharSet.Unicode). Build: gcc -shared -fPIC kcprinter.c -lcups -lX11 */
#include <cups/cups.h>
#include <cups/ppd.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

#define DEVMODE_SIZE 220 /* public DEVMODEW, no driver-private bytes */
#define DM_ORIENTATION 1
#define DM_PAPERSIZE 2
#define DM_PAPERLENGTH 4
#define DM_PAPERWIDTH 8
#define DMPAPER_USER 256

/* Windows form numbers of the standard sizes the queues' PPDs name. */
static const struct { int number; const char *name; } forms[] = { { 1, "Letter" }, { 9, "A4" }, { 11, "A5" } };

/* One sheet in points: size and unprintable margins, plus its Windows form number. */
typedef struct { double width, length, left, bottom, right, top; int number; } sheet;
typedef struct { int dpix, dpiy; sheet paper; } device;

static char *utf8(const uint16_t *s) {
    if (!s) return NULL;
    size_t n = 0; while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00); }
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

static int16_t rd16(const uint8_t *p) { int16_t v; memcpy(&v, p, 2); return v; }
static void wr16(uint8_t *p, int16_t v) { memcpy(p, &v, 2); }
static uint32_t rd32(const uint8_t *p) { uint32_t v; memcpy(&v, p, 4); return v; }
static void wr32(uint8_t *p, uint32_t v) { memcpy(p, &v, 4); }

/* The queue's PPD with its defaults and the saved lpoptions marked; NULL for a queue CUPS lacks. */
static ppd_file_t *load(const char *name) {
    const char *file = name ? cupsGetPPD(name) : NULL;
    if (!file) return NULL;
    ppd_file_t *ppd = ppdOpenFile(file);
    unlink(file);
    if (!ppd) return NULL;
    ppdMarkDefaults(ppd);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL);
    if (dest) { cupsMarkOptions(ppd, dest->num_options, dest->options); cupsFreeDests(1, dest); }
    return ppd;
}

static sheet of_size(const ppd_size_t *s) {
    sheet r = { s->width, s->length, s->left, s->bottom, s->width - s->right, s->length - s->top, DMPAPER_USER };
    for (size_t i = 0; i < sizeof forms / sizeof forms[0]; i++)
        if (!strcmp(s->name, forms[i].name)) r.number = forms[i].number;
    return r;
}

/* The sheet the driver accepts for a DEVMODE: a numbered form the queue has, or a custom size
 * within the queue's limits; anything else gets the queue's default sheet. */
static int pick(ppd_file_t *ppd, const uint8_t *dm, sheet *out) {
    if (dm) {
        uint32_t fields = rd32(dm + 72);
        int paper = rd16(dm + 78), length = rd16(dm + 80), width = rd16(dm + 82);
        if ((fields & DM_PAPERSIZE) && paper != DMPAPER_USER) {
            for (size_t i = 0; i < sizeof forms / sizeof forms[0]; i++) {
                ppd_size_t *s = forms[i].number == paper ? ppdPageSize(ppd, forms[i].name) : NULL;
                if (s) { *out = of_size(s); return 1; }
            }
        } else if ((fields & (DM_PAPERLENGTH | DM_PAPERWIDTH)) == (DM_PAPERLENGTH | DM_PAPERWIDTH) && length > 0 && width > 0 && ppd->variable_sizes) {
            double w = width * 72 / 254.0, l = length * 72 / 254.0;
            if (w >= ppd->custom_min[0] - .01 && w <= ppd->custom_max[0] + .01 && l >= ppd->custom_min[1] - .01 && l <= ppd->custom_max[1] + .01) {
                sheet c = { w, l, ppd->custom_margins[0], ppd->custom_margins[1], ppd->custom_margins[2], ppd->custom_margins[3], DMPAPER_USER };
                *out = c; return 1;
            }
        }
    }
    ppd_size_t *def = ppdPageSize(ppd, NULL);
    if (!def) return 0;
    *out = of_size(def);
    return 1;
}

static void put(uint8_t *dm, const char *name, sheet s) {
    memset(dm, 0, DEVMODE_SIZE);
    for (int i = 0; i < 31 && name[i]; i++) wr16(dm + 2 * i, (uint8_t)name[i] < 0x80 ? name[i] : '?');
    wr16(dm + 64, 0x401); wr16(dm + 68, DEVMODE_SIZE);
    wr32(dm + 72, DM_ORIENTATION | DM_PAPERSIZE | DM_PAPERLENGTH | DM_PAPERWIDTH);
    wr16(dm + 76, 1); wr16(dm + 78, s.number);
    wr16(dm + 80, lround(s.length * 254 / 72)); wr16(dm + 82, lround(s.width * 254 / 72));
}

/* ---- winspool.drv ---- */
int OpenPrinter(const uint16_t *name, void **printer, void *defaults) {
    char *n = utf8(name);
    cups_dest_t *dest = n && *n ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, n, NULL) : NULL;
    if (!dest) { free(n); *printer = NULL; return 0; }
    cupsFreeDests(1, dest);
    *printer = n;
    return 1;
}

int ClosePrinter(void *printer) { free(printer); return printer != NULL; }

/* Mode 0 gives the DEVMODE size; DM_OUT_BUFFER (2) writes the accepted sheet, merged from the
 * input DEVMODE when DM_IN_BUFFER (8) is set. Returns 1 (IDOK) or -1. */
int DocumentProperties(void *hwnd, void *printer, const uint16_t *name, uint8_t *out, const uint8_t *in, int mode) {
    if (!printer) return -1;
    if (mode == 0) return DEVMODE_SIZE;
    ppd_file_t *ppd = load(printer);
    sheet s;
    int ok = ppd && pick(ppd, (mode & 8) ? in : NULL, &s);
    if (ppd) ppdClose(ppd);
    if (!ok) return -1;
    if ((mode & 2) && out) put(out, printer, s);
    return 1;
}

/* ---- gdi32.dll ---- */
void *CreateDC(const uint16_t *driver, const uint16_t *name, const uint16_t *output, const uint8_t *devmode) {
    char *n = utf8(name);
    ppd_file_t *ppd = load(n);
    device *dc = NULL;
    sheet s;
    if (ppd && pick(ppd, devmode, &s)) {
        int x = 0, y = 0;
        ppd_attr_t *res = ppdFindAttr(ppd, "DefaultResolution", NULL);
        int got = res && res->value ? sscanf(res->value, "%dx%d", &x, &y) : 0;
        if (got == 1) y = x;
        if (got >= 1 && x > 0 && y > 0) { dc = malloc(sizeof *dc); dc->dpix = x; dc->dpiy = y; dc->paper = s; }
    }
    if (ppd) ppdClose(ppd);
    free(n);
    return dc;
}

int GetDeviceCaps(void *handle, int index) {
    device *dc = handle;
    if (!dc) return 0;
    sheet *s = &dc->paper;
    int width = lround(s->width * dc->dpix / 72), height = lround(s->length * dc->dpiy / 72);
    int left = lround(s->left * dc->dpix / 72), top = lround(s->top * dc->dpiy / 72);
    switch (index) {
    case 88: return dc->dpix;   /* LOGPIXELSX */
    case 90: return dc->dpiy;   /* LOGPIXELSY */
    case 110: return width;     /* PHYSICALWIDTH */
    case 111: return height;    /* PHYSICALHEIGHT */
    case 112: return left;      /* PHYSICALOFFSETX */
    case 113: return top;       /* PHYSICALOFFSETY */
    case 8: return width - left - lround(s->right * dc->dpix / 72);     /* HORZRES */
    case 10: return height - top - lround(s->bottom * dc->dpiy / 72);   /* VERTRES */
    default: return 0;
    }
}

int DeleteDC(void *dc) { free(dc); return dc != NULL; }

/* ---- user32.dll: the high bit is set while the key is held; Control (17) is either Control key,
 * 65-90 are the letter keys ---- */
static int held(Display *x, const char *keys, KeySym sym) {
    KeyCode code = XKeysymToKeycode(x, sym);
    return code && (keys[code / 8] >> (code % 8) & 1);
}

int16_t GetAsyncKeyState(int key) {
    static Display *x;
    char keys[32];
    if (!x && !(x = XOpenDisplay(NULL))) return 0;
    XQueryKeymap(x, keys);
    int down = key == 17 ? held(x, keys, XK_Control_L) || held(x, keys, XK_Control_R)
             : key >= 65 && key <= 90 ? held(x, keys, XK_a + key - 65) : 0;
    return down ? (int16_t)0x8000 : 0;
}

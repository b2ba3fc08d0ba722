/*
 * user32.c - the desktop of libdwstub.so: one monitor, the game's window and the windows this
 * process creates (user32), with kernel32's GetModuleHandleW and winmm's timeBeginPeriod. Part of
 * the stand-in for Windows and window capture described in dw.h: a plain desktop, not Windows.
 *
 * Every window keeps its outer rectangle (screen coordinates), its styles and its visibility; the
 * client area is always derived from those through one non-client metric function (frame_of), so
 * GetWindowRect, GetClientRect, ClientToScreen, AdjustWindowRectEx and SetWindowPos agree with each
 * other the way they do on a 96 DPI Windows desktop. The game's window belongs to another process:
 * it can be moved and sized, not destroyed.
 *
 * Failures set errno to the Win32 error code: Mono hands errno to Marshal.GetLastWin32Error for
 * imports declared with SetLastError=true.
 */
#define _GNU_SOURCE /* dl_iterate_phdr */
#include "dw.h"

#include <errno.h>
#include <link.h>
#include <pthread.h>
#include <stdlib.h>

typedef int BOOL;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef intptr_t (*WNDPROC)(void *hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam);

/* WNDCLASSEXW as the x64 ABI lays it out (80 bytes). */
typedef struct {
    uint32_t cbSize, style;
    WNDPROC lpfnWndProc;
    int32_t cbClsExtra, cbWndExtra;
    void *hInstance, *hIcon, *hCursor, *hbrBackground;
    const char16_t *lpszMenuName, *lpszClassName;
    void *hIconSm;
} WNDCLASSEXW;
_Static_assert(sizeof(WNDCLASSEXW) == 80, "WNDCLASSEXW is 80 bytes on x64");
_Static_assert(offsetof(WNDCLASSEXW, lpszClassName) == 64, "WNDCLASSEXW.lpszClassName at 64");

/* MSG: hwnd, message, wParam, lParam, time, pt (and lPrivate), 48 bytes. */
typedef struct {
    void *hwnd;
    uint32_t message;
    uintptr_t wParam;
    intptr_t lParam;
    uint32_t time;
    POINT pt;
    uint32_t lPrivate;
} MSG;

/* MONITORINFO (40 bytes) and MONITORINFOEXW (104 bytes). */
typedef struct {
    uint32_t cbSize;
    RECT rcMonitor, rcWork;
    uint32_t dwFlags;
} MONITORINFO;
typedef struct {
    MONITORINFO info;
    char16_t szDevice[32];
} MONITORINFOEXW;
_Static_assert(sizeof(MONITORINFO) == 40, "MONITORINFO is 40 bytes");
_Static_assert(sizeof(MONITORINFOEXW) == 104, "MONITORINFOEXW is 104 bytes");

/* DEVMODEW with the display variant of its unions (220 bytes). */
typedef struct {
    char16_t dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    POINT dmPosition;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char16_t dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType;
    uint32_t dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;
_Static_assert(offsetof(DEVMODEW, dmSize) == 68, "DEVMODEW.dmSize at 68");
_Static_assert(offsetof(DEVMODEW, dmFields) == 72, "DEVMODEW.dmFields at 72");
_Static_assert(offsetof(DEVMODEW, dmColor) == 92, "DEVMODEW.dmColor at 92");
_Static_assert(offsetof(DEVMODEW, dmFormName) == 102, "DEVMODEW.dmFormName at 102");
_Static_assert(offsetof(DEVMODEW, dmBitsPerPel) == 168, "DEVMODEW.dmBitsPerPel at 168");
_Static_assert(offsetof(DEVMODEW, dmPelsWidth) == 172, "DEVMODEW.dmPelsWidth at 172");
_Static_assert(offsetof(DEVMODEW, dmPelsHeight) == 176, "DEVMODEW.dmPelsHeight at 176");
_Static_assert(offsetof(DEVMODEW, dmDisplayFrequency) == 184, "DEVMODEW.dmDisplayFrequency at 184");
_Static_assert(sizeof(DEVMODEW) == 220, "DEVMODEW is 220 bytes");

/* Styles */
#define WS_POPUP 0x80000000u
#define WS_CHILD 0x40000000u
#define WS_VISIBLE 0x10000000u
#define WS_CAPTION 0x00C00000u /* WS_BORDER | WS_DLGFRAME */
#define WS_BORDER 0x00800000u
#define WS_DLGFRAME 0x00400000u
#define WS_THICKFRAME 0x00040000u
#define WS_OVERLAPPEDWINDOW 0x00CF0000u
#define WS_EX_DLGMODALFRAME 0x00000001u
#define WS_EX_TOPMOST 0x00000008u
#define WS_EX_WINDOWEDGE 0x00000100u
#define WS_EX_LAYERED 0x00080000u
#define WS_EX_NOACTIVATE 0x08000000u

/* Metrics of a 96 DPI desktop: SM_CXSIZEFRAME + SM_CXPADDEDBORDER, SM_CXFIXEDFRAME,
   SM_CXBORDER, SM_CYCAPTION, SM_CYMENU. */
#define THICK_FRAME 8
#define FIXED_FRAME 3
#define THIN_BORDER 1
#define CAPTION_HEIGHT 23
#define MENU_HEIGHT 20

/* Where the game's client area sits on the monitor. */
#define GAME_CLIENT_LEFT 320
#define GAME_CLIENT_TOP 240

#define SWP_NOSIZE 0x0001u
#define SWP_NOMOVE 0x0002u
#define SWP_NOZORDER 0x0004u
#define SWP_NOACTIVATE 0x0010u
#define SWP_SHOWWINDOW 0x0040u
#define SWP_HIDEWINDOW 0x0080u
#define HWND_TOPMOST ((void *)(intptr_t)-1)
#define HWND_NOTOPMOST ((void *)(intptr_t)-2)
#define HWND_TOP ((void *)(intptr_t)0)
#define HWND_BOTTOM ((void *)(intptr_t)1)

#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define MONITOR_DEFAULTTONULL 0u
#define MONITORINFOF_PRIMARY 1u
#define ENUM_CURRENT_SETTINGS (-1)
#define ENUM_REGISTRY_SETTINGS (-2)
#define LWA_COLORKEY 1u
#define LWA_ALPHA 2u
#define WM_DESTROY 0x0002u
#define WM_NCDESTROY 0x0082u

/* Win32 error codes */
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_TLW_WITH_WSCHILD 1406
#define ERROR_CANNOT_FIND_WND_CLASS 1407
#define ERROR_CLASS_ALREADY_EXISTS 1410
#define ERROR_INVALID_INDEX 1413
#define ERROR_INVALID_MONITOR_HANDLE 1461
#define TIMERR_NOERROR 0u
#define TIMERR_NOCANDO 97u

#define MAX_CLASS_NAME 256

typedef struct {
    uint16_t atom;
    char16_t name[MAX_CLASS_NAME + 1];
    uint32_t style;
    WNDPROC proc;
    void *instance;
} window_class;

typedef struct {
    uintptr_t handle;
    int live;
    const window_class *cls; /* NULL for the game's window: its class is in the game's process */
    uint32_t style, ex_style;
    int has_menu;
    RECT rect; /* the outer rectangle in screen coordinates */
    uint32_t layered_key, layered_flags;
    uint8_t layered_alpha;
} window;

static pthread_mutex_t desk_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t desk_once = PTHREAD_ONCE_INIT;
static window_class **classes;
static size_t class_count;
static window **windows;
static size_t window_count;
static uintptr_t next_handle = (uintptr_t)DW_GAME_HWND + 0x10;
static window *game;
static window *foreground;
static const RECT screen = {DW_MONITOR_LEFT, DW_MONITOR_TOP, DW_MONITOR_LEFT + DW_MONITOR_WIDTH,
                           DW_MONITOR_TOP + DW_MONITOR_HEIGHT};
static RECT clip = {DW_MONITOR_LEFT, DW_MONITOR_TOP, DW_MONITOR_LEFT + DW_MONITOR_WIDTH,
                    DW_MONITOR_TOP + DW_MONITOR_HEIGHT};
static int clip_on;
/* The mouse is nobody's to move here; it rests mid-screen until a clip rectangle moves it. */
static POINT cursor = {DW_MONITOR_LEFT + DW_MONITOR_WIDTH / 2, DW_MONITOR_TOP + DW_MONITOR_HEIGHT / 2};
static int dpi_aware;
static unsigned timer_requests;
static uint32_t finest_timer_ms;

static int fail(int error) {
    errno = error;
    return 0;
}

/* The non-client edges that a window of these styles has around its client area. */
static RECT frame_of(uint32_t style, uint32_t ex_style, int has_menu) {
    int edge = 0;
    if (style & WS_THICKFRAME) edge = THICK_FRAME;
    else if ((style & WS_DLGFRAME) || (ex_style & WS_EX_DLGMODALFRAME)) edge = FIXED_FRAME;
    else if (style & WS_BORDER) edge = THIN_BORDER;
    RECT f = {edge, edge, edge, edge};
    if ((style & WS_CAPTION) == WS_CAPTION) f.top += CAPTION_HEIGHT;
    if (has_menu) f.top += MENU_HEIGHT;
    return f;
}

static RECT client_on_screen(const window *w) {
    RECT f = frame_of(w->style, w->ex_style, w->has_menu);
    RECT c = {w->rect.left + f.left, w->rect.top + f.top, w->rect.right - f.right, w->rect.bottom - f.bottom};
    if (c.right < c.left) c.right = c.left;
    if (c.bottom < c.top) c.bottom = c.top;
    return c;
}

static void add_window(window *w) {
    window **grown = realloc(windows, sizeof(window *) * (window_count + 1));
    if (!grown) abort();
    windows = grown;
    windows[window_count++] = w;
}

static void desktop_init(void) {
    game = calloc(1, sizeof(window));
    if (!game) abort();
    game->handle = (uintptr_t)DW_GAME_HWND;
    game->live = 1;
    game->style = WS_OVERLAPPEDWINDOW | WS_VISIBLE;
    game->ex_style = WS_EX_WINDOWEDGE;
    RECT f = frame_of(game->style, game->ex_style, 0);
    game->rect.left = GAME_CLIENT_LEFT - f.left;
    game->rect.top = GAME_CLIENT_TOP - f.top;
    game->rect.right = GAME_CLIENT_LEFT + DW_GAME_WIDTH + f.right;
    game->rect.bottom = GAME_CLIENT_TOP + DW_GAME_HEIGHT + f.bottom;
    add_window(game);
    foreground = game;
}

/* Locks the desktop and returns the live window behind hwnd, or NULL (the lock is held either way). */
static window *lock_window(void *hwnd) {
    pthread_once(&desk_once, desktop_init);
    pthread_mutex_lock(&desk_lock);
    for (size_t i = 0; i < window_count; i++)
        if (windows[i]->handle == (uintptr_t)hwnd) return windows[i]->live ? windows[i] : NULL;
    return NULL;
}

static void unlock(void) { pthread_mutex_unlock(&desk_lock); }

/* A window that may take the focus does when it is shown or positioned with activation. */
static void activate(window *w) {
    if (!(w->ex_style & WS_EX_NOACTIVATE) && !(w->style & WS_CHILD) && (w->style & WS_VISIBLE)) foreground = w;
}

static void deactivate(window *w) {
    if (foreground == w && w != game) foreground = game;
}

static char16_t fold(char16_t c) { return c >= u'a' && c <= u'z' ? (char16_t)(c - 32) : c; }

/* Case-insensitive comparison of two UTF-16 strings (class and device names are case-insensitive). */
static int same_name(const char16_t *a, const char16_t *b) {
    while (*a && fold(*a) == fold(*b)) a++, b++;
    return fold(*a) == fold(*b);
}

static const window_class *find_class(const char16_t *name) {
    for (size_t i = 0; i < class_count; i++) {
        if ((uintptr_t)name < 0x10000 ? classes[i]->atom == (uintptr_t)name : same_name(classes[i]->name, name))
            return classes[i];
    }
    return NULL;
}

/* ---- shared with d3d11.c, dxgi.c and capture.c (dw.h) ---- */

int dw_window_live(void *hwnd) {
    int live = lock_window(hwnd) != NULL;
    unlock();
    return live;
}

int dw_window_client(void *hwnd, int *width, int *height) {
    window *w = lock_window(hwnd);
    if (w) {
        RECT c = client_on_screen(w);
        if (width) *width = c.right - c.left;
        if (height) *height = c.bottom - c.top;
    }
    unlock();
    return w != NULL;
}

int dw_cursor_over_client(void *hwnd, int *x, int *y) {
    int over = 0;
    window *w = lock_window(hwnd);
    if (w) {
        RECT c = client_on_screen(w);
        if (x) *x = cursor.x - c.left;
        if (y) *y = cursor.y - c.top;
        over = cursor.x >= c.left && cursor.x < c.right && cursor.y >= c.top && cursor.y < c.bottom;
    }
    unlock();
    return over;
}

/* ---- user32: windows ---- */

BOOL SetProcessDPIAware(void) {
    /* The desktop is laid out at 96 DPI (100 %), so awareness changes no coordinate. */
    pthread_mutex_lock(&desk_lock);
    dpi_aware = 1;
    pthread_mutex_unlock(&desk_lock);
    return 1;
}

BOOL IsWindow(void *hwnd) { return dw_window_live(hwnd); }

BOOL GetWindowRect(void *hwnd, RECT *rect) {
    window *w = lock_window(hwnd);
    if (w && rect) *rect = w->rect;
    unlock();
    if (!w) return fail(ERROR_INVALID_WINDOW_HANDLE);
    return rect ? 1 : fail(ERROR_INVALID_PARAMETER);
}

BOOL GetClientRect(void *hwnd, RECT *rect) {
    window *w = lock_window(hwnd);
    if (w && rect) {
        RECT c = client_on_screen(w);
        *rect = (RECT){0, 0, c.right - c.left, c.bottom - c.top};
    }
    unlock();
    if (!w) return fail(ERROR_INVALID_WINDOW_HANDLE);
    return rect ? 1 : fail(ERROR_INVALID_PARAMETER);
}

BOOL ClientToScreen(void *hwnd, POINT *point) {
    window *w = lock_window(hwnd);
    if (w && point) {
        RECT c = client_on_screen(w);
        point->x += c.left;
        point->y += c.top;
    }
    unlock();
    if (!w) return fail(ERROR_INVALID_WINDOW_HANDLE);
    return point ? 1 : fail(ERROR_INVALID_PARAMETER);
}

BOOL AdjustWindowRectEx(RECT *rect, uint32_t style, BOOL menu, uint32_t ex_style) {
    if (!rect) return fail(ERROR_INVALID_PARAMETER);
    RECT f = frame_of(style, ex_style, menu != 0);
    rect->left -= f.left;
    rect->top -= f.top;
    rect->right += f.right;
    rect->bottom += f.bottom;
    return 1;
}

intptr_t GetWindowLongPtrW(void *hwnd, int index) {
    intptr_t value = 0;
    int error = 0;
    window *w = lock_window(hwnd);
    if (!w) error = ERROR_INVALID_WINDOW_HANDLE;
    else if (index == GWL_STYLE) value = (intptr_t)w->style;
    else if (index == GWL_EXSTYLE) value = (intptr_t)w->ex_style;
    else error = ERROR_INVALID_INDEX;
    unlock();
    if (error) fail(error);
    return value;
}

BOOL SetWindowPos(void *hwnd, void *insert_after, int x, int y, int cx, int cy, uint32_t flags) {
    window *w = lock_window(hwnd);
    if (!w) {
        unlock();
        return fail(ERROR_INVALID_WINDOW_HANDLE);
    }
    int special_after = insert_after == HWND_TOPMOST || insert_after == HWND_NOTOPMOST ||
                        insert_after == HWND_TOP || insert_after == HWND_BOTTOM;
    if (!(flags & SWP_NOZORDER) && !special_after) {
        /* Placing behind another window needs that window to exist. */
        int found = 0;
        for (size_t i = 0; i < window_count; i++)
            if (windows[i]->live && windows[i]->handle == (uintptr_t)insert_after) found = 1;
        if (!found) {
            unlock();
            return fail(ERROR_INVALID_WINDOW_HANDLE);
        }
    }
    int width = w->rect.right - w->rect.left, height = w->rect.bottom - w->rect.top;
    if (!(flags & SWP_NOSIZE)) {
        width = cx < 0 ? 0 : cx;
        height = cy < 0 ? 0 : cy;
    }
    if (!(flags & SWP_NOMOVE)) {
        w->rect.left = x;
        w->rect.top = y;
    }
    w->rect.right = w->rect.left + width;
    w->rect.bottom = w->rect.top + height;
    if (!(flags & SWP_NOZORDER)) {
        if (insert_after == HWND_TOPMOST) w->ex_style |= WS_EX_TOPMOST;
        else if (insert_after == HWND_NOTOPMOST || insert_after == HWND_BOTTOM) w->ex_style &= ~WS_EX_TOPMOST;
    }
    if (flags & SWP_SHOWWINDOW) w->style |= WS_VISIBLE;
    if (flags & SWP_HIDEWINDOW) {
        w->style &= ~WS_VISIBLE;
        deactivate(w);
    }
    if (!(flags & SWP_NOACTIVATE)) activate(w);
    unlock();
    return 1;
}

BOOL ShowWindow(void *hwnd, int command) {
    window *w = lock_window(hwnd);
    if (!w || command < 0 || command > 11) {
        unlock();
        return fail(w ? ERROR_INVALID_PARAMETER : ERROR_INVALID_WINDOW_HANDLE);
    }
    BOOL was_visible = (w->style & WS_VISIBLE) != 0;
    if (command == 0 /* SW_HIDE */) {
        w->style &= ~WS_VISIBLE;
        deactivate(w);
    } else {
        w->style |= WS_VISIBLE;
        /* SW_SHOWNORMAL, SW_SHOWMINIMIZED, SW_SHOWMAXIMIZED, SW_SHOW, SW_RESTORE and SW_SHOWDEFAULT
           activate; SW_SHOWNOACTIVATE, SW_SHOWNA and the minimizing commands do not. */
        if (command == 1 || command == 2 || command == 3 || command == 5 || command == 9 || command == 10)
            activate(w);
    }
    unlock();
    return was_visible;
}

uint16_t RegisterClassExW(const WNDCLASSEXW *wc) {
    if (!wc || wc->cbSize != sizeof(WNDCLASSEXW) || !wc->lpfnWndProc || !wc->lpszClassName ||
        (uintptr_t)wc->lpszClassName < 0x10000)
        return (uint16_t)fail(ERROR_INVALID_PARAMETER);
    size_t length = 0;
    while (wc->lpszClassName[length]) length++;
    if (length == 0 || length > MAX_CLASS_NAME) return (uint16_t)fail(ERROR_INVALID_PARAMETER);
    pthread_once(&desk_once, desktop_init);
    pthread_mutex_lock(&desk_lock);
    if (find_class(wc->lpszClassName) || class_count >= 0x4000) {
        unlock();
        return (uint16_t)fail(ERROR_CLASS_ALREADY_EXISTS);
    }
    window_class *c = calloc(1, sizeof(window_class));
    window_class **grown = realloc(classes, sizeof(window_class *) * (class_count + 1));
    if (!c || !grown) abort();
    classes = grown;
    /* Registered class atoms live in 0xC000..0xFFFF. */
    c->atom = (uint16_t)(0xC000 + class_count);
    memcpy(c->name, wc->lpszClassName, sizeof(char16_t) * length);
    c->style = wc->style;
    c->proc = wc->lpfnWndProc;
    c->instance = wc->hInstance;
    classes[class_count++] = c;
    unlock();
    return c->atom;
}

void *CreateWindowExW(uint32_t ex_style, const char16_t *class_name, const char16_t *title, uint32_t style,
                      int x, int y, int width, int height, void *parent, void *menu, void *instance, void *param) {
    (void)title, (void)instance, (void)param;
    window *owner = lock_window(parent);
    const window_class *c = class_name ? find_class(class_name) : NULL;
    int error = 0;
    if (!c) error = ERROR_CANNOT_FIND_WND_CLASS;
    else if (parent && !owner) error = ERROR_INVALID_WINDOW_HANDLE;
    else if ((style & WS_CHILD) && !parent) error = ERROR_TLW_WITH_WSCHILD;
    if (error) {
        unlock();
        fail(error);
        return NULL;
    }
    window *w = calloc(1, sizeof(window));
    if (!w) abort();
    w->handle = next_handle;
    next_handle += 0x10;
    w->live = 1;
    w->cls = c;
    w->style = style;
    w->ex_style = ex_style;
    w->has_menu = menu != NULL && !(style & WS_CHILD);
    w->rect = (RECT){x, y, x + (width < 0 ? 0 : width), y + (height < 0 ? 0 : height)};
    add_window(w);
    unlock();
    return (void *)w->handle;
}

BOOL SetLayeredWindowAttributes(void *hwnd, uint32_t key, uint8_t alpha, uint32_t flags) {
    window *w = lock_window(hwnd);
    int error = 0;
    if (!w) error = ERROR_INVALID_WINDOW_HANDLE;
    else if (!(w->ex_style & WS_EX_LAYERED) || (flags & ~(LWA_COLORKEY | LWA_ALPHA))) error = ERROR_INVALID_PARAMETER;
    else if (!w->cls) error = ERROR_ACCESS_DENIED; /* another process's window */
    else {
        w->layered_key = key;
        w->layered_alpha = alpha;
        w->layered_flags = flags;
    }
    unlock();
    return error ? fail(error) : 1;
}

/* Sends msg straight to the window procedure of one of this process's windows; the desktop lock
   is not held while the procedure runs, so it may call back into user32. */
static intptr_t send_to(void *hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam) {
    window *w = lock_window(hwnd);
    WNDPROC proc = w && w->cls ? w->cls->proc : NULL;
    unlock();
    return proc ? proc(hwnd, msg, wparam, lparam) : 0;
}

BOOL DestroyWindow(void *hwnd) {
    window *w = lock_window(hwnd);
    int error = !w ? ERROR_INVALID_WINDOW_HANDLE : !w->cls ? ERROR_ACCESS_DENIED : 0;
    if (!error) {
        w->style &= ~WS_VISIBLE;
        deactivate(w);
    }
    unlock();
    if (error) return fail(error);
    send_to(hwnd, WM_DESTROY, 0, 0);
    send_to(hwnd, WM_NCDESTROY, 0, 0);
    w = lock_window(hwnd);
    if (w) w->live = 0;
    unlock();
    return 1;
}

intptr_t DefWindowProcW(void *hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam) {
    (void)hwnd, (void)msg, (void)wparam, (void)lparam;
    return 0;
}

/* The stand-in desktop has no keyboard, mouse or timers, and nothing in the process posts, so
   the message queue is always empty. */
BOOL PeekMessageW(MSG *msg, void *hwnd, uint32_t first, uint32_t last, uint32_t remove) {
    (void)msg, (void)first, (void)last, (void)remove;
    if (hwnd && hwnd != (void *)(intptr_t)-1 && !dw_window_live(hwnd)) return fail(ERROR_INVALID_WINDOW_HANDLE);
    return 0;
}

/* Only key messages translate into character messages, and no keyboard sends any. */
BOOL TranslateMessage(const MSG *msg) {
    (void)msg;
    return 0;
}

intptr_t DispatchMessageW(const MSG *msg) {
    if (!msg || !msg->hwnd) return 0;
    return send_to(msg->hwnd, msg->message, msg->wParam, msg->lParam);
}

void *GetForegroundWindow(void) {
    pthread_once(&desk_once, desktop_init);
    pthread_mutex_lock(&desk_lock);
    void *hwnd = foreground ? (void *)foreground->handle : NULL;
    unlock();
    return hwnd;
}

/* Confines the cursor to rect (cut to the screen) and moves it inside; NULL frees it. */
BOOL ClipCursor(const RECT *rect) {
    pthread_mutex_lock(&desk_lock);
    if (!rect) {
        clip = screen;
        clip_on = 0;
    } else {
        clip.left = rect->left > screen.left ? rect->left : screen.left;
        clip.top = rect->top > screen.top ? rect->top : screen.top;
        clip.right = rect->right < screen.right ? rect->right : screen.right;
        clip.bottom = rect->bottom < screen.bottom ? rect->bottom : screen.bottom;
        if (clip.right < clip.left) clip.right = clip.left;
        if (clip.bottom < clip.top) clip.bottom = clip.top;
        clip_on = 1;
        if (cursor.x >= clip.right) cursor.x = clip.right - 1;
        if (cursor.x < clip.left) cursor.x = clip.left;
        if (cursor.y >= clip.bottom) cursor.y = clip.bottom - 1;
        if (cursor.y < clip.top) cursor.y = clip.top;
    }
    pthread_mutex_unlock(&desk_lock);
    return 1;
}

/* ---- user32: the monitor ---- */

void *MonitorFromWindow(void *hwnd, uint32_t flags) {
    window *w = lock_window(hwnd);
    int on_screen = w && w->rect.left < screen.right && w->rect.right > screen.left &&
                    w->rect.top < screen.bottom && w->rect.bottom > screen.top;
    unlock();
    if (!w) {
        fail(ERROR_INVALID_WINDOW_HANDLE);
        return NULL;
    }
    /* With one monitor, "nearest" and "primary" both name it. */
    return on_screen || flags != MONITOR_DEFAULTTONULL ? DW_MONITOR : NULL;
}

BOOL GetMonitorInfoW(void *monitor, void *info) {
    if (monitor != DW_MONITOR) return fail(ERROR_INVALID_MONITOR_HANDLE);
    MONITORINFO *mi = info;
    if (!mi || (mi->cbSize != sizeof(MONITORINFO) && mi->cbSize != sizeof(MONITORINFOEXW)))
        return fail(ERROR_INVALID_PARAMETER);
    mi->rcMonitor = screen;
    mi->rcWork = (RECT){screen.left, screen.top, screen.right, screen.top + DW_WORK_HEIGHT};
    mi->dwFlags = MONITORINFOF_PRIMARY;
    if (mi->cbSize == sizeof(MONITORINFOEXW)) {
        MONITORINFOEXW *ex = info;
        const char16_t *name = DW_MONITOR_NAME;
        memset(ex->szDevice, 0, sizeof ex->szDevice);
        for (size_t i = 0; name[i] && i < 31; i++) ex->szDevice[i] = name[i];
    }
    return 1;
}

/* The monitor runs one mode, its current one: ENUM_CURRENT_SETTINGS, ENUM_REGISTRY_SETTINGS and
   mode index 0 all describe it; a NULL device means the primary display. */
BOOL EnumDisplaySettingsW(const char16_t *device, int mode, DEVMODEW *dm) {
    if (device && !same_name(device, DW_MONITOR_NAME)) return fail(ERROR_INVALID_PARAMETER);
    if (mode != ENUM_CURRENT_SETTINGS && mode != ENUM_REGISTRY_SETTINGS && mode != 0)
        return fail(ERROR_INVALID_PARAMETER);
    /* dmSize must at least reach the display fields. */
    if (!dm || dm->dmSize < offsetof(DEVMODEW, dmDisplayFrequency) + sizeof(uint32_t))
        return fail(ERROR_INVALID_PARAMETER);
    size_t size = dm->dmSize < sizeof(DEVMODEW) ? dm->dmSize : sizeof(DEVMODEW);
    memset((uint8_t *)dm + offsetof(DEVMODEW, dmFields), 0, size - offsetof(DEVMODEW, dmFields));
    dm->dmSpecVersion = 0x0401; /* DM_SPECVERSION */
    dm->dmDriverExtra = 0;
    dm->dmPosition = (POINT){screen.left, screen.top};
    dm->dmDisplayOrientation = 0; /* DMDO_DEFAULT */
    dm->dmDisplayFixedOutput = 0; /* DMDFO_DEFAULT */
    dm->dmBitsPerPel = 32;
    dm->dmPelsWidth = DW_MONITOR_WIDTH;
    dm->dmPelsHeight = DW_MONITOR_HEIGHT;
    dm->dmDisplayFlags = 0;
    dm->dmDisplayFrequency = DW_REFRESH_HZ;
    /* DM_POSITION | DM_DISPLAYORIENTATION | DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT |
       DM_DISPLAYFLAGS | DM_DISPLAYFREQUENCY | DM_DISPLAYFIXEDOUTPUT */
    dm->dmFields = 0x20u | 0x80u | 0x40000u | 0x80000u | 0x100000u | 0x200000u | 0x400000u | 0x20000000u;
    return 1;
}

/* ---- kernel32: modules ---- */

typedef struct {
    const char16_t *name; /* NULL: the executable */
    uintptr_t base;
} module_search;

static int same_module_name(const char16_t *wanted, const char *path) {
    const char *base = path;
    for (const char *p = path; *p; p++)
        if (*p == '/') base = p + 1;
    const char16_t *w = wanted;
    for (const char16_t *p = wanted; *p; p++)
        if (*p == u'\\' || *p == u'/') w = p + 1;
    while (*w && *base && fold(*w) == fold((unsigned char)*base)) w++, base++;
    return *w == 0 && *base == 0;
}

static int find_module(struct dl_phdr_info *info, size_t size, void *data) {
    (void)size;
    module_search *search = data;
    /* The executable comes first, with an empty name. */
    int is_it = search->name ? same_module_name(search->name, info->dlpi_name) : 1;
    if (!is_it) return 0;
    uintptr_t lowest = UINTPTR_MAX;
    for (int i = 0; i < info->dlpi_phnum; i++)
        if (info->dlpi_phdr[i].p_type == PT_LOAD && info->dlpi_phdr[i].p_vaddr < lowest)
            lowest = info->dlpi_phdr[i].p_vaddr;
    search->base = info->dlpi_addr + (lowest == UINTPTR_MAX ? 0 : lowest);
    return 1;
}

/* A module's handle is the address its image is loaded at. */
void *GetModuleHandleW(const char16_t *name) {
    module_search search = {name, 0};
    dl_iterate_phdr(find_module, &search);
    if (!search.base) fail(ERROR_MOD_NOT_FOUND);
    return (void *)search.base;
}

/* ---- winmm ---- */

/* The shared clock sleeps with nanosleep, already finer than a millisecond, so a request only
   needs to be within range and is recorded. */
uint32_t timeBeginPeriod(uint32_t ms) {
    if (ms < 1 || ms > 1000) return TIMERR_NOCANDO;
    pthread_mutex_lock(&desk_lock);
    if (timer_requests++ == 0 || ms < finest_timer_ms) finest_timer_ms = ms;
    pthread_mutex_unlock(&desk_lock);
    return TIMERR_NOERROR;
}

/*
 * dw.h - the shared core of libdwstub.so, DriveWard's stand-in for Windows, the GPU and window
 * capture on machines that have none of them (Linux under Mono). It is not Windows, not a GPU
 * driver and not a capture service: it is a plain device whose memory, copies, maps, queries,
 * windows and captured frames are real data structures, while draws and dispatches run no shader.
 *
 * What the stand-in holds (README names the same values):
 *   - one monitor, DW_MONITOR: 1920x1080 at (0,0), work area 1920x1040, "\\.\DISPLAY1", 144 Hz;
 *   - one game window, handle DW_GAME_HWND (65552), a 640x360 client area, drawing 60 frames a
 *     second, and the foreground window;
 *   - a hardware adapter with 1024 MiB of dedicated memory and one output on that monitor, and a
 *     software adapter (DXGI_ADAPTER_FLAG_SOFTWARE) with no output and no device.
 *
 * COM objects: an object (dw_obj) owns one or more faces (dw_face), each an interface pointer whose
 * first field is its vtable. Slots nobody serves print the interface and slot on stderr and abort,
 * so a wrong slot number in a caller shows at once.
 */
#ifndef DW_H
#define DW_H

#include <stddef.h>
#include <stdint.h>
#include <string.h>
#include <uchar.h>

typedef int32_t HRESULT;
#define S_OK ((HRESULT)0)
#define S_FALSE ((HRESULT)1)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define DXGI_ERROR_INVALID_CALL ((HRESULT)0x887A0001)
#define DXGI_ERROR_NOT_FOUND ((HRESULT)0x887A0002)
#define DXGI_ERROR_UNSUPPORTED ((HRESULT)0x887A0004)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
int dw_guid_eq(const GUID *a, const GUID *b);
extern const GUID IID_IUnknown_;
extern const GUID IID_IInspectable_;

/* ---- objects and faces ---- */
typedef struct dw_obj dw_obj;
typedef struct dw_face {
    void **vtbl;
    const char *name;   /* the interface, for the unserved-slot message */
    dw_obj *owner;
} dw_face;
struct dw_obj {
    long refs;
    void (*destroy)(dw_obj *self);   /* frees the object once its count reaches zero */
};

#define DW_SLOTS 128
/* A new vtable of DW_SLOTS entries: slot 1 AddRef and slot 2 Release of the owner, every other slot
   unserved. The caller sets slot 0 (QueryInterface) and the slots it serves. */
void **dw_vtable(void);
void dw_obj_init(dw_obj *o, void (*destroy)(dw_obj *));
void dw_face_init(dw_face *f, void **vtbl, const char *name, dw_obj *owner);
uint32_t dw_addref(dw_obj *o);
uint32_t dw_release(dw_obj *o);
/* Hands out face f with a new reference (QueryInterface's success path). */
HRESULT dw_give(dw_face *f, void **out);
/* 1 when riid is one of the NULL-terminated list. */
int dw_iid_in(const GUID *riid, const GUID *const *list);
/* QueryInterface for an object with one face that answers the listed interfaces and IUnknown. */
HRESULT dw_query_one_face(dw_face *self, const GUID *riid, void **out, const GUID *const *iids);
#define DW_OWNER(T, face) ((T *)((dw_face *)(face))->owner)

/* ---- clock: one monotonic clock for QueryPerformanceCounter, GetTickCount64, frame times ---- */
#define DW_QPC_FREQ 10000000LL /* 100 ns ticks, the unit of WinRT TimeSpan */
int64_t dw_qpc(void);
void dw_sleep_until(int64_t qpc);

/* ---- the desktop (user32.c) ---- */
#define DW_MONITOR ((void *)(uintptr_t)0x10001)
#define DW_MONITOR_LEFT 0
#define DW_MONITOR_TOP 0
#define DW_MONITOR_WIDTH 1920
#define DW_MONITOR_HEIGHT 1080
#define DW_WORK_HEIGHT 1040
#define DW_MONITOR_NAME u"\\\\.\\DISPLAY1"
#define DW_REFRESH_HZ 144
#define DW_GAME_HWND ((void *)(uintptr_t)65552)
#define DW_GAME_WIDTH 640
#define DW_GAME_HEIGHT 360
#define DW_GAME_FPS 60
int dw_window_live(void *hwnd);
/* The client size of a live window; 0 when hwnd is no window. */
int dw_window_client(void *hwnd, int *width, int *height);
/* The cursor's position in hwnd's client coordinates; 1 when it lies over that client area. */
int dw_cursor_over_client(void *hwnd, int *x, int *y);

/* ---- D3D11 resources shared with capture (d3d11.c) ---- */
typedef struct {
    uint32_t Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality;
    uint32_t Usage, BindFlags, CPUAccessFlags, MiscFlags;
} D3D11_TEXTURE2D_DESC;
#define DXGI_FORMAT_R16G16B16A16_FLOAT 10
#define DXGI_FORMAT_R8G8B8A8_UNORM 28
#define DXGI_FORMAT_R16_FLOAT 54
#define DXGI_FORMAT_B8G8R8A8_UNORM 87
/* IEEE half from float, rounding to nearest even; NaN stays NaN, overflow becomes infinity. */
uint16_t dw_half_from_float(float f);
/* Bytes per texel of a format the stand-in stores, 0 for any other. */
uint32_t dw_format_bytes(uint32_t format);
/* The ID3D11Device face behind an IDXGIDevice face, with a new reference; NULL for anything else. */
dw_face *dw_d3d11_device_of(void *dxgi_device);
/* A default-usage shader-resource texture on that device, returned as its ID3D11Texture2D face
   holding one reference. */
HRESULT dw_d3d11_texture(dw_face *device, uint32_t width, uint32_t height, uint32_t format, dw_face **tex);
/* A texture's memory, its row pitch in bytes and its description. */
uint8_t *dw_texture_data(dw_face *tex, uint32_t *row_pitch, D3D11_TEXTURE2D_DESC *desc);

#endif

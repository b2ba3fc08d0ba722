/*
 * capture.c - window capture for libdwstub.so: Windows Graphics Capture's item, frame pool,
 * session and frames, with the WinRT plumbing they need (combase's RoInitialize, HSTRINGs and
 * RoGetActivationFactory, d3d11's CreateDirect3D11DeviceFromDXGIDevice). Part of the stand-in for
 * Windows and window capture described in dw.h: a plain desktop, not Windows.
 *
 * The game draws DW_GAME_FPS frames a second on the shared clock, frame n at game_frame_time(n),
 * from the moment the library is loaded. A started session hands out the newest frame the game
 * has drawn since the last one it delivered (frames the consumer was too late for are dropped),
 * never two frames closer together than MinUpdateInterval, and never more frames at once than the
 * pool has buffers. Each frame's texture really holds the game's picture for that frame: a
 * gradient with a bright square that moves every frame, plus the cursor when cursor capture is on.
 */
#include "dw.h"

#include <math.h>
#include <pthread.h>
#include <stdlib.h>

typedef struct { int32_t Width, Height; } SizeInt32;

#define E_ILLEGAL_METHOD_CALL ((HRESULT)0x8000000E)
#define CO_E_NOTINITIALIZED ((HRESULT)0x800401F0)
#define RPC_E_CHANGED_MODE ((HRESULT)0x80010106)

static const GUID IID_IGraphicsCaptureItemInterop = {0x3628e81b, 0x3cac, 0x4c60, {0xb7, 0xf4, 0x23, 0xce, 0x0e, 0x0c, 0x33, 0x56}};
static const GUID IID_IGraphicsCaptureItem = {0x79c3f95b, 0x31f7, 0x4ec2, {0xa4, 0x64, 0x63, 0x2e, 0xf5, 0xd3, 0x07, 0x60}};
static const GUID IID_IDirect3D11CaptureFramePoolStatics2 = {0x589b103f, 0x6bbc, 0x5df5, {0xa9, 0x91, 0x02, 0xe2, 0x8b, 0x3b, 0x66, 0xd5}};
static const GUID IID_IDirect3D11CaptureFramePool = {0x24eb6d22, 0x1975, 0x422e, {0x82, 0xe7, 0x78, 0x0d, 0xbd, 0x8d, 0xdf, 0x24}};
static const GUID IID_IDirect3D11CaptureFrame = {0xfa50c623, 0x38da, 0x4b32, {0xac, 0xf3, 0xfa, 0x97, 0x34, 0xad, 0x80, 0x0e}};
static const GUID IID_IGraphicsCaptureSession = {0x814e42a9, 0xf70f, 0x4ad7, {0x93, 0x9b, 0xfd, 0xdc, 0xc6, 0xeb, 0x88, 0x0d}};
static const GUID IID_IGraphicsCaptureSession2 = {0x2c39ae40, 0x7d2e, 0x5044, {0x80, 0x4e, 0x8b, 0x67, 0x99, 0xd4, 0xcf, 0x9e}};
static const GUID IID_IGraphicsCaptureSession3 = {0xf2cdd966, 0x22ae, 0x5ea1, {0x95, 0x96, 0x3a, 0x28, 0x93, 0x44, 0xc3, 0xbe}};
static const GUID IID_IGraphicsCaptureSession5 = {0x67c0ea62, 0x1f85, 0x5061, {0x92, 0x5a, 0x23, 0x9b, 0xe0, 0xac, 0x09, 0xcb}};
static const GUID IID_IDirect3DDevice = {0xa37624ab, 0x8d5f, 0x4650, {0x9d, 0x3e, 0x9e, 0xae, 0x3d, 0x9b, 0xc6, 0x70}};
static const GUID IID_IDirect3DSurface = {0x0bf4a146, 0x13c1, 0x4694, {0xbe, 0xe3, 0x7a, 0xbf, 0x15, 0xea, 0xf5, 0x86}};
static const GUID IID_IDirect3DDxgiInterfaceAccess = {0xa9b3d012, 0x3df2, 0x4ee3, {0xb8, 0xd1, 0x86, 0x95, 0xf4, 0x57, 0xd3, 0xc1}};

/* ---- the game: when it draws, and what ---- */

static int64_t game_epoch;

__attribute__((constructor)) static void game_starts(void) { game_epoch = dw_qpc(); }

/* The newest frame the game has drawn at qpc, and when it drew frame n (rounded up, so that
   game_frame_at(game_frame_time(n)) == n). */
static int64_t game_frame_at(int64_t qpc) { return (qpc - game_epoch) * DW_GAME_FPS / DW_QPC_FREQ; }
static int64_t game_frame_time(int64_t n) { return game_epoch + (n * DW_QPC_FREQ + DW_GAME_FPS - 1) / DW_GAME_FPS; }

/* 8-bit sRGB to linear half floats, for R16G16B16A16_FLOAT frames (scRGB: 1.0 is SDR white). */
static uint16_t srgb_to_half[256];

static void build_half_table(void) {
    for (int i = 0; i < 256; i++) {
        double c = i / 255.0;
        double linear = c <= 0.04045 ? c / 12.92 : pow((c + 0.055) / 1.055, 2.4);
        srgb_to_half[i] = dw_half_from_float((float)linear);
    }
}

/* One texel of the frame's format as the little-endian bytes it is stored as: B, G, R, A bytes
   for B8G8R8A8_UNORM, or R, G, B, A half floats for R16G16B16A16_FLOAT. Black channels are zero
   bits in both, so a texel of (r, 0, b) OR (0, g, 0) is the texel (r, g, b). */
static uint64_t texel(uint32_t format, uint8_t r, uint8_t g, uint8_t b) {
    if (format == DXGI_FORMAT_B8G8R8A8_UNORM)
        return (uint64_t)b | (uint64_t)g << 8 | (uint64_t)r << 16 | (uint64_t)255 << 24;
    return (uint64_t)srgb_to_half[r] | (uint64_t)srgb_to_half[g] << 16 | (uint64_t)srgb_to_half[b] << 32 |
           (uint64_t)0x3C00 /* 1.0 */ << 48;
}

static void put_texel(uint8_t *row, int x, size_t bytes, uint64_t value) {
    if (bytes == 4) {
        uint32_t v = (uint32_t)value;
        memcpy(row + 4 * (size_t)x, &v, 4);
    } else {
        memcpy(row + 8 * (size_t)x, &value, 8);
    }
}

/* Position along a back-and-forth path of the given span. */
static int bounce(int64_t travelled, int span) {
    if (span <= 0) return 0;
    int64_t m = travelled % (2 * (int64_t)span);
    return (int)(m < span ? m : 2 * span - m);
}

/* The game's picture for frame n: a red-to-right, green-to-bottom gradient, a white square moving
   4 px right and 3 px down each frame (bouncing at the edges), and the cursor arrow at (cx, cy)
   when show_cursor. */
static void draw_game_frame(dw_face *tex, int64_t n, int show_cursor, int cx, int cy) {
    uint32_t pitch;
    D3D11_TEXTURE2D_DESC desc;
    uint8_t *data = dw_texture_data(tex, &pitch, &desc);
    size_t bytes = dw_format_bytes(desc.Format);
    if (!data || (bytes != 4 && bytes != 8)) return;
    int w = (int)desc.Width, h = (int)desc.Height;
    uint64_t *columns = malloc(sizeof(uint64_t) * (size_t)w);
    if (!columns) return;
    for (int x = 0; x < w; x++) columns[x] = texel(desc.Format, (uint8_t)(w > 1 ? x * 255 / (w - 1) : 0), 0, 96);
    for (int y = 0; y < h; y++) {
        uint8_t *row = data + (size_t)y * pitch;
        uint64_t green = texel(desc.Format, 0, (uint8_t)(h > 1 ? y * 255 / (h - 1) : 0), 0);
        if (bytes == 4) {
            for (int x = 0; x < w; x++) {
                uint32_t v = (uint32_t)(columns[x] | green);
                memcpy(row + 4 * (size_t)x, &v, 4);
            }
        } else {
            for (int x = 0; x < w; x++) {
                uint64_t v = columns[x] | green;
                memcpy(row + 8 * (size_t)x, &v, 8);
            }
        }
    }
    free(columns);

    int side = (w < h ? w : h) / 6;
    if (side < 4) side = 4;
    int sx = bounce(n * 4, w - side), sy = bounce(n * 3, h - side);
    uint64_t white = texel(desc.Format, 255, 255, 255), black = texel(desc.Format, 0, 0, 0);
    for (int y = sy; y < sy + side && y < h; y++)
        for (int x = sx; x < sx + side && x < w; x++) put_texel(data + (size_t)y * pitch, x, bytes, white);

    if (!show_cursor) return;
    /* A 16 px arrow: white inside a black outline, its tip at the hot spot. */
    for (int dy = 0; dy < 16; dy++) {
        int width = dy * 2 / 3;
        for (int dx = 0; dx <= width; dx++) {
            int x = cx + dx, y = cy + dy;
            if (x < 0 || y < 0 || x >= w || y >= h) continue;
            int edge = dx == 0 || dx == width || dy == 15;
            put_texel(data + (size_t)y * pitch, x, bytes, edge ? black : white);
        }
    }
}

/* ---- objects ---- */

typedef struct {
    dw_obj obj;
    dw_face face; /* IDirect3DDevice */
    dw_face *d3d; /* the ID3D11Device, referenced */
} winrt_device;

typedef struct {
    dw_obj obj;
    dw_face face; /* IGraphicsCaptureItem */
    void *hwnd;
    SizeInt32 size;
} capture_item;

typedef struct capture_session capture_session;

typedef struct {
    dw_face *texture; /* ID3D11Texture2D, referenced; NULL until first used */
    int busy;         /* held by a frame */
} pool_buffer;

typedef struct {
    dw_obj obj;
    dw_face face; /* IDirect3D11CaptureFramePool */
    winrt_device *device; /* referenced */
    uint32_t format;
    int buffer_count;
    pool_buffer *buffers;
    capture_session *session; /* the session capturing into this pool; it references the pool */
} frame_pool;

struct capture_session {
    dw_obj obj;
    dw_face face;  /* IGraphicsCaptureSession */
    dw_face face2; /* IGraphicsCaptureSession2: IsCursorCaptureEnabled */
    dw_face face3; /* IGraphicsCaptureSession3: IsBorderRequired */
    dw_face face5; /* IGraphicsCaptureSession5: MinUpdateInterval */
    frame_pool *pool;   /* referenced */
    capture_item *item; /* referenced */
    int started;
    int64_t start_time;
    int cursor_enabled, border_required;
    int64_t min_interval; /* 100 ns ticks */
    int delivered;        /* a frame has been handed out */
    int64_t last_frame, last_time;
};

typedef struct {
    dw_obj obj;
    dw_face face; /* IDirect3D11CaptureFrame */
    frame_pool *pool; /* referenced */
    int buffer;
    int64_t time;
    SizeInt32 content;
} capture_frame;

typedef struct {
    dw_obj obj;
    dw_face face;   /* IDirect3DSurface */
    dw_face access; /* IDirect3DDxgiInterfaceAccess */
    capture_frame *frame; /* referenced */
} frame_surface;

/* The activation factories live as long as the process. */
typedef struct {
    dw_obj obj;
    dw_face face;
} factory;

static factory item_factory; /* IGraphicsCaptureItemInterop */
static factory pool_factory; /* IDirect3D11CaptureFramePoolStatics2 */

static void **device_vt, **item_vt, **pool_vt, **session_vt, **session2_vt, **session3_vt, **session5_vt;
static void **frame_vt, **surface_vt, **access_vt, **item_factory_vt, **pool_factory_vt;

static int is_unknown(const GUID *iid) { return dw_guid_eq(iid, &IID_IUnknown_); }
static int is_inspectable(const GUID *iid) { return is_unknown(iid) || dw_guid_eq(iid, &IID_IInspectable_); }

static HRESULT no_interface(void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    return E_NOINTERFACE;
}

/* IDirect3DDevice */

static HRESULT device_qi(dw_face *self, const GUID *iid, void **out) {
    winrt_device *d = DW_OWNER(winrt_device, self);
    if (is_inspectable(iid) || dw_guid_eq(iid, &IID_IDirect3DDevice)) return dw_give(&d->face, out);
    return no_interface(out);
}

static void device_destroy(dw_obj *o) {
    winrt_device *d = (winrt_device *)o;
    dw_release(d->d3d->owner);
    free(d);
}

/* IGraphicsCaptureItem */

static HRESULT item_qi(dw_face *self, const GUID *iid, void **out) {
    capture_item *item = DW_OWNER(capture_item, self);
    if (is_inspectable(iid) || dw_guid_eq(iid, &IID_IGraphicsCaptureItem)) return dw_give(&item->face, out);
    return no_interface(out);
}

/* slot 7: get_Size, the window's client size (the last one seen once the window is gone) */
static HRESULT item_get_size(dw_face *self, SizeInt32 *size) {
    capture_item *item = DW_OWNER(capture_item, self);
    if (!size) return E_POINTER;
    int w, h;
    if (dw_window_client(item->hwnd, &w, &h)) item->size = (SizeInt32){w, h};
    *size = item->size;
    return S_OK;
}

static void item_destroy(dw_obj *o) { free(o); }

/* IGraphicsCaptureItemInterop */

static HRESULT item_factory_qi(dw_face *self, const GUID *iid, void **out) {
    if (is_unknown(iid) || dw_guid_eq(iid, &IID_IGraphicsCaptureItemInterop)) return dw_give(self, out);
    return no_interface(out);
}

/* slot 3: CreateForWindow(hwnd, riid, out item) */
static HRESULT item_factory_create_for_window(dw_face *self, void *hwnd, const GUID *iid, void **out) {
    (void)self;
    if (!out) return E_POINTER;
    *out = NULL;
    int w, h;
    if (!dw_window_client(hwnd, &w, &h)) return E_INVALIDARG;
    capture_item *item = calloc(1, sizeof *item);
    if (!item) return E_OUTOFMEMORY;
    dw_obj_init(&item->obj, item_destroy);
    dw_face_init(&item->face, item_vt, "IGraphicsCaptureItem", &item->obj);
    item->hwnd = hwnd;
    item->size = (SizeInt32){w, h};
    HRESULT hr = item_qi(&item->face, iid, out);
    dw_release(&item->obj);
    return hr;
}

/* IGraphicsCaptureSession, 2, 3 and 5 */

static HRESULT session_qi(dw_face *self, const GUID *iid, void **out) {
    capture_session *s = DW_OWNER(capture_session, self);
    if (is_inspectable(iid) || dw_guid_eq(iid, &IID_IGraphicsCaptureSession)) return dw_give(&s->face, out);
    if (dw_guid_eq(iid, &IID_IGraphicsCaptureSession2)) return dw_give(&s->face2, out);
    if (dw_guid_eq(iid, &IID_IGraphicsCaptureSession3)) return dw_give(&s->face3, out);
    if (dw_guid_eq(iid, &IID_IGraphicsCaptureSession5)) return dw_give(&s->face5, out);
    return no_interface(out);
}

/* IGraphicsCaptureSession slot 6: StartCapture */
static HRESULT session_start_capture(dw_face *self) {
    capture_session *s = DW_OWNER(capture_session, self);
    if (s->started) return E_ILLEGAL_METHOD_CALL;
    s->started = 1;
    s->start_time = dw_qpc();
    return S_OK;
}

/* IGraphicsCaptureSession2 slot 7: put_IsCursorCaptureEnabled */
static HRESULT session_put_cursor(dw_face *self, uint8_t enabled) {
    DW_OWNER(capture_session, self)->cursor_enabled = enabled != 0;
    return S_OK;
}

/* IGraphicsCaptureSession3 slot 7: put_IsBorderRequired. The border is drawn on the screen around
   the captured window, never into the frames. */
static HRESULT session_put_border(dw_face *self, uint8_t required) {
    DW_OWNER(capture_session, self)->border_required = required != 0;
    return S_OK;
}

/* IGraphicsCaptureSession5 slot 6: get_MinUpdateInterval */
static HRESULT session_get_min_interval(dw_face *self, int64_t *ticks) {
    if (!ticks) return E_POINTER;
    *ticks = DW_OWNER(capture_session, self)->min_interval;
    return S_OK;
}

/* IGraphicsCaptureSession5 slot 7: put_MinUpdateInterval */
static HRESULT session_put_min_interval(dw_face *self, int64_t ticks) {
    if (ticks < 0) return E_INVALIDARG;
    DW_OWNER(capture_session, self)->min_interval = ticks;
    return S_OK;
}

static void session_destroy(dw_obj *o) {
    capture_session *s = (capture_session *)o;
    if (s->pool->session == s) s->pool->session = NULL;
    dw_release(&s->pool->obj);
    dw_release(&s->item->obj);
    free(s);
}

/* IDirect3DSurface and IDirect3DDxgiInterfaceAccess of a frame */

static HRESULT surface_qi(dw_face *self, const GUID *iid, void **out) {
    frame_surface *s = DW_OWNER(frame_surface, self);
    if (is_inspectable(iid) || dw_guid_eq(iid, &IID_IDirect3DSurface)) return dw_give(&s->face, out);
    if (dw_guid_eq(iid, &IID_IDirect3DDxgiInterfaceAccess)) return dw_give(&s->access, out);
    return no_interface(out);
}

/* IDirect3DDxgiInterfaceAccess slot 3: GetInterface(riid, out), the frame's texture asked for
   riid through the texture's own QueryInterface (so with a reference) */
static HRESULT access_get_interface(dw_face *self, const GUID *iid, void **out) {
    frame_surface *s = DW_OWNER(frame_surface, self);
    dw_face *tex = s->frame->pool->buffers[s->frame->buffer].texture;
    HRESULT (*query)(dw_face *, const GUID *, void **) = (HRESULT (*)(dw_face *, const GUID *, void **))tex->vtbl[0];
    return query(tex, iid, out);
}

static void surface_destroy(dw_obj *o) {
    frame_surface *s = (frame_surface *)o;
    dw_release(&s->frame->obj);
    free(s);
}

/* IDirect3D11CaptureFrame */

static HRESULT frame_qi(dw_face *self, const GUID *iid, void **out) {
    capture_frame *f = DW_OWNER(capture_frame, self);
    if (is_inspectable(iid) || dw_guid_eq(iid, &IID_IDirect3D11CaptureFrame)) return dw_give(&f->face, out);
    return no_interface(out);
}

/* slot 6: get_Surface, a new surface that keeps the frame (and so its buffer) alive */
static HRESULT frame_get_surface(dw_face *self, void **out) {
    capture_frame *f = DW_OWNER(capture_frame, self);
    if (!out) return E_POINTER;
    *out = NULL;
    frame_surface *s = calloc(1, sizeof *s);
    if (!s) return E_OUTOFMEMORY;
    dw_obj_init(&s->obj, surface_destroy);
    dw_face_init(&s->face, surface_vt, "IDirect3DSurface", &s->obj);
    dw_face_init(&s->access, access_vt, "IDirect3DDxgiInterfaceAccess", &s->obj);
    s->frame = f;
    dw_addref(&f->obj);
    *out = &s->face;
    return S_OK;
}

/* slot 7: get_SystemRelativeTime, when the game drew the frame, on the QueryPerformanceCounter
   clock in 100 ns units */
static HRESULT frame_get_time(dw_face *self, int64_t *time) {
    if (!time) return E_POINTER;
    *time = DW_OWNER(capture_frame, self)->time;
    return S_OK;
}

/* slot 8: get_ContentSize, the window's client size when the frame was drawn */
static HRESULT frame_get_content_size(dw_face *self, SizeInt32 *size) {
    if (!size) return E_POINTER;
    *size = DW_OWNER(capture_frame, self)->content;
    return S_OK;
}

/* The frame's last reference gives its buffer back to the pool. */
static void frame_destroy(dw_obj *o) {
    capture_frame *f = (capture_frame *)o;
    f->pool->buffers[f->buffer].busy = 0;
    dw_release(&f->pool->obj);
    free(f);
}

/* IDirect3D11CaptureFramePool */

static HRESULT pool_qi(dw_face *self, const GUID *iid, void **out) {
    frame_pool *p = DW_OWNER(frame_pool, self);
    if (is_inspectable(iid) || dw_guid_eq(iid, &IID_IDirect3D11CaptureFramePool)) return dw_give(&p->face, out);
    return no_interface(out);
}

/* slot 7: TryGetNextFrame(out frame); S_OK with NULL when no frame is ready */
static HRESULT pool_try_get_next_frame(dw_face *self, void **out) {
    frame_pool *p = DW_OWNER(frame_pool, self);
    if (!out) return E_POINTER;
    *out = NULL;
    capture_session *s = p->session;
    if (!s || !s->started) return S_OK;
    int width, height;
    if (!dw_window_client(s->item->hwnd, &width, &height) || width <= 0 || height <= 0) return S_OK;

    /* The newest frame the game has drawn since capture started and since the last delivery. */
    int64_t n = game_frame_at(dw_qpc());
    int64_t drawn = game_frame_time(n);
    if (drawn < s->start_time) return S_OK;
    if (s->delivered && (n <= s->last_frame || drawn - s->last_time < s->min_interval)) return S_OK;

    /* A free buffer, its texture sized to the window now. */
    int b = 0;
    while (b < p->buffer_count && p->buffers[b].busy) b++;
    if (b == p->buffer_count) return S_OK;
    pool_buffer *buffer = &p->buffers[b];
    if (buffer->texture) {
        uint32_t pitch;
        D3D11_TEXTURE2D_DESC desc;
        dw_texture_data(buffer->texture, &pitch, &desc);
        if (desc.Width != (uint32_t)width || desc.Height != (uint32_t)height) {
            dw_release(buffer->texture->owner);
            buffer->texture = NULL;
        }
    }
    if (!buffer->texture) {
        HRESULT hr = dw_d3d11_texture(p->device->d3d, (uint32_t)width, (uint32_t)height, p->format, &buffer->texture);
        if (hr < 0) {
            buffer->texture = NULL;
            return hr;
        }
    }

    capture_frame *f = calloc(1, sizeof *f);
    if (!f) return E_OUTOFMEMORY;
    int cx = 0, cy = 0;
    int show_cursor = s->cursor_enabled && dw_cursor_over_client(s->item->hwnd, &cx, &cy);
    draw_game_frame(buffer->texture, n, show_cursor, cx, cy);
    dw_obj_init(&f->obj, frame_destroy);
    dw_face_init(&f->face, frame_vt, "IDirect3D11CaptureFrame", &f->obj);
    f->pool = p;
    dw_addref(&p->obj);
    f->buffer = b;
    f->time = drawn;
    f->content = (SizeInt32){width, height};
    buffer->busy = 1;
    s->delivered = 1;
    s->last_frame = n;
    s->last_time = drawn;
    *out = &f->face;
    return S_OK;
}

/* slot 10: CreateCaptureSession(item, out session); a pool captures for one session */
static HRESULT pool_create_capture_session(dw_face *self, dw_face *item_face, void **out) {
    frame_pool *p = DW_OWNER(frame_pool, self);
    if (!out) return E_POINTER;
    *out = NULL;
    if (!item_face || item_face->vtbl != item_vt) return E_INVALIDARG;
    if (p->session) return E_ILLEGAL_METHOD_CALL;
    capture_session *s = calloc(1, sizeof *s);
    if (!s) return E_OUTOFMEMORY;
    dw_obj_init(&s->obj, session_destroy);
    dw_face_init(&s->face, session_vt, "IGraphicsCaptureSession", &s->obj);
    dw_face_init(&s->face2, session2_vt, "IGraphicsCaptureSession2", &s->obj);
    dw_face_init(&s->face3, session3_vt, "IGraphicsCaptureSession3", &s->obj);
    dw_face_init(&s->face5, session5_vt, "IGraphicsCaptureSession5", &s->obj);
    s->pool = p;
    dw_addref(&p->obj);
    s->item = DW_OWNER(capture_item, item_face);
    dw_addref(&s->item->obj);
    s->border_required = 1;
    p->session = s;
    *out = &s->face;
    return S_OK;
}

static void pool_destroy(dw_obj *o) {
    frame_pool *p = (frame_pool *)o;
    for (int i = 0; i < p->buffer_count; i++)
        if (p->buffers[i].texture) dw_release(p->buffers[i].texture->owner);
    free(p->buffers);
    dw_release(&p->device->obj);
    free(p);
}

/* IDirect3D11CaptureFramePoolStatics2 */

static HRESULT pool_factory_qi(dw_face *self, const GUID *iid, void **out) {
    if (is_inspectable(iid) || dw_guid_eq(iid, &IID_IDirect3D11CaptureFramePoolStatics2)) return dw_give(self, out);
    return no_interface(out);
}

/* slot 6: CreateFreeThreaded(device, pixelFormat, numberOfBuffers, size, out pool) */
static HRESULT pool_factory_create_free_threaded(dw_face *self, dw_face *device_face, int32_t format,
                                                 int32_t buffers, SizeInt32 size, void **out) {
    (void)self;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!device_face || device_face->vtbl != device_vt) return E_INVALIDARG;
    if (format != DXGI_FORMAT_B8G8R8A8_UNORM && format != DXGI_FORMAT_R16G16B16A16_FLOAT) return E_INVALIDARG;
    if (buffers < 1 || size.Width <= 0 || size.Height <= 0) return E_INVALIDARG;
    frame_pool *p = calloc(1, sizeof *p);
    pool_buffer *b = calloc((size_t)buffers, sizeof *b);
    if (!p || !b) {
        free(p);
        free(b);
        return E_OUTOFMEMORY;
    }
    dw_obj_init(&p->obj, pool_destroy);
    dw_face_init(&p->face, pool_vt, "IDirect3D11CaptureFramePool", &p->obj);
    p->device = DW_OWNER(winrt_device, device_face);
    dw_addref(&p->device->obj);
    p->format = (uint32_t)format;
    p->buffer_count = buffers;
    p->buffers = b;
    *out = &p->face;
    return S_OK;
}

/* ---- vtables, built once ---- */

static pthread_once_t capture_once = PTHREAD_ONCE_INIT;

static void capture_init(void) {
    build_half_table();

    device_vt = dw_vtable();
    device_vt[0] = (void *)device_qi;

    item_vt = dw_vtable();
    item_vt[0] = (void *)item_qi;
    item_vt[7] = (void *)item_get_size;

    pool_vt = dw_vtable();
    pool_vt[0] = (void *)pool_qi;
    pool_vt[7] = (void *)pool_try_get_next_frame;
    pool_vt[10] = (void *)pool_create_capture_session;

    session_vt = dw_vtable();
    session_vt[0] = (void *)session_qi;
    session_vt[6] = (void *)session_start_capture;
    session2_vt = dw_vtable();
    session2_vt[0] = (void *)session_qi;
    session2_vt[7] = (void *)session_put_cursor;
    session3_vt = dw_vtable();
    session3_vt[0] = (void *)session_qi;
    session3_vt[7] = (void *)session_put_border;
    session5_vt = dw_vtable();
    session5_vt[0] = (void *)session_qi;
    session5_vt[6] = (void *)session_get_min_interval;
    session5_vt[7] = (void *)session_put_min_interval;

    frame_vt = dw_vtable();
    frame_vt[0] = (void *)frame_qi;
    frame_vt[6] = (void *)frame_get_surface;
    frame_vt[7] = (void *)frame_get_time;
    frame_vt[8] = (void *)frame_get_content_size;

    surface_vt = dw_vtable();
    surface_vt[0] = (void *)surface_qi;
    access_vt = dw_vtable();
    access_vt[0] = (void *)surface_qi;
    access_vt[3] = (void *)access_get_interface;

    item_factory_vt = dw_vtable();
    item_factory_vt[0] = (void *)item_factory_qi;
    item_factory_vt[3] = (void *)item_factory_create_for_window;
    dw_obj_init(&item_factory.obj, NULL);
    dw_face_init(&item_factory.face, item_factory_vt, "IGraphicsCaptureItemInterop", &item_factory.obj);

    pool_factory_vt = dw_vtable();
    pool_factory_vt[0] = (void *)pool_factory_qi;
    pool_factory_vt[6] = (void *)pool_factory_create_free_threaded;
    dw_obj_init(&pool_factory.obj, NULL);
    dw_face_init(&pool_factory.face, pool_factory_vt, "IDirect3D11CaptureFramePoolStatics2", &pool_factory.obj);
}

/* ---- d3d11: the WinRT device ---- */

HRESULT CreateDirect3D11DeviceFromDXGIDevice(void *dxgi_device, void **inspectable) {
    pthread_once(&capture_once, capture_init);
    if (!inspectable) return E_POINTER;
    *inspectable = NULL;
    dw_face *d3d = dxgi_device ? dw_d3d11_device_of(dxgi_device) : NULL;
    if (!d3d) return E_INVALIDARG;
    winrt_device *d = calloc(1, sizeof *d);
    if (!d) {
        dw_release(d3d->owner);
        return E_OUTOFMEMORY;
    }
    dw_obj_init(&d->obj, device_destroy);
    dw_face_init(&d->face, device_vt, "IDirect3DDevice", &d->obj);
    d->d3d = d3d;
    *inspectable = &d->face;
    return S_OK;
}

/* ---- combase: apartments, HSTRINGs, activation factories ---- */

static _Thread_local int apartment; /* 0 none, 1 single-threaded, 2 multithreaded */
static int mta_exists;

HRESULT RoInitialize(int type) {
    if (type != 0 && type != 1) return E_INVALIDARG;
    int wanted = type == 1 ? 2 : 1;
    if (apartment) return apartment == wanted ? S_FALSE : RPC_E_CHANGED_MODE;
    apartment = wanted;
    if (wanted == 2) mta_exists = 1;
    return S_OK;
}

#define HSTRING_MAGIC 0x48535452u /* "HSTR" */

typedef struct {
    uint32_t magic;
    uint32_t length;
    char16_t text[]; /* length characters and a terminating 0 */
} hstring;

HRESULT WindowsCreateString(const char16_t *text, uint32_t length, void **out) {
    if (!out) return E_INVALIDARG;
    *out = NULL;
    if (length == 0) return S_OK; /* the empty string is NULL */
    if (!text) return E_POINTER;
    hstring *s = malloc(sizeof(hstring) + sizeof(char16_t) * ((size_t)length + 1));
    if (!s) return E_OUTOFMEMORY;
    s->magic = HSTRING_MAGIC;
    s->length = length;
    memcpy(s->text, text, sizeof(char16_t) * length);
    s->text[length] = 0;
    *out = s;
    return S_OK;
}

HRESULT WindowsDeleteString(void *string) {
    hstring *s = string;
    if (s) {
        if (s->magic != HSTRING_MAGIC) return E_INVALIDARG;
        s->magic = 0;
        free(s);
    }
    return S_OK;
}

static int hstring_is(const hstring *s, const char *ascii) {
    size_t n = strlen(ascii);
    if (s->length != n) return 0;
    for (size_t i = 0; i < n; i++)
        if (s->text[i] != (unsigned char)ascii[i]) return 0;
    return 1;
}

HRESULT RoGetActivationFactory(void *class_id, const GUID *iid, void **out) {
    pthread_once(&capture_once, capture_init);
    if (!out) return E_POINTER;
    *out = NULL;
    if (!apartment && !mta_exists) return CO_E_NOTINITIALIZED;
    const hstring *name = class_id;
    if (!name || name->magic != HSTRING_MAGIC || !iid) return E_INVALIDARG;
    if (hstring_is(name, "Windows.Graphics.Capture.GraphicsCaptureItem"))
        return item_factory_qi(&item_factory.face, iid, out);
    if (hstring_is(name, "Windows.Graphics.Capture.Direct3D11CaptureFramePool"))
        return pool_factory_qi(&pool_factory.face, iid, out);
    return REGDB_E_CLASSNOTREG;
}

/*
 * dxgi.c - the stand-in's DXGI (dxgi.dll): a factory, the two adapters of dw.h (hardware with one
 * output on DW_MONITOR, software with none), that output, swap chains for windows, and kernel32's
 * WaitForSingleObject for their frame-latency handles. Part of libdwstub.so, DriveWard's stand-in
 * for Windows and the GPU on machines that have neither (see dw.h). It is not a GPU and drives no
 * display: a swap chain's buffers are plain memory that rotates on Present, and its vblanks come
 * from a DW_REFRESH_HZ clock on dw_qpc(); draws and dispatches run no shader.
 *
 * Only the vtable slots DriveWard calls are served; every other slot aborts with its number (dw.h).
 * Objects are used from one thread at a time, like the callers do.
 */
#include "gpu.h"

#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define E_ACCESSDENIED ((HRESULT)0x80070005)
#define DXGI_ERROR_FRAME_STATISTICS_DISJOINT ((HRESULT)0x887A000B)
#define DXGI_ADAPTER_FLAG_SOFTWARE 2u
#define WAIT_OBJECT_0 0u
#define WAIT_FAILED 0xFFFFFFFFu

static const GUID IID_IDXGIObject_ = {0xaec22fb8, 0x76f3, 0x4639, {0x9b, 0xe0, 0x28, 0xeb, 0x43, 0xa6, 0x7a, 0x2e}};
static const GUID IID_IDXGIFactory_ = {0x7b7166ec, 0x21c7, 0x44ae, {0xb2, 0x1a, 0xc9, 0xae, 0x32, 0x1a, 0xe3, 0x69}};
static const GUID IID_IDXGIFactory1_ = {0x770aae78, 0xf26f, 0x4dba, {0xa8, 0x29, 0x25, 0x3c, 0x83, 0xd1, 0xb3, 0x87}};
static const GUID IID_IDXGIFactory2_ = {0x50c83a1c, 0xe072, 0x4c48, {0x87, 0xb0, 0x36, 0x30, 0xfa, 0x36, 0xa6, 0xd0}};
static const GUID IID_IDXGIAdapter_ = {0x2411e7e1, 0x12ac, 0x4ccf, {0xbd, 0x14, 0x97, 0x98, 0xe8, 0x53, 0x4d, 0xc0}};
static const GUID IID_IDXGIAdapter1_ = {0x29038f61, 0x3839, 0x4626, {0x91, 0xfd, 0x08, 0x68, 0x79, 0x01, 0x1a, 0x05}};
static const GUID IID_IDXGIOutput_ = {0xae02eedb, 0xc735, 0x4690, {0x8d, 0x52, 0x5a, 0x8d, 0xc2, 0x02, 0x13, 0xaa}};
static const GUID IID_IDXGIOutput6_ = {0x068346e8, 0xaaec, 0x4b84, {0xad, 0xd7, 0x13, 0x7f, 0x51, 0x3f, 0x77, 0xa1}};
static const GUID IID_IDXGIDeviceSubObject_ = {0x3d3e0379, 0xf9de, 0x4d58, {0xbb, 0x6c, 0x18, 0xd6, 0x29, 0x92, 0xf1, 0xa6}};
static const GUID IID_IDXGISwapChain_ = {0x310d36a0, 0xd2e7, 0x4c0a, {0xaa, 0x04, 0x6a, 0x9d, 0x23, 0xb8, 0x88, 0x6a}};
static const GUID IID_IDXGISwapChain1_ = {0x790a45f7, 0x0d42, 0x4876, {0x98, 0x3a, 0x0a, 0x55, 0xcf, 0xe6, 0xf4, 0xaa}};
static const GUID IID_IDXGISwapChain2_ = {0xa8be2ac4, 0x199f, 0x4946, {0xb3, 0x31, 0x79, 0x59, 0x9f, 0xb9, 0x8d, 0xe7}};
static const GUID IID_IDXGISwapChain3_ = {0x94d99bdb, 0xf1f8, 0x4ab0, {0xb2, 0x36, 0x7d, 0xa0, 0x17, 0x0e, 0xda, 0xb1}};
static const GUID IID_ID3D10Device_ = {0x9b7e4c0f, 0x342c, 0x4106, {0xa1, 0x9f, 0x4f, 0x27, 0x04, 0xf6, 0x89, 0xf0}};

/* Copies a NUL-terminated UTF-16 string into a fixed field of `cap` units, always terminated. */
static void put_u16(uint8_t *field, const char16_t *s, size_t cap) {
    size_t n = 0;
    while (s[n] && n + 1 < cap) n++;
    memset(field, 0, cap * sizeof(char16_t));
    memcpy(field, s, n * sizeof(char16_t));
}

static void put_u32(uint8_t *p, size_t at, uint32_t v) { memcpy(p + at, &v, 4); }
static void put_u64(uint8_t *p, size_t at, uint64_t v) { memcpy(p + at, &v, 8); }
static void put_f32(uint8_t *p, size_t at, float v) { memcpy(p + at, &v, 4); }

/* ======================================================================== factory */

typedef struct {
    dw_obj obj;
    dw_face face;      /* IDXGIFactory2 and its ancestors, one vtable */
    void *assoc_hwnd;  /* MakeWindowAssociation */
    uint32_t assoc_flags;
} factory;

/* ======================================================================== adapters */

typedef struct {
    const char16_t *name;
    uint32_t vendor, device, subsys, revision;
    uint64_t dedicated_video, dedicated_system;
    uint32_t luid_low;
    int32_t luid_high;
    uint32_t flags;
    uint64_t umd_version; /* four 16-bit parts, high to low */
    int has_output;       /* one output, on DW_MONITOR */
} adapter_spec;

#define UMD(a, b, c, d) (((uint64_t)(a) << 48) | ((uint64_t)(b) << 32) | ((uint64_t)(c) << 16) | (uint64_t)(d))

static const adapter_spec adapter_specs[] = {
    {u"DriveWard Stand-in Adapter", 0xD3D1, 0x0D3D, 0x0D3DD3D1, 1,
     1024ull << 20, 0, 0x0000C3A1, 0, 0, UMD(31, 0, 15, 5222), 1},
    {u"DriveWard Stand-in Software Adapter", 0x1414, 0x008C, 0, 0,
     0, 0, 0x0000C3B7, 0, DXGI_ADAPTER_FLAG_SOFTWARE, UMD(10, 0, 19041, 1), 0},
};
#define ADAPTER_COUNT (sizeof adapter_specs / sizeof adapter_specs[0])

typedef struct {
    dw_obj obj;
    dw_face face; /* IDXGIAdapter1 */
    const adapter_spec *spec;
    factory *parent; /* holds a reference */
} adapter;

typedef struct {
    dw_obj obj;
    dw_face face; /* IDXGIOutput6 and its ancestors, one vtable */
    adapter *parent; /* holds a reference */
} output;

/* ======================================================================== swap chains */

typedef struct {
    uint32_t Width, Height, Format;
    int32_t Stereo;
    uint32_t SampleCount, SampleQuality, BufferUsage, BufferCount, Scaling, SwapEffect, AlphaMode, Flags;
} DXGI_SWAP_CHAIN_DESC1;

typedef struct {
    uint32_t PresentCount, PresentRefreshCount, SyncRefreshCount;
    int64_t SyncQPCTime, SyncGPUTime;
} DXGI_FRAME_STATISTICS;

#define SWAP_EFFECT_DISCARD 0
#define SWAP_EFFECT_SEQUENTIAL 1
#define SWAP_EFFECT_FLIP_SEQUENTIAL 3
#define SWAP_EFFECT_FLIP_DISCARD 4
#define SWAP_FLAG_FRAME_LATENCY_WAITABLE 0x40u
#define SWAP_FLAG_ALLOW_TEARING 0x800u
#define DXGI_USAGE_SHADER_INPUT 0x10u
#define DXGI_USAGE_RENDER_TARGET_OUTPUT 0x20u
#define DXGI_USAGE_UNORDERED_ACCESS 0x400u
#define PRESENT_TEST 0x1u
#define PRESENT_ALLOW_TEARING 0x200u
#define MAX_BUFFERS 16

typedef struct {
    uint32_t count;   /* its number among this swap chain's Present calls, from 1 */
    int64_t vblank;   /* the refresh it goes out on */
} present_record;

typedef struct swap_chain {
    dw_obj obj;
    dw_face face; /* IDXGISwapChain3 and its ancestors, one vtable */
    dw_face *device;  /* ID3D11Device face, with a reference */
    factory *parent;  /* with a reference */
    void *hwnd;
    DXGI_SWAP_CHAIN_DESC1 desc; /* with the resolved size */
    dw_face *buffers[MAX_BUFFERS]; /* ID3D11Texture2D faces, one reference each */
    uint32_t presents;             /* Present calls that presented */
    present_record last, shown;    /* the last present, the last one known to be on screen */
    int have_last, have_shown;
    uint32_t max_latency;
    uint32_t color_space;
    int waitable; /* the handle GetFrameLatencyWaitableObject gives is &waitable */
    struct swap_chain *next; /* the list of live swap chains (one per window, and the handles) */
} swap_chain;

static swap_chain *live_swap_chains;

static void **factory_vtbl, **adapter_vtbl, **output_vtbl, **swap_vtbl;

/* ---------------------------------------------------------------- factory methods */

static const GUID *const factory_iids[] = {&IID_IDXGIObject_, &IID_IDXGIFactory_, &IID_IDXGIFactory1_, &IID_IDXGIFactory2_, NULL};

static HRESULT factory_qi(dw_face *self, const GUID *riid, void **out) {
    return dw_query_one_face(self, riid, out, factory_iids);
}

static void factory_destroy(dw_obj *o) { free(o); }

static factory *factory_new(void) {
    factory *f = calloc(1, sizeof *f);
    if (!f) return NULL;
    dw_obj_init(&f->obj, factory_destroy);
    dw_face_init(&f->face, factory_vtbl, "IDXGIFactory2", &f->obj);
    return f;
}

static HRESULT adapter_new(factory *parent, const adapter_spec *spec, dw_face **out);

/* slot 8 */
static HRESULT factory_make_window_association(dw_face *self, void *hwnd, uint32_t flags) {
    factory *f = DW_OWNER(factory, self);
    if (flags & ~7u) return DXGI_ERROR_INVALID_CALL; /* NO_WINDOW_CHANGES | NO_ALT_ENTER | NO_PRINT_SCREEN */
    if (hwnd && !dw_window_live(hwnd)) return DXGI_ERROR_INVALID_CALL;
    f->assoc_hwnd = hwnd;
    f->assoc_flags = hwnd ? flags : 0;
    return S_OK;
}

/* slot 12 */
static HRESULT factory_enum_adapters1(dw_face *self, uint32_t index, dw_face **out) {
    if (!out) return DXGI_ERROR_INVALID_CALL;
    *out = NULL;
    if (index >= ADAPTER_COUNT) return DXGI_ERROR_NOT_FOUND;
    return adapter_new(DW_OWNER(factory, self), &adapter_specs[index], out);
}

static void swap_destroy(dw_obj *o);

static int display_format(uint32_t format) {
    return format == DXGI_FORMAT_B8G8R8A8_UNORM || format == DXGI_FORMAT_R8G8B8A8_UNORM ||
           format == DXGI_FORMAT_R16G16B16A16_FLOAT;
}

/* slot 15 */
static HRESULT factory_create_swap_chain_for_hwnd(dw_face *self, void *device, void *hwnd,
                                                  const DXGI_SWAP_CHAIN_DESC1 *desc, const void *fullscreen,
                                                  void *restrict_output, dw_face **out) {
    (void)fullscreen; (void)restrict_output; /* windowed; any output */
    if (!out) return DXGI_ERROR_INVALID_CALL;
    *out = NULL;
    if (!desc) return DXGI_ERROR_INVALID_CALL;
    if (!hwnd || !dw_window_live(hwnd)) return E_INVALIDARG;
    int flip = desc->SwapEffect == SWAP_EFFECT_FLIP_SEQUENTIAL || desc->SwapEffect == SWAP_EFFECT_FLIP_DISCARD;
    int blt = desc->SwapEffect == SWAP_EFFECT_DISCARD || desc->SwapEffect == SWAP_EFFECT_SEQUENTIAL;
    if (!flip && !blt) return DXGI_ERROR_INVALID_CALL;
    if (!display_format(desc->Format) || desc->Stereo || desc->SampleCount != 1 || desc->SampleQuality != 0)
        return DXGI_ERROR_INVALID_CALL;
    if (desc->BufferCount < (flip ? 2u : 1u) || desc->BufferCount > MAX_BUFFERS) return DXGI_ERROR_INVALID_CALL;
    if (!flip && (desc->Flags & (SWAP_FLAG_ALLOW_TEARING | SWAP_FLAG_FRAME_LATENCY_WAITABLE)))
        return DXGI_ERROR_INVALID_CALL;
    for (swap_chain *s = live_swap_chains; s; s = s->next)
        if (s->hwnd == hwnd) return E_ACCESSDENIED; /* a window takes one swap chain */

    DXGI_SWAP_CHAIN_DESC1 d = *desc;
    if (d.Width == 0 || d.Height == 0) {
        int w = 0, h = 0;
        if (!dw_window_client(hwnd, &w, &h) || w <= 0 || h <= 0) return DXGI_ERROR_INVALID_CALL;
        if (d.Width == 0) d.Width = (uint32_t)w;
        if (d.Height == 0) d.Height = (uint32_t)h;
    }
    dw_face *dev = dw_d3d11_device_of(device);
    if (!dev) return E_INVALIDARG;

    swap_chain *s = calloc(1, sizeof *s);
    if (!s) { dw_release(dev->owner); return E_OUTOFMEMORY; }
    dw_obj_init(&s->obj, swap_destroy);
    dw_face_init(&s->face, swap_vtbl, "IDXGISwapChain3", &s->obj);
    s->device = dev;
    s->parent = DW_OWNER(factory, self);
    dw_addref(&s->parent->obj);
    s->hwnd = hwnd;
    s->desc = d;
    s->max_latency = 3; /* DXGI's default */
    s->color_space = 0; /* RGB_FULL_G22_NONE_P709 */

    D3D11_TEXTURE2D_DESC td = {d.Width, d.Height, 1, 1, d.Format, 1, 0, D3D11_USAGE_DEFAULT, 0, 0, 0};
    if (d.BufferUsage & DXGI_USAGE_RENDER_TARGET_OUTPUT) td.BindFlags |= D3D11_BIND_RENDER_TARGET;
    if (d.BufferUsage & DXGI_USAGE_SHADER_INPUT) td.BindFlags |= D3D11_BIND_SHADER_RESOURCE;
    if (d.BufferUsage & DXGI_USAGE_UNORDERED_ACCESS) td.BindFlags |= D3D11_BIND_UNORDERED_ACCESS;
    for (uint32_t i = 0; i < d.BufferCount; i++) {
        HRESULT hr = dw_d3d11_texture_desc(dev, &td, &s->buffers[i]);
        if (hr < 0) {
            swap_destroy(&s->obj);
            return hr;
        }
    }
    s->next = live_swap_chains;
    live_swap_chains = s;
    *out = &s->face;
    return S_OK;
}

/* ---------------------------------------------------------------- adapter methods */

static const GUID *const adapter_iids[] = {&IID_IDXGIObject_, &IID_IDXGIAdapter_, &IID_IDXGIAdapter1_, NULL};

static HRESULT adapter_qi(dw_face *self, const GUID *riid, void **out) {
    return dw_query_one_face(self, riid, out, adapter_iids);
}

static void adapter_destroy(dw_obj *o) {
    adapter *a = (adapter *)o;
    dw_release(&a->parent->obj);
    free(a);
}

static HRESULT adapter_new(factory *parent, const adapter_spec *spec, dw_face **out) {
    adapter *a = calloc(1, sizeof *a);
    if (!a) return E_OUTOFMEMORY;
    dw_obj_init(&a->obj, adapter_destroy);
    dw_face_init(&a->face, adapter_vtbl, "IDXGIAdapter1", &a->obj);
    a->spec = spec;
    a->parent = parent;
    dw_addref(&parent->obj);
    *out = &a->face;
    return S_OK;
}

/* slot 6 (IDXGIObject::GetParent) */
static HRESULT adapter_get_parent(dw_face *self, const GUID *riid, void **out) {
    return factory_qi(&DW_OWNER(adapter, self)->parent->face, riid, out);
}

static HRESULT output_new(adapter *parent, dw_face **out);

/* slot 7 */
static HRESULT adapter_enum_outputs(dw_face *self, uint32_t index, dw_face **out) {
    adapter *a = DW_OWNER(adapter, self);
    if (!out) return DXGI_ERROR_INVALID_CALL;
    *out = NULL;
    if (!a->spec->has_output || index > 0) return DXGI_ERROR_NOT_FOUND;
    return output_new(a, out);
}

/* Half of the machine's memory, which is what Windows reports as an adapter's shared memory. */
static uint64_t shared_system_memory(void) {
    long pages = sysconf(_SC_PHYS_PAGES), size = sysconf(_SC_PAGESIZE);
    return pages > 0 && size > 0 ? (uint64_t)pages * (uint64_t)size / 2 : 0;
}

/* DXGI_ADAPTER_DESC (304 bytes) and, with_flags, DXGI_ADAPTER_DESC1 (312). */
static void fill_adapter_desc(const adapter_spec *s, uint8_t *p, int with_flags) {
    memset(p, 0, with_flags ? 312 : 304);
    put_u16(p, s->name, 128);
    put_u32(p, 256, s->vendor);
    put_u32(p, 260, s->device);
    put_u32(p, 264, s->subsys);
    put_u32(p, 268, s->revision);
    put_u64(p, 272, s->dedicated_video);
    put_u64(p, 280, s->dedicated_system);
    put_u64(p, 288, shared_system_memory());
    put_u32(p, 296, s->luid_low);
    put_u32(p, 300, (uint32_t)s->luid_high);
    if (with_flags) put_u32(p, 304, s->flags);
}

/* slot 8 */
static HRESULT adapter_get_desc(dw_face *self, void *desc) {
    if (!desc) return E_INVALIDARG;
    fill_adapter_desc(DW_OWNER(adapter, self)->spec, desc, 0);
    return S_OK;
}

/* slot 9 */
static HRESULT adapter_check_interface_support(dw_face *self, const GUID *riid, int64_t *umd) {
    if (!riid) return E_INVALIDARG;
    if (!dw_guid_eq(riid, &IID_ID3D10Device_)) return DXGI_ERROR_UNSUPPORTED;
    if (umd) *umd = (int64_t)DW_OWNER(adapter, self)->spec->umd_version;
    return S_OK;
}

/* slot 10 */
static HRESULT adapter_get_desc1(dw_face *self, void *desc) {
    if (!desc) return E_INVALIDARG;
    fill_adapter_desc(DW_OWNER(adapter, self)->spec, desc, 1);
    return S_OK;
}

int dw_dxgi_adapter_caps(void *p, uint32_t *flags, uint64_t *dedicated) {
    dw_face *f = p;
    if (!f || f->vtbl != adapter_vtbl) return 0;
    const adapter_spec *s = DW_OWNER(adapter, f)->spec;
    if (flags) *flags = s->flags;
    if (dedicated) *dedicated = s->dedicated_video;
    return 1;
}

HRESULT dw_dxgi_hardware_adapter(dw_face **out) {
    *out = NULL;
    factory *f = factory_new();
    if (!f) return E_OUTOFMEMORY;
    HRESULT hr = DXGI_ERROR_NOT_FOUND;
    for (size_t i = 0; i < ADAPTER_COUNT; i++) {
        if (!(adapter_specs[i].flags & DXGI_ADAPTER_FLAG_SOFTWARE)) {
            hr = adapter_new(f, &adapter_specs[i], out);
            break;
        }
    }
    dw_release(&f->obj); /* the adapter keeps it */
    return hr;
}

/* ---------------------------------------------------------------- output methods */

static const GUID *const output_iids[] = {&IID_IDXGIObject_, &IID_IDXGIOutput_, &IID_IDXGIOutput6_, NULL};

static HRESULT output_qi(dw_face *self, const GUID *riid, void **out) {
    return dw_query_one_face(self, riid, out, output_iids);
}

static void output_destroy(dw_obj *o) {
    output *op = (output *)o;
    dw_release(&op->parent->obj);
    free(op);
}

static HRESULT output_new(adapter *parent, dw_face **out) {
    output *op = calloc(1, sizeof *op);
    if (!op) return E_OUTOFMEMORY;
    dw_obj_init(&op->obj, output_destroy);
    dw_face_init(&op->face, output_vtbl, "IDXGIOutput6", &op->obj);
    op->parent = parent;
    dw_addref(&parent->obj);
    *out = &op->face;
    return S_OK;
}

/* DXGI_OUTPUT_DESC: DeviceName[32], DesktopCoordinates, AttachedToDesktop, Rotation, Monitor. */
static void fill_output_desc(uint8_t *p) {
    memset(p, 0, 96);
    put_u16(p, DW_MONITOR_NAME, 32);
    put_u32(p, 64, (uint32_t)DW_MONITOR_LEFT);
    put_u32(p, 68, (uint32_t)DW_MONITOR_TOP);
    put_u32(p, 72, (uint32_t)(DW_MONITOR_LEFT + DW_MONITOR_WIDTH));
    put_u32(p, 76, (uint32_t)(DW_MONITOR_TOP + DW_MONITOR_HEIGHT));
    put_u32(p, 80, 1); /* attached */
    put_u32(p, 84, 1); /* DXGI_MODE_ROTATION_IDENTITY */
    void *monitor = DW_MONITOR;
    memcpy(p + 88, &monitor, sizeof monitor);
}

/* slot 7 */
static HRESULT output_get_desc(dw_face *self, void *desc) {
    (void)self;
    if (!desc) return E_INVALIDARG;
    fill_output_desc(desc);
    return S_OK;
}

/* slot 27 (IDXGIOutput6::GetDesc1): an 8-bit SDR monitor with sRGB primaries. */
static HRESULT output_get_desc1(dw_face *self, void *desc) {
    (void)self;
    if (!desc) return E_INVALIDARG;
    uint8_t *p = desc;
    memset(p, 0, 152);
    fill_output_desc(p);
    put_u32(p, 96, 8);  /* BitsPerColor */
    put_u32(p, 100, 0); /* DXGI_COLOR_SPACE_RGB_FULL_G22_NONE_P709 */
    put_f32(p, 104, 0.640f); put_f32(p, 108, 0.330f); /* red */
    put_f32(p, 112, 0.300f); put_f32(p, 116, 0.600f); /* green */
    put_f32(p, 120, 0.150f); put_f32(p, 124, 0.060f); /* blue */
    put_f32(p, 128, 0.3127f); put_f32(p, 132, 0.3290f); /* D65 */
    put_f32(p, 136, 0.5f);   /* MinLuminance, nits */
    put_f32(p, 140, 270.0f); /* MaxLuminance */
    put_f32(p, 144, 250.0f); /* MaxFullFrameLuminance */
    return S_OK;
}

/* ---------------------------------------------------------------- swap chain methods */

/* Refresh k of the stand-in monitor starts at k/DW_REFRESH_HZ seconds on the dw_qpc() clock. */
static int64_t vblank_time(int64_t k) { return (k * DW_QPC_FREQ + DW_REFRESH_HZ - 1) / DW_REFRESH_HZ; }

/* The first refresh at or after time t. */
static int64_t vblank_at_or_after(int64_t t) {
    int64_t k = t * DW_REFRESH_HZ / DW_QPC_FREQ;
    while (vblank_time(k) < t) k++;
    while (k > 0 && vblank_time(k - 1) >= t) k--;
    return k;
}

static const GUID *const swap_iids[] = {&IID_IDXGIObject_, &IID_IDXGIDeviceSubObject_, &IID_IDXGISwapChain_,
                                        &IID_IDXGISwapChain1_, &IID_IDXGISwapChain2_, &IID_IDXGISwapChain3_, NULL};

static HRESULT swap_qi(dw_face *self, const GUID *riid, void **out) {
    return dw_query_one_face(self, riid, out, swap_iids);
}

static void swap_destroy(dw_obj *o) {
    swap_chain *s = (swap_chain *)o;
    for (swap_chain **p = &live_swap_chains; *p; p = &(*p)->next) {
        if (*p == s) {
            *p = s->next;
            break;
        }
    }
    for (uint32_t i = 0; i < MAX_BUFFERS; i++)
        if (s->buffers[i]) dw_release(s->buffers[i]->owner);
    dw_release(s->device->owner);
    dw_release(&s->parent->obj);
    free(s);
}

/* A present whose refresh has come is on screen (the last one queued for a refresh replaces the
   earlier ones, as a flip-model swap chain does). */
static void swap_catch_up(swap_chain *s, int64_t now) {
    if (s->have_last && vblank_time(s->last.vblank) <= now) {
        s->shown = s->last;
        s->have_shown = 1;
    }
}

/* slot 8 */
static HRESULT swap_present(dw_face *self, uint32_t interval, uint32_t flags) {
    swap_chain *s = DW_OWNER(swap_chain, self);
    if (interval > 4) return DXGI_ERROR_INVALID_CALL;
    if ((flags & PRESENT_ALLOW_TEARING) && (interval != 0 || !(s->desc.Flags & SWAP_FLAG_ALLOW_TEARING)))
        return DXGI_ERROR_INVALID_CALL;
    if (flags & PRESENT_TEST) return S_OK; /* the window is visible: nothing to report */

    int64_t now = dw_qpc();
    swap_catch_up(s, now);
    int64_t k = vblank_at_or_after(now);
    if (interval > 0) {
        /* Synced: the frame takes a refresh of its own, `interval` refreshes on, and Present
           returns when it is on screen. */
        if (s->have_last && k <= s->last.vblank) k = s->last.vblank + 1;
        k += interval - 1;
        dw_sleep_until(vblank_time(k));
    }
    s->presents++;
    s->last.count = s->presents;
    s->last.vblank = k;
    s->have_last = 1;
    swap_catch_up(s, dw_qpc());
    if (s->desc.BufferCount > 1) dw_d3d11_rotate_textures(s->buffers, s->desc.BufferCount);
    return S_OK;
}

/* slot 9 */
static HRESULT swap_get_buffer(dw_face *self, uint32_t index, const GUID *riid, void **out) {
    swap_chain *s = DW_OWNER(swap_chain, self);
    if (!out) return DXGI_ERROR_INVALID_CALL;
    *out = NULL;
    if (index >= s->desc.BufferCount) return DXGI_ERROR_INVALID_CALL;
    dw_face *tex = s->buffers[index];
    HRESULT (*qi)(dw_face *, const GUID *, void **) = (HRESULT (*)(dw_face *, const GUID *, void **))tex->vtbl[0];
    return qi(tex, riid, out);
}

/* slot 16 */
static HRESULT swap_get_frame_statistics(dw_face *self, DXGI_FRAME_STATISTICS *stats) {
    swap_chain *s = DW_OWNER(swap_chain, self);
    if (!stats) return DXGI_ERROR_INVALID_CALL;
    swap_catch_up(s, dw_qpc());
    if (!s->have_shown) {
        memset(stats, 0, sizeof *stats);
        return DXGI_ERROR_FRAME_STATISTICS_DISJOINT;
    }
    stats->PresentCount = s->shown.count;
    stats->PresentRefreshCount = (uint32_t)s->shown.vblank;
    stats->SyncRefreshCount = (uint32_t)s->shown.vblank;
    stats->SyncQPCTime = vblank_time(s->shown.vblank);
    stats->SyncGPUTime = 0; /* reserved */
    return S_OK;
}

/* slot 17 */
static HRESULT swap_get_last_present_count(dw_face *self, uint32_t *count) {
    if (!count) return DXGI_ERROR_INVALID_CALL;
    *count = DW_OWNER(swap_chain, self)->presents;
    return S_OK;
}

/* slot 31 (IDXGISwapChain2) */
static HRESULT swap_set_maximum_frame_latency(dw_face *self, uint32_t n) {
    swap_chain *s = DW_OWNER(swap_chain, self);
    if (!(s->desc.Flags & SWAP_FLAG_FRAME_LATENCY_WAITABLE)) return DXGI_ERROR_INVALID_CALL;
    if (n < 1 || n > 16) return E_INVALIDARG;
    s->max_latency = n;
    return S_OK;
}

/* slot 33 (IDXGISwapChain2) */
static void *swap_get_frame_latency_waitable_object(dw_face *self) {
    swap_chain *s = DW_OWNER(swap_chain, self);
    if (!(s->desc.Flags & SWAP_FLAG_FRAME_LATENCY_WAITABLE)) return NULL;
    s->waitable = 1;
    return &s->waitable;
}

/* DXGI_COLOR_SPACE_TYPE values the stand-in presents: sRGB (0), scRGB (1) and HDR10 (12). */
static int color_space_supported(uint32_t cs) { return cs == 0 || cs == 1 || cs == 12; }

/* slot 37 (IDXGISwapChain3) */
static HRESULT swap_check_color_space_support(dw_face *self, uint32_t cs, uint32_t *support) {
    (void)self;
    if (!support) return E_INVALIDARG;
    *support = color_space_supported(cs) ? 1u /* PRESENT */ : 0u;
    return S_OK;
}

/* slot 38 (IDXGISwapChain3) */
static HRESULT swap_set_color_space1(dw_face *self, uint32_t cs) {
    if (!color_space_supported(cs)) return E_INVALIDARG;
    DW_OWNER(swap_chain, self)->color_space = cs;
    return S_OK;
}

/* ======================================================================== entry points */

HRESULT CreateDXGIFactory1(const GUID *riid, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (!riid) return E_INVALIDARG;
    factory *f = factory_new();
    if (!f) return E_OUTOFMEMORY;
    HRESULT hr = factory_qi(&f->face, riid, out);
    dw_release(&f->obj);
    return hr;
}

/* kernel32: the frame-latency handles of live swap chains are the only objects the stand-in waits
   on. Their GPU work is done the moment it is queued, so a frame slot is always free. */
uint32_t WaitForSingleObject(void *handle, uint32_t ms) {
    (void)ms;
    for (swap_chain *s = live_swap_chains; s; s = s->next)
        if (s->waitable && handle == &s->waitable) return WAIT_OBJECT_0;
    return WAIT_FAILED;
}

__attribute__((constructor)) static void dxgi_vtables(void) {
    factory_vtbl = dw_vtable();
    factory_vtbl[0] = (void *)factory_qi;
    factory_vtbl[8] = (void *)factory_make_window_association;
    factory_vtbl[12] = (void *)factory_enum_adapters1;
    factory_vtbl[15] = (void *)factory_create_swap_chain_for_hwnd;

    adapter_vtbl = dw_vtable();
    adapter_vtbl[0] = (void *)adapter_qi;
    adapter_vtbl[6] = (void *)adapter_get_parent;
    adapter_vtbl[7] = (void *)adapter_enum_outputs;
    adapter_vtbl[8] = (void *)adapter_get_desc;
    adapter_vtbl[9] = (void *)adapter_check_interface_support;
    adapter_vtbl[10] = (void *)adapter_get_desc1;

    output_vtbl = dw_vtable();
    output_vtbl[0] = (void *)output_qi;
    output_vtbl[7] = (void *)output_get_desc;
    output_vtbl[27] = (void *)output_get_desc1;

    swap_vtbl = dw_vtable();
    swap_vtbl[0] = (void *)swap_qi;
    swap_vtbl[8] = (void *)swap_present;
    swap_vtbl[9] = (void *)swap_get_buffer;
    swap_vtbl[16] = (void *)swap_get_frame_statistics;
    swap_vtbl[17] = (void *)swap_get_last_present_count;
    swap_vtbl[31] = (void *)swap_set_maximum_frame_latency;
    swap_vtbl[33] = (void *)swap_get_frame_latency_waitable_object;
    swap_vtbl[37] = (void *)swap_check_color_space_support;
    swap_vtbl[38] = (void *)swap_set_color_space1;
}

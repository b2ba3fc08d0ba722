/*
 * d3d11.c - the stand-in's Direct3D 11 (d3d11.dll) and HLSL compiler (d3dcompiler_47.dll). Part of
 * libdwstub.so, DriveWard's stand-in for Windows and the GPU on machines that have neither (see
 * dw.h). It is not a GPU: buffers and textures are plain memory that creation, UpdateSubresource,
 * CopyResource, ClearRenderTargetView and Map really write and read, and timestamp queries read
 * the real clock, but Draw and Dispatch run no shader (they are only counted), and D3DCompile
 * compiles nothing: it checks the entry point and profile and emits a small record naming them,
 * which CreateVertexShader, CreatePixelShader and CreateComputeShader check.
 *
 * Only the vtable slots DriveWard calls are served; every other slot aborts with its number (dw.h).
 * The stand-in stores single-subresource textures (one mip, one array slice, one sample) of the four
 * formats of dw.h; a device is used from one thread at a time, like the callers do.
 */
#include "gpu.h"

#include <stdio.h>
#include <stdlib.h>

static const GUID IID_IDXGIObject_ = {0xaec22fb8, 0x76f3, 0x4639, {0x9b, 0xe0, 0x28, 0xeb, 0x43, 0xa6, 0x7a, 0x2e}};
static const GUID IID_IDXGIDevice_ = {0x54ec77fa, 0x1377, 0x44e6, {0x8c, 0x32, 0x88, 0xfd, 0x5f, 0x44, 0xc8, 0x4c}};
static const GUID IID_ID3D11Device_ = {0xdb6f6ddb, 0xac77, 0x4e88, {0x82, 0x53, 0x81, 0x9d, 0xf9, 0xbb, 0xf1, 0x40}};
static const GUID IID_ID3D11DeviceContext_ = {0xc0bfa96c, 0xe089, 0x44fb, {0x8e, 0xaf, 0x26, 0xf8, 0x79, 0x61, 0x90, 0xda}};
static const GUID IID_ID3D11DeviceChild_ = {0x1841e5c8, 0x16b0, 0x489b, {0xbc, 0xc8, 0x44, 0xcf, 0xb0, 0xd5, 0xde, 0xae}};
static const GUID IID_ID3D11Resource_ = {0xdc8e63f3, 0xd12b, 0x4952, {0xb4, 0x7b, 0x5e, 0x45, 0x02, 0x6a, 0x86, 0x2d}};
static const GUID IID_ID3D11Buffer_ = {0x48570b85, 0xd1ee, 0x4fcd, {0xa2, 0x50, 0xeb, 0x35, 0x07, 0x22, 0xb0, 0x37}};
static const GUID IID_ID3D11Texture2D_ = {0x6f15aaf2, 0xd208, 0x4e89, {0x9a, 0xb4, 0x48, 0x95, 0x35, 0xd3, 0x4f, 0x9c}};
static const GUID IID_ID3D11View_ = {0x839d1216, 0xbb2e, 0x412b, {0xb7, 0xf4, 0xa9, 0xdb, 0xeb, 0xe0, 0x8e, 0xd1}};
static const GUID IID_ID3D11ShaderResourceView_ = {0xb0e06fe0, 0x8192, 0x4e1a, {0xb1, 0xca, 0x36, 0xd7, 0x41, 0x47, 0x10, 0xb2}};
static const GUID IID_ID3D11RenderTargetView_ = {0xdfdba067, 0x0b8d, 0x4865, {0x87, 0x5b, 0xd7, 0xb4, 0x51, 0x6c, 0xc1, 0x64}};
static const GUID IID_ID3D11UnorderedAccessView_ = {0x28acf509, 0x7f5c, 0x48f6, {0x86, 0x11, 0xf3, 0x16, 0x01, 0x0a, 0x63, 0x80}};
static const GUID IID_ID3D11VertexShader_ = {0x3b301d64, 0xd678, 0x4289, {0x88, 0x97, 0x22, 0xf8, 0x92, 0x8b, 0x72, 0xf3}};
static const GUID IID_ID3D11PixelShader_ = {0xea82e40d, 0x51dc, 0x4f33, {0x93, 0xd4, 0xdb, 0x7c, 0x91, 0x25, 0xae, 0x8c}};
static const GUID IID_ID3D11ComputeShader_ = {0x4f5b196e, 0xc2bd, 0x495e, {0xbd, 0x01, 0x1f, 0xde, 0xd3, 0x8e, 0x49, 0x69}};
static const GUID IID_ID3D11BlendState_ = {0x75b68faa, 0x347d, 0x4159, {0x8f, 0x45, 0xa0, 0x64, 0x0f, 0x01, 0xcd, 0x9a}};
static const GUID IID_ID3D11SamplerState_ = {0xda6fea51, 0x564c, 0x4487, {0x98, 0x10, 0xf0, 0xd0, 0xf9, 0xb4, 0xe3, 0xa5}};
static const GUID IID_ID3D11Asynchronous_ = {0x4b35d0cd, 0x1e15, 0x4258, {0x9c, 0x98, 0x1b, 0x13, 0x33, 0xf6, 0xdd, 0x3b}};
static const GUID IID_ID3D11Query_ = {0xd6c00747, 0x87b7, 0x425e, {0xb8, 0x4d, 0x44, 0xd1, 0x08, 0x56, 0x0a, 0xfd}};
static const GUID IID_ID3D10Blob_ = {0x8ba5fb08, 0x5195, 0x40e2, {0xac, 0x58, 0x0d, 0x98, 0x9c, 0x3a, 0x01, 0x02}};

/* ---- the D3D11 structures the callers pass ---- */
typedef struct { uint32_t ByteWidth, Usage, BindFlags, CPUAccessFlags, MiscFlags, StructureByteStride; } D3D11_BUFFER_DESC;
typedef struct { const void *pSysMem; uint32_t SysMemPitch, SysMemSlicePitch; } D3D11_SUBRESOURCE_DATA;
typedef struct { void *pData; uint32_t RowPitch, DepthPitch; } D3D11_MAPPED_SUBRESOURCE;
typedef struct { uint32_t left, top, front, right, bottom, back; } D3D11_BOX;
typedef struct { float X, Y, Width, Height, MinDepth, MaxDepth; } D3D11_VIEWPORT;
typedef struct { uint32_t Query, MiscFlags; } D3D11_QUERY_DESC;
typedef struct { uint64_t Frequency; int32_t Disjoint; } D3D11_QUERY_DATA_TIMESTAMP_DISJOINT; /* 16 bytes */
/* The view descriptions begin {Format, ViewDimension} and go on with a union; these are the members
   the stand-in reads (TEXTURE2D and BUFFER views). */
typedef struct { uint32_t Format, ViewDimension, First, Count; } D3D11_SRV_DESC_HEAD;  /* Tex2D: MostDetailedMip, MipLevels */
typedef struct { uint32_t Format, ViewDimension, First, Count, Flags; } D3D11_UAV_DESC; /* Tex2D: MipSlice */
typedef struct { uint32_t Format, ViewDimension, MipSlice; } D3D11_RTV_DESC_HEAD;
typedef struct {
    int32_t BlendEnable;
    uint32_t SrcBlend, DestBlend, BlendOp, SrcBlendAlpha, DestBlendAlpha, BlendOpAlpha;
    uint8_t RenderTargetWriteMask;
} D3D11_RENDER_TARGET_BLEND_DESC;
typedef struct { int32_t AlphaToCoverageEnable, IndependentBlendEnable; D3D11_RENDER_TARGET_BLEND_DESC RenderTarget[8]; } D3D11_BLEND_DESC;
typedef struct {
    uint32_t Filter, AddressU, AddressV, AddressW;
    float MipLODBias;
    uint32_t MaxAnisotropy, ComparisonFunc;
    float BorderColor[4];
    float MinLOD, MaxLOD;
} D3D11_SAMPLER_DESC;

#define D3D11_SDK_VERSION 7
#define D3D_DRIVER_TYPE_UNKNOWN 0
#define D3D_DRIVER_TYPE_HARDWARE 1
#define D3D_DRIVER_TYPE_SOFTWARE 4
#define D3D11_RESOURCE_MISC_BUFFER_STRUCTURED 0x40
#define D3D11_MAP_READ 1
#define D3D11_MAP_WRITE 2
#define D3D11_MAP_READ_WRITE 3
#define D3D11_MAP_WRITE_DISCARD 4
#define D3D11_MAP_WRITE_NO_OVERWRITE 5
#define D3D11_MAP_FLAG_DO_NOT_WAIT 0x100000
#define D3D11_ASYNC_GETDATA_DONOTFLUSH 1
#define D3D11_QUERY_TIMESTAMP 2
#define D3D11_QUERY_TIMESTAMP_DISJOINT 3
#define VIEW_DIMENSION_BUFFER 1
#define VIEW_DIMENSION_TEXTURE2D 4
#define SRV_DIMENSION_BUFFEREX 11
#define MAX_TEXTURE_SIZE 16384 /* D3D11_REQ_TEXTURE2D_U_OR_V_DIMENSION */
#define MAX_THREAD_GROUPS 65535 /* D3D11_CS_DISPATCH_MAX_THREAD_GROUPS_PER_DIMENSION */

/* Context binding limits (D3D11_COMMONSHADER_*, D3D11_SIMULTANEOUS_RENDER_TARGET_COUNT, ...). */
#define CB_SLOTS 14
#define SRV_SLOTS 128
#define SAMPLER_SLOTS 16
#define RTV_SLOTS 8
#define VIEWPORT_SLOTS 16
#define UAV_SLOTS 64 /* 8 below feature level 11_1 */

/* ======================================================================== objects */

typedef struct {
    dw_face *vs, *ps, *cs, *layout, *blend, *dsv;
    dw_face *vs_cb[CB_SLOTS], *ps_cb[CB_SLOTS], *cs_cb[CB_SLOTS];
    dw_face *ps_srv[SRV_SLOTS], *ps_sampler[SAMPLER_SLOTS];
    dw_face *rtv[RTV_SLOTS];
    dw_face *cs_uav[UAV_SLOTS];
    uint32_t rtv_count, topology, sample_mask, viewport_count;
    float blend_factor[4];
    D3D11_VIEWPORT viewports[VIEWPORT_SLOTS];
    /* what ran: draws and dispatches are counted, nothing more */
    uint64_t draws, vertices, dispatches, thread_groups, dropped, flushes;
} context_state;

typedef struct device {
    dw_obj obj;
    dw_face face;     /* ID3D11Device */
    dw_face dxgi;     /* IDXGIDevice, the same object */
    dw_face ctx_face; /* the immediate ID3D11DeviceContext; it shares the device's count */
    dw_face *adapter; /* with a reference */
    uint32_t level, flags;
    uint64_t memory; /* the adapter's dedicated memory: no one resource may be larger */
    context_state ctx;
} device;

enum { RES_BUFFER, RES_TEXTURE2D };

typedef struct {
    dw_obj obj;
    dw_face face; /* ID3D11Buffer or ID3D11Texture2D */
    device *dev;  /* with a reference */
    int kind;
    D3D11_BUFFER_DESC bdesc;
    D3D11_TEXTURE2D_DESC tdesc;
    uint32_t usage, bind, cpu; /* from whichever description */
    uint8_t *data;
    size_t size;
    uint32_t row_pitch;
    int mapped;
} resource;

enum { VIEW_SRV, VIEW_RTV, VIEW_UAV };

typedef struct {
    dw_obj obj;
    dw_face face;
    device *dev;   /* with a reference */
    resource *res; /* with a reference */
    int kind;
    uint32_t format;
    uint32_t first, count; /* buffer views: elements */
} view;

enum { SHADER_VS, SHADER_PS, SHADER_CS };

typedef struct {
    dw_obj obj;
    dw_face face;
    device *dev;
    int kind;
    char target[8];
    char *entry;
} shader;

typedef struct {
    dw_obj obj;
    dw_face face; /* ID3D11BlendState or ID3D11SamplerState */
    device *dev;
    union { D3D11_BLEND_DESC blend; D3D11_SAMPLER_DESC sampler; } desc;
} state;

enum { QUERY_IDLE, QUERY_BUILDING, QUERY_ENDED };

typedef struct {
    dw_obj obj;
    dw_face face;
    device *dev;
    uint32_t type;
    int status;
    int64_t timestamp;
} query;

typedef struct {
    dw_obj obj;
    dw_face face; /* ID3DBlob */
    size_t size;
    uint8_t *data;
} blob;

static void **device_vtbl, **dxgi_device_vtbl, **context_vtbl, **buffer_vtbl, **texture_vtbl;
static void **srv_vtbl, **rtv_vtbl, **uav_vtbl, **vs_vtbl, **ps_vtbl, **cs_vtbl;
static void **blend_vtbl, **sampler_vtbl, **query_vtbl, **blob_vtbl;

/* The objects behind faces, NULL when p is not a face of that kind. */
static resource *as_resource(void *p) {
    dw_face *f = p;
    return f && (f->vtbl == buffer_vtbl || f->vtbl == texture_vtbl) ? DW_OWNER(resource, f) : NULL;
}
static view *as_view(void *p, int kind) {
    dw_face *f = p;
    void **want = kind == VIEW_SRV ? srv_vtbl : kind == VIEW_RTV ? rtv_vtbl : uav_vtbl;
    return f && f->vtbl == want ? DW_OWNER(view, f) : NULL;
}
static shader *as_shader(void *p, int kind) {
    dw_face *f = p;
    void **want = kind == SHADER_VS ? vs_vtbl : kind == SHADER_PS ? ps_vtbl : cs_vtbl;
    return f && f->vtbl == want ? DW_OWNER(shader, f) : NULL;
}
static query *as_query(void *p) {
    dw_face *f = p;
    return f && f->vtbl == query_vtbl ? DW_OWNER(query, f) : NULL;
}
static device *as_device(void *p) {
    dw_face *f = p;
    return f && (f->vtbl == device_vtbl || f->vtbl == dxgi_device_vtbl) ? DW_OWNER(device, f) : NULL;
}

/* A device child going away leaves no binding behind in the context. */
static void forget_in(dw_face **slots, size_t n, const dw_face *f) {
    for (size_t i = 0; i < n; i++)
        if (slots[i] == f) slots[i] = NULL;
}
static void context_forget(device *d, const dw_face *f) {
    context_state *c = &d->ctx;
    dw_face **singles[] = {&c->vs, &c->ps, &c->cs, &c->layout, &c->blend, &c->dsv};
    for (size_t i = 0; i < sizeof singles / sizeof singles[0]; i++)
        if (*singles[i] == f) *singles[i] = NULL;
    forget_in(c->vs_cb, CB_SLOTS, f);
    forget_in(c->ps_cb, CB_SLOTS, f);
    forget_in(c->cs_cb, CB_SLOTS, f);
    forget_in(c->ps_srv, SRV_SLOTS, f);
    forget_in(c->ps_sampler, SAMPLER_SLOTS, f);
    forget_in(c->rtv, RTV_SLOTS, f);
    forget_in(c->cs_uav, UAV_SLOTS, f);
}

/* ======================================================================== formats */

uint32_t dw_format_bytes(uint32_t format) {
    switch (format) {
    case DXGI_FORMAT_R16G16B16A16_FLOAT: return 8;
    case DXGI_FORMAT_R8G8B8A8_UNORM: return 4;
    case DXGI_FORMAT_B8G8R8A8_UNORM: return 4;
    case DXGI_FORMAT_R16_FLOAT: return 2;
    default: return 0;
    }
}

uint16_t dw_half_from_float(float f) {
    uint32_t x;
    memcpy(&x, &f, 4);
    uint32_t sign = (x >> 16) & 0x8000u, exp = (x >> 23) & 0xffu, man = x & 0x7fffffu;
    if (exp == 0xff) return (uint16_t)(sign | 0x7c00u | (man ? 0x200u | (man >> 13) : 0));
    int e = (int)exp - 127 + 15;
    if (e >= 31) return (uint16_t)(sign | 0x7c00u);
    if (e <= 0) { /* a half subnormal, or zero */
        if (e < -10) return (uint16_t)sign;
        man |= 0x800000u;
        uint32_t shift = (uint32_t)(14 - e), h = man >> shift;
        uint32_t rest = man & ((1u << shift) - 1), halfway = 1u << (shift - 1);
        if (rest > halfway || (rest == halfway && (h & 1))) h++;
        return (uint16_t)(sign | h);
    }
    uint32_t h = ((uint32_t)e << 10) | (man >> 13), rest = man & 0x1fffu;
    if (rest > 0x1000u || (rest == 0x1000u && (h & 1))) h++; /* a carry may reach infinity, as it should */
    return (uint16_t)(sign | h);
}

static uint8_t unorm8(float v) {
    if (!(v > 0.0f)) return 0; /* NaN too */
    if (v >= 1.0f) return 255;
    return (uint8_t)(v * 255.0f + 0.5f);
}

/* One texel of `format` holding the colour rgba; returns its size. */
static uint32_t pack_texel(uint32_t format, const float rgba[4], uint8_t out[8]) {
    uint16_t h[4];
    switch (format) {
    case DXGI_FORMAT_R8G8B8A8_UNORM:
        for (int i = 0; i < 4; i++) out[i] = unorm8(rgba[i]);
        return 4;
    case DXGI_FORMAT_B8G8R8A8_UNORM:
        out[0] = unorm8(rgba[2]); out[1] = unorm8(rgba[1]); out[2] = unorm8(rgba[0]); out[3] = unorm8(rgba[3]);
        return 4;
    case DXGI_FORMAT_R16G16B16A16_FLOAT:
        for (int i = 0; i < 4; i++) h[i] = dw_half_from_float(rgba[i]);
        memcpy(out, h, 8);
        return 8;
    case DXGI_FORMAT_R16_FLOAT:
        h[0] = dw_half_from_float(rgba[0]);
        memcpy(out, h, 2);
        return 2;
    default:
        return 0;
    }
}

/* ======================================================================== resources */

static const GUID *const buffer_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11Resource_, &IID_ID3D11Buffer_, NULL};
static const GUID *const texture_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11Resource_, &IID_ID3D11Texture2D_, NULL};

static HRESULT buffer_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, buffer_iids); }
static HRESULT texture_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, texture_iids); }

static void resource_destroy(dw_obj *o) {
    resource *r = (resource *)o;
    context_forget(r->dev, &r->face);
    free(r->data);
    dw_release(&r->dev->obj);
    free(r);
}

static resource *resource_new(device *d, int kind) {
    resource *r = calloc(1, sizeof *r);
    if (!r) return NULL;
    dw_obj_init(&r->obj, resource_destroy);
    if (kind == RES_BUFFER) dw_face_init(&r->face, buffer_vtbl, "ID3D11Buffer", &r->obj);
    else dw_face_init(&r->face, texture_vtbl, "ID3D11Texture2D", &r->obj);
    r->kind = kind;
    r->dev = d;
    dw_addref(&d->obj);
    return r;
}

/* The rules D3D11 has for Usage and CPUAccessFlags (and BindFlags of staging resources). */
static int usage_valid(uint32_t usage, uint32_t bind, uint32_t cpu, int has_init) {
    if (cpu & ~(uint32_t)(D3D11_CPU_ACCESS_READ | D3D11_CPU_ACCESS_WRITE)) return 0;
    switch (usage) {
    case D3D11_USAGE_DEFAULT: return cpu == 0;
    case D3D11_USAGE_IMMUTABLE: return cpu == 0 && has_init;
    case D3D11_USAGE_DYNAMIC: return cpu == D3D11_CPU_ACCESS_WRITE;
    case D3D11_USAGE_STAGING: return cpu != 0 && bind == 0;
    default: return 0;
    }
}

/* slot 3 */
static HRESULT device_create_buffer(dw_face *self, const D3D11_BUFFER_DESC *desc, const D3D11_SUBRESOURCE_DATA *init,
                                    dw_face **out) {
    device *d = DW_OWNER(device, self);
    if (out) *out = NULL;
    if (!desc || desc->ByteWidth == 0) return E_INVALIDARG;
    if (!usage_valid(desc->Usage, desc->BindFlags, desc->CPUAccessFlags, init && init->pSysMem)) return E_INVALIDARG;
    if ((desc->BindFlags & D3D11_BIND_CONSTANT_BUFFER) && desc->ByteWidth % 16) return E_INVALIDARG;
    if ((desc->MiscFlags & D3D11_RESOURCE_MISC_BUFFER_STRUCTURED) &&
        (desc->StructureByteStride == 0 || desc->ByteWidth % desc->StructureByteStride))
        return E_INVALIDARG;
    if (desc->ByteWidth > d->memory) return E_OUTOFMEMORY;
    if (!out) return S_FALSE; /* the description is valid */

    resource *r = resource_new(d, RES_BUFFER);
    if (!r) return E_OUTOFMEMORY;
    r->data = calloc(1, desc->ByteWidth);
    if (!r->data) {
        resource_destroy(&r->obj);
        return E_OUTOFMEMORY;
    }
    r->bdesc = *desc;
    r->usage = desc->Usage;
    r->bind = desc->BindFlags;
    r->cpu = desc->CPUAccessFlags;
    r->size = desc->ByteWidth;
    r->row_pitch = desc->ByteWidth;
    if (init && init->pSysMem) memcpy(r->data, init->pSysMem, desc->ByteWidth);
    *out = &r->face;
    return S_OK;
}

static HRESULT texture_create(device *d, const D3D11_TEXTURE2D_DESC *desc, const D3D11_SUBRESOURCE_DATA *init,
                              dw_face **out) {
    if (out) *out = NULL;
    if (!desc) return E_INVALIDARG;
    uint32_t bpp = dw_format_bytes(desc->Format);
    if (!bpp || desc->Width == 0 || desc->Height == 0 || desc->Width > MAX_TEXTURE_SIZE ||
        desc->Height > MAX_TEXTURE_SIZE)
        return E_INVALIDARG;
    if (desc->MipLevels != 1 || desc->ArraySize != 1 || desc->SampleCount != 1 || desc->SampleQuality != 0)
        return E_INVALIDARG; /* the stand-in stores single-subresource textures only */
    if (!usage_valid(desc->Usage, desc->BindFlags, desc->CPUAccessFlags, init && init->pSysMem)) return E_INVALIDARG;
    if (desc->BindFlags & D3D11_BIND_CONSTANT_BUFFER) return E_INVALIDARG;
    uint32_t pitch = desc->Width * bpp;
    uint64_t size = (uint64_t)pitch * desc->Height;
    if (size > d->memory) return E_OUTOFMEMORY;
    if (!out) return S_FALSE;

    resource *r = resource_new(d, RES_TEXTURE2D);
    if (!r) return E_OUTOFMEMORY;
    r->data = calloc(1, (size_t)size);
    if (!r->data) {
        resource_destroy(&r->obj);
        return E_OUTOFMEMORY;
    }
    r->tdesc = *desc;
    r->usage = desc->Usage;
    r->bind = desc->BindFlags;
    r->cpu = desc->CPUAccessFlags;
    r->size = (size_t)size;
    r->row_pitch = pitch;
    if (init && init->pSysMem) {
        uint32_t src_pitch = init->SysMemPitch ? init->SysMemPitch : pitch;
        for (uint32_t y = 0; y < desc->Height; y++)
            memcpy(r->data + (size_t)y * pitch, (const uint8_t *)init->pSysMem + (size_t)y * src_pitch, pitch);
    }
    *out = &r->face;
    return S_OK;
}

/* slot 5 */
static HRESULT device_create_texture2d(dw_face *self, const D3D11_TEXTURE2D_DESC *desc,
                                       const D3D11_SUBRESOURCE_DATA *init, dw_face **out) {
    return texture_create(DW_OWNER(device, self), desc, init, out);
}

/* ID3D11Texture2D slot 10 */
static void texture_get_desc(dw_face *self, D3D11_TEXTURE2D_DESC *desc) {
    if (desc) *desc = DW_OWNER(resource, self)->tdesc;
}

HRESULT dw_d3d11_texture_desc(dw_face *dev_face, const D3D11_TEXTURE2D_DESC *desc, dw_face **tex) {
    device *d = as_device(dev_face);
    if (!tex) return E_INVALIDARG;
    *tex = NULL;
    if (!d) return E_INVALIDARG;
    return texture_create(d, desc, NULL, tex);
}

HRESULT dw_d3d11_texture(dw_face *dev_face, uint32_t width, uint32_t height, uint32_t format, dw_face **tex) {
    D3D11_TEXTURE2D_DESC desc = {width, height, 1, 1, format, 1, 0, D3D11_USAGE_DEFAULT, D3D11_BIND_SHADER_RESOURCE, 0, 0};
    return dw_d3d11_texture_desc(dev_face, &desc, tex);
}

uint8_t *dw_texture_data(dw_face *tex, uint32_t *row_pitch, D3D11_TEXTURE2D_DESC *desc) {
    resource *r = as_resource(tex);
    if (!r || r->kind != RES_TEXTURE2D) return NULL;
    if (row_pitch) *row_pitch = r->row_pitch;
    if (desc) *desc = r->tdesc;
    return r->data;
}

void dw_d3d11_rotate_textures(dw_face *const *tex, uint32_t n) {
    if (n < 2) return;
    resource *first = as_resource(tex[0]);
    if (!first) return;
    uint8_t *front = first->data;
    for (uint32_t i = 0; i + 1 < n; i++) as_resource(tex[i])->data = as_resource(tex[i + 1])->data;
    as_resource(tex[n - 1])->data = front;
}

/* ======================================================================== views */

static const GUID *const srv_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11View_, &IID_ID3D11ShaderResourceView_, NULL};
static const GUID *const rtv_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11View_, &IID_ID3D11RenderTargetView_, NULL};
static const GUID *const uav_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11View_, &IID_ID3D11UnorderedAccessView_, NULL};

static HRESULT srv_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, srv_iids); }
static HRESULT rtv_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, rtv_iids); }
static HRESULT uav_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, uav_iids); }

static void view_destroy(dw_obj *o) {
    view *v = (view *)o;
    context_forget(v->dev, &v->face);
    dw_release(&v->res->obj);
    dw_release(&v->dev->obj);
    free(v);
}

static HRESULT view_new(device *d, resource *r, int kind, uint32_t format, uint32_t first, uint32_t count, dw_face **out) {
    if (!out) return S_FALSE; /* the arguments are valid */
    view *v = calloc(1, sizeof *v);
    if (!v) return E_OUTOFMEMORY;
    dw_obj_init(&v->obj, view_destroy);
    if (kind == VIEW_SRV) dw_face_init(&v->face, srv_vtbl, "ID3D11ShaderResourceView", &v->obj);
    else if (kind == VIEW_RTV) dw_face_init(&v->face, rtv_vtbl, "ID3D11RenderTargetView", &v->obj);
    else dw_face_init(&v->face, uav_vtbl, "ID3D11UnorderedAccessView", &v->obj);
    v->dev = d;
    dw_addref(&d->obj);
    v->res = r;
    dw_addref(&r->obj);
    v->kind = kind;
    v->format = format;
    v->first = first;
    v->count = count;
    *out = &v->face;
    return S_OK;
}

/* The elements of a structured buffer a buffer view may name. */
static uint32_t buffer_elements(const resource *r) {
    if (!(r->bdesc.MiscFlags & D3D11_RESOURCE_MISC_BUFFER_STRUCTURED) || !r->bdesc.StructureByteStride) return 0;
    return r->bdesc.ByteWidth / r->bdesc.StructureByteStride;
}

/* Format of a texture view: UNKNOWN takes the texture's, anything else must be the texture's. */
static int view_format(const resource *r, uint32_t asked, uint32_t *format) {
    if (asked != 0 && asked != r->tdesc.Format) return 0;
    *format = r->tdesc.Format;
    return 1;
}

/* slot 7 */
static HRESULT device_create_srv(dw_face *self, void *res, const D3D11_SRV_DESC_HEAD *desc, dw_face **out) {
    device *d = DW_OWNER(device, self);
    resource *r = as_resource(res);
    if (out) *out = NULL;
    if (!r || r->dev != d || !(r->bind & D3D11_BIND_SHADER_RESOURCE)) return E_INVALIDARG;
    uint32_t format = 0;
    if (r->kind == RES_TEXTURE2D) {
        if (desc && (desc->ViewDimension != VIEW_DIMENSION_TEXTURE2D || desc->First != 0 ||
                     (desc->Count != 1 && desc->Count != UINT32_MAX)))
            return E_INVALIDARG;
        if (!view_format(r, desc ? desc->Format : 0, &format)) return E_INVALIDARG;
        return view_new(d, r, VIEW_SRV, format, 0, 1, out);
    }
    uint32_t elements = buffer_elements(r), first = 0, count = elements;
    if (desc) {
        if ((desc->ViewDimension != VIEW_DIMENSION_BUFFER && desc->ViewDimension != SRV_DIMENSION_BUFFEREX) ||
            desc->Format != 0)
            return E_INVALIDARG;
        first = desc->First;
        count = desc->Count;
    }
    if (elements == 0 || count == 0 || first > elements || count > elements - first) return E_INVALIDARG;
    return view_new(d, r, VIEW_SRV, 0, first, count, out);
}

/* slot 8 */
static HRESULT device_create_uav(dw_face *self, void *res, const D3D11_UAV_DESC *desc, dw_face **out) {
    device *d = DW_OWNER(device, self);
    resource *r = as_resource(res);
    if (out) *out = NULL;
    if (!r || r->dev != d || !(r->bind & D3D11_BIND_UNORDERED_ACCESS)) return E_INVALIDARG;
    uint32_t format = 0;
    if (r->kind == RES_TEXTURE2D) {
        if (desc && (desc->ViewDimension != VIEW_DIMENSION_TEXTURE2D || desc->First != 0)) return E_INVALIDARG;
        if (!view_format(r, desc ? desc->Format : 0, &format)) return E_INVALIDARG;
        return view_new(d, r, VIEW_UAV, format, 0, 1, out);
    }
    uint32_t elements = buffer_elements(r), first = 0, count = elements;
    if (desc) {
        if (desc->ViewDimension != VIEW_DIMENSION_BUFFER || desc->Format != 0 || desc->Flags != 0) return E_INVALIDARG;
        first = desc->First;
        count = desc->Count;
    }
    if (elements == 0 || count == 0 || first > elements || count > elements - first) return E_INVALIDARG;
    return view_new(d, r, VIEW_UAV, 0, first, count, out);
}

/* slot 9 */
static HRESULT device_create_rtv(dw_face *self, void *res, const D3D11_RTV_DESC_HEAD *desc, dw_face **out) {
    device *d = DW_OWNER(device, self);
    resource *r = as_resource(res);
    if (out) *out = NULL;
    if (!r || r->dev != d || r->kind != RES_TEXTURE2D || !(r->bind & D3D11_BIND_RENDER_TARGET)) return E_INVALIDARG;
    if (desc && (desc->ViewDimension != VIEW_DIMENSION_TEXTURE2D || desc->MipSlice != 0)) return E_INVALIDARG;
    uint32_t format;
    if (!view_format(r, desc ? desc->Format : 0, &format)) return E_INVALIDARG;
    return view_new(d, r, VIEW_RTV, format, 0, 1, out);
}

/* ======================================================================== shaders and the compiler */

/* What D3DCompile emits in place of bytecode: this header, then the target and the entry point,
   each NUL-terminated; `size` is the whole record's. */
#define RECORD_MAGIC "DWSB"
typedef struct { char magic[4]; uint32_t size; } record_head;

static const char *const profiles[] = {"vs_5_0", "ps_5_0", "cs_5_0"};

static const GUID *const vs_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11VertexShader_, NULL};
static const GUID *const ps_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11PixelShader_, NULL};
static const GUID *const cs_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11ComputeShader_, NULL};

static HRESULT vs_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, vs_iids); }
static HRESULT ps_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, ps_iids); }
static HRESULT cs_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, cs_iids); }

static void shader_destroy(dw_obj *o) {
    shader *s = (shader *)o;
    context_forget(s->dev, &s->face);
    dw_release(&s->dev->obj);
    free(s->entry);
    free(s);
}

/* CreateVertexShader, CreatePixelShader, CreateComputeShader: the bytecode must be a record of
   D3DCompile for a profile of that kind, which needs feature level 11_0. */
static HRESULT shader_create(device *d, int kind, const void *code, size_t len, void *linkage, dw_face **out) {
    if (out) *out = NULL;
    if (!code || len < sizeof(record_head) + 2 || linkage) return E_INVALIDARG;
    const char *p = code;
    record_head head;
    memcpy(&head, p, sizeof head);
    if (memcmp(head.magic, RECORD_MAGIC, 4) != 0 || head.size != len || p[len - 1] != '\0') return E_INVALIDARG;
    const char *target = p + sizeof head;
    size_t target_len = strlen(target);
    if (sizeof head + target_len + 1 >= len) return E_INVALIDARG; /* no entry point after it */
    const char *entry = target + target_len + 1;
    if (strcmp(target, profiles[kind]) != 0) return E_INVALIDARG;
    if (d->level < 0xb000) return E_INVALIDARG; /* shader model 5 */
    if (!out) return S_FALSE;

    shader *s = calloc(1, sizeof *s);
    char *name = malloc(strlen(entry) + 1);
    if (!s || !name) {
        free(s);
        free(name);
        return E_OUTOFMEMORY;
    }
    strcpy(name, entry);
    dw_obj_init(&s->obj, shader_destroy);
    void **vt = kind == SHADER_VS ? vs_vtbl : kind == SHADER_PS ? ps_vtbl : cs_vtbl;
    const char *iface = kind == SHADER_VS ? "ID3D11VertexShader" : kind == SHADER_PS ? "ID3D11PixelShader" : "ID3D11ComputeShader";
    dw_face_init(&s->face, vt, iface, &s->obj);
    s->dev = d;
    dw_addref(&d->obj);
    s->kind = kind;
    strcpy(s->target, target);
    s->entry = name;
    *out = &s->face;
    return S_OK;
}

/* slots 12, 15, 18 */
static HRESULT device_create_vs(dw_face *self, const void *code, size_t len, void *linkage, dw_face **out) {
    return shader_create(DW_OWNER(device, self), SHADER_VS, code, len, linkage, out);
}
static HRESULT device_create_ps(dw_face *self, const void *code, size_t len, void *linkage, dw_face **out) {
    return shader_create(DW_OWNER(device, self), SHADER_PS, code, len, linkage, out);
}
static HRESULT device_create_cs(dw_face *self, const void *code, size_t len, void *linkage, dw_face **out) {
    return shader_create(DW_OWNER(device, self), SHADER_CS, code, len, linkage, out);
}

static const GUID *const blob_iids[] = {&IID_ID3D10Blob_, NULL};

static HRESULT blob_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, blob_iids); }

static void blob_destroy(dw_obj *o) {
    blob *b = (blob *)o;
    free(b->data);
    free(b);
}

/* ID3DBlob slots 3 and 4 */
static void *blob_pointer(dw_face *self) { return DW_OWNER(blob, self)->data; }
static size_t blob_size(dw_face *self) { return DW_OWNER(blob, self)->size; }

static blob *blob_new(size_t size) {
    blob *b = calloc(1, sizeof *b);
    if (!b) return NULL;
    b->data = calloc(1, size ? size : 1);
    if (!b->data) {
        free(b);
        return NULL;
    }
    dw_obj_init(&b->obj, blob_destroy);
    dw_face_init(&b->face, blob_vtbl, "ID3DBlob", &b->obj);
    b->size = size;
    return b;
}

static int ident_char(char c) {
    return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
}

/* 1 when the source defines a function `entry`: outside comments and outside any braces, the
   name as a whole word followed by optional white space and '('. */
static int defines_function(const char *src, size_t len, const char *entry) {
    size_t n = strlen(entry);
    int depth = 0;
    size_t i = 0;
    while (i < len) {
        char c = src[i];
        if (c == '/' && i + 1 < len && src[i + 1] == '/') {
            while (i < len && src[i] != '\n') i++;
        } else if (c == '/' && i + 1 < len && src[i + 1] == '*') {
            i += 2;
            while (i + 1 < len && !(src[i] == '*' && src[i + 1] == '/')) i++;
            i += 2;
        } else if (c == '{') {
            depth++, i++;
        } else if (c == '}') {
            if (depth > 0) depth--;
            i++;
        } else if (ident_char(c)) {
            size_t start = i;
            while (i < len && ident_char(src[i])) i++;
            if (depth == 0 && i - start == n && memcmp(src + start, entry, n) == 0) {
                size_t j = i;
                while (j < len && (src[j] == ' ' || src[j] == '\t' || src[j] == '\r' || src[j] == '\n')) j++;
                if (j < len && src[j] == '(') return 1;
            }
        } else {
            i++;
        }
    }
    return 0;
}

static void compile_error(void **errors, const char *fmt, const char *a, const char *b) {
    if (!errors) return;
    int n = snprintf(NULL, 0, fmt, a, b);
    blob *e = n >= 0 ? blob_new((size_t)n + 1) : NULL;
    if (!e) return;
    snprintf((char *)e->data, (size_t)n + 1, fmt, a, b);
    *errors = &e->face;
}

/* d3dcompiler_47 */
HRESULT D3DCompile(const void *src, size_t len, const char *name, const void *defines, void *include,
                   const char *entry, const char *target, uint32_t flags1, uint32_t flags2, void **code,
                   void **errors) {
    (void)defines; (void)include; (void)flags1; (void)flags2;
    if (code) *code = NULL;
    if (errors) *errors = NULL;
    if (!src || !entry || !target || !code) return E_INVALIDARG;
    const char *file = name ? name : "";
    int known = 0;
    for (size_t i = 0; i < sizeof profiles / sizeof profiles[0]; i++)
        if (strcmp(target, profiles[i]) == 0) known = 1;
    if (!known) {
        compile_error(errors, "%s: error: '%s': unknown or unsupported target profile\n", file, target);
        return E_FAIL;
    }
    if (!defines_function(src, len, entry)) {
        compile_error(errors, "%s(0,0): error X3501: '%s': entrypoint not found\n", file, entry);
        return E_FAIL;
    }
    size_t tl = strlen(target), el = strlen(entry), size = sizeof(record_head) + tl + 1 + el + 1;
    blob *b = blob_new(size);
    if (!b) return E_OUTOFMEMORY;
    record_head head = {{'D', 'W', 'S', 'B'}, (uint32_t)size};
    memcpy(b->data, &head, sizeof head);
    memcpy(b->data + sizeof head, target, tl + 1);
    memcpy(b->data + sizeof head + tl + 1, entry, el + 1);
    *code = &b->face;
    return S_OK;
}

/* ======================================================================== states and queries */

static const GUID *const blend_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11BlendState_, NULL};
static const GUID *const sampler_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11SamplerState_, NULL};
static const GUID *const query_iids[] = {&IID_ID3D11DeviceChild_, &IID_ID3D11Asynchronous_, &IID_ID3D11Query_, NULL};

static HRESULT blend_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, blend_iids); }
static HRESULT sampler_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, sampler_iids); }
static HRESULT query_qi(dw_face *self, const GUID *riid, void **out) { return dw_query_one_face(self, riid, out, query_iids); }

static void state_destroy(dw_obj *o) {
    state *s = (state *)o;
    context_forget(s->dev, &s->face);
    dw_release(&s->dev->obj);
    free(s);
}

static state *state_new(device *d, void **vt, const char *iface) {
    state *s = calloc(1, sizeof *s);
    if (!s) return NULL;
    dw_obj_init(&s->obj, state_destroy);
    dw_face_init(&s->face, vt, iface, &s->obj);
    s->dev = d;
    dw_addref(&d->obj);
    return s;
}

/* D3D11_BLEND: 1..11 and 14..19; the alpha factors may not be colour factors. */
static int blend_valid(uint32_t b, int alpha) {
    if (b < 1 || b > 19 || b == 12 || b == 13) return 0;
    return !alpha || !(b == 3 || b == 4 || b == 9 || b == 10 || b == 16 || b == 17);
}

/* slot 20 */
static HRESULT device_create_blend_state(dw_face *self, const D3D11_BLEND_DESC *desc, dw_face **out) {
    if (out) *out = NULL;
    if (!desc) return E_INVALIDARG;
    int targets = desc->IndependentBlendEnable ? 8 : 1;
    for (int i = 0; i < targets; i++) {
        const D3D11_RENDER_TARGET_BLEND_DESC *t = &desc->RenderTarget[i];
        if (t->RenderTargetWriteMask > 15) return E_INVALIDARG;
        if (!t->BlendEnable) continue;
        if (!blend_valid(t->SrcBlend, 0) || !blend_valid(t->DestBlend, 0) || !blend_valid(t->SrcBlendAlpha, 1) ||
            !blend_valid(t->DestBlendAlpha, 1) || t->BlendOp < 1 || t->BlendOp > 5 || t->BlendOpAlpha < 1 ||
            t->BlendOpAlpha > 5)
            return E_INVALIDARG;
    }
    if (!out) return S_FALSE;
    state *s = state_new(DW_OWNER(device, self), blend_vtbl, "ID3D11BlendState");
    if (!s) return E_OUTOFMEMORY;
    s->desc.blend = *desc;
    *out = &s->face;
    return S_OK;
}

/* D3D11_FILTER: a base filter with optional comparison (0x80), minimum (0x100) or maximum (0x180)
   reduction. */
static int filter_valid(uint32_t f) {
    uint32_t base = f & ~0x180u;
    if (f & ~0x1ffu) return 0;
    return base == 0x00 || base == 0x01 || base == 0x04 || base == 0x05 || base == 0x10 || base == 0x11 ||
           base == 0x14 || base == 0x15 || base == 0x55;
}

/* slot 23 */
static HRESULT device_create_sampler_state(dw_face *self, const D3D11_SAMPLER_DESC *desc, dw_face **out) {
    if (out) *out = NULL;
    if (!desc || !filter_valid(desc->Filter)) return E_INVALIDARG;
    uint32_t address[3] = {desc->AddressU, desc->AddressV, desc->AddressW};
    for (int i = 0; i < 3; i++)
        if (address[i] < 1 || address[i] > 5) return E_INVALIDARG;
    if (desc->MaxAnisotropy > 16 || desc->ComparisonFunc < 1 || desc->ComparisonFunc > 8) return E_INVALIDARG;
    if (!out) return S_FALSE;
    state *s = state_new(DW_OWNER(device, self), sampler_vtbl, "ID3D11SamplerState");
    if (!s) return E_OUTOFMEMORY;
    s->desc.sampler = *desc;
    *out = &s->face;
    return S_OK;
}

static void query_destroy(dw_obj *o) {
    query *q = (query *)o;
    dw_release(&q->dev->obj);
    free(q);
}

/* slot 24: the stand-in keeps timestamp queries. */
static HRESULT device_create_query(dw_face *self, const D3D11_QUERY_DESC *desc, dw_face **out) {
    if (out) *out = NULL;
    if (!desc || desc->MiscFlags != 0) return E_INVALIDARG;
    if (desc->Query != D3D11_QUERY_TIMESTAMP && desc->Query != D3D11_QUERY_TIMESTAMP_DISJOINT) return E_INVALIDARG;
    if (!out) return S_FALSE;
    query *q = calloc(1, sizeof *q);
    if (!q) return E_OUTOFMEMORY;
    dw_obj_init(&q->obj, query_destroy);
    dw_face_init(&q->face, query_vtbl, "ID3D11Query", &q->obj);
    q->dev = DW_OWNER(device, self);
    dw_addref(&q->dev->obj);
    q->type = desc->Query;
    q->status = QUERY_IDLE;
    *out = &q->face;
    return S_OK;
}

/* slot 39 */
static HRESULT device_get_device_removed_reason(dw_face *self) {
    (void)self;
    return S_OK; /* the stand-in device is never removed */
}

/* ======================================================================== device and IDXGIDevice */

static const GUID *const device_iids[] = {&IID_ID3D11Device_, NULL};
static const GUID *const dxgi_device_iids[] = {&IID_IDXGIObject_, &IID_IDXGIDevice_, NULL};

/* Both faces answer for the one object; its identity (IUnknown) is the ID3D11Device face. */
static HRESULT device_query(device *d, const GUID *riid, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (!riid) return E_INVALIDARG;
    if (dw_guid_eq(riid, &IID_IUnknown_) || dw_iid_in(riid, device_iids)) return dw_give(&d->face, out);
    if (dw_iid_in(riid, dxgi_device_iids)) return dw_give(&d->dxgi, out);
    return E_NOINTERFACE;
}
static HRESULT device_qi(dw_face *self, const GUID *riid, void **out) { return device_query(DW_OWNER(device, self), riid, out); }

/* IDXGIDevice slot 7 */
static HRESULT dxgi_device_get_adapter(dw_face *self, void **out) {
    if (!out) return E_INVALIDARG;
    return dw_give(DW_OWNER(device, self)->adapter, out);
}

static HRESULT context_qi(dw_face *self, const GUID *riid, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (!riid) return E_INVALIDARG;
    if (dw_guid_eq(riid, &IID_IUnknown_) || dw_guid_eq(riid, &IID_ID3D11DeviceChild_) ||
        dw_guid_eq(riid, &IID_ID3D11DeviceContext_))
        return dw_give(self, out);
    return E_NOINTERFACE;
}

dw_face *dw_d3d11_device_of(void *dxgi_device) {
    device *d = as_device(dxgi_device);
    if (!d) return NULL;
    dw_addref(&d->obj);
    return &d->face;
}

static void device_destroy(dw_obj *o) {
    device *d = (device *)o;
    dw_release(d->adapter->owner);
    free(d);
}

static const uint32_t supported_levels[] = {0xb100, 0xb000, 0xa100, 0xa000, 0x9300, 0x9200, 0x9100};

static int level_supported(uint32_t level) {
    for (size_t i = 0; i < sizeof supported_levels / sizeof supported_levels[0]; i++)
        if (supported_levels[i] == level) return 1;
    return 0;
}

/* d3d11 */
HRESULT D3D11CreateDevice(void *adapter_in, uint32_t driver_type, void *software, uint32_t flags,
                          const uint32_t *levels, uint32_t count, uint32_t sdk, void **device_out,
                          uint32_t *level_out, void **context_out) {
    if (device_out) *device_out = NULL;
    if (level_out) *level_out = 0;
    if (context_out) *context_out = NULL;
    if (sdk != D3D11_SDK_VERSION) return E_INVALIDARG;
    /* An explicit adapter takes driver type UNKNOWN; without one the type picks the driver. The
       stand-in has its hardware driver only: REFERENCE, NULL, SOFTWARE and WARP are absent. */
    if (adapter_in ? driver_type != D3D_DRIVER_TYPE_UNKNOWN : driver_type == D3D_DRIVER_TYPE_UNKNOWN || driver_type > 5)
        return E_INVALIDARG;
    if ((software != NULL) != (!adapter_in && driver_type == D3D_DRIVER_TYPE_SOFTWARE)) return E_INVALIDARG;
    if (!adapter_in && driver_type != D3D_DRIVER_TYPE_HARDWARE) return DXGI_ERROR_UNSUPPORTED;
    if (count > 0 && !levels) return E_INVALIDARG;

    /* The first requested level the adapter has; no list asks for 11_0 down to 9_1. */
    static const uint32_t default_levels[] = {0xb000, 0xa100, 0xa000, 0x9300, 0x9200, 0x9100};
    if (count == 0) {
        levels = default_levels;
        count = sizeof default_levels / sizeof default_levels[0];
    }
    uint32_t level = 0;
    for (uint32_t i = 0; i < count && !level; i++)
        if (level_supported(levels[i])) level = levels[i];
    if (!level) return E_INVALIDARG;

    uint32_t adapter_flags = 0;
    uint64_t memory = 0;
    dw_face *adapter = NULL;
    if (adapter_in) {
        if (!dw_dxgi_adapter_caps(adapter_in, &adapter_flags, &memory)) return E_INVALIDARG;
        if (adapter_flags & 2u /* DXGI_ADAPTER_FLAG_SOFTWARE */) return DXGI_ERROR_UNSUPPORTED;
        adapter = adapter_in;
        dw_addref(adapter->owner);
    } else {
        HRESULT hr = dw_dxgi_hardware_adapter(&adapter);
        if (hr < 0) return hr;
        dw_dxgi_adapter_caps(adapter, &adapter_flags, &memory);
    }
    if (level_out) *level_out = level;
    if (!device_out && !context_out) {
        dw_release(adapter->owner);
        return S_FALSE; /* it would succeed */
    }

    device *d = calloc(1, sizeof *d);
    if (!d) {
        dw_release(adapter->owner);
        return E_OUTOFMEMORY;
    }
    dw_obj_init(&d->obj, device_destroy);
    dw_face_init(&d->face, device_vtbl, "ID3D11Device", &d->obj);
    dw_face_init(&d->dxgi, dxgi_device_vtbl, "IDXGIDevice", &d->obj);
    dw_face_init(&d->ctx_face, context_vtbl, "ID3D11DeviceContext", &d->obj);
    d->adapter = adapter;
    d->level = level;
    d->flags = flags;
    d->memory = memory;
    d->ctx.sample_mask = 0xffffffffu;
    for (int i = 0; i < 4; i++) d->ctx.blend_factor[i] = 1.0f;
    /* one reference for each face handed out */
    if (device_out) *device_out = &d->face;
    if (context_out) {
        if (device_out) dw_addref(&d->obj);
        *context_out = &d->ctx_face;
    }
    return S_OK;
}

/* ======================================================================== the immediate context */

#define CTX(self) (&DW_OWNER(device, self)->ctx)

/* Binds n items from slot start; a range past the limit is dropped whole, as D3D11 does. */
static void bind_slots(dw_face **slots, uint32_t limit, uint32_t start, uint32_t n, dw_face *const *items) {
    if (start > limit || n > limit - start) return;
    for (uint32_t i = 0; i < n; i++) slots[start + i] = items ? items[i] : NULL;
}

/* A shader slot takes a shader of its own kind or NULL. */
static void set_shader(dw_face **slot, dw_face *s, int kind) {
    if (!s || as_shader(s, kind)) *slot = s;
}

static void ctx_vs_set_constant_buffers(dw_face *self, uint32_t start, uint32_t n, dw_face *const *b) { /* 7 */
    bind_slots(CTX(self)->vs_cb, CB_SLOTS, start, n, b);
}
static void ctx_ps_set_shader_resources(dw_face *self, uint32_t start, uint32_t n, dw_face *const *v) { /* 8 */
    bind_slots(CTX(self)->ps_srv, SRV_SLOTS, start, n, v);
}
static void ctx_ps_set_shader(dw_face *self, dw_face *s, void *instances, uint32_t n) { /* 9 */
    (void)instances; (void)n;
    set_shader(&CTX(self)->ps, s, SHADER_PS);
}
static void ctx_ps_set_samplers(dw_face *self, uint32_t start, uint32_t n, dw_face *const *s) { /* 10 */
    bind_slots(CTX(self)->ps_sampler, SAMPLER_SLOTS, start, n, s);
}
static void ctx_vs_set_shader(dw_face *self, dw_face *s, void *instances, uint32_t n) { /* 11 */
    (void)instances; (void)n;
    set_shader(&CTX(self)->vs, s, SHADER_VS);
}

/* slot 13: no shader runs; the draw is counted. */
static void ctx_draw(dw_face *self, uint32_t vertices, uint32_t start) {
    (void)start;
    context_state *c = CTX(self);
    if (!c->vs) {
        c->dropped++; /* D3D11 draws nothing without a vertex shader */
        return;
    }
    c->draws++;
    c->vertices += vertices;
}

/* slot 14 */
static HRESULT ctx_map(dw_face *self, void *res, uint32_t sub, uint32_t type, uint32_t flags, D3D11_MAPPED_SUBRESOURCE *m) {
    device *d = DW_OWNER(device, self);
    resource *r = as_resource(res);
    if (m) memset(m, 0, sizeof *m);
    if (!r || r->dev != d || !m || sub != 0 || (flags & ~(uint32_t)D3D11_MAP_FLAG_DO_NOT_WAIT) || r->mapped)
        return E_INVALIDARG;
    int read = r->cpu & D3D11_CPU_ACCESS_READ, write = r->cpu & D3D11_CPU_ACCESS_WRITE;
    int ok;
    switch (type) {
    case D3D11_MAP_READ: ok = read; break;
    case D3D11_MAP_WRITE: ok = write && r->usage == D3D11_USAGE_STAGING; break;
    case D3D11_MAP_READ_WRITE: ok = read && write; break;
    case D3D11_MAP_WRITE_DISCARD: ok = write && r->usage == D3D11_USAGE_DYNAMIC; break;
    case D3D11_MAP_WRITE_NO_OVERWRITE: ok = write && r->usage == D3D11_USAGE_DYNAMIC && r->kind == RES_BUFFER; break;
    default: ok = 0;
    }
    if (!ok) return E_INVALIDARG;
    /* The work before it finished when it was issued, so the map is always ready (DO_NOT_WAIT
       never has to refuse). */
    r->mapped = 1;
    m->pData = r->data;
    m->RowPitch = r->row_pitch;
    m->DepthPitch = (uint32_t)r->size;
    return S_OK;
}

/* slot 15 */
static void ctx_unmap(dw_face *self, void *res, uint32_t sub) {
    (void)self;
    resource *r = as_resource(res);
    if (r && sub == 0) r->mapped = 0;
}

static void ctx_ps_set_constant_buffers(dw_face *self, uint32_t start, uint32_t n, dw_face *const *b) { /* 16 */
    bind_slots(CTX(self)->ps_cb, CB_SLOTS, start, n, b);
}
static void ctx_ia_set_input_layout(dw_face *self, dw_face *layout) { /* 17 */
    CTX(self)->layout = layout;
}
static void ctx_ia_set_primitive_topology(dw_face *self, uint32_t topology) { /* 24 */
    CTX(self)->topology = topology;
}

/* slot 27: TIMESTAMP_DISJOINT opens its interval; a TIMESTAMP has no Begin. */
static void ctx_begin(dw_face *self, void *async) {
    (void)self;
    query *q = as_query(async);
    if (q && q->type == D3D11_QUERY_TIMESTAMP_DISJOINT) q->status = QUERY_BUILDING;
}

/* slot 28: a TIMESTAMP takes the clock; TIMESTAMP_DISJOINT closes its interval. */
static void ctx_end(dw_face *self, void *async) {
    (void)self;
    query *q = as_query(async);
    if (!q) return;
    if (q->type == D3D11_QUERY_TIMESTAMP) {
        q->timestamp = dw_qpc();
        q->status = QUERY_ENDED;
    } else if (q->status == QUERY_BUILDING) {
        q->status = QUERY_ENDED;
    }
}

/* slot 29 */
static HRESULT ctx_get_data(dw_face *self, void *async, void *data, uint32_t size, uint32_t flags) {
    (void)self;
    query *q = as_query(async);
    if (!q || (flags & ~(uint32_t)D3D11_ASYNC_GETDATA_DONOTFLUSH)) return E_INVALIDARG;
    uint32_t want = q->type == D3D11_QUERY_TIMESTAMP ? 8 : (uint32_t)sizeof(D3D11_QUERY_DATA_TIMESTAMP_DISJOINT);
    if (data ? size != want : size != 0) return E_INVALIDARG;
    if (q->status != QUERY_ENDED) return S_FALSE;
    if (!data) return S_OK;
    if (q->type == D3D11_QUERY_TIMESTAMP) {
        uint64_t t = (uint64_t)q->timestamp;
        memcpy(data, &t, 8);
    } else {
        D3D11_QUERY_DATA_TIMESTAMP_DISJOINT dj;
        memset(&dj, 0, sizeof dj);
        dj.Frequency = (uint64_t)DW_QPC_FREQ; /* timestamps are dw_qpc() ticks */
        dj.Disjoint = 0;
        memcpy(data, &dj, sizeof dj);
    }
    return S_OK;
}

/* slot 33 */
static void ctx_om_set_render_targets(dw_face *self, uint32_t n, dw_face *const *rtvs, dw_face *dsv) {
    context_state *c = CTX(self);
    if (n > RTV_SLOTS) return;
    for (uint32_t i = 0; i < RTV_SLOTS; i++) c->rtv[i] = i < n && rtvs ? rtvs[i] : NULL;
    c->rtv_count = n;
    c->dsv = dsv;
}

/* slot 35 */
static void ctx_om_set_blend_state(dw_face *self, dw_face *blend, const float factor[4], uint32_t mask) {
    context_state *c = CTX(self);
    c->blend = blend;
    for (int i = 0; i < 4; i++) c->blend_factor[i] = factor ? factor[i] : 1.0f;
    c->sample_mask = mask;
}

/* slot 41: no shader runs; the dispatch is counted. */
static void ctx_dispatch(dw_face *self, uint32_t x, uint32_t y, uint32_t z) {
    context_state *c = CTX(self);
    if (x == 0 || y == 0 || z == 0) return;
    if (!c->cs || x > MAX_THREAD_GROUPS || y > MAX_THREAD_GROUPS || z > MAX_THREAD_GROUPS) {
        c->dropped++; /* D3D11 drops a dispatch without a shader or past the group limit */
        return;
    }
    c->dispatches++;
    c->thread_groups += (uint64_t)x * y * z;
}

/* slot 44 */
static void ctx_rs_set_viewports(dw_face *self, uint32_t n, const D3D11_VIEWPORT *vps) {
    context_state *c = CTX(self);
    if (n > VIEWPORT_SLOTS || (n && !vps)) return;
    if (n) memcpy(c->viewports, vps, n * sizeof *vps);
    c->viewport_count = n;
}

/* slot 47: a whole copy between resources of one shape; anything else copies nothing. */
static void ctx_copy_resource(dw_face *self, void *dst_p, void *src_p) {
    device *d = DW_OWNER(device, self);
    resource *dst = as_resource(dst_p), *src = as_resource(src_p);
    if (!dst || !src || dst == src || dst->dev != d || src->dev != d || dst->kind != src->kind) return;
    if (dst->usage == D3D11_USAGE_IMMUTABLE || dst->mapped || src->mapped) return;
    if (dst->kind == RES_BUFFER) {
        if (dst->bdesc.ByteWidth != src->bdesc.ByteWidth) return;
    } else if (dst->tdesc.Width != src->tdesc.Width || dst->tdesc.Height != src->tdesc.Height ||
               dst->tdesc.Format != src->tdesc.Format) {
        return;
    }
    memcpy(dst->data, src->data, dst->size);
}

/* slot 48 */
static void ctx_update_subresource(dw_face *self, void *dst_p, uint32_t sub, const D3D11_BOX *box, const void *data,
                                   uint32_t row_pitch, uint32_t depth_pitch) {
    (void)depth_pitch;
    device *d = DW_OWNER(device, self);
    resource *r = as_resource(dst_p);
    if (!r || r->dev != d || sub != 0 || !data || r->mapped) return;
    if (r->usage == D3D11_USAGE_IMMUTABLE || r->usage == D3D11_USAGE_DYNAMIC) return;
    if (box && (box->front != 0 || box->back != 1)) return;
    if (r->kind == RES_BUFFER) {
        if (!box) {
            memcpy(r->data, data, r->size);
            return;
        }
        /* constant buffers take whole updates only before D3D11.1's UpdateSubresource1 */
        if ((r->bind & D3D11_BIND_CONSTANT_BUFFER) || box->top != 0 || box->bottom != 1) return;
        if (box->left >= box->right || box->right > r->size) return;
        memcpy(r->data + box->left, data, box->right - box->left);
        return;
    }
    uint32_t bpp = dw_format_bytes(r->tdesc.Format);
    uint32_t x0 = box ? box->left : 0, x1 = box ? box->right : r->tdesc.Width;
    uint32_t y0 = box ? box->top : 0, y1 = box ? box->bottom : r->tdesc.Height;
    if (x0 >= x1 || y0 >= y1 || x1 > r->tdesc.Width || y1 > r->tdesc.Height) return;
    size_t bytes = (size_t)(x1 - x0) * bpp;
    size_t pitch = row_pitch ? row_pitch : bytes;
    for (uint32_t y = y0; y < y1; y++)
        memcpy(r->data + (size_t)y * r->row_pitch + (size_t)x0 * bpp, (const uint8_t *)data + (y - y0) * pitch, bytes);
}

/* slot 50: every texel of the view's texture takes the colour, in the view's format. */
static void ctx_clear_render_target_view(dw_face *self, void *rtv, const float rgba[4]) {
    (void)self;
    view *v = as_view(rtv, VIEW_RTV);
    if (!v || !rgba) return;
    uint8_t texel[8];
    uint32_t n = pack_texel(v->format, rgba, texel);
    if (!n) return;
    resource *r = v->res;
    for (size_t at = 0; at + n <= r->size; at += n) memcpy(r->data + at, texel, n);
}

static void ctx_cs_set_unordered_access_views(dw_face *self, uint32_t start, uint32_t n, dw_face *const *uavs,
                                              const uint32_t *initial_counts) { /* 68 */
    (void)initial_counts; /* no append/counter buffers are served */
    device *d = DW_OWNER(device, self);
    bind_slots(d->ctx.cs_uav, d->level >= 0xb100 ? UAV_SLOTS : 8, start, n, uavs);
}
static void ctx_cs_set_shader(dw_face *self, dw_face *s, void *instances, uint32_t n) { /* 69 */
    (void)instances; (void)n;
    set_shader(&CTX(self)->cs, s, SHADER_CS);
}
static void ctx_cs_set_constant_buffers(dw_face *self, uint32_t start, uint32_t n, dw_face *const *b) { /* 71 */
    bind_slots(CTX(self)->cs_cb, CB_SLOTS, start, n, b);
}

/* slot 111: the commands already ran when they were issued. */
static void ctx_flush(dw_face *self) { CTX(self)->flushes++; }

/* ======================================================================== vtables */

__attribute__((constructor)) static void d3d11_vtables(void) {
    device_vtbl = dw_vtable();
    device_vtbl[0] = (void *)device_qi;
    device_vtbl[3] = (void *)device_create_buffer;
    device_vtbl[5] = (void *)device_create_texture2d;
    device_vtbl[7] = (void *)device_create_srv;
    device_vtbl[8] = (void *)device_create_uav;
    device_vtbl[9] = (void *)device_create_rtv;
    device_vtbl[12] = (void *)device_create_vs;
    device_vtbl[15] = (void *)device_create_ps;
    device_vtbl[18] = (void *)device_create_cs;
    device_vtbl[20] = (void *)device_create_blend_state;
    device_vtbl[23] = (void *)device_create_sampler_state;
    device_vtbl[24] = (void *)device_create_query;
    device_vtbl[39] = (void *)device_get_device_removed_reason;

    dxgi_device_vtbl = dw_vtable();
    dxgi_device_vtbl[0] = (void *)device_qi;
    dxgi_device_vtbl[7] = (void *)dxgi_device_get_adapter;

    context_vtbl = dw_vtable();
    context_vtbl[0] = (void *)context_qi;
    context_vtbl[7] = (void *)ctx_vs_set_constant_buffers;
    context_vtbl[8] = (void *)ctx_ps_set_shader_resources;
    context_vtbl[9] = (void *)ctx_ps_set_shader;
    context_vtbl[10] = (void *)ctx_ps_set_samplers;
    context_vtbl[11] = (void *)ctx_vs_set_shader;
    context_vtbl[13] = (void *)ctx_draw;
    context_vtbl[14] = (void *)ctx_map;
    context_vtbl[15] = (void *)ctx_unmap;
    context_vtbl[16] = (void *)ctx_ps_set_constant_buffers;
    context_vtbl[17] = (void *)ctx_ia_set_input_layout;
    context_vtbl[24] = (void *)ctx_ia_set_primitive_topology;
    context_vtbl[27] = (void *)ctx_begin;
    context_vtbl[28] = (void *)ctx_end;
    context_vtbl[29] = (void *)ctx_get_data;
    context_vtbl[33] = (void *)ctx_om_set_render_targets;
    context_vtbl[35] = (void *)ctx_om_set_blend_state;
    context_vtbl[41] = (void *)ctx_dispatch;
    context_vtbl[44] = (void *)ctx_rs_set_viewports;
    context_vtbl[47] = (void *)ctx_copy_resource;
    context_vtbl[48] = (void *)ctx_update_subresource;
    context_vtbl[50] = (void *)ctx_clear_render_target_view;
    context_vtbl[68] = (void *)ctx_cs_set_unordered_access_views;
    context_vtbl[69] = (void *)ctx_cs_set_shader;
    context_vtbl[71] = (void *)ctx_cs_set_constant_buffers;
    context_vtbl[111] = (void *)ctx_flush;

    buffer_vtbl = dw_vtable();
    buffer_vtbl[0] = (void *)buffer_qi;
    texture_vtbl = dw_vtable();
    texture_vtbl[0] = (void *)texture_qi;
    texture_vtbl[10] = (void *)texture_get_desc;

    srv_vtbl = dw_vtable();
    srv_vtbl[0] = (void *)srv_qi;
    rtv_vtbl = dw_vtable();
    rtv_vtbl[0] = (void *)rtv_qi;
    uav_vtbl = dw_vtable();
    uav_vtbl[0] = (void *)uav_qi;

    vs_vtbl = dw_vtable();
    vs_vtbl[0] = (void *)vs_qi;
    ps_vtbl = dw_vtable();
    ps_vtbl[0] = (void *)ps_qi;
    cs_vtbl = dw_vtable();
    cs_vtbl[0] = (void *)cs_qi;

    blend_vtbl = dw_vtable();
    blend_vtbl[0] = (void *)blend_qi;
    sampler_vtbl = dw_vtable();
    sampler_vtbl[0] = (void *)sampler_qi;
    query_vtbl = dw_vtable();
    query_vtbl[0] = (void *)query_qi;

    blob_vtbl = dw_vtable();
    blob_vtbl[0] = (void *)blob_qi;
    blob_vtbl[3] = (void *)blob_pointer;
    blob_vtbl[4] = (void *)blob_size;
}

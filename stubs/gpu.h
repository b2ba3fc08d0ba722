/*
 * gpu.h - what d3d11.c and dxgi.c, the stand-in's GPU half, tell each other. Private to those two
 * files; the rest of libdwstub.so uses only dw.h. Part of the stand-in described in dw.h: not a
 * GPU, draws and dispatches run no shader.
 */
#ifndef DW_GPU_H
#define DW_GPU_H

#include "dw.h"

/* D3D11_USAGE, D3D11_BIND_FLAG and D3D11_CPU_ACCESS_FLAG values both files use. */
#define D3D11_USAGE_DEFAULT 0
#define D3D11_USAGE_IMMUTABLE 1
#define D3D11_USAGE_DYNAMIC 2
#define D3D11_USAGE_STAGING 3
#define D3D11_BIND_CONSTANT_BUFFER 0x4
#define D3D11_BIND_SHADER_RESOURCE 0x8
#define D3D11_BIND_RENDER_TARGET 0x20
#define D3D11_BIND_UNORDERED_ACCESS 0x80
#define D3D11_CPU_ACCESS_WRITE 0x10000
#define D3D11_CPU_ACCESS_READ 0x20000

/* ---- dxgi.c ---- */
/* 1 when p is one of the stand-in's adapter faces; then *flags gets its DXGI_ADAPTER_FLAG bits and
   *dedicated its dedicated video memory in bytes. 0 for anything else. */
int dw_dxgi_adapter_caps(void *p, uint32_t *flags, uint64_t *dedicated);
/* The first hardware adapter of a new factory, with one reference (the adapter holds the factory). */
HRESULT dw_dxgi_hardware_adapter(dw_face **adapter);

/* ---- d3d11.c ---- */
/* A texture of any description the stand-in stores, on the device behind `device` (an ID3D11Device
   or IDXGIDevice face), returned as its ID3D11Texture2D face with one reference. */
HRESULT dw_d3d11_texture_desc(dw_face *device, const D3D11_TEXTURE2D_DESC *desc, dw_face **tex);
/* Flip-model buffer rotation: texture i takes the memory of texture i+1 and the last one takes the
   memory texture 0 had, so a view of buffer 0 always draws into the current back buffer. The
   textures must share one description. */
void dw_d3d11_rotate_textures(dw_face *const *tex, uint32_t n);

#endif

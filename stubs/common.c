/*
 * common.c - libdwstub.so's object model (faces, reference counts, unserved slots) and its clock
 * (kernel32's QueryPerformanceCounter, QueryPerformanceFrequency and GetTickCount64). Part of the
 * stand-in for Windows, the GPU and window capture described in dw.h.
 */
#include "dw.h"

#include <stdio.h>
#include <stdlib.h>
#include <time.h>

const GUID IID_IUnknown_ = {0x00000000, 0x0000, 0x0000, {0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
const GUID IID_IInspectable_ = {0xAF86E2E0, 0xB12D, 0x4C6A, {0x9C, 0x5A, 0xD7, 0xAA, 0x65, 0x10, 0x1E, 0x90}};

int dw_guid_eq(const GUID *a, const GUID *b) { return a && b && memcmp(a, b, sizeof(GUID)) == 0; }

/* Each unserved slot is a function of its own that knows its number; the face it is called on
   names the interface. */
static void unserved(dw_face *self, int slot) {
    fprintf(stderr, "libdwstub: %s vtable slot %d is not served by the stand-in\n",
            self && self->name ? self->name : "(unknown interface)", slot);
    fflush(stderr);
    abort();
}
#define U(n, k) static void unserved_##n##_##k(dw_face *self) { unserved(self, 8 * n + k); }
#define U8(n) U(n, 0) U(n, 1) U(n, 2) U(n, 3) U(n, 4) U(n, 5) U(n, 6) U(n, 7)
U8(0) U8(1) U8(2) U8(3) U8(4) U8(5) U8(6) U8(7) U8(8) U8(9) U8(10) U8(11) U8(12) U8(13) U8(14) U8(15)
#define R8(n) (void *)unserved_##n##_0, (void *)unserved_##n##_1, (void *)unserved_##n##_2, (void *)unserved_##n##_3, \
    (void *)unserved_##n##_4, (void *)unserved_##n##_5, (void *)unserved_##n##_6, (void *)unserved_##n##_7
static void *const unserved_slots[DW_SLOTS] = {
    R8(0), R8(1), R8(2), R8(3), R8(4), R8(5), R8(6), R8(7), R8(8), R8(9), R8(10), R8(11), R8(12), R8(13), R8(14), R8(15)
};

static uint32_t face_addref(dw_face *self) { return dw_addref(self->owner); }
static uint32_t face_release(dw_face *self) { return dw_release(self->owner); }

void **dw_vtable(void) {
    void **v = malloc(sizeof(void *) * DW_SLOTS);
    if (!v) abort();
    memcpy(v, unserved_slots, sizeof(void *) * DW_SLOTS);
    v[1] = (void *)face_addref;
    v[2] = (void *)face_release;
    return v;
}

void dw_obj_init(dw_obj *o, void (*destroy)(dw_obj *)) {
    o->refs = 1;
    o->destroy = destroy;
}

void dw_face_init(dw_face *f, void **vtbl, const char *name, dw_obj *owner) {
    f->vtbl = vtbl;
    f->name = name;
    f->owner = owner;
}

uint32_t dw_addref(dw_obj *o) { return (uint32_t)++o->refs; }

uint32_t dw_release(dw_obj *o) {
    long left = --o->refs;
    if (left == 0 && o->destroy) o->destroy(o);
    return (uint32_t)(left < 0 ? 0 : left);
}

int dw_iid_in(const GUID *riid, const GUID *const *list) {
    for (; *list; list++)
        if (dw_guid_eq(riid, *list)) return 1;
    return 0;
}

HRESULT dw_query_one_face(dw_face *self, const GUID *riid, void **out, const GUID *const *iids) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (!riid) return E_INVALIDARG;
    if (dw_guid_eq(riid, &IID_IUnknown_) || dw_iid_in(riid, iids)) return dw_give(self, out);
    return E_NOINTERFACE;
}

HRESULT dw_give(dw_face *f, void **out) {
    if (!out) return E_POINTER;
    dw_addref(f->owner);
    *out = f;
    return S_OK;
}

int64_t dw_qpc(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * DW_QPC_FREQ + ts.tv_nsec / 100;
}

void dw_sleep_until(int64_t qpc) {
    int64_t now = dw_qpc();
    if (qpc <= now) return;
    struct timespec ts = {(time_t)((qpc - now) / DW_QPC_FREQ), (long)((qpc - now) % DW_QPC_FREQ) * 100};
    nanosleep(&ts, NULL);
}

/* kernel32 */
int QueryPerformanceCounter(int64_t *count) {
    if (!count) return 0;
    *count = dw_qpc();
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency) {
    if (!frequency) return 0;
    *frequency = DW_QPC_FREQ;
    return 1;
}

uint64_t GetTickCount64(void) { return (uint64_t)(dw_qpc() / (DW_QPC_FREQ / 1000)); }

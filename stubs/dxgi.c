/*
 * Stand-in for Windows' dxgi.dll and d3d11.dll, so that DxgiCapture runs on a machine without
 * Windows. It is not a graphics stack: it holds only the COM members that DxgiCapture calls, each
 * at the vtable slot that DxgiCapture's constants name, and its desktop is the X display named by
 * DISPLAY, one output per X screen, so that a capture returns what is really on screen.
 * Built as libdxgi.so; libd3d11.so is a link to it, so one copy serves both DllImports.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_FAIL ((HRESULT)0x80004005)
#define DXGI_ERROR_INVALID_CALL ((HRESULT)0x887A0001)
#define DXGI_ERROR_NOT_FOUND ((HRESULT)0x887A0002)
#define DXGI_ERROR_ACCESS_LOST ((HRESULT)0x887A0026)
#define DXGI_ERROR_WAIT_TIMEOUT ((HRESULT)0x887A0027)

/* Every object starts with its vtable; parent holds a reference to the object that made it, so a
 * duplication keeps its output, adapter and factory, and with them the display, alive. */
typedef struct Obj
{
    void **vtbl;
    uint32_t refs;
    struct Obj *parent;
    void (*destroy)(struct Obj *);
} Obj;

typedef struct { Obj base; Display *dpy; } Factory;
typedef struct { Obj base; Display *dpy; int screen; int left; } Output;
typedef struct { Obj base; uint32_t width, height, pitch; uint8_t *data; } Texture;
typedef struct
{
    Obj base;
    Display *dpy;
    int screen;
    unsigned width, height;
    Texture *frame;
    int acquired, handed_out, pointer_x, pointer_y;
} Duplication;

typedef struct { uint16_t DeviceName[32]; int32_t Left, Top, Right, Bottom, AttachedToDesktop, Rotation; void *Monitor; } OutputDesc;
typedef struct { uint32_t Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags; } TextureDesc;
typedef struct { void *pData; uint32_t RowPitch, DepthPitch; } Mapped;
typedef struct
{
    int64_t LastPresentTime, LastMouseUpdateTime;
    uint32_t AccumulatedFrames, RectsCoalesced, ProtectedContentMaskedOut;
    int32_t PointerX, PointerY, PointerVisible;
    uint32_t TotalMetadataBufferSize, PointerShapeBufferSize;
} FrameInfo;

static HRESULT query_interface(Obj *self, const void *iid, Obj **out)
{
    (void)iid;
    self->refs++;
    *out = self;
    return S_OK;
}

static uint32_t add_ref(Obj *self) { return ++self->refs; }

static uint32_t release(Obj *self)
{
    uint32_t left = --self->refs;
    if (left == 0)
    {
        if (self->destroy) self->destroy(self);
        if (self->parent) release(self->parent);
        free(self);
    }
    return left;
}

#define UNKNOWN (void *)query_interface, (void *)add_ref, (void *)release

static void *make(size_t size, void **vtbl, Obj *parent)
{
    Obj *obj = calloc(1, size);
    obj->vtbl = vtbl;
    obj->refs = 1;
    obj->parent = parent;
    if (parent) add_ref(parent);
    return obj;
}

static int64_t now_100ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 10000000 + ts.tv_nsec / 100;
}

/* ---- textures, device and immediate context ---- */

static void destroy_texture(Obj *self) { free(((Texture *)self)->data); }
static void *texture_vtbl[] = { UNKNOWN };

/* Rows are padded to 256 bytes, as drivers pad them, so that callers must honour RowPitch. */
static Texture *make_texture(uint32_t width, uint32_t height)
{
    Texture *t = make(sizeof(Texture), texture_vtbl, NULL);
    t->base.destroy = destroy_texture;
    t->width = width;
    t->height = height;
    t->pitch = (width * 4 + 255) / 256 * 256;
    t->data = calloc(height, t->pitch);
    return t;
}

static HRESULT device_create_texture(Obj *self, const TextureDesc *desc, const void *initial, Texture **out)
{
    (void)self; (void)initial;
    *out = make_texture(desc->Width, desc->Height);
    return S_OK;
}

static HRESULT context_map(Obj *self, Texture *t, uint32_t sub, int type, uint32_t flags, Mapped *out)
{
    (void)self; (void)sub; (void)type; (void)flags;
    out->pData = t->data;
    out->RowPitch = t->pitch;
    out->DepthPitch = t->pitch * t->height;
    return S_OK;
}

static void context_unmap(Obj *self, Texture *t, uint32_t sub) { (void)self; (void)t; (void)sub; }

static void context_copy_resource(Obj *self, Texture *dst, Texture *src)
{
    (void)self;
    uint32_t rows = dst->height < src->height ? dst->height : src->height;
    uint32_t bytes = (dst->width < src->width ? dst->width : src->width) * 4;
    for (uint32_t y = 0; y < rows; y++)
        memcpy(dst->data + y * dst->pitch, src->data + y * src->pitch, bytes);
}

static void *device_vtbl[] = { UNKNOWN, [5] = (void *)device_create_texture };
static void *context_vtbl[] = { UNKNOWN, [14] = (void *)context_map, [15] = (void *)context_unmap,
    [47] = (void *)context_copy_resource };

HRESULT D3D11CreateDevice(void *adapter, int driver_type, void *software, uint32_t flags,
    const void *levels, uint32_t level_count, uint32_t sdk_version,
    Obj **device, int *level, Obj **context)
{
    (void)adapter; (void)driver_type; (void)software; (void)flags; (void)levels; (void)level_count; (void)sdk_version;
    *device = make(sizeof(Obj), device_vtbl, NULL);
    *context = make(sizeof(Obj), context_vtbl, NULL);
    *level = 0xb000; /* D3D_FEATURE_LEVEL_11_0 */
    return S_OK;
}

/* ---- desktop duplication ---- */

static void destroy_duplication(Obj *self) { release(&((Duplication *)self)->frame->base); }

/* Copies the screen into the frame texture and tells whether it differs from what was there. */
static int grab(Duplication *d, XImage *img)
{
    int changed = 0;
    for (unsigned y = 0; y < d->height; y++)
    {
        uint8_t *dst = d->frame->data + y * d->frame->pitch;
        const char *src = img->data + y * img->bytes_per_line;
        if (memcmp(dst, src, d->width * 4) != 0)
        {
            memcpy(dst, src, d->width * 4);
            changed = 1;
        }
    }
    return changed;
}

static HRESULT dupl_acquire(Duplication *d, uint32_t timeout_ms, FrameInfo *info, Texture **resource)
{
    *resource = NULL;
    if (d->acquired) return DXGI_ERROR_INVALID_CALL;
    int64_t deadline = now_100ns() + (int64_t)timeout_ms * 10000;
    Window root = RootWindow(d->dpy, d->screen);
    for (;;)
    {
        Window r, child;
        int x, y, wx, wy;
        unsigned w, h, border, depth, mask;
        /* DisplayWidth keeps the size from the connection's start; the server knows the current one. */
        if (!XGetGeometry(d->dpy, root, &r, &x, &y, &w, &h, &border, &depth) || w != d->width || h != d->height)
            return DXGI_ERROR_ACCESS_LOST;
        XImage *img = XGetImage(d->dpy, root, 0, 0, w, h, AllPlanes, ZPixmap);
        if (!img) return DXGI_ERROR_ACCESS_LOST;
        int changed = grab(d, img) || !d->handed_out;
        XDestroyImage(img);
        int moved = XQueryPointer(d->dpy, root, &r, &child, &x, &y, &wx, &wy, &mask)
            && (x != d->pointer_x || y != d->pointer_y);
        if (changed || moved)
        {
            int64_t now = now_100ns();
            memset(info, 0, sizeof *info);
            info->LastPresentTime = changed ? now : 0;
            info->AccumulatedFrames = changed;
            if (moved) info->LastMouseUpdateTime = now;
            info->PointerX = d->pointer_x = x;
            info->PointerY = d->pointer_y = y;
            info->PointerVisible = 1;
            d->handed_out = d->acquired = 1;
            add_ref(&d->frame->base);
            *resource = d->frame;
            return S_OK;
        }
        if (now_100ns() >= deadline) return DXGI_ERROR_WAIT_TIMEOUT;
        struct timespec pause = { 0, 10 * 1000000 };
        nanosleep(&pause, NULL);
    }
}

static HRESULT dupl_release_frame(Duplication *d)
{
    d->acquired = 0;
    return S_OK;
}

static void *duplication_vtbl[] = { UNKNOWN, [8] = (void *)dupl_acquire, [14] = (void *)dupl_release_frame };

/* ---- factory, adapter and outputs ---- */

static HRESULT output_get_desc(Output *o, OutputDesc *desc)
{
    char name[32];
    int len = snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", o->screen + 1);
    memset(desc, 0, sizeof *desc);
    for (int i = 0; i < len; i++) desc->DeviceName[i] = (uint16_t)name[i];
    desc->Left = o->left;
    desc->Right = o->left + DisplayWidth(o->dpy, o->screen);
    desc->Bottom = DisplayHeight(o->dpy, o->screen);
    desc->AttachedToDesktop = 1;
    desc->Rotation = 1; /* DXGI_MODE_ROTATION_IDENTITY */
    return S_OK;
}

static HRESULT output_duplicate(Output *o, Obj *device, Duplication **out)
{
    (void)device;
    Duplication *d = make(sizeof(Duplication), duplication_vtbl, &o->base);
    d->base.destroy = destroy_duplication;
    d->dpy = o->dpy;
    d->screen = o->screen;
    d->width = DisplayWidth(o->dpy, o->screen);
    d->height = DisplayHeight(o->dpy, o->screen);
    d->frame = make_texture(d->width, d->height);
    Window r, child;
    int wx, wy;
    unsigned mask;
    XQueryPointer(d->dpy, RootWindow(d->dpy, d->screen), &r, &child, &d->pointer_x, &d->pointer_y, &wx, &wy, &mask);
    *out = d;
    return S_OK;
}

static void *output_vtbl[] = { UNKNOWN, [7] = (void *)output_get_desc, [22] = (void *)output_duplicate };

/* Screens stand left to right in screen order, their tops at 0. */
static HRESULT adapter_enum_outputs(Obj *adapter, uint32_t index, Output **out)
{
    Display *dpy = ((Factory *)adapter->parent)->dpy;
    *out = NULL;
    if (index >= (uint32_t)ScreenCount(dpy)) return DXGI_ERROR_NOT_FOUND;
    Output *o = make(sizeof(Output), output_vtbl, adapter);
    o->dpy = dpy;
    o->screen = index;
    for (uint32_t s = 0; s < index; s++) o->left += DisplayWidth(dpy, s);
    *out = o;
    return S_OK;
}

static void *adapter_vtbl[] = { UNKNOWN, [7] = (void *)adapter_enum_outputs };

static HRESULT factory_enum_adapters(Factory *f, uint32_t index, Obj **out)
{
    *out = NULL;
    if (index > 0) return DXGI_ERROR_NOT_FOUND;
    *out = make(sizeof(Obj), adapter_vtbl, &f->base);
    return S_OK;
}

static void *factory_vtbl[] = { UNKNOWN, [7] = (void *)factory_enum_adapters };

static void destroy_factory(Obj *self) { XCloseDisplay(((Factory *)self)->dpy); }

/* Without this, an X error (a grab racing a resize) would end the whole process. */
static int ignore_x_error(Display *dpy, XErrorEvent *e) { (void)dpy; (void)e; return 0; }

HRESULT CreateDXGIFactory1(const void *iid, Factory **out)
{
    (void)iid;
    *out = NULL;
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) return E_FAIL;
    XSetErrorHandler(ignore_x_error);
    Factory *f = make(sizeof(Factory), factory_vtbl, NULL);
    f->base.destroy = destroy_factory;
    f->dpy = dpy;
    *out = f;
    return S_OK;
}

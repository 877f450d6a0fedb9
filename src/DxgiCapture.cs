/*
 * Captures a rectangle of the desktop through DXGI output duplication, calling COM methods through
 * function pointers read from each object's vtable. Create walks adapters and outputs to find an
 * attached output that contains the rectangle's top-left corner. Open then builds a D3D11 device
 * and a duplication on that output and hands ownership to a new instance. Each NextFrame acquires
 * a frame, copies it into a CPU-readable staging texture the size of the whole output and releases
 * the frame. ReadStaging then maps that texture and copies only the crop into a new Bitmap.
 * Dispose releases the COM objects and the frame-info buffer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

/// <summary>Direct capture of a composited desktop image.</summary>
sealed class DxgiCapture : IDisposable
{
    /// <summary>
    /// These HRESULTs have the high bit set, so unchecked casts store them as the negative ints
    /// that native methods return; a caller can compare a thrown COMException's ErrorCode against
    /// them.
    /// </summary>
    public const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);
    public const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);

    /// <summary>
    /// Indices into each interface's vtable, passed to Fn; several share a value because each one
    /// indexes a different interface.
    /// </summary>
    const int SlotQueryInterface = 0;
    const int SlotRelease = 2;
    const int SlotFactoryEnumAdapters = 7;
    const int SlotAdapterEnumOutputs = 7;
    const int SlotOutputGetDesc = 7;
    const int SlotOutput1DuplicateOutput = 22;
    const int SlotDuplAcquireNextFrame = 8;
    const int SlotDuplReleaseFrame = 14;
    const int SlotDeviceCreateTexture2D = 5;
    const int SlotContextMap = 14;
    const int SlotContextUnmap = 15;
    const int SlotContextCopyResource = 47;

    /// <summary>
    /// COM pointers owned by the instance and released in Dispose; Release zeroes each one, so
    /// releasing it again does nothing.
    /// </summary>
    IntPtr device;
    IntPtr context;
    IntPtr duplication;
    IntPtr staging;
    /// <summary>
    /// output is the monitor's desktop bounds and sets the staging texture size; crop is the
    /// requested area relative to that monitor, clipped to it.
    /// </summary>
    readonly Rectangle output;
    readonly Rectangle crop;

    static Guid IID_IDXGIFactory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
    static Guid IID_IDXGIOutput1 = new Guid("00cddea8-939b-4b83-a340-a685226666cc");
    static Guid IID_ID3D11Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    [DllImport("dxgi.dll")]
    static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);

    [DllImport("d3d11.dll")]
    static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software,
        uint flags, IntPtr featureLevels, uint featureLevelCount, uint sdkVersion,
        out IntPtr device, out int featureLevel, out IntPtr context);

    /// <summary>
    /// Field order and sizes must match the native layout, because GetDesc writes into this struct
    /// directly; DeviceName is a fixed 32-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DXGI_OUTPUT_DESC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public int Left, Top, Right, Bottom;
        public int AttachedToDesktop;
        public int Rotation;
        public IntPtr Monitor;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct D3D11_TEXTURE2D_DESC
    {
        public uint Width, Height, MipLevels, ArraySize, Format;
        public uint SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct D3D11_MAPPED_SUBRESOURCE
    {
        public IntPtr pData;
        public uint RowPitch;
        public uint DepthPitch;
    }

    /// <summary>
    /// Reads the vtable pointer stored at the start of the object, then the function pointer at
    /// slot * IntPtr.Size; slot 7 in a 64-bit process is byte offset 56. A new delegate is built on
    /// every call.
    /// </summary>
    static T Fn<T>(IntPtr obj, int slot) where T : class
    {
        IntPtr vtable = Marshal.ReadIntPtr(obj);
        return Marshal.GetDelegateForFunctionPointer(
            Marshal.ReadIntPtr(vtable, slot * IntPtr.Size), typeof(T)) as T;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr obj);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint ReleaseFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int EnumFn(IntPtr self, uint index, out IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int OutputGetDescFn(IntPtr self, out DXGI_OUTPUT_DESC desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int DuplicateOutputFn(IntPtr self, IntPtr device, out IntPtr duplication);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int AcquireNextFrameFn(IntPtr self, uint timeoutMs, IntPtr frameInfo, out IntPtr resource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int ReleaseFrameFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int CreateTexture2DFn(IntPtr self, ref D3D11_TEXTURE2D_DESC desc, IntPtr initial, out IntPtr texture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int MapFn(IntPtr self, IntPtr resource, uint subresource, int mapType, uint flags, out D3D11_MAPPED_SUBRESOURCE mapped);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate void UnmapFn(IntPtr self, IntPtr resource, uint subresource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate void CopyResourceFn(IntPtr self, IntPtr dst, IntPtr src);

    static void Release(ref IntPtr obj)
    {
        if (obj == IntPtr.Zero) return;
        Fn<ReleaseFn>(obj, SlotRelease)(obj);
        obj = IntPtr.Zero;
    }

    /// <summary>
    /// Any negative HRESULT counts as failure; zero and positive success codes pass through.
    /// </summary>
    static void Check(int hr, string what)
    {
        if (hr < 0) throw new COMException(what + " failed", hr);
    }

    /// <summary>
    /// Unmanaged buffer that AcquireNextFrame fills on each call and LastFrameInfo reads back; it
    /// is freed in Dispose.
    /// </summary>
    IntPtr frameInfo = Marshal.AllocHGlobal(64);

    DxgiCapture(IntPtr device, IntPtr context, IntPtr duplication,
        Rectangle output, Rectangle crop)
    {
        this.device = device;
        this.context = context;
        this.duplication = duplication;
        this.output = output;
        this.crop = crop;
        // The staging texture spans the whole output, not just the crop, so CopyResource can copy
        // the full frame texture at a matching size.
        var desc = new D3D11_TEXTURE2D_DESC
        {
            Width = (uint)output.Width,
            Height = (uint)output.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = 87, // DXGI_FORMAT_B8G8R8A8_UNORM
            SampleCount = 1,
            Usage = 3, // D3D11_USAGE_STAGING
            CPUAccessFlags = 0x20000, // D3D11_CPU_ACCESS_READ
        };
        Check(Fn<CreateTexture2DFn>(device, SlotDeviceCreateTexture2D)(device, ref desc, IntPtr.Zero, out staging),
            "CreateTexture2D");
    }

    public static DxgiCapture Create(Rectangle rect)
    {
        IntPtr factory = IntPtr.Zero;
        Check(CreateDXGIFactory1(ref IID_IDXGIFactory1, out factory), "CreateDXGIFactory1");
        try
        {
            // Both loops stop at the first index whose enumeration fails. Each adapter and output
            // is released on every path, including after Open returns.
            for (uint a = 0; ; a++)
            {
                IntPtr adapter;
                if (Fn<EnumFn>(factory, SlotFactoryEnumAdapters)(factory, a, out adapter) < 0) break;
                try
                {
                    for (uint o = 0; ; o++)
                    {
                        IntPtr output;
                        if (Fn<EnumFn>(adapter, SlotAdapterEnumOutputs)(adapter, o, out output) < 0) break;
                        try
                        {
                            DXGI_OUTPUT_DESC desc;
                            Check(Fn<OutputGetDescFn>(output, SlotOutputGetDesc)(output, out desc), "GetDesc");
                            Rectangle bounds = Rectangle.FromLTRB(desc.Left, desc.Top, desc.Right, desc.Bottom);
                            // Only rect's top-left corner chooses the output; a rectangle that
                            // spans two monitors goes to the one holding its corner and is clipped
                            // in Open.
                            if (desc.AttachedToDesktop == 0 || !bounds.Contains(rect.Location))
                                continue;
                            return Open(adapter, output, bounds, rect);
                        }
                        finally { Release(ref output); }
                    }
                }
                finally { Release(ref adapter); }
            }
        }
        finally { Release(ref factory); }
        // Reached only when no attached output contains the corner.
        throw new InvalidOperationException("no DXGI output contains the capture area");
    }

    static DxgiCapture Open(IntPtr adapter, IntPtr output, Rectangle bounds, Rectangle rect)
    {
        IntPtr device = IntPtr.Zero, context = IntPtr.Zero, out1 = IntPtr.Zero, duplication = IntPtr.Zero;
        try
        {
            int featureLevel;
            Check(D3D11CreateDevice(adapter, 0, IntPtr.Zero, 0x20 /* BGRA */,
                IntPtr.Zero, 0, 7, out device, out featureLevel, out context), "D3D11CreateDevice");
            Check(Fn<QueryInterfaceFn>(output, SlotQueryInterface)(output, ref IID_IDXGIOutput1, out out1),
                "QueryInterface(IDXGIOutput1)");
            Check(Fn<DuplicateOutputFn>(out1, SlotOutput1DuplicateOutput)(out1, device, out duplication),
                "DuplicateOutput");
            // Converts rect to output-relative coordinates and clips it, e.g. bounds
            // (1920,0,1920x1080) and rect (3500,100,800x600) give (1580,100,800x600), which is
            // clipped to (1580,100,340x600).
            Rectangle crop = Rectangle.Intersect(new Rectangle(rect.X - bounds.X, rect.Y - bounds.Y,
                rect.Width, rect.Height), new Rectangle(0, 0, bounds.Width, bounds.Height));
            DxgiCapture capture = new DxgiCapture(device, context, duplication, bounds, crop);
            // Zeroing these hands ownership to the instance so the finally block skips them; if
            // the constructor throws, they are still set and get released. out1 is always
            // released.
            device = context = duplication = IntPtr.Zero;
            return capture;
        }
        finally
        {
            Release(ref out1);
            Release(ref duplication);
            Release(ref context);
            Release(ref device);
        }
    }

    /// <summary>
    /// Formats fields read at fixed byte offsets from the last AcquireNextFrame result; offset 0 is
    /// the value NextFrame tests for zero.
    /// </summary>
    public string LastFrameInfo
    {
        get
        {
            return "presentTime=" + Marshal.ReadInt64(frameInfo, 0) +
                " mouseTime=" + Marshal.ReadInt64(frameInfo, 8) +
                " accumulated=" + Marshal.ReadInt32(frameInfo, 16) +
                " protectedMasked=" + Marshal.ReadInt32(frameInfo, 24);
        }
    }
    /// <summary>
    /// True only when the last NextFrame returned null because the frame carried no new desktop
    /// image; a timeout leaves it false.
    /// </summary>
    public bool PointerOnly { get; private set; }

    public Bitmap NextFrame(uint timeoutMs)
    {
        PointerOnly = false;
        IntPtr resource;
        int hr = Fn<AcquireNextFrameFn>(duplication, SlotDuplAcquireNextFrame)(duplication, timeoutMs, frameInfo, out resource);
        // A timeout is not an error: the method returns null and nothing needs releasing.
        if (hr == DXGI_ERROR_WAIT_TIMEOUT) return null;
        Check(hr, "AcquireNextFrame");
        IntPtr texture = IntPtr.Zero;
        try
        {
            // mouse-only updates expose LastPresentTime == 0; the desktop
            // image in that case has not been re-composited
            if (Marshal.ReadInt64(frameInfo, 0) == 0) { PointerOnly = true; return null; }
            Check(Fn<QueryInterfaceFn>(resource, SlotQueryInterface)(resource, ref IID_ID3D11Texture2D, out texture),
                "QueryInterface(ID3D11Texture2D)");
            // The frame is copied into the staging texture here, so the frame can be released
            // before the CPU reads the pixels.
            Fn<CopyResourceFn>(context, SlotContextCopyResource)(context, staging, texture);
        }
        finally
        {
            Release(ref texture);
            Release(ref resource);
            // ReleaseFrame runs after every successful acquire, including the pointer-only return
            // and a failed QueryInterface.
            Fn<ReleaseFrameFn>(duplication, SlotDuplReleaseFrame)(duplication);
        }
        return ReadStaging();
    }

    Bitmap ReadStaging()
    {
        D3D11_MAPPED_SUBRESOURCE mapped;
        // Mapping for read gives the CPU a pointer to the staging pixels; the finally block below
        // unmaps it even when building the Bitmap throws.
        Check(Fn<MapFn>(context, SlotContextMap)(context, staging, 0, 1 /* READ */, 0, out mapped), "Map");
        try
        {
            Bitmap bmp = new Bitmap(crop.Width, crop.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            System.Drawing.Imaging.BitmapData bits = bmp.LockBits(new Rectangle(0, 0, crop.Width, crop.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try
            {
                // Four bytes per pixel; Format32bppRgb ignores the alpha byte, so the BGRA data
                // copies straight through.
                int rowBytes = crop.Width * 4;
                byte[] row = new byte[rowBytes];
                for (int y = 0; y < crop.Height; y++)
                {
                    // Rows are addressed by RowPitch rather than width * 4, because the mapped row
                    // can be wider. With crop (80,100) and RowPitch 7680, row 0 starts at 100*7680
                    // + 320 = 768320.
                    IntPtr src = new IntPtr(mapped.pData.ToInt64() + (crop.Y + y) * (long)mapped.RowPitch + crop.X * 4L);
                    Marshal.Copy(src, row, 0, rowBytes);
                    Marshal.Copy(row, 0, new IntPtr(bits.Scan0.ToInt64() + y * (long)bits.Stride), rowBytes);
                }
            }
            finally { bmp.UnlockBits(bits); }
            return bmp;
        }
        finally { Fn<UnmapFn>(context, SlotContextUnmap)(context, staging, 0); }
    }

    /// <summary>
    /// Releases the staging texture, duplication and context before the device, then frees the
    /// frame buffer and zeroes its pointer.
    /// </summary>
    public void Dispose()
    {
        Release(ref staging);
        Release(ref duplication);
        Release(ref context);
        Release(ref device);
        Marshal.FreeHGlobal(frameInfo);
        frameInfo = IntPtr.Zero;
    }
}

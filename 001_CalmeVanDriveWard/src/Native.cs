/*
 * Lets managed code call Direct3D 11, DXGI and the HLSL compiler without wrapper libraries. Three
 * exported functions are imported directly, and every COM method is reached by reading a function
 * pointer from the object's vtable at a fixed slot index and turning it into a delegate. The slot
 * constants, the StdCall delegate signatures and the sequential structs must all agree with the
 * native interface layouts, because nothing checks them at run time. A wrong index calls a
 * different method with mismatched arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace CalmeVan.DriveWard {
    internal static class Native {
        /// <summary>
        /// These are interface IDs passed by reference. The first goes to CreateDXGIFactory1 in
        /// Program.Main, and the second goes to CheckInterfaceSupport when probe mode reads the
        /// driver version.
        /// </summary>
        public static readonly Guid IID_IDXGIFactory1 = new Guid(0x770aae78, 0xf26f, 0x4dba, 0xa8, 0x29, 0x25, 0x3c, 0x83, 0xd1, 0xb3, 0x87);
        public static readonly Guid IID_ID3D10Device = new Guid(0x9b7e4c0f, 0x342c, 0x4106, 0xa1, 0x9f, 0x4f, 0x27, 0x04, 0xf6, 0x89, 0xf0);

        /// <summary>
        /// These are zero-based vtable indices counted from the start of each interface's table,
        /// with inherited methods included. Release is 2 because every COM table begins with
        /// QueryInterface, AddRef and Release. The same number names different methods on different
        /// objects, so an index only has meaning together with the object kind in its prefix.
        /// </summary>
        public const int SLOT_RELEASE = 2;
        public const int SLOT_FACTORY1_ENUMADAPTERS1 = 12;
        public const int SLOT_ADAPTER_CHECKINTERFACE = 9;
        public const int SLOT_ADAPTER1_GETDESC1 = 10;
        public const int SLOT_DEV_CREATEBUFFER = 3;
        public const int SLOT_DEV_CREATEUAV = 8;
        public const int SLOT_DEV_CREATECOMPUTESHADER = 18;
        public const int SLOT_DEV_GETDEVICEREMOVEDREASON = 39;
        public const int SLOT_CTX_MAP = 14;
        public const int SLOT_CTX_UNMAP = 15;
        public const int SLOT_CTX_DISPATCH = 41;
        public const int SLOT_CTX_COPYRESOURCE = 47;
        public const int SLOT_CTX_UPDATESUBRESOURCE = 48;
        public const int SLOT_CTX_CSSETUAVS = 68;
        public const int SLOT_CTX_CSSETSHADER = 69;
        public const int SLOT_CTX_CSSETCONSTANTBUFFERS = 71;
        public const int SLOT_CTX_FLUSH = 111;
        public const int SLOT_BLOB_GETBUFFERPOINTER = 3;
        public const int SLOT_BLOB_GETBUFFERSIZE = 4;

        /// <summary>
        /// CreateDXGIFactory1, D3D11CreateDevice and D3DCompile return HRESULTs, and callers treat
        /// any negative value as failure.
        /// </summary>
        [DllImport("dxgi.dll")]
        public static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

        [DllImport("d3d11.dll")]
        public static extern int D3D11CreateDevice(IntPtr adapter, uint driverType, IntPtr software,
            uint flags, uint[] featureLevels, uint levelCount, uint sdkVersion,
            out IntPtr device, out uint chosenLevel, out IntPtr context);

        [DllImport("d3dcompiler_47.dll")]
        public static extern int D3DCompile(byte[] source, UIntPtr sourceLength, string sourceName,
            IntPtr defines, IntPtr include, string entry, string target, uint flags1, uint flags2,
            out IntPtr code, out IntPtr errors);

        /// <summary>
        /// This is the millisecond uptime counter used for the run deadline and for the elapsed
        /// times. Because it is 64-bit, it does not wrap during a run.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64();

        /// <summary>
        /// The first pointer-sized field of a COM object points at its vtable, which is an array of
        /// function pointers. The slot index times the pointer size gives the byte offset; for
        /// example, slot 41 in a 64-bit process is at byte 328.
        /// </summary>
        public static IntPtr Slot(IntPtr obj, int index) {
            IntPtr vtable = Marshal.ReadIntPtr(obj);
            return Marshal.ReadIntPtr(vtable, index * IntPtr.Size);
        }

        /// <summary>
        /// A new delegate is built on every call. T must be the delegate type below whose signature
        /// matches the method in that slot, or the native method receives wrong arguments.
        /// </summary>
        public static T Fn<T>(IntPtr obj, int index) where T : class {
            IntPtr address = Slot(obj, index);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
        }

        /// <summary>
        /// A zero pointer is skipped, so callers can pass handles that were never created. Each
        /// call drops one reference, and the caller must not use the pointer afterwards.
        /// </summary>
        public static void Release(IntPtr obj) {
            if (obj != IntPtr.Zero) {
                var fn = Fn<ReleaseFn>(obj, SLOT_RELEASE);
                fn(obj);
            }
        }

        /// <summary>
        /// Every delegate takes the object pointer as its explicit first argument, which is the
        /// native this pointer, and uses StdCall to match COM methods.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate uint ReleaseFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateBufferFn(IntPtr self, ref BufferDesc desc, IntPtr initial, out IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateUavFn(IntPtr self, IntPtr resource, ref UavDesc desc, out IntPtr view);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateComputeShaderFn(IntPtr self, IntPtr bytecode, UIntPtr length, IntPtr linkage, out IntPtr shader);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int GetDeviceRemovedReasonFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int MapFn(IntPtr self, IntPtr resource, uint sub, uint mapType, uint flags, out Mapped mapped);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void UnmapFn(IntPtr self, IntPtr resource, uint sub);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DispatchFn(IntPtr self, uint x, uint y, uint z);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CopyResourceFn(IntPtr self, IntPtr dst, IntPtr src);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void UpdateSubresourceFn(IntPtr self, IntPtr dst, uint sub, IntPtr box, IntPtr data, uint rowPitch, uint depthPitch);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CSSetUavsFn(IntPtr self, uint start, uint count, IntPtr[] views, IntPtr initialCounts);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CSSetShaderFn(IntPtr self, IntPtr shader, IntPtr instances, uint count);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CSSetConstantBuffersFn(IntPtr self, uint start, uint count, IntPtr[] buffers);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FlushFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int GetDesc1Fn(IntPtr self, IntPtr desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CheckInterfaceSupportFn(IntPtr self, ref Guid iid, out long umd);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr GetBufferPointerFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate UIntPtr GetBufferSizeFn(IntPtr self);
    }

    /// <summary>
    /// This mirrors the D3D11 buffer description field by field. Six sequential uints give the
    /// 24-byte layout that CreateBuffer reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BufferDesc {
        public uint ByteWidth;
        public uint Usage;
        public uint BindFlags;
        public uint CPUAccessFlags;
        public uint MiscFlags;
        public uint StructureByteStride;
    }

    /// <summary>
    /// This is the buffer form of the UAV description: format and dimension come first, then the
    /// three fields of the native union's buffer member. NumElements counts elements of the
    /// buffer's structure stride, not bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UavDesc {
        public uint Format;
        public uint ViewDimension;
        public uint FirstElement;
        public uint NumElements;
        public uint Flags;
    }

    /// <summary>
    /// Map fills this struct. pData points at the mapped bytes and is usable only until the
    /// matching Unmap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Mapped {
        public IntPtr pData;
        public uint RowPitch;
        public uint DepthPitch;
    }
}

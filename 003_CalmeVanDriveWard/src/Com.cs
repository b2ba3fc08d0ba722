/*
 * Calls Direct3D 11, DXGI and Windows graphics-capture objects through raw interface pointers,
 * without generated interop types. Slot reads a function pointer from an object's vtable, and Fn
 * wraps it in one of the delegate types declared below, which must match that slot's native
 * signature. Release and Query build the IUnknown lifetime and interface-lookup calls on top of
 * Fn, and the Guid fields are the interface IDs handed to Query or to methods that take an iid.
 * Callers pair each delegate with a slot number at the call site, so the delegate type and the
 * index must stay in agreement.
 */
using System;
using System.Runtime.InteropServices;

namespace CalmeVan.DriveWard
{
    /// <summary>
    /// Thin COM/WinRT plumbing: vtable lookup by slot and delegate marshalling.
    /// There is deliberately NO IDL machinery and NO dependency on the WinRT
    /// metadata format: every IID and method that is called is enumerated
    /// here by hand. Slot indices follow COM/WinRT inheritance order:
    ///   IUnknown:     0 QueryInterface, 1 AddRef, 2 Release
    ///   IInspectable: + 3 GetIids, 4 GetRuntimeClassName, 5 GetTrustLevel
    /// </summary>
    static class Com
    {
        /// <summary>
        /// The first pointer-sized field of a COM object is its vtable pointer, and slot N sits N
        /// pointers into that table. On 64-bit, index 2 reads offset 16; on 32-bit, it reads offset
        /// 8. The object must be a live, non-zero interface pointer, because nothing here checks
        /// it.
        /// </summary>
        public static IntPtr Slot(IntPtr obj, int index)
        {
            IntPtr vtable = Marshal.ReadIntPtr(obj);
            // Scaling by IntPtr.Size keeps the offset right in both 32-bit and 64-bit processes.
            return Marshal.ReadIntPtr(vtable, index * IntPtr.Size);
        }

        /// <summary>
        /// Every call builds a new delegate over the slot's pointer. The call is only correct if T
        /// declares the exact native parameter list for that slot. A mismatched T or index invokes
        /// the wrong method or passes arguments in the wrong layout.
        /// </summary>
        public static T Fn<T>(IntPtr obj, int index) where T : class
        {
            // The result is cast through object because C# allows no direct conversion from
            // Delegate to a type parameter whose only constraint is class.
            return (T)(object)Marshal.GetDelegateForFunctionPointer(
                Slot(obj, index), typeof(T));
        }

        /// <summary>
        /// A zero pointer is skipped, so callers can release fields that were never filled without
        /// testing them first.
        /// </summary>
        public static void Release(IntPtr obj)
        {
            if (obj != IntPtr.Zero)
            {
                // Slot 2 is IUnknown::Release. The remaining reference count it returns is
                // discarded.
                Fn<ReleaseFn>(obj, 2)(obj);
            }
        }

        /// <summary>
        /// On success, COM returns the new pointer with its own reference added, so the caller must
        /// Release it separately from obj. Failure gives IntPtr.Zero rather than an exception, and
        /// callers check for zero instead of reading an HRESULT.
        /// </summary>
        public static IntPtr Query(IntPtr obj, Guid iid)
        {
            IntPtr result;
            // iid is a by-value copy, so passing it by ref to native code leaves the caller's Guid
            // unchanged.
            int hr = Fn<QueryInterfaceFn>(obj, 0)(obj, ref iid, out result);
            // Any non-negative HRESULT counts as success, including S_FALSE, and any negative one
            // becomes IntPtr.Zero.
            return hr >= 0 ? result : IntPtr.Zero;
        }

        /// <summary>
        /// These IDs must match the native interfaces exactly. A wrong value makes QueryInterface
        /// fail, and Query then returns IntPtr.Zero.
        /// </summary>
        public static readonly Guid IID_IDXGIOutput6 =
            new Guid("068346e8-aaec-4b84-add7-137f513f77a1");
        public static readonly Guid IID_IDXGISwapChain3 =
            new Guid("94d99bdb-f1f8-4ab0-b236-7da0170edab1");
        public static readonly Guid IID_IDXGIDevice =
            new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
        public static readonly Guid IID_IDXGIFactory2 =
            new Guid("50c83a1c-e072-4c48-87b0-3630fa36a6d0");
        public static readonly Guid IID_IDXGISwapChain2 =
            new Guid("a8be2ac4-199f-4946-b331-79599fb98de7");
        public static readonly Guid IID_ID3D11Texture2D =
            new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
        public static readonly Guid IID_IGraphicsCaptureItemInterop =
            new Guid("3628e81b-3cac-4c60-b7f4-23ce0e0c3356");
        public static readonly Guid IID_IGraphicsCaptureItem =
            new Guid("79c3f95b-31f7-4ec2-a464-632ef5d30760");
        public static readonly Guid IID_IDirect3D11CaptureFramePoolStatics2 =
            new Guid("589b103f-6bbc-5df5-a991-02e28b3b66d5");
        public static readonly Guid IID_IGraphicsCaptureSession2 =
            new Guid("2c39ae40-7d2e-5044-804e-8b6799d4cf9e");
        public static readonly Guid IID_IGraphicsCaptureSession3 =
            new Guid("f2cdd966-22ae-5ea1-9596-3a289344c3be");
        public static readonly Guid IID_IGraphicsCaptureSession5 =
            new Guid("67c0ea62-1f85-5061-925a-239be0ac09cb");
        public static readonly Guid IID_IDirect3DDxgiInterfaceAccess =
            new Guid("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");

        /// <summary>
        /// Vtable slots named where the literal calls beside them use the same number:
        /// ID3D11DeviceContext::PSSetShader and ID3D11Device::CreateTexture2D.
        /// </summary>
        public const int PSSetShader = 9, CreateTexture2D = 5;

        // ---- signatures (all vtable methods are stdcall) ----

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr obj);
        /// <summary>
        /// Returns the object's new reference count rather than an HRESULT.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate uint ReleaseFn(IntPtr self);

        // IDXGIOutput6
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetOutputDesc1Fn(IntPtr self, IntPtr desc);

        // IDXGISwapChain3 (IDXGISwapChain methods first)
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int RecreateFn(IntPtr self, IntPtr device, int format, int buffers, SizeInt32 size);
        /// <summary>
        /// Returns an HRESULT that callers must check, since presenting can fail without any
        /// exception.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int PresentFn(IntPtr self, uint interval, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetBufferFn(IntPtr self, uint index, ref Guid iid, out IntPtr surface);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetLastPresentCountFn(IntPtr self, out uint count);
        /// <summary>
        /// The out struct is filled by native code, so FrameStats must keep the native field order
        /// and sizes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetFrameStatisticsFn(IntPtr self, out FrameStats stats);
        /// <summary>
        /// Returns a handle directly instead of through an HRESULT, so failure cannot be told apart
        /// from success by the return value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate IntPtr GetWaitableFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CheckColorSpaceSupportFn(IntPtr self, uint colorSpace, out uint support);
        /// <summary>
        /// The flag is passed as a single byte because the WinRT ABI boolean is one byte. A C# bool
        /// would marshal by default as a four-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int PutBoolFn(IntPtr self, byte value);
        /// <summary>
        /// SizeInt32 is returned through an out parameter, so its layout must be two 32-bit
        /// integers, in the order the native side writes them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetSizeFn(IntPtr self, out SizeInt32 size);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetParentFn(IntPtr self, ref Guid iid, out IntPtr parent);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetDeviceRemovedReasonFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int EnumOutputsFn(IntPtr self, uint index, out IntPtr output);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetAdapterFn(IntPtr self, out IntPtr adapter);
        /// <summary>
        /// This texture method returns void, so there is no failure code to check.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void GetDescTexFn(IntPtr self, out Tex2DDesc desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int SetMaxLatencyFn(IntPtr self, uint n);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int SetColorSpace1Fn(IntPtr self, uint colorSpace);

        // capture frame pool / session
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateFreeThreadedFn(IntPtr self, IntPtr device, int format, int buffers, SizeInt32 size, out IntPtr pool);
        /// <summary>
        /// The new session is returned with a reference the caller owns and must Release.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateCaptureSessionFn(IntPtr self, IntPtr item, out IntPtr session);
        /// <summary>
        /// A success HRESULT with a zero frame pointer is possible when no frame is waiting, so
        /// callers test the pointer as well as the result.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int TryGetNextFrameFn(IntPtr self, out IntPtr frame);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int StartCaptureFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetInterfaceFn(IntPtr self, ref Guid iid, out IntPtr obj);

        // graphics capture item / events
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateForWindowFn(IntPtr self, IntPtr hwnd, ref Guid iid, out IntPtr item);
        /// <summary>
        /// The returned surface carries its own reference, separate from the frame's.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetSurfaceFn(IntPtr self, out IntPtr surface);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetContentSizeFn(IntPtr self, out SizeInt32 size);
        /// <summary>
        /// The value is raw 64-bit ticks, whose unit is set by the native interface, not by this
        /// declaration.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetTimeFn(IntPtr self, out long ticks);
        /// <summary>
        /// A TimeSpan is carried in 100-nanosecond units, so one second is 10,000,000 and 16 ms is
        /// 160,000.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetTimeSpanFn(IntPtr self, out long ticks100ns);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int PutTimeSpanFn(IntPtr self, long ticks100ns);

        // ID3DBlob
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate IntPtr BlobPtrFn(IntPtr self);
        /// <summary>
        /// nuint keeps the size pointer-wide on both 32-bit and 64-bit, matching the native SIZE_T.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate nuint BlobSizeFn(IntPtr self);

        // ID3D11Device
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateBufferFn(IntPtr self, ref BufDesc desc, IntPtr init, out IntPtr buffer);
        /// <summary>
        /// The description is passed by ref, so the struct is pinned or copied for the call, and
        /// its field layout must match the native one.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateTexture2DFn(IntPtr self, ref Tex2DDesc desc, IntPtr init, out IntPtr tex);
        /// <summary>
        /// The description is a raw pointer so that IntPtr.Zero can be passed. Direct3D 11 then
        /// creates a view of the whole resource in the resource's own format.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateRtvFn(IntPtr self, IntPtr res, IntPtr desc, out IntPtr view);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateSrvFn(IntPtr self, IntPtr res, ref SrvDesc desc, out IntPtr view);
        /// <summary>
        /// The code and len arguments are usually the pointer and size read from a compiled blob
        /// through BlobPtrFn and BlobSizeFn.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateVsFn(IntPtr self, IntPtr code, nuint len, IntPtr linkage, out IntPtr shader);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreatePsFn(IntPtr self, IntPtr code, nuint len, IntPtr linkage, out IntPtr shader);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateBlendStateFn(IntPtr self, ref BlendDesc desc, out IntPtr state);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateSamplerFn(IntPtr self, ref SamplerDesc desc, out IntPtr sampler);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateQueryFn(IntPtr self, ref QueryDesc desc, out IntPtr query);

        // ID3D11DeviceContext
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void CopyResourceFn(IntPtr self, IntPtr dst, IntPtr src);
        /// <summary>
        /// The box is half-open: Right, Bottom and Back are exclusive. Copying a 100 by 50 region
        /// at (10, 20) uses Left 10, Right 110, Top 20, Bottom 70, Front 0 and Back 1.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void CopySubresourceRegionFn(IntPtr self, IntPtr dst, uint dstSub, uint dstX, uint dstY, uint dstZ, IntPtr src, uint srcSub, ref D3DBox box);
        [StructLayout(LayoutKind.Sequential)] public struct D3DBox { public uint Left, Top, Front, Right, Bottom, Back; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void UpdateSubresourceFn(IntPtr self, IntPtr dst, uint sub, IntPtr box, IntPtr data, uint rowPitch, uint depthPitch);
        /// <summary>
        /// The mapped rows can be wider than the pixel data. A 1000-pixel BGRA row holds 4000
        /// bytes, but RowPitch may be larger, so rows must be stepped by RowPitch.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int MapFn(IntPtr self, IntPtr res, uint sub, uint mapType, uint flags, out Mapped mapped);
        [StructLayout(LayoutKind.Sequential)] public struct Mapped { public IntPtr Data; public uint RowPitch, DepthPitch; }
        /// <summary>
        /// Each successful Map must be followed by an Unmap on the same resource and subresource
        /// before the GPU uses it again.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void UnmapFn(IntPtr self, IntPtr res, uint sub);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void VSSetShaderFn(IntPtr self, IntPtr shader, IntPtr inst, uint n);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void PSSetShaderFn(IntPtr self, IntPtr shader, IntPtr inst, uint n);
        /// <summary>
        /// The array is marshalled as a pointer to its first element, so n must not exceed the
        /// array's length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void PSSetShaderResourcesFn(IntPtr self, uint start, uint n, IntPtr[] views);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void PSSetSamplersFn(IntPtr self, uint start, uint n, IntPtr[] samplers);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void PSSetConstantBuffersFn(IntPtr self, uint start, uint n, IntPtr[] buffers);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void OMSetRenderTargetsFn(IntPtr self, uint n, IntPtr[] rtvs, IntPtr dsv);
        /// <summary>
        /// Native code reads four floats from factor, so the array needs at least four elements.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void OMSetBlendStateFn(IntPtr self, IntPtr state, float[] factor, uint mask);
        /// <summary>
        /// Viewport must match the native layout of six floats, because the array is passed as a
        /// raw block.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void RSSetViewportsFn(IntPtr self, uint n, Viewport[] vps);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void IASetInputLayoutFn(IntPtr self, IntPtr layout);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void IASetTopologyFn(IntPtr self, uint topo);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DrawFn(IntPtr self, uint count, uint start);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void BeginQueryFn(IntPtr self, IntPtr async);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void EndQueryFn(IntPtr self, IntPtr async);
        /// <summary>
        /// While the GPU has not finished, this returns S_FALSE (1), not an error, so pollers must
        /// loop on that value. The size must equal the query's data size, or the call fails.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetDataFn(IntPtr self, IntPtr async, IntPtr data, uint size, uint flags);
        /// <summary>
        /// Native code reads four floats, in red, green, blue and alpha order.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void ClearRtvFn(IntPtr self, IntPtr rtv, float[] rgba);

        // IDXGIFactory2
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateSwapChainForHwndFn(IntPtr self, IntPtr device, IntPtr hwnd, ref SwapChainDesc1 desc, IntPtr fsDesc, IntPtr restrict, out IntPtr swap);
        /// <summary>
        /// The flags are DXGI window-association flags, passed through unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int MakeWindowAssociationFn(IntPtr self, IntPtr hwnd, uint flags);
    }
}

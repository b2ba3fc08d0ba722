/*
 * Declares value types whose fields follow Win32, DXGI and Direct3D 11 structure layouts. It also
 * holds part of a presenter session that chains pixel-shader passes over the previous and current
 * captured frames to build motion fields, synthesizes in-between frames at a fractional phase, and
 * paces generated and real frames across one pair interval. The session shares several pieces of
 * state between its methods: ping-pong indices (priorIdx, staticIdx), a ring of eight GPU timing
 * query slots, and a ring of three staging textures that reads motion statistics back without
 * stalling. Synthesize reads the vote2 and current static textures that RunMotionPasses writes.
 * The debug paths dump text and PNG files into the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CalmeVan.DriveWard
{
    /// <summary>
    /// Field order follows D3D11_BLEND_DESC: two BOOL flags stored as ints, then eight
    /// per-render-target entries in place of the native fixed array.
    /// </summary>
    public struct BlendDesc
    {
        public int AlphaToCoverage, IndependentBlend;
        public RtBlendDesc Rt0, Rt1, Rt2, Rt3, Rt4, Rt5, Rt6, Rt7;
    }

    /// <summary>
    /// Six 32-bit fields in D3D11_BUFFER_DESC order.
    /// </summary>
    public struct BufDesc
    {
        public uint ByteWidth, Usage, BindFlags, CPUAccessFlags, MiscFlags;
        public uint StructureByteStride;
    }

    /// <summary>
    /// Unicode DEVMODE layout with 32-character inline strings; x and y sit where the native union
    /// holds the display position. Win32 reads dmSize to know the layout, so it must hold the
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int x, y;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType;
        public uint dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    /// <summary>
    /// D3D11 timestamp-disjoint query result: Frequency is ticks per second and Disjoint is a BOOL.
    /// When Disjoint is set, timestamps from that interval are not usable. Pad makes the managed
    /// size 16 bytes.
    /// </summary>
    public struct DisjointData
    {
        public ulong Frequency;
        public int Disjoint;
        public int Pad;
    }

    /// <summary>
    /// DXGI frame statistics: three 32-bit counters followed by two 64-bit QPC and GPU times.
    /// </summary>
    public struct FrameStats { public uint PresentCount, PresentRefreshCount, SyncRefreshCount; public long SyncQPCTime, SyncGPUTime; }

    /// <summary>
    /// cbSize must be set to the marshalled size before the struct is passed to Win32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    /// <summary>
    /// Extended form with the 32-character device name; cbSize must hold this larger size so Win32
    /// fills szDevice.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice; }

    public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }

    public struct POINT { public int X, Y; }

    /// <summary>
    /// Constant-buffer contents uploaded through updateSub. Twenty 4-byte fields make 80 bytes, a
    /// multiple of the 16 bytes D3D11 requires for constant buffers. RunMotionPasses stores the
    /// coarse or motion grid size in Pad0 and Pad1.
    /// </summary>
    public struct Params
    {
        public float SrcW, SrcH, DstW, DstH;
        public int Mode;
        public float Sharpness;
        public int SharpenMode;
        public float MaxValue;
        public float Phase;
        public float BlockPx;
        public float Pad0, Pad1;
        public float OvX;
        public float OvY;
        public float OvW;
        public float OvH;
        public float Highlight;
        public float PadH0, PadH1, PadH2;
    }

    public struct QueryDesc { public uint Query, MiscFlags; }

    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// D3D11_RENDER_TARGET_BLEND_DESC: seven 4-byte fields and a one-byte write mask, padded by
    /// default alignment to 32 bytes.
    /// </summary>
    public struct RtBlendDesc
    {
        public int BlendEnable, SrcBlend, DestBlend, BlendOp, SrcBlendAlpha, DestBlendAlpha, BlendOpAlpha;
        public byte WriteMask;
    }

    /// <summary>
    /// D3D11_SAMPLER_DESC order, with the border colour spread over four float fields.
    /// </summary>
    public struct SamplerDesc
    {
        public uint Filter, AddressU, AddressV, AddressW;
        public float MipLODBias;
        public uint MaxAnisotropy, ComparisonFunc;
        public float Border0, Border1, Border2, Border3;
        public float MinLOD, MaxLOD;
    }

    public struct SizeInt32 { public int Width, Height; }

    /// <summary>
    /// Covers the format, the view dimension and the first two Texture2D union members of a
    /// shader-resource view description.
    /// </summary>
    public struct SrvDesc { public uint Format, ViewDimension, MostDetailedMip, MipLevels; }

    /// <summary>
    /// DXGI_SWAP_CHAIN_DESC1 order, with the sample description flattened into SampleCount and
    /// SampleQuality.
    /// </summary>
    public struct SwapChainDesc1
    {
        public uint Width, Height, Format;
        public int Stereo;
        public uint SampleCount, SampleQuality, BufferUsage, BufferCount, Scaling, SwapEffect, AlphaMode, Flags;
    }

    /// <summary>
    /// D3D11_TEXTURE2D_DESC order with a flattened sample description; every staging texture in
    /// this file is built from it.
    /// </summary>
    public struct Tex2DDesc
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality;
        public uint Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }

    public struct Viewport { public float X, Y, W, H, MinZ, MaxZ; }

    /// <summary>
    /// cbSize must equal the marshalled size; the two strings marshal as Unicode pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public IntPtr hInstance, hIcon, hCursor, hbrBackground;
        public string lpszMenuName, lpszClassName;
        public IntPtr hIconSm;
    }

    internal static partial class Program
    {
        /// <summary>
        /// COM method shape taking only the object and a pointer to a description; returns an
        /// HRESULT.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DescFn(IntPtr self, IntPtr desc);

        /// <summary>
        /// COM method shape that enumerates by index and returns the adapter through the out
        /// parameter with an HRESULT.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);

        // DXGI_FORMAT_R16G16B16A16_FLOAT, D3D11_USAGE_STAGING, D3D11_CPU_ACCESS_READ and D3D11_MAP_READ.
        const uint DXGI_R16G16B16A16_FLOAT = 10, D3D11_USAGE_STAGING = 3, D3D11_CPU_ACCESS_READ = 0x20000, D3D11_MAP_READ = 1;

        private sealed partial class PresenterSession
        {
            /// <summary>
            /// Runs the motion chain for the current frame pair. Luma passes run at source size,
            /// then quarter-size downsamples, coarse and alternate coarse motion, fine motion at
            /// motionW×motionH, two vote passes, then the prior and static updates. Each pass reads
            /// the outputs of earlier passes, so the order must hold. Afterwards vote2 is copied to
            /// staging for statistics, and on the twentieth pair an optional debug dump is written.
            /// </summary>
            public unsafe void RunMotionPasses()
            {
                // h stays -1 when timing is off or the ring slot at mHead still has unread
                // results. The frame is then left untimed instead of reusing queries whose data
                // has not been collected.
                int h = -1;
                if (gpuTimingOk && !mPending[mHead])
                {
                    h = mHead;
                    qBegin.Invoke(ctx, mDisj[h]);
                    qEnd.Invoke(ctx, mT0[h]);
                }

                // Both quarter passes read the luma targets written just before, and psMotionAlt
                // also reads coarseSrv from psMotion, so these six calls cannot be reordered.
                runPass.Invoke(psLuma, lumaPrevRtv, srcW, srcH, prevSrv, IntPtr.Zero, srcW, srcH, IntPtr.Zero, 0, 0);
                runPass.Invoke(psLuma, lumaCurRtv, srcW, srcH, srcSrv, IntPtr.Zero, srcW, srcH, IntPtr.Zero, 0, 0);
                runPass.Invoke(psQuarter, qPrevRtv, qW, qH, lumaPrevSrv, IntPtr.Zero, srcW, srcH, IntPtr.Zero, 0, 0);
                runPass.Invoke(psQuarter, qCurRtv, qW, qH, lumaCurSrv, IntPtr.Zero, srcW, srcH, IntPtr.Zero, 0, 0);
                runPass.Invoke(psMotion, coarseRtv, coarseW, coarseH, qCurSrv, qPrevSrv, qW, qH, IntPtr.Zero, 0, 0);
                runPass.Invoke(psMotionAlt, coarseAltRtv, coarseW, coarseH, qCurSrv, qPrevSrv, qW, qH, coarseSrv, 0, 0);
                // The fine pass is issued by hand because it binds six inputs: luma cur and prev,
                // coarse, an empty slot 3, coarse alt, and the current prior. Pad0 and Pad1 carry
                // the coarse grid size.
                Params p = new Params { SrcW = srcW, SrcH = srcH, DstW = motionW, DstH = motionH, Mode = 0, Sharpness = 0, SharpenMode = 0, MaxValue = maxValue, Phase = 0, BlockPx = fgBlock, Pad0 = coarseW, Pad1 = coarseH };
                updateSub.Invoke(ctx, cb, 0, IntPtr.Zero, (IntPtr)(&p), 0, 0);
                setViewports.Invoke(ctx, 1, new[] { new Viewport { X = 0, Y = 0, W = motionW, H = motionH, MinZ = 0, MaxZ = 1 } });
                omSet.Invoke(ctx, 1, new[] { motionRtv }, IntPtr.Zero);
                psSetSrv.Invoke(ctx, 0, 6, new[] { lumaCurSrv, lumaPrevSrv, coarseSrv, IntPtr.Zero, coarseAltSrv, priorSrv[priorIdx] });
                Com.Fn<Com.PSSetShaderFn>(ctx, Com.PSSetShader).Invoke(ctx, psMotionFine, IntPtr.Zero, 0);
                ctxDraw.Invoke(ctx, 3, 0);
                // Slots and targets are cleared after drawing so that a texture just written as a
                // render target can be bound for reading in the next pass without a D3D11
                // read/write binding conflict.
                psSetSrv.Invoke(ctx, 0, 6, new IntPtr[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero });
                omSet.Invoke(ctx, 0, new IntPtr[0], IntPtr.Zero);
                // The first vote reads the fine motion output and the second reads the first
                // vote's output; vote2 is what later passes and the statistics use.
                runPass.Invoke(psMotionVote, voteRtv, motionW, motionH, lumaCurSrv, lumaPrevSrv, srcW, srcH, motionSrv, motionW, motionH);
                runPass.Invoke(psMotionVote, vote2Rtv, motionW, motionH, lumaCurSrv, lumaPrevSrv, srcW, srcH, voteSrv, motionW, motionH);
                {
                    // Prior update reads priorSrv[priorIdx] and writes the other slot, then flips
                    // the index. For example, with priorIdx 0 it reads slot 0, writes slot 1, and
                    // priorIdx becomes 1, so the next frame reads this result.
                    p = new Params { SrcW = srcW, SrcH = srcH, DstW = motionW, DstH = motionH, Mode = 0, Sharpness = 0, SharpenMode = 0, MaxValue = maxValue, Phase = 0, BlockPx = fgBlock, Pad0 = motionW, Pad1 = motionH };
                    updateSub.Invoke(ctx, cb, 0, IntPtr.Zero, (IntPtr)(&p), 0, 0);
                    setViewports.Invoke(ctx, 1, new[] { new Viewport { X = 0, Y = 0, W = motionW, H = motionH, MinZ = 0, MaxZ = 1 } });
                    omSet.Invoke(ctx, 1, new[] { priorRtv[1 - priorIdx] }, IntPtr.Zero);
                    psSetSrv.Invoke(ctx, 0, 4, new[] { lumaCurSrv, lumaPrevSrv, vote2Srv, priorSrv[priorIdx] });
                    Com.Fn<Com.PSSetShaderFn>(ctx, Com.PSSetShader).Invoke(ctx, psPrior, IntPtr.Zero, 0);
                    ctxDraw.Invoke(ctx, 3, 0);
                    psSetSrv.Invoke(ctx, 0, 4, new IntPtr[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero });
                    omSet.Invoke(ctx, 0, new IntPtr[0], IntPtr.Zero);
                    priorIdx = 1 - priorIdx;

                    // Static update works the same way at source size. After the flip, staticIdx
                    // names the texture written here, which Synthesize then reads.
                    p = new Params { SrcW = srcW, SrcH = srcH, DstW = srcW, DstH = srcH, Mode = 0, Sharpness = 0, SharpenMode = 0, MaxValue = maxValue, Phase = 0, BlockPx = fgBlock, Pad0 = motionW, Pad1 = motionH };
                    updateSub.Invoke(ctx, cb, 0, IntPtr.Zero, (IntPtr)(&p), 0, 0);
                    setViewports.Invoke(ctx, 1, new[] { new Viewport { X = 0, Y = 0, W = srcW, H = srcH, MinZ = 0, MaxZ = 1 } });
                    omSet.Invoke(ctx, 1, new[] { staticRtv[1 - staticIdx] }, IntPtr.Zero);
                    psSetSrv.Invoke(ctx, 0, 4, new[] { lumaCurSrv, lumaPrevSrv, staticSrv[staticIdx], vote2Srv });
                    Com.Fn<Com.PSSetShaderFn>(ctx, Com.PSSetShader).Invoke(ctx, psStatic, IntPtr.Zero, 0);
                    ctxDraw.Invoke(ctx, 3, 0);
                    psSetSrv.Invoke(ctx, 0, 4, new IntPtr[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero });
                    omSet.Invoke(ctx, 0, new IntPtr[0], IntPtr.Zero);
                    staticIdx = 1 - staticIdx;
                    // Closes the timed span and marks the slot pending for whoever reads the
                    // queries; the head wraps modulo 8, so 7 advances to 0.
                    if (h >= 0)
                    {
                        qEnd.Invoke(ctx, mT1[h]);
                        qEnd.Invoke(ctx, mDisj[h]);
                        mPending[h] = true;
                        mHead = (mHead + 1) % 8;
                    }
                    // Restores the full viewport for whatever renders next.
                    setViewports.Invoke(ctx, 1, fullViewport);

                    // When the motion field size changes, the three R16G16B16A16_FLOAT staging
                    // textures are rebuilt at the new size. fieldPrimed returns to 0 so no copy
                    // made at the old size is read.
                    if (fieldW != motionW || fieldH != motionH) { foreach (var s in fieldStaging) Com.Release(s); for (int i = 0; i < 3; i++) { Tex2DDesc so = new Tex2DDesc { Width = (uint)motionW, Height = (uint)motionH, MipLevels = 1, ArraySize = 1, Format = DXGI_R16G16B16A16_FLOAT, SampleCount = 1, SampleQuality = 0, Usage = D3D11_USAGE_STAGING, BindFlags = 0, CPUAccessFlags = D3D11_CPU_ACCESS_READ, MiscFlags = 0 }; Com.Fn<Com.CreateTexture2DFn>(dev, Com.CreateTexture2D).Invoke(dev, ref so, IntPtr.Zero, out fieldStaging[i]); } fieldW = motionW; fieldH = motionH; fieldPrimed = 0; }
                    if (fieldStaging[0] != IntPtr.Zero)
                    {
                        // Each frame copies vote2 into the ring slot at fieldIndex. For the first
                        // two frames after a reset it only fills slots; after that it maps slot
                        // (fieldIndex+1)%3, the copy made two frames earlier. For example,
                        // fieldIndex 2 writes slot 2 and reads slot 0.
                        copyRes.Invoke(ctx, fieldStaging[fieldIndex], vote2Tex);
                        if (fieldPrimed < 2) fieldPrimed++;
                        else
                        {
                            IntPtr stg = fieldStaging[(fieldIndex + 1) % 3];
                            // With the do-not-wait flag, the map fails if the GPU has not finished
                            // the copy. That sample is then skipped, while fieldIndex still
                            // advances.
                            if (mapRes.Invoke(ctx, stg, 0, D3D11_MAP_READ, 0x100000 /*DO_NOT_WAIT*/, out Com.Mapped om) >= 0)
                            {
                                // Each pixel is four halves (8 bytes) and each row starts at
                                // RowPitch. A pixel counts toward field when channel 3 exceeds
                                // 0.1, and toward risky when channel 2 is also below 0.5.
                                int field = 0, risky = 0, area = fieldW * fieldH;
                                for (int y = 0; y < fieldH; y++)
                                {
                                    ushort* r2 = (ushort*)((byte*)om.Data + y * (long)om.RowPitch);
                                    for (int x = 0; x < fieldW; x++)
                                    {
                                        float loss = HalfToFloat(r2[x * 4 + 2]), bact = HalfToFloat(r2[x * 4 + 3]);
                                        if (bact > 0.1f) { field++; if (loss < 0.5f) risky++; }
                                    }
                                }
                                unmapRes.Invoke(ctx, stg, 0);
                                // Both fractions are taken over the whole area, not over active
                                // pixels. For example, a 48×27 field (1296) with 130 active and 26
                                // risky pixels gives af≈0.100 and rf≈0.020. The lists keep the
                                // latest 1000 samples, dropping the oldest, and the window maxima
                                // only ever rise here.
                                double af = area > 0 ? (double)field / area : 0, rf = area > 0 ? (double)risky / area : 0;
                                activeFractions.Add(af); riskyFractions.Add(rf);
                                if (activeFractions.Count > 1000) { activeFractions.RemoveAt(0); riskyFractions.RemoveAt(0); }
                                if (af > windowActiveMax) windowActiveMax = af;
                                if (rf > windowRiskyMax) windowRiskyMax = rf;
                                fieldSamples++;
                            }
                        }
                        fieldIndex = (fieldIndex + 1) % 3;
                    }
                    // One-time dump on the twentieth pair. For each of four textures it creates a
                    // temporary staging copy, maps it with a blocking read, counts active pixels
                    // and those with confidence above 0.5, and builds a histogram of rounded
                    // vectors. Per-block lines are written only for the coarse texture. Any
                    // exception is swallowed, and the file in the temp folder is overwritten.
                    if (fgDebugDump && fgPairs == 20)
                    {
                        try
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (var s in new[] { new Object[] { "coarse", coarseTex, coarseW, coarseH }, new Object[] { "fine", motionTex, motionW, motionH }, new Object[] { "vote", voteTex, motionW, motionH }, new Object[] { "vote2", vote2Tex, motionW, motionH } })
                            {
                                string nm = (string)s[0]; IntPtr tex = (IntPtr)s[1]; int tw = (int)s[2], th = (int)s[3];
                                Tex2DDesc dd = new Tex2DDesc { Width = (uint)tw, Height = (uint)th, MipLevels = 1, ArraySize = 1, Format = DXGI_R16G16B16A16_FLOAT, SampleCount = 1, SampleQuality = 0, Usage = D3D11_USAGE_STAGING, BindFlags = 0, CPUAccessFlags = D3D11_CPU_ACCESS_READ, MiscFlags = 0 };
                                IntPtr stg = IntPtr.Zero;
                                if (Com.Fn<Com.CreateTexture2DFn>(dev, Com.CreateTexture2D).Invoke(dev, ref dd, IntPtr.Zero, out stg) >= 0)
                                {
                                    copyRes.Invoke(ctx, stg, tex);
                                    if (mapRes.Invoke(ctx, stg, 0, D3D11_MAP_READ, 0, out Com.Mapped om) >= 0)
                                    {
                                        Dictionary<string, int> vectors = new Dictionary<string, int>();
                                        int confident = 0, active = 0;
                                        for (int v = 0; v < th; v++)
                                        {
                                            ushort* rr = (ushort*)((byte*)om.Data + v * (long)om.RowPitch);
                                            for (int u = 0; u < tw; u++)
                                            {
                                                float dx = HalfToFloat(rr[u * 4 + 0]), dy = HalfToFloat(rr[u * 4 + 1]), conf = HalfToFloat(rr[u * 4 + 2]), bact = HalfToFloat(rr[u * 4 + 3]);
                                                if (bact > 0.1f)
                                                {
                                                    active++;
                                                    // Components are rounded to whole pixels to form the
                                                    // key. For example, (2.6, -0.4) becomes "3,0", so
                                                    // nearby vectors share a bucket.
                                                    string key = (int)Math.Round(dx) + "," + (int)Math.Round(dy);
                                                    int seen;
                                                    // A key seen for the first time leaves seen at 0, so
                                                    // its count starts at 1.
                                                    vectors.TryGetValue(key, out seen);
                                                    vectors[key] = seen + 1;
                                                    if (conf > 0.5f) confident++;
                                                    if (nm == "coarse")
                                                        sb.Append("  block(").Append(u).Append(",").Append(v).Append(") v=(").Append(dx.ToString("F1")).Append(",").Append(dy.ToString("F1")).Append(") conf=").Append(conf.ToString("F2")).Append(" act=").Append(bact.ToString("F2")).Append("\r\n");
                                                }
                                            }
                                        }
                                        unmapRes.Invoke(ctx, stg, 0);
                                        sb.Append(nm).Append(" ").Append(tw).Append("x").Append(th).Append(" active=").Append(active).Append(" conf>0.5=").Append(confident).Append(" vectors(active blocks): ");
                                        foreach (var kv in vectors) sb.Append("[").Append(kv.Key).Append("]x").Append(kv.Value).Append(" ");
                                        sb.Append("\r\n");
                                    }
                                    Com.Release(stg);
                                }
                            }
                            File.WriteAllText(Path.Combine(Path.GetTempPath(), "dw_motion_dump.txt"), sb.ToString());
                        }
                        catch (Exception) { }
                    }
                }
            }

            /// <summary>
            /// Draws one synthesized frame into genRtv at source size from the current and previous
            /// source frames, vote2 and the current static texture. phaseValue is passed through
            /// unchanged as Params.Phase. Pad0 and Pad1 stay 0 here, unlike in the motion passes.
            /// </summary>
            public unsafe void Synthesize(float phaseValue)
            {
                Params p = new Params { SrcW = srcW, SrcH = srcH, DstW = motionW, DstH = motionH, Mode = 0, Sharpness = 0, SharpenMode = 0, MaxValue = maxValue, Phase = phaseValue, BlockPx = fgBlock };
                updateSub.Invoke(ctx, cb, 0, IntPtr.Zero, (IntPtr)(&p), 0, 0);
                setViewports.Invoke(ctx, 1, new[] { new Viewport { X = 0, Y = 0, W = srcW, H = srcH, MinZ = 0, MaxZ = 1 } });
                omSet.Invoke(ctx, 1, new[] { genRtv }, IntPtr.Zero);
                psSetSrv.Invoke(ctx, 0, 4, new[] { srcSrv, prevSrv, vote2Srv, staticSrv[staticIdx] });
                Com.Fn<Com.PSSetShaderFn>(ctx, Com.PSSetShader).Invoke(ctx, psSynth, IntPtr.Zero, 0);
                ctxDraw.Invoke(ctx, 3, 0);
                psSetSrv.Invoke(ctx, 0, 4, new IntPtr[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero });
                omSet.Invoke(ctx, 0, new IntPtr[0], IntPtr.Zero);
                setViewports.Invoke(ctx, 1, fullViewport);
            }

            /// <summary>
            /// Writes the previous frame, mult-1 frames synthesized at phases k/mult, and the
            /// current frame as PNGs into the temp dw_frames folder. It then writes the four motion
            /// textures as text. The _0_prev and _9_cur names sort around the generated frames; for
            /// example, mult 3 yields gen1_of3 and gen2_of3 at phases 1/3 and 2/3. Every failure is
            /// swallowed.
            /// </summary>
            public unsafe void DumpPair(int pairNo, int mult)
            {
                try
                {
                    string dir = Path.Combine(Path.GetTempPath(), "dw_frames"); Directory.CreateDirectory(dir);
                // One staging texture in sourceFormatSeen format is reused for all three kinds of
                // frame and released in the finally below.
                Tex2DDesc sd = new Tex2DDesc { Width = (uint)srcW, Height = (uint)srcH, MipLevels = 1, ArraySize = 1, Format = sourceFormatSeen, SampleCount = 1, SampleQuality = 0, Usage = D3D11_USAGE_STAGING, BindFlags = 0, CPUAccessFlags = D3D11_CPU_ACCESS_READ, MiscFlags = 0 };
                IntPtr stg;
                if (Com.Fn<Com.CreateTexture2DFn>(dev, Com.CreateTexture2D).Invoke(dev, ref sd, IntPtr.Zero, out stg) < 0) return;
                Action<IntPtr, string> save = (tex, name) =>
                {
                    copyRes.Invoke(ctx, stg, tex);
                    Com.Mapped m;
                    // If the map fails, that image is silently skipped.
                    if (mapRes.Invoke(ctx, stg, 0, D3D11_MAP_READ, 0, out m) < 0) return;
                    try
                    {
                        using (Bitmap bmp = new Bitmap(srcW, srcH, PixelFormat.Format24bppRgb))
                        {
                            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, srcW, srcH), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                            // For half-float sources, each colour is divided by 3, clamped to
                            // 0..1, raised to 1/2.2 and scaled to 255. For example, 1.5 gives 0.5,
                            // then 0.73, then 186. px[2-c] reverses the channel order because the
                            // 24-bit bitmap stores blue first. For other formats each pixel is
                            // read as 4 bytes and its first three bytes are copied unchanged.
                            for (int y = 0; y < srcH; y++) { byte* d = (byte*)bd.Scan0 + y * (long)bd.Stride; byte* s = (byte*)m.Data + y * (long)m.RowPitch; for (int x = 0; x < srcW; x++) { if (sourceFormatSeen == DXGI_R16G16B16A16_FLOAT) { ushort* px = (ushort*)(s + x * 8); for (int c = 0; c < 3; c++) { float v = HalfToFloat(px[2 - c]) / 3f; v = v < 0 ? 0 : (v > 1 ? 1 : v); d[x * 3 + c] = (byte)(Math.Pow(v, 1.0 / 2.2) * 255); } } else { d[x * 3 + 0] = s[x * 4 + 0]; d[x * 3 + 1] = s[x * 4 + 1]; d[x * 3 + 2] = s[x * 4 + 2]; } } }
                            bmp.UnlockBits(bd);
                            bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
                        }
                    }
                    finally { unmapRes.Invoke(ctx, stg, 0); }
                };
                try
                {
                    save(prevTex, "pair" + pairNo + "_0_prev.png");
                    // With mult of 1 or less the loop does not run, and only the previous and
                    // current frames are saved.
                    for (int k = 1; k < mult; k++) { runSynth((float)k / mult); save(genTex, "pair" + pairNo + "_gen" + k + "_of" + mult + ".png"); }
                    save(srcTex, "pair" + pairNo + "_9_cur.png");
                }
                finally { Com.Release(stg); }
                {
                    // Each field pixel is written as x,y with no decimals and channels 2 and 3
                    // with two decimals, using invariant culture so the comma separators stay
                    // unambiguous. Pixels are separated by tabs and rows by CRLF.
                    Object[][] fs = new Object[][] { new Object[] { "coarse", coarseTex, coarseW, coarseH }, new Object[] { "fine", motionTex, motionW, motionH }, new Object[] { "vote", voteTex, motionW, motionH }, new Object[] { "vote2", vote2Tex, motionW, motionH } };
                    for (int q = 0; q < fs.Length; q++)
                    {
                        string nm = (string)fs[q][0]; IntPtr tex = (IntPtr)fs[q][1]; int tw = (int)fs[q][2], th = (int)fs[q][3];
                        Tex2DDesc dd = new Tex2DDesc { Width = (uint)tw, Height = (uint)th, MipLevels = 1, ArraySize = 1, Format = DXGI_R16G16B16A16_FLOAT, SampleCount = 1, SampleQuality = 0, Usage = D3D11_USAGE_STAGING, BindFlags = 0, CPUAccessFlags = D3D11_CPU_ACCESS_READ, MiscFlags = 0 };
                        IntPtr fieldStg;
                        if (Com.Fn<Com.CreateTexture2DFn>(dev, Com.CreateTexture2D).Invoke(dev, ref dd, IntPtr.Zero, out fieldStg) >= 0)
                        {
                            try
                            {
                                copyRes.Invoke(ctx, fieldStg, tex);
                                Com.Mapped om;
                                if (mapRes.Invoke(ctx, fieldStg, 0, 1 /*READ*/, 0, out om) >= 0)
                                {
                                    StringBuilder sb = new StringBuilder();
                                    for (int y = 0; y < th; y++) { ushort* r2 = (ushort*)((byte*)om.Data + y * (long)om.RowPitch); for (int x = 0; x < tw; x++) { if (x > 0) sb.Append('\t'); sb.Append(HalfToFloat(r2[x * 4]).ToString("F0", CultureInfo.InvariantCulture)).Append(',').Append(HalfToFloat(r2[x * 4 + 1]).ToString("F0", CultureInfo.InvariantCulture)).Append(',').Append(HalfToFloat(r2[x * 4 + 2]).ToString("F2", CultureInfo.InvariantCulture)).Append(',').Append(HalfToFloat(r2[x * 4 + 3]).ToString("F2", CultureInfo.InvariantCulture)); } sb.Append("\r\n"); }
                                    unmapRes.Invoke(ctx, fieldStg, 0);
                                    File.WriteAllText(Path.Combine(dir, "pair" + pairNo + "_field_" + nm + ".txt"), sb.ToString());
                                }
                            }
                            finally { Com.Release(fieldStg); }
                        }
                    }
                }
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Divides the pair interval pairDtMs into pairTotal slots, with slot i due at
            /// pairStartMs + i·pairDtMs/pairTotal. It returns true when there is nothing to do or
            /// the next slot is not yet due. For example, with start 1000, dt 33.3 and total 4,
            /// slot 2 falls due at 1016.7; at now 1020, curSlot = floor(20·4/33.3) = 2.
            /// </summary>
            public bool RenderNextSlot()
            {
                if (pairTotal == 0 || pairDone >= pairTotal) return true;
                double due = pairStartMs + pairDone * pairDtMs / pairTotal;
                double now = NowMs();
                if (now < due) return true;
                int curSlot = (int)Math.Floor((now - pairStartMs) * pairTotal / pairDtMs);
                if (curSlot > pairTotal - 1) curSlot = pairTotal - 1;
                // Jumps to the last slot, the real frame, when the remaining slots times the
                // average present cost would overrun the pair. For example, at now 1020 with
                // pairDone 1, total 4 and a cost of 5 ms, 1020 + 3·5 = 1035 > 1033.3.
                if (pairDone < pairTotal - 1 && presentCostEma > 0 && now + (pairTotal - pairDone) * presentCostEma > pairStartMs + pairDtMs)
                    curSlot = pairTotal - 1;
                // Slots passed over are counted as skipped, and due is recomputed so the lateness
                // below is measured against the slot actually shown.
                if (curSlot > pairDone)
                {
                    slotsSkipped += (curSlot - pairDone);
                    windowSlotsSkipped += (curSlot - pairDone);
                    pairDone = curSlot;
                    due = pairStartMs + pairDone * pairDtMs / pairTotal;
                }
                // Lateness is recorded only from slot 1 onward, keeping the latest 2000 values.
                if (pairDone > 0) { slotLateness.Add(now - due); if (slotLateness.Count > 2000) slotLateness.RemoveAt(0); }
                bool ok;
                // Every slot but the last shows a generated frame at phase (pairDone+1)/pairTotal,
                // so total 4 gives 0.25, 0.5 and 0.75. The last slot shows the real frame, or is
                // skipped with ok true when fgDebugGenOnly is set.
                if (pairDone < pairTotal - 1)
                {
                    runSynth((float)(pairDone + 1) / pairTotal);
                    ok = presentFrame(genSrv, lastRealCaptureMs, true);
                }
                else ok = fgDebugGenOnly || presentFrame(srcSrv, lastRealCaptureMs, false);
                // One JSON line per slot, with times formatted in invariant culture so decimal
                // points stay valid JSON.
                if (traceW != null) traceW.Write("{\"ev\":\"slot\",\"s\":" + pairDone + ",\"of\":" + pairTotal + ",\"due\":" + due.ToString("F3", CultureInfo.InvariantCulture) + ",\"presented\":" + NowMs().ToString("F3", CultureInfo.InvariantCulture) + ",\"gen\":" + (pairDone < pairTotal - 1 ? "true" : "false") + "}\r\n");
                // The slot counts as done even if presenting failed; that failure is reported only
                // through the return value.
                pairDone++;
                return ok;
            }
        }

    }
}

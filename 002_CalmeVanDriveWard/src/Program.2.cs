/*
 * Holds the shared control state for the presenter: volatile pending settings, tables that map
 * option names to integer codes, a window procedure that turns a close message into a stop flag,
 * and the PresenterSession that draws and presents frames. PresentFrame runs a scale pass, then an
 * optional sharpen pass into the back buffer and an optional overlay quad, then calls Present and
 * records latency, present gaps and scanout statistics. Each drawn frame can be bracketed by GPU
 * timestamp queries taken from an eight-slot ring; HarvestTiming later reads finished slots
 * through the readTiming delegate. RunPass is the general full-screen pass used for the other
 * shader stages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace CalmeVan.DriveWard
{
    static partial class Program
    {
        /// <summary>
        /// Lock object shared by the whole class, held around writes to standard output.
        /// </summary>
        static readonly object StdoutLock = new object();

        /// <summary>
        /// Volatile, so a value written on one thread is seen by reads on another without a lock;
        /// the pending fields start as null or -1.
        /// </summary>
        static volatile bool stopRequested = false;
        static volatile string pendingMode = null;
        static volatile string pendingSharpen = null;
        static volatile string pendingFg = null;
        static volatile float pendingSharpness = -1f;
        static volatile float pendingHighlight = -1f;
        static volatile int pendingVsync = -1;
        static volatile int pendingOverlay = -1;
        static volatile int pendingClip = -1;

        /// <summary>
        /// Maps foreground option names to integer codes; "adaptive" gets -1, a code outside the 0,
        /// 2, 3 and 4 used by the other names.
        /// </summary>
        static readonly Dictionary<string, int> FgModes = new Dictionary<string, int>
        {
            { "off", 0 }, { "x2", 2 }, { "x3", 3 }, { "x4", 4 }, { "adaptive", -1 }
        };
        /// <summary>
        /// Maps scaling mode names to the integer code stored in the session's mode field, which
        /// PresentFrame writes into Params.Mode.
        /// </summary>
        static readonly Dictionary<string, int> Modes = new Dictionary<string, int>
        {
            { "bilinear", 0 }, { "bicubic", 1 }, { "edge", 2 }, { "integer", 3 },
            { "pixel", 4 }, { "fsr1", 5 }, { "sharp_bilinear", 6 }
        };
        /// <summary>
        /// Maps sharpener names to codes; PresentFrame runs the sharpen pass only when sharpenMode
        /// is not 0.
        /// </summary>
        static readonly Dictionary<string, int> Sharpeners = new Dictionary<string, int>
        {
            { "none", 0 }, { "rcas", 1 }, { "cas", 2 }
        };

        /// <summary>
        /// Returns 0 for an empty list instead of dividing by zero; for {2, 4} the sum 6 over 2
        /// gives 3.
        /// </summary>
        static double Mean(List<double> v) { if (v.Count == 0) return 0.0; double s = 0; foreach (double x in v) s += x; return s / v.Count; }

        // WM_CLOSE asks the render loop to stop; everything else goes to the default procedure.
        static IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Returning zero without calling the default procedure keeps the window from being
            // destroyed here, so shutdown is left to whatever reads stopRequested.
            if (msg == 0x0010) { stopRequested = true; return IntPtr.Zero; }
            return Win.DefWindowProcW(hwnd, msg, wParam, lParam);
        }

        static volatile bool stdinControlled = false;
        /// <summary>
        /// Interface identifier of IDXGIFactory1 in its COM GUID form.
        /// </summary>
        static readonly Guid IID_IDXGIFactory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");

        sealed partial class PresenterSession
        {
            public int mode;
            public int sharpenMode;
            public float sharpness;
            public float highlight;
            public int vsync;
            public int fgBlock;
            public bool fgDebugGenOnly;
            public bool fgDebugDump;
            public StreamWriter traceW;
            public bool overlayOn;
            public int outW;
            public int outH;
            public IntPtr dev;
            public IntPtr ctx;
            public int hr;
            public float maxValue;
            public IntPtr swap;
            public bool tearing;
            public IntPtr waitable;
            public IntPtr backRtv;
            public IntPtr midRtv;
            public IntPtr midSrv;
            public IntPtr psMotionFine;
            public IntPtr psPrior;
            public IntPtr psMotionAlt;
            public IntPtr psMotionVote;
            public IntPtr psQuarter;
            public IntPtr psStatic;
            public IntPtr psLuma;
            public IntPtr vs;
            public IntPtr psScale;
            public IntPtr psSharp;
            public IntPtr psMotion;
            public IntPtr psSynth;
            public IntPtr vsOverlay;
            public IntPtr psOverlay;
            public IntPtr overlayTex;
            public IntPtr overlaySrv;
            public IntPtr blendState;
            public Bitmap overlayBitmap;
            public Font overlayFont;
            public IntPtr cb;
            public IntPtr srcTex;
            public IntPtr srcSrv;
            public int srcW;
            public int srcH;
            public IntPtr prevTex;
            public IntPtr prevSrv;
            public IntPtr genTex;
            public IntPtr genRtv;
            public IntPtr genSrv;
            public IntPtr motionTex;
            public IntPtr motionRtv;
            public IntPtr motionSrv;
            public IntPtr voteTex;
            public IntPtr voteRtv;
            public IntPtr voteSrv;
            public IntPtr vote2Tex;
            public IntPtr vote2Rtv;
            public IntPtr vote2Srv;
            public IntPtr[] staticRtv;
            public IntPtr[] staticSrv;
            public int staticIdx;
            public IntPtr[] priorRtv;
            public IntPtr[] priorSrv;
            public int priorIdx;
            public int motionW;
            public int motionH;
            public IntPtr qPrevRtv;
            public IntPtr qPrevSrv;
            public IntPtr qCurRtv;
            public IntPtr qCurSrv;
            public IntPtr coarseTex;
            public IntPtr coarseRtv;
            public IntPtr coarseSrv;
            public IntPtr coarseAltRtv;
            public IntPtr coarseAltSrv;
            public IntPtr lumaPrevRtv;
            public IntPtr lumaPrevSrv;
            public IntPtr lumaCurRtv;
            public IntPtr lumaCurSrv;
            public int qW;
            public int qH;
            public int coarseW;
            public int coarseH;
            public uint sourceFormatSeen;
            public long presented;
            public double lastPresentAt;
            public List<double> latency;
            public List<double> presentGaps;
            public long windowPresented;
            public Com.MapFn mapRes;
            public Com.UnmapFn unmapRes;
            public Com.RSSetViewportsFn setViewports;
            public Viewport[] fullViewport;
            public Com.DrawFn ctxDraw;
            public Com.PresentFn present;
            public Com.CopyResourceFn copyRes;
            public Com.UpdateSubresourceFn updateSub;
            public Com.PSSetShaderResourcesFn psSetSrv;
            public Com.OMSetRenderTargetsFn omSet;
            public string status;
            public string reason;
            public Com.GetDeviceRemovedReasonFn getRemoved;
            public int cw;
            public int ch;
            public int pairTotal;
            public int pairDone;
            public double pairStartMs;
            public double pairDtMs;
            public double lastRealCaptureMs;
            public long generated;
            public long windowGenerated;
            public long fgPairs;
            public List<double> slotLateness;
            public long slotsSkipped;
            public long windowSlotsSkipped;
            public double presentCostEma;
            /// <summary>
            /// Eight-slot rings of disjoint, start and end timestamp queries for frame draws; the m
            /// arrays are a second ring of the same size for motion work.
            /// </summary>
            public IntPtr[] qDisj;
            public IntPtr[] qT0;
            public IntPtr[] qT1;
            public IntPtr[] mDisj;
            public IntPtr[] mT0;
            public IntPtr[] mT1;
            /// <summary>
            /// qPending marks a frame slot whose results are not read yet, and qGen records whether
            /// that slot timed a generated frame.
            /// </summary>
            public bool[] qPending;
            public bool[] qGen;
            public bool[] mPending;
            /// <summary>
            /// Next frame query slot to use; PresentFrame advances it modulo 8.
            /// </summary>
            public int qHead;
            public int mHead;
            public bool gpuTimingOk;
            public Com.BeginQueryFn qBegin;
            public Com.EndQueryFn qEnd;
            public Com.GetDataFn qGetData;
            public List<double> gpuMsReal;
            public List<double> gpuMsGen;
            public List<double> gpuMsMotion;
            public long gpuTimingDisjoint;
            public long qdNotReady;
            public long qdErrors;
            public int qdLastHr;
            public int qdLastErr;
            /// <summary>
            /// Byte size passed when reading the disjoint query; ReadTiming lowers it from 16 to 12
            /// if the 16-byte read fails.
            /// </summary>
            public int qdDisjointSize;
            public Func<IntPtr, IntPtr, IntPtr, double> readTiming;
            public Action harvestTiming;
            public IntPtr[] fieldStaging;
            public int fieldIndex;
            public int fieldPrimed;
            public int fieldW;
            public int fieldH;
            public List<double> activeFractions;
            public List<double> riskyFractions;
            public double windowRiskyMax;
            public double windowActiveMax;
            public long fieldSamples;
            /// <summary>
            /// Present times and counts kept in 256-entry rings indexed by present count modulo
            /// 256, matched later against frame statistics.
            /// </summary>
            public double[] presentTimes;
            public uint[] presentIds;
            public uint lastStatsPresentCount;
            public List<double> scanoutLatency;
            public long frameStatsDisjoint;
            public long frameStatsErrors;
            public long frameStatsSamples;
            public bool frameStatsOk;
            public Com.GetLastPresentCountFn getLastPresentCount;
            public Com.GetFrameStatisticsFn getFrameStats;
            public Func<IntPtr, double, bool, bool> presentFrame;
            public Action<IntPtr, IntPtr, int, int, IntPtr, IntPtr, int, int, IntPtr, int, int> runPass;
            public Action<float> runSynth;
            /// <summary>
            /// Command-line arguments, read on each overlay draw to check the overlay-debug option.
            /// </summary>
            public string[] args;

            // Draws the overlay text on the CPU bitmap and uploads it into the overlay texture.
            public void RenderOverlay(string text)
            {
                using (Graphics g = Graphics.FromImage(overlayBitmap))
                {
                    // Alpha 150 over black gives a partly transparent dark background under the
                    // white text.
                    g.Clear(Color.FromArgb(150, 0, 0, 0));
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(text, overlayFont, Brushes.White, 8f, 6f);
                }
                // The 1100x64 area matches the OvW and OvH quad size PresentFrame uses for the
                // overlay; LockBits throws if the rectangle exceeds the bitmap.
                Rectangle rect = new Rectangle(0, 0, 1100, 64);
                BitmapData data = overlayBitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Slot 48 of the context is UpdateSubresource; a null box uploads the whole
                    // subresource, with the bitmap stride as the row pitch.
                    Com.Fn<Com.UpdateSubresourceFn>(ctx, 48).Invoke(ctx, overlayTex, 0u, IntPtr.Zero, data.Scan0, (uint)data.Stride, 0u);
                }
                finally
                {
                    // Unlocking in finally keeps the bitmap from staying locked if the upload
                    // throws.
                    overlayBitmap.UnlockBits(data);
                }
            }

            // Returns the GPU time in ms, -1 when the queries are not ready yet, -2 on error or disjoint.
            public unsafe double ReadTiming(IntPtr disjointQuery, IntPtr startQuery, IntPtr endQuery)
            {
                DisjointData dj = default(DisjointData);
                ulong t0 = 0ul;
                ulong t1 = 0ul;
                // Flag 1 is D3D11_ASYNC_GETDATA_DONOTFLUSH, so polling does not force queued GPU
                // work to start.
                int hrD = qGetData.Invoke(ctx, disjointQuery, (IntPtr)(&dj), (uint)qdDisjointSize, 1u);
                // If the 16-byte read fails, retries once with 12 bytes and keeps that size so
                // later calls go straight to 12.
                if (hrD < 0 && qdDisjointSize == 16)
                {
                    qdDisjointSize = 12;
                    hrD = qGetData.Invoke(ctx, disjointQuery, (IntPtr)(&dj), 12u, 1u);
                }
                qdLastHr = hrD;
                // S_FALSE (1) means the result is not available yet; the caller keeps the slot
                // pending.
                if (hrD == 1) { qdNotReady++; return -1.0; }
                if (hrD < 0) { qdErrors++; qdLastErr = hrD; return -2.0; }
                int hr0 = qGetData.Invoke(ctx, startQuery, (IntPtr)(&t0), 8u, 1u);
                int hr1 = qGetData.Invoke(ctx, endQuery, (IntPtr)(&t1), 8u, 1u);
                if (hr0 == 1 || hr1 == 1) { qdNotReady++; return -1.0; }
                if (hr0 < 0 || hr1 < 0) { qdErrors++; qdLastErr = hr0 < 0 ? hr0 : hr1; return -2.0; }
                // A disjoint interval, zero frequency or end before start gives -2 without
                // counting as an error.
                if (dj.Disjoint != 0 || dj.Frequency == 0ul || t1 < t0) return -2.0;
                // With t0 = 1000, t1 = 51000 and a 10,000,000 Hz frequency, 50000 ticks times 1000
                // over the frequency gives 5 ms.
                return (t1 - t0) * 1000.0 / dj.Frequency;
            }

            /// <summary>
            /// Polls each pending slot in both rings: -1 leaves it pending for the next call, any
            /// other value frees it, valid times go to the real, generated or motion lists, and -2
            /// is counted in gpuTimingDisjoint.
            /// </summary>
            public void HarvestTiming()
            {
                // With timing off, no slot is touched.
                if (!gpuTimingOk) return;
                for (int i = 0; i < 8; i++)
                {
                    if (qPending[i])
                    {
                        double ms = readTiming(qDisj[i], qT0[i], qT1[i]);
                        if (ms == -1.0) continue;
                        qPending[i] = false;
                        if (ms >= 0.0)
                        {
                            List<double> target = qGen[i] ? gpuMsGen : gpuMsReal;
                            target.Add(ms);
                            // Caps each list at 1000 samples by dropping the oldest.
                            if (target.Count > 1000) target.RemoveAt(0);
                        }
                        else gpuTimingDisjoint++;
                    }
                    if (mPending[i])
                    {
                        double ms = readTiming(mDisj[i], mT0[i], mT1[i]);
                        if (ms != -1.0)
                        {
                            mPending[i] = false;
                            if (ms >= 0.0)
                            {
                                gpuMsMotion.Add(ms);
                                if (gpuMsMotion.Count > 1000) gpuMsMotion.RemoveAt(0);
                            }
                            else gpuTimingDisjoint++;
                        }
                    }
                }
            }

            /// <summary>
            /// Draws inputSrv to the back buffer and presents it; returns false with status and
            /// reason set when Present fails, otherwise updates the counters and statistics and
            /// returns true.
            /// </summary>
            public unsafe bool PresentFrame(IntPtr inputSrv, double captureStampMs, bool isGenerated)
            {
                double startMs = Program.NowMs();
                // Waits up to 1000 ms when a waitable handle exists; the wait result is not
                // checked, so the frame proceeds after a timeout too.
                if (waitable != IntPtr.Zero) Win.WaitForSingleObject(waitable, 1000u);
                // Harvesting first frees slots whose results have arrived before the head slot is
                // checked.
                harvestTiming();
                int slot = -1;
                // If the head slot is still pending, this frame gets no timing rather than
                // overwriting unread queries.
                if (gpuTimingOk && !qPending[qHead])
                {
                    slot = qHead;
                    // Timestamp queries use only End, which marks a point in time; the disjoint
                    // query spans Begin to End.
                    qBegin(ctx, qDisj[slot]);
                    qEnd(ctx, qT0[slot]);
                }
                Params p = new Params { SrcW = cw, SrcH = ch, DstW = outW, DstH = outH, Mode = mode, Sharpness = sharpness,
                    SharpenMode = sharpenMode, MaxValue = maxValue, Phase = 0f, BlockPx = fgBlock, Highlight = highlight };
                updateSub(ctx, cb, 0u, IntPtr.Zero, (IntPtr)(&p), 0u, 0u);
                bool sharpen = sharpenMode != 0;
                // When sharpening, the scale pass writes the intermediate target, which the
                // sharpen pass reads through midSrv into the back buffer.
                IntPtr target = sharpen ? midRtv : backRtv;
                omSet(ctx, 1u, new IntPtr[] { target }, IntPtr.Zero);
                psSetSrv(ctx, 0u, 1u, new IntPtr[] { inputSrv });
                // Slot 9 of the context is PSSetShader.
                Com.Fn<Com.PSSetShaderFn>(ctx, 9).Invoke(ctx, psScale, IntPtr.Zero, 0u);
                ctxDraw(ctx, 3u, 0u);
                if (sharpen)
                {
                    // Input slot 0 is cleared first, and binding backRtv releases midRtv before
                    // midSrv is bound as input; Direct3D 11 forbids binding a resource as target
                    // and input at once.
                    psSetSrv(ctx, 0u, 1u, new IntPtr[] { IntPtr.Zero });
                    omSet(ctx, 1u, new IntPtr[] { backRtv }, IntPtr.Zero);
                    psSetSrv(ctx, 0u, 1u, new IntPtr[] { midSrv });
                    Com.Fn<Com.PSSetShaderFn>(ctx, 9).Invoke(ctx, psSharp, IntPtr.Zero, 0u);
                    ctxDraw(ctx, 3u, 0u);
                }
                // Clearing input slot 0 lets this texture be bound as a render target later.
                psSetSrv(ctx, 0u, 1u, new IntPtr[] { IntPtr.Zero });
                if (overlayOn)
                {
                    // Same values as the main pass plus the overlay rectangle at (16, 16), 1100 by
                    // 64; Highlight is omitted and so is 0.
                    Params op = new Params { SrcW = cw, SrcH = ch, DstW = outW, DstH = outH, Mode = mode, Sharpness = sharpness,
                        SharpenMode = sharpenMode, MaxValue = maxValue, Phase = 0f, BlockPx = fgBlock,
                        OvX = 16f, OvY = 16f, OvW = 1100f, OvH = 64f };
                    updateSub(ctx, cb, 0u, IntPtr.Zero, (IntPtr)(&op), 0u, 0u);
                    omSet(ctx, 1u, new IntPtr[] { backRtv }, IntPtr.Zero);
                    // Slot 35 is OMSetBlendState; the blend factor is zero and the all-ones mask
                    // enables every sample.
                    Com.Fn<Com.OMSetBlendStateFn>(ctx, 35).Invoke(ctx, blendState, new float[4], uint.MaxValue);
                    // overlay-debug set to "full" draws three vertices with the main vertex shader
                    // instead of six with the overlay vertex shader.
                    bool fullDebug = Program.Arg(args, "overlay-debug", "") == "full";
                    Com.Fn<Com.VSSetShaderFn>(ctx, 11).Invoke(ctx, fullDebug ? vs : vsOverlay, IntPtr.Zero, 0u);
                    psSetSrv(ctx, 0u, 1u, new IntPtr[] { overlaySrv });
                    Com.Fn<Com.PSSetShaderFn>(ctx, 9).Invoke(ctx, psOverlay, IntPtr.Zero, 0u);
                    ctxDraw(ctx, (uint)(fullDebug ? 3 : 6), 0u);
                    // Restores the default blend state and the main vertex shader for the next
                    // frame.
                    Com.Fn<Com.OMSetBlendStateFn>(ctx, 35).Invoke(ctx, IntPtr.Zero, new float[4], uint.MaxValue);
                    Com.Fn<Com.VSSetShaderFn>(ctx, 11).Invoke(ctx, vs, IntPtr.Zero, 0u);
                    psSetSrv(ctx, 0u, 1u, new IntPtr[] { IntPtr.Zero });
                }
                // Unbinding render targets lets the back buffer be presented and textures be
                // reused as inputs.
                omSet(ctx, 0u, new IntPtr[0], IntPtr.Zero);
                if (slot >= 0)
                {
                    // Closes the timing bracket, marks the slot pending with its real or generated
                    // kind, and advances the head; with eight slots, head 7 wraps to 0.
                    qEnd(ctx, qT1[slot]);
                    qEnd(ctx, qDisj[slot]);
                    qPending[slot] = true;
                    qGen[slot] = isGenerated;
                    qHead = (qHead + 1) % 8;
                }
                // DXGI_PRESENT_ALLOW_TEARING only when vsync is off and tearing is allowed.
                hr = present(swap, (uint)vsync, (uint)(vsync == 0 && tearing ? 0x200 : 0));
                double now = Program.NowMs();
                if (hr < 0)
                {
                    status = "FAIL";
                    // The reason holds the Present result and the device removed reason, both as
                    // unsigned numbers.
                    reason = "Present " + (uint)hr + " removed=" + (uint)getRemoved(dev);
                    return false;
                }
                presented++;
                windowPresented++;
                if (frameStatsOk)
                {
                    uint count;
                    // Stores the present time in ring entry count % 256 together with the count
                    // itself, so a later lookup can tell whether the entry was overwritten.
                    if (getLastPresentCount(swap, out count) >= 0)
                    {
                        presentTimes[count % 256u] = now;
                        presentIds[count % 256u] = count;
                    }
                    // Frame statistics are read on every fourth present only.
                    if (presented % 4 == 0)
                    {
                        FrameStats stats;
                        int statsHr = getFrameStats(swap, out stats);
                        if (statsHr >= 0)
                        {
                            // Uses a statistics sample only when it names a new present, its ring
                            // entry still holds that count, and a sync time is present.
                            if (stats.PresentCount != lastStatsPresentCount
                                && presentIds[stats.PresentCount % 256u] == stats.PresentCount && stats.SyncQPCTime > 0)
                            {
                                // With SyncQPCTime 30,000,000 and qpf 10,000,000 the sync time is
                                // 3000 ms; a recorded present time of 2990 gives 10 ms.
                                double scanMs = stats.SyncQPCTime * 1000.0 / Program.qpf - presentTimes[stats.PresentCount % 256u];
                                // Keeps samples from -2 up to 1000 ms and drops the rest, while
                                // still marking the count as seen.
                                if (scanMs > -2.0 && scanMs < 1000.0)
                                {
                                    scanoutLatency.Add(scanMs);
                                    frameStatsSamples++;
                                    if (scanoutLatency.Count > 1000) scanoutLatency.RemoveAt(0);
                                }
                                lastStatsPresentCount = stats.PresentCount;
                            }
                        }
                        else if (statsHr == unchecked((int)0x887A000B))   // DXGI_ERROR_FRAME_STATISTICS_DISJOINT
                        {
                            frameStatsDisjoint++;
                        }
                        else
                        {
                            frameStatsErrors++;
                            // After more than 50 failed statistics reads, statistics stop being
                            // read for this session.
                            if (frameStatsErrors > 50) frameStatsOk = false;
                        }
                    }
                }
                if (isGenerated)
                {
                    generated++;
                    windowGenerated++;
                }
                else
                {
                    // Latency runs from the capture stamp to the end of Present and is recorded
                    // for real frames only.
                    latency.Add(now - captureStampMs);
                    if (latency.Count > 2000) latency.RemoveAt(0);
                }
                // The first present records no gap because lastPresentAt is still 0.
                if (lastPresentAt > 0.0) presentGaps.Add(now - lastPresentAt);
                lastPresentAt = now;
                if (presentGaps.Count > 2000) presentGaps.RemoveAt(0);
                double cost = now - startMs;
                // The first sample seeds the average; after that, a previous 4 ms and a new 6 ms
                // give 4 * 0.9 + 6 * 0.1 = 4.2 ms.
                presentCostEma = presentCostEma <= 0.0 ? cost : presentCostEma * 0.9 + cost * 0.1;
                return true;
            }

            // Runs one full-screen pixel-shader pass with up to three inputs into the given target.
            public unsafe void RunPass(IntPtr ps, IntPtr rtv, int dstW, int dstH, IntPtr in0, IntPtr in1, int srcWp, int srcHp,
                IntPtr in2, int cW, int cH)
            {
                // Mode and sharpening are zeroed for generic passes; Pad0 and Pad1 carry the cW
                // and cH values.
                Params p = new Params { SrcW = srcWp, SrcH = srcHp, DstW = dstW, DstH = dstH, Mode = 0, Sharpness = 0f,
                    SharpenMode = 0, MaxValue = maxValue, Phase = 0f, BlockPx = fgBlock, Pad0 = cW, Pad1 = cH };
                updateSub(ctx, cb, 0u, IntPtr.Zero, (IntPtr)(&p), 0u, 0u);
                // The viewport is sized to the destination so smaller targets are covered exactly;
                // it stays set after return, so a later full-size draw needs its own viewport.
                setViewports(ctx, 1u, new Viewport[] { new Viewport { X = 0f, Y = 0f, W = dstW, H = dstH, MinZ = 0f, MaxZ = 1f } });
                omSet(ctx, 1u, new IntPtr[] { rtv }, IntPtr.Zero);
                psSetSrv(ctx, 0u, 3u, new IntPtr[] { in0, in1, in2 });
                Com.Fn<Com.PSSetShaderFn>(ctx, 9).Invoke(ctx, ps, IntPtr.Zero, 0u);
                ctxDraw(ctx, 3u, 0u);
                // Unbinding all three inputs and the target lets these textures swap roles in the
                // next pass.
                psSetSrv(ctx, 0u, 3u, new IntPtr[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero });
                omSet(ctx, 0u, new IntPtr[0], IntPtr.Zero);
            }
        }
    }
}

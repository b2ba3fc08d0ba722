using System;
using System.Collections.Generic;
using System.IO;

namespace CalmeVan.DriveWard
{
    static partial class Program
    {
        static double Mean(List<double> v)
        {
            if (v.Count == 0) return 0;
            double sum = 0;
            foreach (double x in v) sum += x;
            return sum / v.Count;
        }

        static readonly object StdoutLock = new object();
        static volatile bool stopRequested = false;
        static volatile string pendingMode = null;
        static volatile string pendingSharpen = null;
        static volatile string pendingFg = null;
        static volatile float pendingSharpness = -1f;
        static volatile float pendingHighlight = -1f;
        static volatile int pendingVsync = -1;
        static volatile int pendingOverlay = -1;
        static volatile int pendingClip = -1;
        static readonly Dictionary<string, int> FgModes = new Dictionary<string, int>
        {
            { "off", 0 }, { "x2", 2 }, { "x3", 3 }, { "x4", 4 }, { "adaptive", -1 }
        };
        static readonly Dictionary<string, int> Modes = new Dictionary<string, int>
        {
            { "bilinear", 0 }, { "bicubic", 1 }, { "edge", 2 }, { "integer", 3 }, { "pixel", 4 }, { "fsr1", 5 }, { "sharp_bilinear", 6 }
        };
        static readonly Dictionary<string, int> Sharpeners = new Dictionary<string, int>
        {
            { "none", 0 }, { "rcas", 1 }, { "cas", 2 }
        };
        static volatile bool stdinControlled = false;

        /// <summary>Mutable session state shared between the startup body and the loop callbacks.</summary>
        sealed partial class PresenterSession
        {
            public int mode, sharpenMode, vsync, fgBlock, outW, outH, hr;
            public float sharpness, highlight, maxValue;
            public bool fgDebugGenOnly, fgDebugDump, tearing, overlayOn;
            public StreamWriter traceW;
            public IntPtr dev, ctx, swap;
            public IntPtr waitable, backRtv, midRtv, midSrv;
            // motion-analysis pipeline objects (0 when absent)
            public IntPtr psMotionFine, psMotionVote, psQuarter, psStatic;
            public IntPtr psLuma;
            public IntPtr vs, psScale, psSharp, psMotion, psSynth, vsOverlay, psOverlay, overlayTex, overlaySrv, blendState;
            public System.Drawing.Bitmap overlayBitmap;
            public System.Drawing.Font overlayFont;
            public IntPtr cb, srcTex, srcSrv;
            public int srcW, srcH;
            public IntPtr prevTex, prevSrv, genTex, genRtv, genSrv;
            public IntPtr motionTex, motionRtv, motionSrv;
            public IntPtr voteTex, voteRtv, voteSrv;
            // second voting pass over the first pass's result
            public IntPtr vote2Tex, vote2Rtv, vote2Srv;
            public IntPtr[] staticRtv;
            public IntPtr[] staticSrv;
            public int staticIdx;
            public int motionW, motionH;
            public IntPtr qPrevRtv, qPrevSrv, qCurRtv, qCurSrv, coarseTex, coarseRtv, coarseSrv;
            public IntPtr lumaPrevRtv, lumaPrevSrv, lumaCurRtv, lumaCurSrv;
            public int qW, qH, coarseW, coarseH;
            public uint sourceFormatSeen;
            public long presented;
            public double lastPresentAt;
            public List<double> latency;
            public List<double> presentGaps;
            public long windowPresented;
            // hot-path COM wrappers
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
            // --- GPU timing queries ---
            public IntPtr[] qDisj, qT0, qT1, mDisj, mT0, mT1;
            public bool[] qPending, qGen, mPending;
            public int qHead, mHead;
            public bool gpuTimingOk;
            public Com.BeginQueryFn qBegin;
            public Com.EndQueryFn qEnd;
            public Com.GetDataFn qGetData;
            public List<double> gpuMsReal, gpuMsGen, gpuMsMotion;
            public long gpuTimingDisjoint, qdNotReady, qdErrors;
            public int qdLastHr, qdLastErr, qdDisjointSize;
            public Func<IntPtr, IntPtr, IntPtr, double> readTiming;
            public Action harvestTiming;
            public IntPtr[] fieldStaging;
            public int fieldIndex, fieldPrimed, fieldW, fieldH;
            public List<double> activeFractions, riskyFractions;
            public double windowRiskyMax, windowActiveMax;
            public long fieldSamples;
            public double[] presentTimes;
            public uint[] presentIds;
            public uint lastStatsPresentCount;
            public List<double> scanoutLatency;
            public long frameStatsDisjoint, frameStatsErrors, frameStatsSamples;
            public bool frameStatsOk;
            public Com.GetLastPresentCountFn getLastPresentCount;
            public Com.GetFrameStatisticsFn getFrameStats;
            public long generated, windowGenerated, fgPairs;
            public List<double> slotLateness;
            public long slotsSkipped, windowSlotsSkipped;
            public int cw, ch, pairTotal, pairDone;
            public double pairStartMs, pairDtMs, lastRealCaptureMs, presentCostEma;
            public Func<IntPtr, double, bool, bool> presentFrame;
            public Action<IntPtr, IntPtr, int, int, IntPtr, IntPtr, int, int, IntPtr, int, int> runPass;
            public Action<float> runSynth;
            public string[] args;

            public void DrawOverlay(string text)
            {
                using (var g = System.Drawing.Graphics.FromImage(overlayBitmap))
                {
                    g.Clear(System.Drawing.Color.FromArgb(150, 0, 0, 0));
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(text, overlayFont, System.Drawing.Brushes.White, 8f, 6f);
                }
                var locked = overlayBitmap.LockBits(new System.Drawing.Rectangle(0, 0, 1100, 64),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    Com.Fn<Com.UpdateSubresourceFn>(ctx, 48)(
                        ctx, overlayTex, 0, IntPtr.Zero, locked.Scan0, (uint)locked.Stride, 0);
                }
                finally { overlayBitmap.UnlockBits(locked); }
            }

            // one GPU timing query per field in flight, read a couple of frames later
            public unsafe double ReadTiming(IntPtr dq, IntPtr t0q, IntPtr t1q)
            {
                DisjointData disjoint;
                ulong t0 = 0, t1 = 0;
                int hrA = qGetData(ctx, dq, (IntPtr)(&disjoint), (uint)qdDisjointSize, 1u);
                // Some runtimes reject the 16-byte disjoint struct size; on the first failure the
                // size drops to 12 and the call is retried, and the smaller size is kept for all
                // later reads.
                if (hrA < 0 && qdDisjointSize == 16) { qdDisjointSize = 12; hrA = qGetData(ctx, dq, (IntPtr)(&disjoint), 12, 1u); }
                qdLastHr = hrA;
                // GetData returns S_FALSE (1) while the GPU has not finished the query, so -1
                // means "try again later" and -2 means the sample is lost.
                if (hrA == 1) { qdNotReady++; return -1; }
                if (hrA < 0) { qdErrors++; qdLastErr = hrA; return -2; }
                int h0 = qGetData(ctx, t0q, (IntPtr)(&t0), 8, 1u);
                int h1 = qGetData(ctx, t1q, (IntPtr)(&t1), 8, 1u);
                if (h0 == 1 || h1 == 1) { qdNotReady++; return -1; }
                if (h0 < 0 || h1 < 0) { qdErrors++; qdLastErr = h0 < 0 ? h0 : h1; return -2; }
                // A disjoint interval or a zero frequency makes the timestamps meaningless. t1 <
                // t0 is rejected so the unsigned subtraction cannot wrap.
                if (disjoint.Disjoint != 0 || disjoint.Frequency == 0 || t1 < t0) return -2;
                // Example: ticks t1 - t0 = 2,500,000 at a frequency of 1,000,000,000 Hz gives 2.5
                // ms.
                return (t1 - t0) * 1000.0 / disjoint.Frequency;
            }

            /// <summary>
            /// Walks all eight query slots of both rings. A slot stays pending until its result is
            /// ready, so a slow GPU keeps its slot reserved rather than being overwritten.
            /// </summary>
            public void HarvestTiming()
            {
                if (!gpuTimingOk) return;
                for (int k = 0; k < 8; k++)
                {
                    if (qPending[k])
                    {
                        double ms = readTiming(qDisj[k], qT0[k], qT1[k]);
                        // Not ready yet: the slot stays pending and is read again on a later
                        // present.
                        if (ms == -1) continue;
                        qPending[k] = false;
                        if (ms >= 0)
                        {
                            var list = qGen[k] ? gpuMsGen : gpuMsReal;
                            list.Add(ms);
                            // Each list keeps only the newest 1000 samples.
                            if (list.Count > 1000) list.RemoveAt(0);
                        }
                        else gpuTimingDisjoint++;
                    }
                    if (mPending[k])
                    {
                        double ms = readTiming(mDisj[k], mT0[k], mT1[k]);
                        if (ms != -1)
                        {
                            mPending[k] = false;
                            if (ms >= 0)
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
            /// Draws one frame to the back buffer, presents it and updates the statistics. Returns
            /// false only when Present fails, after setting status and reason.
            /// </summary>
            public unsafe bool PresentFrame(IntPtr inputSrv, double captureStampMs, bool isGenerated)
            {
                double stamp0 = NowMs();
                // The waitable swap-chain handle limits queued frames. The 1000 ms timeout keeps a
                // stalled swap chain from blocking forever.
                if (waitable != IntPtr.Zero) { Win.WaitForSingleObject(waitable, 1000); }
                harvestTiming();
                int slot = -1;
                // When the next slot is still pending, this frame goes untimed instead of
                // overwriting an unread query.
                if (gpuTimingOk && !qPending[qHead])
                {
                    slot = qHead;
                    qBegin(ctx, qDisj[slot]);
                    qEnd(ctx, qT0[slot]);
                }
                // pass 1: scale -> mid when a sharpening pass follows, else straight to back
                var outParams = new Params
                {
                    SrcW = cw, SrcH = ch, DstW = outW, DstH = outH, Mode = mode,
                    Sharpness = sharpness, SharpenMode = sharpenMode, MaxValue = maxValue,
                    Phase = 0, BlockPx = fgBlock, Highlight = highlight
                };
                updateSub(ctx, cb, 0, IntPtr.Zero, (IntPtr)(&outParams), 0, 0);
                // The sharpen pass reads midSrv, so with sharpening the scaler renders to mid.
                // Without it, the scaler writes straight to the back buffer.
                bool twoPass = sharpenMode != 0;
                IntPtr target = twoPass ? midRtv : backRtv;
                var rtv1 = new IntPtr[] { target };
                omSet(ctx, 1, rtv1, IntPtr.Zero);
                var srv1 = new IntPtr[] { inputSrv };
                psSetSrv(ctx, 0, 1, srv1);
                Com.Fn<Com.PSSetShaderFn>(ctx, 9)(ctx, psScale, IntPtr.Zero, 0);
                ctxDraw(ctx, 3, 0);
                if (twoPass)
                {
                    // pass 2: sharpen(mid) -> back
                    var nullSrv = new IntPtr[] { IntPtr.Zero };
                    psSetSrv(ctx, 0, 1, nullSrv);
                    var rtv2 = new IntPtr[] { backRtv };
                    omSet(ctx, 1, rtv2, IntPtr.Zero);
                    var srv2 = new IntPtr[] { midSrv };
                    psSetSrv(ctx, 0, 1, srv2);
                    Com.Fn<Com.PSSetShaderFn>(ctx, 9)(ctx, psSharp, IntPtr.Zero, 0);
                    ctxDraw(ctx, 3, 0);
                }
                // Clears slot 0 so the last input texture is not still bound when it is next used
                // as a render target.
                var nullSrvB = new IntPtr[] { IntPtr.Zero };
                psSetSrv(ctx, 0, 1, nullSrvB);

                if (overlayOn)
                {
                    var ovParams = new Params
                    {
                        SrcW = cw, SrcH = ch, DstW = outW, DstH = outH, Mode = mode,
                        Sharpness = sharpness, SharpenMode = sharpenMode, MaxValue = maxValue,
                        Phase = 0, BlockPx = fgBlock,
                        OvX = 16f, OvY = 16f, OvW = 1100f, OvH = 64f
                    };
                    updateSub(ctx, cb, 0, IntPtr.Zero, (IntPtr)(&ovParams), 0, 0);
                    var rtvOv = new IntPtr[] { backRtv };
                    omSet(ctx, 1, rtvOv, IntPtr.Zero);
                    Com.OMSetBlendStateFn omBlend = Com.Fn<Com.OMSetBlendStateFn>(ctx, 35);
                    // The overlay is alpha-blended over the finished image. It must be drawn after
                    // scaling and sharpening, or those passes would overwrite it.
                    omBlend(ctx, blendState, new[] { 0f, 0f, 0f, 0f }, uint.MaxValue);
                    bool overlayDebugFull = Arg(args, "overlay-debug", "") == "full";
                    Com.Fn<Com.VSSetShaderFn>(ctx, 11)(ctx, overlayDebugFull ? vs : vsOverlay, IntPtr.Zero, 0);
                    var srvOv = new IntPtr[] { overlaySrv };
                    psSetSrv(ctx, 0, 1, srvOv);
                    Com.Fn<Com.PSSetShaderFn>(ctx, 9)(ctx, psOverlay, IntPtr.Zero, 0);
                    // The overlay vertex shader draws a six-vertex quad in the overlay rectangle.
                    // The "full" debug mode uses the full-screen triangle instead.
                    ctxDraw(ctx, overlayDebugFull ? 3u : 6u, 0);
                    // restore the default blend state and the full-screen vertex shader for later passes
                    Com.Fn<Com.OMSetBlendStateFn>(ctx, 35)(ctx, IntPtr.Zero, new[] { 0f, 0f, 0f, 0f }, uint.MaxValue);
                    Com.Fn<Com.VSSetShaderFn>(ctx, 11)(ctx, vs, IntPtr.Zero, 0);
                    psSetSrv(ctx, 0, 1, nullSrvB);
                }
                // Unbinding the render targets before Present releases the back buffer from the
                // pipeline.
                omSet(ctx, 0, new IntPtr[0], IntPtr.Zero);
                if (slot >= 0)
                {
                    qEnd(ctx, qT1[slot]);
                    // The disjoint query is ended last so that it encloses both timestamps.
                    qEnd(ctx, qDisj[slot]);
                    qPending[slot] = true;
                    qGen[slot] = isGenerated;
                    qHead = (qHead + 1) % 8;
                }
                // 512 is the allow-tearing present flag. It is only passed with sync interval 0
                // and when tearing support was detected.
                hr = present(swap, (uint)vsync, (uint)(vsync == 0 && tearing ? 512 : 0));
                double presentCallMs = NowMs();
                if (hr < 0)
                {
                    status = "FAIL";
                    reason = "Present " + unchecked((uint)hr) + " removed=" + unchecked((uint)getRemoved(dev));
                    return false;
                }
                presented++;
                windowPresented++;
                // DXGI frame statistics: the scanout time of this present. Scanout latency is
                // the scanout time minus the time the present call returned.
                if (frameStatsOk)
                {
                    uint presentCount;
                    if (getLastPresentCount(swap, out presentCount) >= 0)
                    {
                        // Records when each present id returned, in a 256-entry ring indexed by
                        // present id. The stored id detects when a slot has been overwritten by a
                        // newer present.
                        presentTimes[presentCount % 256] = presentCallMs;
                        presentIds[presentCount % 256] = presentCount;
                    }
                    // Frame statistics are only queried every fourth present to keep the cost
                    // down.
                    if (presented % 4 == 0)
                    {
                        FrameStats stats;
                        int hrS = getFrameStats(swap, out stats);
                        if (hrS >= 0)
                        {
                            // A sample is used only when it is new, its present id is still in the
                            // ring, and the sync time is valid.
                            if (stats.PresentCount != lastStatsPresentCount
                                && presentIds[stats.PresentCount % 256] == stats.PresentCount
                                && stats.SyncQPCTime > 0)
                            {
                                // Converts QPC ticks to milliseconds, the same unit NowMs uses.
                                // Example: 30,000,000 ticks at a frequency of 10,000,000 is 3000
                                // ms.
                                double scanout = stats.SyncQPCTime * 1000.0 / Program.qpf;
                                double lat = scanout - presentTimes[stats.PresentCount % 256];
                                // Slightly negative values are allowed for clock jitter. Values of
                                // a second or more are treated as bogus and dropped.
                                if (lat > -2 && lat < 1000)
                                {
                                    scanoutLatency.Add(lat);
                                    frameStatsSamples++;
                                    if (scanoutLatency.Count > 1000) scanoutLatency.RemoveAt(0);
                                }
                                lastStatsPresentCount = stats.PresentCount;
                            }
                        }
                        else if (hrS == unchecked((int)0x887A000B)) frameStatsDisjoint++;
                        else { frameStatsErrors++; if (frameStatsErrors > 50) frameStatsOk = false; }
                    }
                }

                if (isGenerated)
                {
                    generated++;
                    windowGenerated++;
                    // a generated frame's stamp is the interpolation time (midpoint), not a
                    // capture, so it does not enter the latency distribution
                }
                else
                {
                    latency.Add(presentCallMs - captureStampMs);
                    if (latency.Count > 2000) latency.RemoveAt(0);
                }
                if (lastPresentAt > 0) presentGaps.Add(presentCallMs - lastPresentAt);
                lastPresentAt = presentCallMs;
                if (presentGaps.Count > 2000) presentGaps.RemoveAt(0);
                double cost = presentCallMs - stamp0;
                // An exponential moving average with weight 0.1 for the new cost. The first sample
                // seeds it. Example: EMA 4 and cost 6 gives 4.2.
                presentCostEma = presentCostEma <= 0 ? cost : presentCostEma * 0.9 + cost * 0.1;
                return true;
            }

            /// <summary>
            /// One full-screen-triangle pass into rtv, with up to three inputs. cW/cH go in
            /// Pad0/Pad1 as the size of the guide layer.
            /// </summary>
            public unsafe void RunPass(IntPtr ps, IntPtr rtv, int dstW, int dstH, IntPtr in0, IntPtr in1, int srcWp, int srcHp, IntPtr in2, int cW, int cH)
            {
                var p = new Params { SrcW = srcWp, SrcH = srcHp, DstW = dstW, DstH = dstH, Mode = 0, Sharpness = 0, SharpenMode = 0, MaxValue = maxValue, Phase = 0, BlockPx = fgBlock, Pad0 = cW, Pad1 = cH };
                updateSub(ctx, cb, 0, IntPtr.Zero, (IntPtr)(&p), 0, 0);
                // The viewport matches the destination size. The caller restores fullViewport
                // after a chain of passes.
                var vp = new Viewport[] { new Viewport { X = 0, Y = 0, W = dstW, H = dstH, MinZ = 0, MaxZ = 1 } };
                setViewports(ctx, 1, vp);
                var rtv1 = new IntPtr[] { rtv };
                omSet(ctx, 1, rtv1, IntPtr.Zero);
                var srv3 = new IntPtr[] { in0, in1, in2 };
                psSetSrv(ctx, 0, 3, srv3);
                Com.Fn<Com.PSSetShaderFn>(ctx, 9)(ctx, ps, IntPtr.Zero, 0);
                ctxDraw(ctx, 3, 0);
                // Unbinding inputs lets this pass's output be bound as a render target in the next
                // pass.
                var nullSrv3 = new IntPtr[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero };
                psSetSrv(ctx, 0, 3, nullSrv3);
                omSet(ctx, 0, new IntPtr[0], IntPtr.Zero);
            }

            /// <summary>
            /// Builds the motion field between the previous and current source frames. The order
            /// matters: each pass reads the layer written just before it.
            /// </summary>
            public unsafe void RunSynth()
            {
                int slot = -1;
                if (gpuTimingOk && !mPending[mHead])
                {
                    slot = mHead;
                    qBegin(ctx, mDisj[slot]);
                    qEnd(ctx, mT0[slot]);
                }
                // 1 luma of prev + cur, then their quarter-size copies
                runPass(psLuma, lumaPrevRtv, srcW, srcH, prevSrv, IntPtr.Zero, srcW, srcH, IntPtr.Zero, 0, 0);
                runPass(psLuma, lumaCurRtv, srcW, srcH, srcSrv, IntPtr.Zero, srcW, srcH, IntPtr.Zero, 0, 0);
                runPass(psQuarter, qPrevRtv, qW, qH, lumaPrevSrv, IntPtr.Zero, srcW, srcH, IntPtr.Zero, 0, 0);
                runPass(psQuarter, qCurRtv, qW, qH, lumaCurSrv, IntPtr.Zero, srcW, srcH, IntPtr.Zero, 0, 0);
                // 2 coarse motion from the quarter-size copies
                runPass(psMotion, coarseRtv, coarseW, coarseH, qCurSrv, qPrevSrv, qW, qH, IntPtr.Zero, 0, 0);
                // 3 fine motion guided by the coarse layer
                runPass(psMotionFine, motionRtv, motionW, motionH, lumaCurSrv, lumaPrevSrv, srcW, srcH, coarseSrv, coarseW, coarseH);
                // 3b vote smoothing, twice
                runPass(psMotionVote, voteRtv, motionW, motionH, lumaCurSrv, lumaPrevSrv, srcW, srcH, motionSrv, motionW, motionH);
                runPass(psMotionVote, vote2Rtv, motionW, motionH, lumaCurSrv, lumaPrevSrv, srcW, srcH, voteSrv, motionW, motionH);
                // 4 static pass at source resolution
                var p = new Params
                {
                    SrcW = srcW, SrcH = srcH, DstW = srcW, DstH = srcH, Mode = 0,
                    Sharpness = 0, SharpenMode = 0, MaxValue = maxValue, Phase = 0, BlockPx = fgBlock,
                    Pad0 = motionW, Pad1 = motionH
                };
                updateSub(ctx, cb, 0, IntPtr.Zero, (IntPtr)(&p), 0, 0);
                var vp = new Viewport[] { new Viewport { X = 0, Y = 0, W = srcW, H = srcH, MinZ = 0, MaxZ = 1 } };
                setViewports(ctx, 1, vp);
                // Static history is ping-ponged: the pass reads staticSrv[staticIdx] and writes
                // the other entry, then swaps, so no texture is read and written at once.
                var rtv1 = new IntPtr[] { staticRtv[1 - staticIdx] };
                omSet(ctx, 1, rtv1, IntPtr.Zero);
                var srv4 = new IntPtr[] { lumaCurSrv, lumaPrevSrv, staticSrv[staticIdx], vote2Srv };
                psSetSrv(ctx, 0, 4, srv4);
                Com.Fn<Com.PSSetShaderFn>(ctx, 9)(ctx, psStatic, IntPtr.Zero, 0);
                ctxDraw(ctx, 3, 0);
                var nullSrv4 = new IntPtr[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero };
                psSetSrv(ctx, 0, 4, nullSrv4);
                omSet(ctx, 0, new IntPtr[0], IntPtr.Zero);
                staticIdx = 1 - staticIdx;
                if (slot >= 0)
                {
                    qEnd(ctx, mT1[slot]);
                    qEnd(ctx, mDisj[slot]);
                    mPending[slot] = true;
                    mHead = (mHead + 1) % 8;
                }
                // RunPass left a smaller viewport set; the presentation passes expect the full
                // one.
                setViewports(ctx, 1, fullViewport);

                // staging is sized for the flow layer; re-allocate when that size changes
                if (fieldW != motionW || fieldH != motionH)
                {
                    foreach (var si in fieldStaging) Com.Release(si);
                    for (int i = 0; i < 3; i++)
                    {
                        var sd = new Tex2DDesc
                        {
                            Width = (uint)motionW, Height = (uint)motionH, MipLevels = 1, ArraySize = 1,
                            Format = 10, SampleCount = 1, SampleQuality = 0, Usage = 3, BindFlags = 0,
                            CPUAccessFlags = 131072u, MiscFlags = 0
                        };
                        Com.Fn<Com.CreateTexture2DFn>(dev, 5)(dev, ref sd, IntPtr.Zero, out fieldStaging[i]);
                    }
                    fieldW = motionW; fieldH = motionH; fieldPrimed = 0;
                }
                if (fieldStaging[0] != IntPtr.Zero)
                {
                    // copy of the flow the synthesis used: half-float RGBA,
                    // x = dx, y = dy, z = confidence, w = activity
                    copyRes(ctx, fieldStaging[fieldIndex], vote2Tex);
                    // The first two copies only fill the ring. After that, the slot read is two
                    // copies old, giving the GPU time to finish before the map.
                    if (fieldPrimed < 2)
                    {
                        fieldPrimed++;
                    }
                    else
                    {
                        // read the oldest slot of the three-entry ring without blocking
                        IntPtr rd = fieldStaging[(fieldIndex + 1) % 3];
                        Com.Mapped m;
                        // 1048576 is the do-not-wait map flag. If the GPU is still busy the map
                        // fails, and this frame's sample is skipped rather than stalling.
                        if (mapRes(ctx, rd, 0, 1u, 1048576u, out m) >= 0)
                        {
                            int active = 0, lowConf = 0;
                            int total = fieldW * fieldH;
                            for (int yy = 0; yy < fieldH; yy++)
                            {
                                unsafe
                                {
                                    // Rows are addressed through RowPitch, which can be larger
                                    // than width × 8 bytes. Each texel is four halves.
                                    ushort* r = (ushort*)((IntPtr)m.Data + (int)((long)yy * m.RowPitch));
                                    for (int xx = 0; xx < fieldW; xx++)
                                    {
                                        float conf = HalfToFloat(r[xx * 4 + 2]);
                                        float a = HalfToFloat(r[xx * 4 + 3]);
                                        // active blocks with low confidence count as risky
                                        if (a > 0.1f) { active++; if (conf < 0.5f) lowConf++; }
                                    }
                                }
                            }
                            unmapRes(ctx, rd, 0);
                            double activeFrac = total > 0 ? (double)active / total : 0;
                            double riskyFrac = total > 0 ? (double)lowConf / total : 0;
                            activeFractions.Add(activeFrac);
                            riskyFractions.Add(riskyFrac);
                            // Both lists are trimmed together so their indices stay paired.
                            if (activeFractions.Count > 1000) { activeFractions.RemoveAt(0); riskyFractions.RemoveAt(0); }
                            if (activeFrac > windowActiveMax) windowActiveMax = activeFrac;
                            if (riskyFrac > windowRiskyMax) windowRiskyMax = riskyFrac;
                            fieldSamples++;
                        }
                    }
                    fieldIndex = (fieldIndex + 1) % 3;
                }
                // A one-time debug dump, written when the pair counter is exactly 20. Any failure
                // is ignored.
                if (fgDebugDump && fgPairs == 20)
                {
                    try
                    {
                        var sb = new System.Text.StringBuilder();
                        var layers = new[] { new object[] { "coarse", coarseTex, coarseW, coarseH }, new object[] { "fine", motionTex, motionW, motionH }, new object[] { "vote", voteTex, motionW, motionH }, new object[] { "vote2", vote2Tex, motionW, motionH } };
                        foreach (var layer in layers)
                        {
                            string name = (string)layer[0];
                            IntPtr tex = (IntPtr)layer[1];
                            int lw = (int)layer[2], lh = (int)layer[3];
                            var sd = new Tex2DDesc
                            {
                                Width = (uint)lw, Height = (uint)lh, MipLevels = 1, ArraySize = 1,
                                Format = 10, SampleCount = 1, SampleQuality = 0, Usage = 3, BindFlags = 0,
                                CPUAccessFlags = 131072u, MiscFlags = 0
                            };
                            IntPtr st;
                            if (Com.Fn<Com.CreateTexture2DFn>(dev, 5)(dev, ref sd, IntPtr.Zero, out st) >= 0)
                            {
                                copyRes(ctx, st, tex);
                                Com.Mapped m;
                                // This map has no do-not-wait flag, so it blocks until the copy
                                // finishes. That is acceptable because it runs only once for
                                // debugging.
                                if (mapRes(ctx, st, 0, 1u, 0, out m) >= 0)
                                {
                                    var hist = new Dictionary<string, int>();
                                    int active = 0, reliable = 0;
                                    for (int yy = 0; yy < lh; yy++)
                                    {
                                        unsafe
                                        {
                                            ushort* r = (ushort*)((IntPtr)m.Data + (int)((long)yy * m.RowPitch));
                                            for (int xx = 0; xx < lw; xx++)
                                            {
                                                float dx = HalfToFloat(r[xx * 4]);
                                                float dy = HalfToFloat(r[xx * 4 + 1]);
                                                float conf = HalfToFloat(r[xx * 4 + 2]);
                                                float act = HalfToFloat(r[xx * 4 + 3]);
                                                if (act > 0.1f)
                                                {
                                                    active++;
                                                    // The histogram groups vectors rounded to whole
                                                    // pixels.
                                                    string key = ((int)Math.Round(dx)) + "," + ((int)Math.Round(dy));
                                                    int cur; hist.TryGetValue(key, out cur); hist[key] = cur + 1;
                                                    if (conf > 0.5f) reliable++;
                                                    if (name == "coarse") sb.Append("  block(").Append(xx).Append(",").Append(yy).Append(") v=(").Append(dx.ToString("F1")).Append(",").Append(dy.ToString("F1")).Append(") conf=").Append(conf.ToString("F2")).Append(" act=").Append(act.ToString("F2")).Append("\r\n");
                                                }
                                            }
                                        }
                                    }
                                    unmapRes(ctx, st, 0);
                                    sb.Append(name).Append(" ").Append(lw).Append("x").Append(lh).Append(" active=")
                                      .Append(active).Append(" conf>0.5=").Append(reliable).Append(" vectors(active blocks): ");
                                    foreach (var kv2 in hist) sb.Append("[").Append(kv2.Key).Append("]x").Append(kv2.Value).Append(" ");
                                    sb.Append("\r\n");
                                }
                                Com.Release(st);
                            }
                        }
                        File.WriteAllText(Path.Combine(Path.GetTempPath(), "dw_motion_dump.txt"), sb.ToString());
                    }
                    catch (Exception) { }
                }
            }

        }
    }
}

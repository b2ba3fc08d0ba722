/*
 * Runs one frame of a GPU motion-analysis chain and pulls part of its result back to the CPU for
 * statistics. It also uploads an overlay text image to a texture. RunSynth reduces the previous
 * and current frames to luma and quarter-size copies, then estimates coarse motion, refines it,
 * and smooths it twice. A static pass then reads the smoothed field and the previous static result
 * from a two-texture ping-pong. The final flow layer is copied into a three-slot staging ring and
 * read back two frames later to collect per-frame fractions of active and low-confidence blocks.
 * At one fixed pair count it can also dump every motion layer to a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CalmeVan.DriveWard
{
    static partial class Program
    {
        /// <summary>Mutable session state shared between the startup body and the loop callbacks.</summary>
        sealed partial class PresenterSession
        {
            /// <summary>
            /// Redraws the whole overlay bitmap with the given text, then copies its pixels into
            /// overlayTex through the context's UpdateSubresource.
            /// </summary>
            public void DrawOverlay(string text)
            {
                using (var g = System.Drawing.Graphics.FromImage(overlayBitmap))
                {
                    // Clearing first removes the previous text; alpha 150 of 255 leaves a partly
                    // see-through black band behind the white glyphs.
                    g.Clear(System.Drawing.Color.FromArgb(150, 0, 0, 0));
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(text, overlayFont, System.Drawing.Brushes.White, 8f, 6f);
                }
                // The locked rectangle is fixed at 1100x64, so overlayBitmap must be at least that
                // size.
                var locked = overlayBitmap.LockBits(new System.Drawing.Rectangle(0, 0, 1100, 64),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // With a null box the whole destination subresource is replaced, reading rows
                    // Stride bytes apart from Scan0; UnlockBits runs in the finally even if the
                    // call throws.
                    Com.Fn<Com.UpdateSubresourceFn>(ctx, 48)(
                        ctx, overlayTex, 0, IntPtr.Zero, locked.Scan0, (uint)locked.Stride, 0);
                }
                finally { overlayBitmap.UnlockBits(locked); }
            }

            public unsafe void RunSynth()
            {
                int slot = -1;
                // GPU timing uses a ring of eight query slots; a frame is timed only if the slot
                // at mHead is no longer pending, otherwise slot stays -1 and no queries are
                // issued.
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
                // The second vote pass reads the first pass's output, so the static pass and the
                // readback below both see the twice-smoothed field.
                runPass(psMotionVote, vote2Rtv, motionW, motionH, lumaCurSrv, lumaPrevSrv, srcW, srcH, voteSrv, motionW, motionH);
                // 4 static pass at source resolution
                var p = new Params
                {
                    SrcW = srcW, SrcH = srcH, DstW = srcW, DstH = srcH, Mode = 0,
                    Sharpness = 0, SharpenMode = 0, MaxValue = maxValue, Phase = 0, BlockPx = fgBlock,
                    Pad0 = motionW, Pad1 = motionH
                };
                // Pad0 and Pad1 carry the motion layer size to the static shader in the constant
                // buffer.
                updateSub(ctx, cb, 0, IntPtr.Zero, (IntPtr)(&p), 0, 0);
                var vp = new Viewport[] { new Viewport { X = 0, Y = 0, W = srcW, H = srcH, MinZ = 0, MaxZ = 1 } };
                setViewports(ctx, 1, vp);
                // Writes into the static texture that is not being read; staticSrv[staticIdx]
                // holds the previous frame's static result and is bound as input below.
                var rtv1 = new IntPtr[] { staticRtv[1 - staticIdx] };
                omSet(ctx, 1, rtv1, IntPtr.Zero);
                var srv4 = new IntPtr[] { lumaCurSrv, lumaPrevSrv, staticSrv[staticIdx], vote2Srv };
                psSetSrv(ctx, 0, 4, srv4);
                Com.Fn<Com.PSSetShaderFn>(ctx, 9)(ctx, psStatic, IntPtr.Zero, 0);
                ctxDraw(ctx, 3, 0);
                // Unbinding the inputs and render target is needed before the flip below, because
                // the next frame binds the texture just written as an input.
                var nullSrv4 = new IntPtr[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero };
                psSetSrv(ctx, 0, 4, nullSrv4);
                omSet(ctx, 0, new IntPtr[0], IntPtr.Zero);
                // Flipping the index makes this frame's output the input of the next call.
                staticIdx = 1 - staticIdx;
                // The end timestamp and disjoint query close the slot opened at the top, and the
                // slot is marked pending so it is not reused until cleared elsewhere.
                if (slot >= 0)
                {
                    qEnd(ctx, mT1[slot]);
                    qEnd(ctx, mDisj[slot]);
                    mPending[slot] = true;
                    mHead = (mHead + 1) % 8;
                }
                // The static pass left a source-sized viewport; the full viewport is restored for
                // later drawing.
                setViewports(ctx, 1, fullViewport);

                // staging is sized for the flow layer; re-allocate when that size changes
                if (fieldW != motionW || fieldH != motionH)
                {
                    // Old staging textures are released before three new ones are created at the
                    // flow-layer size.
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
                    // Resetting fieldPrimed makes the new ring fill again before any slot is read.
                    fieldW = motionW; fieldH = motionH; fieldPrimed = 0;
                }
                // If creating the first staging texture failed, the whole readback is skipped for
                // this frame.
                if (fieldStaging[0] != IntPtr.Zero)
                {
                    // copy of the flow the synthesis used: half-float RGBA,
                    // x = dx, y = dy, z = confidence, w = activity
                    copyRes(ctx, fieldStaging[fieldIndex], vote2Tex);
                    // The first two copies only fill the ring. Example: frame 1 writes slot 0,
                    // frame 2 writes slot 1, frame 3 writes slot 2 and reads (2+1)%3 = 0, the copy
                    // made two frames earlier.
                    if (fieldPrimed < 2)
                    {
                        fieldPrimed++;
                    }
                    else
                    {
                        // read the oldest slot of the three-entry ring without blocking
                        IntPtr rd = fieldStaging[(fieldIndex + 1) % 3];
                        Com.Mapped m;
                        // The map flag asks not to wait on the GPU; if the copy is not ready the
                        // map fails and this frame contributes no sample.
                        if (mapRes(ctx, rd, 0, 1u, 1048576u, out m) >= 0)
                        {
                            int active = 0, lowConf = 0;
                            int total = fieldW * fieldH;
                            for (int yy = 0; yy < fieldH; yy++)
                            {
                                unsafe
                                {
                                    // Each row is addressed through RowPitch because rows may be
                                    // padded; every texel is four 16-bit values in x, y, z, w
                                    // order.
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
                            // Both fractions are over all blocks, not over active ones: 100 blocks
                            // with 30 active and 6 of those below 0.5 confidence give 0.3 and
                            // 0.06.
                            double activeFrac = total > 0 ? (double)active / total : 0;
                            double riskyFrac = total > 0 ? (double)lowConf / total : 0;
                            activeFractions.Add(activeFrac);
                            riskyFractions.Add(riskyFrac);
                            // Both lists are trimmed together at 1000 entries so equal indices
                            // keep referring to the same frame.
                            if (activeFractions.Count > 1000) { activeFractions.RemoveAt(0); riskyFractions.RemoveAt(0); }
                            // The window maxima only grow here; resetting them is left to other
                            // code.
                            if (activeFrac > windowActiveMax) windowActiveMax = activeFrac;
                            if (riskyFrac > windowRiskyMax) windowRiskyMax = riskyFrac;
                            fieldSamples++;
                        }
                    }
                    // The ring advances every frame, whether or not a read succeeded.
                    fieldIndex = (fieldIndex + 1) % 3;
                }
                // The dump runs only while fgPairs equals exactly 20, and only with fgDebugDump
                // set.
                if (fgDebugDump && fgPairs == 20)
                {
                    try
                    {
                        var sb = new System.Text.StringBuilder();
                        // Each entry is name, texture, width and height; the refined and both vote
                        // layers share the motion size.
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
                                // This map passes no do-not-wait flag, so it may block until the
                                // copy finishes, unlike the readback above.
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
                                                    // Vectors are binned by rounding to whole units;
                                                    // Math.Round rounds halves to even, so dx = 2.5 and
                                                    // dy = -0.4 give key "2,0".
                                                    string key = ((int)Math.Round(dx)) + "," + ((int)Math.Round(dy));
                                                    int cur; hist.TryGetValue(key, out cur); hist[key] = cur + 1;
                                                    // Reliable here means confidence above 0.5, while
                                                    // the risky count above uses below 0.5, so exactly
                                                    // 0.5 falls in neither.
                                                    if (conf > 0.5f) reliable++;
                                                    // Per-block lines are written for the coarse layer
                                                    // only.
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
                                // The temporary staging texture is released after each layer,
                                // whether or not the map succeeded.
                                Com.Release(st);
                            }
                        }
                        // The file in the temp folder is overwritten each time; any exception from
                        // the dump is swallowed so the frame continues.
                        File.WriteAllText(Path.Combine(Path.GetTempPath(), "dw_motion_dump.txt"), sb.ToString());
                    }
                    catch (Exception) { }
                }
            }

        }
    }
}

/*
 * Runs a capture-and-present loop. It reads command-line options, can resize a target window,
 * covers the target's monitor with a click-through topmost popup that has a Direct3D 11 flip-model
 * swap chain, and captures the target window through Windows Graphics Capture. Each captured frame
 * is copied into a source texture and hashed through a small thumbnail to count unique frames. It
 * is then either presented directly or made the end of a frame-generation pair, whose extra slots
 * are rendered by helper methods that share the session's fields; pending control values are
 * applied between frames, JSON events are written at start, periodically and at finish, and the
 * COM objects are released at exit.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;

namespace CalmeVan.DriveWard
{
    internal static partial class Program
    {
        /// <summary>
        /// Entry point. Only --list-adapters=1 skips the session. In every other case the options
        /// are parsed by PresenterSession.Run, and its return value (0, 2 or 3, as traced there)
        /// becomes the process exit code.
        /// </summary>
        [STAThread]
        private static unsafe int Main(string[] args)
        {
            // --list-adapters=1 prints every adapter with its outputs and needs no window.
            if (Arg(args, "list-adapters", "0") == "1") return ListAdapters();
            // The args array is handed over through the object initializer before Run starts. Run
            // then reads each option from it through Arg.
            return new PresenterSession { args = args }.Run();
        }

        sealed partial class PresenterSession
        {
        /// <summary>
        /// The presenter's startup body and frame loop, working on the session's fields.
        /// </summary>
        public unsafe int Run()
        {
            // The counter frequency is stored in the session field qpf as the very first step, so
            // any later session code that converts performance-counter ticks can rely on it.
            Win.QueryPerformanceFrequency(out qpf);
            // Ask Windows for a fine timer while capture and presentation run.
            // This removes the classic 15.6 ms sleep granularity of WM_TIMER
            // and ordinary sleeps; on modern Windows it is process-scoped and
            // ends when this presenter exits.
            Win.timeBeginPeriod(1);
            long hwnd;
            // A missing, non-numeric or zero --hwnd ends the run with exit code 3 before any
            // window or device is created. The value is parsed as a long so that 64-bit handle
            // values fit.
            if (!long.TryParse(Arg(args, "hwnd", "0"), out hwnd) || hwnd == 0)
                return Fail("UNSUPPORTED", "--hwnd=<target window handle> required", 3);
            IntPtr target = new IntPtr(hwnd);
            // IsWindow only shows that the handle names a window right now. The loop repeats this
            // check on every pass and stops with source_closed once it fails.
            if (!Win.IsWindow(target))
                return Fail("UNSUPPORTED", "target window handle is not a window", 3);
            string mode = Arg(args, "mode", "bicubic");
            string sharpen = Arg(args, "sharpen", "none");
            // The local string mode shadows the int field of the same name, which is why the
            // lookup writes to this.mode. The string is kept for the start and stats events and
            // the overlay. An unknown mode or sharpener name ends the run with code 3 instead of
            // falling back to a default.
            if (!Modes.TryGetValue(mode, out this.mode))
                return Fail("UNSUPPORTED", "unknown mode " + mode, 3);
            if (!Sharpeners.TryGetValue(sharpen, out sharpenMode))
                return Fail("UNSUPPORTED", "unknown sharpener " + sharpen, 3);
            // Unparseable numbers fall back to their defaults. Parsing uses the invariant culture,
            // so "0.5" reads the same under any locale. Of these two values, only highlight is
            // then limited, to the range 0..1.
            if (!float.TryParse(Arg(args, "sharpness", "0.5"), NumberStyles.Float, CultureInfo.InvariantCulture, out sharpness)) sharpness = 0.5f;
            if (!float.TryParse(Arg(args, "highlight", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out highlight)) highlight = 0.0f;
            highlight = Math.Max(0f, Math.Min(1f, highlight));
            // vsync accepts a number or the word "on", which counts as 1; any other text gives 0.
            // The result is clamped to 0..4, so --vsync=9 becomes 4 and --vsync=-2 becomes 0.
            if (!int.TryParse(Arg(args, "vsync", "0"), out vsync)) vsync = Arg(args, "vsync", "0") == "on" ? 1 : 0;
            vsync = Math.Max(0, Math.Min(4, vsync));
            int maxLatency;
            // Frame latency is clamped to 1..16. It is later passed to the swap chain's
            // SetMaxLatency when that interface is available.
            if (!int.TryParse(Arg(args, "max-latency", "1"), out maxLatency)) maxLatency = 1;
            maxLatency = Math.Max(1, Math.Min(16, maxLatency));
            string fgMode = Arg(args, "fg", "off").ToLowerInvariant();
            int fgValue;
            // An unknown --fg name quietly falls back to "off" with value 0, unlike mode and
            // sharpener, which fail. In the loop a positive fgValue is a fixed multiplier, zero
            // disables generation, and any other value takes the adaptive path.
            if (!FgModes.TryGetValue(fgMode, out fgValue)) { fgMode = "off"; fgValue = 0; }
            // Only the exact text "16" selects 16-pixel motion blocks; anything else gives 8. The
            // block size divides the source into the motion and coarse textures that are built
            // whenever the source size changes.
            fgBlock = Arg(args, "fg-block", "8") == "16" ? 16 : 8;
            // The --fg-debug flags exclude one another because each compares the same option with
            // a different word; "trace" a few lines down is a fourth such word.
            fgDebugGenOnly = Arg(args, "fg-debug", "") == "genonly";
            fgDebugDump = Arg(args, "fg-debug", "") == "dumpmotion";
            bool fgDumpFrames = Arg(args, "fg-debug", "") == "dumpframes";
            int dumpFrom = 20, dumpTo = 23;
            string[] dumpRange = Arg(args, "fg-dump-pairs", "20-23").Split('-');
            int dumpA, dumpB;
            // --fg-dump-pairs takes "A-B" with 1 <= A <= B, so "5-9" dumps pairs 5 through 9.
            // Anything malformed, such as "9-5" or "x-3", keeps the default 20-23. The bounds are
            // compared with fgPairs each time a new pair starts.
            if (dumpRange.Length == 2 && int.TryParse(dumpRange[0], out dumpA) && int.TryParse(dumpRange[1], out dumpB) && dumpA >= 1 && dumpB >= dumpA) { dumpFrom = dumpA; dumpTo = dumpB; }
            bool traceFrames = Arg(args, "fg-debug", "") == "trace";
            traceW = null;
            if (traceFrames) {
                // The trace file is dw_trace.jsonl in the temp folder and overwrites any older
                // copy. If it cannot be opened, traceW stays null and every trace write is
                // skipped.
                try { traceW = new StreamWriter(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dw_trace.jsonl"), false); } catch (Exception) { traceW = null; }
            }
            double fgHeadroom = 0.8;
            if (!double.TryParse(Arg(args, "fg-adaptive-headroom", "0.8"), NumberStyles.Float, CultureInfo.InvariantCulture, out fgHeadroom)) fgHeadroom = 0.8;
            // Headroom is the share of one capture interval that the adaptive path lets motion
            // estimation and generated frames use. It is clamped to 0.30..0.95, so a request of
            // 0.1 becomes 0.30.
            fgHeadroom = Math.Max(0.30, Math.Min(0.95, fgHeadroom));
            overlayOn = Arg(args, "overlay", "0") == "1";
            bool wantClipCursor = Arg(args, "clip-cursor", "0") == "1";
            bool cursorClipped = false;
            int resizeWidth = 0, resizeHeight = 0;
            string resizeArg = Arg(args, "resize", "");
            int xIndex = resizeArg.IndexOf('x');
            // "1280x720" is split at the first 'x'. Both sizes are then dropped together unless
            // each lies between 320x240 and 7680x4320, and a zero width leaves the target window
            // untouched.
            if (xIndex > 0) { int.TryParse(resizeArg.Substring(0, xIndex), out resizeWidth); int.TryParse(resizeArg.Substring(xIndex + 1), out resizeHeight); }
            if (resizeWidth < 320 || resizeHeight < 240 || resizeWidth > 7680 || resizeHeight > 4320) { resizeWidth = 0; resizeHeight = 0; }
            bool cursorCapture = Arg(args, "cursor", "0") == "1";
            double seconds = 0.0;
            // seconds stays 0 when the option is missing or unparseable, and 0 means the loop runs
            // until stopped. A positive value ends the loop with the reason "requested duration
            // completed".
            double.TryParse(Arg(args, "seconds", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
            int statsEvery;
            if (!int.TryParse(Arg(args, "stats-every-ms", "1000"), out statsEvery)) statsEvery = 1000;
            // Click-through is on by default and only an explicit 0 turns it off. It also gates
            // the layered style further down.
            bool clickThrough = Arg(args, "click-through", "1") != "0";
            stdinControlled = Arg(args, "stdin", "0") == "1";
            int minUpdateUsArg = 1000;
            if (!int.TryParse(Arg(args, "min-update-us", "1000"), out minUpdateUsArg)) minUpdateUsArg = 1000;
            // A negative value becomes 0, which skips setting the capture session's minimum update
            // interval. Positive values are in microseconds.
            if (minUpdateUsArg < 0) minUpdateUsArg = 0;
            // The process is marked DPI aware before any window rect or monitor size is read, so
            // those values come back in physical pixels rather than scaled ones.
            Win.SetProcessDPIAware();
            // Optionally resize the target window so its client area has the
            // requested size.
            RECT resizeOriginal = new RECT();
            bool resized = false;
            RECT resizeApplied = new RECT();
            // The resize keeps the window's top-left corner. AdjustWindowRectEx grows the
            // requested client size by the frame that the window's current style and extended
            // style imply, so the client area ends up at the requested size. A 1280x720 request on
            // a framed window therefore produces a larger outer size that includes borders and
            // title bar.
            if (resizeWidth > 0) {
                Win.GetWindowRect(target, out resizeOriginal);
                uint style = (uint)Win.GetWindowLongPtrW(target, -16 /*GWL_STYLE*/).ToInt64();
                uint exStyle = (uint)Win.GetWindowLongPtrW(target, -20 /*GWL_EXSTYLE*/).ToInt64();
                RECT desired = new RECT { Left = 0, Top = 0, Right = resizeWidth, Bottom = resizeHeight };
                Win.AdjustWindowRectEx(ref desired, style, false, exStyle);
                const uint SWP_NOACTIVATE = 0x0010, SWP_NOZORDER = 0x0004, SWP_FRAMECHANGED = 0x0020;
                // The three flags leave activation and z-order alone while making the frame change
                // take effect. resized records whether SetWindowPos succeeded; at finish it
                // decides whether the original rect is restored.
                resized = Win.SetWindowPos(target, IntPtr.Zero, resizeOriginal.Left, resizeOriginal.Top,
                    desired.Right - desired.Left, desired.Bottom - desired.Top, SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_NOZORDER);
                // The pause gives the target time to handle the size change before the applied
                // rect is read back for the start event.
                Thread.Sleep(300);
                Win.GetWindowRect(target, out resizeApplied);
            }
            // The Windows Runtime is initialized on this thread before the capture activation
            // factories are requested below.
            Win.RoInitialize(1);
            // Flag 2 picks the monitor nearest to the target even when the window is off-screen.
            // The presenter covers that monitor's whole rect.
            IntPtr monitor = Win.MonitorFromWindow(target, 2); // nearest monitor
            MONITORINFO monitorInfo = new MONITORINFO();
            monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            if (!Win.GetMonitorInfoW(monitor, ref monitorInfo))
                return Fail("UNSUPPORTED", "monitor info unavailable", 3);
            // Query refresh on the presenter's monitor.
            double refreshHz = 0.0;
            string monitorDevice = "";
            MONITORINFOEX monitorInfoEx = new MONITORINFOEX();
            monitorInfoEx.cbSize = Marshal.SizeOf(typeof(MONITORINFOEX));
            // The device name and refresh rate are optional. If either call fails, refreshHz stays
            // 0, and the adaptive multiplier later stays at 1 because it needs a known refresh
            // rate.
            if (Win.GetMonitorInfoExW(monitor, ref monitorInfoEx)) {
                monitorDevice = monitorInfoEx.szDevice ?? "";
                DEVMODE devMode = new DEVMODE();
                devMode.dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODE));
                if (Win.EnumDisplaySettingsW(monitorInfoEx.szDevice, -1 /*ENUM_CURRENT_SETTINGS*/, ref devMode))
                    refreshHz = devMode.dmDisplayFrequency;
            }
            // The output size is the full monitor rect, not the target's size. The swap chain, the
            // mid texture and the full viewport are all built at this size.
            outW = monitorInfo.rcMonitor.Right - monitorInfo.rcMonitor.Left;
            outH = monitorInfo.rcMonitor.Bottom - monitorInfo.rcMonitor.Top;
            // The delegate is kept in a field so the garbage collector cannot collect it while
            // Windows still calls the function pointer made from it.
            keepAliveProc = WndProc;
            WNDCLASSEX wc = new WNDCLASSEX();
            wc.cbSize = Marshal.SizeOf(typeof(WNDCLASSEX));
            wc.style = 0;
            wc.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(keepAliveProc);
            wc.hInstance = Win.GetModuleHandleW(null);
            wc.lpszClassName = "DriveWardPresenterWindow";
            // RegisterClassExW returns 0 on failure, for example when the class name is already
            // registered in this process. The run then ends with code 2.
            if (Win.RegisterClassExW(ref wc) == 0)
                return Fail("FAIL", "RegisterClassEx failed " + Marshal.GetLastWin32Error(), 2);
            // Layering needs click-through and --layered not set to 0. Together with
            // WS_EX_TRANSPARENT, a layered window lets mouse input pass through to the window
            // underneath.
            bool wantLayered = clickThrough && Arg(args, "layered", "1") != "0";
            // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST, plus WS_EX_TRANSPARENT and WS_EX_LAYERED
            uint ex = 0x08000088u | (clickThrough ? 0x20u : 0u) | (wantLayered ? 0x80000u : 0u);
            uint presentStyle = unchecked((uint)0x80000000); // WS_POPUP
            IntPtr presentWindow = Win.CreateWindowExW(ex, "DriveWardPresenterWindow", "DriveWard Native Presenter", presentStyle,
                monitorInfo.rcMonitor.Left, monitorInfo.rcMonitor.Top, outW, outH, IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
            bool layeredApplied = false;
            // Alpha 255 with LWA_ALPHA keeps the layered window fully opaque. layeredApplied
            // reports the result in the start event, and its own non-zero test guards the call
            // because the window check comes only afterwards.
            if (presentWindow != IntPtr.Zero && wantLayered)
                layeredApplied = Win.SetLayeredWindowAttributes(presentWindow, 0, 255, 2 /*LWA_ALPHA*/);
            if (presentWindow == IntPtr.Zero)
                return Fail("FAIL", "CreateWindowEx failed " + Marshal.GetLastWin32Error(), 2);
            // D3D11CreateDevice takes the first of these two feature levels the hardware supports.
            // created receives the chosen level for the start event.
            uint[] levels = new uint[] { 0xb100, 0xb000 };
            uint created;
            // --adapter-luid= picks the adapter; an explicit adapter takes driver type UNKNOWN (0).
            string wantLuid = Arg(args, "adapter-luid", "");
            // An explicit LUID that matches no adapter ends the run. Without one, chosenAdapter is
            // zero and driver type 1 is used; when an adapter is passed, the driver type must be
            // 0, as the comment above notes.
            IntPtr chosenAdapter = wantLuid.Length > 0 ? FindAdapter(wantLuid) : IntPtr.Zero;
            if (wantLuid.Length > 0 && chosenAdapter == IntPtr.Zero)
                return Fail("UNSUPPORTED", "no adapter with luid " + wantLuid, 3);
            // Hardware driver, BGRA support.
            hr = Win.D3D11CreateDevice(chosenAdapter, chosenAdapter == IntPtr.Zero ? 1u : 0u, IntPtr.Zero, 0x20,
                levels, (uint)levels.Length, 7, out dev, out created, out ctx);
            // The adapter reference returned by FindAdapter is dropped right after device
            // creation, whether or not creation succeeded.
            Com.Release(chosenAdapter);
            if (hr < 0) return Fail("UNSUPPORTED", "D3D11CreateDevice " + (uint)hr, 3);
            // The path goes from the DXGI device to its adapter and then to the adapter's parent
            // factory. The swap chain is created by the factory behind the device's own adapter.
            IntPtr dxgiDevice = Com.Query(dev, Com.IID_IDXGIDevice);
            if (dxgiDevice == IntPtr.Zero) return Fail("UNSUPPORTED", "IDXGIDevice unavailable", 3);
            IntPtr adapter = IntPtr.Zero;
            Com.Fn<Com.GetAdapterFn>(dxgiDevice, 7)(dxgiDevice, out adapter);
            Guid factoryIid = Com.IID_IDXGIFactory2;
            IntPtr factory; hr = Com.Fn<Com.GetParentFn>(adapter, 6)(adapter, ref factoryIid, out factory);
            if (hr < 0 || factory == IntPtr.Zero) return Fail("UNSUPPORTED", "IDXGIFactory2 unavailable", 3);
            // Output color space is taken from the monitor that the presenter is
            // actually on. When that monitor is in HDR mode the presenter uses an
            // FP16 scRGB swapchain. Force with --hdr=1 or disable with --hdr=0.
            uint outputColorSpace = 0, outputBits = 0;
            float outputMaxNits = 0f;
            bool hdrOutput = false;
            string hdrArg = Arg(args, "hdr", "auto");
            // FindMonitorOutput fills a 256-byte buffer with the description of the output that
            // shows the presenter's monitor. Bits per color, color space and peak luminance are
            // then read at offsets 96, 100 and 140. When no output matches, all three stay 0, so
            // "auto" does not turn HDR on.
            IntPtr desc1Buf = Marshal.AllocHGlobal(256);
            if (FindMonitorOutput(adapter, monitor, desc1Buf)) {
                outputBits = (uint)Marshal.ReadInt32(desc1Buf, 96);
                outputColorSpace = (uint)Marshal.ReadInt32(desc1Buf, 100);
                outputMaxNits = BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(desc1Buf, 140)), 0);
            }
            Marshal.FreeHGlobal(desc1Buf);
            // --hdr=1 forces the HDR path, --hdr=0 forbids it, and any other value follows the
            // monitor, where color space 12 turns it on. The choice sets the swap chain format,
            // the capture pool format (10 or 87), the bytes per thumbnail pixel and the MaxValue
            // passed to shaders (125 or 1).
            hdrOutput = hdrArg == "1" || (hdrArg != "0" && outputColorSpace == 12 /* HDR10 PQ */);
            uint swapFormat = hdrOutput ? 10u : 87u;
            int colorFormat = hdrOutput ? 10 : 87;
            maxValue = hdrOutput ? 125f : 1f;
            // Three flip-discard buffers at monitor size, requesting tearing and a frame-latency
            // waitable together. The fallback below drops only the tearing flag.
            SwapChainDesc1 sc = new SwapChainDesc1 {
                Width = (uint)outW, Height = (uint)outH, Format = swapFormat, Stereo = 0,
                SampleCount = 1, SampleQuality = 0, BufferUsage = 0x20 /*RENDER_TARGET_OUTPUT*/,
                BufferCount = 3, Scaling = 1 /*STRETCH*/, SwapEffect = 4 /*FLIP_DISCARD*/,
                AlphaMode = 0, Flags = 0x800 /*ALLOW_TEARING*/ | 0x40 /*FRAME_LATENCY_WAITABLE*/ };
            hr = Com.Fn<Com.CreateSwapChainForHwndFn>(factory, 15)(factory, dev, presentWindow, ref sc, IntPtr.Zero, IntPtr.Zero, out swap);
            // The retry keeps the latency-waitable flag. tearing is read back from sc.Flags
            // afterwards, so it reflects whichever attempt actually produced the swap chain.
            if (hr < 0 || swap == IntPtr.Zero) // retry without tearing
            {
                sc.Flags = 0x40;
                hr = Com.Fn<Com.CreateSwapChainForHwndFn>(factory, 15)(factory, dev, presentWindow, ref sc, IntPtr.Zero, IntPtr.Zero, out swap);
            }
            if (hr < 0 || swap == IntPtr.Zero)
                return Fail("UNSUPPORTED", "CreateSwapChainForHwnd " + (uint)hr, 3);
            tearing = (((uint)sc.Flags) & 0x800u) != 0;
            // Flag 3 stops DXGI from reacting to window changes and to Alt+Enter on the presenter
            // window.
            Com.Fn<Com.MakeWindowAssociationFn>(factory, 8)(factory, presentWindow,
                3 /*NO_WINDOW_CHANGES | NO_ALT_ENTER*/);
            IntPtr swap2 = Com.Query(swap, Com.IID_IDXGISwapChain2);
            waitable = IntPtr.Zero;
            // Without IDXGISwapChain2 there is neither a latency limit nor a waitable handle.
            // waitable stays zero, and the start event reports it as false.
            if (swap2 != IntPtr.Zero) {
                Com.Fn<Com.SetMaxLatencyFn>(swap2, 31)(swap2, (uint)maxLatency);
                waitable = Com.Fn<Com.GetWaitableFn>(swap2, 33)(swap2);
            }
            bool scrgbColorSpace = false;
            uint scrgbSupport = 0;
            // Only the HDR path tries color space 1. scrgbColorSpace records whether setting it
            // succeeded and scrgbSupport the flags returned by the support check; both are only
            // reported in the start event.
            if (hdrOutput) {
                IntPtr swap3 = Com.Query(swap, Com.IID_IDXGISwapChain3);
                if (swap3 != IntPtr.Zero) {
                    // DXGI_COLOR_SPACE_RGB_FULL_G10_NONE_P709
                    Com.Fn<Com.CheckColorSpaceSupportFn>(swap3, 37)(swap3, 1, out scrgbSupport);
                    scrgbColorSpace = Com.Fn<Com.SetColorSpace1Fn>(swap3, 38)(swap3, 1) >= 0;
                    Com.Release(swap3);
                }
            }
            // backTex is buffer 0 of the swap chain, and the render target view on it is the final
            // destination of presentation. backTex itself is kept only so it can be released at
            // exit.
            IntPtr backTex; Guid tex2dIid = Com.IID_ID3D11Texture2D;
            hr = Com.Fn<Com.GetBufferFn>(swap, 9)(swap, 0, ref tex2dIid, out backTex);
            if (hr < 0) return Fail("FAIL", "GetBuffer " + (uint)hr, 2);
            hr = Com.Fn<Com.CreateRtvFn>(dev, 9)(dev, backTex, IntPtr.Zero, out backRtv);
            if (hr < 0) return Fail("FAIL", "CreateRenderTargetView " + (uint)hr, 2);
            // Persistent mid texture at output size.
            Tex2DDesc midDesc = new Tex2DDesc { Width = (uint)outW, Height = (uint)outH, MipLevels = 1, ArraySize = 1,
                Format = swapFormat, SampleCount = 1, SampleQuality = 0, Usage = 0,
                BindFlags = 0x28 /*SHADER_RESOURCE | RENDER_TARGET*/, CPUAccessFlags = 0, MiscFlags = 0 };
            IntPtr midTex;
            hr = Com.Fn<Com.CreateTexture2DFn>(dev, 5)(dev, ref midDesc, IntPtr.Zero, out midTex);
            if (hr < 0) return Fail("FAIL", "mid texture " + (uint)hr, 2);
            Com.Fn<Com.CreateRtvFn>(dev, 9)(dev, midTex, IntPtr.Zero, out midRtv);
            SrvDesc srvDesc = new SrvDesc { Format = swapFormat, ViewDimension = 4 /*TEXTURE2D*/, MostDetailedMip = 0, MipLevels = 1 };
            Com.Fn<Com.CreateSrvFn>(dev, 7)(dev, midTex, ref srvDesc, out midSrv);

            // These device-method delegates are fetched once and reused for many resources,
            // including the source-sized set rebuilt inside the loop.
            Com.CreateTexture2DFn createTex = Com.Fn<Com.CreateTexture2DFn>(dev, 5);
            Com.CreateRtvFn createRtv = Com.Fn<Com.CreateRtvFn>(dev, 9);
            Com.CreateSrvFn createSrv = Com.Fn<Com.CreateSrvFn>(dev, 7);
            Com.CreatePsFn createPs = Com.Fn<Com.CreatePsFn>(dev, 15);
            Com.CreateVsFn createVs = Com.Fn<Com.CreateVsFn>(dev, 12);

            // Shaders
            string compileError;
            // Any compile failure ends the run with code 3 and the compiler message. Some pixel
            // shaders are created right after their compile and others further down, but every
            // blob is kept until exit and released there.
            IntPtr vsBlob = Compile("VSMain", "vs_5_0", out compileError);
            if (vsBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "VS compile: " + compileError, 3);
            IntPtr scaleBlob = Compile("PSScale", "ps_5_0", out compileError);
            if (scaleBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSScale compile: " + compileError, 3);
            IntPtr sharpenBlob = Compile("PSSharpen", "ps_5_0", out compileError);
            if (sharpenBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSSharpen compile: " + compileError, 3);
            IntPtr reduceBlob = Compile("PSReduce", "ps_5_0", out compileError);
            if (reduceBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSReduce compile: " + compileError, 3);
            IntPtr motionBlob = Compile("PSMotion", "ps_5_0", out compileError);
            if (motionBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSMotion compile: " + compileError, 3);
            IntPtr synthBlob = Compile("PSSynth", "ps_5_0", out compileError);
            if (synthBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSSynth compile: " + compileError, 3);
            IntPtr motionFineBlob = Compile("PSMotionFine", "ps_5_0", out compileError);
            if (motionFineBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSMotionFine compile: " + compileError, 3);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(motionFineBlob, 3)(motionFineBlob), Com.Fn<Com.BlobSizeFn>(motionFineBlob, 4)(motionFineBlob), IntPtr.Zero, out psMotionFine);
            IntPtr motionVoteBlob = Compile("PSMotionVote", "ps_5_0", out compileError);
            if (motionVoteBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSMotionVote compile: " + compileError, 3);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(motionVoteBlob, 3)(motionVoteBlob), Com.Fn<Com.BlobSizeFn>(motionVoteBlob, 4)(motionVoteBlob), IntPtr.Zero, out psMotionVote);
            IntPtr motionAltBlob = Compile("PSMotionAlt", "ps_5_0", out compileError);
            if (motionAltBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSMotionAlt compile: " + compileError, 3);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(motionAltBlob, 3)(motionAltBlob), Com.Fn<Com.BlobSizeFn>(motionAltBlob, 4)(motionAltBlob), IntPtr.Zero, out psMotionAlt);
            IntPtr priorBlob = Compile("PSPrior", "ps_5_0", out compileError);
            if (priorBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSPrior compile: " + compileError, 3);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(priorBlob, 3)(priorBlob), Com.Fn<Com.BlobSizeFn>(priorBlob, 4)(priorBlob), IntPtr.Zero, out psPrior);
            IntPtr quarterBlob = Compile("PSQuarter", "ps_5_0", out compileError);
            if (quarterBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSQuarter compile: " + compileError, 3);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(quarterBlob, 3)(quarterBlob), Com.Fn<Com.BlobSizeFn>(quarterBlob, 4)(quarterBlob), IntPtr.Zero, out psQuarter);
            IntPtr staticBlob = Compile("PSStatic", "ps_5_0", out compileError);
            if (staticBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSStatic compile: " + compileError, 3);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(staticBlob, 3)(staticBlob), Com.Fn<Com.BlobSizeFn>(staticBlob, 4)(staticBlob), IntPtr.Zero, out psStatic);
            IntPtr lumaBlob = Compile("PSLuma", "ps_5_0", out compileError);
            if (lumaBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSLuma compile: " + compileError, 3);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(lumaBlob, 3)(lumaBlob), Com.Fn<Com.BlobSizeFn>(lumaBlob, 4)(lumaBlob), IntPtr.Zero, out psLuma);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(motionBlob, 3)(motionBlob), Com.Fn<Com.BlobSizeFn>(motionBlob, 4)(motionBlob), IntPtr.Zero, out psMotion);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(synthBlob, 3)(synthBlob), Com.Fn<Com.BlobSizeFn>(synthBlob, 4)(synthBlob), IntPtr.Zero, out psSynth);
            // Among the frame-generation shader objects, motion and synthesis are the ones tested
            // before setup continues.
            if (psMotion == IntPtr.Zero || psSynth == IntPtr.Zero)
                return Fail("UNSUPPORTED", "frame generation shader objects unavailable", 3);
            IntPtr overlayVsBlob = Compile("VSOverlay", "vs_5_0", out compileError);
            if (overlayVsBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "VSOverlay compile: " + compileError, 3);
            // --overlay-debug=solid switches to the solid overlay pixel shader; the overlay vertex
            // shader is the same in both cases.
            IntPtr overlayPsBlob = Compile(Arg(args, "overlay-debug", "") == "solid" ? "PSOverlaySolid" : "PSOverlay", "ps_5_0", out compileError);
            if (overlayPsBlob == IntPtr.Zero) return Fail("UNSUPPORTED", "PSOverlay compile: " + compileError, 3);
            createVs(dev, Com.Fn<Com.BlobPtrFn>(overlayVsBlob, 3)(overlayVsBlob), Com.Fn<Com.BlobSizeFn>(overlayVsBlob, 4)(overlayVsBlob), IntPtr.Zero, out vsOverlay);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(overlayPsBlob, 3)(overlayPsBlob), Com.Fn<Com.BlobSizeFn>(overlayPsBlob, 4)(overlayPsBlob), IntPtr.Zero, out psOverlay);

            // Overlay text surface
            Tex2DDesc overlayDesc = new Tex2DDesc { Width = 1100, Height = 64, MipLevels = 1, ArraySize = 1,
                Format = 87, SampleCount = 1, SampleQuality = 0, Usage = 0,
                BindFlags = 8 /*SHADER_RESOURCE*/, CPUAccessFlags = 0, MiscFlags = 0 };
            hr = createTex(dev, ref overlayDesc, IntPtr.Zero, out overlayTex);
            if (hr < 0) return Fail("FAIL", "overlay texture " + (uint)hr, 2);
            SrvDesc overlaySrvDesc = new SrvDesc { Format = 87, ViewDimension = 4, MostDetailedMip = 0, MipLevels = 1 };
            createSrv(dev, overlayTex, ref overlaySrvDesc, out overlaySrv);
            BlendDesc blendDesc = new BlendDesc();
            // SRC_ALPHA / INV_SRC_ALPHA for colour, ONE / ZERO for alpha
            blendDesc.Rt0 = new RtBlendDesc { BlendEnable = 1, SrcBlend = 5, DestBlend = 6, BlendOp = 1,
                SrcBlendAlpha = 2, DestBlendAlpha = 1, BlendOpAlpha = 1, WriteMask = 15 };
            // blendHr and whether blendState is non-zero are reported in the start event. A failed
            // blend state does not stop the run.
            int blendHr = Com.Fn<Com.CreateBlendStateFn>(dev, 20)(dev, ref blendDesc, out blendState);
            // Bitmap and font are sized to match the overlay texture. They are kept on the session
            // and disposed after the loop.
            overlayBitmap = new Bitmap(1100, 64, PixelFormat.Format32bppArgb);
            overlayFont = new Font("Consolas", 18f, FontStyle.Bold, GraphicsUnit.Pixel);
            Action<string> drawOverlay = RenderOverlay;
            // A first caption is drawn so the overlay texture has content before the first stats
            // event; later captions come from the stats block.
            drawOverlay("DRIVEWARD native output");

            createVs(dev, Com.Fn<Com.BlobPtrFn>(vsBlob, 3)(vsBlob), Com.Fn<Com.BlobSizeFn>(vsBlob, 4)(vsBlob), IntPtr.Zero, out vs);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(scaleBlob, 3)(scaleBlob), Com.Fn<Com.BlobSizeFn>(scaleBlob, 4)(scaleBlob), IntPtr.Zero, out psScale);
            createPs(dev, Com.Fn<Com.BlobPtrFn>(sharpenBlob, 3)(sharpenBlob), Com.Fn<Com.BlobSizeFn>(sharpenBlob, 4)(sharpenBlob), IntPtr.Zero, out psSharp);
            IntPtr psReduce;
            createPs(dev, Com.Fn<Com.BlobPtrFn>(reduceBlob, 3)(reduceBlob), Com.Fn<Com.BlobSizeFn>(reduceBlob, 4)(reduceBlob), IntPtr.Zero, out psReduce);
            // The vertex shader and the scale, sharpen and reduce shaders must all exist;
            // otherwise the run ends with code 3.
            if (vs == IntPtr.Zero || psScale == IntPtr.Zero || psSharp == IntPtr.Zero || psReduce == IntPtr.Zero)
                return Fail("UNSUPPORTED", "shader objects unavailable", 3);

            // 64x36 thumbnail used to detect unique source frames
            Tex2DDesc reduceDesc = new Tex2DDesc { Width = 64, Height = 36, MipLevels = 1, ArraySize = 1,
                Format = swapFormat, SampleCount = 1, SampleQuality = 0, Usage = 0,
                BindFlags = 32 /*RENDER_TARGET*/, CPUAccessFlags = 0, MiscFlags = 0 };
            IntPtr reduceTex;
            hr = createTex(dev, ref reduceDesc, IntPtr.Zero, out reduceTex);
            if (hr < 0) return Fail("FAIL", "reduce texture " + (uint)hr, 2);
            IntPtr reduceRtv;
            createRtv(dev, reduceTex, IntPtr.Zero, out reduceRtv);
            // The three staging textures form a ring, so the CPU reads a copy the GPU finished
            // earlier instead of the one just queued.
            IntPtr[] stagingTex = new IntPtr[3];
            for (int si = 0; si < 3; si++) {
                Tex2DDesc stagingDesc = new Tex2DDesc { Width = 64, Height = 36, MipLevels = 1, ArraySize = 1,
                    Format = swapFormat, SampleCount = 1, SampleQuality = 0, Usage = 3 /*STAGING*/,
                    BindFlags = 0, CPUAccessFlags = 0x20000 /*CPU_ACCESS_READ*/, MiscFlags = 0 };
                hr = createTex(dev, ref stagingDesc, IntPtr.Zero, out stagingTex[si]);
                if (hr < 0) return Fail("FAIL", "staging texture " + (uint)hr, 2);
            }
            // Each hashed thumbnail row is 64 pixels times this size: 256 bytes on the 4-byte
            // format and 512 on format 10. Row padding beyond that is not hashed.
            uint bytesPerPixel = swapFormat == 10u ? 8u : 4u;
            SamplerDesc samplerDesc = new SamplerDesc { Filter = 0x15 /*MIN_MAG_MIP_LINEAR*/, AddressU = 3, AddressV = 3, AddressW = 3,
                MipLODBias = 0f, MaxAnisotropy = 1, ComparisonFunc = 8, MinLOD = 0f, MaxLOD = 3.4e38f };
            IntPtr sampler;
            // One linear sampler bound to slot 0 serves every pass that samples a texture.
            Com.Fn<Com.CreateSamplerFn>(dev, 23)(dev, ref samplerDesc, out sampler);
            // The 80-byte constant buffer holds the Params block. It has default usage, so each
            // pass fills it with UpdateSubresource rather than Map.
            BufDesc cbDesc = new BufDesc { ByteWidth = 80, Usage = 0, BindFlags = 4 /*CONSTANT_BUFFER*/, CPUAccessFlags = 0, MiscFlags = 0, StructureByteStride = 0 };
            Com.Fn<Com.CreateBufferFn>(dev, 3)(dev, ref cbDesc, IntPtr.Zero, out cb);

            // Windows Graphics Capture
            IntPtr winrtDevice;
            // The WinRT device wraps this same D3D11 device, so textures delivered by the capture
            // pool can be copied directly with this device's context.
            hr = Win.CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out winrtDevice);
            if (hr < 0 || winrtDevice == IntPtr.Zero)
                return Fail("UNSUPPORTED", "CreateDirect3D11DeviceFromDXGIDevice " + (uint)hr, 3);
            IntPtr itemClass = HString("Windows.Graphics.Capture.GraphicsCaptureItem");
            Guid interopIid = Com.IID_IGraphicsCaptureItemInterop;
            IntPtr itemInterop;
            hr = Win.RoGetActivationFactory(itemClass, ref interopIid, out itemInterop);
            Win.WindowsDeleteString(itemClass);
            if (hr < 0 || itemInterop == IntPtr.Zero)
                return Fail("UNSUPPORTED", "GraphicsCaptureItem factory " + (uint)hr + " (Windows Graphics Capture unavailable)", 3);
            Guid itemIid = Com.IID_IGraphicsCaptureItem;
            IntPtr captureItem;
            // If the capture item cannot be created for the target window, the run ends with code
            // 3.
            hr = Com.Fn<Com.CreateForWindowFn>(itemInterop, 3)(itemInterop, target, ref itemIid, out captureItem);
            if (hr < 0 || captureItem == IntPtr.Zero)
                return Fail("UNSUPPORTED", "CreateForWindow " + (uint)hr + " (window refused capture)", 3);
            SizeInt32 itemSize;
            // The item's size fixes the pool's buffer size when the pool is created. Later size
            // changes are handled per frame through the frame's texture description and content
            // size.
            Com.Fn<Com.GetSizeFn>(captureItem, 7)(captureItem, out itemSize);
            if (itemSize.Width <= 0 || itemSize.Height <= 0)
                return Fail("UNSUPPORTED", "capture item has no size", 3);
            IntPtr poolClass = HString("Windows.Graphics.Capture.Direct3D11CaptureFramePool");
            Guid poolStaticsIid = Com.IID_IDirect3D11CaptureFramePoolStatics2;
            IntPtr poolStatics;
            hr = Win.RoGetActivationFactory(poolClass, ref poolStaticsIid, out poolStatics);
            Win.WindowsDeleteString(poolClass);
            if (hr < 0 || poolStatics == IntPtr.Zero)
                return Fail("UNSUPPORTED", "Direct3D11CaptureFramePool statics " + (uint)hr, 3);
            IntPtr framePool;
            // The free-threaded pool keeps 2 buffers in the swap chain's format, and the loop
            // polls it with TryGetNextFrame. Each frame is therefore released quickly after its
            // copy so a buffer is free again.
            hr = Com.Fn<Com.CreateFreeThreadedFn>(poolStatics, 6)(poolStatics, winrtDevice, colorFormat, 2, itemSize, out framePool);
            if (hr < 0 || framePool == IntPtr.Zero)
                return Fail("UNSUPPORTED", "CreateFreeThreaded " + (uint)hr, 3);
            IntPtr session;
            hr = Com.Fn<Com.CreateCaptureSessionFn>(framePool, 10)(framePool, captureItem, out session);
            if (hr < 0 || session == IntPtr.Zero)
                return Fail("UNSUPPORTED", "CreateCaptureSession " + (uint)hr, 3);
            // Each optional session interface is queried separately and used only when present. On
            // systems without it, the start event reports false for cursor capture, border removal
            // or the minimum update interval.
            IntPtr session2 = Com.Query(session, Com.IID_IGraphicsCaptureSession2);
            bool cursorSettingApplied = false;
            if (session2 != IntPtr.Zero)
                cursorSettingApplied = Com.Fn<Com.PutBoolFn>(session2, 7)(session2, (byte)(cursorCapture ? 1 : 0)) >= 0;
            IntPtr session3 = Com.Query(session, Com.IID_IGraphicsCaptureSession3);
            bool borderDisabled = false;
            if (session3 != IntPtr.Zero)
                borderDisabled = Com.Fn<Com.PutBoolFn>(session3, 7)(session3, 0) >= 0;
            IntPtr session5 = Com.Query(session, Com.IID_IGraphicsCaptureSession5);
            bool minUpdateApplied = false;
            long minUpdateDefaultTicks = -1, minUpdateNowTicks = -1;
            int minUpdateHr = 0;
            if (session5 != IntPtr.Zero) {
                // The interval is read before and after the write, so the start event shows both
                // the OS default and the value now in effect. Requests are in microseconds, while
                // TimeSpan ticks are 100 ns, so the default 1000 µs is written as 10000 ticks,
                // which is 1 ms.
                Com.Fn<Com.GetTimeSpanFn>(session5, 6)(session5, out minUpdateDefaultTicks);
                if (minUpdateUsArg > 0) {
                    minUpdateHr = Com.Fn<Com.PutTimeSpanFn>(session5, 7)(session5, minUpdateUsArg * 10L);
                    minUpdateApplied = minUpdateHr >= 0;
                }
                Com.Fn<Com.GetTimeSpanFn>(session5, 6)(session5, out minUpdateNowTicks);
            }
            // Capture starts only after all pool and session settings above are in place. Frames
            // can queue in the pool before the loop begins polling.
            hr = Com.Fn<Com.StartCaptureFn>(session, 6)(session);
            if (hr < 0) return Fail("UNSUPPORTED", "StartCapture " + (uint)hr, 3);

            // Every source-sized handle starts at zero, so the first frame sees srcTex ==
            // IntPtr.Zero and builds the whole set.
            srcTex = IntPtr.Zero; srcSrv = IntPtr.Zero; srcW = 0; srcH = 0;
            prevTex = IntPtr.Zero; prevSrv = IntPtr.Zero;
            genTex = IntPtr.Zero; genRtv = IntPtr.Zero; genSrv = IntPtr.Zero;
            motionTex = IntPtr.Zero; motionRtv = IntPtr.Zero; motionSrv = IntPtr.Zero;
            voteTex = IntPtr.Zero; voteRtv = IntPtr.Zero; voteSrv = IntPtr.Zero;
            vote2Tex = IntPtr.Zero; vote2Rtv = IntPtr.Zero; vote2Srv = IntPtr.Zero;
            // The static, prior, quarter, coarse-alternate and luma textures are locals, while
            // their views are session fields that the helpers use. The locals are kept only so the
            // textures can be released.
            IntPtr[] staticTex = new IntPtr[2];
            staticRtv = new IntPtr[2];
            staticSrv = new IntPtr[2];
            staticIdx = 0;
            IntPtr[] priorTex = new IntPtr[2];
            priorRtv = new IntPtr[2];
            priorSrv = new IntPtr[2];
            priorIdx = 0;
            motionW = 0; motionH = 0;
            IntPtr qPrevTex = IntPtr.Zero; qPrevRtv = IntPtr.Zero; qPrevSrv = IntPtr.Zero;
            IntPtr qCurTex = IntPtr.Zero; qCurRtv = IntPtr.Zero; qCurSrv = IntPtr.Zero;
            coarseTex = IntPtr.Zero; coarseRtv = IntPtr.Zero; coarseSrv = IntPtr.Zero;
            IntPtr coarseAltTex = IntPtr.Zero; coarseAltRtv = IntPtr.Zero; coarseAltSrv = IntPtr.Zero;
            IntPtr lumaPrevTex = IntPtr.Zero; lumaPrevRtv = IntPtr.Zero; lumaPrevSrv = IntPtr.Zero;
            IntPtr lumaCurTex = IntPtr.Zero; lumaCurRtv = IntPtr.Zero; lumaCurSrv = IntPtr.Zero;
            qW = 0; qH = 0; coarseW = 0; coarseH = 0;

            // SW_SHOWNA shows the presenter without activating it. The topmost SetWindowPos then
            // puts it above the game without taking focus.
            Win.ShowWindow(presentWindow, 8 /*SW_SHOWNA*/);
            Win.SetWindowPos(presentWindow, new IntPtr(-1) /*HWND_TOPMOST*/, monitorInfo.rcMonitor.Left, monitorInfo.rcMonitor.Top, outW, outH, 0x0010 /*SWP_NOACTIVATE*/);
            // The control channel runs on a background thread, so it cannot keep the process alive
            // on its own. The loop reads the pending fields at the top of every pass.
            Thread stdinThread = new Thread(StdinLoop) { IsBackground = true };
            stdinThread.Start();

            CultureInfo inv = CultureInfo.InvariantCulture;
            // J escapes only the device name and the finish reason. The mode, sharpener and
            // frame-generation strings go in as given because each has already been matched
            // against its lookup table.
            Say("{\"event\":\"start\",\"backend\":\"Windows Graphics Capture + Direct3D11 flip-model presentation\",\"host\":\"managed-dotnet-4.8\",\"target_hwnd\":" + hwnd
                + ",\"source_size\":[" + itemSize.Width + "," + itemSize.Height
                + "],\"output_size\":[" + outW + "," + outH
                + "],\"monitor\":[" + monitorInfo.rcMonitor.Left + "," + monitorInfo.rcMonitor.Top
                + "],\"mode\":\"" + mode
                + "\",\"sharpen\":\"" + sharpen
                + "\",\"sharpness\":" + sharpness.ToString(inv)
                + ",\"vsync\":" + vsync
                + ",\"max_frame_latency\":" + maxLatency
                + ",\"tearing_allowed\":" + (tearing ? "true" : "false")
                + ",\"waitable\":" + (waitable != IntPtr.Zero ? "true" : "false")
                + ",\"cursor_capture\":" + (cursorCapture ? "true" : "false")
                + ",\"cursor_setting_applied\":" + (cursorSettingApplied ? "true" : "false")
                + ",\"capture_border_disabled\":" + (borderDisabled ? "true" : "false")
                + ",\"click_through\":" + (clickThrough ? "true" : "false")
                + ",\"layered\":" + (layeredApplied ? "true" : "false")
                + ",\"feature_level\":" + created
                + ",\"presenter_hwnd\":" + presentWindow.ToInt64()
                + ",\"output_color_space\":" + outputColorSpace
                + ",\"output_bits_per_color\":" + outputBits
                + ",\"output_max_nits\":" + outputMaxNits.ToString("F0", inv)
                + ",\"hdr_path\":" + (hdrOutput ? "true" : "false")
                + ",\"pixel_format\":" + swapFormat
                + ",\"scrgb_color_space_applied\":" + (scrgbColorSpace ? "true" : "false")
                + ",\"scrgb_support_flags\":" + scrgbSupport
                + ",\"min_update_interval_supported\":" + (session5 != IntPtr.Zero ? "true" : "false")
                + ",\"min_update_interval_requested_us\":" + minUpdateUsArg
                + ",\"min_update_interval_applied\":" + (minUpdateApplied ? "true" : "false")
                + ",\"min_update_interval_hr\":" + (uint)minUpdateHr
                + ",\"min_update_interval_os_default_ticks\":" + minUpdateDefaultTicks
                + ",\"min_update_interval_now_ticks\":" + minUpdateNowTicks
                + ",\"frame_generation\":\"" + fgMode
                + "\",\"fg_block_px\":" + fgBlock
                + ",\"refresh_hz\":" + refreshHz.ToString("F0", inv)
                + ",\"monitor_device\":\"" + J(monitorDevice)
                + "\",\"overlay\":" + (overlayOn ? "true" : "false")
                + ",\"overlay_blend_hr\":" + (uint)blendHr
                + ",\"overlay_blend_state\":" + (blendState != IntPtr.Zero ? "true" : "false")
                + ",\"clip_cursor\":" + (wantClipCursor ? "true" : "false")
                + ",\"resize_requested\":" + (resizeWidth <= 0 ? "null" : "[" + resizeWidth + "," + resizeHeight + "]")
                + ",\"resize_ok\":" + (resized ? "true" : "false")
                + ",\"window_rect_original\":" + (resizeWidth <= 0 ? "null" : "[" + resizeOriginal.Left + "," + resizeOriginal.Top + "," + (resizeOriginal.Right - resizeOriginal.Left) + "," + (resizeOriginal.Bottom - resizeOriginal.Top) + "]")
                + ",\"window_rect_resized\":" + (!resized ? "null" : "[" + resizeApplied.Left + "," + resizeApplied.Top + "," + (resizeApplied.Right - resizeApplied.Left) + "," + (resizeApplied.Bottom - resizeApplied.Top) + "]")
                + "}");

            // These counters and lists are set up once per run. The window* counters are also
            // reset each time a stats event is written.
            sourceFormatSeen = 0;
            long captured = 0;
            presented = 0;
            long sourceResizes = 0;
            double startMs = NowMs();
            double lastStatsMs = startMs;
            lastPresentAt = 0.0;
            latency = new List<double>();
            presentGaps = new List<double>();
            List<double> captureGaps = new List<double>();
            double lastCaptureMs = 0.0;
            long windowCaptured = 0;
            windowPresented = 0;
            double windowStartMs = startMs;
            int idleSpins = 0;
            // stagingPrimed counts the first two frames after each source rebuild, when no
            // thumbnail copy is yet old enough to read.
            int stagingIndex = 0;
            int stagingPrimed = 0;
            ulong lastHash = 0;
            bool haveHash = false;
            long uniqueFrames = 0, sampledFrames = 0, duplicateFrames = 0, mapBusy = 0, windowUnique = 0, windowSampled = 0;
            // Context-method delegates are resolved once before the loop and kept in session
            // fields, where PresentFrame and the other helper methods reach them too.
            mapRes = Com.Fn<Com.MapFn>(ctx, 14);
            unmapRes = Com.Fn<Com.UnmapFn>(ctx, 15);
            setViewports = Com.Fn<Com.RSSetViewportsFn>(ctx, 44);
            fullViewport = new Viewport[] { new Viewport { X = 0f, Y = 0f, W = outW, H = outH, MinZ = 0f, MaxZ = 1f } };
            Viewport[] reduceViewport = new Viewport[] { new Viewport { X = 0f, Y = 0f, W = 64f, H = 36f, MinZ = 0f, MaxZ = 1f } };
            ctxDraw = Com.Fn<Com.DrawFn>(ctx, 13);
            Com.TryGetNextFrameFn tryGetNextFrame = Com.Fn<Com.TryGetNextFrameFn>(framePool, 7);
            present = Com.Fn<Com.PresentFn>(swap, 8);
            copyRes = Com.Fn<Com.CopyResourceFn>(ctx, 47);
            updateSub = Com.Fn<Com.UpdateSubresourceFn>(ctx, 48);
            psSetSrv = Com.Fn<Com.PSSetShaderResourcesFn>(ctx, 8);
            omSet = Com.Fn<Com.OMSetRenderTargetsFn>(ctx, 33);
            // State that no pass changes is set once. There is no input layout and the topology is
            // a triangle list, so each Draw(3, 0) supplies only vertex indices.
            Com.Fn<Com.IASetInputLayoutFn>(ctx, 17)(ctx, IntPtr.Zero);
            Com.Fn<Com.IASetTopologyFn>(ctx, 24)(ctx, 4 /*TRIANGLELIST*/);
            Com.Fn<Com.VSSetShaderFn>(ctx, 11)(ctx, vs, IntPtr.Zero, 0);
            Com.Fn<Com.PSSetSamplersFn>(ctx, 10)(ctx, 0, 1, new IntPtr[] { sampler });
            Com.Fn<Com.PSSetConstantBuffersFn>(ctx, 16)(ctx, 0, 1, new IntPtr[] { cb });
            // VSSetConstantBuffers shares the signature
            Com.Fn<Com.PSSetConstantBuffersFn>(ctx, 7)(ctx, 0, 1, new IntPtr[] { cb });
            Com.Fn<Com.RSSetViewportsFn>(ctx, 44)(ctx, 1, new Viewport[] { new Viewport { X = 0f, Y = 0f, W = outW, H = outH, MinZ = 0f, MaxZ = 1f } });
            // These are the outcome values when the loop ends because a stop was requested. Every
            // other exit path overwrites them.
            status = "stopped";
            reason = "stop requested";
            getRemoved = Com.Fn<Com.GetDeviceRemovedReasonFn>(dev, 39);

            // Frame generation pacing state
            cw = 0; ch = 0;
            pairTotal = 0; pairDone = 0;
            // activeMultiplier is only reported, in the stats event and the overlay caption.
            int activeMultiplier = 1;
            pairStartMs = 0.0; pairDtMs = 0.0; lastRealCaptureMs = 0.0;
            bool warm = false;
            string adaptiveDecision = "";
            double minDequeueMs = -1.0;
            long anchorsFromArrival = 0, pairsDtClamped = 0, anchorsClampedHigh = 0, pairsFinishedFirst = 0;
            generated = 0; windowGenerated = 0; fgPairs = 0;
            long pairsSkipped = 0;
            slotLateness = new List<double>();
            long pairsAbandoned = 0, windowPairsAbandoned = 0, windowPairs = 0;
            slotsSkipped = 0; windowSlotsSkipped = 0;
            long pairsCapped = 0;
            List<int> abandonHistory = new List<int>();
            presentCostEma = 0.0;
            // effectiveMax caps a fixed multiplier. It starts at the requested value and moves up
            // or down by one based on the abandonment history; in adaptive or off modes it is 4
            // and never changes.
            int effectiveMax = fgValue > 0 ? fgValue : 4;

            // GPU timing queries
            QueryDesc disjointDesc = new QueryDesc { Query = 3 /*TIMESTAMP_DISJOINT*/, MiscFlags = 0 };
            QueryDesc timestampDesc = new QueryDesc { Query = 2 /*TIMESTAMP*/, MiscFlags = 0 };
            qDisj = new IntPtr[8]; qT0 = new IntPtr[8]; qT1 = new IntPtr[8];
            mDisj = new IntPtr[8]; mT0 = new IntPtr[8]; mT1 = new IntPtr[8];
            qPending = new bool[8]; qGen = new bool[8]; mPending = new bool[8];
            qHead = 0; mHead = 0;
            gpuTimingOk = true;
            Com.CreateQueryFn createQuery = Com.Fn<Com.CreateQueryFn>(dev, 24);
            qBegin = Com.Fn<Com.BeginQueryFn>(ctx, 27);
            qEnd = Com.Fn<Com.EndQueryFn>(ctx, 28);
            qGetData = Com.Fn<Com.GetDataFn>(ctx, 29);
            for (int qi = 0; qi < 8 && gpuTimingOk; qi++) {
                if (createQuery(dev, ref disjointDesc, out qDisj[qi]) < 0 || createQuery(dev, ref timestampDesc, out qT0[qi]) < 0
                    || createQuery(dev, ref timestampDesc, out qT1[qi]) < 0 || createQuery(dev, ref disjointDesc, out mDisj[qi]) < 0
                    || createQuery(dev, ref timestampDesc, out mT0[qi]) < 0 || createQuery(dev, ref timestampDesc, out mT1[qi]) < 0)
                    gpuTimingOk = false;
            }
            gpuMsReal = new List<double>();
            gpuMsGen = new List<double>();
            gpuMsMotion = new List<double>();
            gpuTimingDisjoint = 0; qdNotReady = 0; qdErrors = 0;
            qdLastHr = 0; qdLastErr = 0; qdDisjointSize = 16;
            readTiming = ReadTiming;
            harvestTiming = HarvestTiming;

            // Motion field statistics
            fieldStaging = new IntPtr[3];
            fieldIndex = 0; fieldPrimed = 0; fieldW = 0; fieldH = 0;
            activeFractions = new List<double>();
            riskyFractions = new List<double>();
            windowRiskyMax = 0.0; windowActiveMax = 0.0; fieldSamples = 0;

            // Present-to-scanout statistics
            presentTimes = new double[256];
            presentIds = new uint[256];
            lastStatsPresentCount = 0;
            scanoutLatency = new List<double>();
            frameStatsDisjoint = 0; frameStatsErrors = 0; frameStatsSamples = 0;
            frameStatsOk = true;
            getLastPresentCount = Com.Fn<Com.GetLastPresentCountFn>(swap, 17);
            getFrameStats = Com.Fn<Com.GetFrameStatisticsFn>(swap, 16);
            // Helper methods are bound to delegates once. A false return from presentFrame or
            // serviceSlot ends the loop.
            presentFrame = PresentFrame;
            runPass = RunPass;
            Action estimateMotion = RunMotionPasses;
            runSynth = Synthesize;
            Action<int, int> dumpPairFrames = DumpPair;
            Func<bool> serviceSlot = RenderNextSlot;

            // The try covers only the loop. An exception sets status FAIL with its type and
            // message, and the finish event and cleanup below still run.
            try {
                while (!stopRequested) {
                    MSG msg;
                    // All queued window messages are dispatched on every pass, so WndProc keeps
                    // running on this same thread.
                    while (Win.PeekMessageW(out msg, IntPtr.Zero, 0, 0, 1 /*PM_REMOVE*/)) {
                        Win.TranslateMessage(ref msg);
                        Win.DispatchMessageW(ref msg);
                    }
                    // The duration is measured from startMs, which is taken after capture has
                    // started.
                    if (seconds > 0 && NowMs() - startMs > seconds * 1000.0) { reason = "requested duration completed"; break; }
                    if (!Win.IsWindow(target)) { status = "source_closed"; reason = "target window closed"; break; }

                    // Commands from the control channel
                    if (pendingMode != null) {
                        // Values left by the control thread are applied here, between frames, and
                        // each pending field is then reset to null or -1. An unknown mode,
                        // sharpener or frame-generation name is discarded and the old setting
                        // stays.
                        int newMode;
                        // Both the int field and the string local change, so the next stats event
                        // and overlay caption show the new name.
                        if (Modes.TryGetValue(pendingMode, out newMode)) { this.mode = newMode; mode = pendingMode; }
                        pendingMode = null;
                    }
                    if (pendingSharpen != null) {
                        int newSharpen;
                        if (Sharpeners.TryGetValue(pendingSharpen, out newSharpen)) { sharpenMode = newSharpen; sharpen = pendingSharpen; }
                        pendingSharpen = null;
                    }
                    // -1 marks "nothing pending", so any non-negative value is applied as given.
                    if (pendingSharpness >= 0f) { sharpness = pendingSharpness; pendingSharpness = -1f; }
                    if (pendingHighlight >= 0f) { highlight = pendingHighlight; pendingHighlight = -1f; }
                    if (pendingVsync >= 0) { vsync = pendingVsync; pendingVsync = -1; }
                    if (pendingFg != null) {
                        int newFg;
                        if (FgModes.TryGetValue(pendingFg, out newFg)) {
                            // A new frame-generation setting resets effectiveMax to the new fixed
                            // value, or to 4, and clears the abandonment history, so cap
                            // adjustments start over.
                            fgValue = newFg;
                            fgMode = pendingFg;
                            effectiveMax = newFg > 0 ? newFg : 4;
                            abandonHistory.Clear();
                        }
                        pendingFg = null;
                    }
                    if (pendingOverlay >= 0) { overlayOn = pendingOverlay == 1; pendingOverlay = -1; }
                    if (pendingClip >= 0) { wantClipCursor = pendingClip == 1; pendingClip = -1; }

                    // Confine the cursor to the game's client area while it has focus
                    if (wantClipCursor) {
                        // While clipping is wanted, the clip is applied again on every pass while
                        // the game is in the foreground, so it follows window moves. It is
                        // released once when the game loses focus or clipping is switched off.
                        if (Win.GetForegroundWindow() == target) {
                            RECT client;
                            if (Win.GetClientRect(target, out client)) {
                                // Both corners are converted with ClientToScreen. For example, a
                                // client rect of 0,0-1280,720 whose origin is on screen at 100,50
                                // becomes 100,50-1380,770.
                                POINT topLeft = new POINT { X = client.Left, Y = client.Top };
                                POINT bottomRight = new POINT { X = client.Right, Y = client.Bottom };
                                Win.ClientToScreen(target, ref topLeft);
                                Win.ClientToScreen(target, ref bottomRight);
                                RECT clip = new RECT { Left = topLeft.X, Top = topLeft.Y, Right = bottomRight.X, Bottom = bottomRight.Y };
                                cursorClipped = Win.ClipCursor(ref clip);
                            }
                        } else if (cursorClipped) {
                            Win.ClipCursorRelease(IntPtr.Zero);
                            cursorClipped = false;
                        }
                    } else if (cursorClipped) {
                        Win.ClipCursorRelease(IntPtr.Zero);
                        cursorClipped = false;
                    }

                    IntPtr frame;
                    // A failed call ends the loop. A zero frame means nothing new has arrived.
                    hr = tryGetNextFrame(framePool, out frame);
                    if (hr < 0) { status = "FAIL"; reason = "TryGetNextFrame " + (uint)hr; break; }
                    if (frame == IntPtr.Zero) {
                        // With no new frame, the running pair's due slot is serviced. While a pair
                        // is unfinished the loop only yields so slots stay on time; otherwise it
                        // yields for up to 200 idle passes and then sleeps 1 ms, a wait kept short
                        // by the 1 ms timer period.
                        if (!serviceSlot()) break;
                        if (pairTotal > 0 && pairDone < pairTotal) Thread.Yield();
                        else if (++idleSpins < 200) Thread.Yield();
                        else { Thread.Sleep(1); idleSpins = 0; }
                        continue;
                    }

                    idleSpins = 0;
                    double arrivalMs = NowMs();
                    // Finish the running pair first if its last slot is close
                    if (pairTotal > 0 && pairDone < pairTotal && pairStartMs + (pairTotal - 1) * pairDtMs / pairTotal - arrivalMs <= 8.0) {
                        bool finished = true;
                        while (pairDone < pairTotal && !stopRequested) {
                            // Slot k of a pair is due at pairStartMs + k × pairDtMs / pairTotal.
                            // When 2 ms or more remain, the loop sleeps for that time minus 1 ms
                            // of margin; closer in, it only yields.
                            double slotMs = pairStartMs + pairDone * pairDtMs / pairTotal;
                            double nowMs = NowMs();
                            if (nowMs < slotMs) {
                                double waitMs = slotMs - nowMs;
                                if (waitMs >= 2.0) Thread.Sleep((int)(waitMs - 1.0));
                                else Thread.Yield();
                            } else if (!serviceSlot()) {
                                finished = false;
                                break;
                            }
                        }
                        pairsFinishedFirst++;
                        // If a slot fails, the new frame is released and the loop ends.
                        // pairsFinishedFirst counts the attempt in either case.
                        if (!finished) { Com.Release(frame); break; }
                    }

                    long systemTime;
                    // The frame's time and content size are read first. The surface is then
                    // unwrapped to a D3D11 texture through the DXGI interface access, and each
                    // intermediate reference is released as soon as it has been used.
                    Com.Fn<Com.GetTimeFn>(frame, 7)(frame, out systemTime);
                    SizeInt32 contentSize;
                    Com.Fn<Com.GetContentSizeFn>(frame, 8)(frame, out contentSize);
                    IntPtr surface;
                    Com.Fn<Com.GetSurfaceFn>(frame, 6)(frame, out surface);
                    IntPtr access = Com.Query(surface, Com.IID_IDirect3DDxgiInterfaceAccess);
                    IntPtr frameTex = IntPtr.Zero;
                    Guid frameTexIid = Com.IID_ID3D11Texture2D;
                    if (access != IntPtr.Zero) {
                        Com.Fn<Com.GetInterfaceFn>(access, 3)(access, ref frameTexIid, out frameTex);
                        Com.Release(access);
                    }
                    Com.Release(surface);
                    // A frame without a D3D11 texture is fatal rather than skipped.
                    if (frameTex == IntPtr.Zero) {
                        Com.Release(frame);
                        status = "FAIL";
                        reason = "frame surface has no D3D11 texture";
                        break;
                    }
                    Tex2DDesc frameDesc;
                    Com.Fn<Com.GetDescTexFn>(frameTex, 10)(frameTex, out frameDesc);

                    // The rebuild happens on the first frame and whenever the pool delivers a
                    // texture of a different size. A change in content size alone does not trigger
                    // it.
                    if (srcTex == IntPtr.Zero || (int)frameDesc.Width != srcW || (int)frameDesc.Height != srcH) {
                        // Source size changed: rebuild every source-sized resource
                        foreach (IntPtr old in new IntPtr[] {
                            srcSrv, srcTex, prevSrv, prevTex, genSrv, genRtv, genTex,
                            motionSrv, motionRtv, motionTex, voteSrv, voteRtv, voteTex, vote2Srv, vote2Rtv, vote2Tex,
                            staticSrv[0], staticRtv[0], staticTex[0], staticSrv[1], staticRtv[1], staticTex[1],
                            priorSrv[0], priorRtv[0], priorTex[0], priorSrv[1], priorRtv[1], priorTex[1],
                            qPrevSrv, qPrevRtv, qPrevTex, qCurSrv, qCurRtv, qCurTex,
                            coarseSrv, coarseRtv, coarseTex, coarseAltSrv, coarseAltRtv, coarseAltTex,
                            lumaPrevSrv, lumaPrevRtv, lumaPrevTex, lumaCurSrv, lumaCurRtv, lumaCurTex })
                            Com.Release(old);
                        // Each handle is zeroed after release. A failure partway through the
                        // rebuild then leaves only zero or newly created handles for the final
                        // cleanup.
                        srcSrv = IntPtr.Zero; srcTex = IntPtr.Zero;
                        prevSrv = IntPtr.Zero; prevTex = IntPtr.Zero;
                        genSrv = IntPtr.Zero; genRtv = IntPtr.Zero; genTex = IntPtr.Zero;
                        motionSrv = IntPtr.Zero; motionRtv = IntPtr.Zero; motionTex = IntPtr.Zero;
                        voteSrv = IntPtr.Zero; voteRtv = IntPtr.Zero; voteTex = IntPtr.Zero;
                        vote2Srv = IntPtr.Zero; vote2Rtv = IntPtr.Zero; vote2Tex = IntPtr.Zero;
                        qPrevSrv = IntPtr.Zero; qPrevRtv = IntPtr.Zero; qPrevTex = IntPtr.Zero;
                        qCurSrv = IntPtr.Zero; qCurRtv = IntPtr.Zero; qCurTex = IntPtr.Zero;
                        coarseSrv = IntPtr.Zero; coarseRtv = IntPtr.Zero; coarseTex = IntPtr.Zero;
                        coarseAltSrv = IntPtr.Zero; coarseAltRtv = IntPtr.Zero; coarseAltTex = IntPtr.Zero;
                        lumaPrevSrv = IntPtr.Zero; lumaPrevRtv = IntPtr.Zero; lumaPrevTex = IntPtr.Zero;
                        lumaCurSrv = IntPtr.Zero; lumaCurRtv = IntPtr.Zero; lumaCurTex = IntPtr.Zero;
                        staticSrv[0] = IntPtr.Zero; staticRtv[0] = IntPtr.Zero; staticTex[0] = IntPtr.Zero;
                        staticSrv[1] = IntPtr.Zero; staticRtv[1] = IntPtr.Zero; staticTex[1] = IntPtr.Zero;
                        priorSrv[0] = IntPtr.Zero; priorRtv[0] = IntPtr.Zero; priorTex[0] = IntPtr.Zero;
                        priorSrv[1] = IntPtr.Zero; priorRtv[1] = IntPtr.Zero; priorTex[1] = IntPtr.Zero;

                        // Source and previous textures copy the captured format and bind only as
                        // shader inputs (flag 8). The generated texture also binds as render
                        // target (40 = 0x28), so synthesis can write it and presentation can read
                        // it.
                        Tex2DDesc srcDesc = new Tex2DDesc { Width = frameDesc.Width, Height = frameDesc.Height, MipLevels = 1, ArraySize = 1,
                            Format = frameDesc.Format, SampleCount = 1, SampleQuality = 0, Usage = 0,
                            BindFlags = 8, CPUAccessFlags = 0, MiscFlags = 0 };
                        // Each creation failure in the rebuild releases the frame and its texture,
                        // then ends the loop with status FAIL and a reason naming the texture.
                        if (createTex(dev, ref srcDesc, IntPtr.Zero, out srcTex) < 0) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "source texture"; break;
                        }
                        SrvDesc frameSrvDesc = new SrvDesc { Format = frameDesc.Format, ViewDimension = 4, MostDetailedMip = 0, MipLevels = 1 };
                        createSrv(dev, srcTex, ref frameSrvDesc, out srcSrv);
                        if (createTex(dev, ref srcDesc, IntPtr.Zero, out prevTex) < 0) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "previous-frame texture"; break;
                        }
                        createSrv(dev, prevTex, ref frameSrvDesc, out prevSrv);
                        Tex2DDesc genDesc = new Tex2DDesc { Width = frameDesc.Width, Height = frameDesc.Height, MipLevels = 1, ArraySize = 1,
                            Format = frameDesc.Format, SampleCount = 1, SampleQuality = 0, Usage = 0,
                            BindFlags = 40, CPUAccessFlags = 0, MiscFlags = 0 };
                        if (createTex(dev, ref genDesc, IntPtr.Zero, out genTex) < 0) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "generated-frame texture"; break;
                        }
                        createRtv(dev, genTex, IntPtr.Zero, out genRtv);
                        createSrv(dev, genTex, ref frameSrvDesc, out genSrv);

                        // Motion textures hold one texel per block, rounded up. A 1920x1080 source
                        // with 8-pixel blocks gives 240x135, and a width of 1366 gives (1366 + 7)
                        // / 8 = 171.
                        motionW = Math.Max(1, ((int)frameDesc.Width + fgBlock - 1) / fgBlock);
                        motionH = Math.Max(1, ((int)frameDesc.Height + fgBlock - 1) / fgBlock);
                        Tex2DDesc motionDesc = new Tex2DDesc { Width = (uint)motionW, Height = (uint)motionH, MipLevels = 1, ArraySize = 1,
                            Format = 10, SampleCount = 1, SampleQuality = 0, Usage = 0,
                            BindFlags = 40, CPUAccessFlags = 0, MiscFlags = 0 };
                        if (createTex(dev, ref motionDesc, IntPtr.Zero, out motionTex) < 0) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "motion texture"; break;
                        }
                        SrvDesc motionSrvDesc = new SrvDesc { Format = 10, ViewDimension = 4, MostDetailedMip = 0, MipLevels = 1 };
                        createRtv(dev, motionTex, IntPtr.Zero, out motionRtv);
                        createSrv(dev, motionTex, ref motionSrvDesc, out motionSrv);
                        // Vote and vote2 share the motion description, so all three block-level
                        // fields have the same size and format and each gets its own render target
                        // and shader view.
                        if (createTex(dev, ref motionDesc, IntPtr.Zero, out voteTex) < 0) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "vote texture"; break;
                        }
                        createRtv(dev, voteTex, IntPtr.Zero, out voteRtv);
                        createSrv(dev, voteTex, ref motionSrvDesc, out voteSrv);
                        if (createTex(dev, ref motionDesc, IntPtr.Zero, out vote2Tex) < 0) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "vote2 texture"; break;
                        }
                        createRtv(dev, vote2Tex, IntPtr.Zero, out vote2Rtv);
                        createSrv(dev, vote2Tex, ref motionSrvDesc, out vote2Srv);

                        // The two static-count textures alternate through staticIdx. Both are
                        // cleared to zero when created, and failure to create either one is fatal.
                        Tex2DDesc staticDesc = new Tex2DDesc { Width = frameDesc.Width, Height = frameDesc.Height, MipLevels = 1, ArraySize = 1,
                            Format = 28, SampleCount = 1, SampleQuality = 0, Usage = 0,
                            BindFlags = 40, CPUAccessFlags = 0, MiscFlags = 0 };
                        SrvDesc staticSrvDesc = new SrvDesc { Format = 28, ViewDimension = 4, MostDetailedMip = 0, MipLevels = 1 };
                        for (int sti = 0; sti < 2; sti++) {
                            if (createTex(dev, ref staticDesc, IntPtr.Zero, out staticTex[sti]) < 0) {
                                staticTex[sti] = IntPtr.Zero;
                            } else {
                                createRtv(dev, staticTex[sti], IntPtr.Zero, out staticRtv[sti]);
                                createSrv(dev, staticTex[sti], ref staticSrvDesc, out staticSrv[sti]);
                                Com.Fn<Com.ClearRtvFn>(ctx, 50)(ctx, staticRtv[sti], new float[4]);
                            }
                        }
                        if (staticTex[0] == IntPtr.Zero || staticTex[1] == IntPtr.Zero) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "static-count textures"; break;
                        }
                        staticIdx = 0;
                        // The prior motion field ping-pongs the same way at motion size.
                        for (int pri = 0; pri < 2; pri++) {
                            if (createTex(dev, ref motionDesc, IntPtr.Zero, out priorTex[pri]) < 0) {
                                priorTex[pri] = IntPtr.Zero;
                            } else {
                                createRtv(dev, priorTex[pri], IntPtr.Zero, out priorRtv[pri]);
                                createSrv(dev, priorTex[pri], ref motionSrvDesc, out priorSrv[pri]);
                                // Clearing to zero means the first pair after a rebuild starts
                                // with no prior motion.
                                Com.Fn<Com.ClearRtvFn>(ctx, 50)(ctx, priorRtv[pri], new float[4]);
                            }
                        }
                        if (priorTex[0] == IntPtr.Zero || priorTex[1] == IntPtr.Zero) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "prior motion textures"; break;
                        }
                        priorIdx = 0;

                        // Quarter textures are a quarter of the source in each direction, rounded
                        // up: 1920x1080 gives 480x270, and a width of 1366 gives 342.
                        qW = Math.Max(1, (int)(frameDesc.Width + 3u) / 4);
                        qH = Math.Max(1, (int)(frameDesc.Height + 3u) / 4);
                        Tex2DDesc quarterDesc = new Tex2DDesc { Width = (uint)qW, Height = (uint)qH, MipLevels = 1, ArraySize = 1,
                            Format = frameDesc.Format, SampleCount = 1, SampleQuality = 0, Usage = 0,
                            BindFlags = 40, CPUAccessFlags = 0, MiscFlags = 0 };
                        if (createTex(dev, ref quarterDesc, IntPtr.Zero, out qPrevTex) < 0 || createTex(dev, ref quarterDesc, IntPtr.Zero, out qCurTex) < 0) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "quarter textures"; break;
                        }
                        createRtv(dev, qPrevTex, IntPtr.Zero, out qPrevRtv);
                        createSrv(dev, qPrevTex, ref frameSrvDesc, out qPrevSrv);
                        createRtv(dev, qCurTex, IntPtr.Zero, out qCurRtv);
                        createSrv(dev, qCurTex, ref frameSrvDesc, out qCurSrv);

                        // The coarse field has one texel per block of the quarter image, rounded
                        // up. A 480x270 quarter with 8-pixel blocks gives 60x34.
                        coarseW = Math.Max(1, (qW + fgBlock - 1) / fgBlock);
                        coarseH = Math.Max(1, (qH + fgBlock - 1) / fgBlock);
                        Tex2DDesc coarseDesc = new Tex2DDesc { Width = (uint)coarseW, Height = (uint)coarseH, MipLevels = 1, ArraySize = 1,
                            Format = 10, SampleCount = 1, SampleQuality = 0, Usage = 0,
                            BindFlags = 40, CPUAccessFlags = 0, MiscFlags = 0 };
                        if (createTex(dev, ref coarseDesc, IntPtr.Zero, out coarseTex) < 0 || createTex(dev, ref coarseDesc, IntPtr.Zero, out coarseAltTex) < 0) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "coarse motion texture"; break;
                        }
                        createRtv(dev, coarseTex, IntPtr.Zero, out coarseRtv);
                        createSrv(dev, coarseTex, ref motionSrvDesc, out coarseSrv);
                        createRtv(dev, coarseAltTex, IntPtr.Zero, out coarseAltRtv);
                        createSrv(dev, coarseAltTex, ref motionSrvDesc, out coarseAltSrv);

                        // Full-size single-channel luma textures, one for the previous frame and
                        // one for the current frame.
                        Tex2DDesc lumaDesc = new Tex2DDesc { Width = frameDesc.Width, Height = frameDesc.Height, MipLevels = 1, ArraySize = 1,
                            Format = 54 /*R16_FLOAT*/, SampleCount = 1, SampleQuality = 0, Usage = 0,
                            BindFlags = 40, CPUAccessFlags = 0, MiscFlags = 0 };
                        if (createTex(dev, ref lumaDesc, IntPtr.Zero, out lumaPrevTex) < 0 || createTex(dev, ref lumaDesc, IntPtr.Zero, out lumaCurTex) < 0) {
                            Com.Release(frameTex); Com.Release(frame);
                            status = "FAIL"; reason = "luma textures"; break;
                        }
                        SrvDesc lumaSrvDesc = new SrvDesc { Format = 54, ViewDimension = 4, MostDetailedMip = 0, MipLevels = 1 };
                        createRtv(dev, lumaPrevTex, IntPtr.Zero, out lumaPrevRtv);
                        createSrv(dev, lumaPrevTex, ref lumaSrvDesc, out lumaPrevSrv);
                        createRtv(dev, lumaCurTex, IntPtr.Zero, out lumaCurRtv);
                        createSrv(dev, lumaCurTex, ref lumaSrvDesc, out lumaCurSrv);

                        // The rebuild resets the thumbnail ring, the hash, warm and the running
                        // pair. The first frame after it is therefore presented directly, and
                        // pairing starts only once prevTex holds a real frame.
                        srcW = (int)frameDesc.Width;
                        srcH = (int)frameDesc.Height;
                        sourceResizes++;
                        sourceFormatSeen = frameDesc.Format;
                        stagingPrimed = 0;
                        haveHash = false;
                        warm = false;
                        pairTotal = 0;
                    } else {
                        // Keep the previous frame for motion estimation
                        IntPtr swapTex = srcTex; srcTex = prevTex; prevTex = swapTex;
                        // After the swap, prevTex holds the last frame and srcTex is the older
                        // texture that the copy below overwrites. The views swap with their
                        // textures, so srcSrv and prevSrv stay matched.
                        IntPtr swapSrv = srcSrv; srcSrv = prevSrv; prevSrv = swapSrv;
                    }
                    // The copy must follow the swap. The capture texture and frame are released
                    // right after it so the pool can reuse one of its two buffers.
                    copyRes(ctx, srcTex, frameTex);
                    Com.Release(frameTex);
                    Com.Release(frame);
                    captured++;
                    windowCaptured++;

                    // Reduce to a thumbnail and read it back a few frames later
                    Params reduceParams = new Params { SrcW = srcW, SrcH = srcH, DstW = 64f, DstH = 36f, Mode = 0, Sharpness = 0f, SharpenMode = 0, MaxValue = maxValue };
                    updateSub(ctx, cb, 0, IntPtr.Zero, new IntPtr(&reduceParams), 0, 0);
                    setViewports(ctx, 1, reduceViewport);
                    omSet(ctx, 1, new IntPtr[] { reduceRtv }, IntPtr.Zero);
                    psSetSrv(ctx, 0, 1, new IntPtr[] { srcSrv });
                    Com.Fn<Com.PSSetShaderFn>(ctx, 9)(ctx, psReduce, IntPtr.Zero, 0);
                    ctxDraw(ctx, 3, 0);
                    // The source view and render target are unbound after the draw, so neither
                    // stays bound when the next pass starts.
                    psSetSrv(ctx, 0, 1, new IntPtr[] { IntPtr.Zero });
                    omSet(ctx, 0, new IntPtr[0], IntPtr.Zero);
                    copyRes(ctx, stagingTex[stagingIndex], reduceTex);
                    setViewports(ctx, 1, fullViewport);
                    // Frames 1 and 2 after a rebuild only fill entries. On frame 3, with
                    // stagingIndex 2, the read target is entry (2 + 1) % 3 = 0, which was written
                    // two frames earlier.
                    if (stagingPrimed < 2) {
                        stagingPrimed++;
                    } else {
                        IntPtr readTex = stagingTex[(stagingIndex + 1) % 3];
                        Com.Mapped mapped;
                        // DO_NOT_WAIT makes a map of a still-busy copy fail at once. Such a frame
                        // counts in mapBusy instead of being sampled, and the loop does not wait
                        // on the GPU.
                        int mapHr = mapRes(ctx, readTex, 0, 1 /*READ*/, 0x100000 /*DO_NOT_WAIT*/, out mapped);
                        if (mapHr >= 0) {
                            // The hash follows the FNV-1a scheme, xoring in each byte and then
                            // multiplying. It covers 36 rows of 64 pixels and steps by RowPitch
                            // because rows can be padded.
                            ulong hash = 1469598103934665603UL;
                            int rowBytes = 64 * (int)bytesPerPixel;
                            for (int row = 0; row < 36; row++) {
                                byte* line = (byte*)mapped.Data.ToPointer() + row * (long)mapped.RowPitch;
                                for (int bi = 0; bi < rowBytes; bi++) {
                                    hash ^= line[bi];
                                    hash *= 1099511628211UL;
                                }
                            }
                            unmapRes(ctx, readTex, 0);
                            sampledFrames++;
                            windowSampled++;
                            // A sample counts as unique when its hash differs from the previous
                            // sample. Because each thumbnail is read two frames late, the counts
                            // lag by two frames but cover the same sequence.
                            if (!haveHash || hash != lastHash) { uniqueFrames++; windowUnique++; }
                            else duplicateFrames++;
                            lastHash = hash;
                            haveHash = true;
                        } else {
                            mapBusy++;
                        }
                    }
                    stagingIndex = (stagingIndex + 1) % 3;

                    // Capture timing
                    double captureMs = systemTime / 10000.0;
                    double captureGap = lastCaptureMs > 0 ? captureMs - lastCaptureMs : 0.0;
                    if (lastCaptureMs > 0) captureGaps.Add(captureGap);
                    lastCaptureMs = captureMs;
                    // The gap list keeps the newest 2000 intervals, and the first frame adds none.
                    if (captureGaps.Count > 2000) captureGaps.RemoveAt(0);
                    double dequeueMs = arrivalMs - captureMs;
                    // The minimum dequeue delay rises by 0.02 ms for every frame that does not set
                    // a new low, so an old low slowly expires: after 100 such frames it has risen
                    // by 2 ms.
                    if (minDequeueMs < 0 || dequeueMs < minDequeueMs) minDequeueMs = dequeueMs;
                    else minDequeueMs += 0.02;
                    double anchorMs = arrivalMs;
                    // The anchor for a new pair defaults to the arrival time. Once a pair has run
                    // and 5 gaps exist, the previous pair's start plus the median of the last 9
                    // gaps predicts this frame's place, clamped between arrival and arrival +
                    // min(6, 0.4 × gap). A 16.7 ms gap gives 6.68, limited to 6 ms; an 8.3 ms gap
                    // gives 3.32 ms.
                    double anchorLimit = Math.Min(6.0, (captureGap > 0 ? captureGap : 16.7) * 0.4);
                    if (pairStartMs > 0 && pairDtMs > 0 && captureGaps.Count >= 5) {
                        int recentCount = Math.Min(9, captureGaps.Count);
                        List<double> recent = captureGaps.GetRange(captureGaps.Count - recentCount, recentCount);
                        recent.Sort();
                        double predicted = pairStartMs + recent[recentCount / 2];
                        if (predicted < arrivalMs) { anchorMs = arrivalMs; anchorsFromArrival++; }
                        else if (predicted > arrivalMs + anchorLimit) { anchorMs = arrivalMs + anchorLimit; anchorsClampedHigh++; }
                        else anchorMs = predicted;
                    }
                    // A late frame would stretch the pair. With a 16.7 ms median, a 33.4 ms gap
                    // exceeds 16.7 × 1.25 ≈ 20.9 ms, so the slots are spread over 16.7 ms instead.
                    double pairDt = captureGap;
                    if (captureGaps.Count >= 5) {
                        int medianCount = Math.Min(9, captureGaps.Count);
                        List<double> sorted = captureGaps.GetRange(captureGaps.Count - medianCount, medianCount);
                        sorted.Sort();
                        double medianGap = sorted[medianCount / 2];
                        if (medianGap > 1.0 && captureGap > medianGap * 1.25) { pairDt = medianGap; pairsDtClamped++; }
                    }
                    // cw and ch are the content size limited to the texture size. The helper
                    // methods use them, and the stats event reports them.
                    cw = contentSize.Width > 0 ? Math.Min(contentSize.Width, srcW) : srcW;
                    ch = contentSize.Height > 0 ? Math.Min(contentSize.Height, srcH) : srcH;
                    lastRealCaptureMs = captureMs;

                    // Frame generation multiplier
                    if (pairTotal > 0 && pairDone < pairTotal) {
                        pairsAbandoned++;
                        windowPairsAbandoned++;
                        abandonHistory.Add(1);
                    } else if (pairTotal > 0 || (fgValue > 0 && effectiveMax < fgValue && warm)) {
                        abandonHistory.Add(0);
                    }
                    if (abandonHistory.Count > 60) abandonHistory.RemoveAt(0);
                    int multiplier = 1;
                    string decision = "";
                    // Generation needs a nonzero setting, a warmed-up source and a gap between 1
                    // and 200 ms. Otherwise the multiplier stays 1 and the frame is presented
                    // directly.
                    if (fgValue != 0 && warm && captureGap > 1.0 && captureGap < 200.0) {
                        if (fgValue > 0) {
                            multiplier = fgValue;
                        } else {
                            double gapSum = 0.0;
                            int gapCount = 0;
                            for (int gi = Math.Max(0, captureGaps.Count - 30); gi < captureGaps.Count; gi++) { gapSum += captureGaps[gi]; gapCount++; }
                            double sourceFps = gapCount > 0 && gapSum > 0 ? 1000.0 * gapCount / gapSum : 0.0;
                            // The adaptive multiplier is refresh rate over source fps, rounded up
                            // from .75 and limited to 1..4. 144 Hz at 60 fps gives floor(2.4 +
                            // 0.25) = 2, and 165 Hz gives floor(2.75 + 0.25) = 3; without a known
                            // refresh rate it is 1.
                            multiplier = refreshHz > 0 && sourceFps > 0 ? (int)Math.Max(1.0, Math.Min(4.0, Math.Floor(refreshHz / sourceFps + 0.25))) : 1;
                            decision = "refresh";
                            // GPU medians are used only after 8 samples each; until then they
                            // count as 0, and the headroom limit below is skipped.
                            double genMs = gpuMsGen.Count >= 8 ? Percentile(gpuMsGen, 0.5) : 0.0;
                            double motionMs = gpuMsMotion.Count >= 8 ? Percentile(gpuMsMotion, 0.5) : 0.0;
                            if (genMs > 0 && multiplier > 1) {
                                // The budget is headroom × gap minus the motion time, divided by
                                // the time for one generated frame, plus one for the real frame.
                                // With a 16.7 ms gap, 0.8 headroom, 2 ms of motion and 4 ms per
                                // generated frame: floor((13.36 − 2) / 4) + 1 = 3.
                                int affordable = (int)Math.Floor((captureGap * fgHeadroom - motionMs) / genMs) + 1;
                                if (affordable < multiplier) { multiplier = Math.Max(1, affordable); decision = "gpu_headroom"; }
                            }
                            int abandoned = 0;
                            foreach (int flag in abandonHistory) abandoned += flag;
                            // With at least 20 records, more than a quarter abandoned lowers the
                            // adaptive multiplier by one. 6 of 20 qualifies because 24 > 20; 5 of
                            // 20 does not.
                            if (abandonHistory.Count >= 20 && abandoned * 4 > abandonHistory.Count && multiplier > 1) {
                                multiplier--;
                                decision = "pair_abandonment";
                            }
                        }
                    }
                    // For fixed multipliers, a full 60-entry history adjusts the cap. More than 24
                    // abandoned lowers effectiveMax by one, and 2 or fewer raises it toward the
                    // requested value; either change clears the history, so the next change needs
                    // 60 new records.
                    if (fgValue > 0 && abandonHistory.Count >= 60) {
                        int recentAbandoned = 0;
                        foreach (int flag in abandonHistory) recentAbandoned += flag;
                        if (recentAbandoned > 24 && effectiveMax > 1) { effectiveMax--; abandonHistory.Clear(); pairsCapped++; }
                        else if (recentAbandoned <= 2 && effectiveMax < fgValue) { effectiveMax++; abandonHistory.Clear(); }
                    }
                    // A fixed multiplier above the current cap is cut down to it, and the decision
                    // is reported as pair_abandonment.
                    if (fgValue > 0 && multiplier > effectiveMax) { multiplier = effectiveMax; decision = "pair_abandonment"; }
                    adaptiveDecision = decision;

                    // Motion passes run once per pair, before its first slot. The pair records its
                    // anchor and spread, and the first slot is serviced at once.
                    if (multiplier > 1) {
                        estimateMotion();
                        pairTotal = multiplier;
                        pairDone = 0;
                        pairStartMs = anchorMs;
                        pairDtMs = pairDt;
                        fgPairs++;
                        windowPairs++;
                        activeMultiplier = multiplier;
                        // Each pair writes one JSON line to the trace file. prev_abandoned reads
                        // the newest history entry, which is this frame's own record when one was
                        // added above.
                        if (traceW != null) {
                            traceW.Write("{\"ev\":\"pair\",\"n\":" + fgPairs
                                + ",\"cap\":" + captureMs.ToString("F3", inv)
                                + ",\"arr\":" + arrivalMs.ToString("F3", inv)
                                + ",\"dt\":" + captureGap.ToString("F3", inv)
                                + ",\"pdt\":" + pairDt.ToString("F3", inv)
                                + ",\"anchor\":" + anchorMs.ToString("F3", inv)
                                + ",\"m\":" + multiplier
                                + ",\"prev_abandoned\":" + (abandonHistory.Count > 0 && abandonHistory[abandonHistory.Count - 1] == 1 ? "true" : "false")
                                + "}\r\n");
                        }
                        // Frames are dumped only with --fg-debug=dumpframes and only while the
                        // pair number lies in the requested range.
                        if (fgDumpFrames && fgPairs >= dumpFrom && fgPairs <= dumpTo)
                            dumpPairFrames((int)fgPairs, multiplier);
                        if (!serviceSlot()) break;
                    } else {
                        // Without generation the captured frame is presented at once, passing
                        // captureMs for the latency figures. pairsSkipped counts frames where
                        // generation was on and warm but not used.
                        pairTotal = 0;
                        activeMultiplier = 1;
                        if (fgValue != 0 && warm) pairsSkipped++;
                        if (!presentFrame(srcSrv, captureMs, false)) break;
                    }
                    // warm becomes true after the first frame is handled, so generation can start
                    // with the second frame after each rebuild.
                    warm = true;

                    double statsNow = NowMs();
                    // A stats window covers the time since the last stats event, and each rate
                    // divides a window counter by that length in seconds.
                    if (statsNow - lastStatsMs >= statsEvery) {
                        double windowS = (statsNow - windowStartMs) / 1000.0;
                        IntPtr foreground = Win.GetForegroundWindow();
                        // Percentile and Mean summarize the running lists. The capture gaps are
                        // kept in this method, while the latency, present-gap, GPU, lateness and
                        // motion lists are created here and filled outside it.
                        Say("{\"event\":\"stats\",\"elapsed_s\":" + ((statsNow - startMs) / 1000.0).ToString("F1", inv)
                            + ",\"captured\":" + captured
                            + ",\"presented\":" + presented
                            + ",\"capture_fps\":" + (windowCaptured / windowS).ToString("F1", inv)
                            + ",\"present_fps\":" + (windowPresented / windowS).ToString("F1", inv)
                            + ",\"capture_to_present_ms\":{\"mean\":" + Mean(latency).ToString("F2", inv)
                            + ",\"p50\":" + Percentile(latency, 0.5).ToString("F2", inv)
                            + ",\"p95\":" + Percentile(latency, 0.95).ToString("F2", inv)
                            + ",\"max\":" + Percentile(latency, 1.0).ToString("F2", inv)
                            + "},\"capture_interval_ms\":{\"p50\":" + Percentile(captureGaps, 0.5).ToString("F2", inv)
                            + ",\"p95\":" + Percentile(captureGaps, 0.95).ToString("F2", inv)
                            + "},\"present_interval_ms\":{\"p50\":" + Percentile(presentGaps, 0.5).ToString("F2", inv)
                            + ",\"p95\":" + Percentile(presentGaps, 0.95).ToString("F2", inv)
                            + "},\"source_size\":[" + cw + "," + ch
                            + "],\"mode\":\"" + mode
                            + "\",\"sharpen\":\"" + sharpen
                            + "\",\"sharpness\":" + sharpness.ToString("F2", inv)
                            + ",\"vsync\":" + vsync
                            + ",\"game_is_foreground\":" + (foreground == target ? "true" : "false")
                            + ",\"presenter_is_foreground\":" + (foreground == presentWindow ? "true" : "false")
                            + ",\"source_resizes\":" + sourceResizes
                            + ",\"source_format\":" + sourceFormatSeen
                            + ",\"hdr_path\":" + (hdrOutput ? "true" : "false")
                            + ",\"unique_fps\":" + (windowUnique / windowS).ToString("F1", inv)
                            + ",\"sampled_fps\":" + (windowSampled / windowS).ToString("F1", inv)
                            + ",\"unique_frames\":" + uniqueFrames
                            + ",\"duplicate_frames\":" + duplicateFrames
                            + ",\"sampled_frames\":" + sampledFrames
                            + ",\"sample_map_busy\":" + mapBusy
                            + ",\"generated_fps\":" + (windowGenerated / windowS).ToString("F1", inv)
                            + ",\"generated_frames\":" + generated
                            + ",\"frame_generation\":\"" + fgMode
                            + "\",\"fg_multiplier_active\":" + activeMultiplier
                            + ",\"fg_pairs\":" + fgPairs
                            + ",\"fg_pairs_skipped\":" + pairsSkipped
                            + ",\"refresh_hz\":" + refreshHz.ToString("F0", inv)
                            + ",\"present_to_scanout_ms\":{\"p50\":" + Percentile(scanoutLatency, 0.5).ToString("F2", inv)
                            + ",\"p95\":" + Percentile(scanoutLatency, 0.95).ToString("F2", inv)
                            + ",\"samples\":" + frameStatsSamples
                            + ",\"disjoint\":" + frameStatsDisjoint
                            + ",\"errors\":" + frameStatsErrors
                            + ",\"source\":\"IDXGISwapChain::GetFrameStatistics SyncQPCTime minus Present QPC\"},\"cursor_clipped\":" + (cursorClipped ? "true" : "false")
                            + ",\"gpu_ms\":{\"real_p50\":" + Percentile(gpuMsReal, 0.5).ToString("F2", inv)
                            + ",\"real_p95\":" + Percentile(gpuMsReal, 0.95).ToString("F2", inv)
                            + ",\"generated_p50\":" + Percentile(gpuMsGen, 0.5).ToString("F2", inv)
                            + ",\"generated_p95\":" + Percentile(gpuMsGen, 0.95).ToString("F2", inv)
                            + ",\"motion_p50\":" + Percentile(gpuMsMotion, 0.5).ToString("F2", inv)
                            + ",\"motion_p95\":" + Percentile(gpuMsMotion, 0.95).ToString("F2", inv)
                            + ",\"supported\":" + (gpuTimingOk ? "true" : "false")
                            + ",\"disjoint\":" + gpuTimingDisjoint
                            + ",\"samples_real\":" + gpuMsReal.Count
                            + ",\"samples_generated\":" + gpuMsGen.Count
                            + ",\"samples_motion\":" + gpuMsMotion.Count
                            + ",\"not_ready\":" + qdNotReady
                            + ",\"errors\":" + qdErrors
                            + ",\"last_hr\":" + (uint)qdLastHr
                            + ",\"last_err\":" + (uint)qdLastErr
                            + ",\"disjoint_size\":" + qdDisjointSize
                            + ",\"source\":\"D3D11 timestamp queries around the frame's GPU work\"},\"pacing\":{\"slot_lateness_ms_p50\":" + Percentile(slotLateness, 0.5).ToString("F2", inv)
                            + ",\"slot_lateness_ms_p95\":" + Percentile(slotLateness, 0.95).ToString("F2", inv)
                            + ",\"pairs_abandoned\":" + pairsAbandoned
                            + ",\"window_pairs\":" + windowPairs
                            + ",\"window_pairs_abandoned\":" + windowPairsAbandoned
                            + ",\"slots_skipped\":" + slotsSkipped
                            + ",\"window_slots_skipped\":" + windowSlotsSkipped
                            + ",\"pairs_capped\":" + pairsCapped
                            + ",\"present_cost_ms\":" + presentCostEma.ToString("F2", inv)
                            + ",\"effective_max_multiplier\":" + effectiveMax
                            + ",\"adaptive_decision\":\"" + adaptiveDecision
                            + "\",\"min_dequeue_ms\":" + (minDequeueMs < 0 ? 0.0 : minDequeueMs).ToString("F2", inv)
                            + ",\"anchors_from_arrival\":" + anchorsFromArrival
                            + ",\"anchors_clamped_high\":" + anchorsClampedHigh
                            + ",\"pairs_dt_clamped\":" + pairsDtClamped
                            + ",\"pairs_finished_first\":" + pairsFinishedFirst
                            + "},\"motion_quality\":{\"active_fraction_p50\":" + Percentile(activeFractions, 0.5).ToString("F3", inv)
                            + ",\"active_fraction_window_max\":" + windowActiveMax.ToString("F3", inv)
                            + ",\"risky_fraction_p50\":" + Percentile(riskyFractions, 0.5).ToString("F3", inv)
                            + ",\"risky_fraction_p95\":" + Percentile(riskyFractions, 0.95).ToString("F3", inv)
                            + ",\"risky_fraction_window_max\":" + windowRiskyMax.ToString("F3", inv)
                            + ",\"samples\":" + fieldSamples
                            + ",\"meaning\":\"active = blocks whose content changed; risky = active blocks whose motion vector was not trusted and fell back to a blend (localized ghosting risk)\"}}");
                        // The overlay caption is redrawn only at stats time. Any exception from
                        // drawing is swallowed, so the overlay cannot end the loop.
                        if (overlayOn) {
                            try {
                                drawOverlay(string.Format(inv, "DRIVEWARD  cap {0:F0}  gen {1:F0}  out {2:F0} fps   {3}{4}   {5}{6}   lat {7:F1} ms   {8}",
                                    windowCaptured / windowS,
                                    windowGenerated / windowS,
                                    windowPresented / windowS,
                                    fgMode == "off" ? "no FG" : "FG " + fgMode,
                                    activeMultiplier > 1 ? " (x" + activeMultiplier + ")" : "",
                                    mode,
                                    sharpen != "none" ? "+" + sharpen : "",
                                    Percentile(latency, 0.5),
                                    hdrOutput ? "HDR" : "SDR"));
                            } catch (Exception) {
                            }
                        }
                        // All window counters are reset together, so the next event's rates cover
                        // the same span.
                        lastStatsMs = statsNow;
                        windowStartMs = statsNow;
                        windowCaptured = 0;
                        windowPresented = 0;
                        windowUnique = 0;
                        windowSampled = 0;
                        windowGenerated = 0;
                        windowPairs = 0;
                        windowPairsAbandoned = 0;
                        windowSlotsSkipped = 0;
                        windowRiskyMax = 0.0;
                        windowActiveMax = 0.0;
                    }
                }
            } catch (Exception error) {
                status = "FAIL";
                // Only the exception's type name and message are kept, and the finish event
                // escapes them through J.
                reason = "host exception " + error.GetType().Name + ": " + error.Message;
            }

            // Elapsed time is measured from startMs, so it includes the final partial stats
            // window.
            double elapsed = (NowMs() - startMs) / 1000.0;
            // The finish event is written however the loop ended. window_restored performs the
            // restore while the line is being built: 0x0034 combines the three SWP flags above and
            // brings back the original position and size. It is null when no resize succeeded.
            Say("{\"event\":\"finish\",\"status\":\"" + status
                + "\",\"reason\":\"" + J(reason)
                + "\",\"elapsed_s\":" + elapsed.ToString("F1", inv)
                + ",\"captured\":" + captured
                + ",\"presented\":" + presented
                + ",\"mean_capture_fps\":" + (elapsed > 0 ? captured / elapsed : 0.0).ToString("F1", inv)
                + ",\"capture_to_present_ms_p50\":" + Percentile(latency, 0.5).ToString("F2", inv)
                + ",\"capture_to_present_ms_p95\":" + Percentile(latency, 0.95).ToString("F2", inv)
                + ",\"unique_frames\":" + uniqueFrames
                + ",\"duplicate_frames\":" + duplicateFrames
                + ",\"sampled_frames\":" + sampledFrames
                + ",\"sample_map_busy\":" + mapBusy
                + ",\"mean_unique_fps\":" + (elapsed > 0 ? uniqueFrames / elapsed : 0.0).ToString("F1", inv)
                + ",\"generated_frames\":" + generated
                + ",\"fg_pairs\":" + fgPairs
                + ",\"fg_pairs_skipped\":" + pairsSkipped
                + ",\"frame_generation\":\"" + fgMode
                + "\",\"present_to_scanout_ms_p50\":" + Percentile(scanoutLatency, 0.5).ToString("F2", inv)
                + ",\"present_to_scanout_ms_p95\":" + Percentile(scanoutLatency, 0.95).ToString("F2", inv)
                + ",\"present_to_scanout_samples\":" + frameStatsSamples
                + ",\"gpu_ms_real_p50\":" + Percentile(gpuMsReal, 0.5).ToString("F2", inv)
                + ",\"gpu_ms_generated_p50\":" + Percentile(gpuMsGen, 0.5).ToString("F2", inv)
                + ",\"gpu_ms_motion_p50\":" + Percentile(gpuMsMotion, 0.5).ToString("F2", inv)
                + ",\"pairs_abandoned\":" + pairsAbandoned
                + ",\"slots_skipped\":" + slotsSkipped
                + ",\"pairs_capped\":" + pairsCapped
                + ",\"present_cost_ms\":" + presentCostEma.ToString("F2", inv)
                + ",\"slot_lateness_ms_p95\":" + Percentile(slotLateness, 0.95).ToString("F2", inv)
                + ",\"risky_fraction_p95\":" + Percentile(riskyFractions, 0.95).ToString("F3", inv)
                + ",\"window_restored\":" + (resized
                    ? (Win.SetWindowPos(target, IntPtr.Zero, resizeOriginal.Left, resizeOriginal.Top,
                        resizeOriginal.Right - resizeOriginal.Left, resizeOriginal.Bottom - resizeOriginal.Top, 0x0034) ? "true" : "false")
                    : "null")
                + "}");
            // The cursor clip is released only if this run set it.
            if (cursorClipped) Win.ClipCursorRelease(IntPtr.Zero);
            if (traceW != null) {
                try { traceW.Flush(); traceW.Dispose(); } catch (Exception) { }
            }
            // Query objects and staging textures are released first, before the source-sized
            // resources that other passes used.
            foreach (IntPtr staging in fieldStaging) Com.Release(staging);
            for (int qi = 0; qi < 8; qi++) {
                Com.Release(qDisj[qi]);
                Com.Release(qT0[qi]);
                Com.Release(qT1[qi]);
                Com.Release(mDisj[qi]);
                Com.Release(mT0[qi]);
                Com.Release(mT1[qi]);
            }
            foreach (IntPtr staging in stagingTex) Com.Release(staging);
            Com.Release(reduceRtv);
            Com.Release(reduceTex);
            Com.Release(psReduce);
            Com.Release(reduceBlob);
            // Frame-generation textures, shaders, blobs and overlay objects are released in one
            // pass. srcSrv and srcTex are left for the final list.
            foreach (IntPtr obj in new IntPtr[] {
                prevSrv, prevTex, genSrv, genRtv, genTex,
                motionSrv, motionRtv, motionTex, voteSrv, voteRtv, voteTex, vote2Srv, vote2Rtv, vote2Tex,
                staticSrv[0], staticRtv[0], staticTex[0], staticSrv[1], staticRtv[1], staticTex[1],
                priorSrv[0], priorRtv[0], priorTex[0], priorSrv[1], priorRtv[1], priorTex[1],
                psStatic, staticBlob,
                qPrevSrv, qPrevRtv, qPrevTex, qCurSrv, qCurRtv, qCurTex,
                coarseSrv, coarseRtv, coarseTex, coarseAltSrv, coarseAltRtv, coarseAltTex,
                lumaPrevSrv, lumaPrevRtv, lumaPrevTex, lumaCurSrv, lumaCurRtv, lumaCurTex,
                psMotion, psMotionFine, psMotionVote, psMotionAlt, psPrior, psQuarter, psLuma, psSynth,
                motionBlob, motionFineBlob, motionVoteBlob, motionAltBlob, priorBlob, quarterBlob, lumaBlob, synthBlob,
                overlaySrv, overlayTex, blendState, vsOverlay, psOverlay, overlayVsBlob, overlayPsBlob })
                Com.Release(obj);
            // The overlay's font and bitmap are disposed before the presenter window goes away.
            overlayFont.Dispose();
            overlayBitmap.Dispose();
            // The presenter window is hidden and destroyed before the capture session, the swap
            // chain and the device are released.
            Win.ShowWindow(presentWindow, 0);
            Win.DestroyWindow(presentWindow);
            // The last list releases the capture objects first, then the device-level objects,
            // with the context and device at the end.
            foreach (IntPtr obj in new IntPtr[] {
                srcSrv, srcTex, session5, session3, session2, session, framePool, poolStatics, captureItem, itemInterop, winrtDevice,
                cb, sampler, psSharp, psScale, vs, sharpenBlob, scaleBlob, vsBlob,
                midSrv, midRtv, midTex, backRtv, backTex, swap2, swap, factory, adapter, dxgiDevice, ctx, dev })
                Com.Release(obj);
            // Exit code 2 only when status is FAIL. A stopped, timed or source_closed run returns
            // 0, while setup failures have already returned 2 or 3 through Fail.
            return status == "FAIL" ? 2 : 0;
        }
        }
    }
}

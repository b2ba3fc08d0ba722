using System;
using System.Runtime.InteropServices;

namespace CalmeVan.DriveWard
{
    /// <summary>
    /// P/Invoke declarations of the Windows entry points the presenter calls: user32 for its own
    /// window, the monitor and the cursor clip, kernel32 for the clock and waits, winmm for the
    /// timer period, combase for WinRT activation, d3d11 and d3dcompiler_47. Strings go as UTF-16
    /// (the W entry points), and BOOL results are four-byte ints marshalled as bool.
    /// </summary>
    static class Win
    {
        /// <summary>
        /// The window procedure signature; its delegate must stay rooted while the window lives.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        // kernel32
        [DllImport("kernel32.dll")] public static extern bool QueryPerformanceCounter(out long count);
        [DllImport("kernel32.dll")] public static extern bool QueryPerformanceFrequency(out long frequency);
        [DllImport("kernel32.dll")] public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandleW(string name);

        // winmm
        [DllImport("winmm.dll")] public static extern uint timeBeginPeriod(uint milliseconds);

        // user32
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr hwnd, ref POINT point);
        [DllImport("user32.dll")] public static extern bool AdjustWindowRectEx(ref RECT rect, uint style, bool menu, uint exStyle);
        [DllImport("user32.dll")] public static extern IntPtr GetWindowLongPtrW(IntPtr hwnd, int index);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfoW(IntPtr monitor, ref MONITORINFO info);
        /// <summary>
        /// GetMonitorInfoW with the MONITORINFOEX form, which adds the device name; cbSize tells
        /// the two apart.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfoExW(IntPtr monitor, ref MONITORINFOEX info);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool EnumDisplaySettingsW(string device, int mode, ref DEVMODE devMode);
        [DllImport("user32.dll")] public static extern IntPtr DefWindowProcW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern ushort RegisterClassExW(ref WNDCLASSEX wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateWindowExW(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int command);
        [DllImport("user32.dll")] public static extern bool DestroyWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool PeekMessageW(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);
        [DllImport("user32.dll")] public static extern bool TranslateMessage(ref MSG msg);
        [DllImport("user32.dll")] public static extern IntPtr DispatchMessageW(ref MSG msg);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool ClipCursor(ref RECT rect);
        /// <summary>
        /// ClipCursor with a null rectangle, which frees the cursor.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ClipCursor")] public static extern bool ClipCursorRelease(IntPtr rect);

        // combase (WinRT)
        [DllImport("combase.dll")] public static extern int RoInitialize(int type);
        [DllImport("combase.dll", CharSet = CharSet.Unicode)] public static extern int WindowsCreateString(string text, uint length, out IntPtr hstring);
        [DllImport("combase.dll")] public static extern int WindowsDeleteString(IntPtr hstring);
        [DllImport("combase.dll")] public static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);

        // d3d11 and d3dcompiler_47
        [DllImport("d3d11.dll")]
        public static extern int D3D11CreateDevice(IntPtr adapter, uint driverType, IntPtr software, uint flags,
            uint[] featureLevels, uint levelCount, uint sdkVersion, out IntPtr device, out uint chosenLevel, out IntPtr context);
        [DllImport("d3d11.dll")] public static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr inspectable);
        [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
        public static extern int D3DCompile(byte[] source, UIntPtr sourceLength, string sourceName, IntPtr defines, IntPtr include,
            string entry, string target, uint flags1, uint flags2, out IntPtr code, out IntPtr errors);
    }
}

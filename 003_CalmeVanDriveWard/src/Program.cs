using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CalmeVan.DriveWard {
    internal static partial class Program {
        /// <summary>
        /// The lock keeps each event on a single line when several threads write.
        /// </summary>
        static void Say(string s) {
            lock (StdoutLock) {
                Console.Out.Write(s);
                Console.Out.Write("\r\n");
                Console.Out.Flush();
            }
        }
        /// <summary>
        /// Quotes and backslashes become '_' and non-ASCII or control characters become '?', so the
        /// text can sit inside a JSON string without escaping.
        /// </summary>
        static string J(string s) {
            if (s == null) return "";
            var b = new StringBuilder();
            foreach (char c in s) {
                if (c == '"' || c == '\\') b.Append('_');
                else if (c >= ' ' && c < 127) b.Append(c);
                else b.Append('?');
            }
            return b.ToString();
        }
        static string Arg(string[] args, string key, string fallback) {
            string p = "--" + key + "=";
            foreach (var s in args) if (s.StartsWith(p, StringComparison.Ordinal)) return s.Substring(p.Length);
            return fallback;
        }
        static double NowMs() {
            long c; Win.QueryPerformanceCounter(out c); return (double)c * 1000.0 / qpf;
        }
        static int Fail(string status, string why, int code) {
            Say("{\"event\":\"finish\",\"status\":\"" + status + "\",\"reason\":\"" + J(why) + "\"}");
            return code;
        }

        static IntPtr Compile(string entry, string target, out string error) {
            IntPtr blob, errors;
            var src = Encoding.ASCII.GetBytes(Hlsl);
            int hr = Win.D3DCompile(src, (UIntPtr)src.Length, "driveward_presenter.hlsl", IntPtr.Zero,
                                    IntPtr.Zero, entry, target, 0, 0, out blob, out errors);
            error = null;
            if (hr < 0 || blob == IntPtr.Zero) {
                if (errors != IntPtr.Zero) {
                    // Slot 3 of the blob vtable follows the three IUnknown methods and returns the
                    // buffer pointer. The message is read before the blob is released.
                    var pfn = Com.Fn<Com.BlobPtrFn>(errors, 3);
                    IntPtr bp = pfn(errors); error = Marshal.PtrToStringAnsi(bp); Com.Release(errors);
                } else error = "hresult " + (uint)hr;
                return IntPtr.Zero;
            }
            Com.Release(errors);
            return blob;
        }
        static IntPtr HString(string s) {
            IntPtr h; int hr = Win.WindowsCreateString(s, (uint)s.Length, out h);
            if (hr < 0) throw new Exception("WindowsCreateString " + hr);
            return h;
        }

        static void StdinLoop() {
            try {
                string line;
                while ((line = Console.In.ReadLine()) != null) {
                    line = line.Trim(); if (line.Length == 0) continue;
                    // Splitting at the first space only lets the value itself contain spaces.
                    var parts = line.Split(new[] { ' ' }, 2);
                    string cmd = parts[0].ToLowerInvariant();
                    string val = parts.Length > 1 ? parts[1].Trim().ToLowerInvariant() : "";
                    if (cmd == "stop") { stopRequested = true; return; }
                    if (cmd == "mode") pendingMode = val;
                    else if (cmd == "sharpen") pendingSharpen = val;
                    else if (cmd == "sharpness") { float f; if (float.TryParse(val, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out f)) pendingSharpness = Math.Max(0, Math.Min(1, f)); }
                    else if (cmd == "highlight") { float f; if (float.TryParse(val, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out f)) pendingHighlight = Math.Max(0, Math.Min(1, f)); }
                    else if (cmd == "vsync") { int n; pendingVsync = int.TryParse(val, out n) ? Math.Max(0, Math.Min(4, n)) : (val == "on" ? 1 : 0); }
                    else if (cmd == "fg") pendingFg = val;
                    else if (cmd == "overlay") pendingOverlay = (val == "1" || val == "on") ? 1 : 0;
                    else if (cmd == "clip") pendingClip = (val == "1" || val == "on") ? 1 : 0;
                }
            } catch (Exception) {}
            // End of input or a read failure means the controlling process is gone, so the frame
            // loop is told to stop.
            if (stdinControlled) stopRequested = true;   // parent went away
        }

        /// <summary>
        /// Nearest-rank percentile on a sorted copy, so the caller's list keeps its order. With 10
        /// samples, p = 0.99 indexes floor(9.9) = 9; p = 1 is clamped to the last element.
        /// </summary>
        static double Percentile(List<double> v, double p) {
            if (v.Count == 0) return 0;
            var s = new List<double>(v); s.Sort();
            return s[Math.Min(s.Count - 1, (int)Math.Floor(p * s.Count))];
        }
        /// <summary>
        /// Decodes IEEE 754 binary16: 1 sign bit, 5 exponent bits with bias 15, 10 mantissa bits.
        /// For example, 0x3C00 gives exp 15, man 0, so 1.0.
        /// </summary>
        static float HalfToFloat(ushort h) {
            int sgn = (h >> 15) & 1, exp = (h >> 10) & 31, man = h & 1023;
            // Subnormals and signed zero have no implicit leading one, so the value is man *
            // 2^-24. The smallest nonzero value is about 5.96e-8.
            if (exp == 0) return (sgn == 1 ? -1 : 1) * (float)(man * Math.Pow(2, -24));
            // An all-ones exponent means infinity when the mantissa is zero and NaN otherwise.
            if (exp == 31) return man != 0 ? float.NaN : (sgn == 1 ? float.NegativeInfinity : float.PositiveInfinity);
            return (sgn == 1 ? -1 : 1) * (float)((1 + man / 1024.0) * Math.Pow(2, exp - 15));
        }
    }
}

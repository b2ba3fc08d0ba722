/*
 * Helpers for a console tool that talks to its parent process through single-line JSON events on
 * stdout and plain-text commands on stdin. DXGI is driven through raw vtable slots. FindAdapter
 * picks an adapter by its LUID string, and FindMonitorOutput matches a monitor handle to one of
 * that adapter's outputs. ListAdapters reports every adapter with its outputs without creating a
 * device. Compile builds entry points from the embedded Hlsl source. StdinLoop turns incoming
 * commands into pending latch fields and stopRequested.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Com = CalmeVan.DriveWard.Com;

namespace CalmeVan.DriveWard {
  internal static partial class Program {
    // Machine-readable events: write+flush under a lock.
    static void Say(string s) {
      // The lock keeps the text and its CRLF together as one line when threads write at once, and
      // the flush makes each event reach the parent immediately.
      lock (StdoutLock) { Console.Out.Write(s); Console.Out.Write("\r\n"); Console.Out.Flush(); }
    }
    static string J(string s) {
      if (s == null) return "";
      StringBuilder o = new StringBuilder();
      // Quotes and backslashes become '_' and other non-printable-ASCII characters become '?', so
      // the result can sit between JSON quotes unescaped; for example a"b\é becomes a_b_?.
      foreach (char c in s) o.Append(c == '"' || c == '\\' ? '_' : (c >= 0x20 && c < 0x7f ? c : '?'));
      return o.ToString();
    }
    static string Arg(string[] args, string key, string fallback) {
      string pfx = "--" + key + "=";
      // The first argument with the prefix wins. With key "mode", "--mode=fast" yields "fast",
      // while a bare "--mode" does not match.
      foreach (string a in args) if (a.StartsWith(pfx, StringComparison.Ordinal)) return a.Substring(pfx.Length);
      return fallback;
    }
    /// <summary>
    /// qpf is counts per second; with qpf = 10,000,000 and t = 25,000,000 this gives 2500 ms.
    /// </summary>
    static double NowMs() { long t; Win.QueryPerformanceCounter(out t); return t * 1000.0 / qpf; }
    static int Fail(string status, string why, int code) {
      // Emits the final finish event and hands back code so the caller can return it as the exit
      // code.
      Say("{\"event\":\"finish\",\"status\":\"" + status + "\",\"reason\":\"" + J(why) + "\"}");
      return code;
    }

    static string AdapterJson(IntPtr adapter, bool desc1, out string luid, out uint flags) {
      luid = "";
      flags = 0;
      // The 320-byte buffer is zeroed so fields the call leaves untouched read as zero and the
      // description string is NUL-terminated.
      IntPtr m = Marshal.AllocHGlobal(320);
      try {
        for (int i = 0; i < 320; i++) Marshal.WriteByte(m, i, 0);
        // vtable slots: IDXGIAdapter1::GetDesc1 = 10, IDXGIAdapter::GetDesc = 8
        if (Com.Fn<DescFn>(adapter, desc1 ? 10 : 8)(adapter, m) < 0)
          return null;
        // The description occupies 128 UTF-16 characters at offset 0 and is cut at the first NUL.
        string name = Marshal.PtrToStringUni(m, 128);
        int nul = name.IndexOf('\0');
        if (nul >= 0) name = name.Substring(0, nul);
        uint vendor = (uint)Marshal.ReadInt32(m, 256), device = (uint)Marshal.ReadInt32(m, 260);
        long dedMem = Marshal.ReadInt64(m, 272);
        // The LUID's low part sits at 296 and its high part at 300; hi=0 and lo=0x1A2B give
        // "0000000000001A2B", the form FindAdapter compares against.
        uint lo = (uint)Marshal.ReadInt32(m, 296), hi = (uint)Marshal.ReadInt32(m, 300);
        luid = hi.ToString("X8") + lo.ToString("X8");
        // The flags field at 304 exists only in the DESC1 layout, so flags stays 0 for GetDesc.
        if (desc1) flags = (uint)Marshal.ReadInt32(m, 304);
        // Megabytes come from integer division, so 8589934592 bytes report as 8192.
        return "{\"name\":\"" + J(name) + "\",\"luid\":\"" + luid +
               "\",\"vendor_id\":" + vendor + ",\"device_id\":" + device +
               ",\"dedicated_mb\":" + (dedMem / (1024L * 1024L)) +
               // 2 = DXGI_ADAPTER_FLAG_SOFTWARE
               (desc1 ? ",\"software\":" + (((flags & 2u) != 0) ? "true" : "false") : "") + "}";
      } finally { Marshal.FreeHGlobal(m); }
    }

    // Walk DXGI adapters, match the requested LUID.
    static IntPtr FindAdapter(string wantLuid) {
      Guid f1 = IID_IDXGIFactory1;
      IntPtr factory;
      if (CreateDXGIFactory1(ref f1, out factory) < 0 || factory == IntPtr.Zero) return IntPtr.Zero;
      try {
        // vtable slot 12: IDXGIFactory1::EnumAdapters1
        EnumAdapters1Fn enumA = Com.Fn<EnumAdapters1Fn>(factory, 12);
        // At most 16 adapters are visited, and enumeration stops at the first failing index.
        for (uint i = 0; i < 16; i++) {
          IntPtr a;
          if (enumA(factory, i, out a) < 0 || a == IntPtr.Zero) break;
          string luid;
          uint flags;
          // A matching adapter is returned still holding its reference, which the caller must
          // release; the factory is released in the finally block either way.
          if (AdapterJson(a, true, out luid, out flags) != null && luid == wantLuid) return a;
          Com.Release(a);
        }
        return IntPtr.Zero;
      } finally { Com.Release(factory); }
    }

    /// <summary>
    /// descMem must hold at least 256 bytes; when true is returned it still contains the matched
    /// output's DXGI_OUTPUT_DESC1.
    /// </summary>
    static bool FindMonitorOutput(IntPtr adapter, IntPtr mon, IntPtr descMem) {
      // vtable slot 7: IDXGIAdapter::EnumOutputs
      Com.EnumOutputsFn enumO = Com.Fn<Com.EnumOutputsFn>(adapter, 7);
      for (uint i = 0; i < 16; i++) {
        IntPtr o;
        if (enumO(adapter, i, out o) < 0 || o == IntPtr.Zero) break;
        // Outputs that do not expose IDXGIOutput6 are skipped.
        IntPtr o6 = Com.Query(o, Com.IID_IDXGIOutput6);
        if (o6 != IntPtr.Zero) {
          for (int k = 0; k < 256; k++) Marshal.WriteByte(descMem, k, 0);
          // vtable slot 27: IDXGIOutput6::GetDesc1
          if (Com.Fn<Com.GetOutputDesc1Fn>(o6, 27)(o6, descMem) >= 0
              && Marshal.ReadIntPtr(descMem, 88) == mon) {
            // Both output references are released before returning, so only descMem carries the
            // result.
            Com.Release(o6); Com.Release(o);
            return true;
          }
          Com.Release(o6);
        }
        Com.Release(o);
      }
      return false;
    }

    // Every adapter and its outputs, no device created.
    static int ListAdapters() {
      Guid f1 = IID_IDXGIFactory1;
      IntPtr factory;
      if (CreateDXGIFactory1(ref f1, out factory) < 0 || factory == IntPtr.Zero)
        return Fail("UNSUPPORTED", "CreateDXGIFactory1 failed", 3);
      List<string> adapters = new List<string>();
      EnumAdapters1Fn enumA = Com.Fn<EnumAdapters1Fn>(factory, 12);
      // This buffer holds DXGI_OUTPUT_DESC: a 32-character device name followed by the desktop
      // rectangle at bytes 64 to 79.
      IntPtr desc = Marshal.AllocHGlobal(128);
      for (uint i = 0; i < 16; i++) {
        IntPtr a;
        if (enumA(factory, i, out a) < 0 || a == IntPtr.Zero) break;
        string luid;
        uint flags;
        string json = AdapterJson(a, true, out luid, out flags);
        List<string> outs = new List<string>();
        Com.EnumOutputsFn enumO = Com.Fn<Com.EnumOutputsFn>(a, 7);
        for (uint j = 0; j < 16; j++) {
          IntPtr o;
          if (enumO(a, j, out o) < 0 || o == IntPtr.Zero) break;
          for (int k = 0; k < 128; k++) Marshal.WriteByte(desc, k, 0);
          // vtable slot 7: IDXGIOutput::GetDesc
          if (Com.Fn<DescFn>(o, 7)(o, desc) >= 0) {
            string dev = Marshal.PtrToStringUni(desc, 32);
            int nul = dev.IndexOf('\0');
            if (nul >= 0) dev = dev.Substring(0, nul);
            outs.Add("{\"device\":\"" + J(dev) + "\",\"left\":" + Marshal.ReadInt32(desc, 64) +
                     ",\"top\":" + Marshal.ReadInt32(desc, 68) + ",\"right\":" + Marshal.ReadInt32(desc, 72) +
                     ",\"bottom\":" + Marshal.ReadInt32(desc, 76) + "}");
          }
          Com.Release(o);
        }
        // Adapters whose description fails are left out, but index keeps the enumeration position,
        // so indices can skip. The closing brace is dropped so index and outputs can be spliced
        // in.
        if (json != null)
          adapters.Add(json.Substring(0, json.Length - 1) + ",\"index\":" + i + ",\"outputs\":[" + string.Join(",", outs) + "]}");
        Com.Release(a);
      }
      Marshal.FreeHGlobal(desc);
      Com.Release(factory);
      Say("{\"event\":\"adapters\",\"adapters\":[" + string.Join(",", adapters) + "]}");
      return 0;
    }

    static IntPtr Compile(string entry, string target, out string error) {
      IntPtr blob, errBlob;
      // The shader text is encoded as ASCII, so any non-ASCII character becomes '?'.
      byte[] src = System.Text.Encoding.ASCII.GetBytes(Hlsl);
      int hr = Win.D3DCompile(src, (UIntPtr)src.Length, "driveward_presenter.hlsl", IntPtr.Zero, IntPtr.Zero,
                              entry, target, 0, 0, out blob, out errBlob);
      error = null;
      // On failure the error is the compiler message when a blob exists, otherwise the HRESULT as
      // an unsigned decimal. On success the caller owns the returned blob.
      if (hr < 0 || blob == IntPtr.Zero) {
        if (errBlob != IntPtr.Zero) {
          // vtable slot 3: ID3DBlob::GetBufferPointer
          IntPtr p = Com.Fn<Com.BlobPtrFn>(errBlob, 3)(errBlob);
          error = Marshal.PtrToStringAnsi(p);
          Com.Release(errBlob);
        } else error = "hresult " + (uint)hr;
        return IntPtr.Zero;
      }
      Com.Release(errBlob);
      return blob;
    }

    // HSTRING from a managed string.
    static IntPtr HString(string s) {
      IntPtr h;
      // The length is in UTF-16 code units, and the caller owns the returned HSTRING.
      int hr = Win.WindowsCreateString(s, (uint)s.Length, out h);
      if (hr < 0) throw new Exception("WindowsCreateString " + hr);
      return h;
    }

    static void StdinLoop() {
      // Read errors are swallowed and fall through to the stdinControlled check below.
      try {
        string line;
        while ((line = Console.In.ReadLine()) != null) {
          line = line.Trim();
          if (line.Length == 0) continue;
          // Only the first space splits the line, so "Sharpness 0.75" becomes command "sharpness"
          // with value "0.75".
          string[] p = line.Split(new char[] { ' ' }, 2);
          string cmd = p[0].ToLowerInvariant();
          // sharpness and highlight are clamped to 0..1, and unparsable values are ignored. An
          // integer vsync is clamped to 0..4; otherwise "on" gives 1 and anything else 0. overlay
          // and clip take "1" or "on" as 1.
          string val = p.Length > 1 ? p[1].Trim().ToLowerInvariant() : "";
          // stop returns at once, skipping the end-of-stream check, since it has already set the
          // flag.
          if (cmd == "stop") { stopRequested = true; return; }
          // Latest-wins latches.
          if (cmd == "mode") pendingMode = val;
          else if (cmd == "sharpen") pendingSharpen = val;
          else if (cmd == "sharpness") { float f; if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) pendingSharpness = Math.Max(0, Math.Min(1, f)); }
          else if (cmd == "highlight") { float f; if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) pendingHighlight = Math.Max(0, Math.Min(1, f)); }
          else if (cmd == "vsync") pendingVsync = int.TryParse(val, out var vs) ? Math.Max(0, Math.Min(4, vs)) : val == "on" ? 1 : 0;
          else if (cmd == "fg") pendingFg = val;
          else if (cmd == "overlay") pendingOverlay = val == "1" || val == "on" ? 1 : 0;
          else if (cmd == "clip") pendingClip = val == "1" || val == "on" ? 1 : 0;
        }
      } catch (Exception) {}
      // Parent closed the stream (also on parent crash): wind down cleanly.
      if (stdinControlled) stopRequested = true;
    }

    // percentile over a copied list.
    static double Percentile(List<double> v, double p) {
      // An empty list yields 0.
      if (v.Count == 0) return 0;
      List<double> c = new List<double>(v);
      c.Sort();
      // Floor-based rank on a sorted copy, leaving the caller's list unchanged. For 10 values,
      // p=0.95 picks index 9 and p=0.5 picks index 5; p=1 is clamped to the last element.
      return c[Math.Min(c.Count - 1, (int)Math.Floor(p * c.Count))];
    }

    // float16 decode.
    static float HalfToFloat(ushort h) {
      // These are the 1 sign bit, the 5 exponent bits and the 10 fraction bits.
      int s = (h >> 15) & 1, e = (h >> 10) & 0x1F, f = h & 0x3FF;
      // A zero exponent encodes zero or a subnormal, f·2^-24; 0x0001 decodes to about 5.96e-8.
      if (e == 0) return (s == 1 ? -1 : 1) * (float)(f * Math.Pow(2, -24));
      if (e == 31) return f == 0 ? (s == 1 ? float.NegativeInfinity : float.PositiveInfinity) : float.NaN;
      // Normal values use an implicit leading 1 and a bias of 15: 0x3C00 gives 1.0 and 0x4000
      // gives 2.0.
      return (s == 1 ? -1 : 1) * (float)((1 + f / 1024.0) * Math.Pow(2, e - 15));
    }
  }
}

/*
 * Runs a timed GPU memory check through Direct3D 11 and reports every step as one JSON object per
 * line on standard output. Main either lists all adapters in probe mode, or selects the single
 * adapter matching five identity values, creates a device, compiles the embedded compute shader
 * and calls RunOnce until the deadline. Each pass has the GPU fill a buffer, copies it to a
 * CPU-readable buffer and recomputes every value on the CPU. Passes add to static totals that
 * Finish reports along with the exit code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CalmeVan.DriveWard {
    internal static class Program {
        private static readonly StringBuilder Line = new StringBuilder(1024);
        /// <summary>
        /// These totals are shared by RunOnce, Main and Finish. verified counts bytes from passes
        /// with no mismatch, failures sums mismatches across passes, and patterns counts successful
        /// passes.
        /// </summary>
        private static ulong verified = 0;
        private static uint failures = 0;
        private static uint patterns = 0;
        /// <summary>
        /// This holds the JSON array body of up to eight mismatch samples from the latest pass that
        /// had any. Main prints it inside brackets when a pass fails.
        /// </summary>
        private static string mismatchSamples = "";
        private const int DESC1_BYTES = 312;
        /// <summary>
        /// This is the base of each pass's pattern value; Main mixes the pass number into it.
        /// </summary>
        private const uint seed = 1357566243u;
        /// <summary>
        /// The shader's generator must stay bit-identical to SeedPattern plus the xorshift loop in
        /// RunOnce. Any change on one side alone makes every pass report mismatches. Threads with
        /// an index at or beyond count exit early, because the last group or row may overhang the
        /// buffer. A row is 65535 groups of 1024 threads, so i is tid.y * 67107840 + tid.x.
        /// </summary>
        private const string ShaderText =
            "RWStructuredBuffer<uint> B:register(u0);\n" +
            "cbuffer Params:register(b0){uint pattern;uint count;uint loops;uint pad;}\n" +
            "[numthreads(1024,1,1)]void main(uint3 tid:SV_DispatchThreadID){uint i=tid.y*67107840u+tid.x;if(i>=count)return;uint v=(i*1664525u)^pattern^(i>>7);for(uint j=0;j<loops;j++){v^=v<<7;v^=v>>9;v^=v<<8;}B[i]=v;}\n";

        /// <summary>
        /// Writing CRLF and flushing after every line makes each event visible to whatever reads
        /// the output as soon as it is emitted.
        /// </summary>
        private static void Say(string s) {
            Console.Out.Write(s);
            Console.Out.Write("\r\n");
            Console.Out.Flush();
        }

        /// <summary>
        /// Makes text fit inside a JSON string literal by substitution rather than escaping. Quotes
        /// and backslashes become '_', anything outside printable ASCII 32 to 126 becomes '?', and
        /// null becomes empty. For example, a\b becomes a_b, and a tab becomes '?'.
        /// </summary>
        private static string J(string s) {
            if (s == null) return "";
            StringBuilder q = new StringBuilder();
            foreach (char ch in s) {
                if (ch == '"' || ch == '\\') q.Append('_');
                else if (ch >= 32 && ch < 127) q.Append(ch);
                else q.Append('?');
            }
            return q.ToString();
        }

        /// <summary>
        /// This is the CPU twin of the shader's starting value v, and all arithmetic wraps modulo
        /// 2^32 as the HLSL uint does. For example, i = 1 gives 1664525 ^ s, because 1 &gt;&gt; 7
        /// is 0.
        /// </summary>
        private static uint SeedPattern(uint i, uint s) {
            return (i * 1664525u) ^ s ^ (i >> 7);
        }

        /// <summary>
        /// Only the first argument with the --key= prefix counts. An empty, negative or non-numeric
        /// value returns the fallback instead of failing, so --size-mib=abc yields 16.
        /// </summary>
        private static ulong FindArg64(string[] args, string key, ulong fallback) {
            string prefix = "--" + key + "=";
            foreach (string a in args) {
                if (a.StartsWith(prefix, StringComparison.Ordinal)) {
                    ulong value;
                    return ulong.TryParse(a.Substring(prefix.Length), out value) ? value : fallback;
                }
            }
            return fallback;
        }

        /// <summary>
        /// The flag must match exactly, so --probe=1 is not recognized as --probe.
        /// </summary>
        private static bool HasArg(string[] args, string key) {
            foreach (string a in args) if (a == "--" + key) return true;
            return false;
        }

        /// <summary>
        /// Handles are released before the final event prints the static totals. Exit codes are 0
        /// for PASS, 3 for UNSUPPORTED, 4 for INCOMPLETE, and 2 for anything else, such as FAIL.
        /// Zero entries in release are skipped.
        /// </summary>
        private static int Finish(string status, string why, ulong started, IntPtr[] release) {
            foreach (var item in release) {
                Native.Release(item);
            }
            Say("{\"event\":\"finish\",\"status\":\"" + status + "\",\"reason\":\"" + J(why) +
                "\",\"verified_bytes\":" + verified.ToString() + ",\"patterns\":" + patterns.ToString() + ",\"mismatches\":" + failures.ToString() +
                ",\"elapsed_ms\":" + (Native.GetTickCount64() - started).ToString() + "}");
            return status == "PASS" ? 0 : (status == "UNSUPPORTED" ? 3 : (status == "INCOMPLETE" ? 4 : 2));
        }

        /// <summary>
        /// Performs one write-and-verify pass over size bytes. It returns false with lastError 1 to
        /// 4 when creating the GPU buffer, its view, the staging buffer or the constant buffer
        /// fails, 5 when mapping fails, and 6 when the device reports removal. After a completed
        /// readback, lastError stays 0 and mismatchesOut holds the count, so the result is false
        /// only if mismatches were found. All four resources are created fresh and released in
        /// finally.
        /// </summary>
        private static bool RunOnce(IntPtr dev, IntPtr ctx, IntPtr shader, uint size, uint rounds,
                uint pattern, out uint lastError, out uint mismatchesOut) {
            lastError = 0;
            mismatchesOut = 0;
            // This is the number of 4-byte values. Main always passes whole MiB, so size is a
            // multiple of 4.
            uint qwords = size / 4u;
            IntPtr res = IntPtr.Zero, uav = IntPtr.Zero, stage = IntPtr.Zero, cb = IntPtr.Zero;
            try {
                var createBuffer = Native.Fn<Native.CreateBufferFn>(dev, Native.SLOT_DEV_CREATEBUFFER);
                // This is the GPU-only buffer the shader writes. Bind flag 0x80 allows unordered
                // access, and misc flag 0x40 with a 4-byte stride makes it structured, matching
                // RWStructuredBuffer<uint>.
                var d = new BufferDesc {
                    ByteWidth = size,
                    Usage = 0,
                    BindFlags = 0x80,
                    CPUAccessFlags = 0,
                    MiscFlags = 0x40,
                    StructureByteStride = 4
                };
                if (createBuffer(dev, ref d, IntPtr.Zero, out res) < 0) { lastError = 1; return false; }
                // A view on a structured buffer needs format 0 (unknown) and buffer dimension 1.
                // NumElements is counted in elements, not bytes.
                var ud = new UavDesc {
                    Format = 0,
                    ViewDimension = 1,
                    FirstElement = 0,
                    NumElements = qwords,
                    Flags = 0
                };
                if (Native.Fn<Native.CreateUavFn>(dev, Native.SLOT_DEV_CREATEUAV)(dev, res, ref ud, out uav) < 0) { lastError = 2; return false; }
                // Staging usage 3 with CPU read access makes this the buffer the CPU can map; the
                // shader never binds it.
                d = new BufferDesc {
                    ByteWidth = size,
                    Usage = 3,
                    BindFlags = 0,
                    CPUAccessFlags = 0x00020000,
                    MiscFlags = 0,
                    StructureByteStride = 0
                };
                if (createBuffer(dev, ref d, IntPtr.Zero, out stage) < 0) { lastError = 3; return false; }
                // The constant buffer is 16 bytes, the smallest size D3D11 allows, and holds the
                // four uints of cbuffer Params.
                d = new BufferDesc {
                    ByteWidth = 16,
                    Usage = 0,
                    BindFlags = 4,
                    CPUAccessFlags = 0,
                    MiscFlags = 0,
                    StructureByteStride = 0
                };
                if (createBuffer(dev, ref d, IntPtr.Zero, out cb) < 0) { lastError = 4; return false; }
                // The order must match the cbuffer fields pattern, count, loops and pad, because
                // count is what stops overhanging threads.
                uint[] parameters = new uint[] { pattern, qwords, rounds, 0 };
                unsafe {
                    // Pinning only for the call is enough, because UpdateSubresource reads the
                    // source data during the call.
                    fixed (uint* p = parameters) {
                        Native.Fn<Native.UpdateSubresourceFn>(ctx, Native.SLOT_CTX_UPDATESUBRESOURCE)(ctx, cb,
                            0, IntPtr.Zero, (IntPtr)p, 0, 0);
                    }
                }
                // The view goes to slot u0 and the constant buffer to slot b0, matching the
                // register declarations in ShaderText.
                Native.Fn<Native.CSSetUavsFn>(ctx, Native.SLOT_CTX_CSSETUAVS)(ctx, 0, 1, new[] { uav }, IntPtr.Zero);
                Native.Fn<Native.CSSetShaderFn>(ctx, Native.SLOT_CTX_CSSETSHADER)(ctx, shader, IntPtr.Zero, 0);
                Native.Fn<Native.CSSetConstantBuffersFn>(ctx, Native.SLOT_CTX_CSSETCONSTANTBUFFERS)(ctx, 0, 1, new[] { cb });
                // Rounds up to whole 1024-thread groups. For example, 4,194,304 elements need 4096
                // groups, and 1025 elements would need 2. Past 65535 groups, the D3D11 limit per
                // dimension, they go in rows of 65535 that the shader indexes through tid.y.
                uint groups = (qwords + 1023) / 1024;
                // X is capped at 65535, and Y is the row count, rounded up. At the 1536 MiB
                // maximum, 402,653,184 values need 393,216 groups, which are dispatched as 65535
                // by 7.
                Native.Fn<Native.DispatchFn>(ctx, Native.SLOT_CTX_DISPATCH)(ctx, Math.Min(groups, 65535u), (groups + 65534) / 65535, 1);
                // The GPU result is copied into staging. Map waits for the dispatch and the copy
                // to finish before returning the data.
                Native.Fn<Native.CopyResourceFn>(ctx, Native.SLOT_CTX_COPYRESOURCE)(ctx, stage, res);
                Mapped m;
                // Map type 1 is read-only. A null data pointer is handled like a failed call.
                if (Native.Fn<Native.MapFn>(ctx, Native.SLOT_CTX_MAP)(ctx, stage, 0, 1, 0, out m) < 0 || m.pData == IntPtr.Zero) {
                    lastError = 5;
                    return false;
                }
                // Every expected value is rebuilt with the same xorshift rounds as the shader.
                // Checking stops at the ninth mismatch, so a pass reports at most 9 mismatches and
                // keeps at most 8 samples, each with its byte offset computed in 64 bits.
                uint mismatches = 0;
                unsafe {
                    uint* values = (uint*)(void*)m.pData;
                    StringBuilder samples = new StringBuilder();
                    for (uint i = 0; i < qwords; i++) {
                        uint x = SeedPattern(i, pattern);
                        for (uint j = 0; j < rounds; j++) {
                            x ^= x << 7;
                            x ^= x >> 9;
                            x ^= x << 8;
                        }
                        if (values[i] != x) {
                            mismatches++;
                            if (mismatches > 8) break;
                            if (samples.Length > 0) samples.Append(",");
                            samples.Append("{\"byte_offset\":" + (i * 4UL) +
                                ",\"expected\":" + x + ",\"actual\":" + values[i] + "}");
                        }
                    }
                    // The samples are replaced only when this pass found mismatches, so a clean
                    // pass leaves earlier samples in place.
                    if (mismatches > 0) mismatchSamples = samples.ToString();
                }
                Native.Fn<Native.UnmapFn>(ctx, Native.SLOT_CTX_UNMAP)(ctx, stage, 0);
                // Removal is checked after the readback, so a lost device gives error 6 rather
                // than being counted as a clean or mismatching pass. In that case nothing is added
                // to the totals.
                if (Native.Fn<Native.GetDeviceRemovedReasonFn>(dev, Native.SLOT_DEV_GETDEVICEREMOVEDREASON)(dev) != 0) {
                    lastError = 6;
                    return false;
                }
                failures += mismatches;
                mismatchesOut = mismatches;
                // Bytes count as verified only after a pass with no mismatch, while failures still
                // grows by a partial count.
                if (mismatches == 0) verified += size;
                // This clears slots u0 and b0 on the context before finally releases the view and
                // the constant buffer.
                Native.Fn<Native.CSSetUavsFn>(ctx, Native.SLOT_CTX_CSSETUAVS)(ctx, 0, 1, new[] { IntPtr.Zero }, IntPtr.Zero);
                Native.Fn<Native.CSSetConstantBuffersFn>(ctx, Native.SLOT_CTX_CSSETCONSTANTBUFFERS)(ctx, 0, 1, new[] { IntPtr.Zero });
                return mismatches == 0;
            } finally {
                // This runs on every return and on exceptions. Handles still zero after an early
                // failure are skipped by Release.
                Native.Release(cb);
                Native.Release(uav);
                Native.Release(res);
                Native.Release(stage);
            }
        }

        private static int Main(string[] args) {
            // started is taken before any setup, so adapter enumeration, device creation and
            // shader compilation all count against the requested seconds.
            ulong started = Native.GetTickCount64();
            uint sizeMiB = (uint)FindArg64(args, "size-mib", 16);
            uint seconds = (uint)FindArg64(args, "seconds", 5);
            bool probe = HasArg(args, "probe");
            // Probe mode skips the range check because it never allocates a test buffer. The
            // allowed range is 1 to 1536 MiB and 1 to 2100 seconds; 1536 MiB is 1,610,612,736
            // bytes, which still fits the uint byte count computed later.
            if (!probe && (sizeMiB < 1 || sizeMiB > 1536 || seconds < 1 || seconds > 2100)) {
                Say("{\"event\":\"finish\",\"status\":\"INCOMPLETE\",\"reason\":\"bounds rejected\"}");
                return 4;
            }
            // Each identity value defaults to ulong.MaxValue, which no uint read from an adapter
            // can equal. Outside probe mode, all five must therefore be given for any adapter to
            // match.
            ulong wantedIndex = FindArg64(args, "adapter-index", ulong.MaxValue);
            ulong wantedLow = FindArg64(args, "luid-low", ulong.MaxValue);
            ulong wantedHigh = FindArg64(args, "luid-high", ulong.MaxValue);
            ulong wantedVendor = FindArg64(args, "vendor-id", ulong.MaxValue);
            ulong wantedDevice = FindArg64(args, "device-id", ulong.MaxValue);
            IntPtr factory;
            Guid factoryId = Native.IID_IDXGIFactory1;
            if (Native.CreateDXGIFactory1(ref factoryId, out factory) < 0 || factory == IntPtr.Zero) {
                Say("{\"event\":\"finish\",\"status\":\"UNSUPPORTED\",\"reason\":\"DXGI factory unavailable\"}");
                return 3;
            }
            IntPtr target = IntPtr.Zero;
            uint targetVendor = 0, targetDevice = 0, targetIndex = 0, targetLow = 0, targetHigh = 0;
            uint candidates = 0;
            var enumerate = Native.Fn<Native.EnumAdapters1Fn>(factory, Native.SLOT_FACTORY1_ENUMADAPTERS1);
            // This scratch space for the adapter description is zeroed before each GetDesc1 call.
            // The offsets read below assume 8-byte memory-size fields, as in a 64-bit process.
            IntPtr desc = Marshal.AllocHGlobal(376);
            uint[] levels = new uint[] { 0xB100 /* 11.1 */, 0xB000 /* 11.0 */ };
            // At most 32 adapters are examined, and the first failing EnumAdapters1 call ends the
            // list.
            for (uint i = 0; i < 32; i++) {
                IntPtr adapter;
                if (enumerate(factory, i, out adapter) < 0 || adapter == IntPtr.Zero) break;
                for (int z = 0; z < 376; z++) Marshal.WriteByte(desc, z, 0);
                if (Native.Fn<Native.GetDesc1Fn>(adapter, Native.SLOT_ADAPTER1_GETDESC1)(adapter, desc) < 0) {
                    Native.Release(adapter);
                    continue;
                }
                // The description starts with a 128-character UTF-16 name, which is cut at the
                // first NUL.
                string name = Marshal.PtrToStringUni(desc, 128);
                int zero = name.IndexOf('\0');
                if (zero >= 0) name = name.Substring(0, zero);
                uint vendor = (uint)Marshal.ReadInt32(desc, 256);
                uint device = (uint)Marshal.ReadInt32(desc, 260);
                ulong dedicatedVideo = (ulong)Marshal.ReadInt64(desc, 272);
                ulong dedicatedSystem = (ulong)Marshal.ReadInt64(desc, 280);
                ulong shared = (ulong)Marshal.ReadInt64(desc, 288);
                uint low = (uint)Marshal.ReadInt32(desc, 296);
                uint high = (uint)Marshal.ReadInt32(desc, 300);
                uint flags = (uint)Marshal.ReadInt32(desc, 304);
                const uint DXGI_ADAPTER_FLAG_SOFTWARE = 2;
                bool software = (flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0;
                IntPtr adapterDevice = IntPtr.Zero, adapterContext = IntPtr.Zero;
                uint adapterLevel = 0;
                // Software adapters are never tried. A hardware adapter gets a device here only to
                // learn its feature level, and the device and context are released at once.
                // Compute support needs a successful call and level 11.0 or higher.
                int computeHr = software ? -1 :
                    Native.D3D11CreateDevice(adapter, 0, IntPtr.Zero, 0, levels, 2, 7, out adapterDevice, out adapterLevel, out adapterContext);
                bool compute = !software && computeHr >= 0 && adapterLevel >= 0xB000;
                Native.Release(adapterContext);
                Native.Release(adapterDevice);
                if (probe) {
                    string umd = null;
                    try {
                        var check = Native.Fn<Native.CheckInterfaceSupportFn>(adapter, Native.SLOT_ADAPTER_CHECKINTERFACE);
                        Guid iid = Native.IID_ID3D10Device;
                        long value;
                        // The driver version arrives as a 64-bit value of four 16-bit parts,
                        // highest part first. Any failure or exception leaves it null, which is
                        // printed as JSON null.
                        if (check(adapter, ref iid, out value) >= 0) {
                            umd = ((value >> 48) & 0xffff) + "." + ((value >> 32) & 0xffff) + "." +
                                  ((value >> 16) & 0xffff) + "." + (value & 0xffff);
                        }
                    } catch {}
                    Say("{\"event\":\"adapter\",\"index\":" + i +
                        ",\"name\":\"" + J(name) + "\",\"vendor_id\":" + vendor + ",\"device_id\":" + device +
                        ",\"luid_low\":" + low + ",\"luid_high\":" + high +
                        ",\"dedicated_video_memory_bytes\":" + dedicatedVideo +
                        ",\"dedicated_system_memory_bytes\":" + dedicatedSystem +
                        ",\"shared_system_memory_bytes\":" + shared +
                        ",\"feature_level\":" + adapterLevel + ",\"compute_supported\":" + (compute ? "true" : "false") +
                        ",\"software_adapter\":" + (software ? "true" : "false") +
                        ",\"umd_driver_version\":" + (umd == null ? "null" : "\"" + umd + "\"") +
                        ",\"host\":\"managed-dotnet-4.8\"}");
                } else if (i == wantedIndex && low == wantedLow && high == wantedHigh &&
                           vendor == wantedVendor && device == wantedDevice && compute) {
                    // A matching adapter keeps its reference for device creation and skips the
                    // Release below. candidates must end at exactly 1.
                    target = adapter;
                    targetVendor = vendor;
                    targetDevice = device;
                    targetIndex = i;
                    targetLow = low;
                    targetHigh = high;
                    candidates++;
                    continue;
                }
                Native.Release(adapter);
            }
            Marshal.FreeHGlobal(desc);
            Native.Release(factory);
            if (probe) {
                Say("{\"event\":\"probe_complete\"}");
                return 0;
            }
            if (candidates != 1 || target == IntPtr.Zero) {
                Say("{\"event\":\"finish\",\"status\":\"UNSUPPORTED\",\"reason\":\"Exact DXGI hardware adapter identity or compute support unavailable\"}");
                return 3;
            }
            IntPtr dev, ctx;
            uint level;
            // This uses the same feature levels and arguments as the probe device. The adapter
            // reference is dropped once the device exists.
            int hr = Native.D3D11CreateDevice(target, 0, IntPtr.Zero, 0, levels, 2, 7, out dev, out level, out ctx);
            Native.Release(target);
            if (hr < 0 || dev == IntPtr.Zero || ctx == IntPtr.Zero) {
                Say("{\"event\":\"finish\",\"status\":\"UNSUPPORTED\",\"reason\":\"D3D11 hardware device unavailable\",\"hresult\":" + (uint)hr + "}");
                return 3;
            }
            // The shader is compiled at run time for compute shader model 5.0 with entry point
            // main. The errors blob, when present, is released by Finish together with the other
            // handles.
            byte[] source = System.Text.Encoding.ASCII.GetBytes(ShaderText);
            IntPtr code, errors;
            hr = Native.D3DCompile(source, (UIntPtr)(ulong)source.Length, "dw_gpu_compute.hlsl", IntPtr.Zero, IntPtr.Zero,
                "main", "cs_5_0", 0, 0, out code, out errors);
            if (hr < 0 || code == IntPtr.Zero) {
                return Finish("UNSUPPORTED", "HLSL D3DCompile failure", started, new[] { errors, ctx, dev });
            }
            // The bytecode pointer points into the code blob, which stays alive until Finish
            // releases it.
            IntPtr bytecode = Native.Fn<Native.GetBufferPointerFn>(code, Native.SLOT_BLOB_GETBUFFERPOINTER)(code);
            UIntPtr bytes = Native.Fn<Native.GetBufferSizeFn>(code, Native.SLOT_BLOB_GETBUFFERSIZE)(code);
            IntPtr shader;
            if (Native.Fn<Native.CreateComputeShaderFn>(dev, Native.SLOT_DEV_CREATECOMPUTESHADER)(dev, bytecode, bytes, IntPtr.Zero, out shader) < 0) {
                return Finish("UNSUPPORTED", "D3D11 compute shader unsupported", started, new[] { code, errors, ctx, dev });
            }
            Say("{\"event\":\"start\",\"backend\":\"Native Direct3D11 Compute Shader 5.0\",\"host\":\"managed-dotnet-4.8\"" +
                ",\"gpu_vendor_id\":" + targetVendor + ",\"gpu_device_id\":" + targetDevice +
                ",\"adapter_index\":" + targetIndex + ",\"luid_low\":" + targetLow + ",\"luid_high\":" + targetHigh +
                ",\"feature_level\":" + level + ",\"allocation_bytes\":" + ((ulong)sizeMiB << 20) +
                ",\"size_mib\":" + sizeMiB + ",\"requested_seconds\":" + seconds + "}");
            // rounds is parsed only after the start event, so a rejected value still reports the
            // chosen adapter before finishing INCOMPLETE.
            uint rounds = (uint)FindArg64(args, "rounds", 2);
            if (rounds < 1 || rounds > 8) return Finish("INCOMPLETE", "unsafe compute rounds rejected", started, new[] { shader, code, errors, ctx, dev });
            ulong deadline = started + ((ulong)seconds * 1000UL);
            // This value is the byte size passed to RunOnce, sizeMiB times 2^20; for example, 16
            // MiB gives 16,777,216.
            uint qwordCount = sizeMiB * 1048576u;
            uint n = 0;
            // A pass that starts before the deadline runs to completion, so the run can end after
            // the requested time.
            while (Native.GetTickCount64() < deadline) {
                // Pass n's pattern mixes n into the seed with wrapping multiplication, and pass 0
                // uses the seed unchanged.
                uint pattern = seed ^ (n * 2654435761u);
                uint lastError, mismatches;
                bool ok;
                try {
                    ok = RunOnce(dev, ctx, shader, qwordCount, rounds, pattern, out lastError, out mismatches);
                } catch (Exception ex) {
                    Say("{\"event\":\"failure\",\"code\":99,\"pattern\":" + n +
                        ",\"mismatches\":" + failures + ",\"exception\":\"" + J(ex.GetType().Name) + "\"}");
                    return Finish("FAIL", "host exception during GPU pass", started, new[] { shader, code, errors, ctx, dev });
                }
                if (!ok) {
                    // A refused GPU or staging buffer on the first pass means the size could not
                    // be allocated at all. This is reported as UNSUPPORTED, not as a memory
                    // failure.
                    if (n == 0 && (lastError == 1 || lastError == 3)) {
                        Say("{\"event\":\"failure\",\"code\":" + lastError + ",\"pattern\":" + n +
                            ",\"mismatches\":0,\"allocation_refused_mib\":" + sizeMiB + "}");
                        return Finish("UNSUPPORTED", "the driver refused a " + sizeMiB +
                            " MiB allocation; this size was not tested", started,
                            new[] { shader, code, errors, ctx, dev });
                    }
                    Say("{\"event\":\"failure\",\"code\":" + lastError + ",\"pattern\":" + n +
                        ",\"mismatches\":" + failures + ",\"mismatch_samples\":[" + mismatchSamples + "]}");
                    return Finish("FAIL", "readback mismatch or device failure", started, new[] { shader, code, errors, ctx, dev });
                }
                n++;
                patterns++;
                // Flush submits queued work after each pass, and the 200 ms pause is skipped once
                // the deadline has passed.
                Native.Fn<Native.FlushFn>(ctx, Native.SLOT_CTX_FLUSH)(ctx);
                Say("{\"event\":\"progress\",\"verified_bytes\":" + verified + ",\"patterns\":" + patterns +
                    ",\"elapsed_ms\":" + (Native.GetTickCount64() - started) + ",\"mismatches\":0}");
                if (Native.GetTickCount64() < deadline) Thread.Sleep(200);
            }
            // The result is INCOMPLETE when no pass finished, for example when setup took longer
            // than the requested seconds.
            if (n == 0 || verified == 0) {
                return Finish("INCOMPLETE", "zero GPU patterns verified", started, new[] { shader, code, errors, ctx, dev });
            }
            return Finish("PASS", "requested duration completed with verified GPU buffer readbacks", started, new[] { shader, code, errors, ctx, dev });
        }
    }
}

/*
 * Runs the GPU compute exe through Exe.Start and checks its JSON events and exit codes. A --probe
 * run lists the adapters; the hardware adapter's identity fields are turned back into arguments
 * that start a timed check on that adapter. Each status pairs with one exit code here: FAIL with
 * 2, UNSUPPORTED with 3, INCOMPLETE with 4 and a completed probe with 0.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace DriveWard.Tests
{
    public class GpuComputeTests
    {
        /// <summary>
        /// Each call starts a fresh process with its own temp folder and no stdin.
        /// </summary>
        static Run Gpu(params string[] args) => Exe.Start(Exe.GpuCompute, args);

        /// <summary>The identity arguments of the stand-in's hardware adapter, as --probe prints it.</summary>
        static string[] Identity(Run probe)
        {
            // First picks the first adapter whose software_adapter flag is false, so a run with no
            // hardware adapter throws here.
            JsonElement a = probe.All("adapter").First(e => !e.GetProperty("software_adapter").GetBoolean());
            // The order matters: the test below reads entry 1 as the LUID low part and entry 4 as
            // the device id.
            return new[] { "--adapter-index=" + a.GetProperty("index"), "--luid-low=" + a.GetProperty("luid_low"),
                "--luid-high=" + a.GetProperty("luid_high"), "--vendor-id=" + a.GetProperty("vendor_id"),
                "--device-id=" + a.GetProperty("device_id") };
        }

        [Fact]
        public void ProbeListsEachAdapterThenCompletes()
        {
            Run r = Gpu("--probe");
            Assert.Equal(0, r.ExitCode);
            var adapters = r.All("adapter").ToList();
            Assert.Equal(2, adapters.Count);
            JsonElement hw = adapters.Single(a => !a.GetProperty("software_adapter").GetBoolean());
            JsonElement sw = adapters.Single(a => a.GetProperty("software_adapter").GetBoolean());
            Assert.True(hw.GetProperty("compute_supported").GetBoolean());
            Assert.True(hw.GetProperty("feature_level").GetUInt32() >= 0xB000);
            Assert.True(hw.GetProperty("dedicated_video_memory_bytes").GetUInt64() > 0);
            Assert.Equal(JsonValueKind.String, hw.GetProperty("umd_driver_version").ValueKind);
            Assert.False(sw.GetProperty("compute_supported").GetBoolean());
            Assert.Equal("probe_complete", r.Events.Last().GetProperty("event").GetString());
        }

        [Fact]
        public void TimedCheckFailsWithSamplesOfTheShadersGenerator()
        {
            // The identity comes from a separate probe run, so the timed run must find the same
            // adapter again by these values.
            string[] id = Identity(Gpu("--probe"));
            Run r = Gpu(id.Concat(new[] { "--seconds=2", "--rounds=3" }).ToArray());
            JsonElement start = r.One("start");
            Assert.Equal(id[1], "--luid-low=" + start.GetProperty("luid_low"));
            Assert.Equal(id[4], "--device-id=" + start.GetProperty("gpu_device_id"));
            // 16UL << 20 is 16,777,216 bytes (16 MiB), the allocation when no --size-mib is given.
            Assert.Equal(16UL << 20, start.GetProperty("allocation_bytes").GetUInt64());
            // The stand-in runs no shader, so the first pass reads back memory the generator never
            // wrote; each sample's expected value is the generator's for that pattern.
            JsonElement failure = r.One("failure");
            Assert.Equal(0u, failure.GetProperty("pattern").GetUInt32());
            // Fixed value used in place of pattern 0 when the expected words are rebuilt.
            uint pattern = 1357566243u;
            var samples = failure.GetProperty("mismatch_samples").EnumerateArray().ToList();
            Assert.Equal(8, samples.Count);
            foreach (JsonElement s in samples)
            {
                // Samples give byte offsets into 32-bit words, so byte offset 40 is word 10.
                uint i = (uint)(s.GetProperty("byte_offset").GetUInt64() / 4);
                // unchecked lets the multiply wrap modulo 2^32; at word 0 both the product and the
                // shift are 0, so x starts as the pattern value itself.
                uint x = unchecked((i * 1664525u) ^ pattern ^ (i >> 7));
                // Three rounds of xorshift on the seed; the sample's expected field must equal the
                // result.
                for (int j = 0; j < 3; j++) { x ^= x << 7; x ^= x >> 9; x ^= x << 8; }
                Assert.Equal(x, s.GetProperty("expected").GetUInt32());
                Assert.NotEqual(x, s.GetProperty("actual").GetUInt32());
            }
            Assert.Equal("FAIL", r.Finish.GetProperty("status").GetString());
            Assert.Equal(2, r.ExitCode);
        }

        [Fact]
        public void RejectedRequestsEndWithTheirOwnStatus()
        {
            // 1537 MiB fails the argument bounds, so the run ends before any start event.
            Run bounds = Gpu("--size-mib=1537");
            Assert.Equal(("INCOMPLETE", 4), (bounds.Finish.GetProperty("status").GetString(), bounds.ExitCode));
            Assert.Empty(bounds.All("start"));

            string[] id = Identity(Gpu("--probe"));
            // Only the device id is changed, so the other identity values still point at a real
            // adapter.
            Run stranger = Gpu(id.Select(a => a.StartsWith("--device-id=") ? "--device-id=1" : a).ToArray());
            Assert.Equal(("UNSUPPORTED", 3), (stranger.Finish.GetProperty("status").GetString(), stranger.ExitCode));

            // Nine rounds gets past validation and emits start, yet still ends INCOMPLETE.
            Run rounds = Gpu(id.Concat(new[] { "--rounds=9" }).ToArray());
            Assert.Single(rounds.All("start"));
            Assert.Equal(("INCOMPLETE", 4), (rounds.Finish.GetProperty("status").GetString(), rounds.ExitCode));

            // 1100 MiB is in bounds but more than the stand-in adapter's 1024 MiB.
            Run big = Gpu(id.Concat(new[] { "--size-mib=1100" }).ToArray());
            Assert.Equal(1100, big.One("failure").GetProperty("allocation_refused_mib").GetInt32());
            Assert.Equal(("UNSUPPORTED", 3), (big.Finish.GetProperty("status").GetString(), big.ExitCode));
        }
    }
}

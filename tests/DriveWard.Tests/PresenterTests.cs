/*
 * Runs the presenter exe against a fixed game window handle and checks the JSON events it emits.
 * Most tests use Present, which puts --hwnd first. The stdin test uses the Exe.Start callback to
 * send commands as events arrive. Debug output is read back from the run's own TempDir, which
 * Exe.Start passes to the process as TMPDIR. The unsupported-request checks expect status
 * UNSUPPORTED, exit code 3 and no start event.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace DriveWard.Tests
{
    public class PresenterTests
    {
        /// <summary>
        /// The window handle comes before the test's own arguments.
        /// </summary>
        static Run Present(params string[] args) => Exe.Start(Exe.Presenter, new[] { "--hwnd=" + Exe.GameHwnd }.Concat(args).ToArray());

        /// <summary>
        /// Reads a JSON array of numbers, such as a width and height pair, as ints.
        /// </summary>
        static int[] Ints(JsonElement e, string name) => e.GetProperty(name).EnumerateArray().Select(v => v.GetInt32()).ToArray();
        static long Long(JsonElement e, string name) => e.GetProperty(name).GetInt64();

        [Fact]
        public void PresentsTheGameWindowOnTheMonitor()
        {
            // --stats-every-ms=500 over two seconds gives about four stats events.
            Run r = Present("--seconds=2", "--stats-every-ms=500", "--mode=fsr1", "--sharpen=cas");
            JsonElement start = r.One("start");
            Assert.Equal(new[] { 640, 360 }, Ints(start, "source_size"));
            Assert.Equal(new[] { 1920, 1080 }, Ints(start, "output_size"));
            Assert.Equal(144, start.GetProperty("refresh_hz").GetDouble());
            Assert.Equal("fsr1", start.GetProperty("mode").GetString());
            // The monitor's peak is DXGI_OUTPUT_DESC1.MaxLuminance (270 nits on the stand-in).
            Assert.Equal(270, start.GetProperty("output_max_nits").GetDouble());
            Assert.False(start.GetProperty("hdr_path").GetBoolean());
            // The range 2 to 5 leaves room for start-up delay and for the last interval being cut
            // short.
            Assert.InRange(r.All("stats").Count(), 2, 5);
            JsonElement last = r.All("stats").Last();
            Assert.Equal(new[] { 640, 360 }, Ints(last, "source_size"));
            // Only the counters are checked here, not the timing values.
            JsonElement scanout = last.GetProperty("present_to_scanout_ms");
            Assert.True(Long(scanout, "samples") > 0);
            Assert.Equal(0, Long(scanout, "errors"));
            JsonElement finish = r.Finish;
            Assert.True(Long(finish, "captured") > 0);
            Assert.True(Long(finish, "presented") > 0);
            Assert.Equal("requested duration completed", finish.GetProperty("reason").GetString());
            Assert.Equal(0, r.ExitCode);

            // --hdr=1 takes the FP16 scRGB path whatever the monitor reports.
            Run hdr = Present("--seconds=1", "--hdr=1");
            Assert.True(hdr.One("start").GetProperty("hdr_path").GetBoolean());
            Assert.Equal(10, hdr.One("start").GetProperty("pixel_format").GetInt32());
            Assert.True(hdr.One("start").GetProperty("scrgb_color_space_applied").GetBoolean());
            Assert.True(Long(hdr.Finish, "presented") > 0);
        }

        [Theory]
        [InlineData("x2")]
        [InlineData("adaptive")]
        public void FrameGenerationPresentsMoreFramesThanItCaptures(string fg)
        {
            // --fg-block=16 is echoed back as fg_block_px in the start event.
            Run r = Present("--seconds=2", "--fg=" + fg, "--fg-block=16");
            JsonElement finish = r.Finish;
            Assert.True(Long(finish, "generated_frames") > 0);
            Assert.True(Long(finish, "fg_pairs") > 0);
            // Generated frames are counted among the presented ones, so presented has to exceed
            // captured.
            Assert.True(Long(finish, "presented") > Long(finish, "captured"));
            Assert.Equal(16, r.One("start").GetProperty("fg_block_px").GetInt32());
            // 144 Hz over a 60 fps game gives two frames a capture in either mode.
            Assert.Equal(2, r.All("stats").Last().GetProperty("fg_multiplier_active").GetInt32());
            Assert.Equal(0, r.ExitCode);
        }

        [Fact]
        public void StdinCommandsChangeTheRunningPresenter()
        {
            // The callback runs for every event, so these flags make each batch of commands go out
            // only once.
            bool sent = false, stopped = false;
            Run r = Exe.Start(Exe.Presenter, new[] { "--hwnd=" + Exe.GameHwnd, "--stdin=1", "--stats-every-ms=200" }, (e, stdin) =>
            {
                string name = e.GetProperty("event").GetString();
                if (name == "start" && !sent)
                {
                    // One command per line, sent once the start event shows the presenter is
                    // running.
                    stdin.Write("mode edge\nsharpen rcas\nsharpness 0.8\nfg x3\nvsync 2\noverlay on\nclip on\n");
                    stdin.Flush();
                    sent = true;
                }
                else if (name == "stats" && e.GetProperty("mode").GetString() == "edge" && !stopped)
                {
                    stdin.Write("stop\n");
                    stdin.Flush();
                    stopped = true;
                }
            });
            // The first stats event with mode edge should show the other settings from the same
            // batch as well.
            JsonElement stats = r.All("stats").First(s => s.GetProperty("mode").GetString() == "edge");
            Assert.Equal("rcas", stats.GetProperty("sharpen").GetString());
            Assert.Equal(0.8, stats.GetProperty("sharpness").GetDouble());
            Assert.Equal("x3", stats.GetProperty("frame_generation").GetString());
            Assert.Equal(2, stats.GetProperty("vsync").GetInt32());
            Assert.True(stats.GetProperty("cursor_clipped").GetBoolean());
            Assert.Equal("stop requested", r.Finish.GetProperty("reason").GetString());
            Assert.Equal(0, r.ExitCode);

            // The end of input stops a run that stdin controls.
            Run eof = Exe.Start(Exe.Presenter, new[] { "--hwnd=" + Exe.GameHwnd, "--stdin=1" }, (e, stdin) => stdin.Close());
            // Closing stdin ends the run with status stopped and exit code 0, just as a timed run
            // does.
            Assert.Equal("stopped", eof.Finish.GetProperty("status").GetString());
            Assert.Equal(0, eof.ExitCode);
        }

        [Theory]
        [InlineData("full")]
        [InlineData("solid")]
        public void TheStatsOverlayDrawsWithoutFailing(string debug)
        {
            // Each debug mode of the overlay gets its own run.
            Run r = Present("--seconds=1.5", "--stats-every-ms=300", "--overlay=1", "--overlay-debug=" + debug);
            Assert.True(r.One("start").GetProperty("overlay").GetBoolean());
            Assert.True(r.One("start").GetProperty("overlay_blend_state").GetBoolean());
            Assert.True(r.All("stats").Count() >= 2);
            Assert.Equal("stopped", r.Finish.GetProperty("status").GetString());
            Assert.Equal(0, r.ExitCode);
            // The exit code alone is not enough here, so stderr is also searched for a managed
            // exception.
            Assert.DoesNotContain("Exception", r.Stderr);
        }

        [Fact]
        public void DebugOutputGoesToTheTempFolder()
        {
            Run trace = Present("--seconds=1.5", "--fg=x2", "--fg-debug=trace");
            // The trace is written as JSON lines, one per object, and each object starts with its
            // ev field.
            string[] lines = File.ReadAllLines(Path.Combine(trace.TempDir, "dw_trace.jsonl"));
            Assert.Contains(lines, l => l.StartsWith("{\"ev\":\"pair\""));
            Assert.Contains(lines, l => l.StartsWith("{\"ev\":\"slot\"") && l.Contains("\"gen\":true"));

            Run motion = Present("--seconds=2", "--fg=x2", "--fg-debug=dumpmotion");
            // The motion dump is read only after at least 20 frame pairs have been processed.
            Assert.True(Long(motion.Finish, "fg_pairs") >= 20);
            string dump = File.ReadAllText(Path.Combine(motion.TempDir, "dw_motion_dump.txt"));
            // The dump must contain one coarse grid of 20x12 and one vote2 grid of 80x45.
            Assert.Contains("coarse 20x12 ", dump);
            Assert.Contains("vote2 80x45 ", dump);

            // --fg-dump-pairs=3-4 includes both ends, so pairs 3 and 4 are dumped and no others.
            Run frames = Present("--seconds=1.5", "--fg=x3", "--fg-debug=dumpframes", "--fg-dump-pairs=3-4");
            string dir = Path.Combine(frames.TempDir, "dw_frames");
            // Names are sorted so the check does not depend on the order Directory.GetFiles
            // returns them.
            var names = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            // Each pair writes eight files. x3 produces two generated frames, gen1_of3 and
            // gen2_of3, between prev and cur.
            Assert.Equal(new[] {
                "pair3_0_prev.png", "pair3_9_cur.png", "pair3_field_coarse.txt", "pair3_field_fine.txt", "pair3_field_vote.txt",
                "pair3_field_vote2.txt", "pair3_gen1_of3.png", "pair3_gen2_of3.png",
                "pair4_0_prev.png", "pair4_9_cur.png", "pair4_field_coarse.txt", "pair4_field_fine.txt", "pair4_field_vote.txt",
                "pair4_field_vote2.txt", "pair4_gen1_of3.png", "pair4_gen2_of3.png" }, names);
            // Each row of the vote2 grid takes one line, so 45 lines match its 80x45 size.
            Assert.Equal(45, File.ReadAllLines(Path.Combine(dir, "pair3_field_vote2.txt")).Length);

            // genonly presents the generated frames of each pair and not the real ones.
            Run genOnly = Present("--seconds=1", "--fg=x2", "--fg-debug=genonly");
            Assert.True(Long(genOnly.Finish, "generated_frames") > 10);
            // Allows at most three real frames to be presented alongside the generated ones.
            Assert.InRange(Long(genOnly.Finish, "presented") - Long(genOnly.Finish, "generated_frames"), 0, 3);
        }

        [Fact]
        public void AdaptersAreListedAndChosenByLuid()
        {
            // Listing adapters needs no window handle, so the run goes through Exe.Start directly.
            Run list = Exe.Start(Exe.Presenter, new[] { "--list-adapters=1" });
            Assert.Equal(0, list.ExitCode);
            var adapters = list.One("adapters").GetProperty("adapters").EnumerateArray().ToList();
            JsonElement hw = adapters.Single(a => !a.GetProperty("software").GetBoolean());
            JsonElement output = hw.GetProperty("outputs").EnumerateArray().Single();
            Assert.Equal("__._DISPLAY1", output.GetProperty("device").GetString());
            Assert.Equal(1920, output.GetProperty("right").GetInt32());

            // The LUID string is passed back exactly as the listing printed it.
            Run chosen = Present("--seconds=1", "--adapter-luid=" + hw.GetProperty("luid").GetString());
            Assert.True(Long(chosen.Finish, "presented") > 0);
            Assert.Equal(0, chosen.ExitCode);

            // This LUID matches no listed adapter, so the run stops before start.
            Run unknown = Present("--seconds=1", "--adapter-luid=00000000DEADBEEF");
            Assert.Equal(("UNSUPPORTED", 3), (unknown.Finish.GetProperty("status").GetString(), unknown.ExitCode));
        }

        [Fact]
        public void ResizeSetsTheClientSizeAndRestoresTheWindow()
        {
            // The new client size also becomes the source size.
            Run r = Present("--seconds=1", "--resize=800x600");
            JsonElement start = r.One("start");
            Assert.True(start.GetProperty("resize_ok").GetBoolean());
            Assert.Equal(new[] { 800, 600 }, Ints(start, "source_size"));
            int[] original = Ints(start, "window_rect_original"), resized = Ints(start, "window_rect_resized");
            // The first two values of the rect, the position, must not change.
            Assert.Equal(original.Take(2), resized.Take(2));
            // The outer rect grows by exactly the client change: 800 - 640 = 160 wide and 600 -
            // 360 = 240 high, so the window frame keeps its size.
            Assert.Equal(800 - 640, resized[2] - original[2]);
            Assert.Equal(600 - 360, resized[3] - original[3]);
            Assert.True(r.Finish.GetProperty("window_restored").GetBoolean());

            // A size below 320x240 turns resizing off.
            JsonElement small = Present("--seconds=0.5", "--resize=300x200").One("start");
            // With resizing turned off, the request is reported as null and the source keeps the
            // game's 640x360.
            Assert.Equal(JsonValueKind.Null, small.GetProperty("resize_requested").ValueKind);
            Assert.Equal(new[] { 640, 360 }, Ints(small, "source_size"));
        }

        [Theory]
        [InlineData("--hwnd=0")]
        [InlineData("--hwnd=12345")]
        [InlineData("--mode=lanczos")]
        [InlineData("--sharpen=unsharp")]
        public void BadRequestsAreUnsupported(string arg)
        {
            // Handle cases bypass Present so the bad handle is the only --hwnd given; the other
            // cases keep the valid handle, so only the mode or sharpen value is at fault.
            Run r = arg.StartsWith("--hwnd") ? Exe.Start(Exe.Presenter, new[] { arg }) : Present(arg);
            Assert.Equal(("UNSUPPORTED", 3), (r.Finish.GetProperty("status").GetString(), r.ExitCode));
            Assert.Empty(r.All("start"));
        }
    }
}

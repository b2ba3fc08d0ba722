using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace DriveWard.Tests
{
    /// <summary>
    /// One run of a built exe under mono, with a temp folder of its own: its JSON events, exit code
    /// and stderr.
    /// </summary>
    public sealed class Run
    {
        public int ExitCode;
        public List<JsonElement> Events = new List<JsonElement>();
        public string Stderr;
        public string TempDir;

        public IEnumerable<JsonElement> All(string name) => Events.Where(e => e.GetProperty("event").GetString() == name);
        public JsonElement One(string name) => All(name).Single();
        public JsonElement Finish => One("finish");
    }

    public static class Exe
    {
        static string Meta(string key) => typeof(Exe).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

        public static string Path(string folder, string name) =>
            System.IO.Path.GetFullPath(System.IO.Path.Combine(Meta("RepoRoot"), folder, "bin", Meta("Configuration"), "net48", name + ".exe"));

        public static string GpuCompute => Path("001_CalmeVanDriveWard", "dw_gpu_compute");
        public static string Presenter => Path("002_CalmeVanDriveWard", "driveward_presenter");

        /// <summary>The stand-in game window (stubs/dw.h).</summary>
        public const string GameHwnd = "65552";

        /// <summary>
        /// Starts exe under mono with args. onEvent sees each event as it arrives and may write to
        /// stdin (open only when it is given); the run is killed after timeoutMs.
        /// </summary>
        public static Run Start(string exe, string[] args, Action<JsonElement, StreamWriter> onEvent = null, int timeoutMs = 60000)
        {
            var run = new Run { TempDir = Directory.CreateTempSubdirectory("dw_test_").FullName };
            var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
            psi.ArgumentList.Add(exe);
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["TMPDIR"] = run.TempDir;
            using (var p = Process.Start(psi))
            {
                if (onEvent == null) p.StandardInput.Close();
                var stderr = p.StandardError.ReadToEndAsync();
                var killer = new System.Threading.Timer(_ => { try { p.Kill(true); } catch (Exception) { } }, null, timeoutMs, -1);
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    JsonElement e = JsonDocument.Parse(line).RootElement.Clone();
                    run.Events.Add(e);
                    if (onEvent != null) onEvent(e, p.StandardInput);
                }
                p.WaitForExit();
                killer.Dispose();
                run.ExitCode = p.ExitCode;
                run.Stderr = stderr.Result;
            }
            return run;
        }
    }
}

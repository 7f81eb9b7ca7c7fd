/*
 * These tests drive Runner directly rather than through the program, feeding it stub stages and
 * checking each stage's status, command, exit code, findings and verdict. Every session is one
 * cycle at 800x600 with no cooldown, no side panel, no sensors and no window handling. The stub
 * "stress-tool" from Helpers.Stubs is steered by environment variables that the started process
 * inherits. The process test reads /proc, so it needs Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TorviTec.GpuLab.Tests
{
    /// <summary>The stage outcomes that the self-test leaves unchecked.</summary>
    public class RunnerTests
    {
        static readonly string Tool = Path.Combine(Helpers.Stubs, "stress-tool");

        static StagePlan Plan(string exe, int seconds, string marker = "")
        {
            // The Arguments delegate ignores l and s, and an empty marker leaves two spaces,
            // giving "--marca  800x600" as asserted below.
            var spec = new BenchmarkSpec { Id = "stub", Name = "Stub", Arguments = (w, h, l, s) => "--marca " + marker + " " + w + "x" + h };
            return new StagePlan { Spec = spec, Executable = exe, Seconds = seconds };
        }

        static SessionResult Run(params StagePlan[] plans)
        {
            var cfg = new SessionConfig { Cycles = 1, CooldownSeconds = 0, GpuZSidePanel = false, Width = 800, Height = 600 };
            cfg.Stages.AddRange(plans);
            // RunAsync is blocked on with .Result, and SensorSource returns null, so no sensor
            // readings are taken.
            return new Runner { ManageWindows = false, SensorSource = () => null }.RunAsync(cfg, CancellationToken.None).Result;
        }

        [Fact]
        public void EarlyExitKeepsTheToolItsArgumentsAndTheCodeInWords()
        {
            // With these variables the test expects the stub to quit early with exit code 3,
            // although the stage asked for 8 seconds.
            Environment.SetEnvironmentVariable("STRESS_EXIT_AFTER", "1");
            Environment.SetEnvironmentVariable("STRESS_EXIT_CODE", "3");
            SessionResult r;
            try { r = Run(Plan(Tool, 8)); }
            finally
            {
                // The variables are cleared in finally so later runs of the stub are not cut
                // short.
                Environment.SetEnvironmentVariable("STRESS_EXIT_AFTER", null);
                Environment.SetEnvironmentVariable("STRESS_EXIT_CODE", null);
            }
            var st = r.Stages.Single();
            Assert.Equal(StageStatus.FechouAntes, st.Status);
            Assert.Equal(Tool, st.Executable);
            Assert.Equal("--marca  800x600", st.Arguments);
            Assert.Equal(3, st.ExitCode);
            // The code is given in decimal and as eight hex digits: for example, 3 becomes "3
            // (0x00000003)".
            Assert.Contains("3 (0x00000003)", st.Detail);
            Assert.Contains(r.Findings, f => f.Contains("Fechou antes do tempo") && f.Contains("3 (0x00000003)"));
            Assert.Equal(Verdict.Reprovado, r.Verdict);
        }

        [Fact]
        public void SessionGoesOnPastAMissingAndAnUnstartableTool()
        {
            string notExecutable = Path.GetTempFileName();
            // The three stages use a null executable, a temporary file without execute permission
            // and a path that does not exist; only the first counts as NaoEncontrado.
            var r = Run(Plan(null, 5), Plan(notExecutable, 5), Plan("/nao/existe/furmark.exe", 5));
            Assert.Equal(new[] { StageStatus.NaoEncontrado, StageStatus.Erro, StageStatus.Erro }, r.Stages.Select(s => s.Status).ToArray());
            // Only the two Erro stages must explain themselves in Detail.
            Assert.All(r.Stages.Skip(1), s => Assert.NotEqual("", s.Detail));
            Assert.Equal(Verdict.Reprovado, r.Verdict);
            File.Delete(notExecutable);
        }

        [Fact]
        public void ToolEndsWithItsStageAndNoOtherProcessDoes()
        {
            // A shell this test started before the session, of the same name as the self-test's tool.
            using (var other = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"sleep 60\"") { UseShellExecute = false }))
            {
                // The unique marker reaches the stub's command line through Arguments, so any
                // surviving copy can be found in /proc.
                string marker = Guid.NewGuid().ToString("N");
                var r = Run(Plan(Tool, 2, marker), Plan("/bin/sh", 2));
                Assert.All(r.Stages, s => Assert.Equal(StageStatus.Concluido, s.Status));
                // No process still carrying the marker proves the stub was ended along with its
                // stage.
                Assert.DoesNotContain(Directory.GetDirectories("/proc").Select(CommandLine), c => c.Contains(marker));
                // The earlier /bin/sh shares the name of the second stage's program, yet it must
                // survive.
                Assert.False(other.HasExited, "um processo que o runner não iniciou foi encerrado");
                other.Kill();
            }
        }

        static string CommandLine(string procDir)
        {
            // Entries that are not processes, or processes that exit before being read, give an
            // empty string.
            try { return File.ReadAllText(Path.Combine(procDir, "cmdline")); }
            catch (Exception) { return ""; }
        }

        [Fact]
        public void CpuFansComeFromCpuEntriesOnly()
        {
            var block = AfterburnerReader.BuildSynthetic(
                Tuple.Create("CPU fan speed", "RPM", 1200f, 1), Tuple.Create("Fan tachometer", "RPM", 2100f, 0),
                Tuple.Create("CPU2 fan speed", "RPM", 900f, 0), Tuple.Create("CPU temperature", "°C", 55f, 0));
            // Only the two entries named as CPU fans count, in block order; "Fan tachometer" and
            // "CPU temperature" are left out.
            Assert.Equal(new double[] { 1200, 900 }, CpuFanReader.Parse(block));
            // A block with no CPU fan yields null rather than an empty list.
            Assert.Null(CpuFanReader.Parse(AfterburnerReader.BuildSynthetic(Tuple.Create("GPU usage", "%", 99f, 0))));
        }
    }
}

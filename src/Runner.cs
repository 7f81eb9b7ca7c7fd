/*
 * Runs a GPU test session as cycles of stress-tool stages, with cooldowns between them, and
 * samples telemetry once per second. It reports through the Log, StageChanged, Sample and Progress
 * events. RunAsync lays out the screen first, optionally docking GPU-Z on the right, and then
 * calls RunStageAsync for each stage. RunStageAsync launches the tool through StressRunner and
 * watches it until its planned time runs out, the temperature limit is reached, a skip or cancel
 * arrives, or the tool exits; then it closes the tool. Progress comes from the shared elapsedTotal
 * counter, and the skipRequested flag is cleared around each step so one Skip affects only the
 * current stage or cooldown.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Executa o teste passo a passo: posiciona as janelas, abre a ferramenta,
    /// aguarda o tempo previsto, fecha limpo e registra a telemetria.
    ///
    /// O GPU-Z abre na aba Sensors e é movido para o painel lateral
    /// direito do monitor.
    /// </summary>
    public class Runner
    {
        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check when
        /// nothing subscribes.
        /// </summary>
        public event Action<string> Log = delegate { };
        public event Action<string, int, int> StageChanged = delegate { };
        public event Action<TelemetrySample> Sample = delegate { };
        public event Action<double> Progress = delegate { };

        /// <summary>Fonte de telemetria externa (AfterBurner). Opcional.</summary>
        public Func<TelemetrySample> SensorSource;

        /// <summary>By default the sensors of the card the session chose (SessionConfig.GpuIndex).</summary>
        public Runner() { SensorSource = () => AfterburnerReader.Read(gpuIndex); }

        /// <summary>
        /// RunAsync sets this from the session config. The default SensorSource lambda reads the
        /// field at each call, so it samples the card chosen for the current run.
        /// </summary>
        private int gpuIndex;

        /// <summary>Gerencia janelas (desligar em testes manuais).</summary>
        public bool ManageWindows = true;

        /// <summary>
        /// Volatile so that a Skip called from another thread is seen by the per-second loops,
        /// which clear the flag when they finish.
        /// </summary>
        private volatile bool skipRequested;

        public void Skip() { skipRequested = true; }

        /// <summary>
        /// Holds only a GPU-Z process that DockGpuZ started itself. An already running GPU-Z is
        /// never stored here, so CloseGpuZ leaves it open.
        /// </summary>
        private Process gpuzOpenedByUs;

        public async Task<SessionResult> RunAsync(SessionConfig cfg, CancellationToken ct)
        {
            // Layout comes first because docking GPU-Z decides how much width is left for the
            // stress window.
            var size = PrepareLayout(cfg);
            var result = new SessionResult { Config = cfg, Start = DateTime.Now };
            // Reset for each run, because every Progress fraction is computed from this running
            // total of stage and cooldown seconds.
            elapsedTotal = 0;
            gpuIndex = cfg.GpuIndex;

            for (int cycle = 1; cycle <= cfg.Cycles; cycle++)
                foreach (var plan in cfg.Stages)
                {
                    if (ct.IsCancellationRequested) return Finish(result, true);
                    StageChanged(plan.Spec.Name, cycle, cfg.Cycles);
                    var stage = await RunStageAsync(cfg, plan, cycle, size, result, ct);
                    elapsedTotal += stage.ActualSeconds;
                    // Example: elapsedTotal 600 with TotalSeconds 2640 reports about 0.227.
                    // Math.Max(1, …) avoids dividing by zero when the total is 0.
                    Progress(Math.Min(1.0, elapsedTotal / Math.Max(1, cfg.TotalSeconds)));
                    if (ct.IsCancellationRequested) return Finish(result, true);
                    // A cooldown runs after a stage unless that stage is the final list entry in
                    // the final cycle, so 2 cycles of 2 stages give 3 cooldowns.
                    if (cycle < cfg.Cycles ||
                        plan != cfg.Stages[cfg.Stages.Count - 1])
                    {
                        await CooldownAsync(cfg, result, cfg.CooldownSeconds, ct);
                        if (ct.IsCancellationRequested) return Finish(result, true);
                    }
                }
            return Finish(result, false);
        }

        /// <summary>
        /// Every return path of RunAsync goes through here, so End is stamped, a GPU-Z started by
        /// this class is closed and Progress reaches 1.0 even after a cancel.
        /// </summary>
        private SessionResult Finish(SessionResult r, bool cancelled)
        {
            r.Cancelled = cancelled;
            r.End = DateTime.Now;
            CloseGpuZ();
            Progress(1.0);
            Log("Resultado: " + Report.VerdictText(r.Verdict));
            return r;
        }

        private async Task<StageResult> RunStageAsync(SessionConfig cfg, StagePlan plan,
            int cycle, Size size, SessionResult result, CancellationToken ct)
        {
            var stage = new StageResult { Cycle = cycle, Name = plan.Spec.Name,
                PlannedSeconds = plan.Seconds };
            if (plan.Executable == null)
            {
                // Not installed: recorded and skipped, nothing is started.
                stage.Status = StageStatus.NaoEncontrado;
                Log(plan.Spec.Name + ": programa não encontrado, etapa ignorada.");
                result.Stages.Add(stage);
                return stage;
            }
            Process p;
            try
            {
                // Any exception while starting the tool is recorded as Erro, and the stage is
                // neither timed nor sampled.
                p = StressRunner.Launch(plan, cfg.Load, size.Width, size.Height);
                stage.Executable = p.StartInfo.FileName;
                stage.Arguments = p.StartInfo.Arguments;
            }
            catch (Exception ex)
            {
                stage.Status = StageStatus.Erro;
                stage.Detail = ex.Message;
                Log("ERRO ao iniciar " + plan.Spec.Name + ": " + ex.Message);
                result.Stages.Add(stage);
                return stage;
            }

            stage.Start = DateTime.Now;
            var sw = Stopwatch.StartNew();
            bool placed = false;
            // Example: FocusAfterSeconds 10 on a 600 s plan gives min(10, 200) = 10 s. On a 15 s
            // plan it gives min(10, 5) = 5 s, so the move still happens early in short stages.
            double moveAt = Math.Min(Math.Max(1, plan.Spec.Placement.FocusAfterSeconds),
                                     Math.Max(1, plan.Seconds / 3.0));
            double maxTemp = 0;
            bool hot = false;

            // One pass per second. A cancel, a skip, the tool's own exit or the temperature limit
            // ends the loop before the planned seconds run out.
            for (int s = 0; s < plan.Seconds; s++)
            {
                if (ct.IsCancellationRequested || skipRequested) break;
                if (p.HasExited) break;

                var sample = SensorSource();
                if (sample != null)
                {
                    sample.Stage = plan.Spec.Name;
                    result.Samples.Add(sample);
                    if (sample.Temperature.HasValue && sample.Temperature.Value > maxTemp)
                        maxTemp = sample.Temperature.Value;
                    Sample(sample);
                    // At the limit the stage stops at once.
                    if (sample.Temperature >= cfg.TempLimit)
                    {
                        // A sample with no temperature makes the comparison above false, so only a
                        // real reading can stop the stage.
                        hot = true;
                        Log(plan.Spec.Name + ": " + TelemetrySample.F(sample.Temperature, " °C") + ", limite atingido; etapa parada.");
                        break;
                    }
                }

                // TryPosition returns false only while the tool has no main window yet, so the
                // move is retried each second until it goes through.
                if (!placed && sw.Elapsed.TotalSeconds >= moveAt)
                {
                    if (TryPosition(p, new Point(0, 0))) placed = true;
                }

                // Fans are read once, on the fourth second, and only for stages whose spec loads
                // the CPU.
                if (plan.Spec.HasCpu && stage.CpuFans == null && s == 3)
                    stage.CpuFans = CpuFanReader.Read();

                // Adds the stage seconds so far to elapsedTotal without changing it. RunAsync adds
                // the measured stage length afterwards.
                Progress(Math.Min(1.0, (elapsedTotal +
                    (s + 1)) / Math.Max(1, cfg.TotalSeconds)));

                // The continuation swallows the cancellation exception from Task.Delay, so a
                // cancel just ends the wait and the next check breaks the loop.
                await Task.Delay(1000, ct).ContinueWith(_ => { });
            }

            // Captured before CloseClean, so a tool that CloseClean has to close or kill is not
            // counted as having exited on its own.
            bool exited = p.HasExited;
            // Encerramento limpo
            try { StressRunner.CloseClean(plan.Spec, p); } catch { }
            bool cancelled = ct.IsCancellationRequested;
            bool skipped = skipRequested;
            // Cleared here so that a skip ends only this stage.
            skipRequested = false;
            // Rounded and capped at the plan, so a last partial second of overrun never makes
            // ActualSeconds exceed PlannedSeconds.
            stage.ActualSeconds = Math.Round(sw.Elapsed.TotalSeconds);
            if (stage.ActualSeconds > plan.Seconds) stage.ActualSeconds = plan.Seconds;
            stage.End = DateTime.Now;
            // maxTemp starts at 0, so a stage with no positive reading reports null instead of 0.
            stage.MaxTemp = maxTemp > 0 ? (double?)maxTemp : null;
            if (exited) stage.ExitCode = SafeExitCode(p);
            p.Dispose();
            // The stage is FechouAntes only when the tool exited on its own with more than a
            // second left. Example: a 600 s plan that exits at 598 s is FechouAntes, and one that
            // exits at 599 s is Concluido.
            stage.Status = cancelled ? StageStatus.Interrompido : hot ? StageStatus.Temperatura :
                         skipped ? StageStatus.Pulado :
                         (exited && stage.ActualSeconds < plan.Seconds - 1)
                         ? StageStatus.FechouAntes : StageStatus.Concluido;
            // The status above is chosen in order: a cancel outranks the temperature limit, which
            // outranks a skip, which outranks an early exit.
            if (stage.Status == StageStatus.FechouAntes)
                stage.Detail = "Código de saída " + ExitText(stage.ExitCode);
            if (!cancelled)
                Log(plan.Spec.Name + " concluído em " + stage.Duration);
            result.Stages.Add(stage);
            return stage;
        }

        private async Task CooldownAsync(SessionConfig cfg, SessionResult result,
            int seconds, CancellationToken ct)
        {
            // Cycle 0 marks the cooldown for StageChanged listeners.
            StageChanged("Resfriamento", 0, cfg.Cycles);
            // Cleared first so that only a skip pressed during the cooldown can cut it short.
            skipRequested = false;
            var t0 = elapsedTotal;
            for (int s = 0; s < seconds; s++)
            {
                if (ct.IsCancellationRequested || skipRequested) break;
                var sample = SensorSource();
                if (sample != null)
                {
                    sample.Stage = "Resfriamento";
                    result.Samples.Add(sample);
                    Sample(sample);
                }
                // Advances from the total at entry, one second per pass.
                elapsedTotal = t0 + s;
                Progress(Math.Min(1.0, elapsedTotal / Math.Max(1, cfg.TotalSeconds)));
                try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { }
            }
            // Set to the full planned length even when the cooldown was cut short. Example: t0 600
            // and 60 s give 660.
            elapsedTotal = t0 + seconds;
            skipRequested = false;
        }

        private double elapsedTotal;

        /// <summary>
        /// Win32 user32 imports and constants used to find, focus, move and raise windows.
        /// </summary>
        private static class Native
        {
            public const int TCM_SETCURFOCUS = 0x1300 + 48;
            /// <summary>
            /// Passed as the insert-after handle, so the docked window stays above other windows.
            /// </summary>
            public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
            public const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_SHOWWINDOW = 0x0040;
            public struct RECT { public int Left, Top, Right, Bottom; }
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
            [DllImport("user32.dll")]
            public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
            [DllImport("user32.dll")]
            public static extern bool GetWindowRect(IntPtr h, out RECT r);
            [DllImport("user32.dll")]
            public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
            [DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr h);
        }

        /// <summary>Painel direito (GPU-Z) + restante para o estresse.</summary>
        private Size PrepareLayout(SessionConfig cfg)
        {
            // A zero-width Area falls back to a fixed 1920x1040 rectangle.
            var area = cfg.Area.Width > 0 ? cfg.Area : new Rectangle(0, 0, 1920, 1040);
            int panel = 0;
            // Docks only when the side panel is wanted, window management is on and the GPU-Z path
            // exists; otherwise the panel width stays 0.
            if (cfg.GpuZSidePanel && ManageWindows && File.Exists(cfg.GpuZPath ?? ""))
                panel = DockGpuZ(cfg.GpuZPath, area);

            // An explicit size wins, although GPU-Z has already been docked by then.
            if (cfg.Width > 0 && cfg.Height > 0) return new Size(cfg.Width, cfg.Height);
            // Example: an area 1920 wide with a 410 px panel gives 1486, rounded down to 1480. A
            // height of 1040 gives 992, already a multiple of 8. The minimum is 800×600.
            int w = Math.Max(800, area.Width - panel - 24);
            int h = Math.Max(600, area.Height - 48);
            return new Size(w - w % 8, h - h % 8);
        }

        private int DockGpuZ(string exe, Rectangle area)
        {
            try
            {
                // A GPU-Z that is already running is reused instead of starting a second one.
                var existing = Process.GetProcessesByName("GPU-Z").FirstOrDefault();
                var p = existing != null ? existing
                    : Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true,
                         WorkingDirectory = Path.GetDirectoryName(exe) });
                if (existing == null) gpuzOpenedByUs = p;

                IntPtr h = IntPtr.Zero;
                // Polls up to 40 times at 250 ms, about 10 s, for the main window. Refresh is
                // needed so that MainWindowHandle is read again on each pass.
                for (int i = 0; i < 40 && h == IntPtr.Zero; i++)
                {
                    Thread.Sleep(250);
                    p.Refresh();
                    h = p.MainWindowHandle;
                }
                if (h == IntPtr.Zero)
                {
                    Log("GPU-Z não mostrou a janela a tempo; seguindo sem painel lateral.");
                    return 0;
                }

                // Aba Sensors visível para a telemetria
                var tabs = Native.FindWindowEx(h, IntPtr.Zero, "SysTabControl32", null);
                // Gives focus to tab index 1 through TCM_SETCURFOCUS. This step is skipped when no
                // tab control is found.
                if (tabs != IntPtr.Zero)
                    Native.SendMessage(tabs, Native.TCM_SETCURFOCUS, new IntPtr(1), IntPtr.Zero);

                Native.RECT r;
                Native.GetWindowRect(h, out r);
                // Keeps the window's current width, at least 300 px, and stretches it to the full
                // area height at the right edge. The width returned is the panel size that
                // PrepareLayout subtracts.
                int width = Math.Max(300, r.Right - r.Left);
                Native.SetWindowPos(h, Native.HWND_TOPMOST,
                    area.Right - width, area.Top, width, area.Height,
                    Native.SWP_SHOWWINDOW);
                Log("GPU-Z aberto na aba Sensors a direita (" + width + " px).");
                return width;
            }
            catch (Exception ex)
            {
                // Any exception here leaves the layout without a side panel.
                Log("Não foi possível posicionar o GPU-Z: " + ex.Message);
                return 0;
            }
        }

        private void CloseGpuZ()
        {
            var p = gpuzOpenedByUs;
            // Cleared before acting, so a second call does nothing.
            gpuzOpenedByUs = null;
            if (p == null) return;
            try
            {
                if (p.HasExited) return;
                p.CloseMainWindow();
                // Asks the window to close first and kills the process if it is still running
                // after 3 s.
                if (!p.WaitForExit(3000)) p.Kill();
            }
            catch { }
        }

        /// <summary>
        /// Returns true after moving the window and also on an exception, so the caller stops
        /// retrying. It returns false only when no window exists yet.
        /// </summary>
        private static bool TryPosition(Process p, Point where)
        {
            try
            {
                p.Refresh();
                var h = p.MainWindowHandle;
                if (h == IntPtr.Zero) return false;
                Native.SetWindowPos(h, IntPtr.Zero, where.X, where.Y, 0, 0,
                    Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_SHOWWINDOW);
                Native.SetForegroundWindow(h);
                return true;
            }
            catch { return true; }
        }

        /// <summary>Código de saída da ferramenta com linguagem de técnico. </summary>
        public static string ExitText(int? code)
        {
            // Null means the exit code could not be read.
            if (code == null) return "desconhecido";
            int c = code.Value;
            // Example: -1 becomes "0xFFFFFFFF", and an unlisted code returns "-1 (0xFFFFFFFF)".
            string hex = "0x" + ((uint)c).ToString("X8");
            if (c == unchecked((int)0xC0000005))
                return hex + " (violação de acesso, tipico de travamento do driver/placa)";
            if (c == unchecked((int)0xC0000409))
                return hex + " (falha interna do programa)";
            if (c == unchecked((int)0x887A0005) || c == unchecked((int)0x887A0006))
                return hex + " (dispositivo gráfico removido/travado)";
            return c + " (" + hex + ")";
        }

        /// <summary>
        /// Reading ExitCode can throw. That case maps to null, which ExitText shows as unknown.
        /// </summary>
        private static int? SafeExitCode(Process p)
        {
            try { return p.ExitCode; } catch { return null; }
        }
    }

    /// <summary>Starts and ends the stress tools.</summary>
    public static class StressRunner
    {
        /// <summary>
        /// Starts the plan's executable, with no shell, in its own folder (the UNIGINE tools read
        /// "../data" from there).
        /// </summary>
        public static Process Launch(StagePlan plan, LoadLevel load, int width, int height)
        {
            // The arguments come from the spec, built from window size, load level and planned
            // seconds.
            return Process.Start(new ProcessStartInfo(plan.Executable, plan.Spec.Arguments(width, height, load, plan.Seconds))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(plan.Executable)
            });
        }

        /// <summary>
        /// Ends the tool cleanly: asks its window to close, waits, then ends it. Leftover processes
        /// of the same file name that started with or after it are its own and end too; any
        /// other process of that name is left alone.
        /// </summary>
        public static void CloseClean(BenchmarkSpec spec, Process p)
        {
            // Read before the tool ends; unknown, no leftover is ended.
            DateTime started = DateTime.MaxValue;
            try
            {
                // A tool that has already exited returns from the whole method, so the leftover
                // sweep below does not run.
                if (p.HasExited) return;
                started = p.StartTime;
                try { p.CloseMainWindow(); } catch { }
                // Asks the window to close and waits up to 4 s, then kills the process and waits
                // up to another 4 s.
                if (!p.WaitForExit(4000)) { p.Kill(); p.WaitForExit(4000); }
            }
            catch { }
            try
            {
                var me = Process.GetCurrentProcess();
                var name = Path.GetFileNameWithoutExtension(p.StartInfo.FileName);
                // The sweep is skipped when the tool has this program's own process name, so this
                // program never kills its own instances.
                if (!name.Equals(me.ProcessName, StringComparison.OrdinalIgnoreCase))
                    foreach (var other in Process.GetProcessesByName(name))
                        using (other) if (other.Id != me.Id) try { if (other.StartTime >= started) other.Kill(); } catch { }
            }
            catch { }
        }
    }
}

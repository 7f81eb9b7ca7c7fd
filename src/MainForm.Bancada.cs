/*
 * Builds the workbench page and runs one test session from it. BuildBancada lays out the service
 * order fields, one checkbox and minutes box for each entry of Benchmarks.All, and the session
 * options, filling them from settings or from SessionConfig's defaults. Identify fills the card
 * list from the gpuz component. Start turns the controls into a SessionConfig through BuildConfig,
 * stores the choices, and runs a Runner off the window's thread; when the run returns, it saves
 * the laudo and shows the result. ShowConfig and ShowResult go the other way, putting a config and
 * a result back into the controls. The tests and minutes dictionaries share BenchmarkSpec keys, so
 * BuildBancada fills both together before anything reads them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Bancada: identifies the card, runs the test session live and saves the laudo.
    /// </summary>
    public partial class MainForm
    {
        readonly ComboBox cards = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Summary" };
        /// <summary>
        /// Starts with the Summary of a fresh GpuInfo, the same card BuildConfig falls back to when
        /// none was identified.
        /// </summary>
        readonly Label gpuStatus = new Label { Text = new GpuInfo().Summary };
        readonly TextBox serviceOrder = new TextBox(), client = new TextBox(), technician = new TextBox();
        readonly TextBox notes = new TextBox { Multiline = true };
        /// <summary>
        /// BuildBancada fills both dictionaries with one entry for each spec of Benchmarks.All.
        /// BuildConfig and ShowConfig index them by every spec, so they must stay in step.
        /// </summary>
        readonly Dictionary<BenchmarkSpec, CheckBox> tests = new Dictionary<BenchmarkSpec, CheckBox>();
        readonly Dictionary<BenchmarkSpec, NumericUpDown> minutes = new Dictionary<BenchmarkSpec, NumericUpDown>();
        /// <summary>
        /// Values loaded from settings must lie inside these ranges, because the NumericUpDown
        /// Value setter throws ArgumentOutOfRangeException otherwise.
        /// </summary>
        readonly NumericUpDown cycles = Number(1, 50), cooldown = Number(0, 3600), tempWarn = Number(40, 130), tempLimit = Number(40, 130);
        readonly ComboBox load = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly CheckBox sidePanel = new CheckBox { Text = "GPU-Z no painel lateral" };
        readonly Label stage = new Label(), sensors = new Label(), verdict = new Label(), findings = new Label();
        readonly ProgressBar progress = new ProgressBar { Maximum = 1000 };
        readonly TextBox log = LogBox();
        /// <summary>
        /// Assigned in BuildBancada; Start and its finally block switch them so that only Iniciar
        /// is live between sessions.
        /// </summary>
        Button identify, start, skip, stop;
        /// <summary>
        /// A new one is made on every Start, and the Pular etapa handler calls Skip on the current
        /// one.
        /// </summary>
        Runner runner;
        CancellationTokenSource cancel;

        /// <summary>
        /// Shared by the option fields above and the minutes box of each test. Raising Minimum
        /// above the initial Value also raises Value, so each box starts at its minimum until it is
        /// set.
        /// </summary>
        static NumericUpDown Number(int min, int max)
        {
            return new NumericUpDown { Minimum = min, Maximum = max };
        }

        void BuildBancada(TabPage page)
        {
            identify = AddButton(page, "Identificar placa", 12, 10, 140, delegate { Identify(); });
            Add(page, cards, 160, 12, 400);
            cards.SelectedIndexChanged += delegate { if (cards.SelectedItem is GpuInfo g) gpuStatus.Text = g.Summary; };
            Add(page, gpuStatus, 12, 44, 548);

            Add(page, new Label { Text = "OS" }, 12, 75, 90);
            Add(page, serviceOrder, 105, 72, 120);
            Add(page, new Label { Text = "Cliente" }, 240, 75, 60);
            Add(page, client, 300, 72, 260);
            Add(page, new Label { Text = "Técnico" }, 12, 105, 90);
            Add(page, technician, 105, 102, 455);
            Add(page, new Label { Text = "Observações" }, 12, 135, 90);
            Add(page, notes, 105, 132, 455, 46);

            Add(page, new Label { Text = "Testes", Font = new Font(Font, FontStyle.Bold) }, 12, 190, 200);
            // Each test row takes 32 pixels, so with N specs the option rows start at 214 + 32N +
            // 8.
            int y = 214;
            foreach (var spec in Benchmarks.All)
            {
                tests[spec] = Add(page, new CheckBox { Text = spec.Name, Checked = spec.DefaultEnabled }, 12, y, 150);
                minutes[spec] = Add(page, Number(1, 600), 165, y, 55);
                // DefaultMinutes must lie in the box's range of 1 to 600.
                minutes[spec].Value = spec.DefaultMinutes;
                Add(page, new Label { Text = "min" }, 224, y + 3, 30);
                Add(page, new Label { Text = spec.Description, ForeColor = SystemColors.GrayText }, 258, y, 302, 30);
                y += 32;
            }

            // SessionConfig's defaults are the initial values, unless the settings keep others.
            var d = new SessionConfig();
            y += 8;
            Add(page, new Label { Text = "Ciclos" }, 12, y + 3, 90);
            // These keys are the ones SaveChoices writes, so the last session's choices return at
            // the next start.
            Add(page, cycles, 105, y, 60).Value = settings.GetInt("ciclos", d.Cycles);
            Add(page, new Label { Text = "Resfriamento (s)" }, 240, y + 3, 110);
            Add(page, cooldown, 350, y, 70).Value = settings.GetInt("resfriamento", d.CooldownSeconds);
            y += 30;
            Add(page, new Label { Text = "Carga" }, 12, y + 3, 90);
            Add(page, load, 105, y, 120);
            load.Items.AddRange(new object[] { LoadLevel.Leve, LoadLevel.Pesado });
            LoadLevel level;
            // An absent or unparsable carga value falls back to the SessionConfig default level.
            load.SelectedItem = Enum.TryParse(settings.Get("carga"), out level) ? level : d.Load;
            Add(page, sidePanel, 240, y, 250).Checked = settings.GetBool("gpuz.painel", d.GpuZSidePanel);
            y += 30;
            Add(page, new Label { Text = "Aviso (°C)" }, 12, y + 3, 90);
            Add(page, tempWarn, 105, y, 60).Value = settings.GetInt("temperatura.aviso", d.TempWarn);
            Add(page, new Label { Text = "Limite (°C)" }, 240, y + 3, 110);
            Add(page, tempLimit, 350, y, 70).Value = settings.GetInt("temperatura.limite", d.TempLimit);
            technician.Text = settings.Get("tecnico");

            y += 44;
            start = AddButton(page, "Iniciar", 12, y, 140, delegate { Start(); });
            // runner exists only after Start, and this button is enabled only while a session
            // runs.
            skip = AddButton(page, "Pular etapa", 160, y, 140, delegate { runner.Skip(); });
            stop = AddButton(page, "Encerrar", 308, y, 140, delegate { cancel.Cancel(); });
            // Both stay off until Start, because runner and cancel are still null here.
            skip.Enabled = stop.Enabled = false;

            stage.Font = verdict.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            sensors.Font = new Font(FontFamily.GenericMonospace, 8f);
            Add(page, stage, 580, 12, 500, 26);
            Add(page, progress, 580, 42, 500, 20);
            Add(page, sensors, 580, 70, 500);
            Add(page, verdict, 580, 98, 500, 26);
            Add(page, findings, 580, 126, 500, 90);
            Add(page, log, 580, 222, 500, 440);
        }

        /// <summary>The path ComponentLocator finds for the catalog component of that Id, or null.</summary>
        string Locate(string id)
        {
            var c = Catalog.Create().FirstOrDefault(x => x.Id == id);
            return c == null ? null : locator.Find(c);
        }

        async void Identify()
        {
            // The lookup runs before the button is disabled, so a missing tool only changes the
            // status text and the button stays usable.
            string gpuz = Locate("gpuz");
            if (gpuz == null)
            {
                gpuStatus.Text = "GPU-Z não encontrado. Instale ou localize o programa na página Componentes.";
                return;
            }
            identify.Enabled = false;
            gpuStatus.Text = "Lendo a placa com o GPU-Z…";
            // DetectAsync runs on the thread pool. The continuation comes back on the window's
            // thread, which is where the list is changed.
            var found = await Task.Run(() => GpuInfo.DetectAsync(gpuz));
            identify.Enabled = true;
            cards.Items.Clear();
            cards.Items.AddRange(found.ToArray());
            // Setting index 0 fires SelectedIndexChanged, which copies that card's Summary into
            // gpuStatus.
            if (found.Count > 0) cards.SelectedIndex = 0;
            else gpuStatus.Text = "O GPU-Z não informou nenhuma placa. O teste pode seguir como \"" + new GpuInfo().Summary + "\".";
        }

        SessionConfig BuildConfig()
        {
            // With no card listed, SelectedItem is null and SelectedIndex is -1, so the config
            // gets a fresh GpuInfo and index 0. The gpuz path is looked up again here, so a path
            // set on the Componentes page is used without a restart.
            var cfg = new SessionConfig
            {
                ServiceOrder = serviceOrder.Text.Trim(),
                Client = client.Text.Trim(),
                Technician = technician.Text.Trim(),
                Notes = notes.Text.Trim(),
                Gpu = cards.SelectedItem as GpuInfo ?? new GpuInfo(),
                GpuIndex = Math.Max(0, cards.SelectedIndex),
                Area = Screen.PrimaryScreen.WorkingArea,
                Cycles = (int)cycles.Value,
                CooldownSeconds = (int)cooldown.Value,
                Load = (LoadLevel)load.SelectedItem,
                GpuZPath = Locate("gpuz"),
                GpuZSidePanel = sidePanel.Checked,
                TempWarn = (int)tempWarn.Value,
                TempLimit = (int)tempLimit.Value
            };
            // Stages follow the order of Benchmarks.All, not the order the boxes were ticked.
            // Minutes become seconds, so 5 gives 300, and Executable is null when the tool was not
            // located.
            foreach (var spec in Benchmarks.All.Where(s => tests[s].Checked))
                cfg.Stages.Add(new StagePlan { Spec = spec, Executable = Locate(spec.Id), Seconds = (int)minutes[spec].Value * 60 });
            return cfg;
        }

        /// <summary>
        /// Stores only the options and the technician, not the order, client or notes, which change
        /// with each session; Save writes them out at once.
        /// </summary>
        void SaveChoices(SessionConfig cfg)
        {
            settings.Set("tecnico", cfg.Technician);
            settings.Set("ciclos", cfg.Cycles);
            settings.Set("resfriamento", cfg.CooldownSeconds);
            settings.Set("carga", cfg.Load.ToString());
            settings.Set("temperatura.aviso", cfg.TempWarn);
            settings.Set("temperatura.limite", cfg.TempLimit);
            settings.Set("gpuz.painel", cfg.GpuZSidePanel);
            settings.Save();
        }

        async void Start()
        {
            var cfg = BuildConfig();
            // Stages is empty only when no box is ticked; then nothing is saved and no runner is
            // made.
            if (cfg.Stages.Count == 0)
            {
                MessageBox.Show("Escolha pelo menos um teste.", AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SaveChoices(cfg);
            // A new Runner and token source for each session keeps handlers attached for an
            // earlier session on the old runner.
            runner = new Runner();
            cancel = new CancellationTokenSource();
            runner.Log += m => Ui(() => AppendLog(log, m));
            // Cycle 0 shows the bare stage name; otherwise name, 2 and 3 give "name (ciclo 2 de
            // 3)".
            runner.StageChanged += (name, cycle, total) => Ui(() => stage.Text = cycle == 0 ? name : name + " (ciclo " + cycle + " de " + total + ")");
            // v must lie between 0 and 1, since ProgressBar.Value rejects anything outside 0 to
            // Maximum; 0.25 becomes 250 of the 1000 steps.
            runner.Progress += v => Ui(() => progress.Value = (int)(v * progress.Maximum));
            runner.Sample += s => Ui(() => sensors.Text = s.Live());
            start.Enabled = false;
            skip.Enabled = stop.Enabled = true;
            verdict.Text = findings.Text = "";
            AppendLog(log, "Sessão iniciada: " + cfg.Gpu.Summary + ", " + cfg.Stages.Count + " teste(s), " + cfg.Cycles + " ciclo(s).");
            try
            {
                // The session runs off the window's thread; its events come back through Ui.
                var r = await Task.Run(() => runner.RunAsync(cfg, cancel.Token));
                // Reached whenever RunAsync returns, including a cancelled session, whose result
                // is saved like any other.
                string path = Report.Save(r, AppInfo.ReportDirectory);
                ShowResult(r);
                AppendLog(log, "Laudo salvo em " + path);
                // Refreshes the Relatórios list so the new laudo appears there.
                LoadReports();
            }
            catch (Exception ex)
            {
                // A failure in the run, the save or the display reaches only the log.
                AppendLog(log, "ERRO: " + ex.Message);
            }
            finally
            {
                // Runs after success or failure alike, so the buttons always return to the idle
                // state.
                start.Enabled = true;
                skip.Enabled = stop.Enabled = false;
            }
        }

        /// <summary>
        /// Puts a config back into the existing controls; FillDemo uses it. Only the config's card
        /// is listed, and a stage whose spec is not in Benchmarks.All is ignored. Minutes come from
        /// seconds by integer division, so 90 seconds shows as 1.
        /// </summary>
        void ShowConfig(SessionConfig cfg)
        {
            serviceOrder.Text = cfg.ServiceOrder;
            client.Text = cfg.Client;
            technician.Text = cfg.Technician;
            notes.Text = cfg.Notes;
            cards.Items.Clear();
            cards.Items.Add(cfg.Gpu);
            cards.SelectedIndex = 0;
            foreach (var spec in Benchmarks.All)
            {
                var plan = cfg.Stages.FirstOrDefault(p => p.Spec == spec);
                tests[spec].Checked = plan != null;
                if (plan != null) minutes[spec].Value = plan.Seconds / 60;
            }
            cycles.Value = cfg.Cycles;
            cooldown.Value = cfg.CooldownSeconds;
            load.SelectedItem = cfg.Load;
            tempWarn.Value = cfg.TempWarn;
            tempLimit.Value = cfg.TempLimit;
        }

        void ShowResult(SessionResult r)
        {
            stage.Text = r.Cancelled ? "Sessão encerrada" : "Sessão concluída";
            progress.Value = progress.Maximum;
            // Cooldown samples are passed over, so the readout keeps the last reading taken under
            // load; if there is none, the live text stays as it was.
            var last = r.Samples.LastOrDefault(s => s.Stage != "Resfriamento");
            if (last != null) sensors.Text = last.Live();
            verdict.Text = Report.VerdictText(r.Verdict);
            findings.Text = string.Join(Environment.NewLine, r.Findings.Select(f => "• " + f));
        }
    }
}

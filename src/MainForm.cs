/*
 * Builds the main window in code and holds what its pages share: the loaded settings, the
 * ComponentLocator made from them, and helpers for placing controls, writing log lines, returning
 * to the window's thread and opening files. The constructor creates the locator before the page
 * builders run, because building Componentes already asks it where each tool is. It also builds
 * the Relatórios page, which lists the HTML laudos newest first, and the Sobre page, which shows
 * the program's folders. SelectPageForCapture and FillDemo let outside code pick a page and load a
 * sample session.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// The main window: one page each for the workbench, the components, the reports and the
    /// program's own details. Controls are built in code.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Loaded once when the form is created; the pages read it, and SaveChoices and
        /// LocateByHand write back to it and save.
        /// </summary>
        readonly Settings settings = Settings.Load();
        readonly ComponentLocator locator;
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        readonly ListView reports = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };

        public MainForm()
        {
            // Must come before the Build calls: RefreshComponents, run while Componentes is built,
            // uses locator.
            locator = new ComponentLocator(settings);
            Text = AppInfo.Name + " " + AppInfo.Version + " | TorviTec GPU Lab";
            ClientSize = new Size(1100, 720);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(tabs);
            BuildBancada(Page("bancada", "Bancada"));
            BuildComponentes(Page("componentes", "Componentes"));
            BuildRelatorios(Page("relatorios", "Relatórios"));
            BuildSobre(Page("sobre", "Sobre"));
        }

        TabPage Page(string name, string title)
        {
            // Name is the key SelectPageForCapture uses to find the page.
            var p = new TabPage(title) { Name = name };
            tabs.TabPages.Add(p);
            return p;
        }

        /// <summary>Places a control at fixed coordinates on its parent.</summary>
        static T Add<T>(Control parent, T c, int x, int y, int w, int h = 23) where T : Control
        {
            // Height defaults to 23, one text line. The control itself is returned so callers can
            // set Value or Checked in the same statement.
            c.SetBounds(x, y, w, h);
            parent.Controls.Add(c);
            return c;
        }

        static Button AddButton(Control parent, string text, int x, int y, int w, EventHandler click)
        {
            var b = Add(parent, new Button { Text = text }, x, y, w, 28);
            b.Click += click;
            return b;
        }

        static TextBox LogBox()
        {
            // Each call makes a new box, so the workbench and the components page each get their
            // own log.
            return new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9f) };
        }

        static void AppendLog(TextBox box, string line)
        {
            // Each line starts with the local time, for example "14:05:09", then two spaces and
            // the text.
            box.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine);
        }

        /// <summary>Runs a, from any thread, on the window's thread.</summary>
        void Ui(Action a)
        {
            // BeginInvoke queues the action and returns at once, so a worker thread never waits on
            // the window. Before the handle exists, or after disposal, the action is dropped, so
            // events raised while or after the window closes do nothing.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(a);
        }

        /// <summary>Opens a file or a page with the program the system has for it.</summary>
        static void Open(string target)
        {
            // UseShellExecute hands the target to the shell, which picks the program for a file
            // type or a web address. Any failure is shown in a warning box and not passed on.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir " + target + ":\n\n" + ex.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Shows the page of that name (bancada, componentes, relatorios, sobre).</summary>
        public void SelectPageForCapture(string name)
        {
            tabs.SelectedTab = tabs.TabPages[name];
        }

        /// <summary>Puts the demo session (SampleData) into what the pages show.</summary>
        public void FillDemo()
        {
            // Shows a sample session through the same ShowConfig and ShowResult used for real
            // runs; nothing is saved.
            var r = SampleData.Session();
            ShowConfig(r.Config);
            ShowResult(r);
            foreach (var st in r.Stages)
                AppendLog(log, st.Name + " (ciclo " + st.Cycle + "): " + st.StatusText + " em " + st.Duration);
            // Inserted at the top with no Tag, which is how OpenReport tells it apart from real
            // files. The next LoadReports clears it.
            reports.Items.Insert(0, new ListViewItem(new[] { Report.BaseName(r) + ".html (exemplo)", r.End.ToString("dd/MM/yyyy HH:mm") }));
        }

        // -------------------------------------------------------- Relatórios
        void BuildRelatorios(TabPage page)
        {
            Add(page, reports, 12, 12, 1068, 600);
            reports.Columns.Add("Laudo", 620);
            reports.Columns.Add("Data", 200);
            reports.DoubleClick += delegate { OpenReport(); };
            AddButton(page, "Abrir", 12, 622, 120, delegate { OpenReport(); });
            AddButton(page, "Atualizar", 140, 622, 120, delegate { LoadReports(); });
            Add(page, new Label { Text = "Pasta: " + AppInfo.ReportDirectory, AutoEllipsis = true }, 270, 628, 810);
            LoadReports();
        }

        /// <summary>The .html reports in the report folder, newest first.</summary>
        void LoadReports()
        {
            reports.Items.Clear();
            // Sorting by last write time puts a freshly saved laudo at the top; Tag keeps the full
            // path for OpenReport.
            foreach (var f in new DirectoryInfo(AppInfo.ReportDirectory).GetFiles("*.html").OrderByDescending(f => f.LastWriteTime))
                reports.Items.Add(new ListViewItem(new[] { f.Name, f.LastWriteTime.ToString("dd/MM/yyyy HH:mm") }) { Tag = f.FullName });
        }

        void OpenReport()
        {
            // The demo row has no file behind it.
            if (reports.SelectedItems.Count > 0 && reports.SelectedItems[0].Tag is string path) Open(path);
        }

        // -------------------------------------------------------- Sobre
        void BuildSobre(TabPage page)
        {
            Add(page, new Label { Text = AppInfo.Name, Font = new Font(Font.FontFamily, 20f, FontStyle.Bold) }, 12, 12, 600, 40);
            Add(page, new Label
            {
                Text = "TorviTec GPU Lab: teste de placas de vídeo com ferramentas de terceiros.\n\n" +
                       "Versão " + AppInfo.Version + "\nCanal: " + AppInfo.Channel + "\n\n" +
                       "Pastas usadas pelo programa:\n" +
                       "Programa: " + AppInfo.ExecutableDirectory + "\n" +
                       "Dados: " + AppInfo.DataDirectory + "\n" +
                       "Downloads: " + AppInfo.CacheDirectory + "\n" +
                       "Registros de erro: " + AppInfo.LogDirectory + "\n" +
                       "Laudos: " + AppInfo.ReportDirectory + "\n" +
                       "Configurações: " + AppInfo.SettingsFile
            }, 12, 60, 1060, 300);
        }
    }
}

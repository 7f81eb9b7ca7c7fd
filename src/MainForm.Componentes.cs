/*
 * Lists the catalog's tools with where each was found, and offers three ways to get one onto the
 * machine: download and install, import a file the technician already has, or point at an
 * installed executable. Every action works on the single selected row, whose Tag holds its
 * Component, and ends by rebuilding the list through RefreshComponents so the Situação column
 * shows the change. The Installer's Log and Progress events arrive from other threads and go
 * through Ui.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Componentes: the tools the workbench needs, where each is, and how to get it.
    /// </summary>
    public partial class MainForm
    {
        readonly ListView components = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        readonly ProgressBar downloadProgress = new ProgressBar();
        readonly TextBox componentLog = LogBox();
        readonly Installer installer = new Installer();
        Button download;

        void BuildComponentes(TabPage page)
        {
            Add(page, components, 12, 12, 1068, 300);
            components.Columns.Add("Programa", 200);
            components.Columns.Add("Finalidade", 330);
            components.Columns.Add("Obrigatório", 90);
            components.Columns.Add("Situação", 440);
            download = AddButton(page, "Baixar e instalar", 12, 320, 160, delegate { DownloadAndInstall(); });
            AddButton(page, "Importar arquivo…", 180, 320, 160, delegate { Import(); });
            AddButton(page, "Localizar programa…", 348, 320, 160, delegate { LocateByHand(); });
            AddButton(page, "Página oficial", 516, 320, 160, delegate { if (SelectedComponent() is Component c) Open(c.ManualPage); });
            Add(page, downloadProgress, 12, 356, 1068, 20);
            Add(page, componentLog, 12, 384, 1068, 276);
            installer.Log += m => Ui(() => AppendLog(componentLog, m));
            // Percent is capped at 100 because the bar keeps its default range of 0 to 100.
            installer.Progress += (name, percent) => Ui(() => downloadProgress.Value = Math.Min(100, percent));
            RefreshComponents();
        }

        /// <summary>Catalog.Create() (componentes.ini applied) with where each tool was found.</summary>
        void RefreshComponents()
        {
            // The selected row index is kept across the rebuild. With no selection it becomes the
            // first row, and it is dropped if the list got shorter.
            int selected = components.SelectedIndices.Count > 0 ? components.SelectedIndices[0] : 0;
            components.Items.Clear();
            foreach (var c in Catalog.Create())
                components.Items.Add(new ListViewItem(new[] { c.Name, c.Purpose, c.Required ? "Sim" : "Não", locator.Find(c) ?? "não encontrado" }) { Tag = c });
            if (selected < components.Items.Count) components.Items[selected].Selected = true;
        }

        Component SelectedComponent()
        {
            return components.SelectedItems.Count > 0 ? (Component)components.SelectedItems[0].Tag : null;
        }

        static string ChooseFile(string title)
        {
            // Returns null when the dialog is cancelled, and callers treat that as nothing to do.
            using (var dlg = new OpenFileDialog { Title = title, Filter = "Programas e instaladores (*.exe;*.msi;*.zip)|*.exe;*.msi;*.zip|Todos os arquivos (*.*)|*.*" })
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>Saves the chosen executable as path.&lt;id&gt;, which ComponentLocator.Find tries first.</summary>
        void LocateByHand()
        {
            var c = SelectedComponent();
            // With no selection no dialog opens, and the null file ends the method.
            string file = c == null ? null : ChooseFile("Localizar " + c.Name);
            if (file == null) return;
            settings.Set("path." + c.Id, file);
            settings.Save();
            AppendLog(componentLog, "[" + c.Name + "] Programa localizado em " + file);
            RefreshComponents();
        }

        void Import()
        {
            var c = SelectedComponent();
            string file = c == null ? null : ChooseFile("Importar o instalador de " + c.Name);
            if (file == null) return;
            // Errors are logged with the component's name; the success line reaches the log
            // through the Installer's Log event.
            try { installer.ImportManual(c, file); }
            catch (Exception ex) { AppendLog(componentLog, "[" + c.Name + "] " + ex.Message); }
        }

        async void DownloadAndInstall()
        {
            var c = SelectedComponent();
            if (c == null) return;
            download.Enabled = false;
            downloadProgress.Value = 0;
            try
            {
                // Off the window's thread: the request, the hash check and the setup all take time.
                string package = await Task.Run(() => installer.DownloadAsync(c, CancellationToken.None));
                // For zip packages, ExtractInner replaces package with the path of the setup taken
                // out of the zip, and that path is what gets run.
                if (c.Kind == PackageKind.ZipWithExe) package = await Task.Run(() => installer.ExtractInner(c, package));
                AppendLog(componentLog, "[" + c.Name + "] Executando o instalador…");
                // The exit code is only logged; a nonzero code is not treated as an error here.
                int code = await Task.Run(() => installer.RunInstallerAsync(c, package, CancellationToken.None));
                AppendLog(componentLog, "[" + c.Name + "] Instalador terminou com código " + code + ".");
            }
            catch (Exception ex)
            {
                AppendLog(componentLog, "[" + c.Name + "] " + ex.Message);
            }
            finally
            {
                download.Enabled = true;
                // Runs after a failure too, so the button comes back and the row shows whether the
                // tool is now found.
                RefreshComponents();
            }
        }
    }
}

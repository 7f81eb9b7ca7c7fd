/*
 * Drives a real MainForm on the UI thread through two sessions and checks the laudos they leave.
 * It first writes a settings file that points the gpuz, furmark and heaven ids at test programs,
 * so identification works and those stages start a tool. The first session ticks three tests over
 * two cycles and skips each started stage once its label has held for 1.5 seconds. The second
 * session is ended at its first stage. The new report files are then read and checked, and deleted
 * in finally, and a second window checks that the cycle count was kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace TorviTec.GpuLab.Tests
{
    /// <summary>The workbench, driven in the main window with the stand-ins located.</summary>
    public class BancadaTests
    {
        [Fact]
        public void SessionRunsFromTheWindowToASavedLaudo()
        {
            string tool = Path.Combine(Helpers.Stubs, "stress-tool");
            // valley gets no path, so its stage has no program to start; the laudo check for
            // "Programa não encontrado" depends on this.
            File.WriteAllText(AppInfo.SettingsFile, "path.gpuz=" + Path.Combine(Helpers.Stubs, "gpu-z", "gpu-z") +
                "\npath.furmark=" + tool + "\npath.heaven=" + tool + "\n");
            // The files already present are noted so that only this test's laudos are counted and
            // deleted.
            var before = Directory.GetFiles(AppInfo.ReportDirectory);
            try
            {
                Helpers.OnUiThread(() =>
                {
                    using (var f = new MainForm())
                    {
                        f.Show();
                        // shown gathers any message boxes that appear; the check at the end of the
                        // window block requires there were none.
                        var shown = Helpers.DismissDialogs(f);
                        Helpers.Click(f, "Identificar placa");
                        var cards = Helpers.Find<ComboBox>(f, c => c.DisplayMember == "Summary");
                        Helpers.PumpUntil(() => cards.Items.Count > 0, 60, "identificar a placa");
                        Assert.StartsWith("NVIDIA GeForce RTX 4060 Ti (bancada)", cards.Text);

                        foreach (var name in new[] { "FurMark 2", "Heaven 4.0", "Valley 1.0" })
                            Helpers.Find<CheckBox>(f, c => c.Text == name).Checked = true;
                        Helpers.Find<CheckBox>(f, c => c.Text == "GPU-Z no painel lateral").Checked = false;
                        Number(f, "Ciclos").Value = 2;
                        Number(f, "Resfriamento (s)").Value = 0;

                        // Every stage that starts a tool is skipped a moment after it starts.
                        var stage = Helpers.Find<Label>(f, l => l.Font.Bold && l.Font.Size >= 12 && l.Left > 570 && l.Top < 20);
                        var verdict = Helpers.Find<Label>(f, l => l.Font.Bold && l.Font.Size >= 12 && l.Top > 90 && l.Left > 570);
                        var start = Helpers.Find<Button>(f, b => b.Text == "Iniciar");
                        // Two sessions in one minute would share a laudo name: each gets its own order.
                        var order = Helpers.Find<TextBox>(f, t => t.Left == 105 && t.Top == 72);
                        order.Text = "T1";
                        start.PerformClick();
                        string seen = "";
                        var since = DateTime.UtcNow;
                        // When the stage text has held for over 1.5 seconds in a cycle stage other
                        // than Valley, Pular etapa is pressed once. seen is then set to a marker
                        // so that stage is not skipped twice. The loop ends when Iniciar is
                        // enabled again.
                        Helpers.PumpUntil(() =>
                        {
                            if (stage.Text != seen) { seen = stage.Text; since = DateTime.UtcNow; }
                            else if (!seen.StartsWith("Valley") && seen.Contains("ciclo") && (DateTime.UtcNow - since).TotalSeconds > 1.5)
                            {
                                Helpers.Click(f, "Pular etapa");
                                seen = "pulado";
                            }
                            return start.Enabled;
                        }, 120, "sessão com etapas puladas");
                        Assert.Equal("TESTE INCOMPLETO", verdict.Text);

                        // Encerrar ends the next session at its first stage.
                        order.Text = "T2";
                        start.PerformClick();
                        // Ending at the first stage still leads to a saved laudo, which the count
                        // of two below depends on.
                        Helpers.PumpUntil(() => stage.Text.StartsWith("FurMark"), 30, "primeira etapa");
                        Helpers.Click(f, "Encerrar");
                        Helpers.PumpUntil(() => start.Enabled, 60, "encerrar");
                        Assert.Equal("TESTE INCOMPLETO", verdict.Text);
                        Assert.Empty(shown);
                    }
                    // The choices come back at the next start.
                    using (var again = new MainForm())
                        Assert.Equal(2, Number(again, "Ciclos").Value);
                });
                var laudos = Directory.GetFiles(AppInfo.ReportDirectory, "*.html").Except(before).ToList();
                Assert.Equal(2, laudos.Count);
                string html = File.ReadAllText(laudos.Single(l => l.Contains("OS-T1")));
                Assert.Contains("NVIDIA GeForce RTX 4060 Ti (bancada)", html);
                // Two cycles of the two located tools, each skipped once, give four skips.
                // Splitting on the HTML-encoded phrase and subtracting one counts them.
                Assert.Equal(4, html.Split(new[] { WebUtility.HtmlEncode("Pulado pelo técnico") }, StringSplitOptions.None).Length - 1);
                Assert.Contains(WebUtility.HtmlEncode("Programa não encontrado"), html);
                Assert.Contains("TESTE INCOMPLETO", File.ReadAllText(laudos.Single(l => l.Contains("OS-T2"))));
            }
            finally
            {
                foreach (var file in Directory.GetFiles(AppInfo.ReportDirectory).Except(before)) File.Delete(file);
            }
        }

        /// <summary>The number box to the right of the label with that text.</summary>
        static NumericUpDown Number(Form f, string label)
        {
            var l = Helpers.Find<Label>(f, x => x.Text == label);
            // BuildBancada puts each box 3 pixels above its label's top and to its right, so the
            // box sits at l.Top - 3 and starts within 20 pixels past the label's right edge.
            return Helpers.Find<NumericUpDown>(f, n => n.Top == l.Top - 3 && n.Left > l.Left && n.Left < l.Right + 20);
        }
    }
}

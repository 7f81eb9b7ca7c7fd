/*
 * These tests check the built program's command-line modes by running it as a separate process
 * through Helpers.Run and Helpers.Start, where Item1 is read as the exit code and Item2 as the
 * captured output. They cover the self-test, the sample report, the fixture, page capture and a
 * window left open. The reports test instead builds MainForm on a UI thread through
 * Helpers.OnUiThread. It also writes real laudos into AppInfo.ReportDirectory and deletes them in
 * its finally block.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TorviTec.GpuLab.Tests
{
    /// <summary>The command-line modes and the start, run from the built program.</summary>
    public class ProgramTests
    {
        [Fact]
        public void SelfTestPassesUnderMono()
        {
            var r = Helpers.Run("--selftest");
            // Checking for "FALHA" first fails the test on any failing line, even when the run
            // still ends by printing "SELFTEST OK".
            Assert.DoesNotContain("FALHA", r.Item2);
            Assert.Contains("SELFTEST OK", r.Item2);
            Assert.Equal(0, r.Item1);
        }

        [Fact]
        public void SampleReportWritesTheLaudo()
        {
            string file = Path.Combine(Helpers.TempDir(), "laudo.html");
            // The sample report needs no real session, so both a zero exit code and the written
            // file are required.
            Assert.Equal(0, Helpers.Run("--sample-report", file).Item1);
            string html = File.ReadAllText(file);
            Assert.Contains("APROVADA", html);
            Assert.Contains("NVIDIA GeForce RTX 3070", html);
            Assert.Contains("<svg", html);
            // Logo and seal, both shipped inside the program.
            Assert.Equal(2, html.Split(new[] { "src='data:image/png;base64," }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void FixtureSleepsAndExitsWithTheCode()
        {
            var sw = Stopwatch.StartNew();
            // The arguments "1" and "7" are expected to give a one-second sleep and an exit code
            // of 7.
            Assert.Equal(7, Helpers.Run("--fixture", "1", "7").Item1);
            // The stopwatch starts before launch, so process start-up counts too and only a lower
            // bound is checked.
            Assert.True(sw.Elapsed.TotalSeconds >= 1);
        }

        [Fact]
        public void CaptureSavesEveryPage()
        {
            string dir = Helpers.TempDir();
            Assert.Equal(0, Helpers.Run("--capture", dir).Item1);
            // Each page must leave name.png in the directory; every 8th pixel on two rows is
            // compared with the top-left pixel.
            foreach (var page in new[] { "bancada", "componentes", "relatorios", "sobre" })
                using (var bmp = new Bitmap(Path.Combine(dir, page + ".png")))
                    // A page that drew something has more than one colour.
                    Assert.True(Enumerable.Range(0, bmp.Width / 8).Any(i => bmp.GetPixel(i * 8, bmp.Height / 3) != bmp.GetPixel(0, 0)
                        || bmp.GetPixel(i * 8, 60) != bmp.GetPixel(0, 0)), page + " em branco");
        }

        [Fact]
        public void WindowOpensAndStaysUp()
        {
            using (var p = Helpers.Start(Helpers.TempDir()))
            {
                // A false result means the process was still running after 8000 ms; Kill then
                // closes the window so it does not outlive the test.
                Assert.False(p.WaitForExit(8000), "a janela fechou sozinha");
                p.Kill();
            }
        }

        [Fact]
        public void ReportsListNewestFirstAndOpen()
        {
            // Both the session start and the file's write time are moved back twenty years, so
            // this laudo is older by either measure.
            var older = SampleData.Session();
            older.Start = older.Start.AddYears(-20);
            string first = Report.Save(older, AppInfo.ReportDirectory), newest = Report.Save(SampleData.Session(), AppInfo.ReportDirectory);
            File.SetLastWriteTime(first, DateTime.Now.AddYears(-20));
            try
            {
                Helpers.OnUiThread(() =>
                {
                    using (var f = new MainForm())
                    {
                        f.Show();
                        f.SelectPageForCapture("relatorios");
                        var list = Helpers.Find<ListView>(f, l => l.Columns.Count > 0 && l.Columns[0].Text == "Laudo");
                        var names = list.Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
                        // A lower index means an earlier place in the list.
                        Assert.True(names.IndexOf(Path.GetFileName(newest)) < names.IndexOf(Path.GetFileName(first)));
                        list.Items[names.IndexOf(Path.GetFileName(newest))].Selected = true;
                        // Mono opens no file with the system's program: what comes back is the
                        // message that names the laudo.
                        var shown = Helpers.DismissDialogs(f);
                        Helpers.Click(f, "Abrir");
                        // The wait is bounded by 10, and "abrir o laudo" names the step if the
                        // wait fails.
                        Helpers.PumpUntil(() => shown.Count > 0, 10, "abrir o laudo");
                        Assert.Contains(newest, shown[0]);
                        f.SelectPageForCapture("sobre");
                        Assert.NotNull(Helpers.Find<Label>(f, l => l.Text.Contains("Versão " + AppInfo.Version)));
                    }
                });
            }
            finally
            {
                // The two reports sit in the real report directory, so both they and their
                // _sensores.csv files are removed even when an assertion fails.
                foreach (var f in new[] { first, newest })
                {
                    File.Delete(f);
                    File.Delete(f.Replace(".html", "_sensores.csv"));
                }
            }
        }
    }
}

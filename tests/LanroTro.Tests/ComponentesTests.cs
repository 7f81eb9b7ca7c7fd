/*
 * Exercises the components page and the Installer against a local download server. The first test
 * serves random files named as the catalog expects, writes a componentes.ini with their expected
 * digests, and installs five tools through the window, checking the log for validation,
 * extraction, a failed check and a refused source. The second checks that cancelling
 * RunInstallerAsync ends the running setup process. The third points the furmark component at a
 * program by hand, then imports a wrong file and a right one. It checks that only the file with
 * the expected SHA-256 reaches the cache. Each test removes the files it made in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TorviTec.GpuLab.Tests
{
    /// <summary>The components page against the stand-in download site.</summary>
    public class ComponentesTests
    {
        /// <summary>A file that passes for an installer: the executable mark, then random bytes.</summary>
        static byte[] Installer(string folder, string name)
        {
            // The first two bytes are the MZ executable mark and the rest is random, so each call
            // gives a new digest. The bytes are returned so callers can hash them without reading
            // the file back.
            var data = new byte[8192];
            new Random().NextBytes(data);
            data[0] = (byte)'M'; data[1] = (byte)'Z';
            File.WriteAllBytes(Path.Combine(folder, name), data);
            return data;
        }

        static string Sha256(string file)
        {
            return Installer256(File.ReadAllBytes(file));
        }

        static string Installer256(byte[] data)
        {
            // Uppercase hex with the dashes removed, the form written into componentes.ini.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        static void Has(string log, string part)
        {
            Assert.True(log.Contains(part), "sem \"" + part + "\" em:\n" + log);
        }

        [Fact]
        public void DownloadsFromTheStandInSiteAndReachesTheInstaller()
        {
            string site = Helpers.TempDir(), inner = Helpers.TempDir();
            var catalog = Catalog.Create();
            // Where the Installer keeps a component's download: the cache folder plus the
            // catalog's file name.
            string Cached(string id) => Path.Combine(AppInfo.CacheDirectory, catalog.First(c => c.Id == id).FileName);
            // The site serves a file by the last part of the catalog's URL; GPU-Z's page by its name.
            string Served(string id) => catalog.First(c => c.Id == id).Url.Split('/').Last();
            // The digests of the furmark and gpuz files go into the ini, so those downloads should
            // pass their check.
            string furmark = Installer256(Installer(site, Served("furmark")));
            string gpuz = Installer256(Installer(site, Path.GetFileName(Cached("gpuz"))));
            Installer(site, Served("heaven"));
            // The afterburner package is a zip holding a setup in a subfolder; the ini gets the
            // digest of the zip itself.
            Installer(Directory.CreateDirectory(Path.Combine(inner, "Guru3D")).FullName, "MSIAfterburnerSetup466.exe");
            string zip = Path.Combine(site, Served("afterburner"));
            ZipFile.CreateFromDirectory(inner, zip);
            string ini = Path.Combine(AppInfo.ExecutableDirectory, "componentes.ini");
            // heaven gets a SHA-512 entry that the test expects its download to fail, and valley's
            // URL is overridden with one the Installer is expected to refuse.
            File.WriteAllText(ini, "furmark.sha256=" + furmark + "\ngpuz.sha256=" + gpuz + "\nafterburner.sha256=" + Sha256(zip) +
                "\nheaven.sha512=" + new string('0', 128) + "\nvalley.url=https://downloads.example.com/Unigine_Valley-1.0.exe\n");
            // Removing cached copies forces each install to download.
            foreach (var id in new[] { "furmark", "gpuz", "afterburner", "heaven" }) File.Delete(Cached(id));

            // The site answers through a proxy on this machine, so no hosts entry is needed, and
            // its CA is trusted by the tests' own user store.
            var server = Process.Start(new ProcessStartInfo("python3", Path.Combine(Helpers.Stubs, "vendor-site", "server.py") + " --proxy --port 0 --files " + site)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            try
            {
                // The server's first output line is read as the port it listens on.
                int port = int.Parse(server.StandardOutput.ReadLine());
                Process.Start("cert-sync", "--user " + Path.Combine(Helpers.Stubs, "vendor-site", "certs", "ca.crt")).WaitForExit();
                // From here until finally, requests made through WebRequest in this process go
                // through the local server.
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);

                Helpers.OnUiThread(() =>
                {
                    using (var f = new MainForm())
                    {
                        f.Show();
                        f.SelectPageForCapture("componentes");
                        var list = Helpers.Find<ListView>(f, l => l.Columns.Count > 3);
                        var log = Helpers.Find<TextBox>(f, t => t.Multiline && t.Parent == list.Parent);
                        // Selects the first row whose text starts with name, clicks Baixar e
                        // instalar, and waits up to 60 seconds for the button to come back. It
                        // returns only the log text written since the click; DoEvents lets queued
                        // Ui calls add their last lines first.
                        Func<string, string> install = name =>
                        {
                            list.Items.Cast<ListViewItem>().First(i => i.Text.StartsWith(name)).Selected = true;
                            int from = log.TextLength;
                            var button = Helpers.Find<Button>(f, b => b.Text == "Baixar e instalar");
                            button.PerformClick();
                            Helpers.PumpUntil(() => button.Enabled, 60, "baixar " + name);
                            Application.DoEvents();
                            return log.Text.Substring(from);
                        };

                        string text = install("FurMark");
                        Has(text, "Download validado (SHA-256");
                        Has(text, "Executando o instalador");
                        Assert.True(File.Exists(Cached("furmark")));

                        text = install("GPU-Z");
                        Has(text, "Consultando a página oficial");
                        Has(text, "Download validado");
                        // gpuz is fetched after its official page is read, and its log mentions
                        // SilentArg.
                        Has(text, "SilentArg");

                        text = install("MSI Afterburner");
                        Has(text, "Instalador MSIAfterburnerSetup466.exe extraído do pacote");
                        Has(text, "Executando o instalador");
                        // The zip is extracted into a folder named after the cached file minus its
                        // extension.
                        Assert.True(File.Exists(Path.Combine(Path.ChangeExtension(Cached("afterburner"), null), "MSIAfterburnerSetup466.exe")));

                        text = install("UNIGINE Heaven");
                        Has(text, "não passou na verificação");
                        // A failed check leaves no cached file behind.
                        Assert.False(File.Exists(Cached("heaven")));

                        Has(install("UNIGINE Valley"), "Fonte não autorizada");
                    }
                });
            }
            finally
            {
                server.Kill();
                WebRequest.DefaultWebProxy = null;
                File.Delete(ini);
                foreach (var id in new[] { "furmark", "gpuz", "afterburner" }) File.Delete(Cached(id));
                if (Directory.Exists(Path.ChangeExtension(Cached("afterburner"), null))) Directory.Delete(Path.ChangeExtension(Cached("afterburner"), null), true);
            }
        }

        [Fact]
        public void CancellingEndsARunningInstaller()
        {
            // A setup that would run for a minute; its shell's id is written beside it.
            string setup = Path.Combine(Helpers.TempDir(), "setup.exe");
            // The script writes its own process id beside itself, then execs sleep, which keeps
            // that id; the id therefore names the sleeping process.
            File.WriteAllText(setup, "#!/bin/sh\necho $$ > \"$0.pid\"\nexec sleep 60\n");
            Process.Start("chmod", "+x " + setup).WaitForExit();
            // This token cancels itself after two seconds.
            var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var run = new Installer().RunInstallerAsync(Catalog.Create().First(c => c.Id == "furmark"), setup, cancel.Token);
            // Waits up to 15 seconds for the task to finish, well past the two-second cancel.
            Assert.True(((IAsyncResult)run).AsyncWaitHandle.WaitOne(15000), "a espera não terminou com o cancelamento");
            Assert.True(run.IsCanceled);
            // GetProcessById throws ArgumentException when no process has that id, so this shows
            // the setup was ended.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(int.Parse(File.ReadAllText(setup + ".pid"))));
        }

        [Fact]
        public void LocateAndImportThroughTheWindow()
        {
            string tool = Path.Combine(Helpers.Stubs, "stress-tool"), dir = Helpers.TempDir();
            // The digest of certo.exe is written into the ini; outro.exe is another random file,
            // so its digest differs and it must be refused.
            string good = Installer256(Installer(dir, "certo.exe"));
            Installer(dir, "outro.exe");
            string ini = Path.Combine(AppInfo.ExecutableDirectory, "componentes.ini");
            File.WriteAllText(ini, "furmark.sha256=" + good + "\n");
            // An empty settings file means no earlier path.furmark entry exists before the manual
            // locate.
            File.WriteAllText(AppInfo.SettingsFile, "");
            string cached = Path.Combine(AppInfo.CacheDirectory, Catalog.Create().First(c => c.Id == "furmark").FileName);
            File.Delete(cached);
            try
            {
                Helpers.OnUiThread(() =>
                {
                    using (var f = new MainForm())
                    {
                        f.Show();
                        f.SelectPageForCapture("componentes");
                        // Paths to answer the file dialogs with, in the order the clicks below
                        // open them: locate, then the wrong import, then the right one.
                        Helpers.DismissDialogs(f, tool, Path.Combine(dir, "outro.exe"), Path.Combine(dir, "certo.exe"));
                        var list = Helpers.Find<ListView>(f, l => l.Columns.Count > 3);
                        var log = Helpers.Find<TextBox>(f, t => t.Multiline && t.Parent == list.Parent);
                        list.Items.Cast<ListViewItem>().First(i => i.Text.StartsWith("FurMark")).Selected = true;

                        Helpers.Click(f, "Localizar programa…");
                        // Column 3 is Situação, which shows the located path once
                        // RefreshComponents runs.
                        Helpers.PumpUntil(() => list.Items.Cast<ListViewItem>().Any(i => i.SubItems[3].Text == tool), 20, "localizar");
                        Helpers.Click(f, "Importar arquivo…");
                        Helpers.PumpUntil(() => log.Text.Contains("não confere com a versão esperada (SHA-256"), 20, "recusar o arquivo errado");
                        // The refused file is not put in the cache.
                        Assert.False(File.Exists(cached));
                        Helpers.Click(f, "Importar arquivo…");
                        Helpers.PumpUntil(() => log.Text.Contains("Arquivo importado e validado"), 20, "importar");
                    }
                });
                // LocateByHand's path.furmark entry reached the settings file.
                Assert.Contains("path.furmark=" + tool, File.ReadAllText(AppInfo.SettingsFile));
                // The cache now holds exactly the file with the expected digest.
                Assert.Equal(good, Sha256(cached));
            }
            finally
            {
                File.Delete(ini);
                File.Delete(cached);
            }
        }
    }
}

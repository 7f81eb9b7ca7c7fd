/*
 * Runs a package's installer with no window and no prompts, and unpacks a setup file from a zip
 * package. RunInstallerAsync uses msiexec for .msi files, or the package itself with
 * Component.SilentArg for .exe files. It waits for the process off the calling thread and returns
 * its exit code. ExtractInner returns the path of the extracted setup, which can then be run the
 * same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Execução dos instaladores oficiais, totalmente silenciosa.
    /// </summary>
    public partial class Installer
    {
        /// <summary>
        /// Roda o pacote. NUNCA adivinha argumentos de um EXE: cada componente
        /// declara o argumento silencioso exato em <see cref="Component.SilentArg"/>.
        /// Sem argumento cadastrado, a instalação nem começa.
        /// </summary>
        public async Task<int> RunInstallerAsync(Component c, string package, CancellationToken ct)
        {
            string ext = Path.GetExtension(package);

            ProcessStartInfo psi;
            // The extension comparison ignores case, so Setup.MSI and setup.msi both take the
            // msiexec path.
            if (".msi".Equals(ext, StringComparison.OrdinalIgnoreCase))
            {
                // Instalador MSI via msiexec, silencioso e sem reiniciar.
                psi = new ProcessStartInfo("msiexec.exe",
                    "/i \"" + package + "\" /qn /norestart");
            }
            else if (".exe".Equals(ext, StringComparison.OrdinalIgnoreCase))
            {
                // EXE: o argumento exato de cada programa fica em Component.SilentArg. Se faltar, aborta SEM iniciar instalação.
                string arg = c.SilentArg;
                if (string.IsNullOrWhiteSpace(arg))
                    throw new InvalidOperationException("O instalador '" + c.Name + "' não tem um argumento silencioso declarado (SilentArg). Defina o argumento exato suportado pelo vendor em Component antes de tentar rodar — o Lab não adivinha flags.");
                psi = new ProcessStartInfo(package, arg);
            }
            else
            {
                throw new InvalidOperationException("Tipo de instalador não suportado: " + ext);
            }

            // CreateNoWindow only takes effect with UseShellExecute off.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            using (var proc = Process.Start(psi))
            // Cancelling ends the installer, which also ends the wait.
            using (ct.Register(() => { try { proc.Kill(); } catch { } }))
            {
                // WaitForExit blocks, so it runs on a pool thread; on cancellation, the Kill
                // callback is what ends the wait.
                await Task.Run(new Action(proc.WaitForExit), ct);
                // After a cancelled run, the killed process's exit code is not returned; the
                // caller gets an OperationCanceledException instead.
                ct.ThrowIfCancellationRequested();
                return proc.ExitCode;
            }
        }

        /// <summary>
        /// Takes the setup that <see cref="Component.InnerInstallerPattern"/> names out of a
        /// ZipWithExe package, into a folder of the same name beside it.
        /// </summary>
        public string ExtractInner(Component c, string zip)
        {
            // Turns the wildcard pattern into an anchored, case-insensitive regex. Regex.Escape
            // turns * into \* and ? into \?, and those are then replaced, so setup*.exe becomes
            // ^setup.*\.exe$.
            var pattern = new Regex("^" + Regex.Escape(c.InnerInstallerPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Only the entry's own name is used, so no path inside the zip leaves the folder.
                var entry = archive.Entries.FirstOrDefault(e => pattern.IsMatch(e.Name));
                if (entry == null)
                    throw new InvalidOperationException("O pacote " + Path.GetFileName(zip) + " não contém o instalador esperado (" + c.InnerInstallerPattern + ").");
                // For C:\cache\pkg.zip and entry Setup.exe, the target is C:\cache\pkg\Setup.exe,
                // and an existing file there is overwritten.
                string target = Path.Combine(Path.ChangeExtension(zip, null), entry.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
                Log("[" + c.Name + "] Instalador " + entry.Name + " extraído do pacote.");
                return target;
            }
        }
    }
}

/*
 * Finds the main executable of an installed tool, trying sources in a fixed order: a path saved in
 * settings, then install folders named in the Windows uninstall registry, then guessed folders
 * under Program Files and similar roots on every fixed drive. Each candidate folder goes through
 * FirstExisting with the component's relative executable paths, and the first file that exists is
 * returned. Null means nothing was found. Unreadable folders and registry keys are skipped rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace TorviTec.GpuLab
{
    public class ComponentLocator
    {
        private readonly Settings settings;

        public ComponentLocator(Settings settings)
        {
            this.settings = settings;
        }

        public string Find(Component c)
        {
            // Read from the key "path.<Id>". A saved path is used only while its file still
            // exists, so a moved or removed tool falls through to the search instead of returning
            // a dead path.
            string saved = settings.Get("path." + c.Id, string.Empty);
            if (saved.Length > 0 && File.Exists(saved)) return saved;

            // Registry folders are tried before any guessed Program Files folder.
            foreach (string dir in RegistryInstallDirs(c))
            {
                string found = FirstExisting(dir, c.Executables);
                if (found != null) return found;
            }

            // Every root is combined with every default folder, e.g. root D:\Tools and folder
            // "Vendor\App" give D:\Tools\Vendor\App.
            foreach (string root in ProgramFilesRoots())
                foreach (string folder in c.DefaultFolders)
                {
                    string found = FirstExisting(Path.Combine(root, folder), c.Executables);
                    if (found != null) return found;
                }
            return null;
        }

        public static string FirstExisting(string dir, IEnumerable<string> relatives)
        {
            // A null or empty folder and a folder that doesn't exist both give null without
            // searching.
            if (string.IsNullOrEmpty(dir)) return null;
            try
            {
                if (!Directory.Exists(dir)) return null;
                foreach (string rel in relatives)
                {
                    string full = Path.Combine(dir, rel);
                    if (File.Exists(full)) return full;
                }
                // Also tries the parent folder, because a folder taken from DisplayIcon may
                // already be the bin folder: for C:\App\bin and relative "bin\tool.exe",
                // C:\App\bin\bin\tool.exe fails and C:\App\bin\tool.exe is found.
                string root = Path.GetDirectoryName(dir.TrimEnd('\\', '/'));
                if (!string.IsNullOrEmpty(root))
                    foreach (string rel in relatives)
                    {
                        string full = Path.Combine(root, rel);
                        if (File.Exists(full)) return full;
                    }
            }
            catch (Exception)
            {
                // pasta sem permissão de leitura: trata como ausente e segue
            }
            return null;
        }

        // cada drive fixo traz o próprio Program Files ali
        private static IEnumerable<string> ProgramFilesRoots()
        {
            // ProgramW6432 and ProgramFiles usually name the same folder in a 64-bit process, and
            // the drive loop rebuilds C:\Program Files as well; the set keeps each path once,
            // ignoring case.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] env = new[]
            {
                Environment.GetEnvironmentVariable("ProgramW6432"),
                Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)")
            };
            foreach (string e in env)
                if (!string.IsNullOrEmpty(e) && seen.Add(e)) yield return e;

            // GetDrives sits in its own try because a yield return can't be inside a try that has
            // a catch; if it fails, the iterator ends after the environment roots.
            DriveInfo[] drives;
            try { drives = DriveInfo.GetDrives(); }
            catch (Exception) { yield break; }
            foreach (DriveInfo d in drives)
            {
                // Only fixed drives are probed; removable, network and optical drives are skipped.
                if (d.DriveType != DriveType.Fixed) continue;
                // Four folder names per fixed drive; ones that don't exist cost only the existence
                // check in FirstExisting.
                foreach (string name in new[] { "Program Files", "Program Files (x86)", "Tools", "Benchmarks" })
                {
                    string p = Path.Combine(d.RootDirectory.FullName, name);
                    if (seen.Add(p)) yield return p;
                }
            }
        }

        /// <summary>
        /// Scans the machine and user uninstall keys in both the 64- and 32-bit views, four passes
        /// in all. The list it returns may hold duplicates, which only repeat an existence check.
        /// </summary>
        private static IEnumerable<string> RegistryInstallDirs(Component c)
        {
            List<string> found = new List<string>();
            RegistryHive[] hives = { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryHive hive in hives)
                foreach (RegistryView view in views)
                {
                    // Each hive and view pair fails on its own, so an inaccessible key doesn't
                    // stop the other passes.
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey uninstall = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            // Continue inside the using blocks still disposes the keys before the
                            // next pass.
                            if (uninstall == null) continue;
                            foreach (string sub in uninstall.GetSubKeyNames())
                            {
                                using (RegistryKey k = uninstall.OpenSubKey(sub))
                                {
                                    if (k == null) continue;
                                    string display = Convert.ToString(k.GetValue("DisplayName")) ?? string.Empty;
                                    // Case-insensitive substring match, so a registry name "Tool
                                    // 2" also matches the DisplayName "Tool 2.1 (64-bit)".
                                    if (!c.RegistryNames.Any(n => display.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                                    string loc = Convert.ToString(k.GetValue("InstallLocation"));
                                    // Surrounding quotes are removed because some installers store
                                    // InstallLocation quoted.
                                    if (!string.IsNullOrEmpty(loc)) found.Add(loc.Trim('"'));
                                    // instalador que não preenche InstallLocation (Heaven/Valley):
                                    // o DisplayIcon aponta para o .exe principal dentro da pasta de instalação
                                    string fromIcon = IconDirectory(Convert.ToString(k.GetValue("DisplayIcon")));
                                    if (fromIcon != null) found.Add(fromIcon);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // chave inacessível em alguma view: segue com as outras
                    }
                }
            return found;
        }

        // "C:\...\heaven\heaven.exe" ou "C:\...\Valley.exe,0" -> diretório do executável principal
        public static string IconDirectory(string displayIcon)
        {
            if (string.IsNullOrEmpty(displayIcon)) return null;
            string icon = displayIcon.Trim();
            // Quoted form: keep the text up to the closing quote, which also drops any icon index
            // after it, e.g. "C:\A B\t.exe",0 gives C:\A B\t.exe.
            if (icon.StartsWith("\""))
            {
                int close = icon.IndexOf('"', 1);
                // With no closing quote, only the quote characters are trimmed.
                icon = close > 0 ? icon.Substring(1, close - 1) : icon.Trim('"');
            }
            else
            {
                int comma = icon.LastIndexOf(',');
                // Unquoted form: a trailing ",N" or ",-N" icon index is cut only when everything
                // after the last comma is digits after an optional minus, so a comma inside a
                // folder name is kept; an empty suffix counts as all digits, so a lone trailing
                // comma is cut too.
                if (comma > 0 && icon.Substring(comma + 1).Trim().TrimStart('-').All(char.IsDigit))
                    icon = icon.Substring(0, comma);
            }
            int sep = Math.Max(icon.LastIndexOf('\\'), icon.LastIndexOf('/'));
            // Cuts at the last slash or backslash, e.g. C:\App\tool.exe gives C:\App; no
            // separator, or one only at index 0, gives null.
            return sep > 0 ? icon.Substring(0, sep) : null;
        }
    }
}

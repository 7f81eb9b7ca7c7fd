/*
 * Holds the program's fixed name, version and channel, and the folders it reads and writes. Each
 * folder property builds its path from a Windows special folder and creates the directory on every
 * read, so callers can write into it at once. Shared data, downloads and logs go under
 * machine-wide application data, reports under the user's documents, and the settings file under
 * the user's roaming profile.
 */
using System;
using System.IO;
using System.Reflection;

namespace TorviTec.GpuLab
{
    public static class AppInfo
    {
        public const string Name = "LanroTro";
        public const string Version = "1.0.1";
        public const string Channel = "validação";

        public static string DataDirectory
        {
            get { return Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorviTec", "GPU Lab")); }
        }

        public static string CacheDirectory
        {
            get { return Ensure(Path.Combine(DataDirectory, "Downloads")); }
        }

        public static string LogDirectory
        {
            get { return Ensure(Path.Combine(DataDirectory, "Logs")); }
        }

        public static string ReportDirectory
        {
            get { return Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Name, "Relatorios")); }
        }

        public static string SettingsFile
        {
            get { return Path.Combine(Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorviTec", "GPU Lab")), "configuracoes.ini"); }
        }

        public static string ExecutableDirectory
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists and also creates missing
        /// parents, so calling it on every property read keeps each path ready to use.
        /// </summary>
        private static string Ensure(string dir)
        {
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}

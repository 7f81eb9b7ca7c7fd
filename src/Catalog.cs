/*
 * Lists each external tool the program can download and install: where to fetch it, which hash
 * verifies it, how its setup runs silently, and where to look for it once installed. Create builds
 * a new list on each call and then lets an ini file beside the executable replace URLs, file names
 * and hashes per component Id, so values can change without recompiling. The locator reads
 * RegistryNames, DefaultFolders and Executables from these entries to find the installed program.
 */
using System.Collections.Generic;
using System.IO;

namespace TorviTec.GpuLab
{
    /// <summary>How the vendor ships the tool: a setup, a zip holding a setup, or an .msi.</summary>
    public enum PackageKind { Exe, ZipWithExe, Msi }

    /// <summary>
    /// Fields are public and mutable because ApplyOverrides rewrites Url, FileName and the hashes
    /// in place after Create builds the list.
    /// </summary>
    public class Component
    {
        /// <summary>
        /// Id keys both the override entries ("&lt;Id&gt;.url" and the like) and the locator's
        /// saved path "path.&lt;Id&gt;"; renaming it makes existing ini lines and saved paths stop
        /// matching.
        /// </summary>
        public string Id;
        public string Name;
        public string Purpose;
        /// <summary>
        /// Only the first two entries set Required; the rest leave it false.
        /// </summary>
        public bool Required;

        public string Url;          // "techpowerup:gpu-z" => resolvido no scraper
        /// <summary>
        /// Can be replaced with the "&lt;Id&gt;.file" key in the override ini.
        /// </summary>
        public string FileName;
        /// <summary>
        /// Each built-in entry fills exactly one of Sha256 and Sha512, and the other stays null;
        /// after an override the other is an empty string instead, so readers have to treat both
        /// null and empty as absent.
        /// </summary>
        public string Sha256;
        public string Sha512;
        /// <summary>
        /// Approximate size in bytes, e.g. 54525952 is 52 * 1024 * 1024; nothing here checks it
        /// against the file, and integrity comes from the hashes.
        /// </summary>
        public long ApproxBytes;
        /// <summary>
        /// Six entries are Exe; one is ZipWithExe and is the only entry with InnerInstallerPattern,
        /// and one is Msi with no SilentArg.
        /// </summary>
        public PackageKind Kind;
        /// <summary>
        /// The exact silent switch the vendor's .exe setup takes. Empty where the download is the
        /// program itself (GPU-Z) or an .msi (msiexec has its own).
        /// </summary>
        public string SilentArg;
        /// <summary>
        /// Wildcard file name used to pick the setup out of the extracted zip, e.g. "Setup*.exe"
        /// matches "Setup466.exe".
        /// </summary>
        public string InnerInstallerPattern;

        // página oficial com o instalador
        public string ManualPage;

        public string[] RegistryNames;   // DisplayName do Uninstall
        public string[] DefaultFolders;  // relativas a Program Files
        public string[] Executables;     // onde o .exe principal pode estar dentro da pasta
        public string ProcessName;       // para checar se ainda roda depois de fechar

        /// <summary>
        /// Returning Name means anything that formats a Component through ToString, such as a list
        /// control, shows its display name.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public static class Catalog
    {
        /// <summary>
        /// A fresh list on every call, so the overrides written into it don't leak between callers.
        /// </summary>
        public static List<Component> Create()
        {
            // Seven entries in a fixed order. The one SHA-512 value is split across two literals
            // that join to 128 hex characters, the full SHA-512 length.
            List<Component> list = new List<Component>(new[]
            {
                new Component
                {
                    // Kind Exe with no SilentArg, and a symbolic Url rather than a web address,
                    // mark this entry as a download that is the program itself.
                    Id = "gpuz", Name = "GPU-Z 2.71.0",
                    Purpose = "Identifica a placa (modelo, memória, BIOS, driver)",
                    Required = true,
                    Url = "techpowerup:gpu-z",
                    FileName = "GPU-Z.2.71.0.exe",
                    Sha256 = "A2412D6720E091F65925622561C3F274A25ECD0B9FB0F50AB3B910918F01DEE9",
                    ApproxBytes = 10 * 1024 * 1024, Kind = PackageKind.Exe,
                    ManualPage = "https://www.techpowerup.com/download/techpowerup-gpu-z/",
                    RegistryNames = new[] { "GPU-Z" },
                    DefaultFolders = new[] { "GPU-Z" },
                    Executables = new[] { "GPU-Z.exe" },
                    ProcessName = "GPU-Z"
                },
                new Component
                {
                    Id = "afterburner", Name = "MSI Afterburner 4.6.6",
                    Purpose = "Sensores de temperatura, clock, uso e consumo",
                    Required = true,
                    Url = "https://ftp.nluug.nl/pub/games/PC/guru3d/afterburner/[Guru3D]-MSIAfterburnerSetup466Build16757.zip",
                    FileName = "MSIAfterburnerSetup466Build16757.zip",
                    Sha256 = "348E9690A638D84E30E32E9C7C2DD7AAD9FD82D71ECED1942C04C4C5620B0E1E",
                    ApproxBytes = 54525952, Kind = PackageKind.ZipWithExe,
                    SilentArg = "/S",
                    InnerInstallerPattern = "MSIAfterburnerSetup*.exe",
                    ManualPage = "https://www.msi.com/Landing/afterburner/graphics-cards",
                    RegistryNames = new[] { "MSI Afterburner" },
                    DefaultFolders = new[] { "MSI Afterburner" },
                    Executables = new[] { "MSIAfterburner.exe" },
                    ProcessName = "MSIAfterburner"
                },
                new Component
                {
                    Id = "furmark", Name = "FurMark 2.10.2",
                    Purpose = "Estresse máximo da GPU (Vulkan)",
                    Url = "https://www.geeks3d.com/dl/get/831",
                    FileName = "FurMark_2.10.2_Win64_Setup.exe",
                    Sha256 = "88C07E0C674676BB486D3D46D73605925983B3AFA8F292A2D9707AD919A3EA9B",
                    ApproxBytes = 35651584, Kind = PackageKind.Exe,
                    SilentArg = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
                    ManualPage = "https://www.geeks3d.com/furmark/downloads/",
                    RegistryNames = new[] { "FurMark 2", "FurMark2" },
                    DefaultFolders = new[] { "Geeks3D\\FurMark2_x64", "FurMark2_x64" },
                    Executables = new[] { "furmark.exe", "FurMark_x64\\furmark.exe" },
                    ProcessName = "furmark"
                },
                new Component
                {
                    Id = "heaven", Name = "UNIGINE Heaven 4.0",
                    Purpose = "DirectX 11, bom para placas antigas",
                    Url = "https://assets.unigine.com/d/Unigine_Heaven-4.0.exe",
                    FileName = "Unigine_Heaven-4.0.exe",
                    Sha512 = "ABADDAB621C71CCC43E907D0D6BE957C87769C1C6F958E8C01E1EAAED6E2831DB" +
                             "81AFF9A95A017ED663D4B769C8CB077E390A4E189E33290129FDCABE4F06936",
                    ApproxBytes = 251658240, Kind = PackageKind.Exe,
                    SilentArg = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
                    ManualPage = "https://benchmark.unigine.com/heaven",
                    RegistryNames = new[] { "Heaven Benchmark" },
                    DefaultFolders = new[] { "Unigine\\Heaven Benchmark 4.0" },
                    Executables = new[] { "bin\\heaven.exe" },
                    ProcessName = "heaven"
                },
                new Component
                {
                    Id = "valley", Name = "UNIGINE Valley 1.0",
                    Purpose = "Carga longa em mundo aberto",
                    Url = "https://assets.unigine.com/d/Unigine_Valley-1.0.exe",
                    FileName = "Unigine_Valley-1.0.exe",
                    Sha256 = "312B2A4363DA3E7E4401AB97A3329D656CB0C00A9AE4E84B189653676C5EED75",
                    ApproxBytes = 429916160, Kind = PackageKind.Exe,
                    SilentArg = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
                    ManualPage = "https://benchmark.unigine.com/valley",
                    RegistryNames = new[] { "Valley Benchmark" },
                    DefaultFolders = new[] { "Unigine\\Valley Benchmark 1.0" },
                    Executables = new[] { "bin\\Valley.exe" },
                    ProcessName = "Valley"
                },
                new Component
                {
                    Id = "superposition", Name = "UNIGINE Superposition 1.1",
                    Purpose = "Stress moderno (exige licença Advanced/Pro)",
                    Url = "https://assets.unigine.com/d/Unigine_Superposition-1.1.exe",
                    FileName = "Unigine_Superposition-1.1.exe",
                    Sha256 = "DE5DBF4F7AD284B709C5DB318DBEDC1B025A41E50326595A444EE9CBD4A17182",
                    ApproxBytes = 1363148800, Kind = PackageKind.Exe,
                    SilentArg = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
                    ManualPage = "https://benchmark.unigine.com/superposition",
                    RegistryNames = new[] { "Superposition Benchmark" },
                    DefaultFolders = new[] { "Unigine\\Superposition Benchmark" },
                    Executables = new[] { "bin\\superposition.exe" },
                    ProcessName = "superposition"
                },
                new Component
                {
                    Id = "gravitymark", Name = "GravityMark 1.89",
                    Purpose = "Carga rasterizada com muitos objetos",
                    Url = "https://tellusim.com/download/GravityMark_1.89.msi",
                    FileName = "GravityMark_1.89.msi",
                    Sha256 = "38E32B475CF93ECA2085334F7421FC738FB605C5B37F35E90E06D73A54169C8F",
                    ApproxBytes = 78643200, Kind = PackageKind.Msi,
                    ManualPage = "https://gravitymark.tellusim.com/",
                    RegistryNames = new[] { "GravityMark" },
                    DefaultFolders = new[] { "GravityMark" },
                    Executables = new[] { "bin\\GravityMark.exe", "GravityMark.exe" },
                    ProcessName = "GravityMark"
                }
            });
            // versões e hashes mudam: um componentes.ini perto do .exe
            // manda sobre o que está no código, sem precisar recompilar o programa
            ApplyOverrides(list, Path.Combine(AppInfo.ExecutableDirectory, "componentes.ini"));
            return list;
        }

        /// <summary>
        /// Reads "&lt;Id&gt;.url", "&lt;Id&gt;.file", "&lt;Id&gt;.sha256" and "&lt;Id&gt;.sha512"
        /// for each component in the list. Ini keys for Ids not in the list are never read, and
        /// components without keys keep their built-in values.
        /// </summary>
        public static void ApplyOverrides(List<Component> list, string iniPath)
        {
            // A missing ini leaves every component exactly as built.
            if (!File.Exists(iniPath)) return;
            Settings ini = new Settings(iniPath);
            foreach (Component c in list)
            {
                // The current value is passed as the fallback, so an absent key leaves Url and
                // FileName unchanged.
                c.Url = ini.Get(c.Id + ".url", c.Url);
                c.FileName = ini.Get(c.Id + ".file", c.FileName);
                // Null is the fallback here so an absent key can be told apart from a present one;
                // a present hash also switches the algorithm by blanking the other hash.
                string sha256 = ini.Get(c.Id + ".sha256", null);
                if (sha256 != null) { c.Sha256 = sha256; c.Sha512 = string.Empty; }
                // Runs after the SHA-256 step, so when both keys are present SHA-512 wins:
                // sha256=AA and sha512=BB end as Sha256 "" and Sha512 BB.
                string sha512 = ini.Get(c.Id + ".sha512", null);
                if (sha512 != null) { c.Sha512 = sha512; c.Sha256 = string.Empty; }
            }
        }
    }
}

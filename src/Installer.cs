/*
 * Holds the shared parts of Installer: the host allow-list, the request user agent, the Log and
 * Progress events and the file checks. Verify is the single check a file must pass before it is
 * used or cached, whether it came from a download or from ImportManual. It tries SHA-512, then
 * SHA-256, then a header check. FindGpuZFileId parses the page HTML that the download code reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Faz o download SEGURO dos programas de hardware.
    ///
    /// Regras (princípio do "download confiável")
    /// ------------------------------------------
    /// 1. Só baixa de endereços HTTPS no domínio oficial do fabricante.
    /// 2. Antes de usar, confere o tamanho mínimo e — quando cadastrado —
    ///    o HASH do arquivo. Hash diferente = arquivo apagado + aviso claro.
    /// </summary>
    public partial class Installer
    {
        /// <summary>Domínios oficiais por onde o Lab aceita baixar algo.</summary>
        public static readonly string[] AllowedHosts =
        {
            "techpowerup.com",   // GPU-Z
            "unigine.com",
            "geeks3d.com",
            "tellusim.com",
            "ftp.nluug.nl",
        };

        private const string UserAgent =
            "Mozilla/5.0 (Windows NT 10.0; Win64; x64) " + AppInfo.Name + "/" + AppInfo.Version;

        /// <summary>
        /// Both events start with empty handlers, so raising them needs no null check even with no
        /// subscriber.
        /// </summary>
        public event Action<string> Log = _ => { };
        public event Action<string, int> Progress = (_, __) => { };

        static Installer()
        {
            try
            {
                // Preserva protocolos atuais; TLS 1.2 é o mínimo seguro exigido.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
                // Runtime sem suporte: mantém a política do sistema.
            }
        }

        public Installer()
        {
        }

        public static bool IsAllowedSource(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            // Only https is accepted; http or ftp on an allowed host is still refused.
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            string host = u.Host.ToLowerInvariant();
            return AllowedHosts.Any(h => host == h || host.EndsWith("." + h));
        }

        /// <summary>
        /// Caminho canônico no cache: sempre usa o nome oficial do fabricante
        /// (vindo de <see cref="Component.FileName"/>). O nome de destino nunca
        /// vem do usuário, então não há path traversal.
        /// </summary>
        public string CachedPath(Component c)
        {
            return Path.Combine(AppInfo.CacheDirectory, c.FileName);
        }

        public static string Hash(string file, HashAlgorithm algo)
        {
            // The using disposes the algorithm passed in, so each call needs a fresh instance, as
            // Verify does with SHA512.Create().
            using (algo)
            using (var fs = File.OpenRead(file))
            {
                // The result is uppercase hex with no separators; a 64-byte SHA-512 digest gives
                // 128 characters.
                return BitConverter.ToString(algo.ComputeHash(fs)).Replace("-", string.Empty);
            }
        }

        public static bool Verify(Component c, string file, out string detail)
        {
            detail = string.Empty;
            if (!File.Exists(file)) { detail = "arquivo ausente"; return false; }
            var fi = new FileInfo(file);
            // Files under 4096 bytes are rejected before any hashing.
            if (fi.Length < 4096) { detail = "arquivo muito pequeno"; return false; }
            // A SHA-512 value takes precedence: when it is set, Sha256 is never consulted.
            if (!string.IsNullOrEmpty(c.Sha512))
            {
                var h = Hash(file, SHA512.Create());
                // detail shows only the first 16 hex characters, which are the first 8 bytes of
                // the digest.
                detail = "SHA-512 " + h.Substring(0, 16) + "…";
                // Case is ignored, so a hash stored in lowercase still matches the uppercase
                // output of Hash.
                return h.Equals(c.Sha512, StringComparison.OrdinalIgnoreCase);
            }
            if (!string.IsNullOrEmpty(c.Sha256))
            {
                var h = Hash(file, SHA256.Create());
                detail = "SHA-256 " + h.Substring(0, 16) + "…";
                return h.Equals(c.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            detail = "sem hash cadastrado; conferido apenas o tipo do arquivo";
            return LooksLikePackage(file);
        }

        /// <summary>Confere se o conteúdo tem a assinatura de um instalador (EXE, ZIP ou MSI).</summary>
        public static bool LooksLikePackage(string file)
        {
            var magic = new byte[8];
            // A single 8-byte Read; if fewer bytes arrive, the rest stay zero, and only the first
            // two or four bytes are examined.
            using (var fs = File.OpenRead(file)) fs.Read(magic, 0, magic.Length);
            if (magic[0] == 'M' && magic[1] == 'Z') return true;        // EXE
            if (magic[0] == 'P' && magic[1] == 'K') return true;        // ZIP / MSIX
            if (magic[0] == 0xD0 && magic[1] == 0xCF && magic[2] == 0x11 && magic[3] == 0xE0) return true; // MSI
            return false;
        }

        /// <summary>
        /// Aceita um instalador baixado MANUALMENTE pelo usuário. Confere o
        /// arquivo com a versão esperada antes de copiar para o cache.
        /// </summary>
        public bool ImportManual(Component c, string file)
        {
            string detail;
            if (!Verify(c, file, out detail))
            {
                Log("[" + c.Name + "] Arquivo escolhido não confere com a versão esperada (" + detail + ").");
                return false;
            }
            // The file is copied, not moved, so the chosen original stays in place and any earlier
            // cached copy is replaced.
            File.Copy(file, CachedPath(c), overwrite: true);
            Log("[" + c.Name + "] Arquivo importado e validado (" + detail + ").");
            return true;
        }

        /// <summary>
        /// Resolve o id do arquivo na página oficial do GPU-Z, procurando o
        /// campo "id" do formulário perto do nome do arquivo.
        /// </summary>
        public static string FindGpuZFileId(string html, string fileName)
        {
            int i = html.IndexOf(fileName, StringComparison.OrdinalIgnoreCase);
            // Searches a window of up to 6000 characters that starts 3000 before the file name.
            // With a 5000-character page and the name at 4000, the window starts at 1000 and holds
            // 4000 characters.
            string win = i >= 0 ? html.Substring(Math.Max(0, i - 3000), Math.Min(html.Length - Math.Max(0, i - 3000), 6000)) : html;
            var m = Regex.Match(win, @"<input[^>]*name=""id""[^>]*value=""(\d+)""");
            // The second pattern covers inputs where value comes before name.
            if (!m.Success) m = Regex.Match(win, @"<input[^>]*value=""(\d+)""[^>]*name=""id""");
            // When the file name is absent, the result is null even if a match was found in the
            // whole page.
            return m.Success && i >= 0 ? m.Groups[1].Value : null;
        }
    }
}

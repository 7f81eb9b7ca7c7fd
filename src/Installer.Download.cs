/*
 * Fetches a component's package into the cache directory without blocking the caller.
 * DownloadAsync reuses a cached file that still passes Verify. Otherwise it writes to a sibling
 * .part file, through DownloadGpuZAsync for URLs starting with techpowerup: or through
 * DownloadFileAsync for an allowed HTTPS URL. It moves that file to the final name only after
 * Verify accepts it. Every request carries the same UserAgent and cancellation token.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Download assíncrono — sem congelar a interface.
    /// </summary>
    public partial class Installer
    {
        public async Task<string> DownloadAsync(Component c, CancellationToken ct)
        {
            string final = CachedPath(c);
            string detail;
            // A cached file counts only if it still passes Verify, so a truncated or replaced file
            // falls through to a fresh download.
            if (File.Exists(final) && Verify(c, final, out detail))
            {
                Log("[" + c.Name + "] Usando arquivo já baixado e validado.");
                return final;
            }

            string scratch = final + ".part";
            // Clears a scratch file left by an earlier interrupted attempt before a new one is
            // written.
            if (File.Exists(scratch)) File.Delete(scratch);

            if (c.Url.StartsWith("techpowerup:"))
            {
                // Página oficial TechPowerUp: formulário de download.
                await DownloadGpuZAsync(c, scratch, ct);
            }
            else
            {
                if (!IsAllowedSource(c.Url))
                    throw new InvalidOperationException("Fonte não autorizada: " + c.Url);
                Log("[" + c.Name + "] Baixando de " + new Uri(c.Url).Host + "…");
                await DownloadFileAsync(c, c.Url, scratch, null, ct);
            }

            // The check runs while the file still has the .part name, so a failed check leaves
            // neither a bad cached file nor the scratch file behind.
            if (!Verify(c, scratch, out detail))
            {
                File.Delete(scratch);
                throw new InvalidOperationException(
                    "O arquivo recebido não passou na verificação (" + detail +
                    "). O fabricante pode ter trocado a versão. Baixe manualmente em " +
                    c.ManualPage + " e use 'Importar arquivo'.");
            }
            // File.Move refuses an existing destination, so a cached file that failed the first
            // check is deleted first.
            if (File.Exists(final)) File.Delete(final);
            File.Move(scratch, final);
            Log("[" + c.Name + "] Download validado (" + detail + ").");
            return final;
        }

        /// <summary>
        /// Um GET (ou POST de formulário) de arquivo com progresso real.
        /// </summary>
        private async Task DownloadFileAsync(Component c, string url, string file, string postBody, CancellationToken ct)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Accept = "*/*";
            req.UserAgent = UserAgent;

            // A non-null postBody turns the request into a url-encoded form POST, and the body is
            // written before the response is requested.
            if (postBody != null)
            {
                byte[] body = Encoding.ASCII.GetBytes(postBody);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = body.Length;
                using (var q = await req.GetRequestStreamAsync()) await q.WriteAsync(body, 0, body.Length, ct);
            }

            // Cancellation aborts the request, which makes the pending response or read fail and
            // ends the download.
            using (ct.Register(req.Abort))
            using (var http = (HttpWebResponse)await req.GetResponseAsync())
            {
                // ContentLength is -1 when the server sends no length, and then no progress is
                // reported.
                long total = http.ContentLength;
                using (var src = http.GetResponseStream())
                using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                {
                    var buffer = new byte[64 * 1024];
                    long received = 0;
                    int read;
                    int percent;
                    int lastPercent = -1;
                    while ((read = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, read, ct);
                        received += read;
                        if (total > 0)
                        {
                            // Integer percentage of bytes so far: 65536 of 200000 bytes gives
                            // 6553600 / 200000 = 32. Progress fires once per new value rather than
                            // once per 64 KB buffer.
                            percent = (int)(received * 100 / total);
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                Progress(c.Name, percent);
                            }
                        }
                    }
                }
            }
        }

        private async Task<string> GetStringAsync(string url, string postBody, CancellationToken ct)
        {
            // CancelAsync is hooked to the token so that a cancelled request ends its awaited
            // task.
            using (var client = new WebClient())
            using (ct.Register(client.CancelAsync))
            {
                client.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                client.Headers[HttpRequestHeader.Accept] = "text/html,application/xhtml+xml";
                // Without a body this is a plain GET; with one, the body is sent as POST content
                // and the reply is read as text.
                return postBody == null
                    ? await client.DownloadStringTaskAsync(url)
                    : await client.UploadStringTaskAsync(url, "POST", postBody);
            }
        }

        // --- GPU-Z (TechPowerUp) — página oficial + formulário de download ---
        private async Task DownloadGpuZAsync(Component c, string file, CancellationToken ct)
        {
            string page = c.ManualPage;
            Log("[" + c.Name + "] Consultando a página oficial da TechPowerUp…");

            // Makes three requests to ManualPage. The page is read to find the file id, the id is
            // posted to get a form that names a download server, and id plus server_id are posted
            // to receive the file.
            string html = await GetStringAsync(page, null, ct);
            string fileId = FindGpuZFileId(html, c.FileName);
            if (fileId == null)
                throw new InvalidOperationException("Versão " + c.FileName + " não encontrada na página oficial.");

            string form = await GetStringAsync(page, "id=" + fileId, ct);
            // Takes the first numeric server_id input in the form reply; any other format counts
            // as no server offered.
            var m = Regex.Match(form, @"name=""server_id""\s+value=""(\d+)""");
            if (!m.Success)
                throw new InvalidOperationException("A página oficial não ofereceu servidor de download.");

            await DownloadFileAsync(c, page, file, "id=" + fileId + "&server_id=" + m.Groups[1].Value, ct);
        }
    }
}

/*
 * Builds the session report as a standalone HTML page and a semicolon-separated sensor CSV from a
 * SessionResult, and writes both into a folder. BuildHtml assembles the page in a single
 * StringBuilder in a fixed order: header, verdict box, board table, test settings, stage table,
 * sensor chart and statistics, then the signature lines and footer. The font, logo and seal are
 * read through Assets.Base64 and embedded as data URIs, and each one is left out when it returns
 * null. Visible numbers and dates use the pt-BR culture, while file names and SVG coordinates use
 * the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace TorviTec.GpuLab
{
    public static class Report
    {
        /// <summary>
        /// Br is used wherever numbers or dates appear to the reader, so decimals come out with a
        /// comma. Inv is used for file names and SVG attributes, where a dot decimal and fixed
        /// digits are required.
        /// </summary>
        static readonly CultureInfo Br = new CultureInfo("pt-BR");
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Gives the uppercase verdict shown in the result box. The default branch covers
        /// Incompleto and any other value.
        /// </summary>
        public static string VerdictText(Verdict v)
        {
            switch (v)
            {
                case Verdict.Aprovado: return "APROVADA";
                case Verdict.AprovadoComRessalvas: return "APROVADA COM RESSALVAS";
                case Verdict.Reprovado: return "REPROVADA";
                default: return "TESTE INCOMPLETO";
            }
        }

        /// <summary>
        /// File name stem shared by the HTML and the CSV: start time as year-month-day, underscore,
        /// hour and minute, then "_" and the service-order part.
        /// </summary>
        public static string BaseName(SessionResult r)
        {
            // An empty service order yields the fixed "SEM-OS" tag. Otherwise Safe replaces
            // characters such as '/' or spaces, so order "12/3" becomes "OS-12-3" and the name
            // stays a single file name.
            string os = Safe(r.Config.ServiceOrder.Length > 0 ? "OS-" + r.Config.ServiceOrder : "SEM-OS");
            return r.Start.ToString("yyyy-MM-dd_HHmm", Inv) + "_" + os;
        }

        /// <summary>
        /// Creates the folder if needed, writes both files under the same stem, overwriting any
        /// earlier pair with that name, and returns only the HTML path. A failing write throws out
        /// of this method.
        /// </summary>
        public static string Save(SessionResult r, string directory)
        {
            Directory.CreateDirectory(directory);
            string baseName = BaseName(r);
            string htmlPath = Path.Combine(directory, baseName + ".html");
            // The HTML is written without a byte-order mark, because the page already declares
            // charset utf-8 in its head.
            File.WriteAllText(htmlPath, BuildHtml(r), new UTF8Encoding(false));
            // The CSV gets the "_sensores" suffix and is written with a UTF-8 byte-order mark,
            // unlike the HTML.
            File.WriteAllText(Path.Combine(directory, baseName + "_sensores.csv"), BuildCsv(r), new UTF8Encoding(true));
            return htmlPath;
        }

        public static string BuildCsv(SessionResult r)
        {
            // Columns are separated by ';' because N writes decimals with a comma, which would
            // clash with a comma separator. Rows end in CRLF, and the header order must match the
            // Append order below.
            var sb = new StringBuilder("hora;etapa;temperatura_c;hotspot_c;core_mhz;memoria_mhz;uso_pct;ventoinha_pct;ventoinha_rpm;consumo_w;consumo_pct\r\n");
            foreach (var s in r.Samples)
            {
                // Each row holds every sample, including cooldown readings, with the time of day
                // only. A missing sensor value becomes an empty field.
                sb.Append(s.Time.ToString("HH:mm:ss", Inv)).Append(';')
                  .Append(s.Stage).Append(';')
                  .Append(N(s.Temperature)).Append(';').Append(N(s.Hotspot)).Append(';')
                  .Append(N(s.CoreClock)).Append(';').Append(N(s.MemoryClock)).Append(';')
                  .Append(N(s.Usage)).Append(';').Append(N(s.FanPercent)).Append(';')
                  .Append(N(s.FanRpm)).Append(';').Append(N(s.Power)).Append(';')
                  .Append(N(s.PowerPercent)).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats with at most one decimal in pt-BR, so 72.46 becomes "72,5" and 60.0 becomes
        /// "60". Null becomes an empty string.
        /// </summary>
        static string N(double? v) { return v.HasValue ? v.Value.ToString("0.#", Br) : ""; }
        /// <summary>
        /// HTML-encodes text and treats null as empty, so every user-entered field passes through
        /// it before reaching the page.
        /// </summary>
        static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' and turns every other character into '-'. The length
        /// is unchanged and nothing is removed.
        /// </summary>
        static string Safe(string s)
        {
            return new string(s.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray());
        }

        /// <summary>
        /// Negative input is clamped to zero. At or above one hour it prints hours and minutes, so
        /// 3725 s gives "1h02min"; below an hour it prints minutes and seconds, so 95 s gives
        /// "1min35s". Leftover seconds are dropped in the hour form.
        /// </summary>
        public static string Duration(double seconds)
        {
            var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return ts.TotalHours >= 1
                ? string.Format("{0}h{1:00}min", (int)ts.TotalHours, ts.Minutes)
                : string.Format("{0}min{1:00}s", (int)ts.TotalMinutes, ts.Seconds);
        }

        /// <summary>
        /// Returns the complete HTML document as a string. It uses only the values in r, with no
        /// I/O beyond the embedded asset reads, so Save and any caller get the same page.
        /// </summary>
        public static string BuildHtml(SessionResult r)
        {
            var cfg = r.Config;
            var v = r.Verdict;
            var sb = new StringBuilder();
            sb.Append("<!doctype html><html lang='pt-br'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>");
            sb.Append("<title>Laudo de teste da placa de vídeo")
              .Append(cfg.ServiceOrder.Length > 0 ? " | OS " + H(cfg.ServiceOrder) : "")
              .Append("</title><style>");
            // Fonte embutida para o laudo abrir igual em qualquer PC.
            string font = Assets.Base64("Manrope.ttf");
            // The @font-face rule is emitted only when the font asset loads; otherwise the
            // font-family list in the body style falls back to system fonts.
            if (font != null) sb.Append("@font-face{font-family:Manrope;src:url(data:font/ttf;base64,").Append(font).Append(") format('truetype');font-weight:200 800}");
            sb.Append(@"
:root{--ink:#080C0F;--paper:#FFFFFF;--soft:#F3F6F2;--line:#DDE3E0;--muted:#5E6B71;--green:#D8FF3E;--green-ink:#4C6B00;--orange:#FF5B1F;--amber:#FFB321}
*{box-sizing:border-box}body{margin:0;background:var(--soft);color:var(--ink);font-family:Manrope,'Segoe UI',Arial,sans-serif;font-size:14px;line-height:1.45}
.page{max-width:900px;margin:24px auto;background:var(--paper);padding:40px 44px;border:1px solid var(--line)}
header{display:flex;justify-content:space-between;align-items:center;gap:24px;border-bottom:3px solid var(--ink);padding-bottom:18px}
header img{height:44px}header .doc{text-align:right;color:var(--muted);font-size:12px}header .doc b{display:block;color:var(--ink);font-size:16px}
h1{font-size:24px;margin:26px 0 4px}h2{font-size:12px;letter-spacing:.12em;text-transform:uppercase;color:var(--muted);margin:30px 0 10px}
.verdict{display:flex;align-items:center;gap:22px;margin:22px 0;padding:20px 24px;border-radius:10px;background:var(--ink);color:#F3F6F2}
.verdict .label{font-size:11px;letter-spacing:.14em;text-transform:uppercase;color:#8C999F}.verdict .value{font-size:26px;font-weight:800}
.verdict.ok .value{color:var(--green)}.verdict.warn .value{color:var(--amber)}.verdict.bad .value{color:var(--orange)}.verdict.inc .value{color:#F3F6F2}
.verdict img{width:96px;height:96px;margin-left:auto}
ul.find{margin:8px 0 0;padding-left:18px}ul.find li{margin:2px 0}
table{width:100%;border-collapse:collapse}td,th{padding:8px 10px;border-bottom:1px solid var(--line);text-align:left;vertical-align:top}
th{font-size:11px;letter-spacing:.06em;text-transform:uppercase;color:var(--muted);font-weight:600}
.kv td:first-child{width:32%;color:var(--muted)}.num{text-align:right;font-variant-numeric:tabular-nums}
.tag{display:inline-block;padding:2px 8px;border-radius:99px;font-size:12px;font-weight:700}
.t-ok{background:#ECFFB0;color:#2F4200}.t-bad{background:#FFE1D6;color:#9A2B00}.t-mid{background:#F1F3F2;color:#3B474D}
.chart{border:1px solid var(--line);border-radius:8px;padding:8px}.legend{font-size:12px;color:var(--muted);margin-top:6px}
.legend i{display:inline-block;width:12px;height:3px;margin:0 6px 3px 14px;vertical-align:middle}
.sign{display:flex;gap:40px;margin-top:46px}.sign div{flex:1;border-top:1px solid var(--ink);padding-top:6px;font-size:12px;color:var(--muted)}
footer{margin-top:30px;padding-top:12px;border-top:1px solid var(--line);font-size:11px;color:var(--muted)}
@media print{body{background:#fff}.page{margin:0;border:0;padding:0}tr,.chart{break-inside:avoid}.verdict{-webkit-print-color-adjust:exact;print-color-adjust:exact}}
</style></head><body><div class='page'>");

            // Cabeçalho
            string logo = Assets.Base64("logo-preto.png");
            // Without the logo asset, a bold text name stands in its place so the header layout
            // still has a left item.
            sb.Append("<header>").Append(logo != null ? "<img alt='TorviTec' src='data:image/png;base64," + logo + "'>" : "<b>TORVITEC</b>");
            sb.Append("<div class='doc'><b>Laudo de teste de placa de vídeo</b>")
              .Append(cfg.ServiceOrder.Length > 0 ? "OS " + H(cfg.ServiceOrder) + " · " : "")
              .Append(r.Start.ToString("dd/MM/yyyy HH:mm", Br)).Append("</div></header>");

            // The model name is shown only when Gpu.IsKnown is true; otherwise a generic heading
            // is used.
            sb.Append("<h1>").Append(H(cfg.Gpu.IsKnown ? cfg.Gpu.Name : "Placa de vídeo")).Append("</h1>");
            if (cfg.Client.Length > 0) sb.Append("<div style='color:var(--muted)'>Cliente: ").Append(H(cfg.Client)).Append("</div>");

            // Veredito
            string cls = v == Verdict.Aprovado ? "ok" : v == Verdict.AprovadoComRessalvas ? "warn" : v == Verdict.Reprovado ? "bad" : "inc";
            // The seal image appears only for Aprovado and only when the asset loads; the pattern
            // match also rejects a null return. For every other verdict the badge is empty.
            string badge = v == Verdict.Aprovado
                ? (Assets.Base64("selo.png") is string seal ? "<img alt='Reparado e testado' src='data:image/png;base64," + seal + "'>" : "")
                : "";
            sb.Append("<div class='verdict ").Append(cls).Append("'><div><div class='label'>Resultado</div><div class='value'>")
              .Append(VerdictText(v)).Append("</div>");
            // Findings is rebuilt on every read, so it is fetched once here. When it is empty, the
            // box shows the fixed "all tests passed" sentence instead of a list.
            var findings = r.Findings;
            if (findings.Count > 0)
            {
                sb.Append("<ul class='find'>");
                foreach (var f in findings) sb.Append("<li>").Append(H(f)).Append("</li>");
                sb.Append("</ul>");
            }
            else
                sb.Append("<div style='margin-top:6px;color:#C9D2CF'>Todos os testes foram concluídos sem falhas e com temperaturas dentro do esperado.</div>");
            sb.Append("</div>").Append(badge).Append("</div>");

            // Placa
            sb.Append("<h2>Placa</h2><table class='kv'>");
            // Row drops any field whose value is null or blank, so the board table only lists the
            // data that was actually filled in.
            Row(sb, "Modelo", cfg.Gpu.Name);
            Row(sb, "Chip", cfg.Gpu.Chip);
            Row(sb, "Memória", cfg.Gpu.Memory);
            Row(sb, "Fabricante da placa", cfg.Gpu.SubVendor);
            Row(sb, "BIOS", cfg.Gpu.Bios);
            Row(sb, "Driver", cfg.Gpu.Driver);
            Row(sb, "Barramento", cfg.Gpu.Bus);
            sb.Append("</table>");

            // Como foi o teste
            sb.Append("<h2>Como foi testada</h2><table class='kv'>");
            // Only the start carries a date, so a session that crosses midnight shows an end time
            // without its day. The total in brackets comes from End minus Start.
            Row(sb, "Início e fim", r.Start.ToString("dd/MM/yyyy HH:mm:ss", Br) + " até " + r.End.ToString("HH:mm:ss", Br)
                                   + " (" + Duration((r.End - r.Start).TotalSeconds) + ")");
            Row(sb, "Ciclos", cfg.Cycles.ToString(Inv));
            // Any LoadLevel other than Pesado is labelled as light load.
            Row(sb, "Carga", cfg.Load == LoadLevel.Pesado ? "Pesada (qualidade máxima)" : "Leve (qualidade baixa)");
            Row(sb, "Resfriamento entre testes", cfg.CooldownSeconds + " s");
            Row(sb, "Limites de temperatura", "aviso a partir de " + cfg.TempWarn + " °C, interrupção em " + cfg.TempLimit + " °C");
            Row(sb, "Técnico", cfg.Technician);
            Row(sb, "Observações", cfg.Notes);
            sb.Append("</table>");

            // Etapas
            sb.Append("<h2>Etapas</h2><table><tr><th>Ciclo</th><th>Teste</th><th class='num'>Tempo</th><th class='num'>Temp. max.</th><th>Resultado</th></tr>");
            // One row per stage result, in list order, with actual over planned time and the
            // stage's peak temperature, or "--" when none was read.
            foreach (var st in r.Stages)
            {
                // Concluido gets the green tag, IsFailure statuses get the red one, and skipped,
                // interrupted or missing stages get the neutral one.
                string tag = "<span class='tag " + (st.Status == StageStatus.Concluido ? "t-ok" : st.IsFailure ? "t-bad" : "t-mid") + "'>"
                           + H(st.StatusText) + "</span>";
                // Math.Round uses round-half-to-even here, so a peak of 84.5 shows as 84 °C.
                sb.Append("<tr><td>").Append(st.Cycle).Append("</td><td>").Append(H(st.Name)).Append("</td>")
                  .Append("<td class='num'>").Append(Duration(st.ActualSeconds)).Append(" / ").Append(Duration(st.PlannedSeconds)).Append("</td>")
                  .Append("<td class='num'>").Append(st.MaxTemp.HasValue ? Math.Round(st.MaxTemp.Value) + " °C" : "--").Append("</td>")
                  .Append("<td>").Append(tag).Append(st.Detail.Length > 0 ? "<div style='font-size:12px;color:var(--muted)'>" + H(st.Detail) + "</div>" : "").Append("</td></tr>");
            }
            sb.Append("</table>");

            // Sensores
            var samples = r.Samples.Where(s => s.Stage != "Resfriamento").ToList();
            // The local samples list excludes cooldown readings, so the empty check, the
            // statistics and the reading count describe load periods only.
            sb.Append("<h2>Sensores durante a carga</h2>");
            if (samples.Count == 0)
                sb.Append("<p style='color:var(--muted)'>Não houve leitura de sensores. Para o próximo teste, deixe o MSI Afterburner aberto.</p>");
            else
            {
                // The chart receives the unfiltered r.Samples so it can shade cooldown spans; its
                // result is empty when there are fewer than two samples.
                sb.Append("<div class='chart'>").Append(Chart(r.Samples))
                  .Append("<div class='legend'><i style='background:#FF5B1F'></i>Temperatura (°C)<i style='background:#7A9B00'></i>Uso da GPU (%)<i style='background:#8C999F'></i>Resfriamento</div></div>");
                sb.Append("<table style='margin-top:12px'><tr><th>Sensor</th><th class='num'>Mínimo</th><th class='num'>Média</th><th class='num'>Máximo</th></tr>");
                // Each sensor gets its own statistics over the load samples; Stat skips a sensor
                // that never reported a value.
                Stat(sb, MetricStats.From("Temperatura", " °C", samples.Select(s => s.Temperature)));
                Stat(sb, MetricStats.From("Hotspot", " °C", samples.Select(s => s.Hotspot)));
                Stat(sb, MetricStats.From("Clock do núcleo", " MHz", samples.Select(s => s.CoreClock)));
                Stat(sb, MetricStats.From("Clock da memória", " MHz", samples.Select(s => s.MemoryClock)));
                Stat(sb, MetricStats.From("Uso da GPU", " %", samples.Select(s => s.Usage)));
                Stat(sb, MetricStats.From("Ventoinha", " %", samples.Select(s => s.FanPercent)));
                Stat(sb, MetricStats.From("Ventoinha", " RPM", samples.Select(s => s.FanRpm)));
                Stat(sb, MetricStats.From("Consumo", " W", samples.Select(s => s.Power)));
                Stat(sb, MetricStats.From("Limite de consumo", " %", samples.Select(s => s.PowerPercent)));
                sb.Append("</table><div class='legend'>").Append(samples.Count).Append(" leituras, uma por segundo, lidas do MSI Afterburner.</div>");
            }

            // Signature lines for the technician and the client; the technician's name is appended
            // only when one was entered.
            sb.Append("<div class='sign'><div>Técnico responsável").Append(cfg.Technician.Length > 0 ? ": " + H(cfg.Technician) : "").Append("</div><div>Cliente</div></div>");
            sb.Append("<footer>Laudo gerado pelo ").Append(AppInfo.Name).Append(" ").Append(AppInfo.Version)
              .Append(". Os testes usam programas de terceiros (UNIGINE, Geeks3D, Tellusim, TechPowerUp, MSI), cada um sob sua própria licença. ")
              .Append("Este laudo registra o comportamento da placa nas condições acima e não substitui a garantia do fabricante.</footer>");
            sb.Append("</div></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes a key/value table row with both sides HTML-encoded, or nothing when the value is
        /// null or whitespace.
        /// </summary>
        static void Row(StringBuilder sb, string k, string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return;
            sb.Append("<tr><td>").Append(H(k)).Append("</td><td>").Append(H(v)).Append("</td></tr>");
        }

        /// <summary>
        /// Min, average and max are rounded to whole numbers and the max is bold. The unit is
        /// trimmed because labels such as " °C" carry a leading space.
        /// </summary>
        static void Stat(StringBuilder sb, MetricStats m)
        {
            if (m.Count == 0) return;
            sb.Append("<tr><td>").Append(H(m.Label)).Append(" (").Append(H(m.Unit.Trim())).Append(")</td>")
              .Append("<td class='num'>").Append(Math.Round(m.Min).ToString(Br)).Append("</td>")
              .Append("<td class='num'>").Append(Math.Round(m.Avg).ToString(Br)).Append("</td>")
              .Append("<td class='num'><b>").Append(Math.Round(m.Max).ToString(Br)).Append("</b></td></tr>");
        }

        // SVG com a temperatura ao longo do teste, em <svg> puro para imprimir bem.
        static string Chart(List<TelemetrySample> samples)
        {
            // Fewer than two points return an empty string. This guard also keeps X from dividing
            // by zero through n - 1.
            int n = samples.Count;
            if (n < 2) return "";
            // The vertical scale is the highest temperature rounded up to a multiple of 10, with a
            // floor of 100. A peak of 104.2 gives 110, a peak of 87 gives 100, and no readings
            // give 100.
            double maxTemp = Math.Max(100, Math.Ceiling(samples.Where(s => s.Temperature.HasValue).Select(s => s.Temperature.Value).DefaultIfEmpty(0).Max() / 10) * 10);
            // Inside this method H is the SVG height constant, which hides the HTML-encode helper
            // of the same name.
            const double W = 800, H = 220, x0 = 36, x1 = 790, y0 = 10, y1 = 196;
            // Samples are spaced evenly by index, not by timestamp: index 0 maps to 36 and index
            // n-1 maps to 790.
            Func<int, double> X = i => x0 + (x1 - x0) * i / (n - 1);
            // Maps 0 to the plot bottom (196) and maxTemp to the top (10). Usage percent shares
            // this axis, so 100% lines up with the 100 grid mark.
            Func<double, double> Y = v => y0 + (y1 - y0) * (1 - v / maxTemp);

            var sb = new StringBuilder();
            // The viewBox is 800 by 220 and the width follows the container, so the drawing scales
            // while keeping its proportions.
            sb.AppendFormat(Inv, "<svg viewBox='0 0 {0} {1}' width='100%' role='img' aria-label='Temperatura e uso ao longo do teste'>", (int)W, (int)H);
            // Fundo marcando as etapas de resfriamento
            for (int i = 0; i < n; i++)
            {
                // Each run of consecutive cooldown samples becomes one shaded rectangle, from the
                // first sample of the run to the last. Setting i = j then skips past the run.
                if (samples[i].Stage != "Resfriamento") continue;
                int j = i; while (j + 1 < n && samples[j + 1].Stage == "Resfriamento") j++;
                // The width is at least 1 so that a run of a single sample, whose start and end x
                // are equal, still shows.
                sb.AppendFormat(Inv, "<rect x='{0:0.#}' y='{1}' width='{2:0.#}' height='{3}' fill='#F1F3F2'/>", X(i), y0, Math.Max(1, X(j) - X(i)), y1 - y0);
                i = j;
            }
            // Linhas de grade
            for (int t = 0; t <= maxTemp; t += 20)
                sb.AppendFormat(Inv, "<line x1='{0}' x2='{1}' y1='{2:0.#}' y2='{2:0.#}' stroke='#E4E9E6'/><text x='{3}' y='{4:0.#}' font-size='10' fill='#5E6B71' text-anchor='end'>{5}</text>",
                    x0, x1, Y(t), x0 - 6, Y(t) + 3, t);
            // Uso e temperatura
            sb.Append(Line(samples, s => s.Usage, X, Y, "#7A9B00", 1.4));
            // The temperature line is drawn after usage so it sits on top where they cross.
            sb.Append(Line(samples, s => s.Temperature, X, Y, "#FF5B1F", 2.2));
            // The right-hand axis label is the elapsed time between the first and last sample,
            // rounded to whole minutes.
            double mins = (samples[n - 1].Time - samples[0].Time).TotalMinutes;
            // The labels sit at y 214, below the plot bottom of 196 and inside the 220-high view.
            sb.AppendFormat(Inv, "<text x='{0}' y='{1}' font-size='10' fill='#5E6B71'>0 min</text><text x='{2}' y='{1}' font-size='10' fill='#5E6B71' text-anchor='end'>{3:0} min</text>",
                x0, 214, x1, mins);
            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds one polyline from the points that have a value, with the x position taken from
        /// each sample's index in the full list.
        /// </summary>
        static string Line(List<TelemetrySample> s, Func<TelemetrySample, double?> f, Func<int, double> X, Func<double, double> Y, string color, double width)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Count; i++)
            {
                var v = f(s[i]);
                // Missing readings are skipped, so the polyline joins the neighbouring points with
                // a straight segment across the gap.
                if (!v.HasValue) continue;
                sb.AppendFormat(Inv, "{0:0.#},{1:0.#} ", X(i), Y(v.Value));
            }
            // A metric with no values at all yields no element instead of an empty polyline.
            if (sb.Length == 0) return "";
            // The stroke width uses the invariant culture so that 1.4 is not written as "1,4",
            // which SVG would not read as a decimal.
            return "<polyline fill='none' stroke='" + color + "' stroke-width='" + width.ToString(Inv) + "' stroke-linejoin='round' points='" + sb + "'/>";
        }
    }
}

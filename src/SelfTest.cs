/*
 * Runs a fixed sequence of checks over the catalog, download verification, path detection, dump
 * parsing, shared-memory parsing, benchmark arguments, exit-code text, the runner and the report.
 * Each check prints one OK or FALHA line under a section heading. Run returns 0 when none failed
 * and 1 otherwise. Output and the failure count live in static fields set at the start of Run, so
 * Section and Check work only inside Run, and two runs must not overlap. Runner checks start real
 * child processes that sleep and exit with a chosen code, and drive them with a fake sensor
 * source, Skip and cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Verificações internas do motor. Não exigem
    /// placa de vídeo, benchmark instalado, internet nem privilégio
    /// de administrador: exercitam catálogo, Afterburner em memória
    /// compartilhada, parser do GPU-Z, executor com processos falsos
    /// e gráfico do laudo.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Reset by Run, and incremented by Check for every failed condition.
        /// </summary>
        static int failures;
        static TextWriter output;

        public static int Run(TextWriter outw)
        {
            output = outw;
            failures = 0;

            Section("Catálogo e fontes de download");
            var catalog = Catalog.Create();
            // The count is hard-coded, so adding or removing a catalog component means changing
            // this check.
            Check(catalog.Count == 7, "7 componentes no catálogo");
            // URLs with the special scheme prefix are exempt from the source check.
            Check(catalog.All(c => c.Url.StartsWith("techpowerup:") || Installer.IsAllowedSource(c.Url)),
                "todas as URLs são HTTPS de sites oficiais");
            Check(catalog.All(c => !string.IsNullOrEmpty(c.Sha256) || !string.IsNullOrEmpty(c.Sha512)),
                "todos os downloads tem hash fixo");
            Check(!Installer.IsAllowedSource("https://eviltechpowerup.com/GPU-Z.exe"), "rejeita dominio parecido (eviltechpowerup.com)");
            Check(!Installer.IsAllowedSource("http://ftp.nluug.nl/pub/x.zip"), "rejeita HTTP sem criptografia");
            Check(Installer.IsAllowedSource("https://assets.unigine.com/d/x.exe"), "aceita subdominio oficial");
            // The two tool ids are excluded. Every other id must resolve through Benchmarks.Get.
            Check(catalog.Select(c => c.Id).Where(id => id != "gpuz" && id != "afterburner").All(id => Benchmarks.Get(id) != null),
                "todo benchmark do catálogo tem parâmetros");

            Section("Override de catálogo (componentes.ini)");
            // A GUID in the name keeps concurrent runs from sharing the temporary file.
            string ini = Path.Combine(Path.GetTempPath(), "dh_test_" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(ini, "furmark.url=https://www.geeks3d.com/dl/get/999\nfurmark.sha256=ABC\n");
            var overridden = Catalog.Create();
            Catalog.ApplyOverrides(overridden, ini);
            var fm = overridden.First(c => c.Id == "furmark");
            // Both the URL and the hash must be replaced from the override file.
            Check(fm.Url.EndsWith("/999") && fm.Sha256 == "ABC", "componentes.ini troca link e hash sem recompilar");
            File.Delete(ini);

            Section("Verificação de arquivo baixado");
            string html = Path.GetTempFileName();
            // The HTML page is over 5000 characters, so it is rejected for its content, not its
            // size.
            File.WriteAllText(html, "<html>" + new string('x', 5000) + "</html>");
            Check(!Installer.Verify(catalog[0], html, out _), "página HTML nunca passa como instalador");
            var noHash = new Component { Id = "x", Name = "x" };
            Check(!Installer.Verify(noHash, html, out _), "sem hash: HTML rejeitado pelo tipo");
            string exe = Path.GetTempFileName();
            // 8192 bytes beginning with the "MZ" executable marker.
            var big = new byte[8192]; big[0] = 0x4D; big[1] = 0x5A;
            File.WriteAllBytes(exe, big);
            // A component without a hash is accepted on file type alone.
            Check(Installer.Verify(noHash, exe, out _), "sem hash: executavel MZ aceito pelo tipo");
            // The same file fails for a component with a fixed hash, because the hash differs.
            Check(!Installer.Verify(catalog.First(c => c.Id == "valley"), exe, out _), "hash diferente e rejeitado");
            File.Delete(html);
            File.Delete(exe);

            Section("Página da TechPowerUp (GPU-Z)");
            // Two versions each precede a form with a hidden id. The lookup must return the id
            // after the requested name (4242), not the first one on the page (111).
            string page = "<div>GPU-Z.2.70.0.exe<form><input type=\"hidden\" name=\"id\" value=\"111\"></form></div>" +
                new string(' ', 4000) + "<div><b>GPU-Z.2.71.0.exe</b><form method=post><input type=\"hidden\" name=\"id\" value=\"4242\"><button>Download</button></form></div>";
            Check(Installer.FindGpuZFileId(page, "GPU-Z.2.71.0.exe") == "4242", "encontra o id da versão certa");
            Check(Installer.FindGpuZFileId(page, "GPU-Z.9.99.0.exe") == null, "versão ausente não chuta outro id");

            Section("Detecção de caminhos");
            // Quotes and the trailing ",0" icon index are expected to be stripped, leaving the
            // directory.
            Check(ComponentLocator.IconDirectory("\"D:\\Tools\\MSI Afterburner\\MSIAfterburner.exe\",0") == "D:\\Tools\\MSI Afterburner", "DisplayIcon com aspas");
            Check(ComponentLocator.IconDirectory("D:\\Tools\\GPU-Z.exe,0") == "D:\\Tools", "DisplayIcon sem aspas");
            Check(ComponentLocator.IconDirectory("") == null, "DisplayIcon vazio");
            string root = Path.Combine(Path.GetTempPath(), "dh_loc_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            File.WriteAllText(Path.Combine(root, "bin", "heaven.exe"), "x");
            Check(ComponentLocator.FirstExisting(root, new[] { Path.Combine("bin", "heaven.exe") }) != null, "acha bin\\heaven.exe na pasta de instalação");
            // The relative "bin" path must be found even when the given folder is already the bin
            // folder.
            Check(ComponentLocator.FirstExisting(Path.Combine(root, "bin"), new[] { Path.Combine("bin", "heaven.exe") }) != null, "acha mesmo quando o registro aponta para a pasta bin");
            Check(ComponentLocator.FirstExisting(Path.Combine(root, "não-existe"), new[] { "x.exe" }) == null, "pasta inexistente retorna nulo");
            Directory.Delete(root, true);
            var furmark = Catalog.Create().First(c => c.Id == "furmark");
            // No executable name may contain "GUI", in any case.
            Check(!furmark.Executables.Any(e => e.IndexOf("GUI", StringComparison.OrdinalIgnoreCase) >= 0),
                "FurMark usa o renderizador furmark.exe, não a interface");

            Section("GPU-Z -dump");
            string dump = "<?xml version=\"1.0\"?><gpuz_dump>" +
                          "<card><cardname>NVIDIA GeForce RTX 3060</cardname><gpuname>GA106</gpuname>" +
                          "<memsize>12288</memsize><memtype>GDDR6 (Micron)</memtype>" +
                          "<biosversion>94.06.2F.00.9A</biosversion><driverversion>32.0.15.6094</driverversion>" +
                          "<subvendor>ASUS</subvendor><numshadersunified>3584</numshadersunified></card></gpuz_dump>";
            var gpus = GpuInfo.ParseGpuZDump(dump);
            Check(gpus.Count == 1 && gpus[0].Name == "NVIDIA GeForce RTX 3060", "nome da placa");
            // Size and type are expected to be joined as "<size> MB <type>".
            Check(gpus.Count > 0 && gpus[0].Memory == "12288 MB GDDR6 (Micron)", "memória com tamanho e tipo");
            Check(gpus.Count > 0 && gpus[0].Bios == "94.06.2F.00.9A" && gpus[0].Driver == "32.0.15.6094" && gpus[0].Shaders == "3584", "BIOS, driver e shaders");
            // Upper-case tag names must parse like lower-case ones.
            var two = GpuInfo.ParseGpuZDump("<gpuz_dump><card><CardName>A</CardName></card><card><CardName>B</CardName></card></gpuz_dump>");
            Check(two.Count == 2 && two[1].Name == "B", "duas placas e tags com maiusculas");

            Section("MSI Afterburner (memória compartilhada)");
            // Two GPU temperatures with indexes 0 and 1, two Power entries told apart by units,
            // and a CPU entry that passes the GPU filter.
            byte[] synth = AfterburnerReader.BuildSynthetic(
                T("GPU temperature", "°C", 67, 0), T("GPU temperature", "°C", 45, 1),
                T("Core clock", "MHz", 1875, 0), T("Memory clock", "MHz", 7000, 0),
                T("GPU usage", "%", 99, 0), T("Fan speed", "%", 62, 0),
                T("Fan tachometer", "RPM", 2100, 0), T("Power", "W", 218, 0),
                T("Power", "%", 101, 0), T("CPU temperature", "°C", 55, 0));
            var s = AfterburnerReader.Parse(synth, 0);
            Check(s != null && s.Temperature == 67, "temperatura da GPU 1 (ignora GPU 2)");
            Check(s != null && s.CoreClock == 1875 && s.MemoryClock == 7000 && s.Usage == 99, "clocks e uso");
            Check(s != null && s.FanPercent == 62 && s.FanRpm == 2100, "ventoinha % e RPM");
            Check(s != null && s.Power == 218 && s.PowerPercent == 101, "consumo em W e em % separados");
            var gpu1 = AfterburnerReader.Parse(synth, 1);
            // With index 1, every index-0 GPU entry is filtered out, so the temperature is 45.
            Check(gpu1 != null && gpu1.Temperature == 45, "seleciona a segunda GPU");
            var closed = (byte[])synth.Clone();
            // Overwriting the first four bytes breaks the signature, so Walk fails and Parse
            // returns null.
            closed[0] = 0xAD; closed[1] = 0xDE; closed[2] = closed[3] = 0;
            Check(AfterburnerReader.Parse(closed, 0) == null, "Afterburner fechado (assinatura 0xDEAD) retorna nulo");
            // Ten bytes are below Walk's 32-byte minimum.
            Check(AfterburnerReader.Parse(new byte[10], 0) == null, "bloco curto retorna nulo");

            Section("Parâmetros dos benchmarks");
            // Resolução e modo: nunca em tela cheia.
            foreach (var spec in Benchmarks.All)
            {
                // Every spec is asked for 1416×992, heavy load and 600 seconds, numbers unlikely
                // to show up in the arguments by chance.
                string args = spec.Arguments(1416, 992, LoadLevel.Pesado, 600);
                Check(args.Contains("1416") && args.Contains("992"), spec.Name + ": usa a resolução pedida");
                Check(!args.Contains("fullscreen 1") && !args.Contains("--fullscreen"), spec.Name + ": em janela");
            }
            // FurMark: teste por tempo com folga de segurança acima da duração.
            Check(Benchmarks.Get("furmark").Arguments(800, 600, LoadLevel.Leve, 300).Contains("--max-time 360"), "FurMark: tempo máximo com folga de seguranca");
            Check(Benchmarks.Get("furmark").Arguments(800, 600, LoadLevel.Leve, 300).Contains("furmark-vk"), "FurMark: Vulkan");
            Check(!Benchmarks.Get("furmark").Arguments(800, 600, LoadLevel.Pesado, 300).Contains("vram"), "FurMark: sem teste de VRAM exclusivo de OpenGL");
            Check(Benchmarks.Get("heaven").Arguments(800, 600, LoadLevel.Pesado, 300).Contains("QUALITY_ULTRA"), "Heaven pesado = ULTRA");
            Check(Benchmarks.Get("heaven").Arguments(800, 600, LoadLevel.Leve, 300).Contains("QUALITY_LOW"), "Heaven leve = LOW");
            Check(Benchmarks.Get("superposition").NeedsLicense, "Superposition exige licença");

            Section("Códigos de saída");
            Check(Runner.ExitText(unchecked((int)0xC0000005)).Contains("violação de acesso"), "0xC0000005 explicado");
            Check(Runner.ExitText(null) == "desconhecido", "código ausente");
            // A plain code is expected as decimal followed by eight hex digits in parentheses.
            Check(Runner.ExitText(7).StartsWith("7 (0x00000007)"), "código comum");

            Section("Executor (processos de teste)");
            // Executável que fecha sozinho no meio do teste = falha.
            RunnerScenario("processo que fecha antes do tempo = falha", 1, 0, 6, null, StageStatus.FechouAntes, Verdict.Reprovado);
            // The process sleeps 30 s against a planned 3 s, so the runner is expected to end it
            // at the planned time and report success.
            RunnerScenario("processo que dura o tempo todo = concluído", 30, 0, 3, null, StageStatus.Concluido, Verdict.Aprovado);
            // A constant 99 is above FixtureConfig's limit of 95.
            RunnerScenario("temperatura acima do limite = para e reprova", 30, 0, 10, 99, StageStatus.Temperatura, Verdict.Reprovado);
            // 88 lies between the warning of 85 and the limit of 95, so the stage completes but
            // the verdict has reservations.
            RunnerScenario("temperatura de aviso = aprovado com ressalvas", 30, 0, 3, 88, StageStatus.Concluido, Verdict.AprovadoComRessalvas);
            RunnerSkipAndCancel();
            RunnerMissingExe();

            Section("Laudo");
            var session = SampleData.Session();
            var html2 = Report.BuildHtml(session);
            Check(html2.Contains("APROVADA") && html2.Contains("RTX 3070"), "laudo com resultado e placa");
            Check(html2.Contains("<svg") && html2.Contains("polyline"), "gráfico de temperatura");
            Check(html2.Contains("data:image/png;base64,"), "logo embutido (laudo abre sem internet)");
            Check(!html2.Contains("http://") && !html2.Contains("https://"), "laudo não carrega nada da internet");
            var csv = Report.BuildCsv(session);
            // The sample session must yield more than 100 lines.
            Check(csv.Split('\n').Length > 100, "CSV com as leituras");
            session.Config.ServiceOrder = "12/34 <b>";
            // "/", the space, "<" and ">" each become "-", so "12/34 <b>" ends the name as
            // "OS-12-34--b-".
            Check(Report.BaseName(session).EndsWith("OS-12-34--b-"), "nome de arquivo seguro a partir da OS");
            Check(Report.BuildHtml(session).Contains("12/34 &lt;b&gt;"), "texto digitado e escapado no HTML");

            output.WriteLine();
            output.WriteLine(failures == 0 ? "SELFTEST OK" : "SELFTEST FALHOU: " + failures + " verificação(oes)");
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Shorthand for one BuildSynthetic entry: name, units, value and GPU index.
        /// </summary>
        static Tuple<string, string, float, int> T(string n, string u, float v, int gpu)
        {
            return Tuple.Create(n, u, v, gpu);
        }

        /// <summary>
        /// Executável falso: "--fixture dura código" dorme e sai.
        /// O próprio motor serve de executável de teste.
        /// </summary>
        static StagePlan Fixture(int sleepSeconds, int exitCode, int planned)
        {
            // The Arguments lambdas ignore width, height, load and seconds, and only pass the
            // sleep and the exit code.
            var spec = new BenchmarkSpec { Id = "fixture", Name = "Fixture" };
            string exe;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // On this platform the running assembly itself is started with "--fixture
                // <seconds> <code>".
                exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                spec.Arguments = (w, h, l, s) => "--fixture " + sleepSeconds + " " + exitCode;
            }
            else
            {
                exe = "/bin/sh";
                spec.Arguments = (w, h, l, s) => "-c \"sleep " + sleepSeconds + "; exit " + exitCode + "\"";
            }
            // Seconds is the planned stage length the runner measures the process against.
            return new StagePlan { Spec = spec, Executable = exe, Seconds = planned };
        }

        static SessionConfig FixtureConfig(StagePlan plan)
        {
            // One cycle, no cooldown and no side panel keep each scenario short. The 85 and 95
            // thresholds are what the temperature scenarios rely on.
            var c = new SessionConfig { Cycles = 1, CooldownSeconds = 0, GpuZSidePanel = false, TempWarn = 85, TempLimit = 95 };
            c.Stages.Add(plan);
            return c;
        }

        static void RunnerScenario(string name, int sleep, int code, int planned, double? temp, StageStatus expected, Verdict verdict)
        {
            // Each call to the sensor source returns a fixed reading: the given temperature, or 60
            // (below the warning) when none is given.
            var runner = new Runner { ManageWindows = false };
            runner.SensorSource = () => temp.HasValue
                ? new TelemetrySample { Time = DateTime.Now, Temperature = temp }
                : new TelemetrySample { Time = DateTime.Now, Temperature = 60 };
            // .Result blocks until the whole run has finished.
            var r = runner.RunAsync(FixtureConfig(Fixture(sleep, code, planned)), CancellationToken.None).Result;
            var st = r.Stages.FirstOrDefault();
            // The message reports the actual status and verdict, so a failure shows what happened
            // instead.
            Check(st != null && st.Status == expected && r.Verdict == verdict, name + " → " + (st == null ? "sem etapa" : st.StatusText) + " / " + Report.VerdictText(r.Verdict));
        }

        static void RunnerSkipAndCancel()
        {
            // Pular
            var runner = new Runner { ManageWindows = false, SensorSource = () => null };
            var task = runner.RunAsync(FixtureConfig(Fixture(30, 0, 20)), CancellationToken.None);
            // The process would run 30 s against a planned 20 s. Skip after 2.5 s must end the
            // stage well under 10 s as Pulado.
            Thread.Sleep(2500);
            runner.Skip();
            var r = task.Result;
            Check(r.Stages[0].Status == StageStatus.Pulado && r.Stages[0].ActualSeconds < 10, "pular etapa e diferente de falha");
            // A finding must report that no sensor reading was taken.
            Check(r.Findings.Any(f => f.Contains("Sem leitura de sensores")), "laudo avisa quando não houve sensores");

            // Encerrar
            var source = new CancellationTokenSource();
            runner = new Runner { ManageWindows = false, SensorSource = () => null };
            task = runner.RunAsync(FixtureConfig(Fixture(30, 0, 20)), source.Token);
            Thread.Sleep(2500);
            // Cancelling the token mid-stage must still return a result, marked cancelled, with
            // the stage interrupted and the verdict incomplete.
            source.Cancel();
            r = task.Result;
            Check(r.Cancelled && r.Stages[0].Status == StageStatus.Interrompido && r.Verdict == Verdict.Incompleto,
                "encerrar gera laudo parcial (incompleto)");
        }

        static void RunnerMissingExe()
        {
            var runner = new Runner { ManageWindows = false, SensorSource = () => null };
            // A null Executable must yield NaoEncontrado and an incomplete verdict instead of a
            // hang or an exception.
            var plan = new StagePlan { Spec = Benchmarks.Get("heaven"), Executable = null, Seconds = 5 };
            var r = runner.RunAsync(FixtureConfig(plan), CancellationToken.None).Result;
            Check(r.Stages[0].Status == StageStatus.NaoEncontrado && r.Verdict == Verdict.Incompleto,
                "teste não instalado e ignorado sem travar");
        }

        static void Section(string name)
        {
            output.WriteLine();
            output.WriteLine("== " + name);
        }

        static void Check(bool ok, string what)
        {
            output.WriteLine((ok ? "  OK    " : "  FALHA ") + what);
            // Failures are counted but never thrown, so every later check still runs.
            if (!ok) failures++;
        }
    }
}

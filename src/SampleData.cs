/*
 * Builds a fixed demonstration session, with no GPU involved, so the interface and report can be
 * exercised. It runs two cycles of two 600 s stages, each followed by a 60 s cooldown, with
 * synthetic telemetry every 3 s. Temperature drifts toward a per-stage target under load and
 * toward 42 during cooldown, and clocks, fan and power are derived from it.
 */
using System;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Dados de demonstração para testar a interface e o relatório.
    /// Não consulta a GPU.
    /// </summary>
    public static class SampleData
    {
        public static SessionResult Session()
        {
            var start = new DateTime(2026, 10, 7, 14, 0, 0);
            var cfg = new SessionConfig
            {
                ServiceOrder = "1234",
                Client = "Cliente de exemplo",
                Technician = "Técnico de exemplo",
                Notes = "EXEMPLO: troca de pasta térmica e pads; teste pós-reparo.",
                Gpu = new GpuInfo
                {
                    Name = "NVIDIA GeForce RTX 3070 (exemplo)",
                    Chip = "GA104",
                    Memory = "8192 MB GDDR6 (Samsung)",
                    SubVendor = "Gigabyte",
                    Bios = "94.04.25.00.4F",
                    Driver = "32.0.15.6094",
                    Bus = "PCIe x16 4.0"
                },
                Cycles = 2, CooldownSeconds = 60, Load = LoadLevel.Pesado,
                TempWarn = 85, TempLimit = 95
            };
            // Stage specs are looked up by id. The same ids choose the temperature target and
            // power range below.
            cfg.Stages.Add(new StagePlan { Spec = Benchmarks.Get("furmark"), Seconds = 600 });
            cfg.Stages.Add(new StagePlan { Spec = Benchmarks.Get("heaven"), Seconds = 600 });

            var r = new SessionResult { Config = cfg, Start = start };
            var t = start;
            // A fixed seed, so each call produces the same sequence of noise.
            var rnd = new Random(7);
            double temp = 38;
            for (int c = 1; c <= 2; c++)
                foreach (var plan in cfg.Stages)
                {
                    var stageStart = t;
                    double target = plan.Spec.Id == "furmark" ? 76 : 71;
                    double max = 0;
                    // Steps of 3 s, so a 600 s stage yields 200 samples.
                    for (int s = 0; s < plan.Seconds; s += 3)
                    {
                        // Each step moves 2% of the way to the target, plus noise within ±0.3.
                        // Example: at 38 toward 76, the step is 0.76 ± 0.3.
                        temp += ((target - temp) * 0.02) + (rnd.NextDouble() - 0.5) * 0.6;
                        max = Math.Max(max, temp);
                        // Clock, fan and power follow temperature. Example: at 76 the core clock
                        // is 1890 − 36 × 1.5 = 1836, plus noise from −8 to 7.
                        r.Samples.Add(new TelemetrySample
                        {
                            Time = t, Stage = plan.Spec.Name,
                            Temperature = temp, Hotspot = temp + 11,
                            CoreClock = 1890 - (temp - 40) * 1.5 + rnd.Next(-8, 8),
                            MemoryClock = 7000, Usage = 97 + rnd.Next(0, 3),
                            FanPercent = 40 + (temp - 40) * 0.8,
                            FanRpm = 1500 + (temp - 40) * 25,
                            Power = plan.Spec.Id == "furmark" ? 218 + rnd.Next(-4, 4) : 196 + rnd.Next(-6, 6),
                            PowerPercent = 99
                        });
                        t = t.AddSeconds(3);
                    }
                    r.Stages.Add(new StageResult
                    {
                        Cycle = c, Name = plan.Spec.Name, PlannedSeconds = plan.Seconds,
                        ActualSeconds = plan.Seconds, Status = StageStatus.Concluido,
                        Start = stageStart, End = t, MaxTemp = max
                    });
                    // Resfriamento
                    for (int s = 0; s < cfg.CooldownSeconds; s += 3)
                    {
                        // Each 3 s cooldown sample closes 8% of the gap to 42. From 76, the first
                        // step gives 73.28.
                        temp += (42 - temp) * 0.08;
                        r.Samples.Add(new TelemetrySample
                        {
                            Time = t, Stage = "Resfriamento", Temperature = temp,
                            Usage = 2,
                            CoreClock = 210, MemoryClock = 405,
                            FanPercent = 35, Power = 22
                        });
                        t = t.AddSeconds(3);
                    }
                }
            // The end time follows the last cooldown, which here comes after every stage, so the
            // session spans 2 × 2 × 660 = 2640 s.
            r.End = t;
            return r;
        }
    }
}

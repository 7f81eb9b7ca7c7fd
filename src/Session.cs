/*
 * Holds the data of a card test session: the settings chosen before the run, one result per
 * executed stage, and the whole-session result with its sensor samples. SessionResult derives the
 * verdict and the list of findings from its stage statuses, the recorded temperatures and the
 * Cancelled flag. Both are computed on every read, so they reflect the current lists. Report reads
 * these types to build the HTML and CSV files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorviTec.GpuLab
{
    /// <summary>How a stage ended; StageResult.StatusText gives the words.</summary>
    public enum StageStatus { Concluido, FechouAntes, Erro, Pulado, Interrompido, Temperatura, NaoEncontrado }

    /// <summary>
    /// Ordered from best to worst outcome; Report maps each value to its label and style.
    /// </summary>
    public enum Verdict { Aprovado, AprovadoComRessalvas, Reprovado, Incompleto }

    // Configuração escolhida na tela inicial.
    public class StagePlan
    {
        public BenchmarkSpec Spec;
        public string Executable;
        /// <summary>
        /// Planned run time of the stage in seconds, summed by SessionConfig.TotalSeconds.
        /// </summary>
        public int Seconds;
    }

    public class SessionConfig
    {
        public string ServiceOrder = "";
        public string Client = "";
        public string Technician = "";
        public string Notes = "";
        public GpuInfo Gpu = new GpuInfo();
        /// <summary>The card's index among those GPU-Z lists; the session reads that GPU's sensors.</summary>
        public int GpuIndex;
        public int Width, Height;
        public Rectangle Area;
        public List<StagePlan> Stages = new List<StagePlan>();
        public int Cycles = 1;                          // repete a sequência inteira
        public int CooldownSeconds = 60;                // descanso entre testes
        public LoadLevel Load = LoadLevel.Pesado;
        public string GpuZPath;
        public bool GpuZSidePanel = true;
        /// <summary>
        /// Peak temperature, in °C, at or above which the verdict drops to AprovadoComRessalvas and
        /// a finding is added.
        /// </summary>
        public int TempWarn = 85;
        /// <summary>
        /// Here it is only printed in the report's settings table.
        /// </summary>
        public int TempLimit = 95;

        public int TotalSeconds
        {
            // A cooldown is counted after every stage, including the last one. For example, 3
            // stages of 300 s with a 60 s cooldown over 2 cycles gives 2 × (900 + 180) = 2160.
            get { return Cycles * (Stages.Sum(s => s.Seconds) + Stages.Count * CooldownSeconds); }
        }
    }

    // Resultado de uma etapa.
    public class StageResult
    {
        public int Cycle;
        public string Name;
        public string Executable;
        public string Arguments;
        public int PlannedSeconds;
        public double ActualSeconds;
        public StageStatus Status;
        public int? ExitCode;
        public DateTime Start, End;
        public double? MaxTemp;
        public string Detail = "";
        /// <summary>CPU fan speeds read once during a stage with CPU load; null when none.</summary>
        public double[] CpuFans;
        /// <summary>The stage's actual time in the laudo's format.</summary>
        public string Duration { get { return Report.Duration(ActualSeconds); } }
        /// <summary>
        /// The default branch covers NaoEncontrado and any unlisted status.
        /// </summary>
        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case StageStatus.Concluido: return "Concluído";
                    case StageStatus.FechouAntes: return "Fechou antes do tempo";
                    case StageStatus.Erro: return "Erro";
                    case StageStatus.Pulado: return "Pulado pelo técnico";
                    case StageStatus.Interrompido: return "Interrompido";
                    case StageStatus.Temperatura: return "Parado por temperatura";
                    default: return "Programa não encontrado";
                }
            }
        }
        /// <summary>
        /// Only early exit, error and temperature stop count as failures; skipped, interrupted and
        /// not-found stages do not.
        /// </summary>
        public bool IsFailure
        {
            get { return Status == StageStatus.FechouAntes || Status == StageStatus.Erro || Status == StageStatus.Temperatura; }
        }
    }

    public class SessionResult
    {
        public SessionConfig Config;
        public List<StageResult> Stages = new List<StageResult>();
        public List<TelemetrySample> Samples = new List<TelemetrySample>();
        public DateTime Start, End;
        public bool Cancelled;
        public string LogFile;

        /// <summary>
        /// The checks run in order. Any failure gives Reprovado, even if the session was cancelled.
        /// Then cancellation, no stages, or no concluded stage gives Incompleto.
        /// </summary>
        public Verdict Verdict
        {
            get
            {
                if (Stages.Any(s => s.IsFailure)) return Verdict.Reprovado;
                if (Cancelled || Stages.Count == 0 || Stages.All(s => s.Status != StageStatus.Concluido))
                    return Verdict.Incompleto;
                // All samples, including cooldown ones, count toward the peak. With no temperature
                // readings the peak is 0, so a missing sensor does not by itself lower the
                // verdict.
                double max = Samples.Where(s => s.Temperature.HasValue).Select(s => s.Temperature.Value).DefaultIfEmpty(0).Max();
                bool hot = max >= Config.TempWarn;
                // Any stage not concluded, such as one skipped or not found, also lowers an
                // otherwise clean run to AprovadoComRessalvas.
                bool skipped = Stages.Any(s => s.Status != StageStatus.Concluido);
                return hot || skipped ? Verdict.AprovadoComRessalvas : Verdict.Aprovado;
            }
        }

        /// <summary>
        /// Builds the findings in a fixed order: stage failures, the sensor or temperature notice,
        /// skipped stages, missing programs, then cancellation. The lack of sensor data is reported
        /// here even though Verdict ignores it.
        /// </summary>
        public List<string> Findings
        {
            get
            {
                var f = new List<string>();
                foreach (var s in Stages.Where(x => x.IsFailure))
                    f.Add(s.Name + " (ciclo " + s.Cycle + "): " + s.StatusText + (s.Detail.Length > 0 ? ". " + s.Detail : ""));
                var temps = Samples.Where(s => s.Temperature.HasValue).ToList();
                if (temps.Count == 0)
                    f.Add("Sem leitura de sensores. Confirme que o MSI Afterburner estava aberto.");
                else
                {
                    double max = temps.Max(s => s.Temperature.Value);
                    // The peak is rounded to a whole degree in the message; the threshold test
                    // uses the unrounded value.
                    if (max >= Config.TempWarn) f.Add("Temperatura máxima de " + Math.Round(max) + " °C (aviso a partir de " + Config.TempWarn + " °C). Revisar pasta térmica, pads e ventoinhas.");
                }
                if (Stages.Any(s => s.Status == StageStatus.Pulado)) f.Add("Uma ou mais etapas foram puladas pelo técnico.");
                if (Stages.Any(s => s.Status == StageStatus.NaoEncontrado)) f.Add("Um ou mais testes não estavam instalados e foram ignorados.");
                if (Cancelled) f.Add("Teste encerrado antes do fim programado.");
                return f;
            }
        }
    }
}

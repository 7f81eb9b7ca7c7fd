/*
 * Reads a named shared-memory block, checks its header and walks its fixed-size entries, turning
 * the readings of one GPU index into a TelemetrySample, or CPU fan readings into an array, while
 * MetricStats summarises a series of readings. ReadBlock copies the whole mapping into a byte
 * array, and Walk validates the header and passes each surviving entry's lower-cased name, units
 * and float value to a callback. Parse and CpuFanReader.Parse supply callbacks that fill their
 * results. Both Read methods return null on any exception, so a missing mapping looks the same to
 * callers as a broken block. BuildSynthetic writes the same layout for tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// A null field means no entry supplied that reading, and Live prints it as "--".
    /// </summary>
    public class TelemetrySample
    {
        public DateTime Time;
        public double? Temperature;
        public double? CoreClock;
        public double? MemoryClock;
        public double? Usage;
        public double? FanPercent;
        public double? FanRpm;
        /// <summary>
        /// Power holds "power" entries whose units lack "%", and PowerPercent holds the others.
        /// </summary>
        public double? Power;
        public double? PowerPercent;
        public double? Hotspot;
        public double? MemoryUsed;
        public string Stage = string.Empty;

        /// <summary>
        /// Uma linha fixa: os campos ficam sempre nas mesmas posições,
        /// sem a interface "dançar" enquanto os números mudam.
        /// </summary>
        public string Live()
        {
            // Watts are shown when present, otherwise the percentage with a "% TDP" suffix, so the
            // line keeps the same six fields either way.
            return string.Format(CultureInfo.InvariantCulture,
                "TEMP {0}   CORE {1}   MEM {2}   USO {3}   FAN {4}   CONSUMO {5}",
                F(Temperature, "°C"), F(CoreClock, " MHz"), F(MemoryClock, " MHz"),
                F(Usage, "%"), F(FanPercent, "%"), Power.HasValue ? F(Power, " W") : F(PowerPercent, "% TDP"));
        }

        public static string F(double? v, string unit)
        {
            // Math.Round rounds halves to even, so 1874.5 with " MHz" prints "1874 MHz" and 67.6
            // with "°C" prints "68°C".
            return v.HasValue ? Math.Round(v.Value).ToString(CultureInfo.InvariantCulture) + unit : "--";
        }
    }

    /// <summary>
    /// Lê a memória compartilhada do MSI Afterburner (MAHMSharedMemory).
    /// Sem Afterburner aberto não há leitura — nunca inventa valores.
    /// </summary>
    public static class AfterburnerReader
    {
        public const string MapName = "MAHMSharedMemory";
        const uint Signature = 0x4D41484D; // 'MAHM'
        const int MaxPath = 260;

        public static TelemetrySample Read(int gpuIndex = 0)
        {
            // This also returns null, through Parse, when Walk rejects the block.
            try { return Parse(ReadBlock(), gpuIndex); }
            catch (Exception) { return null; }
        }

        /// <summary>The whole shared-memory block; throws when Afterburner is not open.</summary>
        internal static byte[] ReadBlock()
        {
            // OpenExisting throws when no process has created the mapping, and callers turn that
            // into null.
            using (var mem = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read))
            using (var stream = mem.CreateViewStream(0, 0, MemoryMappedFileAccess.Read))
            {
                // A view size of 0 maps to the end of the mapping. The loop copes with short reads
                // and stops on a zero-length read, which leaves the rest of the buffer zeroed.
                var buffer = new byte[stream.Length];
                int read = 0;
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                return buffer;
            }
        }

        public static TelemetrySample Parse(byte[] mem, int gpuIndex)
        {
            // Time is the local clock when parsing happens, not a value taken from the block.
            var sample = new TelemetrySample { Time = DateTime.Now };
            // A valid block with no matching entries still gives a sample, with every reading
            // null.
            return Walk(mem, gpuIndex, (name, units, data) => Assign(sample, name, units, data)) ? sample : null;
        }

        /// <summary>
        /// Hands each entry that passes the GPU filter to each; false when the block is not a
        /// valid Afterburner block.
        /// </summary>
        internal static bool Walk(byte[] mem, int gpuIndex, Action<string, string, float> each)
        {
            // 32 bytes cover the signature and the header fields read at offsets 8, 12 and 16.
            if (mem == null || mem.Length < 32) return false;
            if (BitConverter.ToUInt32(mem, 0) != Signature) return false;

            int headerSize = BitConverter.ToInt32(mem, 8);
            int entrySize = BitConverter.ToInt32(mem, 16);
            int entries = BitConverter.ToInt32(mem, 12);
            // The minimum entry size leaves room for the two 260-byte strings and the float at
            // offset 0x514. The count is capped at 0x1000 (4096) entries.
            if (headerSize <= 0 || entrySize < 0x524 || entries < 0 || entries > 0x1000) return false;

            for (int i = 0; i < entries; i++)
            {
                // With a 40-byte header and 0x52C-byte (1324) entries, entry 2 starts at 40 + 2 ×
                // 1324 = 2688.
                int o = headerSize + i * entrySize;
                // A truncated last entry ends the walk, but the block still counts as valid.
                if (o + entrySize > mem.Length) break;

                // Names and units are lower-cased here, so Assign and CpuFanReader match them
                // regardless of case.
                string name = CString(mem, o, MaxPath).ToLowerInvariant();
                string units = CString(mem, o + MaxPath, MaxPath).ToLowerInvariant();
                int basic = o + 0x514;
                float data = BitConverter.ToSingle(mem, basic);
                // The index sits at entry offset 0x524 and needs four bytes, hence the 0x528
                // check. Shorter entries count as index 0.
                int fromGpu = entrySize >= 0x528 ? BitConverter.ToInt32(mem, basic + 16) : 0;

                // An entry is dropped only when its index is another value in 0..15 and its name
                // is a GPU metric. A "cpu temperature" entry with index 1 is kept for gpuIndex 0,
                // and so is any entry whose index is outside that range.
                if (fromGpu != gpuIndex && fromGpu >= 0 && fromGpu < 16 && IsGpuMetric(name)) continue;
                // NaN values and values at or above half of float.MaxValue are skipped.
                if (float.IsNaN(data) || data >= float.MaxValue / 2) continue;

                each(name, units, data);
            }
            return true;
        }

        static bool IsGpuMetric(string name)
        {
            return !name.StartsWith("cpu") && !name.StartsWith("ram") && !name.StartsWith("framerate");
        }

        static void Assign(TelemetrySample s, string name, string units, double v)
        {
            // Names must match exactly after lower-casing and trimming. The null checks make the
            // first entry for a field win.
            switch (name)
            {
                case "gpu temperature": if (s.Temperature == null) s.Temperature = v; break;
                case "gpu temperature 2":
                case "hotspot temperature":
                case "gpu hotspot temperature": if (s.Hotspot == null) s.Hotspot = v; break;
                case "core clock": if (s.CoreClock == null) s.CoreClock = v; break;
                case "memory clock": if (s.MemoryClock == null) s.MemoryClock = v; break;
                case "gpu usage": if (s.Usage == null) s.Usage = v; break;
                case "fan speed": if (s.FanPercent == null) s.FanPercent = v; break;
                case "fan tachometer": if (s.FanRpm == null) s.FanRpm = v; break;
                case "memory usage": if (s.MemoryUsed == null) s.MemoryUsed = v; break;
                case "power":
                    // A "power" entry whose units contain "%" shares PowerPercent with "power
                    // percent", so whichever of the two comes first is kept.
                    if (units.Contains("%")) { if (s.PowerPercent == null) s.PowerPercent = v; }
                    else if (s.Power == null) s.Power = v;
                    break;
                case "power percent": if (s.PowerPercent == null) s.PowerPercent = v; break;
            }
        }

        static string CString(byte[] mem, int off, int max)
        {
            // The scan stops at a NUL byte, after max bytes, or at the end of the array. The bytes
            // are decoded with the system default encoding and then trimmed.
            int len = off;
            while (len < off + max && len < mem.Length && mem[len] != 0) len++;
            return Encoding.Default.GetString(mem, off, len - off).Trim();
        }

        /// <summary>Amostra sintética para autoteste: nunca depende de Afterburner aberto.</summary>
        public static byte[] BuildSynthetic(params Tuple<string, string, float, int>[] entries)
        {
            // The header is 40 bytes: signature at 0, header size at 8, entry count at 12, entry
            // size at 16. Entries use the offsets Walk reads.
            const int entry = 0x52C;
            var buffer = new byte[40 + entry * entries.Length];
            BitConverter.GetBytes(Signature).CopyTo(buffer, 0);
            BitConverter.GetBytes(1 << 17).CopyTo(buffer, 4);
            BitConverter.GetBytes(40).CopyTo(buffer, 8);
            BitConverter.GetBytes(entries.Length).CopyTo(buffer, 12);
            BitConverter.GetBytes(entry).CopyTo(buffer, 16);
            for (int i = 0; i < entries.Length; i++)
            {
                int o = 40 + i * entry;
                // ASCII encoding turns non-ASCII characters into '?', so "°C" is stored as "?C".
                // Only the "%" test on units matters to Assign.
                Encoding.ASCII.GetBytes(entries[i].Item1).CopyTo(buffer, o);
                Encoding.ASCII.GetBytes(entries[i].Item2).CopyTo(buffer, o + MaxPath);
                BitConverter.GetBytes(entries[i].Item3).CopyTo(buffer, o + 0x514);
                // This is offset 0x524, readable because 0x52C is at least 0x528.
                BitConverter.GetBytes(entries[i].Item4).CopyTo(buffer, o + 0x514 + 16);
            }
            return buffer;
        }
    }

    /// <summary>CPU fan speeds, from the same Afterburner shared memory.</summary>
    public static class CpuFanReader
    {
        /// <summary>Null when Afterburner is not open or lists no CPU fan.</summary>
        public static double[] Read()
        {
            try { return Parse(AfterburnerReader.ReadBlock()); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Walk's result is ignored, so an invalid block and a block with no CPU fans both give
        /// null.
        /// </summary>
        public static double[] Parse(byte[] mem)
        {
            var fans = new List<double>();
            // CPU entries pass the GPU filter whatever the index.
            AfterburnerReader.Walk(mem, 0, (name, units, v) => { if (name.StartsWith("cpu") && name.Contains("fan")) fans.Add(v); });
            // The caller gets null rather than an empty array when nothing matched.
            return fans.Count > 0 ? fans.ToArray() : null;
        }
    }

    public class MetricStats
    {
        public string Label;
        public string Unit;
        public int Count;
        public double Avg;
        public double Max;
        public double Min;

        public static MetricStats From(string label, string unit, IEnumerable<double?> values)
        {
            // Nulls are dropped, so Count counts only real readings. For {10, null, 20} that gives
            // Count 2, Avg 15, Max 20 and Min 10.
            var all = values.Where(x => x.HasValue).Select(x => x.Value).ToList();
            var st = new MetricStats { Label = label, Unit = unit, Count = all.Count };
            // With no readings, Avg, Max and Min stay 0, so callers must check Count first.
            if (all.Count > 0)
            {
                st.Avg = all.Average();
                st.Max = all.Max();
                st.Min = all.Min();
            }
            return st;
        }
    }
}

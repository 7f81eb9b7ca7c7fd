/*
 * Holds the identity of one graphics card and obtains it by running the GPU information tool with
 * a switch that writes its data to an XML file. DetectAsync starts the tool, waits for it, polls
 * for the file and passes its text to ParseGpuZDump, which builds one GpuInfo per card element by
 * searching that card's descendants for the first non-empty value among alias tag names. A start
 * failure, a file that never appears, or unparsable XML ends in an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace TorviTec.GpuLab
{
    public class GpuInfo
    {
        /// <summary>
        /// Every field starts as an empty string, not null, so IsKnown and Summary can test Length
        /// and concatenate directly.
        /// </summary>
        public string Name = string.Empty;
        public string Chip = string.Empty;
        public string Vendor = string.Empty;
        public string SubVendor = string.Empty;
        public string Memory = string.Empty;
        public string Bios = string.Empty;
        public string Driver = string.Empty;
        public string Shaders = string.Empty;
        public string Bus = string.Empty;
        public string DeviceId = string.Empty;

        public bool IsKnown { get { return Name.Length > 0; } }

        public string Summary
        {
            // With Name "X" and Memory "8192 MB GDDR6" this gives "X | 8192 MB GDDR6"; with an
            // empty Name it gives the unidentified text.
            get { return IsKnown ? Name + (Memory.Length > 0 ? " | " + Memory : string.Empty) : "Placa não identificada"; }
        }

        public static List<GpuInfo> ParseGpuZDump(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external references in the dump are not resolved while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            List<GpuInfo> cards = new List<GpuInfo>();
            List<XmlNode> nodes = doc.GetElementsByTagName("card").Cast<XmlNode>().ToList();
            // A dump with no card element is read as a single card rooted at the document element.
            if (nodes.Count == 0 && doc.DocumentElement != null) nodes.Add(doc.DocumentElement);
            foreach (XmlNode card in nodes)
            {
                GpuInfo info = new GpuInfo
                {
                    Name = Field(card, "cardname", "name"),
                    Chip = Field(card, "gpuname", "gpu"),
                    Vendor = Field(card, "vendor"),
                    SubVendor = Field(card, "subvendor"),
                    Bios = Field(card, "biosversion", "bios"),
                    Driver = Field(card, "driverversion", "driver"),
                    Shaders = Field(card, "numshadersunified", "shaders", "numshaders"),
                    Bus = Field(card, "businterface", "bus"),
                    DeviceId = Field(card, "deviceid")
                };
                string memory = Field(card, "memsize", "memorysize", "memory");
                string memtype = Field(card, "memtype", "memorytype");
                // A bare number is taken as megabytes: "8192" and type "GDDR6" become "8192 MB
                // GDDR6"; a value with units is kept as is, and when both are missing Trim leaves
                // "".
                if (memory.Length > 0 && memory.All(char.IsDigit)) memory += " MB";
                info.Memory = (memory + " " + memtype).Trim();
                cards.Add(info);
            }
            return cards;
        }

        private static string Field(XmlNode card, params string[] names)
        {
            foreach (string name in names)
            {
                // Names are tried in the priority order given, and for each name the card's
                // descendants in document order, so an earlier alias wins even if a later one
                // appears first in the XML.
                foreach (XmlNode node in card.SelectNodes(".//*"))
                {
                    if (!string.Equals(node.LocalName, name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (node.ChildNodes.Count > 1) continue; // contêiner, não valor folha
                    // A matching leaf with empty text doesn't end the search; the next match or
                    // alias is tried.
                    string value = (node.InnerText ?? string.Empty).Trim();
                    if (value.Length > 0) return value;
                }
            }
            return string.Empty;
        }

        public static async Task<List<GpuInfo>> DetectAsync(string gpuzExe)
        {
            // A fixed name in the temp folder, derived from the hash code of the app name; any
            // leftover file is deleted first so output from an earlier run isn't read as fresh.
            string dump = Path.Combine(Path.GetTempPath(), AppInfo.Name.GetHashCode().ToString("X") + "-sensors.xml");
            if (File.Exists(dump)) File.Delete(dump);
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = gpuzExe,
                Arguments = "/dumpsensorconfig=\"" + dump + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            bool started = true;
            try
            {
                using (Process p = Process.Start(psi))
                {
                    // Waits up to 20 s and kills the tool if it is still running.
                    p.WaitForExit(20000);
                    if (!p.HasExited) p.Kill();
                }
            }
            catch (Exception)
            {
                // A launch that throws skips polling and goes straight to cleanup and the empty
                // result.
                started = false;
            }
            if (started)
            {
                // After the tool exits or is killed, looks for the file once per second for up to
                // 25 s.
                for (DateTime deadline = DateTime.UtcNow.AddSeconds(25); DateTime.UtcNow < deadline;)
                {
                    if (File.Exists(dump))
                    {
                        // The first existing file is parsed and returned; a read or parse error
                        // stops polling and falls through to cleanup.
                        try { return ParseGpuZDump(File.ReadAllText(dump)); }
                        catch (Exception) { break; }
                    }
                    await Task.Delay(1000);
                }
            }
            // Only the failure paths reach this delete; an empty list tells the caller the card is
            // unknown.
            if (File.Exists(dump)) File.Delete(dump);
            return new List<GpuInfo>();
        }
    }
}

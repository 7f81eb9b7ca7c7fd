using System;
using System.IO;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Files shipped inside the program (src/Resources, embedded under their own file names).
    /// </summary>
    public static class Assets
    {
        /// <summary>The resource as base64, or null when the program ships none by that name.</summary>
        public static string Base64(string name)
        {
            using (var s = typeof(Assets).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}

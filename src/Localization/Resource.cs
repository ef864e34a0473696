/*
 * Copies the embedded translation JSON into a new byte array on every read of Translation. If the
 * resource name does not match, the stream is null and the copy throws.
 */
using System.IO;

namespace MitaLia.Localization
{
    /// <summary>
    /// The program's translations, Translation.json embedded in the assembly.
    /// </summary>
    internal static class Resource
    {
        internal static byte[] Translation
        {
            get
            {
                using (Stream stream = typeof(Resource).Assembly.GetManifestResourceStream("MitaLia.Localization.Translation.json"))
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }
    }
}

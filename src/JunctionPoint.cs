using System.IO;

namespace MitaLia
{
    internal static class JunctionPoint
    {
        /// <summary>
        /// True when the path exists and is a reparse point, such as a junction or a link.
        /// </summary>
        internal static bool Exists(string path)
        {
            return (File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
    }
}

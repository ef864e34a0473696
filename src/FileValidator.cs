using System;
using System.Linq;
using System.IO;

namespace MitaLia
{
    /// <summary>
    /// This class validates the file location and the system file integrity
    /// </summary>
    class FileValidator
    {
        /// <summary>
        /// This method verifies whether the file is vendor signed or not
        /// </summary>
        /// <param name="fileName">file to be verified</param>
        /// <returns>true/false</returns>
        internal static bool VerifyHPSignature(string fileName)
        {
            return WinTrust.VerifyHPSignature(fileName);            
        }

        /// <summary>
        /// This method verifies the file path
        /// </summary>
        /// <param name="fileName">file to be verified</param>
        /// <returns>true/false</returns>
        internal static bool VerifyFilePath(string fileName)
        {
            // Both the location check and the format check must pass.
            if (IsValidFile(fileName) && IsValidFileFormat(fileName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This method verifies if the file is in a proper product directory
        /// </summary>
        /// <param name="fileName">file to be verified</param>
        /// <returns>true/false</returns>
        static bool IsValidFile(string fileName)
        {
            if (!IsValidFileFormat(fileName))
            {
                return false;
            }

            // First allowed root, under the machine-wide common application data folder.
            string full_path_to_check = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HP\\HP Support Framework";
            // Second allowed root is the parent of the app's base directory. For example, a base
            // of C:\A\B\ gives C:\A, so files in sibling folders of the app's own folder also
            // pass.
            string[] HPDirs = new string[]
            {
                full_path_to_check,
                Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName,
            };

            foreach (string HPDir in HPDirs)
            {
                // A separator is appended so a root ending in X does not admit a folder named X2.
                // The comparison ignores case, and the root path itself never matches.
                if (fileName.ToLowerInvariant().StartsWith(HPDir.ToLowerInvariant().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                    return true;
            }           
            
            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("Invalid File detected: " + fileName);
 
            return false;
        }

        /// <summary>
        /// This method verifies right file format and naming convention
        /// </summary>
        /// <param name="fileName">file to be verified</param>
        /// <returns>true/false</returns>
        static bool IsValidFileFormat(string fileName)
        {
            // Text checks only: a file name like a..b.exe is rejected as well. Paths starting with
            // a backslash, such as UNC paths, fail even though they count as rooted.
            if (!System.IO.Path.IsPathRooted(fileName) || fileName.StartsWith(@"\") ||
                fileName.Contains("..") || fileName.Contains(@".\") || JunctionPoint.Exists(fileName) ) //check whether the file path fully qualified or not
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Invalid File detected: " + fileName);

                return false;
            }
            return true;
        }
    }
}

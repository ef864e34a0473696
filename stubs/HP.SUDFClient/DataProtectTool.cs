// Stand-in for the vendor's HP.SUDFClient.Common.DataProtectTool, which no registry serves: keeps
// a text file encrypted with the machine's data protection (DPAPI, machine scope).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HP.SUDFClient.Common
{
    public class DataProtectTool
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("HP.SUDFClient.DataProtectTool");

        public bool EncryptFile(string text, string path)
        {
            try
            {
                byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.LocalMachine);
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                File.WriteAllBytes(path, data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string DecryptFile(string path)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine));
        }
    }
}

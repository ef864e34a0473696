using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace MitaLia
{
    /// <summary>
    /// This class has methods to encrypt and decrypt strings.
    /// </summary>
    public class DataProtectUtil
    {        
        
        /// <summary>
        /// This method encrypts original string
        /// </summary>
        /// <param name="original">string to be encrypted</param>
        /// <returns>encrypted string</returns>
        public static string Encrypt(string original)
        {
            // A non-empty result always starts with the 8-byte IV; an empty string means the call
            // below threw and the exception was caught here.
            string encryptedData = string.Empty;
            try
            {
                // Decrypt must derive exactly the same key bytes. RC2 accepts keys of 5 to 16
                // bytes.
                byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
                // Example: a 3-character string becomes 6 UTF-16 bytes plus a 2-byte byte-order
                // mark. PKCS7 pads those 8 bytes to 16, the 8-byte IV is prepended for 24 bytes,
                // and Base64 turns that into 32 characters.
                encryptedData = Convert.ToBase64String(EncryptStringToBytes_Rc2(original, keyBytes));
            }
            catch (Exception ex)
            {
            }
            return encryptedData;
        }

        /// <summary>
        /// This function decrypt the encrypted string
        /// </summary>
        /// <param name="content">encrypted string to be decrypted</param>
        /// <returns>decrypted string</returns>
        public static string Decrypt(string content)
        {
            // Stays empty when the call throws: bad Base64, input shorter than the IV, a different
            // key, or bad padding.
            string decryptstring = string.Empty;
            try
            {
                byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
                decryptstring = DecryptStringFromBytes_Rc2(Convert.FromBase64String(content), keyBytes);
            }
            catch (Exception ex)
            {
            }

            return decryptstring;
        }

         /// <summary>
        /// This is encryption method with algorithm RC2-CBC
        /// </summary>
        /// <param name="plainText">string to be encrypted</param>
        /// <param name="Key">Key to be used for encryption</param>
        /// <returns>encrypted byte stream</returns>
         private static byte[] EncryptStringToBytes_Rc2(string plainText,byte[] Key)
        {
            byte[] encrypted;
            byte[] IV;

            using (RC2 Rc2alg = RC2.Create())
            {
                Rc2alg.Key = Key;
                // Generate a random initialization vector every time.
                Rc2alg.GenerateIV();

                IV = Rc2alg.IV;
                Rc2alg.Mode = CipherMode.CBC;

                ICryptoTransform encryptor = Rc2alg.CreateEncryptor(Rc2alg.Key, IV);

                // Create the streams used for encryption. 
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // The writer emits the big-endian byte-order mark first, because the
                        // CryptoStream cannot seek. Decrypt's reader has no encoding set and
                        // relies on that mark, so both ends must change together.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt, Encoding.BigEndianUnicode))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        // Read only after the writer is disposed, since disposal flushes the final
                        // padded block into the memory stream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            // Return the IV followed by the encrypted bytes. 
            byte[] combinedIvCt = new byte[IV.Length + encrypted.Length];
            // Output layout is the IV followed by the ciphertext, and DecryptStringFromBytes_Rc2
            // splits on that boundary.
            Array.Copy(IV, 0, combinedIvCt, 0, IV.Length);
            Array.Copy(encrypted, 0, combinedIvCt, IV.Length, encrypted.Length);

            return combinedIvCt;
        }

       /// <summary>
       /// This is decryption method with algorithm RC2-CBC
       /// </summary>
       /// <param name="cipherTextCombined">byte stream to decrypt</param>
       /// <param name="Key">Key to be used for decryption</param>
       /// <returns>decrypted string</returns>
        private static string DecryptStringFromBytes_Rc2(byte[] cipherTextCombined,byte[] Key)
        {
 	        // Declare the string used to hold the decrypted text.
            string plaintext = null;

            // Create an RC2 object with the specified key and IV.
            using (RC2 Rc2alg = RC2.Create())
            {
                Rc2alg.Mode = CipherMode.CBC;
                Rc2alg.Key = Key;
                // RC2 has a 64-bit block, so this is 8 bytes, the same length Encrypt prepends.
                byte[] IV = new byte[Rc2alg.BlockSize / 8];
                // Input shorter than 8 bytes gives a negative length here and throws.
                byte[] cipherText = new byte[cipherTextCombined.Length - IV.Length];

                Array.Copy(cipherTextCombined, IV, IV.Length);
                Array.Copy(cipherTextCombined, IV.Length, cipherText, 0, cipherText.Length);

                //Set the initialization vector.
                Rc2alg.IV = IV;

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = Rc2alg.CreateDecryptor(Rc2alg.Key, Rc2alg.IV);
       
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // No encoding is given, so the byte-order mark written at encryption picks
                        // UTF-16 big-endian.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {

                            // Read the decrypted bytes from the decrypting stream and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }
    }
}

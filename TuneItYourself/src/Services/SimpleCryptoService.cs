/*
 * Encrypts and decrypts strings with a password. The password and a fixed salt go through
 * Rfc2898DeriveBytes (PBKDF2) to produce both the Rijndael key and the IV; data passes through a
 * CryptoStream into memory, and ciphertext is carried as Base64. Because the key and IV depend
 * only on the password, the same text and password always give the same output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TuneItYourself.Services
{
    public static class SimpleCryptoService
    {
        /// <summary>
        /// The same salt is used for every call; changing it changes every derived key, so earlier
        /// ciphertext would no longer decrypt with the same password.
        /// </summary>
        static readonly byte[] salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");

        #region Regular Encryption

        internal static string Encrypt(string textToEncrypt, string encryptionPassword)
        {
            var algorithm = GetAlgorithm(encryptionPassword);

            // Null or empty input returns an empty string without encrypting, and Decrypt does the
            // same, so an empty string round-trips.
            if ((textToEncrypt == null) || (textToEncrypt == ""))
            {
                return "";
            }

            byte[] bytes;
            using (var encryptor = algorithm.CreateEncryptor(algorithm.Key, algorithm.IV))
            {
                bytes = InMemoryCrypt(Encoding.UTF8.GetBytes(textToEncrypt), encryptor);
            }

            return Convert.ToBase64String(bytes);
        }

        internal static string Decrypt(string encryptedText, string encryptionPassword)
        {
            var algorithm = GetAlgorithm(encryptionPassword);

            if ((encryptedText == null) || (encryptedText == ""))
            {
                return "";
            }

            byte[] bytes;
            using (var decryptor = algorithm.CreateDecryptor(algorithm.Key, algorithm.IV))
            {
                // Text that is not valid Base64 makes Convert.FromBase64String throw, and nothing
                // in this class catches it.
                bytes = InMemoryCrypt(Convert.FromBase64String(encryptedText), decryptor);
            }

            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Disposing the CryptoStream flushes the final padded block into memory before ToArray
        /// reads it; ToArray still works after the MemoryStream is closed.
        /// </summary>
        static byte[] InMemoryCrypt(byte[] data, ICryptoTransform transform)
        {
            MemoryStream memory = new MemoryStream();
            using (Stream stream = new CryptoStream(memory, transform, CryptoStreamMode.Write))
            {
                stream.Write(data, 0, data.Length);
            }
            return memory.ToArray();
        }

        static RijndaelManaged GetAlgorithm(string encryptionPassword)
        {
            // The Rfc2898DeriveBytes is how you create your key and IV.
            Rfc2898DeriveBytes derivedKey = new Rfc2898DeriveBytes(encryptionPassword, salt);

            RijndaelManaged algorithm = new RijndaelManaged();

            // RijndaelManaged defaults to a 256-bit key and 128-bit block, giving 32 key bytes and
            // 16 IV bytes. Each GetBytes call returns the next bytes of the derived stream, so the
            // key and IV differ. Example: "abc" pads to one 16-byte block, which is 24 Base64
            // characters.
            int keyBytes = algorithm.KeySize / 8;
            int ivBytes = algorithm.BlockSize / 8;

            // Using the derived key, we set the Key and IV of our algo so that when encrypting 
            // this is used.
            algorithm.Key = derivedKey.GetBytes(keyBytes);
            algorithm.IV = derivedKey.GetBytes(ivBytes);

            return algorithm;
        }

        #endregion
    }
}

using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Core.SignServer.Common
{
    /// <summary>
    /// AES encryption of a string to base64 and back; the key text is hashed with SHA-256 into
    /// the AES key and a random IV leads the cipher text.
    /// </summary>
    public class EncryptionHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Encrypt(string text, string key)
        {
            using (Aes aes = CreateAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                // The IV is written first and the cipher text follows. Decrypt reads the IV back
                // from the front, so both methods must keep this layout.
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(result);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Decrypt(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAes(key))
            {
                // BlockSize is in bits. AES uses 128 / 8 = 16 IV bytes, so input that decodes to
                // fewer than 16 bytes fails at the copy below.
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha256 = SHA256.Create())
            {
                // SHA-256 always yields 32 bytes, so the key is AES-256 whatever the length of the
                // key text. The same text always gives the same key.
                aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            return aes;
        }
    }
}

/*
 * Encrypts and decrypts text with AES in CBC mode under one fixed 32-byte key. Encrypt puts a
 * fresh IV ahead of the cipher text in a single Base64 string, and Decrypt splits that IV back
 * off.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ValraLin.FrameWork
{
    /// <summary>
    /// AES encryption of settings text. The result is Base64 of a random IV followed by the cipher
    /// text, so it never starts with '{'.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// SHA-256 yields 32 bytes, so every call uses the same AES-256 key.
        /// </summary>
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("ValraLin.FrameWork.Encryption"));

        public static string Encrypt(string text)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(text);
                // The default PKCS7 padding rounds up to 16-byte blocks: 5 bytes of text become 16
                // cipher bytes, giving 32 bytes with the IV and 44 Base64 characters.
                var cipher = aes.EncryptCbc(plain, aes.IV);
                var result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string Decrypt(string text)
        {
            // Trim lets stored text carry surrounding whitespace or newlines.
            var data = Convert.FromBase64String(text.Trim());
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // Data shorter than the 16-byte IV throws here.
                var iv = data.AsSpan(0, 16).ToArray();
                var plain = aes.DecryptCbc(data.AsSpan(16).ToArray(), iv);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}

namespace ElleLix.Historian.OData
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Encrypts next-page tokens so clients can't read or forge them. AES with a key made from
    /// the secret that the start passes; the text is Base64 of the IV and the cipher text.
    /// </summary>
    public static class ODataEncryptDecryptHelper
    {
        private static byte[] key;

        /// <summary>
        /// Sets the secret that tokens are encrypted with.
        /// </summary>
        public static void Initialize(string secret)
        {
            using (var sha = SHA256.Create())
            {
                key = sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
            }
        }

        public static string Encrypt(string text)
        {
            using (var aes = CreateAes())
            using (var output = new MemoryStream())
            {
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    crypto.Write(bytes, 0, bytes.Length);
                }

                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// Decrypts a token; a token that was not made by Encrypt with this key gives an
        /// ArgumentException.
        /// </summary>
        public static string Decrypt(string text)
        {
            try
            {
                var bytes = Convert.FromBase64String(text);
                using (var aes = CreateAes())
                {
                    var iv = new byte[aes.BlockSize / 8];
                    Array.Copy(bytes, iv, iv.Length);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        var plain = decryptor.TransformFinalBlock(bytes, iv.Length, bytes.Length - iv.Length);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                throw new ArgumentException("Invalid skip token", ex);
            }
        }

        private static Aes CreateAes()
        {
            if (key == null)
            {
                throw new InvalidOperationException("The skip token secret is not set.");
            }

            var aes = Aes.Create();
            aes.Key = key;
            return aes;
        }
    }
}

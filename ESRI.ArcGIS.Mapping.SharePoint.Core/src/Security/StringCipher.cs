using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    /// <summary>
    /// Encrypts text with a passphrase: AES-256 in CBC mode under a key derived from the passphrase
    /// and a random salt by PBKDF2, with an HMAC-SHA256 over the salt, IV and cipher text. The
    /// Base64 result holds salt, IV, cipher text and MAC, so Decrypt needs only the passphrase.
    /// </summary>
    public static class StringCipher
    {
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int Iterations = 10000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = RandomBytes(SaltSize);
            byte[] iv = RandomBytes(IvSize);
            byte[] encryptionKey, macKey;
            DeriveKeys(passPhrase, salt, out encryptionKey, out macKey);

            byte[] cipherText;
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(encryptionKey, iv))
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                cipherText = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            }

            byte[] signed = salt.Concat(iv).Concat(cipherText).ToArray();
            using (var hmac = new HMACSHA256(macKey))
            {
                return Convert.ToBase64String(signed.Concat(hmac.ComputeHash(signed)).ToArray());
            }
        }

        /// <summary>
        /// Throws CryptographicException when the passphrase is not the one the text was encrypted
        /// with, or the text was changed; FormatException when it is no Base64.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            if (data.Length < SaltSize + IvSize + MacSize)
                throw new CryptographicException("The encrypted text is too short.");

            byte[] salt = data.Take(SaltSize).ToArray();
            byte[] iv = data.Skip(SaltSize).Take(IvSize).ToArray();
            byte[] signed = data.Take(data.Length - MacSize).ToArray();
            byte[] mac = data.Skip(data.Length - MacSize).ToArray();
            byte[] encryptionKey, macKey;
            DeriveKeys(passPhrase, salt, out encryptionKey, out macKey);

            using (var hmac = new HMACSHA256(macKey))
            {
                byte[] expected = hmac.ComputeHash(signed);
                // Every byte is compared, so the time taken tells nothing of where they differ.
                int difference = 0;
                for (int i = 0; i < MacSize; i++)
                    difference |= expected[i] ^ mac[i];
                if (difference != 0)
                    throw new CryptographicException("The passphrase does not match the encrypted text.");
            }

            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(encryptionKey, iv))
            {
                int offset = SaltSize + IvSize;
                byte[] plainBytes = decryptor.TransformFinalBlock(signed, offset, signed.Length - offset);
                return Encoding.UTF8.GetString(plainBytes);
            }
        }

        private static void DeriveKeys(string passPhrase, byte[] salt, out byte[] encryptionKey, out byte[] macKey)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            {
                encryptionKey = pbkdf2.GetBytes(32);
                macKey = pbkdf2.GetBytes(32);
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }
    }
}

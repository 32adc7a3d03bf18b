using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZENMEZOEncryption
{
    /// <summary>
    /// Encrypts the strings ProxyCfg keeps in the registry. The value is encrypted with AES-256 in
    /// CBC mode under a key derived from the key string and a random salt (PBKDF2), and sealed with
    /// an HMAC-SHA256; the result is Base64 of salt, IV, ciphertext and seal. Decrypting with another
    /// key, or a value that is not such a ciphertext, throws.
    /// </summary>
    public class ClsEncryption
    {
        private const int SaltSize = 16;
        private const int BlockSize = 16;
        private const int SealSize = 32;
        private const int Iterations = 10000;

        public string EncryptStringValue(string value, string key)
        {
            byte[] salt = new byte[SaltSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            byte[] sealKey;
            using (Aes aes = CreateAes(key, salt, out sealKey))
            {
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(value);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] body = salt.Concat(aes.IV).Concat(cipher).ToArray();
                return Convert.ToBase64String(body.Concat(Seal(sealKey, body)).ToArray());
            }
        }

        public string DecryptStringValue(string value, string key)
        {
            byte[] data = Convert.FromBase64String(value);
            if (data.Length < SaltSize + BlockSize * 2 + SealSize)
            {
                throw new CryptographicException("The value is not an encrypted string.");
            }
            byte[] body = data.Take(data.Length - SealSize).ToArray();
            byte[] sealKey;
            using (Aes aes = CreateAes(key, body.Take(SaltSize).ToArray(), out sealKey))
            {
                if (!Seal(sealKey, body).SequenceEqual(data.Skip(body.Length)))
                {
                    throw new CryptographicException("The value was not encrypted with this key.");
                }
                aes.IV = body.Skip(SaltSize).Take(BlockSize).ToArray();
                byte[] cipher = body.Skip(SaltSize + BlockSize).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static Aes CreateAes(string key, byte[] salt, out byte[] sealKey)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(key, salt, Iterations))
            {
                Aes aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = derive.GetBytes(32);
                sealKey = derive.GetBytes(32);
                return aes;
            }
        }

        private static byte[] Seal(byte[] sealKey, byte[] body)
        {
            using (HMACSHA256 hmac = new HMACSHA256(sealKey))
            {
                return hmac.ComputeHash(body);
            }
        }
    }
}

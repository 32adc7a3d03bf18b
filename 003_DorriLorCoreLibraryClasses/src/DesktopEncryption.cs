using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DorriLor.Core.Library.Classes {
    //AES Encrypt function
    public static class DesktopEncryption {
        /// <summary>
        /// Encrypt a string using Dual Encryption method. Then returns
        /// a Base64 formatted string of the encrypted value.
        /// </summary>
        /// <param name="plainText">PlainText string to be encrypted</param>
        /// <returns>Completed and Encrypted string</returns>
        public static string Encrypt(string plainText) {
            string passPhrase = "<PASS_PHRASE>";        // can be any string
            string saltValue = "<SALT>";             // can be any string
            string hashAlgorithm = "SHA256";             // can be "MD5"
            int passwordIterations = 1000;                // can be any number
            string initVector = "IV_PLACEHOLDER16"; // must be 16 bytes
            int keySize = 256;                // can be 192 or 128

            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);


            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            var password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);

            byte[] keyBytes = password.GetBytes(keySize / 8);
            var rijndaelManaged = new RijndaelManaged { Mode = CipherMode.CBC };

            ICryptoTransform encryptor = rijndaelManaged.CreateEncryptor(keyBytes, initVectorBytes);

            var memoryStream = new MemoryStream();
            var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            cryptoStream.FlushFinalBlock();

            byte[] cipherTextBytes = memoryStream.ToArray();

            memoryStream.Close();
            cryptoStream.Close();

            string cipherText = Convert.ToBase64String(cipherTextBytes);

            return cipherText;
        }

        /// <summary>
        /// Decrypts the string that was generated during Encrypt.
        /// </summary>
        /// <param name="cipherText">Encrypted string base64 encoded</param>
        /// <returns>Decrypted string</returns>
        public static string Decrypt(string cipherText) {
            string passPhrase = "<PASS_PHRASE>";        // can be any string
            string saltValue = "<SALT>";             // can be any string
            string hashAlgorithm = "SHA256";             // can be "MD5"
            int passwordIterations = 1000;              // can be any number
            string initVector = "IV_PLACEHOLDER16"; // must be 16 bytes
            int keySize = 256;                // can be 192 or 128

            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

            var password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);

            byte[] keyBytes = password.GetBytes(keySize / 8);

            var rijndaelManaged = new RijndaelManaged { Mode = CipherMode.CBC };

            ICryptoTransform decryptor = rijndaelManaged.CreateDecryptor(keyBytes, initVectorBytes);

            var memoryStream = new MemoryStream(cipherTextBytes);

            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

            var plainTextBytes = new byte[cipherTextBytes.Length];

            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

            memoryStream.Close();
            cryptoStream.Close();

            string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);

            return plainText;
        }
    }
}

using System;

namespace HelperLibrary
{
    /// <summary>
    /// Encrypts the strings sent to and from the licensing service: DAEncryption's bytes as
    /// Base64.
    /// </summary>
    public class ServiceCryptography
    {
        private readonly DAEncryption encryption = new DAEncryption();

        public string Encrypt(string plainText)
        {
            return Convert.ToBase64String(encryption.Encrypt(plainText));
        }

        public string Decrypt(string cipherText)
        {
            return encryption.Decrypt(Convert.FromBase64String(cipherText));
        }
    }
}

/*
 * Turns a string into TripleDES cipher bytes and back. Both methods build a fresh TripleDES
 * instance from the key and IV stored at construction, so a round trip only works when Encrypt and
 * Decrypt get the same pair.
 */
using System.Security.Cryptography;
using System.Text;

namespace HelperLibrary.Encryption
{
    /// <summary>
    /// TripleDES (CBC, PKCS7 padding) over the UTF-8 bytes of the text, with the key and IV given
    /// at construction.
    /// </summary>
    public class Encryption
    {
        private readonly byte[] key;
        private readonly byte[] iv;

        public Encryption(byte[] key, byte[] iv)
        {
            this.key = key;
            this.iv = iv;
        }

        public byte[] Encrypt(string plainText)
        {
            using (TripleDES tdes = TripleDES.Create())
            using (ICryptoTransform encryptor = tdes.CreateEncryptor(key, iv))
            {
                byte[] input = Encoding.UTF8.GetBytes(plainText);
                return encryptor.TransformFinalBlock(input, 0, input.Length);
            }
        }

        public string Decrypt(byte[] inputInBytes)
        {
            using (TripleDES tdes = TripleDES.Create())
            using (ICryptoTransform decryptor = tdes.CreateDecryptor(key, iv))
            {
                // Cipher bytes made with a different key or IV usually fail the padding check, and
                // TransformFinalBlock then throws instead of returning text.
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(inputInBytes, 0, inputInBytes.Length));
            }
        }
    }
}

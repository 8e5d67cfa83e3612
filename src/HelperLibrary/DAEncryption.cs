/*
 * Wraps an Encryption object built once in the constructor from fixed key and IV arrays, and
 * forwards Encrypt and Decrypt calls to it unchanged, turning strings into byte arrays and back.
 */
using HelperLibrary.Encryption;

namespace HelperLibrary
{
    public class DAEncryption
    {
        private Encryption.Encryption enc;

        /// <summary>
        /// Every instance is created with these same 24 key bytes and the 8 IV bytes below, so all
        /// instances hand identical values to Encryption.
        /// </summary>
        byte[] ENC_Key = new byte[24] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18 };
        byte[] ENC_IV = new byte[8] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        public DAEncryption()
        {
            // Built here so that enc is never null when Encrypt or Decrypt runs.
            enc = new Encryption.Encryption(ENC_Key, ENC_IV);
        }

        /// <summary>
        /// Encrypts plainText
        /// </summary>
        /// <param name="plainText">Text to be encrypted</param>
        /// <returns>bytes array</returns>
        public byte[] Encrypt(string plainText)
        {
            return enc.Encrypt(plainText);
        }

        /// <summary>
        /// Decrypts inputInBytes
        /// </summary>
        /// <param name="inputInBytes">Data to be decrypted</param>
        /// <returns>plain text string</returns>
        public string Decrypt(byte[] inputInBytes)
        {
            return enc.Decrypt(inputInBytes);
        }
    }
}

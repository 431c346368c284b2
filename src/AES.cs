using System;
using System.Security.Cryptography;
using System.Text;

namespace Atmo
{
    /// <summary>
    /// AES-128 cipher of texts, used for the saved password and the optional request body
    /// encryption. Cipher gives a base64 string of the random IV followed by the CBC-encrypted UTF-8
    /// bytes; InvCipher turns such a string back into the text. A null AES tests as false.
    /// </summary>
    public class AES
    {
        private byte[] key;

        public AES(byte[] key)
        {
            if (key == null || key.Length != 16)
                throw new ArgumentException("AES needs a 16-byte key");
            this.key = (byte[])key.Clone();
        }

        /// <summary>
        /// The cipher of a user's saved password, keyed by the MD5 of the user name, so a password
        /// saved under another name does not decrypt.
        /// </summary>
        public static AES RussianNew(string username)
        {
            return new AES(MD5.HashData(Encoding.UTF8.GetBytes(username ?? string.Empty)));
        }

        public string Cipher(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] data = aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? string.Empty), aes.IV);
                byte[] result = new byte[aes.IV.Length + data.Length];
                aes.IV.CopyTo(result, 0);
                data.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// An empty text (as a cleared PlayerPrefs entry holds) gives an empty text; a text made
        /// with another key or not made by Cipher throws.
        /// </summary>
        public string InvCipher(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                return Encoding.UTF8.GetString(aes.DecryptCbc(new ReadOnlySpan<byte>(data, 16, data.Length - 16), iv));
            }
        }

        public static implicit operator bool(AES aes)
        {
            return (object)aes != null;
        }
    }
}

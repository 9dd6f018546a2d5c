/*
 * Encrypts and decrypts whole streams with AES, using a key built from an identifier string.
 * encrypt writes a fresh random IV followed by the ciphertext into a new memory stream. decrypt
 * expects exactly that layout: it reads the IV from the front and then decrypts the rest.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalmeTix.Encryption
{
    public class Encrypter
    {
        private readonly byte[] key;

        /// <summary>
        /// The identifier is cut or padded with '0' to five characters, so "AB" becomes "AB000" and
        /// "abcdefg" becomes "abcde". The fixed suffix then brings the ASCII key to 32 bytes. A
        /// null identifier throws.
        /// </summary>
        public Encrypter(string encryptionId)
        {
            if (encryptionId.Length >= 5)
            {
                encryptionId = encryptionId.Substring(0, 5);
            }
            else
            {
                encryptionId = encryptionId.PadRight(5, '0');
            }
            encryptionId += "ENCRYPTION_KEY_PLACEHOLDER_";
            key = Encoding.ASCII.GetBytes(encryptionId);
        }

        public Stream encrypt(Stream stream)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                byte[] iv = aesAlg.IV;

                MemoryStream crypto = new MemoryStream(0);
                crypto.Write(iv, 0, iv.Length);
                CryptoStream cryptoStream = new CryptoStream(crypto, aesAlg.CreateEncryptor(), CryptoStreamMode.Write);
                // The input must be seekable, because it is rewound so the whole stream is
                // encrypted whatever its current position.
                stream.Position = 0;
                stream.CopyTo(cryptoStream);
                cryptoStream.FlushFinalBlock();
                crypto.Position = 0;
                return crypto;
            }
        }

        public Stream decrypt(Stream stream)
        {
            using (Aes aesAlg = Aes.Create())
            {
                // Exract IV
                byte[] iv = new byte[aesAlg.IV.Length];
                stream.Read(iv, 0, iv.Length);
                CryptoStream cryptoStream = new CryptoStream(stream, aesAlg.CreateDecryptor(key, iv), CryptoStreamMode.Read);
                MemoryStream output = new MemoryStream();
                cryptoStream.CopyTo(output);
                output.Position = 0;
                return output;
            }
        }
    }
}

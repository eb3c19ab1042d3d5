using System;
using System.Security.Cryptography;

namespace albeBex.BaseLibrary
{
    /// <summary>
    /// AES (CBC, PKCS7 padding) with the key and IV given to Initialize, for the transports'
    /// message payloads. Encrypt and Decrypt may run on different threads at once.
    /// </summary>
    public class AesCryptographyService
    {
        private const string LOGTAG = "AesCryptographyService";

        private byte[] key;
        private byte[] iv;

        /// <summary>
        /// False (and the previous key kept) unless key is 16, 24 or 32 bytes and iv 16 bytes.
        /// </summary>
        public bool Initialize(byte[] key_, byte[] iv_)
        {
            if (key_ == null || iv_ == null || (key_.Length != 16 && key_.Length != 24 && key_.Length != 32) || iv_.Length != 16)
            {
                VsLogger.LogError(LOGTAG, $"Initialize: bad key/iv - key bytes: {key_?.Length}, iv bytes: {iv_?.Length}");
                return false;
            }
            key = (byte[])key_.Clone();
            iv = (byte[])iv_.Clone();
            return true;
        }

        /// <summary>
        /// Encrypts the first srcLength bytes of src.
        /// </summary>
        public byte[] Encrypt(byte[] src, int srcLength)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(src, 0, srcLength);
            }
        }

        /// <summary>
        /// Decrypts the first srcLength bytes of src into dst; resultLength gets the plain length.
        /// Throws CryptographicException when the data does not decrypt with this key (bad padding),
        /// and ArgumentException when the result does not fit in dstCapacity bytes.
        /// </summary>
        public void Decrypt(byte[] src, int srcLength, byte[] dst, int dstCapacity, ref long resultLength)
        {
            byte[] plain;
            using (Aes aes = CreateAes())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                plain = decryptor.TransformFinalBlock(src, 0, srcLength);
            }
            if (plain.Length > dstCapacity || plain.Length > dst.Length)
                throw new ArgumentException($"Decrypted data ({plain.Length} bytes) does not fit in {dstCapacity} bytes");
            Buffer.BlockCopy(plain, 0, dst, 0, plain.Length);
            resultLength = plain.Length;
        }

        private Aes CreateAes()
        {
            if (key == null)
                throw new InvalidOperationException("AesCryptographyService is not initialized");
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace albeBex
{
    /// <summary>
    /// Data protection (Windows DPAPI, Mono's own store on Linux) of short strings, as base64 text.
    /// MachineKey: any account on this machine can decrypt; UserKey: only the same user.
    /// </summary>
    public static class DPAPI
    {
        public enum KeyType
        {
            UserKey = 1,
            MachineKey
        }

        /// <summary>
        /// plainText and entropy are UTF-8; a null plainText is taken as "". The description is
        /// not stored (ProtectedData has none).
        /// </summary>
        public static string Encrypt(KeyType keyType, string plainText, string entropy, string description)
        {
            DataProtectionScope scope = keyType == KeyType.MachineKey ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText ?? ""), EntropyBytes(entropy), scope);
            return Convert.ToBase64String(cipher);
        }

        /// <summary>
        /// Returns the plain text, or null if cipherText is not base64 or does not decrypt (wrong
        /// entropy, other machine/user); errorMessage then says why, else it is null.
        /// </summary>
        public static string Decrypt(string cipherText, string entropy, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                byte[] cipher = Convert.FromBase64String(cipherText);
                byte[] plain;
                try
                {
                    plain = ProtectedData.Unprotect(cipher, EntropyBytes(entropy), DataProtectionScope.LocalMachine);
                }
                catch (CryptographicException)
                {
                    // Windows reads a blob with either scope; Mono needs the one it was made with.
                    plain = ProtectedData.Unprotect(cipher, EntropyBytes(entropy), DataProtectionScope.CurrentUser);
                }
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is ArgumentNullException)
            {
                errorMessage = e.Message;
                return null;
            }
        }

        private static byte[] EntropyBytes(string entropy)
        {
            return string.IsNullOrEmpty(entropy) ? null : Encoding.UTF8.GetBytes(entropy);
        }
    }
}

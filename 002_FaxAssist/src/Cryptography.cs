using log4net;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FaxAssist
{
    /// <summary>
    /// Encrypts the passwords and tokens of MailboxList.xml for the service and the Manager alike, so
    /// what one writes the other reads. Encrypt: AES with a key and a MAC key drawn from the key string
    /// (PBKDF2 over a random salt), a random IV, and HMAC-SHA256 over salt, IV and cipher text; the
    /// text is Base64 of all four. An empty key stands for the service's key. Any failure, such as
    /// text not encrypted with that key, gives an empty string. The _Obsolete pair is the old logic,
    /// kept to read old files.
    /// </summary>
    public static class Cryptography
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Cryptography));

        /// <summary>
        /// Represents a string used for authentication of the Service.
        /// </summary>
        private const string hash = "HASH_PLACEHOLDER";

        /// <summary>
        /// Represents a byte array used for authentication of the Service.
        /// </summary>
        private static readonly byte[] salt = System.Text.Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        private const int keySaltSize = 16;
        private const int macSize = 32;
        private const int iterations = 10000;

        public static string Encrypt(string value, string key)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            try
            {
                byte[] keySalt = new byte[keySaltSize];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(keySalt);
                }

                using (SymmetricAlgorithm algorithm = GetSymetricAlgorithm())
                {
                    byte[] macKey = DeriveKeys(algorithm, key, keySalt);
                    algorithm.GenerateIV();
                    byte[] input = Encoding.UTF8.GetBytes(value);
                    byte[] body;
                    using (ICryptoTransform encryptor = algorithm.CreateEncryptor())
                    {
                        body = keySalt.Concat(algorithm.IV).Concat(encryptor.TransformFinalBlock(input, 0, input.Length)).ToArray();
                    }

                    using (HMACSHA256 hmac = new HMACSHA256(macKey))
                    {
                        return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while encrypting");
                log.Error("Error Details", ex);

                return string.Empty;
            }
        }

        public static string Decrypt(string value, string key)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            try
            {
                byte[] input = Convert.FromBase64String(value);
                using (SymmetricAlgorithm algorithm = GetSymetricAlgorithm())
                {
                    int ivSize = algorithm.BlockSize / 8;
                    int bodySize = input.Length - macSize;
                    if (bodySize < keySaltSize + 2 * ivSize)
                    {
                        throw new CryptographicException("Text is too short to be encrypted");
                    }

                    byte[] macKey = DeriveKeys(algorithm, key, input.Take(keySaltSize).ToArray());
                    using (HMACSHA256 hmac = new HMACSHA256(macKey))
                    {
                        if (!hmac.ComputeHash(input, 0, bodySize).SequenceEqual(input.Skip(bodySize)))
                        {
                            throw new CryptographicException("Text was not encrypted with this key");
                        }
                    }

                    algorithm.IV = input.Skip(keySaltSize).Take(ivSize).ToArray();
                    using (ICryptoTransform decryptor = algorithm.CreateDecryptor())
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(input, keySaltSize + ivSize, bodySize - keySaltSize - ivSize));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while decrypting");
                log.Error("Error Details", ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the algorithm's key from the key string and returns the MAC key.
        /// </summary>
        private static byte[] DeriveKeys(SymmetricAlgorithm algorithm, string key, byte[] keySalt)
        {
            using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(KeyOrDefault(key), keySalt, iterations))
            {
                algorithm.Key = deriveBytes.GetBytes(algorithm.KeySize / 8);
                return deriveBytes.GetBytes(macSize);
            }
        }

        private static string KeyOrDefault(string key)
        {
            return string.IsNullOrEmpty(key) ? FaxAssistService.encryptionKey : key;
        }

        /// <summary>
        /// Encrypts the given text value with the old logic and its own key.
        /// </summary>
        public static string Encrypt_Obsolete(string value)
        {
            return Encrypt_Obsolete(value, hash);
        }

        /// <summary>
        /// Decrypts a value encrypted with the old logic and its own key.
        /// </summary>
        public static string Decrypt_Obsolete(string value)
        {
            return Decrypt_Obsolete(value, hash);
        }

        /// <summary>
        /// Encrypts the given text value.
        /// </summary>
        /// <param name="value">The string value which needs to be encrypted.</param>
        /// <param name="key">The key string the key and IV are derived from.</param>
        /// <returns>The encrypted string</returns>
        public static string Encrypt_Obsolete(string value, string key)
        {
            // Any failure is logged and turned into an empty string, so callers cannot tell a
            // failure apart from encrypting empty text.
            try
            {
                // Pass in the string to encrypt it
                SymmetricAlgorithm algorithm = GetSymetricAlgorithm();
                byte[] input = System.Text.Encoding.UTF8.GetBytes(value);

                // Key and IV both come from one derivation stream in a fixed order, key bytes
                // first and then IV bytes. Decrypt_Obsolete must draw them in the same order and
                // sizes, or it cannot read what this writes.
                Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(KeyOrDefault(key), salt);
                // With a 256-bit key the first 32 derived bytes become the key; with a 128-bit
                // block the next 16 become the IV.
                algorithm.Key = deriveBytes.GetBytes(algorithm.KeySize / 8);
                algorithm.IV = deriveBytes.GetBytes(algorithm.BlockSize / 8);

                byte[] ret;
                using (MemoryStream mStream = new MemoryStream())
                {
                    // Disposing the CryptoStream flushes the final padded block, so the
                    // MemoryStream is read only after this inner using has closed.
                    using (CryptoStream cryptStream = new CryptoStream(mStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptStream.Write(input, 0, input.Length);
                    }

                    ret = mStream.ToArray();
                }

                // Return the encrypted password as base64 encoded string                                
                return Convert.ToBase64String(ret);
            }
            catch (Exception ex)
            {
                log.Error("Error while encrypting");
                log.Error("Error Details", ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Get type of symmetric algorithm based on FIPS setting in system
        /// </summary>
        /// <returns>return symmetric algorithm</returns>
        public static SymmetricAlgorithm GetSymetricAlgorithm()
        {
            //using "AesCryptoServiceProvider" if FIPS Enabled
            //otherwise using "RijndaelManaged"
            if (FIPSEnabled())
                return new AesCryptoServiceProvider();

            // Both paths must agree with each other. The stored ciphertext only round-trips if
            // RijndaelManaged's default key and block sizes match those of
            // AesCryptoServiceProvider, since the derived byte counts depend on them.
            return new RijndaelManaged();
        }
        /// <summary>
        /// Check if FIPS is enabled
        /// </summary>
        /// <returns>True / false</returns>
        public static bool FIPSEnabled()
        {
            // Any registry error, including a value that is not a DWORD and so fails the int cast,
            // is treated as FIPS off.
            try
            {
                //check in registry to find FIPS settings
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy");
                if (regKey != null)
                {
                    // Only the exact value 1 counts as enabled; a missing value defaults to 0.
                    return ((int)regKey.GetValue("Enabled", 0) == 1);
                }
                else
                {
                    // Fallback location, checked only when the FipsAlgorithmPolicy subkey is
                    // absent.
                    regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Lsa");
                    if (regKey != null)
                    {
                        return ((int)regKey.GetValue("FIPSAlgorithmPolicy", 0) == 1);
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Decrypts a encrypted text value to its decrypted form.
        /// </summary>
        /// <param name="value">The string value which needs to be decrypted.</param>
        /// <param name="key">The key string the value was encrypted with.</param>
        /// <returns>The decrypted string.</returns>
        public static string Decrypt_Obsolete(string value, string key)
        {
            try
            {
                // Pass in the string to decrypt it
                SymmetricAlgorithm algorithm = GetSymetricAlgorithm();
                // Input that is not valid Base64 throws here and ends in the empty-string result
                // below.
                byte[] input = Convert.FromBase64String(value);

                // This must draw key and IV in the same order and sizes as Encrypt_Obsolete.
                Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(KeyOrDefault(key), salt);
                algorithm.Key = deriveBytes.GetBytes(algorithm.KeySize / 8);
                algorithm.IV = deriveBytes.GetBytes(algorithm.BlockSize / 8);

                byte[] ret;
                using (MemoryStream mStream = new MemoryStream())
                {
                    // The decryptor runs in write mode into the MemoryStream; a wrong key usually
                    // shows up as a padding error when the stream is disposed, which is then
                    // caught below.
                    using (CryptoStream cryptStream = new CryptoStream(mStream, algorithm.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cryptStream.Write(input, 0, input.Length);
                    }

                    ret = mStream.ToArray();
                }
                // Return the decrypted string.                
                return System.Text.Encoding.UTF8.GetString(ret);
            }
            catch (Exception ex)
            {
                log.Error("Error while decrypting");
                log.Error("Error Details", ex);

                // An empty string is returned for any failure, so a corrupt setting reads as
                // blank.
                return string.Empty;
            }
        }
    }
}

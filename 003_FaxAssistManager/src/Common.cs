namespace FaxAssistManager
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Management;
    using System.Security.Cryptography;
    using System.Windows;
    
    using log4net;

    /// <summary>
    /// Class containing helper functions that can be utilized by other classes.
    /// </summary>
    public static class Common
    {
        #region Member Variables
        /// <summary>
        /// Member Variable used to hold instance of the log4net logger class for the Common class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Common));

        /// <summary>
        /// Represents a string used for authentication of the Service.
        /// </summary>
        private const string hash = "HASH_PLACEHOLDER";

        /// <summary>
        /// Represents a byte array used for authentication of the Service.
        /// </summary>
        private static readonly byte[] salt = System.Text.Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        #endregion Member Variables

        #region Constants

        /// <summary>
        /// Represents the Azure Server URL string to be utilized by FaxAssistSvc.
        /// </summary>
        public const string AzureServerUrl = "registration.example";

        /// <summary>
        /// Represents a UTF-8 encoding type string.
        /// </summary>
        internal const string EncodingUTF8 = "UTF-8";

        /// <summary>
        /// Represents a UTF-16LE encoding type string.
        /// </summary>
        internal const string EncodingUTF16LE = "UTF-16LE";

        /// <summary>
        /// Represents a UTF-16BE encoding type string.
        /// </summary>
        internal const string EncodingUTF16BE = "UTF-16BE";

        /// <summary>
        /// Represents a Metadata Template Encoding type string.
        /// </summary>
        internal const string MetadataTemplateEncodingType = "DefaultMetadataTemplateEncoding";

        /// <summary>
        /// Represents a Metadata Template Include Byte Order Mark string.
        /// </summary>
        internal const string MetadataTemplateIncludeBOM = "DefaultMetadataTemplateEncodingIncludeByteOrderMark";

        /// <summary>
        /// Represents a Check Interval string.
        /// </summary>
        internal const string CheckInterval = "CheckInterval";

        /// <summary>
        /// Represents a minimum value, in seconds, for the CheckInterval parameter.
        /// </summary>
        internal const int MinimumInterval = 60;

        /// <summary>
        /// Represents a string value of the IMAP type in Mailbox type dropdown.
        /// </summary>
        internal const string MailboxTypeNameImap = "Imap";

        /// <summary>
        /// Represents a string value of the inboundws type in Mailbox type dropdown.
        /// </summary>
        internal const string MailboxTypeNameIWS = "InboundWS";

        #endregion Constants

        #region Methods

        /// <summary>
        /// Returns the string value of an object from a database if it is not null.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <returns>String value of the object.</returns>
        internal static string DBNullToString(object value)
        {
            // DBNull.Value maps to an empty string, but a plain null is not DBNull and reaches
            // ToString, which throws on null.
            if (value != DBNull.Value)
            {
                return value.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the string value of an object from a database if it is not null.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <param name="defaultIfNull">The default value to return if the database value is null.</param>
        /// <returns>String value of the object.</returns>
        internal static string DBNullToString(object value, string defaultIfNull)
        {
            // Only DBNull.Value selects the default; a plain null reaches ToString and throws.
            if (value != DBNull.Value)
            {
                return value.ToString();
            }
            else
            {
                return defaultIfNull;
            }
        }

        /// <summary>
        /// Returns the Boolean value of an object from a database if it is not null.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <param name="defaultIfNull">The Boolean value to return if the object is null.</param>
        /// <returns>Boolean value of the object.</returns>
        internal static bool DBNullToBoolean(object value, bool defaultIfNull)
        {
            // The default is kept for the fallback return below, reached when the conversion
            // throws.
            bool returnValue = defaultIfNull;

            try
            {
                // A value that cannot convert (such as the string "yes") throws in
                // Convert.ToBoolean; the empty catch swallows that and the default is returned.
                return value == DBNull.Value ? defaultIfNull : Convert.ToBoolean(value);
            }
            catch
            {
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the Int32 value of an object from a database if it is not null.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <param name="defaultIfNull">The Int32 value to return if the object is null.</param>
        /// <returns>Int32 value of the object.</returns>
        internal static int DBNullToInt32(object value, int defaultIfNull)
        {
            // Both null and DBNull.Value give the default, as does any value Convert.ToInt32
            // rejects.
            int returnValue = defaultIfNull;

            try
            {
                // Convert.ToInt32 rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4; a value
                // above Int32.MaxValue overflows, throws and falls back to the default.
                return value == null || value == DBNull.Value ? defaultIfNull : Convert.ToInt32(value);
            }
            catch
            {
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the DateTimeOffset value of an object from a database if it is not null.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <param name="defaultIfNull">The DateTimeOffset value to return if the object is null.</param>
        /// <returns>DateTimeOffset value of the object.</returns>
        internal static DateTimeOffset DBNullToDateTimeOffset(object value, DateTimeOffset defaultIfNull)
        {
            DateTimeOffset returnValue = defaultIfNull;

            try
            {
                // The DateTime is widened to a DateTimeOffset; for Local or Unspecified kinds the
                // offset comes from the machine's local time zone.
                return value == null || value == DBNull.Value ? defaultIfNull : (DateTimeOffset)Convert.ToDateTime(value);
            }
            catch
            {
            }

            return returnValue;
        }

        /// <summary>
        /// Encrypts the given text value.
        /// </summary>
        /// <param name="value">The string value which needs to be encrypted.</param>
        /// <returns>The encrypted string</returns>
        internal static string Encrypt_Obsolete(string value)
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
                Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(hash, salt);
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
        /// <returns>The decrypted string.</returns>
        internal static string Decrypt_Obsolete(string value)
        {
            try
            {
                // Pass in the string to decrypt it
                SymmetricAlgorithm algorithm = GetSymetricAlgorithm();
                // Input that is not valid Base64 throws here and ends in the empty-string result
                // below.
                byte[] input = Convert.FromBase64String(value);

                // This must draw key and IV in the same order and sizes as Encrypt_Obsolete.
                Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(hash, salt);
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

        /// <summary>
        /// The logical drive space available on the current drive of the application directory.
        /// </summary>        
        /// <returns>The available free space (in bytes) on the drive.</returns>
        internal static long GetDriveSpace()
        {
            try
            {
                log.Info("Getting drive information of current directory");

                // Only the first character of the current directory is used as a drive letter. For
                // a UNC working directory this is a backslash, DriveInfo throws, and 0 is
                // returned.
                DriveInfo currentDriveInfo = new DriveInfo(Environment.CurrentDirectory.Substring(0, 1));

                return currentDriveInfo.AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                log.Error("Error while getting drive information");
                log.Error("Error Details", ex);

                // A result of 0 means the drive could not be read, so SufficientDriveSpace then
                // reports false.
                return 0;
            }
        }

        /// <summary>
        /// Gets the logical drive space available on the drive for a specified directory in the UNC or local path.
        /// </summary>        
        /// <param name="directoryName">The directory to determine disk space information.</param>
        /// <returns>The logical drive space on the disk.</returns>
        internal static long GetDriveSpaceEx(string directoryName)
        {
            try
            {
                ulong usedBySpecifiedUser;
                ulong totalDiskSpace;
                ulong totalFreeDiskSpace;

                // The first out value is the free space available to the calling user, which quota
                // limits may reduce; this is the value returned.
                if (!NativeMethods.GetDiskFreeSpaceEx(directoryName, out usedBySpecifiedUser, out totalDiskSpace, out totalFreeDiskSpace))
                {
                    // A parameterless Win32Exception picks up the last Win32 error set by the
                    // failed call.
                    throw new Win32Exception();
                }

                // The ulong-to-long cast changes the value only above long.MaxValue, which is far
                // beyond real disk sizes.
                return (long)usedBySpecifiedUser;
            }
            catch (Exception ex)
            {
                log.Error("Error while getting drive space");
                log.Error("Error Details", ex);

                return 0;
            }
        }

        /// <summary>
        /// Validates whether there is at least 100 MBs space on the drive.
        /// </summary>
        /// <returns>Boolean value indicating whether the drive space has at least 100 MBs of space or not.</returns>
        internal static bool SufficientDriveSpace()
        {
            try
            {
                log.Info("Validating drive space");

                long currDriveSpace = GetDriveSpace();

                // more than 100 MB
                if (currDriveSpace > 104857600)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                log.Error("Error while validating drive space");
                log.Error("Error Details", ex);

                return false;
            }
        }

        /// <summary>
        /// Validates whether there is at least 100 MBs space on the mailbox.
        /// </summary>
        /// <param name="directoryName">The directory to determine disk space information.</param>
        /// <returns>Boolean value indicating whether the mailbox drive space has at least 100 MBs of space or not.</returns>
        internal static bool SufficientMailboxSpace(string directoryName)
        {
            try
            {
                // The path may be local or UNC. If the space query fails it returns 0, which
                // counts as insufficient.
                long currDriveSpace = GetDriveSpaceEx(directoryName);

                // more than 100 MB
                if (currDriveSpace > 104857600)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                log.Error("Error while validating drive space");
                log.Error("Error Details", ex);

                return false;
            }
        }

        /// <summary>
        /// Formats a drive space value to the format of B, KB, MB, GB, or TB.
        /// </summary>
        /// <param name="driveSpace">The original drive space value.</param>
        /// <returns>The drive space value formatted with B, KB, MB, GB, or TB.</returns>
        internal static string FormatDriveSpace(long driveSpace)
        {
            try
            {
                // Binary thresholds: 0x400 = 1024, 0x100000 = 1 MB, 0x40000000 = 1 GB,
                // 0x10000000000 = 1 TB. For example, 1536 bytes prints "1.5 KB".
                if (driveSpace < 0x400)
                {
                    // Bytes
                    return driveSpace.ToString() + " B";
                }
                else if (driveSpace < 0x100000)
                {
                    // KB
                    return ((double)driveSpace / 0x400).ToString("#.###") + " KB";
                }
                else if (driveSpace < 0x40000000)
                {
                    // MB
                    return ((double)driveSpace / 0x100000).ToString("#.###") + " MB";
                }
                else if (driveSpace < 0x10000000000)
                {
                    // GB
                    return ((double)driveSpace / 0x40000000).ToString("#.###") + " GB";
                }
                else
                {
                    // TB
                    return ((double)driveSpace / 0x10000000000).ToString("#.###") + " TB";
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while changing the format of drive space");
                log.Error("Error Details", ex);

                return string.Empty;
            }
        }

        #endregion Methods

        #region Regex

        /// <summary>
        ///  The amount of time any regular expression will search before throwing a timeout
        /// </summary>
        public static readonly TimeSpan RegexMatchTimeoutSecond = TimeSpan.FromSeconds(3);

        #endregion Regex
    }
}

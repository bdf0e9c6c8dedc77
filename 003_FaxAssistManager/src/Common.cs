namespace FaxAssistManager
{
    using System;
    using System.Management;
    using System.Windows;
    
    using log4net;
    using Cryptography = FaxAssist.Cryptography;

    /// <summary>
    /// Class containing helper functions that can be utilized by other classes.
    /// </summary>
    public static partial class Common
    {
        #region Member Variables
        /// <summary>
        /// Member Variable used to hold instance of the log4net logger class for the Common class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Common));

        #endregion Member Variables

        #region Constants

        /// <summary>
        /// Represents the Azure Server URL string to be utilized by FaxAssistSvc, from the application setting
        /// AzureServerUrl (no registration is sent while it is not set).
        /// </summary>
        public static string AzureServerUrl
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["AzureServerUrl"]; }
        }

        /// <summary>
        /// Represents the key of the passwords and tokens, the one the service uses.
        /// </summary>
        internal const string CRYPTOGRAPHYKEY = Constants.ApplicationConstants.HashKey;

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
            return FaxAssist.Util.DBNullToString(value);
        }

        /// <summary>
        /// Returns the string value of an object from a database if it is not null.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <param name="defaultIfNull">The default value to return if the database value is null.</param>
        /// <returns>String value of the object.</returns>
        internal static string DBNullToString(object value, string defaultIfNull)
        {
            return FaxAssist.Util.DBNullToString(value, defaultIfNull);
        }

        /// <summary>
        /// Returns the Boolean value of an object from a database if it is not null.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <param name="defaultIfNull">The Boolean value to return if the object is null.</param>
        /// <returns>Boolean value of the object.</returns>
        internal static bool DBNullToBoolean(object value, bool defaultIfNull)
        {
            return FaxAssist.Util.DBNullToBoolean(value, defaultIfNull);
        }

        /// <summary>
        /// Returns the Int32 value of an object from a database if it is not null.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <param name="defaultIfNull">The Int32 value to return if the object is null.</param>
        /// <returns>Int32 value of the object.</returns>
        internal static int DBNullToInt32(object value, int defaultIfNull)
        {
            return FaxAssist.Util.DBNullToInt32(value, defaultIfNull);
        }

        /// <summary>
        /// Returns the Int32 value of an object from a database, or -1 if it is null or no number.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <returns>Int32 value of the object.</returns>
        internal static int DBNullToInt32(object value)
        {
            return DBNullToInt32(value, -1);
        }

        /// <summary>
        /// Returns the DateTimeOffset value of an object from a database if it is not null.
        /// </summary>
        /// <param name="value">Represents an object that may or may not be null.</param>
        /// <param name="defaultIfNull">The DateTimeOffset value to return if the object is null.</param>
        /// <returns>DateTimeOffset value of the object.</returns>
        internal static DateTimeOffset DBNullToDateTimeOffset(object value, DateTimeOffset defaultIfNull)
        {
            return FaxAssist.Util.DBNullToDateTimeOffset(value, defaultIfNull);
        }

        /// <summary>
        /// Encrypts the given text value.
        /// </summary>
        /// <param name="value">The string value which needs to be encrypted.</param>
        /// <returns>The encrypted string</returns>
        internal static string Encrypt_Obsolete(string value)
        {
            return Cryptography.Encrypt_Obsolete(value);
        }

        /// <summary>
        /// Decrypts a encrypted text value to its decrypted form.
        /// </summary>
        /// <param name="value">The string value which needs to be decrypted.</param>
        /// <returns>The decrypted string.</returns>
        internal static string Decrypt_Obsolete(string value)
        {
            return Cryptography.Decrypt_Obsolete(value);
        }

        /// <summary>
        /// The logical drive space available on the current drive of the application directory.
        /// </summary>        
        /// <returns>The available free space (in bytes) on the drive.</returns>
        internal static long GetDriveSpace()
        {
            return FaxAssist.Util.GetDriveSpace();
        }

        /// <summary>
        /// Gets the logical drive space available on the drive for a specified directory in the UNC or local path.
        /// </summary>        
        /// <param name="directoryName">The directory to determine disk space information.</param>
        /// <returns>The logical drive space on the disk.</returns>
        internal static long GetDriveSpaceEx(string directoryName)
        {
            return FaxAssist.Util.GetDriveSpaceEx(directoryName);
        }

        /// <summary>
        /// Validates whether there is at least 100 MBs space on the drive.
        /// </summary>
        /// <returns>Boolean value indicating whether the drive space has at least 100 MBs of space or not.</returns>
        internal static bool SufficientDriveSpace()
        {
            return FaxAssist.Util.SufficientDriveSpace();
        }

        /// <summary>
        /// Validates whether there is at least 100 MBs space on the mailbox.
        /// </summary>
        /// <param name="directoryName">The directory to determine disk space information.</param>
        /// <returns>Boolean value indicating whether the mailbox drive space has at least 100 MBs of space or not.</returns>
        internal static bool SufficientMailboxSpace(string directoryName)
        {
            return FaxAssist.Util.SufficientMailboxSpace(directoryName);
        }

        /// <summary>
        /// Formats a drive space value to the format of B, KB, MB, GB, or TB.
        /// </summary>
        /// <param name="driveSpace">The original drive space value.</param>
        /// <returns>The drive space value formatted with B, KB, MB, GB, or TB.</returns>
        internal static string FormatDriveSpace(long driveSpace)
        {
            return FaxAssist.Util.FormatDriveSpace(driveSpace);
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

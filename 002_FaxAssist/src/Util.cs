using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;

namespace FaxAssist
{
    /// <summary>
    /// Helpers of the service, shared with the Manager: paths, disk space, DBNull conversions, the
    /// encryption migration, and the header, footer and file name formats of a fax.
    /// </summary>
    public static class Util
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Util));

        /// <summary>
        /// A message id that carries a page number, such as "4711_page2", marks one page of a split
        /// document.
        /// </summary>
        internal static readonly Regex inboundMessageIdRegex = new Regex(@"^(?<messageId>.+)_page(?<currentPage>\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex formatTokenRegex = new Regex(@"\{\w+\}", RegexOptions.Compiled);

        /// <summary>
        /// Characters Windows refuses in a file name, dropped on every system alike.
        /// </summary>
        private static readonly char[] invalidFileNameChars = Path.GetInvalidFileNameChars().Union("\\/:*?\"<>|").ToArray();

        /// <summary>
        /// Always ends with a separator, so callers can append a file name directly.
        /// </summary>
        public static string GetExecutionDirectory()
        {
            FileInfo commandLocation = new FileInfo(Assembly.GetExecutingAssembly().Location);
            return $"{commandLocation.DirectoryName}{Path.DirectorySeparatorChar}";
        }

        /// <summary>
        /// The logical drive space available on the drive of the application directory.
        /// </summary>        
        /// <returns>The available free space (in bytes) on the drive.</returns>
        public static long GetDriveSpace()
        {
            try
            {
                log.Info("Getting drive information of current directory");

                // Only the first character of the directory is used as a drive letter ("/" on
                // Unix). For a UNC directory this is a backslash, DriveInfo throws, and 0 is
                // returned.
                DriveInfo currentDriveInfo = new DriveInfo(GetExecutionDirectory().Substring(0, 1));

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
        public static long GetDriveSpaceEx(string directoryName)
        {
            try
            {
                ulong usedBySpecifiedUser;
                ulong totalDiskSpace;
                ulong totalFreeDiskSpace;

                // kernel32 is there only on Windows; elsewhere the drive holding the folder is asked.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    return new DriveInfo(Path.GetFullPath(directoryName)).AvailableFreeSpace;
                }

                // The first out value is the free space available to the calling user, which quota
                // limits may reduce; this is the value returned.
                if (!GetDiskFreeSpaceEx(directoryName, out usedBySpecifiedUser, out totalDiskSpace, out totalFreeDiskSpace))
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

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Validates whether there is at least 100 MBs space on the drive.
        /// </summary>
        /// <returns>Boolean value indicating whether the drive space has at least 100 MBs of space or not.</returns>
        public static bool SufficientDriveSpace()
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
        public static bool SufficientMailboxSpace(string directoryName)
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
        public static string FormatDriveSpace(long driveSpace)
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

        /// <summary>
        /// Creates the folder when it is not there; false, logged, when that fails.
        /// </summary>
        public static bool CreateDirectory(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    log.Info("Folder: " + directory + " does not exist. Creating folder.");
                    Directory.CreateDirectory(directory);
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error while creating folder: " + directory);
                log.Error("Exception Details", ex);
                return false;
            }
        }

        public static string DBNullToString(object value)
        {
            if (value != null && value != System.DBNull.Value)
            {
                return value.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        public static string DBNullToString(object value, string defaultIfNull)
        {
            if (value != null && value != System.DBNull.Value)
            {
                return value.ToString();
            }
            else
            {
                return defaultIfNull;
            }
        }

        public static bool DBNullToBoolean(object value, bool defaultIfNull)
        {
            bool returnVal = defaultIfNull;
            try
            {
                return value == null || value == System.DBNull.Value ? defaultIfNull : Convert.ToBoolean(value);
            }
            catch
            {
                log.Error("Error converting value to BOOLEAN: " + value.ToString());
                log.Error("Will return default BOOLEAN value: " + defaultIfNull.ToString());
            }
            return returnVal;
        }

        public static int DBNullToInt32(object value, int defaultIfNull)
        {
            int returnVal = defaultIfNull;

            try
            {
                return value == null || value == System.DBNull.Value ? defaultIfNull : Convert.ToInt32(value);
            }
            catch
            {
                log.Error("Error converting value to INTEGER: " + value.ToString());
                log.Error("Will return default INTEGER value: " + defaultIfNull.ToString());
            }
            return returnVal;
        }

        public static DateTimeOffset DBNullToDateTimeOffset(Object value, DateTimeOffset result)
        {
            DateTimeOffset returnResult;
            try
            {
                if (value == null || value == DBNull.Value) return result;

                returnResult = DateTimeOffset.Parse(value.ToString());
                return returnResult;
            }
            catch (Exception)
            {
                return result;
            }
        }

        /// <summary>
        /// Checks encrypted data encrypted using old logic, migrates the data to new encryption logic
        /// Case 1: encrypted using old logic and valid data, it returns true with new logic encrypted data in out parameter encryptedDataNewLogic
        /// Case 2: encrypted using new logic and valid data, it returns true with the given data in out parameter encryptedDataNewLogic
        /// Case 3: Not encrypted and valid data, it returns true when encrypted, with new logic encrypted data in out parameter encryptedDataNewLogic
        /// </summary>
        /// <param name="encryptedDataOldLogic">Encrypted data with old logic</param>
        /// <param name="encryptedDataNewLogic">Encrypted Data with new logic</param>
        /// <returns>True/False</returns>
        public static bool IsEncryptionLogicChanged(string encryptedDataOldLogic, out string encryptedDataNewLogic)
        {
            string Func = "IsEncryptionLogicChanged";
            log.Debug(">>>" + Func);

            encryptedDataNewLogic = string.Empty;
            bool isLogicChanged = true;
            string decryptedData = string.Empty;

            try
            {
                //If the given data is null then return false.
                if (string.IsNullOrEmpty(encryptedDataOldLogic))
                {
                    return false;
                }
                try
                {
                    //First try to decrypt with new logic
                    decryptedData = Cryptography.Decrypt(encryptedDataOldLogic, String.Empty);
                    isLogicChanged = !string.IsNullOrEmpty(decryptedData);

                    //If it is decrypted properly then the data is encrypted with new encryption logic, Return the orginal data as it is to avoid unnecssary encryption
                    if (isLogicChanged)
                    {
                        log.DebugFormat("Encrypted data already using new logic");
                        encryptedDataNewLogic = encryptedDataOldLogic;
                        return true;
                    }

                }
                catch
                {
                    isLogicChanged = false;
                }

                //If unable to decrypt with new logic, call Old Decrypt and try to decrypt it using old logic
                if (!isLogicChanged)
                {
                    try
                    {
                        decryptedData = Cryptography.Decrypt_Obsolete(encryptedDataOldLogic);
                        isLogicChanged = !string.IsNullOrEmpty(decryptedData);
                    }
                    catch
                    {
                        isLogicChanged = false;
                    }
                }               

                if (!isLogicChanged)
                {
                    try
                    {
                        decryptedData = Cryptography.Decrypt_Obsolete(encryptedDataOldLogic, String.Empty); //Decrypt with Emty key Obsolete
                        isLogicChanged = !string.IsNullOrEmpty(decryptedData);
                    }
                    catch
                    {
                        isLogicChanged = false;
                    }
                }

                if (isLogicChanged)
                {
                    encryptedDataNewLogic = Cryptography.Encrypt(decryptedData, FaxAssistService.encryptionKey);//Encrypt It Using Standard Cryptography Logic
                    log.DebugFormat("Migrate encrypted data from old logic to new logic");
                    return true;
                }
                log.DebugFormat("Data not encrypted, encrypting the data.");
                encryptedDataNewLogic = Cryptography.Encrypt(encryptedDataOldLogic, FaxAssistService.encryptionKey);//Encrypt It Using Standard Cryptography Logic
                isLogicChanged = !string.IsNullOrEmpty(encryptedDataNewLogic);
            }
            finally
            {
                log.DebugFormat("<<<{0} ReturnValue={1}", Func, isLogicChanged);
            }
            return isLogicChanged;
        }

        /// <summary>
        /// Fills the {token}s of a header or footer format from the fax; {currentPage} is left for
        /// AddPageInformation, page by page.
        /// </summary>
        internal static string GetFormatFromFaxDocument(FaxDocument faxDocument, string format)
        {
            return FillFormat(faxDocument, format, "G");
        }

        /// <summary>
        /// Fills the {token}s of a file name format; times are written without separators.
        /// </summary>
        internal static string GetFileFormatFromFaxDocument(FaxDocument faxDocument, string format)
        {
            return FillFormat(faxDocument, format, "yyyyMMdd_HHmmss");
        }

        private static string FillFormat(FaxDocument faxDocument, string format, string timeFormat)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "{attachmentName}", faxDocument.DocumentFileName },
                { "{account}", faxDocument.UserId },
                { "{calledNumber}", faxDocument.CalledNumber },
                { "{callerNumber}", faxDocument.CallerNumber },
                { "{completedTime}", faxDocument.CompletedTime.ToString(timeFormat) },
                { "{downloadedTime}", DateTimeOffset.Now.ToString(timeFormat) },
                { "{duration}", faxDocument.Duration },
                { "{messageId}", faxDocument.MessageId },
                { "{randomId}", Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) },
                { "{receivedTime}", faxDocument.ReceivedTime.ToString(timeFormat) },
                { "{resolution}", faxDocument.Resolution },
                { "{senderCSID}", faxDocument.RemoteCSID },
                { "{speed}", faxDocument.Speed },
                { "{timeZoneOffset}", faxDocument.ClientTimeZoneOffset },
                { "{totalPages}", faxDocument.NumberOfPages }
            };

            return formatTokenRegex.Replace(format ?? string.Empty, match => values.TryGetValue(match.Value, out string value) ? value : match.Value);
        }

        /// <summary>
        /// Puts the page number in place of {currentPage}.
        /// </summary>
        internal static string AddPageInformation(string text, int pageNumber)
        {
            return Regex.Replace(text, Regex.Escape("{currentPage}"), pageNumber.ToString(), RegexOptions.IgnoreCase);
        }

        internal static string CleanFileName(string fileName)
        {
            return new string(fileName.Where(c => !invalidFileNameChars.Contains(c)).ToArray());
        }

        /// <summary>
        /// The text of the first element of that name, or null when there is none.
        /// </summary>
        internal static string GetXmlValue(string name, XmlDocument xmlDocument)
        {
            XmlNodeList nodes = xmlDocument.GetElementsByTagName(name);
            return nodes.Count > 0 ? nodes[0].InnerText : null;
        }

        /// <summary>
        /// The time zone of that id, or the local one when the id is empty or not known here.
        /// </summary>
        internal static TimeZoneInfo GetTimeZone(string timeZoneId)
        {
            try
            {
                if (!string.IsNullOrEmpty(timeZoneId))
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("Time zone {0} not found, using the local time zone: {1}", timeZoneId, ex.Message);
            }

            return TimeZoneInfo.Local;
        }

        internal static DateTimeOffset ConvertToClientTimeZone(string timeZoneId, DateTime dateTime)
        {
            // A missing time (MinValue) is kept: moving it to another offset would leave the range.
            if (dateTime == DateTime.MinValue)
            {
                return DateTimeOffset.MinValue;
            }

            return TimeZoneInfo.ConvertTime(new DateTimeOffset(dateTime), GetTimeZone(timeZoneId));
        }

        /// <summary>
        /// Pdf or Tiff from a content type such as "pdf", "application/pdf" or "image/tiff".
        /// </summary>
        internal static DocumentType ConvertToDocumentType(string contentType)
        {
            string type = (contentType ?? string.Empty).ToLower();
            if (type.Contains("pdf"))
            {
                return DocumentType.Pdf;
            }

            return type.Contains("tif") ? DocumentType.Tiff : DocumentType.Unknown;
        }
    }
}

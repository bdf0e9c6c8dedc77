using System.IO;
using FaxAssistManager.AppSettings;

namespace FaxAssistManager.Constants
{
    public static class ApplicationConstants
    {
        /// <summary>Key of the passwords and tokens in MailboxList.xml: the service's own key.</summary>
        public const string HashKey = FaxAssist.FaxAssistService.encryptionKey;

        /// <summary>The service's database file, under its repository folder.</summary>
        public static readonly string DB_NAME = FaxAssist.SqlHelper.databaseFolderName + Path.DirectorySeparatorChar + FaxAssist.SqlHelper.databaseName;

        /// <summary>The folder of the repository where the service puts the faxes it could not deliver.</summary>
        public const string PRINTER_DESTINATION_DIRECTORY = FaxAssist.SqlHelper.failedFolderName;

        public const int Os32Bit = 32;

        public const int Os64Bit = 64;
    }

    public static class Constants
    {
        /// <summary>The service's repository folder (faxrepository), beside the given configuration file; ends with a separator.</summary>
        public static string GetDBLocation(string configPath)
        {
            return configPath.Substring(0, configPath.LastIndexOfAny(new[] { '\\', '/' }) + 1) + FaxAssist.SqlHelper.faxRepoFolderName + Path.DirectorySeparatorChar;
        }

        /// <summary>Whether there is a database whose mailbox list must follow the changes.</summary>
        public static bool UpdateMailboxList()
        {
            return File.Exists(GetDBLocation(FaxAssistManagerConfigurationManager.ConfigPath) + ApplicationConstants.DB_NAME);
        }
    }

    public static class MailboxFlags
    {
        public const string Failed = "Failed";
    }
}

using System.Configuration;
using FaxAssistManager.Helpers;

namespace FaxAssistManager.AppSettings
{
    /// <summary>
    /// The service's configuration file, which the Manager reads and edits; the service is installed in the
    /// Manager's folder.
    /// </summary>
    public static class FaxAssistManagerConfigurationManager
    {
        public static string ConfigPath
        {
            get { return Util.GetExecutionDirectory() + "FaxAssist.exe.config"; }
        }

        /// <summary>Opens the service's configuration file (a file that is not there yet is created on Save).</summary>
        public static Configuration OpenServiceConfiguration()
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = ConfigPath };
            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }
    }

    /// <summary>
    /// Settings of the local SQL Server database that Helpers/SqlHelper works on.
    /// </summary>
    public static class SqlConfigSettings
    {
        /// <summary>Connection string; {0} is the database file.</summary>
        public const string SqlConnStr = @"Data Source=(LocalDB)\MSSQLLocalDB;AttachDbFilename={0};Integrated Security=True";

        /// <summary>Type of the common rows of the Settings table.</summary>
        public const string SqlCommonType = "Common";

        /// <summary>Type of the remote database rows of the Settings table.</summary>
        public const string SQLRemoteDBType = "RemoteDB";

        public static string FailedFaxesPath { get; set; }
    }

    public static class GlobalDefaultValues
    {
        /// <summary>Key of the password that AutoDiscoverViewModel keeps encrypted.</summary>
        public const string BBCodeKey = "<password-encryption-key>";
    }
}

/*
 * Data access for the manager's local SQL Server database and for the service's fax tables. The
 * mailbox and settings methods each open a fresh SqlConnection through OpenConnection and run
 * parameterized statements on a single SqlCommand, which is reused by clearing its parameters
 * between statements. Each of them closes the connection in a finally block. The fax methods go
 * through DatabaseHelpers and take their table and column names from the service's SqlHelper,
 * imported as ServiceSqlHelper. They move rows between the failed and in-progress tables and
 * delete a file from the failed folder once no failed row refers to it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using FaxAssistManager.AppSettings;
using log4net;
using FaxAssistManager.Constants;
using SQLRepository;
using ServiceSqlHelper = FaxAssist.SqlHelper;

namespace FaxAssistManager.Helpers
{
    public class SqlHelper
    {

        private static ILog log = LogManager.GetLogger(typeof(SqlHelper));

        /// <summary>
        /// Finds the mailbox by OldAccountName, the name it is currently stored under, so a rename
        /// works: the UPDATE matches the old name and writes the new AccountName. The method then
        /// deletes every MailboxFlag row of that ID and inserts the Failed flag again only when
        /// IsFailedFaxArchived is set, so the flag rows end up matching the model.
        /// </summary>
        public static void UpdateLocalSqlMailbox(FaxAmdinWinService.Models.Mailbox mb)
        {
            string sql;
            Int64 accountId;
            SqlConnection sqlConnection;
            SqlHelper.OpenConnection(out sqlConnection);
            try
            {
                sql = "SELECT ID FROM Mailbox WHERE AccountName = @AccountName";
                SqlCommand cmd = new SqlCommand(sql, sqlConnection);
                cmd.Parameters.Add(new SqlParameter("AccountName", mb.OldAccountName ?? String.Empty));
                // ExecuteScalar returns null when no row matches. A null OldAccountName is sent as
                // an empty string, which matches only a mailbox stored with an empty name.
                Object t = cmd.ExecuteScalar();
                if (t == null)
                {
                    throw new InvalidOperationException("No mailbox named " + mb.OldAccountName);
                }
                // The numeric ID is kept because the flag rows below are keyed by MailboxID rather
                // than by account name.
                accountId = Convert.ToInt64(t);
                sql = "UPDATE [dbo].[Mailbox] SET [MailboxType]=@MailboxType,[ForwardTiff]=@ForwardTiff,[ImapPort]=@ImapPort,[AccountName]=@AccountName,[ArchiveMailbox]=@ArchiveMailbox,[AuthType]=@AuthType,[Domain]=@Domain,[Password]=@EncryptedPassword,[PrinterName]=@PrinterName,[PurgeDays]=@PurgeDays,[MaxMessages]=@MaxMessages,[Server]=@Server,[UseSSL]=@EnableSSL,[Username]=@Username,[HeaderFormat]=@HeaderFormat,[FooterFormat]=@FooterFormat,[FileStorageLocation]=@FileStorageLocation WHERE AccountName=@OldAccountName";
                cmd.CommandText = sql;
                // The command object is reused, so the lookup's @AccountName has to be removed
                // before the UPDATE adds its own parameter of the same name.
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("OldAccountName", mb.OldAccountName ?? String.Empty));
                cmd.Parameters.Add(new SqlParameter("MailboxType", mb.MailboxType));
                cmd.Parameters.Add(new SqlParameter("ForwardTiff", mb.ForwardTiff));
                // Null optional text fields are sent as empty strings, not DBNull. MailboxType,
                // ForwardTiff, AccountName, PrinterName, Server, UseSsl and Username are passed as
                // they are.
                cmd.Parameters.Add(new SqlParameter("ImapPort", mb.ImapPort == null ? "" : mb.ImapPort));
                cmd.Parameters.Add(new SqlParameter("AccountName", mb.AccountName));
                cmd.Parameters.Add(new SqlParameter("ArchiveMailbox", mb.ArchiveMailbox == null ? "" : mb.ArchiveMailbox));
                cmd.Parameters.Add(new SqlParameter("AuthType", mb.AuthType == null ? "" : mb.AuthType));
                cmd.Parameters.Add(new SqlParameter("Domain", mb.Domain == null ? "" : mb.Domain));
                cmd.Parameters.Add(new SqlParameter("EncryptedPassword", mb.EncryptedPassword == null ? "" : mb.EncryptedPassword));
                cmd.Parameters.Add(new SqlParameter("PrinterName", mb.PrinterName));
                // A missing PurgeFailedFaxDays falls back to 7 and a missing TryGetNewFaxCount
                // falls back to 20. These are the same defaults the main view model applies when
                // it reads PurgeDays and MaxMessages.
                cmd.Parameters.Add(new SqlParameter("PurgeDays", mb.PurgeFailedFaxDays == null ? 7 : mb.PurgeFailedFaxDays));
                cmd.Parameters.Add(new SqlParameter("MaxMessages", mb.TryGetNewFaxCount == null ? 20 : mb.TryGetNewFaxCount));
                cmd.Parameters.Add(new SqlParameter("Server", mb.Server));
                // The model's UseSsl is bound to the parameter named @EnableSSL, which the SQL
                // writes into the UseSSL column.
                cmd.Parameters.Add(new SqlParameter("EnableSSL", mb.UseSsl));
                cmd.Parameters.Add(new SqlParameter("Username", mb.Username));
                cmd.Parameters.Add(new SqlParameter("HeaderFormat", mb.HeaderFormat == null ? "" : mb.HeaderFormat));
                cmd.Parameters.Add(new SqlParameter("FooterFormat", mb.FooterFormat == null ? "" : mb.FooterFormat));
                cmd.Parameters.Add(new SqlParameter("FileStorageLocation", mb.FileStorageLocation == null ? "" : mb.FileStorageLocation));
                cmd.ExecuteNonQuery();

                // All flags of the mailbox are removed first, so turning IsFailedFaxArchived off
                // drops an existing Failed flag instead of leaving it behind.
                sql = "DELETE FROM [MailboxFlag] WHERE MailboxID=@accountId";
                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("accountId", accountId));
                cmd.ExecuteNonQuery();

                if (mb.IsFailedFaxArchived)
                {
                    sql = "INSERT INTO [MailboxFlag](MailboxID,Flag,Value) VALUES (@MailboxID,@Flag,@Value)";
                    cmd.CommandText = sql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new SqlParameter("MailboxID", accountId));
                    // The flag is stored as MailboxFlags.Failed with the text value "True"; no row
                    // is written for false.
                    cmd.Parameters.Add(new SqlParameter("Flag", MailboxFlags.Failed));
                    cmd.Parameters.Add(new SqlParameter("Value", "True"));
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(ref sqlConnection);
            }
        }



        /// <summary>
        /// Inserts a mailbox row with the same column mapping and the same null defaults as
        /// UpdateLocalSqlMailbox, reads back the new identity, and adds the Failed flag row when
        /// IsFailedFaxArchived is set. The model's EncryptedPassword is written to the Password
        /// column as it stands.
        /// </summary>
        public static void AddLocalSqlMailbox(FaxAmdinWinService.Models.Mailbox mb)
        {
            string sql;
            Int64 accountId;
            SqlConnection sqlConnection;
            SqlHelper.OpenConnection(out sqlConnection);
            try
            {
                // The trailing SELECT CAST(SCOPE_IDENTITY() AS BIGINT) runs in the same batch, so
                // ExecuteScalar returns the identity of the row just inserted, and the flag insert
                // below can reference it.
                sql = "INSERT INTO[dbo].[Mailbox]([MailboxType],[ForwardTiff],[ImapPort],[AccountName],[ArchiveMailbox],[AuthType],[Domain],[Password],[PrinterName],[PurgeDays],[MaxMessages],[Server],[UseSSL],[Username],[HeaderFormat],[FooterFormat],[FileStorageLocation]) VALUES(@MailboxType,@ForwardTiff,@ImapPort,@AccountName,@ArchiveMailbox,@AuthType,@Domain,@Password,@PrinterName,@PurgeDays,@MaxMessages,@Server,@EnableSSL,@Username,@HeaderFormat,@FooterFormat,@FileStorageLocation);SELECT CAST(SCOPE_IDENTITY() AS BIGINT)";
                SqlCommand cmd = new SqlCommand(sql, sqlConnection);

                cmd.Parameters.Add(new SqlParameter("MailboxType", mb.MailboxType));
                cmd.Parameters.Add(new SqlParameter("ForwardTiff", mb.ForwardTiff));
                cmd.Parameters.Add(new SqlParameter("ImapPort", mb.ImapPort == null ? "" : mb.ImapPort));
                cmd.Parameters.Add(new SqlParameter("AccountName", mb.AccountName));
                cmd.Parameters.Add(new SqlParameter("ArchiveMailbox", mb.ArchiveMailbox == null ? "" : mb.ArchiveMailbox));
                cmd.Parameters.Add(new SqlParameter("AuthType", mb.AuthType == null ? "" : mb.AuthType));
                cmd.Parameters.Add(new SqlParameter("Domain", mb.Domain == null ? "" : mb.Domain));
                cmd.Parameters.Add(new SqlParameter("Password", mb.EncryptedPassword == null ? "" : mb.EncryptedPassword));
                cmd.Parameters.Add(new SqlParameter("PrinterName", mb.PrinterName));
                cmd.Parameters.Add(new SqlParameter("PurgeDays", mb.PurgeFailedFaxDays == null ? 7 : mb.PurgeFailedFaxDays));
                cmd.Parameters.Add(new SqlParameter("MaxMessages", mb.TryGetNewFaxCount == null ? 20 : mb.TryGetNewFaxCount));
                cmd.Parameters.Add(new SqlParameter("Server", mb.Server));
                cmd.Parameters.Add(new SqlParameter("EnableSSL", mb.UseSsl));
                cmd.Parameters.Add(new SqlParameter("Username", mb.Username));
                cmd.Parameters.Add(new SqlParameter("HeaderFormat", mb.HeaderFormat == null ? "" : mb.HeaderFormat));
                cmd.Parameters.Add(new SqlParameter("FooterFormat", mb.FooterFormat == null ? "" : mb.FooterFormat));
                cmd.Parameters.Add(new SqlParameter("FileStorageLocation", mb.FileStorageLocation == null ? "" : mb.FileStorageLocation));


                Object t = cmd.ExecuteScalar();
                accountId = Convert.ToInt64(t);

                if (mb.IsFailedFaxArchived)
                {
                    sql = "INSERT INTO [MailboxFlag](MailboxID,Flag,Value) VALUES (@MailboxID,@Flag,@Value)";
                    cmd.CommandText = sql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new SqlParameter("MailboxID", accountId));
                    cmd.Parameters.Add(new SqlParameter("Flag", MailboxFlags.Failed));
                    cmd.Parameters.Add(new SqlParameter("Value", "True"));
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(ref sqlConnection);
            }
        }

        /// <summary>
        /// Formats SqlConfigSettings.SqlConnStr with the database folder (derived from the
        /// configuration path) followed by ApplicationConstants.DB_NAME, then opens the connection.
        /// The caller owns the open connection and must hand it to CloseConnection. If Open throws,
        /// nothing is assigned and the caller's try/finally is never entered.
        /// </summary>
        static void OpenConnection(out SqlConnection pSQLConnection)
        {
            string configPath = Constants.Constants.GetDBLocation(FaxAssistManagerConfigurationManager.ConfigPath);

            SqlConnection sqlConnection = new SqlConnection(string.Format(SqlConfigSettings.SqlConnStr, configPath + ApplicationConstants.DB_NAME));
            sqlConnection.Open();
            pSQLConnection = sqlConnection;
        }

        /// <summary>
        /// A null connection is tolerated. The reference is closed but not set to null.
        /// </summary>
        static void CloseConnection(ref SqlConnection pSQLConnection)
        {
            if (pSQLConnection != null)
                pSQLConnection.Close();
        }

        /// <summary>
        /// Deletes the mailbox row whose AccountName matches, but only when
        /// Constants.UpdateMailboxList() returns true; otherwise the call does nothing. MailboxFlag
        /// rows of that mailbox are not touched here.
        /// </summary>
        public static void DeleteLocalSqlMailbox(MailFaxDetails mf)
        {
            if (Constants.Constants.UpdateMailboxList())
            {
                string sql;
                SqlConnection sqlConnection;
                SqlHelper.OpenConnection(out sqlConnection);
                try
                {
                    sql = "DELETE FROM Mailbox WHERE AccountName = @AccountName";
                    SqlCommand cmd = new SqlCommand(sql, sqlConnection);
                    cmd.Parameters.Add(new SqlParameter("AccountName", mf.AccountName ?? String.Empty));
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    CloseConnection(ref sqlConnection);
                }
            }
        }

        /// <summary>
        /// Opens a connection just long enough to construct a SchemaValidator with the sender and
        /// that connection. The finally block closes the connection as soon as the constructor
        /// returns, so any work the validator does with it has to happen during construction.
        /// </summary>
        public static void ValidateDatabase(object sender)
        {
            SqlConnection sqlConnection;
            SqlHelper.OpenConnection(out sqlConnection);
            try
            {
                SchemaValidator validator = new SchemaValidator(sender, sqlConnection);
            }
            finally
            {
                CloseConnection(ref sqlConnection);
            }
        }

        /// <summary>
        /// Reads two groups of Settings rows with one command. First comes the first row of the
        /// common type: its Value becomes the "WebServiceServer" entry, and its G2RegID and IsPro
        /// columns are copied into AuthenticationService.ConfigSettings. Then every row of the
        /// remote database type is added as a Key-to-Value pair. A non-null key narrows both reads
        /// to that Key. When nothing matches, the method returns an empty dictionary and leaves
        /// ConfigSettings unchanged.
        /// </summary>
        public static Dictionary<string, string> GetCommonSettings(string key = null)
        {
            Dictionary<string, string> commonSettings = new Dictionary<string, string>();
            string sql;
            SqlConnection sqlConnection;
            SqlHelper.OpenConnection(out sqlConnection);
            try
            {
                sql = "SELECT * FROM [Settings] WHERE [Type]=@Type";
                // The Key filter is appended to the SQL text that both reads share, so it applies
                // to both; between the reads only the @Type value changes.
                if (key != null)
                    sql = sql + " AND [Key]=@Key";
                SqlCommand cmd = new SqlCommand(sql,sqlConnection);
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("Type", SqlConfigSettings.SqlCommonType));
                if (key != null)
                    cmd.Parameters.Add(new SqlParameter("Key", key));

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // Only the first common-type row is read. Without a key filter, which row that
                    // is depends on the order the database returns them in.
                    if (reader.Read())
                    {
                        commonSettings.Add("WebServiceServer", reader["Value"].ToString());

                        Object srno = reader["G2RegID"];
                        // A missing or DBNull serial becomes null. Likewise a missing or DBNull
                        // IsPro becomes false on the next line.
                        AuthenticationService.ConfigSettings.PhaxioAccountSerialNumber = srno == null || srno == DBNull.Value ? null : Convert.ToString(srno);

                        Object stdVsPro = reader["IsPro"];
                        AuthenticationService.ConfigSettings.IsPhaxioPro = stdVsPro == null || stdVsPro == DBNull.Value ? false : Convert.ToBoolean(stdVsPro);
                    }
                }

                // The command text is left as it is; the parameters are rebuilt so that @Type
                // carries the remote database type.
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("Type", SqlConfigSettings.SQLRemoteDBType));
                if (key != null)
                    cmd.Parameters.Add(new SqlParameter("Key", key));

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Dictionary.Add throws on a duplicate key, which includes a remote row
                        // whose Key is "WebServiceServer" when the first read already added that
                        // entry.
                        commonSettings.Add(reader["Key"].ToString(), reader["Value"].ToString());
                    }
                }
            }
            finally
            {
                CloseConnection(ref sqlConnection);
            }
            return commonSettings;
        }

        /// <summary>
        /// Upserts one common-type setting. An UPDATE is tried first; when it touches zero rows, an
        /// INSERT runs with the same three parameters, which are still bound to the command.
        /// Example: the first call for a new key updates nothing and inserts the row, and later
        /// calls update that row.
        /// </summary>
        public static void UpdateCommonSettings(string key, string value)
        {
            string sql;
            SqlConnection sqlConnection;
            SqlHelper.OpenConnection(out sqlConnection);
            try
            {
                sql = "UPDATE [dbo].[Settings] SET [Value] = @Value WHERE [Type]=@Type and [Key]=@Key";
                SqlCommand cmd = new SqlCommand(sql, sqlConnection); 
                cmd.Parameters.Add(new SqlParameter("Type", SqlConfigSettings.SqlCommonType));
                cmd.Parameters.Add(new SqlParameter("Key", key));
                cmd.Parameters.Add(new SqlParameter("Value", value));
                if (cmd.ExecuteNonQuery() == 0)
                {
                    sql = "INSERT INTO [dbo].[Settings] ([Type],[Key],[Value]) VALUES (@Type, @Key, @Value)";
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(ref sqlConnection);
            }
        }

        /// <summary>
        /// Integer overload that stores the number as its text, for example 20 is stored as "20".
        /// </summary>
        public static void UpdateCommonSettings(string key,Int32 value)
        {
            UpdateCommonSettings(key, Convert.ToString(value));
        }

        /// <summary> Get Failed faxes path location </summary>
        public static String GetFailedFaxesPath()
        {
            // The first time SqlConfigSettings.FailedFaxesPath is empty, it is set to the database
            // folder plus PRINTER_DESTINATION_DIRECTORY and a separator; later calls reuse that
            // cached value, and a path set elsewhere is used as is.
            String failedFaxPath = String.Empty;

            // The service's failed folder (faxrepository/failed/<user>/).
            if (String.IsNullOrEmpty(SqlConfigSettings.FailedFaxesPath) == true)
            {
                SqlConfigSettings.FailedFaxesPath = Constants.Constants.GetDBLocation(FaxAssistManagerConfigurationManager.ConfigPath) + ApplicationConstants.PRINTER_DESTINATION_DIRECTORY + Path.DirectorySeparatorChar;
            }

            failedFaxPath = SqlConfigSettings.FailedFaxesPath;

            // Makes sure the path ends with a separator, for example C:\data\failed becomes
            // C:\data\failed\, so callers can append file names directly.
            failedFaxPath = failedFaxPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? failedFaxPath : failedFaxPath + Path.DirectorySeparatorChar;

            return failedFaxPath;
        }

        // Columns of the service's fax tables.
        internal static string faxIdColName => ServiceSqlHelper.faxIdColName;
        internal static string faxLocColName => ServiceSqlHelper.faxLocColName;
        internal static string usernameColName => ServiceSqlHelper.usernameColName;
        internal static string msgIdColName => ServiceSqlHelper.msgIdColName;
        internal static string outputTypeColName => ServiceSqlHelper.outputTypeColName;
        internal static string outputLocColName => ServiceSqlHelper.outputLocColName;

        /// <summary> Connects to the service's database; false when there is none yet </summary>
        public static bool ConnectDatabase()
        {
            // Builds the full database file path (folder from the configuration path plus DB_NAME)
            // and returns whatever DatabaseHelpers.ConnectDatabase returns for it.
            return DatabaseHelpers.ConnectDatabase(Constants.Constants.GetDBLocation(FaxAssistManagerConfigurationManager.ConfigPath) + ApplicationConstants.DB_NAME);
        }

        /// <summary> The faxes the service has still to deliver </summary>
        public static DataTable GetProcessingRecords()
        {
            // A null result from DatabaseHelpers is replaced by an empty DataTable, so callers
            // bind to zero rows instead of null.
            return DatabaseHelpers.GetDataTableForDBTable(ServiceSqlHelper.inprogresstableName, true) ?? new DataTable();
        }

        /// <summary> The faxes the service gave up on </summary>
        public static DataTable GetFailedRecords()
        {
            // Same null-to-empty rule as GetProcessingRecords, applied to the failed table.
            return DatabaseHelpers.GetDataTableForDBTable(ServiceSqlHelper.failedTableName, true) ?? new DataTable();
        }

        /// <summary>
        /// Hands a failed fax back to the service: its file back into the processing folder, its row back into the
        /// manifest as pending with the service's MaxAttempt attempts.
        /// </summary>
        public static bool MovingFaxesToProcessing(DataRow dr)
        {
            // The order matters. The file is copied first, then the row is moved, and the failed
            // file is deleted last, and only when no failed row still points to it. If MoveRecords
            // fails, the copy stays in the document folder and the failed file is kept. Any
            // exception, for example a missing source file in File.Copy, is logged and reported as
            // false.
            try
            {
                string failedLocation = Common.DBNullToString(dr[faxLocColName]);
                string documentFolder = ServiceSqlHelper.GetDocumentFolderPath() + Common.DBNullToString(dr[usernameColName]) + Path.DirectorySeparatorChar;
                string faxLocation = documentFolder + Path.GetFileName(failedLocation);
                log.InfoFormat("Moving fax {0} back to processing: {1}", dr[faxIdColName], faxLocation);
                Directory.CreateDirectory(documentFolder);
                // Overwrite is true, so a file of the same name already in the processing folder
                // is replaced.
                File.Copy(failedLocation, faxLocation, true);

                // MaxAttempt is read from the service's own configuration file. A missing key
                // gives null, and 10 is passed to DBNullToInt32 as the fallback.
                string maxAttempt = FaxAssistManagerConfigurationManager.OpenServiceConfiguration().AppSettings.Settings["MaxAttempt"]?.Value;
                Dictionary<string, object> values = new Dictionary<string, object>
                {
                    { ServiceSqlHelper.statusColName, FAXSTATUS.Pending.ToString() },
                    { ServiceSqlHelper.attemptColName, FaxAssist.Util.DBNullToInt32(maxAttempt, 10) },
                    { ServiceSqlHelper.processedOnColName, DateTime.Now.ToString() },
                    { faxLocColName, faxLocation }
                };
                // The values dictionary supplies those columns for the moved row: status Pending,
                // the attempt count, the processed time as local DateTime text, and the new file
                // location.
                if (!DatabaseHelpers.MoveRecords(ServiceSqlHelper.failedTableName, ServiceSqlHelper.inprogresstableName, Common.DBNullToString(dr[faxIdColName]), true, values))
                {
                    log.Error("Error while moving the fax back to processing");
                    return false;
                }

                // Runs after the move, so the existence check no longer finds this fax's own
                // failed row.
                DeleteFailedFile(failedLocation);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error while moving the fax back to processing", ex);
                return false;
            }
        }

        /// <summary> Deletes failed faxes: faxPaths[i] is the file of faxIds[i] </summary>
        public static void DeleteRecords(List<int> faxIds, List<string> faxPaths)
        {
            // Both lists are walked by the same index, so faxPaths must be at least as long as
            // faxIds. A delete that returns null skips that fax's file, and the loop carries on
            // with the rest.
            for (int i = 0; i < faxIds.Count; i++)
            {
                if (DatabaseHelpers.ExecuteQuery("DELETE FROM " + ServiceSqlHelper.failedTableName + " WHERE " + faxIdColName + " = @p0", faxIds[i]) == null)
                {
                    log.ErrorFormat("Error while deleting the failed fax {0}", faxIds[i]);
                    continue;
                }

                // The file is removed only if no other failed row still shares its path.
                DeleteFailedFile(faxPaths[i]);
            }
        }

        /// <summary> Deletes a file of the failed folder once no failed fax refers to it </summary>
        private static void DeleteFailedFile(string faxLocation)
        {
            // Looks for failed rows that still refer to the path. A null result, meaning the query
            // failed, keeps the file, and so does any remaining row; a file that is already gone
            // is skipped.
            DataTable dt = DatabaseHelpers.ExecuteQuery("SELECT " + faxIdColName + " FROM " + ServiceSqlHelper.failedTableName + " WHERE " + faxLocColName + " = @p0", faxLocation);
            if (dt != null && dt.Rows.Count == 0 && File.Exists(faxLocation))
            {
                log.InfoFormat("Deleting the file {0}", faxLocation);
                File.Delete(faxLocation);
            }
        }
    }
}

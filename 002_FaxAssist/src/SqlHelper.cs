using System.Data;
using System.Linq;
using System.Collections.Generic;
using SQLRepository;
using log4net;
using System;
using System.Configuration;
using System.IO;

namespace FaxAssist
{
    /// <summary>
    /// Keeps the local fax database: an in-progress manifest table, completed and failed tables
    /// with the same columns, and an error log table.
    /// </summary>
    internal static class SqlHelper
    {       
        private static readonly ILog log = LogManager.GetLogger("SqlHelper");

        internal const string databaseName = "faxrepository";
        internal const string inprogresstableName = "faxmanifest";
        internal const string failedTableName = "failedfaxes";
        private const string logTableName = "errorlog";
        private const string completedTableName = "processedfaxes";

        internal const string faxRepoFolderName = "faxrepository";
        internal const string databaseFolderName = "database";
        private const string documentFolderName = "processing";
        internal const string failedFolderName = "failed";

        private static string dbPath = string.Empty;
        private static string currentDirectory = string.Empty;

        internal static int maxAttempt;

        internal static string faxIdColName = "FaxId";
        internal static string recIdColName = "RecId";
        internal static string msgIdColName = "MessageId";
        internal static string usernameColName = "Username";
        internal static string receivedOnColName = "ReceivedOn";
        internal static string outputTypeColName = "OutputType";
        internal static string processedOnColName = "ProcessedOn";
        internal static string statusColName = "Status";
        internal static string attemptColName = "AvailableAttempt";
        internal static string conditionColName = "Condition";
        internal static string faxLocColName = "FaxLocation";
        internal static string outputLocColName = "OutputLocation";
        internal static string reasonColName = "Reason";
        internal static string pagesColName = "Pages";
        internal static string callerNoColName = "CallerNumber";
        internal static string calledNoColName = "CalledNumber";

        internal static string logIDColName = "LogId";
        internal static string logAttemptColName = "Attempt";

        /// <summary>
        /// Runs once before first use, so maxAttempt is fixed for the life of the process; a config
        /// change takes effect only after a restart.
        /// </summary>
        static SqlHelper()
        {
            // Check the log file status
            if (currentDirectory == string.Empty)
            {
                // The folder paths are built by plain concatenation onto this value, so they only
                // join correctly if it ends with a path separator.
                currentDirectory = Util.GetExecutionDirectory();
            }

            // Get the number of attempt from config file
            if(!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MaxAttempt"]))
            {
                // A MaxAttempt setting that is present but cannot be read as a number also falls
                // back to 10.
                maxAttempt = Util.DBNullToInt32(ConfigurationManager.AppSettings["MaxAttempt"], 10);
            }
            else
            {
                maxAttempt = 10;
            }
        }

        /// <summary>
        /// This method is used for create a database which is used for storing the records.
        /// </summary>
        public static void CreateDatabase()
        {
            try
            {
                // dbPath is set only here, so ConnectDatabase must run after CreateDatabase or it
                // builds its connection path from an empty string.
                dbPath = currentDirectory + faxRepoFolderName + Path.DirectorySeparatorChar + databaseFolderName;
                log.Info("Creating the databse in the location: " + dbPath);
                // Failures are logged but never returned or rethrown, so callers carry on even
                // when no database exists.
                bool isDbCreated = DatabaseHelpers.CreateDatabase(databaseName, dbPath);

                if (!isDbCreated)
                {
                    log.Error("Error while creating the database");
                    return;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while creating the database", ex);
            }
        }

        /// <summary>
        /// This method is used for connecting a database for performing the operations.
        /// </summary>
        public static void ConnectDatabase()
        {
            try
            {
                string connectionString = dbPath + Path.DirectorySeparatorChar + databaseName;
                log.Info("Connecting the database from location: " + connectionString);
                // A failed connection is only logged, at info level; later queries will then fail
                // on their own.
                bool isConnected = DatabaseHelpers.ConnectDatabase(connectionString);
                if(!isConnected)
                {
                    log.Info("Error while connecting to the database");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while connecting the database");
                log.Error("Exception Details", ex);
            }
        }

        /// <summary>
        /// This method is used for creating a table which is used for storing the records.
        /// </summary>
        public static bool CreateTable()
        {
            try
            {
                log.Info("Creating columns collection for database");
                // FaxId auto-increments in the manifest table, which assigns the id that later
                // moves and updates match on.
                List<FaxFields> fields = new List<FaxFields>
                {
                    new FaxFields{ AutoIncrement=true, IsPrimary=true,FieldName = faxIdColName,FieldType = "INTEGER" },
                    new FaxFields{ FieldName = msgIdColName,FieldType = "VARCHAR" },
                    new FaxFields{ FieldName = usernameColName,FieldType = "VARCHAR" },
                    new FaxFields{ FieldName = faxLocColName,FieldType = "VARCHAR" },
                    new FaxFields{ FieldName = receivedOnColName,FieldType = "VARCHAR" },
                    new FaxFields{ FieldName = callerNoColName,FieldType = "VARCHAR"},
                    new FaxFields{ FieldName = calledNoColName,FieldType = "VARCHAR"},
                    new FaxFields{ FieldName = pagesColName,FieldType = "VARCHAR"},
                    new FaxFields{ FieldName = outputLocColName,FieldType = "VARCHAR"},
                    new FaxFields{ FieldName = outputTypeColName,FieldType = "VARCHAR"},
                    new FaxFields{ FieldName = attemptColName,FieldType = "INTEGER"},
                    new FaxFields{ FieldName = processedOnColName,FieldType = "VARCHAR" },
                    new FaxFields{ FieldName = statusColName,FieldType = "VARCHAR"},
                    new FaxFields{ FieldName = reasonColName,FieldType = "VARCHAR"}
                };

                // Columns for the error log table; FaxId and MessageId link each entry back to its
                // fax.
                List<FaxFields> logFields = new List<FaxFields>
                {
                    new FaxFields{ AutoIncrement=true,IsPrimary=true,FieldName = logIDColName,FieldType = "INTEGER" },
                    new FaxFields{ FieldName = faxIdColName,FieldType = "INTEGER" },
                    new FaxFields{ FieldName = msgIdColName,FieldType = "VARCHAR" },
                    new FaxFields{ FieldName = usernameColName,FieldType = "VARCHAR" },
                    new FaxFields{ FieldName = processedOnColName,FieldType = "VARCHAR" },
                    new FaxFields{ FieldName = logAttemptColName,FieldType = "INTEGER" },
                    new FaxFields{ FieldName = reasonColName,FieldType = "VARCHAR"},
                };

                log.Info("Creating the table in database");
                // The tables are created in a chain, and a failure stops the later ones from being
                // attempted. The return value reports only the last table that was attempted.
                bool isCreated = DatabaseHelpers.CreateTable(inprogresstableName, fields);
                if (isCreated)
                {
                    log.Info("Table to store processing faxes has been created");
                    // The same field list is reused for the completed and failed tables. FaxId is
                    // made a plain column there so a moved row keeps the id it had in the manifest
                    // instead of getting a new one.
                    FaxFields col = fields.FirstOrDefault(row => row.FieldName == faxIdColName);
                    col.AutoIncrement = false;
                    col.IsPrimary = false;

                    isCreated = DatabaseHelpers.CreateTable(completedTableName, fields);
                    if (isCreated)
                    {
                        log.Info("Table to store processed faxes has been created");
                        isCreated = DatabaseHelpers.CreateTable(failedTableName, fields);
                        if (isCreated)
                        {
                            log.Info("Table to store failed faxes has been created");
                            isCreated = DatabaseHelpers.CreateTable(logTableName, logFields);
                            if (isCreated)
                            {
                                log.Info("Table to store log information of faxes has been created");
                            }
                            else
                            {
                                log.Info("Error while creating table to store log in database");
                            }
                        }
                        else
                        {
                            log.Info("Error while creating table to store failed faxes in database");
                        }
                    }
                    else
                    {
                        log.Info("Error while creating table to store processed faxes in database");
                    }
                }
                else
                {
                    log.Info("Error while creating table to store processing faxes in database");
                }

                // True only when all four tables were created.
                return isCreated;
            }
            catch (Exception ex)
            {
                log.Error("Error while creating the database");
                log.Error("Exception Details", ex);
                return false;
            }
        }

        /// <summary>
        /// This method is used for inserting the inbound faxes and its metadata details in a datatable which is used for inserting a faxes and its metadata to database.
        /// </summary>
        /// <param name="dataTable">Object of datatable which is used for inserting a faxes and its metadata to database</param>
        /// <param name="fileLocation">Location of stored faxes</param>
        /// <param name="mailbox">Mailbox credentials object for storing a faxes and its metadata to database</param>
        /// <param name="isMetadata">Whether the file is metadata, which is not printed</param>
        /// <returns>Is successfully inserted the row in datatable></returns>
        public static bool InsertInboundFaxDetails(ref DataTable dataTable, string fileLocation, Mailbox mailbox, FaxDocument faxDocument, bool isMetadata = false)
        {
            try
            {
                log.Info("Inserting the inbound fax details in the datatable");
                // One fax can produce several rows: one per storage location and, when printing is
                // on, one more for the printer. Metadata files are never printed.
                if (mailbox.StoreFile)
                {
                    InsertDetailsForStorage(ref dataTable, fileLocation, mailbox, faxDocument);
                }

                if (mailbox.PrintDocument && !isMetadata)
                {
                    InsertDetailsForPrinter(ref dataTable, fileLocation, mailbox, faxDocument);
                }

                log.Info("Fax details inserted successfully in the datatable");
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error while inserting to datatable");
                log.Error("Exception Details", ex);
                return false;
            }
        }

        /// <summary>
        /// This method is used for inserting the faxes and its metadata details in a datatable which is used for inserting a faxes and its metadata to database.
        /// </summary>
        /// <param name="dataTable">Object of datatable which is used for inserting a faxes and its metadata to database</param>
        /// <param name="fileLocation">Location of stored faxes</param>
        /// <param name="mailbox">Mailbox credentials object for storing a faxes and its metadata to database</param>
        /// <param name="isMetadata">Whether the file is metadata, which is not printed</param>
        /// <returns>Is successfully inserted the row in datatable></returns>
        public static bool InsertImapFaxDetails(ref DataTable dataTable, string fileLocation, Mailbox mailbox, FaxDocument faxDocument, bool isMetadata = false)
        {
            try
            {
                log.Info("Inserting the imap fax details in the datatable");
                if (mailbox.StoreFile)
                {
                    InsertDetailsForStorage(ref dataTable, fileLocation, mailbox, faxDocument);
                }

                // Only a TIFF gets a printer row.
                if (mailbox.PrintDocument && !isMetadata)
                {
                    // This is a substring match on the whole path, so ".tiff" and any path that
                    // contains ".tif" anywhere both pass.
                    if (!fileLocation.ToLower().Contains(".tif"))
                    {
                        log.Warn("Attachment must be a TIFF image. Will not print document");
                    }
                    else
                    {
                        InsertDetailsForPrinter(ref dataTable, fileLocation, mailbox, faxDocument);
                    }
                }

                log.Info("Fax details inserted successfully in the datatable");
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error while inserting to datatable");
                log.Error("Exception Details", ex);
                return false;
            }
        }

        /// <summary>
        /// This method is used for inserting a row for each output location in a datatable which is used for inserting a faxes and its metadata to database.
        /// </summary>
        /// <param name="dataTable">Object of datatable which is used for inserting a faxes and its metadata to database</param>
        /// <param name="fileLocation">Location of stored faxes</param>
        /// <param name="mailbox">Mailbox credentials object for storing a faxes and its metadata to database</param>
        /// <returns>Is successfully inserted the row in datatable></returns>
        public static bool InsertDetailsForStorage(ref DataTable dataTable, string fileLocation, Mailbox mailbox, FaxDocument faxDocument)
        {
            try
            {
                log.Info("Inserting for output location in the datatable");
                // FileStorageLocation is a semicolon-separated list, and blank entries are
                // dropped. For example, "C:\A;;D:\B;" yields two rows. An empty list adds no rows
                // but still reports success.
                foreach (string outLoc in mailbox.FileStorageLocation.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    DataRow dr = dataTable.NewRow();
                    dr[usernameColName] = mailbox.Username;
                    dr[faxLocColName] = fileLocation;
                    dr[outputLocColName] = outLoc;
                    dr[outputTypeColName] = FAXOUTPUTTYPE.Storage.ToString();
                    // Each new job starts with the full retry budget, and UpdateAttemptEntry
                    // counts it down on each failure.
                    dr[attemptColName] = maxAttempt.ToString();
                    dr[statusColName] = FAXSTATUS.Inprogress.ToString();
                    // Without a FaxDocument, the caller, page and message columns are left unset
                    // on the row.
                    if (faxDocument != null)
                    {
                        // A row that throws partway through is not added to the table, but any
                        // rows already added for earlier locations stay in it.
                        dr[callerNoColName] = faxDocument.CallerNumber.ToString();
                        dr[calledNoColName] = faxDocument.CalledNumber.ToString();
                        dr[pagesColName] = faxDocument.NumberOfPages;
                        dr[receivedOnColName] = faxDocument.ReceivedTime.ToString();
                        dr[msgIdColName] = faxDocument.MessageId.ToString();
                    }
                    dataTable.Rows.Add(dr);
                }

                log.Info("Fax details inserted successfully in the datatable");
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error while inserting to datatable");
                log.Error("Exception Details", ex);
                return false;
            }
        }

        /// <summary>
        /// This method is used for inserting the faxes and its metadata details in a datatable which is used for inserting a faxes and its metadata to database.
        /// </summary>
        /// <param name="dataTable">Object of datatable which is used for inserting a faxes and its metadata to database</param>
        /// <param name="fileLocation">Location of stored faxes</param>
        /// <param name="mailbox">Mailbox credentials object for storing a faxes and its metadata to database</param>
        /// <returns>Is successfully inserted the row in datatable></returns>
        public static bool InsertDetailsForPrinter(ref DataTable dataTable, string fileLocation, Mailbox mailbox, FaxDocument faxDocument)
        {
            try
            {
                log.Info("Inserting for printer in the datatable");
                DataRow dr = dataTable.NewRow();
                dr[usernameColName] = mailbox.Username;
                dr[faxLocColName] = fileLocation;
                // Exactly one printer row is added per fax, whatever PrinterName holds.
                dr[outputLocColName] = mailbox.PrinterName;
                dr[outputTypeColName] = FAXOUTPUTTYPE.Printer.ToString();
                dr[attemptColName] = maxAttempt.ToString();
                dr[statusColName] = FAXSTATUS.Inprogress.ToString();
                if (faxDocument != null)
                {
                    dr[callerNoColName] = faxDocument.CallerNumber.ToString();
                    dr[calledNoColName] = faxDocument.CalledNumber.ToString();
                    dr[receivedOnColName] = faxDocument.ReceivedTime.ToString();
                    dr[msgIdColName] = faxDocument.MessageId.ToString();
                    dr[pagesColName] = faxDocument.NumberOfPages;
                }
                dataTable.Rows.Add(dr);
                log.Info("Fax details inserted successfully in the datatable");

                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error while inserting to datatable");
                log.Error("Exception Details", ex);
                return false;
            }
        }

        /// <summary>
        /// This method is used for inserting the values in the datatable into the table.
        /// </summary>
        /// <param name="dataTable">Object of datatable which is used for inserting a faxes and its metadata to database</param>
        /// <returns>Is successfully inserted the rows in database</returns>
        public static bool InsertDataTable(DataTable dataTable)
        {
            log.Info("Inserting datatable into the database");
            // Every row goes into the in-progress manifest. Completed and failed rows reach their
            // own tables only through MoveRecords.
            bool isInserted = DatabaseHelpers.InsertRecords(inprogresstableName, dataTable);
            if (isInserted)
            {
                log.Info("Datatable inserted successfully in database");
            }
            else
            {
                log.Error("Error while inserting the datatable into database");
            }

            return isInserted;
        }

        /// <summary>
        /// This method is used for updating the values in the datatable into the table.
        /// </summary>
        /// <param name="dataTable">Object of datatable which is used for inserting a faxes and its metadata to database</param>
        /// <returns>Is successfully inserted the rows in database</returns>
        public static bool UpdateDataTable(DataTable dataTable)
        {
            log.Info("Updating datatable into the database");
            // Each row is matched by the text in its Condition column, which the Update* methods
            // below fill with "FaxId=<id>".
            bool isUpdated = DatabaseHelpers.UpdateRecords(dataTable, conditionColName);
            if (isUpdated)
            {
                log.Info("Datatable updated successfully in database");
            }
            else
            {
                log.Error("Error while updating the datatable into database");
            }

            return isUpdated;
        }

        /// <summary>
        /// This method is used for getting the datatable schema from tht database
        /// </summary>
        /// <returns>DataTable of schema of database table</returns>
        public static DataTable GetDataTableSchema()
        {
            log.Info("Getting datatable schema from database");
            return DatabaseHelpers.GetDataTableForDBTable(inprogresstableName, false);
        }

        /// <summary>
        /// This method is used for getting the datatable filled with faxes of required status to update
        /// </summary>
        /// <returns>Datatable filled with faxes and its metadata of required status to update</returns>
        public static DataTable GetDataTableToUpdate()
        {
            log.Info("Getting datatable schema from database to update");
            // The extra empty Condition column gives the fetched rows somewhere to hold their
            // match clause before UpdateDataTable runs. Both in-progress and pending rows are
            // picked up, so retries are fetched again on the next pass.
            return DatabaseHelpers.FetchRecordsFromTable("SELECT *,'' as " + conditionColName + " FROM faxmanifest WHERE " + statusColName + "='" + FAXSTATUS.Inprogress.ToString() + "' or " + statusColName + "='" + FAXSTATUS.Pending.ToString() + "'");
        }

        public static string GetDocumentFolderPath()
        {
            // Paths are built under the execution directory, for example
            // <dir>faxrepository\processing\, and end with a separator so a file name can be
            // appended directly.
            return currentDirectory + faxRepoFolderName + Path.DirectorySeparatorChar + documentFolderName + Path.DirectorySeparatorChar;
        }
        public static string GetFailedFolderPath()
        {
            return currentDirectory + faxRepoFolderName + Path.DirectorySeparatorChar + failedFolderName + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// This method is used for updating the status of the attempt availability of particular fax
        /// </summary>
        /// <param name="dataTable">Object of datatable which is used updating the faxes and its metadata to database</param>
        /// <param name="dataRow">datarow which needs to be updated</param>
        /// <param name="failureReason">Reason for failed notifying failed faxes</param>
        public static void UpdateAttemptEntry(ref DataTable dataTable, DataRow dataRow, string failureReason)
        {
            // An empty or null attempt count reads as 0, so the decrement below goes to -1.
            int attempt = Util.DBNullToInt32(dataRow[attemptColName], 0);
            dataRow[statusColName] = FAXSTATUS.Pending.ToString();
            dataRow[processedOnColName] = DateTime.Now.ToString();
            // For example, 10 becomes 9. Nothing here checks for zero; deciding when the budget is
            // used up is left to the caller.
            dataRow[attemptColName] = (--attempt).ToString();
            // This sets the match clause used by UpdateDataTable. If FaxId is DBNull the clause
            // ends in "FaxId=" with no value.
            dataRow[conditionColName] = faxIdColName + "=" + dataRow[faxIdColName]?.ToString();
            dataRow[reasonColName] = failureReason;
        }

        /// <summary>
        /// This method is used for update the failed fax details in a datatable which is used for updating a metadata to database.
        /// </summary>
        /// <param name="dataTable">Object of datatable which is used for updating a faxes and metadata to database</param>
        /// <param name="dataRow">datarow which needs to be updated</param>
        /// <param name="failedLocation">Faxes file name of stored faxes</param>
        public static void UpdateFailedFaxes(ref DataTable dataTable, DataRow dataRow, string failedLocation)
        {
            try
            {
                // The row now points at the file's copy in the failed folder rather than its
                // original location.
                dataRow[faxLocColName] = failedLocation;
                dataRow[processedOnColName] = DateTime.Now.ToString();
                dataRow[statusColName] = FAXSTATUS.Failed.ToString();
                dataRow[conditionColName] = faxIdColName + "=" + dataRow[faxIdColName]?.ToString();

                log.Info("Updated the details for failed fax");
            }
            catch (Exception ex)
            {
                log.Error("Error while updating the failed fax ");
                log.Error("Exception Details", ex);
            }

        }

        /// <summary>
        /// This method is used for update the success details in a datatable which is used for updating a metadata to database.
        /// </summary>
        /// <param name="dataTable">Object of datatable which is used for updating a faxes and metadata to database</param>
        /// <param name="dataRow">datarow which needs to be updated</param>
        public static void UpdateCompletedFaxes(ref DataTable dataTable, DataRow dataRow)
        {
            try
            {
                dataRow[processedOnColName] = DateTime.Now.ToString();
                dataRow[statusColName] = FAXSTATUS.Completed.ToString();
                dataRow[conditionColName] = faxIdColName + "=" + dataRow[faxIdColName]?.ToString();

                log.Info("Updated the details for processed fax");
            }
            catch (Exception ex)
            {
                log.Error("Error while updating the processed fax ");
                log.Error("Exception Details", ex);
            }
        }

        /// <summary>
        /// This method is used for checking whether the files is in use by any other processing.
        /// </summary>
        /// <param name="faxLoc">fax Faxes file name</param>
        /// <returns>Is it safe to do any modification</returns>
        public static bool CanDeleteFax(string faxLoc)
        {
            // Single quotes are doubled so a path containing an apostrophe does not break the SQL
            // literal.
            var dt = DatabaseHelpers.ExecuteQuery("SELECT * FROM faxmanifest WHERE " + faxLocColName + " = '" + faxLoc?.Replace("'", "''") + "'");

            // A failed query returns false, so when the check cannot run the file is kept. It can
            // be deleted only when no manifest row still references it.
            if (dt == null)
            {
                return false;
            }
            else
            {
                return dt.Rows.Count <= 0;
            }
        }

        /// <summary>
        /// This method is used for moving the faxes from processing table to failed table according to reocrd id of table.
        /// </summary>
        /// <param name="dr">datarow</param>
        /// <param name="failedLocation">failed faxes location</param>
        /// <returns>Is successfully moved the record</returns>
        public static bool MoveToFailedFaxes(DataRow dr, string failedLocation)
        {
            log.Info("Moving fax to Failed fax table from Processing fax table");
            bool isSuccess = true;
            try
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values.Add(statusColName, FAXSTATUS.Failed.ToString());
                values.Add(processedOnColName, DateTime.Now.ToString());
                // The attempt count is zeroed so the failed row shows no retries remain.
                values.Add(attemptColName, 0);
                values.Add(faxLocColName, failedLocation);

                // The true flag and the values dictionary go to MoveRecords along with the FaxId;
                // this call returns true when the row has been moved into the failed table with
                // these columns overwritten.
                if (DatabaseHelpers.MoveRecords(inprogresstableName, failedTableName, Util.DBNullToString(dr[faxIdColName]), true, values))
                {
                    // Success is logged at error level here, unlike the info level used in
                    // MoveProcessedFaxes.
                    log.Error("Moved successfully");
                }
                else
                {
                    log.Error("Error while moving fax details");
                    isSuccess = false;
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception Details", ex);
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// This method is used for moving the faxes from processing table to processed table according to reocrd id of table.
        /// </summary>
        /// <param name="dr">datarow</param>
        /// <returns>Is successfully moved the record</returns>
        public static bool MoveProcessedFaxes(DataRow dr)
        {
            log.Info("Moving fax to Processed fax table from Processing fax table");
            bool isSuccess = true;
            try
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values.Add(statusColName, FAXSTATUS.Completed.ToString());
                values.Add(processedOnColName, DateTime.Now.ToString());

                // The row is matched on its FaxId, which stays the same in the completed table
                // because FaxId is not auto-incremented there.
                if (DatabaseHelpers.MoveRecords(inprogresstableName, completedTableName, Util.DBNullToString(dr[faxIdColName]), true, values))
                {
                    log.Info("Moved successfully");
                }
                else
                {
                    log.Error("Error while moving fax details");
                    isSuccess = false;
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception Details", ex);
                isSuccess = false;
            }

            return isSuccess;
        }
    }
}

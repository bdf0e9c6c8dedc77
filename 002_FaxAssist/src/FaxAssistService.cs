/*
 * Runs as a Windows service that collects incoming faxes from IMAP mailboxes and from an inbound
 * web service, writes each document into a per-user document folder and queues a database row for
 * storage or printing; a separate worker thread then delivers those rows by copying files to
 * output folders or printing TIFFs. Start loads MailboxList.xml into the static mailboxList, makes
 * sure the database and table exist, and starts a timer and the worker thread. Each timer tick,
 * guarded by syncPoint, runs ProcessMailboxes, which gathers rows in dataTableForInsert and
 * inserts them in one batch, then ProcessUpdateXml, which writes token and validation state from
 * mailboxList back into the XML file. The tick also starts a new worker thread running
 * ProcessRecievedFaxes once the previous run has ended. Rows whose attempts run out are copied to
 * a failed folder and handed to SqlHelper.MoveToFailedFaxes.
 */
using Chilkat;
using SQLRepository;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;

namespace FaxAssist
{
    /// <summary>
    /// Hosts the service. The constructor reads settings and prepares folders, OnStart hands over
    /// to Start, and the timer callback drives each collection pass. mailboxList and syncPoint are
    /// static, so every instance of this class in the process shares them.
    /// </summary>
    internal class FaxAssistService : ServiceBase
    {
        /// <summary>
        /// Logger for the whole service. Its configuration is loaded in the constructor with
        /// ConfigureAndWatch, so edits to ServiceLogging.xml take effect while the service runs.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("FaxAssistService");

        /// <summary>
        /// Created in Start with a one-second first interval. Each tick then sets the next interval
        /// from checkInterval minus the time its pass took. The field stays null if Start stops
        /// early, which OnStop checks before using it.
        /// </summary>
        internal System.Timers.Timer timer;
        /// <summary>
        /// Built once in Start from the first table of MailboxList.xml and reused by every pass.
        /// The Mailbox objects carry runtime state such as refreshed tokens and
        /// CredentialValidationFailed, which WriteXml copies back into the file after each pass.
        /// </summary>
        internal static List<Mailbox> mailboxList;
        /// <summary>
        /// Document paths that ProcessFaxToPrinter could not delete after printing.
        /// ProcessRecievedFaxes retries them at the start of its next run and then replaces the
        /// list, so a path whose retry also fails is not kept for another try.
        /// </summary>
        private List<string> fileDeleteList;

        /// <summary>
        /// Set from Util.GetExecutionDirectory in the constructor. Every path below is built by
        /// plain string concatenation, such as currentDirectory + "temp", so this value is used as
        /// a prefix that ends with a directory separator.
        /// </summary>
        private static string currentDirectory = String.Empty;
        /// <summary>
        /// Holds IMAP attachments before they are copied to the document folder. CleanupTempFiles
        /// removes fax-type files from it at the end of every ProcessMailboxes call.
        /// </summary>
        private static string tempFolder = String.Empty;
        private const string logConfigFile = "ServiceLogging.xml";
        private const string mailboxListXMLFile = "MailboxList.xml";
        /// <summary>
        /// Key passed to Cryptography.Encrypt and Cryptography.Decrypt for the AccessToken,
        /// RefreshToken and Password values in the mailbox XML file.
        /// </summary>
        internal const string encryptionKey = "<ENCRYPTION_KEY>";

        /// <summary>
        /// Holds milliseconds once the constructor has run: the configured seconds times 1000,
        /// raised to at least 60000. The tick handler subtracts the duration of each pass from it
        /// to schedule the next tick.
        /// </summary>
        private static int checkInterval = 60;
        /// <summary>
        /// Local time of the pass that last started a new day. ProcessMailboxes compares its
        /// MM/dd/yyyy text with today's to detect a change of day. It is null until the first pass.
        /// </summary>
        internal DateTime? lastPurgeDate;
        /// <summary>
        /// False on the first pass of each day and true on later passes that day. While it is
        /// false, ProcessImapMailbox purges archived messages for archiving mailboxes and returns
        /// without fetching mail for them.
        /// </summary>
        private bool archiveMessagesPurgedToday = false;

        /// <summary>
        /// Reentrancy guard for Timer_Elapsed: 0 means idle and 1 means a pass is running. It is
        /// set with Interlocked.CompareExchange, so two overlapping Elapsed callbacks cannot both
        /// start a pass.
        /// </summary>
        private static int syncPoint = 0;

        /// <summary>
        /// Worker thread that runs ProcessRecievedFaxes once per start. Start and Timer_Elapsed
        /// replace it with a new thread when the old one is no longer running.
        /// </summary>
        private Thread processThread = null;
        /// <summary>
        /// Batch of rows for the next database insert. ProcessMailboxes replaces it with an empty
        /// table from SqlHelper.GetDataTableSchema at the start of each pass. The InsertDetailsFor
        /// methods add rows through ref, and the pass inserts them all at its end.
        /// </summary>
        private DataTable dataTableForInsert;

        /// <summary>
        /// Container created by InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Runs before OnStart. Apart from the version lookup at the end, an exception here, for
        /// example from creating the temp folder, escapes the constructor.
        /// </summary>
        internal FaxAssistService()
        {
            InitializeComponent();
            fileDeleteList = new List<string>();

            currentDirectory = Util.GetExecutionDirectory();
            tempFolder = currentDirectory + "temp" + Path.DirectorySeparatorChar;

            // Logging is configured first, so every later message in this constructor reaches the
            // configured appenders.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(currentDirectory + logConfigFile));

            log.Debug("Current Directory: " + currentDirectory);
            log.Debug("Temporary Folder: " + tempFolder);
            log.Info("Getting check interval : " + ConfigSettings.CheckInterval.ToString() + " seconds");
            // Example: a configured value of 30 gives 30000 ms, which is below the floor and
            // becomes 60000 ms. A value of 300 gives 300000 ms and is kept.
            checkInterval = ConfigSettings.CheckInterval * 1000;
            if (checkInterval < 60000)
            {
                log.WarnFormat("Check interval cannot be less than {0} seconds, setting to {0} seconds", 60);
                checkInterval = 60000;
            }

            //Create temporary folder if it doesn't exist
            if (!Directory.Exists(tempFolder))
            {
                // ProcessImapMailbox writes attachments into this folder and CleanupTempFiles
                // enumerates it, and Directory.GetFiles throws on a folder that does not exist.
                log.Debug("Temp Folder: " + tempFolder + " does not exist. Creating folder.");
                Directory.CreateDirectory(tempFolder);
            }

            log.Info(string.Format("Configuration value of MessageDownloadFailureCoolOffPeriod:{0} minute", ConfigSettings.MessageDownloadFailureCoolOffPeriod));
            log.Info(string.Format("Configuration value of MessageDownloadFailureMaxAttempts:{0}", ConfigSettings.MessageDownloadFailureMaxAttempts));

            try
            {
                // The version is only logged. A failure here is caught, so it cannot stop
                // construction.
                Assembly service = Assembly.GetExecutingAssembly();
                Version ver = service.GetName().Version;
                string ApplicationInfo =  service.GetName().Name + "  Version: " + ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString() + "." + ver.Revision.ToString();
                log.Info(ApplicationInfo);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Unexpected error while getting assembly version: {0}.", ex);
            }
        }

        /// <summary>
        /// Start is async void, so OnStart returns once Start reaches an await that has not
        /// completed. It does not wait for the mailbox list, the timer or the worker thread, and
        /// exceptions thrown inside Start do not reach the caller of OnStart.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Start();
        }

        /// <summary>
        /// Starts up in a fixed order: check drive space, load MailboxList.xml, build mailboxList,
        /// save the XML back, create the database and table, then start the timer and the worker
        /// thread. The database steps come before both consumers because the tick and the worker
        /// thread both read and write the fax table.
        /// </summary>
        public async void Start()
        {
            log.Debug("Entering OnStart");

            try
            {
                // On low drive space, or when the space query fails, the service stops itself and
                // returns before the timer exists. This is why OnStop checks timer for null.
                if (!Util.SufficientDriveSpace())
                {
                    log.ErrorFormat("Drive space insufficient. Service will be stopped");
                    Stop();
                    return;
                }
                else
                {
                    log.InfoFormat("Drive space available: {0}", Util.FormatDriveSpace(Util.GetDriveSpace()));
                }
            }
            catch (Win32Exception ee)
            {
                log.ErrorFormat("Win32Exception while obtaining disk space: {0}.", ee.Message);
                log.ErrorFormat("NativeErrorCode: {0} ErrorCode: {1}", ee.NativeErrorCode, ee.ErrorCode);
                log.Error("Service will be stopped");
                Stop();
                return;
            }
            catch (Exception ee)
            {
                log.ErrorFormat("Unexpected error obtaining disk space: {0}.", ee.Message);
                log.Error("Service will be stopped");
                Stop();
                return;
            }

            log.Info("Reading in list of mailboxes from XML file: " + currentDirectory + mailboxListXMLFile);
            DataSet xmlData = new DataSet();
            try
            {
                // A missing or malformed file is logged and rethrown, so startup ends without a
                // timer or a worker thread.
                xmlData.ReadXml(currentDirectory + mailboxListXMLFile);
            }
            catch (Exception ex)
            {
                log.Error("Error reading XML file: " + currentDirectory + mailboxListXMLFile);
                log.Error("Exception Information", ex);
                throw;
            }

            // An XML file without any row elements yields a DataSet with no tables. It is rejected
            // here because every later step reads Tables[0].
            if (xmlData == null || xmlData.Tables.Count < 1)
            {
                log.Error("No information returned from mailbox list xml file.");
                throw new Exception("No information returned from mailbox list xml file");
            }


            // Adds the IsSynced column when the file lacks it, so both the table handed to
            // MailboxFactory and the one read by WriteXml have it. The new column holds no values,
            // and WriteXml passes false as the default when reading it.
            if (!xmlData.Tables[0].Columns.Contains("IsSynced"))
            {
                xmlData.Tables[0].Columns.Add("IsSynced");
                xmlData.Tables[0].AcceptChanges();
            }

            //Getting a new list of mailboxes to process
            log.Info("Getting list of mailboxes to process");
            // The same table is written back to the file right after the factory returns, so any
            // row values the factory sets are saved.
            mailboxList = await MailboxFactory.GetMailboxList(xmlData.Tables[0]);
            try
            {
                xmlData.WriteXml(currentDirectory + mailboxListXMLFile);
            }
            catch (Exception ex)
            {
                log.Error("Error writing XML file: " + currentDirectory + mailboxListXMLFile);
                log.Error("Exception Information", ex);
                throw;
            }

            log.Info(mailboxList.Count.ToString() + " mailboxes returned to be processed");

            //Created database just to make sure db is created for metadata insertion
            SqlHelper.CreateDatabase();
            // CreateDatabase and CreateTable run before the timer and the worker thread start,
            // because both of them read and write the fax table.
            SqlHelper.CreateTable();

            // The first tick fires after one second. From then on each tick sets its own next
            // interval.
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += new ElapsedEventHandler(this.Timer_Elapsed);
            timer.Enabled = true;

            // Keeps Start from creating a second worker thread while an earlier one is still
            // alive.
            if (processThread == null || !processThread.IsAlive)
            {
                ThreadStart processStart = new ThreadStart(ProcessRecievedFaxes);
                processThread = new Thread(processStart);
                processThread.Start();
            }
        }

        /// <summary>
        /// Updates the encrypted Password and AccessToken values in the mailbox list XML file
        /// from the old encryption logic to the new one.
        /// </summary>
        /// <returns></returns>
        private bool MigrateEncryptedDataFromOldLogicToNewLogic()
        {
            // Reads MailboxList.xml and passes each row's Password (only when longer than 23
            // characters) and AccessToken through Util.IsEncryptionLogicChanged. Where that call
            // reports a change, it stores the returned value, and it writes the file back only if
            // at least one value changed. Returns true only when the file was rewritten. Errors
            // are logged and rethrown. Example: a 12-character Password is left as it is, because
            // WriteXml uses the same 23-character threshold to treat a stored password as plain
            // text.
            string functionName = "MigrateEncryptedDataFromOldLogicToNewLogic";

            log.DebugFormat(">>> " + functionName);

            bool returnValue = false;
            try
            {

                bool isTableUpdated = false;

                //get  data from mailboxListXMLFile
                DataSet xmlData = new DataSet();

                log.Info("Reading in list of mailboxes from XML file: " + currentDirectory + mailboxListXMLFile);
                xmlData.ReadXml(currentDirectory + mailboxListXMLFile);

                if (xmlData != null && xmlData.Tables.Count > 0)
                {
                    DataTable table = xmlData.Tables[0];
                    log.InfoFormat("Total MailBoxes={0}", table.Rows.Count);
                    // Counts rows for the log messages only. It starts at 1 and is
                    // post-incremented, so the first row logs as Mailbox=1.
                    int mailBoxUpdatedCount = 1;
                    foreach (DataRow row in table.Rows)
                    {
                        log.InfoFormat("Migrating sensitve data for Mailbox={0}", mailBoxUpdatedCount++);
                        bool isDataUpdated = false;
                        string encodedString = "";

                        string oldPassword = Util.DBNullToString(row["Password"]);
                        // Passwords of 23 characters or fewer are treated as plain text and are
                        // not converted.
                        if (oldPassword.Length > 23)
                        {
                            isDataUpdated = Util.IsEncryptionLogicChanged(oldPassword, out encodedString);
                            if (isDataUpdated)
                            {
                                row["Password"] = encodedString;
                                isTableUpdated = true;
                            }
                            log.InfoFormat("Update encrypted data from old encryption logic to new encryption logic for key:{0} Isupdated={1} ", "Password", isDataUpdated);
                        }

                        //update encoded string
                        isDataUpdated = Util.IsEncryptionLogicChanged(Util.DBNullToString(row["AccessToken"]), out encodedString);
                        if (isDataUpdated)
                        {
                            row["AccessToken"] = encodedString;
                            isTableUpdated = true;
                        }
                        log.InfoFormat("Update encrypted data from old encryption logic to new encryption logic for key:{0} Isupdated={1} ", "AccessToken", isDataUpdated);
                    }

                    //write back updated data to xml file.
                    if (isTableUpdated)
                    {
                        // The file is rewritten only when some value changed, so running again
                        // over converted data leaves the file untouched.
                        xmlData.WriteXml(currentDirectory + mailboxListXMLFile);
                        log.InfoFormat("Update encrypted data from old encryption logic to new encryption logic  for key Password and AccessToken in mailboxListXMLFile :{0}", currentDirectory + mailboxListXMLFile);
                    }
                    else
                    {
                        log.InfoFormat("Encrypted data migration from old to new algorithm not required. as data already migrated.  mailboxListXMLFile :{0}", currentDirectory + mailboxListXMLFile);
                    }
                    returnValue = isTableUpdated;
                }


            }
            catch (Exception ex)
            {
                string exceptionMsg = string.Format("Error migratng encrypted data to new logic.  MailboxListXMlFile : {0}  Exception Information :{1} ", currentDirectory + mailboxListXMLFile, ex);
                log.Error(exceptionMsg);
                throw;
            }
            finally
            {
                // Logs the return value on every exit, including the exception path, where it is
                // still false.
                log.DebugFormat("<<<{0} ReturnValue{1} ", functionName, returnValue);
            }

            return returnValue;
        }

        /// <summary>
        /// Fires on a thread-pool thread. A pass checks drive space, disables the timer, runs
        /// ProcessMailboxes and then ProcessUpdateXml, and finally schedules and re-enables the
        /// timer. ProcessUpdateXml runs second so the XML receives the token and validation state
        /// the pass just produced. Because the handler is async void, the timer does not wait for
        /// it, and syncPoint is what keeps passes apart.
        /// </summary>
        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Swaps syncPoint from 0 to 1 atomically. Only the callback that sees 0 runs a pass;
            // any other callback logs the warning in the else branch.
            if (Interlocked.CompareExchange(ref syncPoint, 1, 0) == 0)
            {
                try
                {
                    // These early returns come before syncPoint is set back to 0 and before the
                    // worker-thread check at the end. After a stop here, later callbacks only log
                    // the reentrancy warning.
                    if (!Util.SufficientDriveSpace())
                    {
                        log.ErrorFormat("Drive space insufficient. Service will be stopped");
                        Stop();
                        return;
                    }
                }
                catch (Win32Exception ee)
                {
                    log.ErrorFormat("Win32Exception while obtaining disk space: {0}.", ee.Message);
                    log.ErrorFormat("NativeErrorCode: {0} ErrorCode: {1}", ee.NativeErrorCode, ee.ErrorCode);
                    log.Error("Service will be stopped");
                    Stop();
                    return;
                }
                catch (Exception ee)
                {
                    log.ErrorFormat("Unexpected error obtaining disk space: {0}.", ee.Message);
                    log.Error("Service will be stopped");
                    Stop();
                    return;
                }

                Stopwatch stopWatch = new Stopwatch();
                try
                {
                    //Start the stopwatch
                    stopWatch.Start();
                    // Disabling the timer for the whole pass keeps Elapsed from firing again while
                    // the pass awaits. The finally block turns it back on.
                    timer.Enabled = false;

                    //Process the mailboxes
                    await ProcessMailboxes();

                    //Updating the account details
                    ProcessUpdateXml();
                }
                catch (Exception ex)
                {
                    // An exception from either step is logged here, so the finally block still
                    // reschedules the timer.
                    log.Error("Error in ProcessMailboxes", ex);
                }
                finally
                {
                    //Stop the stopwatch
                    stopWatch.Stop();
                    // The next interval is checkInterval minus the pass duration, with a floor of
                    // 5000 ms. Example: with checkInterval at 60000, a 12000 ms pass gives 48000
                    // ms. A 58000 ms pass would give 2000 ms, so 5000 ms is used instead.
                    log.Debug("Time Taken: " + stopWatch.Elapsed.TotalSeconds.ToString());

                    //Set interval for next iteration
                    if (checkInterval - stopWatch.ElapsedMilliseconds < 5000)
                    {
                        timer.Interval = 5000;
                    }
                    else
                    {
                        timer.Interval = checkInterval - stopWatch.ElapsedMilliseconds;
                    }
                    log.Debug("Next interval set at: " + (timer.Interval / 1000).ToString() + " seconds.");

                    //enable timer again
                    timer.Enabled = true;
                }
                // Releases the guard only after the timer has been rescheduled and re-enabled.
                syncPoint = 0;
            }
            else
            {
                log.Warn("Reentrant thread detected. Skipping timer interval");
            }
            // Checked on every callback, including skipped ones. ProcessRecievedFaxes runs once
            // and then ends, so its thread reaches Stopped after each run, and a new thread is
            // started here to deliver again. ThreadState is a flags value and these are equality
            // tests, so a thread in a combined state does not match.
            if (processThread.ThreadState == System.Threading.ThreadState.Aborted || processThread.ThreadState == System.Threading.ThreadState.Stopped || processThread.ThreadState == System.Threading.ThreadState.Suspended)
            {
                ThreadStart processStart = new ThreadStart(ProcessRecievedFaxes);
                processThread = new Thread(processStart);
                processThread.Start();
            }
        }

        /// <summary>
        /// Runs on the worker thread. It first retries pending deletions, then loads the rows to
        /// deliver from SqlHelper.GetDataTableToUpdate and sends each row to storage or a printer
        /// by its output type. Rows whose attempt count is zero or less are moved to the failed
        /// location. All row changes are written back with a single SqlHelper.UpdateDataTable call.
        /// Exceptions are logged and end the run, and a later timer callback starts a new one.
        /// </summary>
        internal void ProcessRecievedFaxes()
        {
            log.Info("Entering ProcessRecievedFaxes");

            try
            {
                // ProcessFaxToPrinter appends to fileDeleteList on this same thread, so these
                // retries happen before any new printing.
                if (fileDeleteList.Count > 0)
                {
                    log.Info("Deleting the pending files");
                    foreach (string filePath in fileDeleteList)
                    {
                        log.InfoFormat("Deleting the file {0}", filePath);
                        if (!DeleteFileAndFolder(filePath))
                        {
                            log.Info("Still file is not deleted");
                        }
                    }
                    log.Info("File deletion completed");
                    // Entries are dropped whether or not their retry succeeded.
                    fileDeleteList = new List<string>();
                }
                log.Info("Generating list of faxes to be processed");
                DataTable dt = SqlHelper.GetDataTableToUpdate();

                if (dt.Rows.Count > 0)
                {
                    log.Info("Processing the faxes in sequence");
                    for (int iRow = 0; iRow < dt.Rows.Count; iRow++)
                    {
                        DataRow dataRow = dt.Rows[iRow];

                        string faxOutputType = Util.DBNullToString(dataRow[SqlHelper.outputTypeColName], String.Empty);
                        // A row with no output type is skipped and left unchanged in dt.
                        if (faxOutputType == string.Empty)
                        {
                            log.Error("Output type is invalid");
                            continue;
                        }
                        // Only the exact text of FAXOUTPUTTYPE.Storage selects storage. Any other
                        // non-empty value is sent to a printer.
                        if (faxOutputType == FAXOUTPUTTYPE.Storage.ToString())
                        {
                            ProcessFaxToOutputLocations(ref dt, dataRow);
                        }
                        else
                        {
                            ProcessFaxToPrinter(ref dt, dataRow);
                        }

                        // The attempt count is read after delivery, so a change that
                        // UpdateAttemptEntry made to this row in the same run is already visible.
                        // DBNullToInt32 is given 0 as its default here, and 0 also sends the row
                        // to the failed location.
                        if (Util.DBNullToInt32(dataRow[SqlHelper.attemptColName], 0) <= 0)
                        {
                            MovingFaxesToFailedLocation(ref dt, dataRow);
                        }
                    }

                    // One update covers every row of the run. If something in the loop throws,
                    // control goes to the catch below and this update is skipped for the run.
                    SqlHelper.UpdateDataTable(dt);
                }

                log.Info("Exiting ProcessRecievedFaxes");
            }
            catch (Exception ex)
            {
                log.Error("Error while processing the faxes");
                log.Error("Exception Details", ex);
            }
        }

        /// <summary>
        /// Copies one stored fax to the row's output folder. It returns early, without recording an
        /// attempt, when the source document is missing. Each validation, space or copy failure
        /// records an attempt through SqlHelper.UpdateAttemptEntry. On success it calls
        /// SqlHelper.MoveProcessedFaxes and then deletes the source only when
        /// SqlHelper.CanDeleteFax allows it.
        /// </summary>
        private void ProcessFaxToOutputLocations(ref DataTable updateDataTable, DataRow dataRow)
        {
            try
            {
                log.Info("Processing the fax document to the storage location");

                string faxDocumentFile = Util.DBNullToString(dataRow[SqlHelper.faxLocColName], String.Empty);
                string username = Util.DBNullToString(dataRow[SqlHelper.usernameColName], String.Empty);
                string faxFileName = Path.GetFileName(faxDocumentFile);

                log.InfoFormat("Verifying fax location {0}", faxDocumentFile);
                // A missing source document leaves the row as it was, so it is tried again on the
                // next run without an attempt being recorded here.
                if (!File.Exists(faxDocumentFile))
                {
                    log.Error("Fax document does not exist in the repository location");
                    return;
                }

                string storageFolder = Util.DBNullToString(dataRow[SqlHelper.outputLocColName], String.Empty);

                //Verify the path first
                try
                {
                    // Only absolute paths are accepted, so a relative folder such as out\faxes is
                    // rejected. On .NET Framework, IsPathRooted can throw ArgumentException for
                    // illegal path characters, and the catch below records that as an attempt.
                    if (System.IO.Path.IsPathRooted(storageFolder))
                    {
                        log.Info("Valid folder path");
                    }
                    else
                    {
                        SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Invalid storage folder path");
                        log.ErrorFormat("Invalid storage folder path : {0}", storageFolder);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Error while validating storage folder");
                    log.ErrorFormat("Error while validating storage folder : {0}", storageFolder);
                    log.Error("Exception Details", ex);
                    return;
                }

                try
                {
                    //Verify the location
                    if (!Directory.Exists(storageFolder))
                    {
                        log.Warn("Storage folder: " + storageFolder + " does not exist. Attempting to create folder.");
                        // CreateDirectory also creates any missing parent folders.
                        Directory.CreateDirectory(storageFolder);
                    }

                    // Space is checked after the folder exists, because the check is made against
                    // storageFolder itself.
                    if (!Util.SufficientMailboxSpace(storageFolder))
                    {
                        SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Does not contain enough disk space");
                        log.ErrorFormat("Mailbox FileStorageLocation: {0} does not contain enough disk space. Skipping mailbox", storageFolder);
                        return;
                    }
                }
                catch (Win32Exception ee)
                {
                    SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Error while trying to obtain free disk space for FileStorageLocation");
                    log.ErrorFormat("Win32Exception Error: {0}  while trying to obtain free disk space for FileStorageLocation: {1}", ee.Message, storageFolder);
                    log.ErrorFormat("NativeErrorCode: {0} ErrorCode: {1}", ee.NativeErrorCode, ee.ErrorCode);
                    return;
                }
                catch (Exception ex)
                {
                    SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Error while creating storage folder");
                    log.ErrorFormat("Error while creating storage folder : {0}", storageFolder);
                    log.Error("Exception Details", ex);
                    return;
                }

                // Plain concatenation, so storageFolder must end with a separator. D:\Out\ plus
                // a.tif gives D:\Out\a.tif, while D:\Out would give D:\Outa.tif.
                string destFile = storageFolder + faxFileName;
                try
                {
                    log.Info("Storing fax to file storage: " + destFile);
                    // Overwrites any file of the same name already in the output folder.
                    File.Copy(faxDocumentFile, destFile, true);
                    if (File.Exists(destFile))
                    {
                        log.Info("Finished copying fax document");
                        // The source is removed only after the row has moved to the processed
                        // table, and only when CanDeleteFax allows it. The inbound web service and
                        // IMAP paths can queue both a storage row and a printer row for the same
                        // document file.
                        if (SqlHelper.MoveProcessedFaxes(dataRow))
                        {
                            log.Info("Checking for file deletion");
                            if (SqlHelper.CanDeleteFax(faxDocumentFile))
                            {
                                // The result is not checked here, unlike in the printer path, so a
                                // failed delete is not queued in fileDeleteList.
                                DeleteFileAndFolder(faxDocumentFile);
                            }
                            else
                            {
                                log.Info("Document is associated with another fax");
                            }
                        }
                    }
                    else
                    {
                        log.Error("Error copying file: " + faxFileName + " to " + destFile);
                        SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Error while copying file from " + faxFileName + " to " + destFile);
                    }
                }
                catch (Exception ex)
                {
                    SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Error while copying file from " + faxFileName + " to " + destFile);
                    log.Error("Error copying file: " + faxFileName + " to " + destFile);
                    log.Error("Exception Details", ex);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error processing the fax to output location");
                log.Error("Exception Details", ex);
            }
        }

        /// <summary>
        /// Prints one TIFF document to the printer named in the output location column. Each
        /// failure in setting the printer or printing records an attempt through
        /// SqlHelper.UpdateAttemptEntry and returns. After a successful print the row is moved to
        /// the processed table, and the document is deleted when no other row uses it. A delete
        /// that returns false is queued in fileDeleteList for the next run.
        /// </summary>
        private void ProcessFaxToPrinter(ref DataTable updateDataTable, DataRow dataRow)
        {
            try
            {
                log.Info("Processing the fax document to printer");

                string printerName = dataRow[SqlHelper.outputLocColName].ToString();
                string docName = dataRow[SqlHelper.faxLocColName].ToString();
                string username = Util.DBNullToString(dataRow[SqlHelper.usernameColName], String.Empty);

                log.Info("Printing document: " + docName);

                //Instantiate our custom PrintDocument class
                TiffPrintDocument pd = null;
                try
                {
                    log.Debug("Setting up tiff print document");
                    // TiffPrintDocument is built from the document path. If construction throws,
                    // nothing is recorded against the row, so it is retried on the next run with
                    // no attempt counted here.
                    pd = new TiffPrintDocument(docName);
                }
                catch (Exception ex)
                {
                    log.Error("Error setting up new TiffPrintDocument.");
                    log.Error("Exception Details", ex);

                    if (pd != null)
                    {
                        pd.Dispose();
                    }

                    return;
                }
                try
                {
                    log.Info("Setting printer name: " + printerName);

                    // PrinterSettings.IsValid is false when no installed printer has this name, so
                    // a misspelled name is caught here before printing.
                    pd.PrinterSettings.PrinterName = printerName;

                    log.Debug("Checking printer was selected");

                    if (!pd.PrinterSettings.IsValid)
                    {
                        SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Invalid Printer settings : " + printerName);
                        log.Error("Invalid printer setting : " + printerName);
                        // This return and the catch below sit outside the try that owns the
                        // finally at the end, so they dispose pd themselves.
                        pd.Dispose();
                        return;
                    }

                    log.Debug("Printer selection succeeded");
                }
                catch (Exception ex)
                {
                    SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Error while setting printer : " + printerName);
                    log.Error("Error setting printer name: " + printerName);
                    log.Error(ex);

                    if (pd != null)
                    {
                        pd.Dispose();
                    }

                    return;
                }
                try
                {
                    log.Info("Printing document");
                    // PrintDocument.Print can throw InvalidPrinterException. That case is caught
                    // before the general handler so its attempt entry gets its own message.
                    pd.Print();
                    log.Info("Print successful.");
                    if (SqlHelper.MoveProcessedFaxes(dataRow))
                    {
                        log.Info("Checking for file deletion");
                        if (SqlHelper.CanDeleteFax(docName))
                        {
                            // A false result is queued for the next run. DeleteFileAndFolder
                            // returns true only for a file it actually removed, so it also returns
                            // false when the file was already gone.
                            if (!DeleteFileAndFolder(docName))
                            {
                                log.Info("File is not deleted due to printing process");
                                fileDeleteList.Add(docName);
                            }
                        }
                        else
                        {
                            log.Info("Document is associated with another fax");
                        }
                    }
                }
                catch (InvalidPrinterException ex)
                {
                    SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Invalid Printer exception while printing document");
                    log.Error("Error printing document");
                    log.Error(ex);
                    return;
                }
                catch (Exception ex)
                {
                    SqlHelper.UpdateAttemptEntry(ref updateDataTable, dataRow, "Error while printing document");
                    log.Error("Error printing document");
                    log.Error(ex);
                    return;
                }
                finally
                {
                    // Also runs after the return in either catch, so pd is disposed on every path
                    // through this try.
                    if (pd != null)
                    {
                        pd.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error processing the fax to printer");
                log.Error("Exception Details", ex);
            }
        }

        /// <summary>
        /// Handles a row whose attempts are used up. It copies the document into the failed folder
        /// under the user's name. For a row with a non-zero fax id, it then calls
        /// SqlHelper.MoveToFailedFaxes with the new path and deletes the original when no other row
        /// uses it. Any failure is only logged, so the row stays in the table and is considered
        /// again on the next run.
        /// </summary>
        private void MovingFaxesToFailedLocation(ref DataTable updateDataTable, DataRow dataRow)
        {
            try
            {
                string faxDocumentFile = Util.DBNullToString(dataRow[SqlHelper.faxLocColName], String.Empty);
                string username = Util.DBNullToString(dataRow[SqlHelper.usernameColName], String.Empty);
                string faxFileName = Path.GetFileName(faxDocumentFile);

                log.Info("Reached maximum attempts, moving fax to failed location");

                string storageFolder = SqlHelper.GetFailedFolderPath() + username + Path.DirectorySeparatorChar;
                try
                {
                    //Verify the location
                    if (!Directory.Exists(storageFolder))
                    {
                        log.Warn("Storage folder: " + storageFolder + " does not exist. Attempting to create folder.");
                        Directory.CreateDirectory(storageFolder);
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error creating storage folder : {0}", storageFolder);
                    log.Error("Exception Details", ex);
                    return;
                }

                string destFile = storageFolder + faxFileName;
                try
                {
                    log.Info("Storing fax to failed storage: " + destFile);
                    // Overwrites any file of the same name already in the user's failed folder.
                    File.Copy(faxDocumentFile, destFile, true);
                    if (File.Exists(destFile))
                    {
                        log.Info("Finished copying fax document");

                        // A fax id read as 0 skips both the table move and the deletion, while the
                        // copy in the failed folder remains.
                        if (Util.DBNullToInt32(dataRow[SqlHelper.faxIdColName], 0) != 0)
                        {
                            if (SqlHelper.MoveToFailedFaxes(dataRow, destFile))
                            {
                                log.Info("Checking for document deletion");
                                if (SqlHelper.CanDeleteFax(faxDocumentFile))
                                {
                                    DeleteFileAndFolder(faxDocumentFile);
                                }
                                else
                                {
                                    log.Info("Document is associated with another fax");
                                }
                            }
                        }
                        else
                        {
                            log.Debug("Failed to move the fax to failed faxes table");
                        }
                    }
                    else
                    {
                        log.Error("Error copying file: " + faxFileName + " to " + destFile);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error copying file: " + faxFileName + " to " + destFile);
                    log.Error("Exception Details", ex);
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception Details", ex);
            }
        }

        /// <summary>
        /// Deletes a file, then deletes its folder when no files are left in it. Returns true only
        /// when the file existed and is gone afterwards, so a file that was already missing returns
        /// false. Errors are logged and return the value reached so far, so an exception after a
        /// successful file delete still returns true.
        /// </summary>
        private bool DeleteFileAndFolder(string filePath)
        {
            bool isFileDeleted = false;
            try
            {
                log.Info("Deleting the file and folder");
                FileInfo fileInfoObj = new FileInfo(filePath);
                if (File.Exists(filePath))
                {
                    log.Info("Deleting the file: " + filePath);
                    File.Delete(filePath);
                    if (File.Exists(filePath))
                    {
                        log.Error("Error while deleting the file");
                        isFileDeleted = false;
                    }
                    else
                    {
                        log.Info("File deleted successfully");
                        isFileDeleted = true;
                    }
                }
                else
                {
                    log.Info("File does not exist to delete");
                }
                DirectoryInfo dirInfo = new DirectoryInfo(fileInfoObj.DirectoryName);
                // GetFiles counts files only, not subfolders. Example: after a user's last
                // document is deleted, that user's folder in the document path is empty and is
                // removed here. Util.CreateDirectory is called again before the next document is
                // written there.
                if (dirInfo.GetFiles().Count() <= 0)
                {
                    log.Info("Deleting the folder: " + dirInfo.FullName);
                    // Directory.Delete without the recursive flag throws IOException when
                    // subfolders remain. The catch below logs it and returns the file result.
                    System.IO.Directory.Delete(dirInfo.FullName);
                    if (Directory.Exists(dirInfo.FullName))
                    {
                        log.Error("Error while deleting the folder");
                    }
                    else
                    {
                        log.Info("Folder deleted successfully");
                    }
                }
                return isFileDeleted;
            }
            catch (Exception ex)
            {
                log.Error("Error while deleting file: " + filePath);
                log.Error("Exception Details", ex);
                return isFileDeleted;
            }
        }

        /// <summary>
        /// Rereads MailboxList.xml on every pass, so WriteXml updates the current file contents. A
        /// file with no tables is left alone. Read errors are logged and rethrown to Timer_Elapsed,
        /// which logs them again.
        /// </summary>
        internal void ProcessUpdateXml()
        {
            //Read in the XML file
            try
            {
                DataSet xmlData = new DataSet();
                xmlData.ReadXml(currentDirectory + mailboxListXMLFile);

                if (xmlData != null && xmlData.Tables.Count > 0)
                {
                    WriteXml(xmlData);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error reading XML file: " + currentDirectory + mailboxListXMLFile);
                log.Error("Exception Information", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Merges each mailbox's runtime state back into the XML rows and writes the file once at
        /// the end. Any missing token or validation column is added first, so the assignments below
        /// have a column to write to. Errors are logged and not rethrown, and the file is written
        /// only when the whole merge completes without an exception.
        /// </summary>
        private void WriteXml(DataSet dataSet)
        {
            // With no mailboxes there is nothing to merge, and the file is not rewritten.
            if (mailboxList == null || mailboxList.Count <= 0)
            {
                return;
            }
            try
            {
                if (!dataSet.Tables[0].Columns.Contains("AccountValidationFailed"))
                {
                    dataSet.Tables[0].Columns.Add("AccountValidationFailed");
                    dataSet.Tables[0].AcceptChanges();
                }

                if (!dataSet.Tables[0].Columns.Contains("AccessToken"))
                {
                    dataSet.Tables[0].Columns.Add("AccessToken");
                    dataSet.Tables[0].AcceptChanges();
                }

                if (!dataSet.Tables[0].Columns.Contains("AccessTokenExpiresAt"))
                {
                    dataSet.Tables[0].Columns.Add("AccessTokenExpiresAt");
                    dataSet.Tables[0].AcceptChanges();
                }

                if (!dataSet.Tables[0].Columns.Contains("AccessTokenExpiresIn"))
                {
                    dataSet.Tables[0].Columns.Add("AccessTokenExpiresIn");
                    dataSet.Tables[0].AcceptChanges();
                }

                if (!dataSet.Tables[0].Columns.Contains("RefreshToken"))
                {
                    dataSet.Tables[0].Columns.Add("RefreshToken");
                    dataSet.Tables[0].AcceptChanges();
                }

                log.InfoFormat("Updating the active status of the accounts");
                mailboxList.ForEach(item =>
                {
                    // DataTable.Select uses expression syntax, so a single quote inside the name
                    // is doubled. An AccountName of Main's Fax becomes AccountName = 'Main''s
                    // Fax'. A null name is searched as an empty string.
                    DataRow[] drs = dataSet.Tables[0].Select("AccountName = '" + (item.AccountName ?? string.Empty).Replace("'", "''") + "'");

                    if (drs.Length == 1)
                    {
                        // Only rows marked IsSynced are updated. An unsynced row with the same
                        // name is left as it is.
                        if (Util.DBNullToBoolean(drs[0]["IsSynced"], false))
                        {
                            // Token columns change only when this pass refreshed the token, while
                            // AccountValidationFailed is copied every time.
                            if (item.IsTokenUpdated)
                            {
                                drs[0]["AccessToken"] = Cryptography.Encrypt(item.AccessToken, encryptionKey);
                                drs[0]["AccessTokenExpiresAt"] = item.AccessTokenExpiresAt;
                                drs[0]["AccessTokenExpiresIn"] = item.AccessTokenExpiresIn;
                                // An empty refresh token is stored as DBNull, and DataSet.WriteXml
                                // leaves such values out of the file.
                                if (!string.IsNullOrEmpty(item.RefreshToken))
                                {
                                    drs[0]["RefreshToken"] = Cryptography.Encrypt(item.RefreshToken, encryptionKey);
                                }
                                else
                                {
                                    drs[0]["RefreshToken"] = DBNull.Value;
                                }
                            }

                            drs[0]["AccountValidationFailed"] = item.CredentialValidationFailed;
                        }
                    }
                    else if (drs.Length > 1)
                    {
                        // Several rows share the name, so each is matched further by Username and
                        // decrypted Password. Every synced row that matches both gets the same
                        // update.
                        log.InfoFormat("Found multiple accounts with same name {0}",item.AccountName);
                        foreach (DataRow drow in drs)
                        {
                            string csvPassword = Util.DBNullToString(drow["Password"]);
                            // Uses the same 23-character threshold as the migration. Longer values
                            // are decrypted before the comparison, and shorter ones are compared
                            // as stored.
                            string password = csvPassword.Length > 23 ? Cryptography.Decrypt(csvPassword, encryptionKey) : csvPassword;
                            string username = Util.DBNullToString(drow["Username"]);
                            if (Util.DBNullToBoolean(drow["IsSynced"], false) && username == item.Username && password == item.Password)
                            {
                                if (item.IsTokenUpdated)
                                {
                                    drow["AccessToken"] = Cryptography.Encrypt(item.AccessToken, encryptionKey);
                                    drow["AccessTokenExpiresAt"] = item.AccessTokenExpiresAt;
                                    drow["AccessTokenExpiresIn"] = item.AccessTokenExpiresIn;
                                    if (!string.IsNullOrEmpty(item.RefreshToken))
                                    {
                                        drow["RefreshToken"] = Cryptography.Encrypt(item.RefreshToken, encryptionKey);
                                    }
                                    else
                                    {
                                        drow["RefreshToken"] = DBNull.Value;
                                    }
                                }
                                drow["AccountValidationFailed"] = item.CredentialValidationFailed;
                            }
                        }
                    }
                    else
                    {
                        // This mailbox's state is not saved, but the remaining mailboxes are still
                        // merged.
                        log.Error("Unable to find account with name " + item.AccountName);
                    }
                });

                // Written once after all mailboxes, so an exception during the merge leaves the
                // file as it was.
                dataSet.WriteXml(currentDirectory + mailboxListXMLFile);
            }
            catch (Exception ex)
            {
                log.Error("Error updating XML file: " + currentDirectory + mailboxListXMLFile);
                log.Error("Exception Information", ex);
            }
        }

        /// <summary>
        /// Only stops the timer. A pass or a worker-thread run already in progress is neither
        /// waited for nor signalled.
        /// </summary>
        protected override void OnStop()
        {
            log.Debug("Entering OnStop");

            //stop timer; a start that stopped early (e.g. on low drive space) has none
            if (timer != null)
            {
                timer.Enabled = false;
            }
        }

        /// <summary>
        /// Runs one collection pass. It works out whether archived messages were purged today,
        /// starts a new insert batch, processes each mailbox by its type and inserts the batch. Its
        /// finally block then clears the temp folder. An error in one mailbox is logged and the
        /// loop goes on with the next.
        /// </summary>
        internal async System.Threading.Tasks.Task ProcessMailboxes()
        {
            try
            {
                log.Debug("Entering ProcessMailboxes");
                // Repeats Timer_Elapsed's step. Only Timer_Elapsed's finally block turns the timer
                // back on.
                timer.Enabled = false;

                // The day is compared as MM/dd/yyyy text from local time. On the first pass, and
                // on the first pass after the day changes, the flag is cleared and lastPurgeDate
                // moves to now. Every later pass that day sets the flag to true.
                if (!lastPurgeDate.HasValue || lastPurgeDate.Value.ToString("MM/dd/yyyy") != DateTime.Now.ToString("MM/dd/yyyy"))
                {
                    log.Info("No messages archived today. Will set flag for mailboxes that use archiving.");
                    archiveMessagesPurgedToday = false;
                    lastPurgeDate = DateTime.Now;
                }
                else
                {
                    archiveMessagesPurgedToday = true;
                }

                //Process mailboxes
                dataTableForInsert = SqlHelper.GetDataTableSchema();

                // Mailboxes are handled one after another in list order. The web-service path is
                // awaited before the next mailbox starts.
                foreach (Mailbox mailbox in mailboxList)
                {
                    log.Info("Processing messages for account: " + mailbox.Username);

                    // mailboxList is built only in Start, so clearing this state takes a new start
                    // of the service, as the message says.
                    if (mailbox.CredentialValidationFailed)
                    {
                        //service already tried to validate the credentials and failed
                        log.ErrorFormat("Mailbox {0} has been temporarily disabled due to invalid credentials and will be skipped. Correct the credentials or remove the account if it is no longer used and restart the service.", mailbox.Username);
                        continue;
                    }

                    try
                    {
                        if (mailbox.MailboxType == MailboxType.Imap || mailbox.MailboxType == MailboxType.ImapOAuth)
                        {
                            log.Info("Processing Imap mailbox");
                            ProcessImapMailbox(mailbox);
                            continue;
                        }
                        else if (mailbox.MailboxType == MailboxType.InboundWebService)
                        {
                            log.Info("Processing InboundWebService mailbox");
                            await ProcessInboundWebServices(mailbox);
                            continue;
                        }
                        else
                        {
                            log.Error("Unknown mailboxType. Skipping");
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged per mailbox so one failing account does not stop the others in
                        // the same pass.
                        log.Error("Error processing mailbox: " + mailbox.Username + ", Error Message: " + ex.Message);
                        log.Error("Exception Details", ex);
                    }
                }

                // The insert runs once, after all mailboxes. Rows a mailbox added before throwing
                // stay in the batch and are inserted too.
                if (dataTableForInsert.Rows.Count > 0)
                {
                    SqlHelper.InsertDataTable(dataTableForInsert);
                }
            }
            finally
            {
                log.Debug("Cleaning up temporary files");
                // Runs even when the pass threw, so temp attachments do not build up between
                // passes.
                CleanupTempFiles();

                log.Debug("Exiting ProcessMailboxes");
            }
        }

        /// <summary>
        /// Downloads faxes from the inbound web service in rounds. Each round fetches a list and
        /// adds any header or footer in memory. It then writes each document to the user's document
        /// folder, queues storage and print rows, writes an optional metadata file and collects the
        /// documents that were handled. Those documents are deleted from the server. A new round
        /// starts after five seconds only when the round returned a full page of MaxMessages
        /// documents and handled all of them.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessInboundWebServices(Mailbox mailbox)
        {
            try
            {
                Int32 MaxMessages = Convert.ToInt32(mailbox.MaxMessages);
                log.DebugFormat("{0} - Entering Procedure", "ProcessInboundWebServices");

                log.Info("Retrieving faxes for username: " + mailbox.Username);
                log.Debug("Search Filter used: " + MaxMessages.ToString());
                do
                {
                    List<FaxDocument> faxDocuments = await IWSClient.GetFaxDocuments(mailbox);
                    List<FaxDocument> successfullyProcessed = new List<FaxDocument>();
                    List<FaxDocument> failedProcessing = new List<FaxDocument>();
                    if (faxDocuments.Count == 0)
                    {
                        log.Info("No FaxDocuments to process");
                        break;
                    }

                    log.Info("Processing fax documents. Total Faxes: " + faxDocuments.Count.ToString());
                    for (Int32 i = 0; i < faxDocuments.Count; i++)
                    {
                        // These flags are reset per document, as in the IMAP path. This method
                        // decides success through isMetadataInserted instead.
                        mailbox.PrintFailed = false;
                        mailbox.StoreFailed = false;

                        log.Info("Processing " + Convert.ToString(i + 1) + " of " + faxDocuments.Count.ToString() + " fax documents");
                        FaxDocument faxDocument = faxDocuments[i];
                        log.Info("Message ID: " + faxDocument.MessageId);
                        log.Info("File Name: " + faxDocument.DocumentFileName);
                        log.Info("Type: " + faxDocument.DocumentType.ToString());
                        log.Info("Size: " + faxDocument.DocumentFileData.Length.ToString());

                        try
                        {
                            //Verify PDF/TIF has header/footer appended
                            if (faxDocument.DocumentType == DocumentType.Pdf)
                            {
                                // The header or footer is applied to DocumentFileData before
                                // anything is written, so the stored file already contains it. A
                                // failure skips the document, which stays on the server and comes
                                // back in a later round or pass.
                                if (mailbox.HasHeaderFormat || mailbox.HasFooterFormat)
                                {
                                    AddHeaderFooterToPDF(mailbox, faxDocument);
                                }
                            }
                            else if (faxDocument.DocumentType == DocumentType.Tiff)
                            {
                                if (mailbox.HasHeaderFormat || mailbox.HasFooterFormat)
                                {
                                    AddHeaderFooterToTIFF(mailbox, faxDocument);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error while processing request to add header/footer", ex);
                            failedProcessing.Add(faxDocument);
                            continue;
                        }

                        bool isMetadataInserted = false;
                        // Documents go to a folder named after the mailbox Username under the
                        // configured document path. The IMAP path uses the same folder.
                        string documentFolder = SqlHelper.GetDocumentFolderPath() + mailbox.Username + Path.DirectorySeparatorChar;

                        // When the folder cannot be created, the document is skipped and left on
                        // the server.
                        if (!Util.CreateDirectory(documentFolder))
                        {
                            continue;
                        }

                        string documentFile = documentFolder + faxDocument.DocumentFileName;

                        try
                        {
                            //decide whether to write document/metadata to storage, or insert record for printing
                            bool shouldWriteData = false;

                            // StoreFile takes precedence. A print-only mailbox writes only .tif
                            // documents and marks any other type as handled without writing it, so
                            // that document is deleted from the server and never printed. Example:
                            // fax.pdf in a print-only mailbox logs the warning and is dropped,
                            // while fax.TIF passes because the name is lowercased first.
                            if (mailbox.StoreFile)
                            {
                                shouldWriteData = true;
                            }
                            else if (mailbox.PrintDocument) //Only accept TIF formats for printing. This should be the same for IMAP when storing TIF attachments.
                            {
                                if (!faxDocument.DocumentFileName.ToLower().EndsWith(".tif"))
                                {
                                    log.Warn("Attachment must be a TIFF image. Will not print document");
                                    isMetadataInserted = true;
                                }
                                else
                                {
                                    shouldWriteData = true;
                                }
                            }

                            if (shouldWriteData)
                            {
                                log.Info("Storing fax to temporary file location: " + documentFile);
                                // Overwrites any file of the same name already in the user's
                                // folder.
                                File.WriteAllBytes(documentFile, faxDocument.DocumentFileData);

                                if (File.Exists(documentFile))
                                {
                                    log.Info("Finished writing fax document.");

                                    // With both StoreFile and PrintDocument set, the storage row
                                    // is queued first. If that insert fails, the document is
                                    // skipped before any print row is queued.
                                    if (mailbox.StoreFile)
                                    {
                                        isMetadataInserted = SqlHelper.InsertDetailsForStorage(ref dataTableForInsert, documentFile, mailbox, faxDocument);
                                        if (!isMetadataInserted)
                                        {
                                            continue;
                                        }
                                    }

                                    if (mailbox.PrintDocument)
                                    {
                                        // This branch is reached for a non-TIFF document only when
                                        // StoreFile is also set. The file is stored, printing is
                                        // skipped, and the document still counts as handled.
                                        if (!faxDocument.DocumentFileName.ToLower().EndsWith(".tif"))
                                        {
                                            log.Warn("Attachment must be a TIFF image. Will not print document");
                                            isMetadataInserted = true;
                                        }
                                        else
                                        {
                                            isMetadataInserted = SqlHelper.InsertDetailsForPrinter(ref dataTableForInsert, documentFile, mailbox, faxDocument);
                                        }
                                        if (!isMetadataInserted)
                                        {
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    log.Error("Error on writing file: " + faxDocument.DocumentFileName + " to " + documentFile);
                                    continue;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error on writing file: " + faxDocument.DocumentFileName + " to " + documentFile);
                            log.Error("Exception Details", ex);
                            continue;
                        }

                        if (mailbox.StoreFile && mailbox.StoreMetadataFile)
                        {
                            //Store metadata file the same as document except the extension is different
                            string metaFile = documentFolder + faxDocument.MetadataFileName;

                            // The metadata file is written only for storing mailboxes that ask for
                            // it. It sits beside the document and gets its own storage row, and
                            // that insert's result decides whether the document counts as handled.
                            string metaData;
                            try
                            {
                                // Reading Metadata has its own guard. A failure skips the
                                // document, which stays on the server.
                                metaData = faxDocument.Metadata;
                            }
                            catch(Exception ex)
                            {
                                log.ErrorFormat("Error occurred while getting metadata to write to metadata file : {0}", ex.Message);
                                log.Error("Exception Details", ex);
                                continue;
                            }
                            log.Info("Storing metadata to temporary file location: " + metaFile);
                            try
                            {
                                // XML metadata is parsed and saved indented with the configured
                                // encoding, so the declaration in the file names the encoding
                                // actually used. Metadata that is not well-formed XML makes
                                // LoadXml throw, and the document is skipped.
                                if (System.IO.Path.GetExtension(metaFile).ToLower() == ".xml")
                                {
                                    XmlDocument xmldoc = new XmlDocument();

                                    xmldoc.LoadXml(metaData);
                                    XmlWriterSettings settings = new XmlWriterSettings();
                                    settings.Encoding = GetEncoding();
                                    settings.Indent = true;
                                    using (XmlWriter writer = XmlWriter.Create(metaFile, settings))
                                    {
                                        xmldoc.Save(writer);
                                    }
                                }
                                else
                                {
                                    // write other files with the configured encoding
                                    Encoding encoding = GetEncoding();
                                    // Non-XML metadata is written as text in the same configured
                                    // encoding, with a byte order mark when the setting asks for
                                    // one.
                                    File.WriteAllText(metaFile, metaData, encoding);
                                }

                                if (File.Exists(metaFile))
                                {
                                    log.Info("Finished writing metadata file.");
                                    isMetadataInserted = SqlHelper.InsertDetailsForStorage(ref dataTableForInsert, metaFile, mailbox, faxDocument);
                                }
                                else
                                {
                                    log.ErrorFormat("Error writing metadata file: {0}", metaFile);
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                log.ErrorFormat("Error copying metadata file: {0}", metaFile);
                                log.Error("Exception Details", ex);
                                continue;
                            }
                        }
                        else
                        {
                            log.Info("Skipping metadata file. Will not write to storage");
                        }

                        // Only documents marked as handled are deleted from the server; the others
                        // are fetched again later.
                        if (isMetadataInserted)
                        {
                            log.Debug("Adding fax document to processed document list");

                            faxDocument.Processed = true;
                            successfullyProcessed.Add(faxDocument);
                        }
                    }

                    // A round that handled nothing ends the loop, since the next fetch would
                    // return the same documents.
                    if (successfullyProcessed.Count <= 0)
                    {
                        break; //allow to exit if could not process because of some other issue
                    }

                    //Delete the those that were processed.
                    try
                    {
                        log.Info("Deleting Faxes that were processed.");
                        // A failed delete is only logged. The count check below still decides
                        // whether another round runs.
                        IWSClient.DeleteFaxDocuments(mailbox, successfullyProcessed);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error deleting fax documents from server", ex);
                    }

                    // Example with MaxMessages at 20: 20 returned and 20 handled starts another
                    // round after five seconds. 20 returned with 19 handled ends the loop, and so
                    // does a round that returns 7.
                    if (faxDocuments.Count != MaxMessages || faxDocuments.Count != successfullyProcessed.Count)
                    {
                        break;  // exit when less were returned than the max amount. because they were not deleted and searching again would result in the same list
                    }

                    log.InfoFormat("Processed message count {0} was equal to max messages {1}, checking for more messages in 5 seconds", successfullyProcessed.Count, MaxMessages);

                    // The pause blocks the calling thread for five seconds before the next fetch.
                    Thread.Sleep(5000); // sleep for a bit and let other processes go then try again if full list was on the previous search
                } while (true);
            }
            finally
            {
                log.DebugFormat("{0} - Exiting Procedure", "ProcessInboundWebServices");
            }
        }

        /// <summary>
        /// Maps ConfigSettings.DefaultMetadataTemplateEncoding to an Encoding for metadata files.
        /// Exactly "UTF-16LE" or "UTF-16BE" selects UTF-16 in that byte order. Any other value
        /// selects UTF-8, including an empty value or "utf-16le" in lower case, since the switch is
        /// case-sensitive. The byte-order-mark setting applies in all three cases. Each encoding
        /// throws on invalid data, so text that cannot be encoded fails the write and the caller
        /// skips that document.
        /// </summary>
        private Encoding GetEncoding()
        {
            try
            {
                log.DebugFormat("{0} - Entering Procedure", "GetEncoding");
                Encoding encoding;
                switch (ConfigSettings.DefaultMetadataTemplateEncoding)
                {
                    case "UTF-16LE":
                        log.InfoFormat(string.Format("Creating {0} encoding object with include BOM as {1} ", "UTF-16LE", ConfigSettings.DefaultMetadataTemplateEncodingIncludeByteOrderMark)
                            + "for Meatadata Template file.");
                        // Arguments are bigEndian false, the configured byte-order-mark flag, and
                        // throwOnInvalidBytes true.
                        encoding = new UnicodeEncoding(false, ConfigSettings.DefaultMetadataTemplateEncodingIncludeByteOrderMark, true);
                        break;
                    case "UTF-16BE":
                        log.InfoFormat(string.Format("Creating {0} encoding object with include BOM as {1} ", "UTF-16BE", ConfigSettings.DefaultMetadataTemplateEncodingIncludeByteOrderMark)
                            + "for Meatadata Template file.");
                        encoding = new UnicodeEncoding(true, ConfigSettings.DefaultMetadataTemplateEncodingIncludeByteOrderMark, true);
                        break;
                    default: //case other than UTF-16LE and UTF-16BE expected in UTF-8
                        log.InfoFormat(string.Format("Creating {0} encoding object with include BOM as {1} ", "UTF-8", ConfigSettings.DefaultMetadataTemplateEncodingIncludeByteOrderMark)
                            + "for Meatadata Template file.");
                        // The first argument decides whether a UTF-8 byte order mark is written.
                        // The second makes invalid characters throw instead of being replaced.
                        encoding = new UTF8Encoding(ConfigSettings.DefaultMetadataTemplateEncodingIncludeByteOrderMark, true);
                        break;
                }
                return encoding;
            }
            finally
            {
                log.DebugFormat("{0} - Exiting Procedure", "GetEncoding");
            }
        }

        /// <summary>
        /// This method will modify TIF FaxDocuments in memory (in the faxDocument object)
        /// that requires a header/footer.  This method will create a temporary TIF then use
        /// TifLib in FaxAssist to add the header/footers
        /// </summary>
        /// <param name="mailbox"></param>
        /// <param name="faxDocument"></param>
        private void AddHeaderFooterToTIFF(Mailbox mailbox, FaxDocument faxDocument)
        {
            // Both names come from Path.GetRandomFileName and carry no folder, so the files are
            // created in the process's current working directory rather than in tempFolder. The
            // finally block deletes both.
            string originalFilepath = Path.GetRandomFileName();
            string modifiedFilepath = Path.GetRandomFileName();

            string headerString = string.Empty;
            string footerString = string.Empty;

            // A null argument returns without changing the document, and the caller then continues
            // as if the header or footer had been added.
            if (mailbox == null)
            {
                log.Warn("mailbox object was null, skipping adding of header/footer");
                return;
            }

            if (faxDocument == null)
            {
                log.Warn("faxdocument object was null, skipping adding of header/footer");
                return;
            }           

            try
            {
                if (!mailbox.HasHeaderFormat && !mailbox.HasFooterFormat)
                {
                    log.InfoFormat("No header or footer format is specified for mailbox, skipping");
                    return;
                }

                log.InfoFormat("Creating temporary TIF: {0} to process header/footer", originalFilepath);
                // Tif is opened from a path, so the in-memory bytes are written to a file first.
                File.WriteAllBytes(originalFilepath, faxDocument.DocumentFileData);
                log.Info("Opening temporary TIF");
                using (Tif tif = new Tif(originalFilepath))
                {
                    if (mailbox.HasHeaderFormat)
                    {
                        log.Info("Generating header template");
                        // Header and footer text is built once per document from the format and
                        // the document's fields, then handed to Tif.AddHeaderFooter for the whole
                        // file.
                        headerString = Util.GetFormatFromFaxDocument(faxDocument, mailbox.HeaderFormat);
                    }

                    if (mailbox.HasFooterFormat)
                    {
                        log.Info("Generating footer template");
                        footerString = Util.GetFormatFromFaxDocument(faxDocument, mailbox.FooterFormat);
                    }

                    // pageCount is used only for the log line below.
                    int pageCount = tif.TotalPages;

                    log.InfoFormat("Processing {0} pages", pageCount);
                    // Writes the result to modifiedFilepath, leaving the original temp file as it
                    // was. The new bytes replace DocumentFileData only after this call returns.
                    tif.AddHeaderFooter(headerString, footerString, modifiedFilepath, faxDocument);

                    log.Info("Reading back into fax document data contents of modified file");
                    faxDocument.DocumentFileData = File.ReadAllBytes(modifiedFilepath);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error adding header/footer to tif for messageId: {0}, Exception message: {1}", faxDocument.MessageId, ex.Message);
                log.Error("Exception Details", ex);
                // Rethrown so the caller skips the document. In the IMAP path this marks the email
                // as failed.
                throw;
            }
            finally
            {
                try
                {
                    if (File.Exists(originalFilepath))
                    {
                        log.InfoFormat("Cleaning up original temporary file: {0}", originalFilepath);
                        File.Delete(originalFilepath);
                    }
                    if (File.Exists(modifiedFilepath))
                    {
                        log.InfoFormat("Cleaning up converted temporary file: {0}", modifiedFilepath);
                        File.Delete(modifiedFilepath);
                    }
                }
                catch
                {
                    // Cleanup failures are only logged, so they do not replace the result or the
                    // exception of the main block.
                    log.WarnFormat("Exception occurred while attempting to cleanup temporary file: {0}", originalFilepath);
                }
            }
        }
          
        /// <summary>
        /// This method will modify PDF FaxDocuments in memory (in the faxDocument object)
        /// that requires a header/footer.  This method will create a temporary PDF then
        /// use PDFSharp and to add the texbox header/footers. 
        /// </summary>
        /// <param name="mailbox"></param>
        /// <param name="faxDocument"></param>
        private static void AddHeaderFooterToPDF(Mailbox mailbox, FaxDocument faxDocument)
        {
            // Stays null until the random name is chosen. If an exception comes first,
            // File.Exists(null) in the finally returns false and nothing is deleted.
            string tempFilepath = null;
            string headerString = string.Empty;
            string footerString = string.Empty;

            try
            {
                // Font resolver registration comes before any XFont is created in the page loop
                // below.
                PdfFontResolver.Register();
                // A bare file name, so the temp PDF is created in the process's current working
                // directory.
                tempFilepath = Path.GetRandomFileName();

                log.InfoFormat("Creating temporary PDF: {0} to append header/footer", tempFilepath);
                File.WriteAllBytes(tempFilepath, faxDocument.DocumentFileData);

                log.Info("Opening temporary PDF ");
                // Modify mode allows drawing on the existing pages and saving back to the same
                // path.
                var pdf = PdfSharp.Pdf.IO.PdfReader.Open(tempFilepath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
                var pageCount = pdf.PageCount;

                if (mailbox.HasHeaderFormat)
                {
                    log.Info("Generating header template");
                    headerString = Util.GetFormatFromFaxDocument(faxDocument, mailbox.HeaderFormat);
                }

                if (mailbox.HasFooterFormat)
                {
                    log.Info("Generating footer template");
                    footerString = Util.GetFormatFromFaxDocument(faxDocument, mailbox.FooterFormat);
                }

                for (int p = 0; p < pageCount; p++)
                {
                    // Example: a three-page document that is not split gets page numbers 1, 2 and
                    // 3. A split document with CurrentPage 4 labels every page 4.
                    int pgNbr = (faxDocument.SplitDocument) ? Convert.ToInt32(faxDocument.CurrentPage) : (p + 1);

                    var page = pdf.Pages[p];
                    var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);

                    // Arial at 8 points fits inside the 9-point bands drawn below.
                    var font = new PdfSharp.Drawing.XFont("Arial", 8);

                    if (mailbox.HasHeaderFormat)
                    {
                        // The header band is the top 9 points of the page. A white rectangle
                        // covers whatever was printed there before the centered text is drawn, so
                        // the original content in that band is hidden.
                        string textToAdd = Util.AddPageInformation(headerString, pgNbr);
                        log.InfoFormat("Adding to page {0} header {1}", pgNbr, textToAdd);

                        // blank out text underneath header
                        gfx.DrawRectangle(PdfSharp.Drawing.XBrushes.White, 0, 0, page.Width, 9);

                        gfx.DrawString(textToAdd, font, PdfSharp.Drawing.XBrushes.Black,
                                       new PdfSharp.Drawing.XRect(0, 0, page.Width, 9), // place text at the top of the page.
                                       PdfSharp.Drawing.XStringFormats.Center);
                    }

                    if (mailbox.HasFooterFormat)
                    {                        
                        // The footer band runs from page.Height - 9 to page.Height, so on a page
                        // 792 points high it spans 783 to 792. It is blanked and filled the same
                        // way as the header.
                        string textToAdd = Util.AddPageInformation(footerString,pgNbr);
                        log.InfoFormat("Adding to page {0} footer {1}", pgNbr, textToAdd);

                        // blank out text underneath footer
                        gfx.DrawRectangle(PdfSharp.Drawing.XBrushes.White, 0, page.Height - 9, page.Width, 9);
                        gfx.DrawString(textToAdd, font, PdfSharp.Drawing.XBrushes.Black,
                                       new PdfSharp.Drawing.XRect(0, page.Height - 9, page.Width, 9), // place text at the bottom of the page.
                                       PdfSharp.Drawing.XStringFormats.Center);
                    }

                }

                log.Info("PDF modified, saving back out modifications to temporary file");
                // Saved over the same temp file and then read back, so DocumentFileData holds the
                // modified PDF.
                pdf.Save(tempFilepath);

                log.Info("Reading back into fax document data contents of modified file");
                faxDocument.DocumentFileData = File.ReadAllBytes(tempFilepath);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error adding footer to pdf for messageId: {0}, Exception message: {1}", faxDocument.MessageId, ex.Message);
                log.Error("Exception Details", ex);
                throw;
            }
            finally
            {
                try
                {
                    if (File.Exists(tempFilepath))
                    {
                        log.InfoFormat("Cleaning up temporary file: {0}", tempFilepath);
                        File.Delete(tempFilepath);
                    }
                }
                catch
                {
                    log.WarnFormat("Exception occurred while attempting to cleanup temporary file: {0}", tempFilepath);
                }
            }
        }

        /// <summary>
        /// Handles one IMAP mailbox per pass. On the first pass of a day, an archiving mailbox only
        /// purges archived messages. Otherwise it fetches emails and writes each supported
        /// attachment to tempFolder. It adds any header or footer, copies the file to the user's
        /// document folder and queues storage or print rows. Each email is then sorted: emails with
        /// failed storage or printing go to the server's failed folder, and the rest are archived
        /// or deleted. The finally block calls mailbox.Reset on every outcome.
        /// </summary>
        private void ProcessImapMailbox(Mailbox mailbox)
        {
            try
            {
                log.DebugFormat("{0} - Entering Procedure", "ProcessImapMailbox");

                // The return skips fetching for this pass whether or not the purge succeeded. Mail
                // is fetched again from the next pass of the day.
                if (mailbox.ArchiveMessages && !archiveMessagesPurgedToday)
                {
                    try
                    {
                        ImapClient.PurgeArchivedMessages(mailbox);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error purging archived messages");
                        log.Error(ex);
                    }
                    return;
                }

                log.Info("Retrieving emails for username: " + mailbox.Username);
                log.Debug("Search Filter used: " + mailbox.MaxMessages);

                EmailBundle emailBundle = ImapClient.GetEmails(mailbox);

                EmailBundle processedMessages = new EmailBundle();
                EmailBundle failedMessages = new EmailBundle();

                // A null bundle and an empty bundle both end the mailbox without any change on the
                // server.
                if (emailBundle == null)
                {
                    log.Info("EmailBundle was NULL.");
                    return;
                }

                if (emailBundle.MessageCount < 1)
                {
                    log.Info("No emails to process.");
                    return;
                }
                else
                {
                    log.Info("Processing emails for faxes. Total Messages: " + emailBundle.MessageCount.ToString());

                    for (int i = 0; i < emailBundle.MessageCount; i++)
                    {
                        string filePath = String.Empty;

                        // StoreFailed and PrintFailed are per email. They are reset here, set by
                        // any attachment that fails, and read when the email is sorted after the
                        // attachment loop.
                        mailbox.PrintFailed = false;
                        mailbox.StoreFailed = false;

                        log.Info("Processing " + Convert.ToString(i + 1) + " of " + emailBundle.MessageCount.ToString() + " emails");
                        Email email = emailBundle.GetEmail(i);

                        if (email == null)
                        {
                            log.Error("Unable to obtain email object.");
                            continue;
                        }

                        log.Debug("Email From: " + email.FromAddress);
                        log.Debug("Subject: " + email.Subject);
                        log.Debug("Date: " + email.EmailDate.ToString());
                        log.Debug("Size: " + email.Size.ToString());

                        // An email without attachments counts as processed, so it is archived or
                        // deleted from the inbox.
                        if (email.NumAttachments < 1)
                        {
                            log.Info("No attachments to process on this email. Skipping.");
                            processedMessages.AddEmail(email);
                            continue;
                        }
                        else
                        {
                            log.Info("Email attachment count: " + email.NumAttachments.ToString());
                        }

                        bool hasFaxAttachment = false;

                        System.Xml.XmlDocument xmlDocument = null;
                        FaxDocument faxDocument = null;

                        log.Debug("Checking each email attachment to see if it contains a fax.");
                        for (int j = 0; j < email.NumAttachments; j++)
                        {
                            filePath = String.Empty;
                            // The type test is a case-insensitive substring match, not an
                            // extension check. report.tiff and scan.pdf.zip both pass, while
                            // scan.png is skipped. Any passing attachment, including an XML one,
                            // sets hasFaxAttachment.
                            string attachmentFileName = email.GetAttachmentFilename(j);

                            //Check for valid attachment types or skip the file.
                            if (!attachmentFileName.ToLower().Contains(".tif") && !attachmentFileName.ToLower().Contains(".pdf") && !attachmentFileName.ToLower().Contains(".xml") && !attachmentFileName.ToLower().Contains(".xps"))
                            {
                                log.Warn("Attachment is not supported type: " + attachmentFileName + " so skipping file.");
                                continue;
                            }
                            else
                            {
                                hasFaxAttachment = true;
                                log.Info("Attachment contains a supported type: " + attachmentFileName);
                            }

                            // The XML search runs while no XML document is loaded and scans all
                            // attachments. Each .xml attachment it finds replaces the previous
                            // xmlDocument, so the last one is kept.
                            if (xmlDocument == null)
                            {
                                log.Debug("Header requested. Looking for XML document.");
                                //Check for xml document to add to headers
                                for (int x = 0; x < email.NumAttachments; x++)
                                {
                                    string attachmentXMLFile = email.GetAttachmentFilename(x);

                                    if (attachmentXMLFile.ToLower().Contains(".xml"))
                                    {
                                        log.Debug("XML document found: " + attachmentXMLFile);
                                        try
                                        {
                                            log.Debug("Loading xml document");
                                            xmlDocument = new System.Xml.XmlDocument();
                                            using (MemoryStream ms = new MemoryStream(email.GetAttachmentData(x)))
                                            {
                                                xmlDocument.Load(ms);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            log.Error("Exception occurred while loading XML document", ex);
                                        }
                                    }
                                }
                            }                           

                            // A second filter through FaxMailRetriever.IsValidAttachment. An
                            // attachment rejected here is skipped, but hasFaxAttachment has
                            // already been set for it.
                            if (!FaxMailRetriever.IsValidAttachment(attachmentFileName))
                            {
                                continue;
                            }

                            // Only the file-name part of the attachment name is kept, so any
                            // folder parts in it are dropped before it is joined to tempFolder and
                            // the document folder.
                            string storedFileName = GetAttachmentFileName(attachmentFileName);
                            if (string.IsNullOrEmpty(storedFileName))
                            {
                                log.Warn("Attachment file name is not a valid file name: " + attachmentFileName + " so skipping file.");
                                continue;
                            }

                            filePath = tempFolder + storedFileName;
                            log.Info("Temp Filename: " + filePath);
                            log.Debug("Getting attachment data");
                            var attachment = email.GetAttachmentData(j);
                            try
                            {
                                log.Debug("Writing data to temp file: " + filePath);
                                // faxDocument is created only when an XML attachment was found.
                                // Otherwise it stays null for this email, the header and footer
                                // step is skipped, and the InsertDetails methods receive null.
                                File.WriteAllBytes(filePath, attachment);
                                if (xmlDocument != null)
                                {
                                    log.InfoFormat("xmlDocument is not null, populating faxdocument details");

                                    faxDocument = new FaxDocument(xmlDocument, filePath, attachmentFileName, mailbox);
                                }
                                
                            }
                            catch (IOException ex)
                            {
                                // Each write failure marks the outputs this mailbox uses as
                                // failed, so the whole email goes to the server's failed folder.
                                // The loop then moves on to the next attachment.
                                log.Error("IO Exception while writing temp file", ex);
                                if (mailbox.StoreFile)
                                {
                                    mailbox.StoreFailed = true;
                                }
                                if (mailbox.PrintDocument)
                                {
                                    mailbox.PrintFailed = true;
                                }
                                continue;
                            }
                            catch (System.Security.SecurityException ex)
                            {
                                log.Error("Security Exception while writing temp file", ex);
                                if (mailbox.StoreFile)
                                {
                                    mailbox.StoreFailed = true;
                                }
                                if (mailbox.PrintDocument)
                                {
                                    mailbox.PrintFailed = true;
                                }
                                continue;
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                log.Error("Unauthorized Access Exception while writing temp file", ex);
                                if (mailbox.StoreFile)
                                {
                                    mailbox.StoreFailed = true;
                                }
                                if (mailbox.PrintDocument)
                                {
                                    mailbox.PrintFailed = true;
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                log.Error("Exception while writing temp file", ex);
                                if (mailbox.StoreFile)
                                {
                                    mailbox.StoreFailed = true;
                                }
                                if (mailbox.PrintDocument)
                                {
                                    mailbox.PrintFailed = true;
                                }
                                continue;
                            }

                            try
                            {
                                //Verify PDF has header/footer appended
                                if (attachmentFileName.ToLower().EndsWith(".pdf"))
                                {
                                    // Headers and footers need the FaxDocument built from the XML,
                                    // so attachments without an XML companion are left unmodified.
                                    if (faxDocument != null)
                                    {
                                        if (mailbox.HasHeaderFormat || mailbox.HasFooterFormat)
                                        {
                                            AddHeaderFooterToPDF(mailbox, faxDocument);

                                            log.InfoFormat("Writing updated pdf document to temporary file {0}", filePath);
                                            // The modified bytes overwrite the temp file, so the
                                            // copy to the document folder below takes the version
                                            // with the header or footer.
                                            File.WriteAllBytes(filePath, faxDocument.DocumentFileData);
                                        }
                                    }
                                }
                                else if (attachmentFileName.ToLower().EndsWith(".tif"))
                                {
                                    if (faxDocument != null)
                                    {
                                        if (mailbox.HasHeaderFormat || mailbox.HasFooterFormat)
                                        {
                                            AddHeaderFooterToTIFF(mailbox, faxDocument);

                                            log.InfoFormat("Writing updated tif document to temporary file {0}", filePath);
                                            File.WriteAllBytes(filePath, faxDocument.DocumentFileData);
                                        }
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                // A header or footer failure marks the email failed, the same way
                                // a write failure does.
                                log.Error("Error while processing request to add header/footer to pdf", ex);
                                if (mailbox.StoreFile)
                                {
                                    mailbox.StoreFailed = true;
                                }
                                if (mailbox.PrintDocument)
                                {
                                    mailbox.PrintFailed = true;
                                }
                                continue;
                            }

                            string documentFolder = SqlHelper.GetDocumentFolderPath() + mailbox.Username + Path.DirectorySeparatorChar;

                            // If the folder cannot be created, the attachment is skipped without
                            // marking the email failed.
                            if (!Util.CreateDirectory(documentFolder))
                            {
                                continue;
                            }

                            bool isMetadataInserted = false;
                            // Same plain concatenation as documentFolder. storedFileName has no
                            // folder part.
                            String destFile = documentFolder + storedFileName;

                            try
                            {
                                // An XML attachment is copied only by storing mailboxes that do
                                // not set DoNotStoreMetaDataFile. In every other case the loop
                                // moves on to the next attachment.
                                if (attachmentFileName.ToLower().Contains(".xml"))
                                {
                                    if (mailbox.DoNotStoreMetaDataFile)
                                    {
                                        log.Info("Skipping metadata file. Will not write to storage");
                                        continue;
                                    }
                                    else if (!mailbox.StoreFile)
                                    {
                                        continue;
                                    }
                                }

                                //decide whether to write document/metadata to storage, or insert record for printing
                                bool shouldWriteData = false;

                                // StoreFile takes precedence. A print-only mailbox copies only
                                // .tif files and marks other types as handled without copying
                                // them.
                                if (mailbox.StoreFile)
                                {
                                    shouldWriteData = true;
                                }
                                else if (mailbox.PrintDocument)
                                {
                                    if (!filePath.ToLower().EndsWith(".tif"))
                                    {
                                        log.Warn("Attachment must be a TIFF image. Will not print document");
                                        isMetadataInserted = true;
                                    }
                                    else
                                    {
                                        shouldWriteData = true;
                                    }
                                }

                                if (shouldWriteData)
                                {
                                    log.Info("Storing fax to temporary file location: " + destFile);
                                    // Overwrites any file of the same name already in the user's
                                    // document folder.
                                    File.Copy(filePath, destFile, true);
                                    if (File.Exists(destFile))
                                    {
                                        log.Info("Finished copying file.");

                                        if (mailbox.StoreFile)
                                        {
                                            // A failed storage insert marks the email failed, but
                                            // the print row for this attachment is still
                                            // attempted.
                                            isMetadataInserted = SqlHelper.InsertDetailsForStorage(ref dataTableForInsert, destFile, mailbox, faxDocument);
                                            if (!isMetadataInserted)
                                            {
                                                mailbox.StoreFailed = true;
                                            }
                                        }

                                        if (mailbox.PrintDocument)
                                        {
                                            // Reached for a non-TIFF only when StoreFile is also
                                            // set. The file is stored and printing is skipped
                                            // without marking a failure.
                                            if (!destFile.ToLower().EndsWith(".tif"))
                                            {
                                                log.Warn("Attachment must be a TIFF image. Will not print document");
                                                isMetadataInserted = true;
                                            }
                                            else
                                            {
                                                isMetadataInserted = SqlHelper.InsertDetailsForPrinter(ref dataTableForInsert, destFile, mailbox, faxDocument);
                                            }

                                            if (!isMetadataInserted)
                                            {
                                                mailbox.PrintFailed = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        log.Error("Error copying file: " + filePath + " to " + destFile);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A copy error is logged and leaves the failure flags as they
                                // were.
                                log.Error("Error copying file: " + filePath + " to " + destFile);
                                log.Error("Exception Details", ex);
                            }
                        }

                        //If there were no valid fax attachments then just add the email to the Processed
                        //EmailBundle to remove it from the Inbox and move to Archive or delete it.
                        if (!hasFaxAttachment)
                        {
                            // Also reached when every attachment failed the type test, so such
                            // emails are archived or deleted like processed ones.
                            log.Info("Email did not contain a valid attachment.");

                            log.Debug("Adding email to processed EmailBundle");
                            processedMessages.AddEmail(email);
                        }
                        else if (mailbox.StoreFailed)
                        {
                            // StoreFailed is tested first only to pick the log text. Either flag
                            // sends the email to the failed queue.
                            log.Error("Failed to insert table for storage. Adding email to failed queue");
                            failedMessages.AddEmail(email);
                        }
                        else if (mailbox.PrintFailed)
                        {
                            log.Error("Failed to insert table for printing. Adding email to failed queue");
                            failedMessages.AddEmail(email);
                        }
                        else
                        {
                            //Add the email to the EmailBundle to move/delete it later.
                            log.Debug("Adding email to processed EmailBundle");
                            processedMessages.AddEmail(email);
                        }
                    }
                }               

                //Move messages on the server that failed processing
                if (failedMessages.MessageCount > 0)
                {
                    try
                    {
                        log.Warn("Failed messages found. Moving failed messages to Failed folder");
                        // Errors from this server move are only logged, so the processed emails
                        // below are still archived or deleted.
                        ImapClient.FailedMessages(mailbox, failedMessages);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error moving failed messages on mailserver", ex);
                    }
                }

                //Move or delete messages on the server that have been processed
                if (mailbox.ArchiveMessages && processedMessages.MessageCount > 0)
                {
                    try
                    {
                        log.Info("Archiving emails that were processed.");
                        // Archiving takes the place of deletion when the mailbox has
                        // ArchiveMessages set.
                        ImapClient.ArchiveMessages(mailbox, processedMessages);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error archiving messages on mailserver", ex);
                    }
                }
                else if (processedMessages.MessageCount > 0)
                {
                    try
                    {
                        log.Info("Deleting messages that were processed.");
                        ImapClient.DeleteInboxMessages(mailbox, processedMessages);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error deleting messages on mailserver", ex);
                    }
                }
            }
            finally
            {
                // Reset runs on every outcome, including the early returns for purging and for
                // empty bundles.
                mailbox.Reset();
                log.DebugFormat("{0} - Exiting Procedure", "ProcessImapMailbox");
            }
        }

        /// <summary>
        /// Reduces an attachment name to its file-name part. For example, ..\..\fax.tif gives
        /// fax.tif and C:\in\a.pdf gives a.pdf. A name ending in a separator yields an empty
        /// string, and "." and ".." are also turned into an empty string. On .NET Framework,
        /// characters that Path rejects throw ArgumentException, which also returns an empty
        /// string, and the caller skips any empty result.
        /// </summary>
        private static string GetAttachmentFileName(string attachmentFileName)
        {
            try
            {
                string fileName = Path.GetFileName(attachmentFileName);
                if (fileName == "." || fileName == "..")
                {
                    return string.Empty;
                }
                return fileName;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes files in tempFolder whose extension is exactly .tif, .pdf, .xml or .xps. The
        /// comparison is case-sensitive, so scan.TIF is left in place. Directory.GetFiles is
        /// outside the per-file try, so a missing tempFolder throws to the caller. A file that
        /// cannot be deleted is logged, and the remaining files are still tried.
        /// </summary>
        private void CleanupTempFiles()
        {
            foreach (string file in Directory.GetFiles(tempFolder))
            {
                try
                {
                    string ext = Path.GetExtension(file);

                    if (ext == ".tif" || ext == ".pdf" || ext == ".xml" || ext == ".xps")
                    {
                        log.Debug("Deleting file: " + file);
                        File.Delete(file);
                    }
                }
                catch (IOException iex)
                {
                    log.Error("IO Exception while deleting file: " + file, iex);
                }
                catch (Exception ex)
                {
                    log.Error("Error deleting file: " + file, ex);
                }
            }
        }

        /// <summary>
        /// Standard component disposal. base.Dispose runs whether or not there are components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the components container and sets ServiceBase.ServiceName, the name under which
        /// ServiceBase runs this service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}

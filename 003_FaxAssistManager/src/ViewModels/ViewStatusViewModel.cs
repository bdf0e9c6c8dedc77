/*
 * Backs a status window with three tabs: in-progress faxes (index 0), failed faxes (index 1) and
 * logs (index 2). The constructor binds each command to a private handler and loads both fax
 * tables from the database at once. Failed-tab selection lives in SelectedRecords and
 * IsSelectAllChecked, and startIndex and shiftSelectionItems are handed by ref to the grid helper
 * so its state carries over from one row check to the next. Service and manager log text is read
 * from disk into ServiceLogs and ManagerLogs, and LogsContent is then copied from one of them
 * according to ActiveStatus. The view must assign CloseWindow, ClearSearchText and BeginAnimation
 * before the commands that call them run, because they are invoked without null checks and a
 * missing delegate ends up as a logged exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using FaxAssistManager.Helpers;
using FaxAssistManager.UserControls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using log4net;

namespace FaxAssistManager.ViewModels
{
    /// <summary>
    /// View Model for Status View
    /// </summary>
    public class ViewStatusViewModel : BindableBase
    {
        #region Private Members

        /// <summary>
        /// Starts at -1 and is passed by ref to GridViewHelpers.ProcessRowChecked along with
        /// shiftSelectionItems, so whatever the helper stores here survives between row-check
        /// commands.
        /// </summary>
        int startIndex = -1;
        string managerLogs;
        string serviceLogs;
        string logsContent;
        private bool isSelectAllChecked;
        ActiveStatus activeStatus;
        string assemblyProduct;
        string assemblyVersion;
        int selectedTabIndex;
        /// <summary>
        /// Line separator used when building the Product and Version header lines of the log text.
        /// </summary>
        readonly string sr = Environment.NewLine;
        private List<object> shiftSelectionItems;
        readonly string sr2 = Environment.NewLine + Environment.NewLine;
        DataTable processingDataTable;
        DataTable failedDataTable;
        ObservableCollection<object> selectedRecords;
        System.Windows.Input.Cursor textBoxCursor;
        /// <summary>
        /// Assigned ResetSelectAllCheck in the constructor, so the view can call it with a row
        /// count to recompute the select-all check box.
        /// </summary>
        private Action<int> searchFilterChanged;
        private static readonly ILog log = LogManager.GetLogger(typeof(ViewStatusViewModel));

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewStatusViewModel" /> class.
        /// </summary>
        public ViewStatusViewModel()
        {
            TabSelectionChangeCommand = new DelegateCommand(ExecuteTabSelectionChangeCommand);
            OnLoadedCommand = new DelegateCommand(ExecuteOnLoadedCommand);
            CloseCommand = new DelegateCommand(ExecuteCloseCommand);
            RefreshCommand = new DelegateCommand(ExecuteRefreshCommand);
            RowCheckCommand = new DelegateCommand(ExecuteRowCheckCommand);
            SelectAllCheckCommand = new DelegateCommand(ExecuteSelectAllCheckCommand);
            ReProcessCommand = new DelegateCommand(ExecuteReProcessCommand);
            DeleteCommand = new DelegateCommand(ExecuteDeleteCommand);
            SwitchedCommand = new DelegateCommand(ExecuteSwitchedCommand);
            // Lets the view recompute select-all against a count it supplies, instead of the full
            // failed table count used elsewhere.
            SearchFilterChanged = ResetSelectAllCheck;
            // Must be created before ConnectAndRefreshTable runs, because ResetSelectAllCheck
            // reads SelectedRecords.Count whenever the failed table has rows.
            SelectedRecords = new ObservableCollection<object>();
            // Fills both tables while the object is being built, or sets them to empty DataTables
            // when the connection fails, so bindings see a table from the start.
            ConnectAndRefreshTable();
        }

        #endregion

        #region Properties

        public int SelectedTabIndex
        {
            get { return selectedTabIndex; }
            set { SetProperty(ref selectedTabIndex, value); }
        }

        public string ServiceLogs
        {
            get { return serviceLogs; }
            set { SetProperty(ref serviceLogs, value); }
        }

        public string ManagerLogs
        {
            get { return managerLogs; }
            set { SetProperty(ref managerLogs, value); }
        }

        public string LogsContent
        {
            get { return logsContent; }
            set { SetProperty(ref logsContent, value); }
        }

        public ActiveStatus ActiveStatus
        {
            get { return activeStatus; }
            set { SetProperty(ref activeStatus, value); }
        }

        public System.Windows.Input.Cursor TextBoxCursor
        {
            get { return textBoxCursor; }
            set { SetProperty(ref textBoxCursor, value); }
        }

        public string AssemblyVersion
        {
            get
            {
                // Read once and cached; Version.ToString gives the four-part
                // Major.Minor.Build.Revision form.
                if (assemblyVersion == null)
                {
                    assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }

                return assemblyVersion;
            }
        }

        public string AssemblyProduct
        {
            get
            {
                if (assemblyProduct == null)
                {
                    object[] Attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);

                    // An empty string is returned here without caching, so the attribute lookup is
                    // repeated on every get while the attribute is absent.
                    if (Attributes.Length == 0)
                    {
                        return "";
                    }

                    assemblyProduct = ((AssemblyProductAttribute)Attributes[0]).Product;
                }

                return assemblyProduct;
            }
        }

        public bool IsSelectAllChecked
        {
            get { return isSelectAllChecked; }
            set { SetProperty(ref isSelectAllChecked, value); }
        }

        public ObservableCollection<object> SelectedRecords
        {
            get { return selectedRecords; }
            set { SetProperty(ref selectedRecords, value); }
        }

        public DataTable ProcessingDataTable
        {
            get { return processingDataTable; }
            set { SetProperty(ref processingDataTable, value); }
        }

        public DataTable FailedDataTable
        {
            get { return failedDataTable; }
            set { SetProperty(ref failedDataTable, value); }
        }

        public bool AnyProcessingRecords
        {
            // This and the three count properties below have no setter; NotifyRecordsProperty
            // announces their changes after the tables are replaced.
            get { return ProcessingDataTable != null && ProcessingDataTable.Rows.Count > 0; }
        }

        public bool AnyFailedRecords
        {
            get { return FailedDataTable != null && FailedDataTable.Rows.Count > 0; }
        }

        public int FailedRecordsCount
        {
            get
            {
                // A null table counts as zero rows rather than throwing.
                if (FailedDataTable != null)
                {
                    return FailedDataTable.Rows.Count;
                }

                return 0;
            }
        }

        public int ProcessingRecordsCount
        {
            get
            {
                if (ProcessingDataTable != null)
                {
                    return ProcessingDataTable.Rows.Count;
                }

                return 0;
            }
        }

        /// <summary>
        /// Supplied by the view; ExecuteCloseCommand invokes it directly.
        /// </summary>
        public Action CloseWindow { get; set; }
        public DelegateCommand TabSelectionChangeCommand { get; set; }
        public DelegateCommand OnLoadedCommand { get; set; }
        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand RefreshCommand { get; set; }
        public DelegateCommand ReProcessCommand { get; set; }
        public DelegateCommand DeleteCommand { get; set; }
        public DelegateCommand RowCheckCommand { get; set; }
        public DelegateCommand SelectAllCheckCommand { get; set; }
        public DelegateCommand SwitchedCommand { get; set; }
        /// <summary>
        /// Unlike the other delegate properties, this one is set through SetProperty.
        /// </summary>
        public Action<int> SearchFilterChanged
        {
            get { return searchFilterChanged; }
            set { SetProperty(ref searchFilterChanged, value); }
        }
        public Action ClearSearchText { get; set; }
        /// <summary>
        /// Receives a storyboard key name chosen by ProcessAnimation.
        /// </summary>
        public Action<string> BeginAnimation { get; set; }
        #endregion

        #region Private Methods

        /// <summary>
        /// Executes when the Tab Selection Changed post-event fires
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void ExecuteTabSelectionChangeCommand(object obj)
        {
            try
            {
                log.Info("Processing tab selection changed command");
                // Clears the old log text at once, because the logs tab reloads its text only
                // after a delay.
                LogsContent = string.Empty;
                ClearSearchText();

                ProcessAnimation();

                // On the failed tab the select-all state is recomputed against the whole failed
                // table, which replaces any filtered count passed earlier through
                // SearchFilterChanged.
                if (SelectedTabIndex == 1)
                {
                    ResetSelectAllCheck(FailedDataTable.Rows.Count);
                }

                //For displaying the service logs in the Logs Tab
                if (SelectedTabIndex == 2)
                {
                    // The worker exists only to wait: DoWork sleeps 800 ms on a pool thread, then
                    // queues ResetLogsContent on the UI dispatcher at ApplicationIdle priority, so
                    // it runs after the dispatcher's higher-priority work has been handled.
                    BackgroundWorker backgroundWorker = new BackgroundWorker();
                    backgroundWorker.DoWork += (s, e) =>
                    {
                        System.Threading.Thread.Sleep(800);
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                                // Copies already cached log text; no file is read on this path.
                                ResetLogsContent();
                                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    };

                    backgroundWorker.RunWorkerAsync();
                }
            }
            catch (Exception exception)
            {
                log.Error("Error while processing the tab selection");
                log.Error("Exception Details", exception);
            }
        }

        private void ProcessAnimation()
        {
            // Maps the tab index to a storyboard name; any index other than 0 or 1, including -1,
            // plays the logs storyboard.
            if (SelectedTabIndex == 0)
            {
                BeginAnimation("Storyboard_tab_Inprogress");
            }
            else if (SelectedTabIndex == 1)
            {
                BeginAnimation("Storyboard_tab_Failed");
            }
            else
            {
                BeginAnimation("Storyboard_tab_Logs");
            }
        }
        /// <summary>
        /// Executes when the close button is clicked
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void ExecuteCloseCommand(object obj)
        {
            try
            {
                // If the view never set CloseWindow, the resulting exception is caught and logged,
                // not shown.
                CloseWindow();
            }
            catch (Exception exception)
            {
                log.Error("Error while closing the window");
                log.Error("Exception Details", exception);
            }
        }

        /// <summary>
        /// Executes when the refresh button is clicked
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void ExecuteRefreshCommand(object obj)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            try
            {
                // Tabs 0 and 1 share one refresh that reloads both tables; any other tab rereads
                // both log files from disk and then copies the chosen one into LogsContent.
                if (selectedTabIndex == 0 || selectedTabIndex == 1)
                {
                    log.InfoFormat("Attempting to refresh the processing and failed fax table");
                    ConnectAndRefreshTable();
                }
                else
                {
                    log.InfoFormat("Attempting to refresh the log details");
                    ProcessLogFile();
                    ResetLogsContent();
                }
            }
            catch (Exception exception)
            {
                // Uses the same index test as the try block, so the message names the operation
                // that failed.
                string refresh = ((selectedTabIndex == 0 || selectedTabIndex == 1) ? "processing and failed fax table" : "log details");
                log.Error("Error while refreshing " + refresh);
                log.Error("Exception Details", exception);
                Messages.ShowErrorMessage("Error while refreshing " + refresh);
            }
            // Placed after the try/catch so the cursor is restored on success and after a logged
            // failure alike.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Executes when the Loaded event fires
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void ExecuteOnLoadedCommand(object obj)
        {
            try
            {
                // The wait cursor stays until RunWorkerCompleted sets TextBoxCursor back to null.
                TextBoxCursor = System.Windows.Input.Cursors.Wait;
                BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += (s, e) =>
                {
                    // DoWork only queues ProcessLogFile on the UI dispatcher and returns at once,
                    // so the files are read on the UI thread, and the worker may complete and
                    // clear the cursor before or after that read runs.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        ProcessLogFile();
                    }));
                };
                backgroundWorker.RunWorkerCompleted += (s, e) =>
                {
                    TextBoxCursor = null;
                };

                backgroundWorker.RunWorkerAsync();
                // The starting tab comes from the static MainWindowViewModel.ViewStatusTabIndex,
                // and the matching storyboard is then played for it.
                SelectedTabIndex = MainWindowViewModel.ViewStatusTabIndex;
                ProcessAnimation();
            }
            catch (Exception exception)
            {
                log.Error("Error while processing on load command");
                log.Error("Exception Details", exception);
                Messages.ShowErrorMessage("Error while processing the log viewer");
            }
        }

        /// <summary>
        /// Executes when the radio grid view row is checked / unchecked
        /// </summary>
        /// <param name="obj">The GridViewRow instance containing the event data.</param>
        private void ExecuteRowCheckCommand(object obj)
        {
            try
            {
                // A parameter that is not a GridViewRow is ignored.
                GridViewRow gridViewRow = obj as GridViewRow;
                if (gridViewRow == null)
                {
                    return;
                }

                RadGridView radGridView = gridViewRow.GridViewDataControl as RadGridView;
                if (radGridView != null)
                {
                    // The helper gets the grid, the clicked row and the failed table, and may
                    // update the shift-selection state through the two ref arguments.
                    GridViewHelpers.ProcessRowChecked(radGridView, gridViewRow, FailedDataTable, ref startIndex, ref shiftSelectionItems);
                }

                // Recomputes select-all after every row check, for example 4 of 5 failed rows
                // selected gives false and 5 of 5 gives true.
                ResetSelectAllCheck(FailedDataTable.Rows.Count);
            }
            catch (Exception exception)
            {
                log.Error("Error while processing row selection");
                log.Error("Exception Details", exception);
            }
        }

        /// <summary>
        /// Executes when the check box on the grid view column header is checked / unchecked
        /// </summary>
        /// <param name="obj">The RadGridView instance.</param>
        private void ExecuteSelectAllCheckCommand(object obj)
        {
            try
            {
                RadGridView radGridView = obj as RadGridView;
                if (radGridView != null)
                {
                    // Passes the current value of IsSelectAllChecked, so the helper applies
                    // whatever state the header check box is bound to.
                    GridViewHelpers.ProcessSelectAllChecked(radGridView, IsSelectAllChecked);
                }
            }
            catch (Exception exception)
            {
                log.Error("Error while all row selection");
                log.Error("Exception Details", exception);
            }
        }

        /// <summary>
        /// Executes when the ReProcess button is clicked
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void ExecuteReProcessCommand(object obj)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            try
            {
                // An empty selection returns before any confirmation is shown.
                if (SelectedRecords.Count == 0)
                {
                    return;
                }

                log.Info("Processing the reprocess command");
                if (Messages.Confirmation("Are you sure you want to reprocess the selected faxes?"))
                {
                    log.Info("ReProcessing the selected rows");
                    foreach (var item in SelectedRecords)
                    {
                        // Items that are not DataRowView are skipped.
                        if (item is DataRowView)
                        {
                            // Rows are moved one at a time; if one throws, the catch logs it, the
                            // remaining rows are not moved, and the tables are neither refreshed
                            // nor the selection cleared.
                            SqlHelper.MovingFaxesToProcessing(((DataRowView)item).Row);
                        }
                    }

                    // The reload comes before the selection is cleared, and both happen only when
                    // the user has confirmed.
                    ConnectAndRefreshTable();
                    SelectedRecords.Clear();
                }
            }
            catch (Exception exception)
            {
                log.Error("Error while reprocessing the selected failed faxes");
                log.Error("Exception Details", exception);
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Executes when the Delete button is clicked
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void ExecuteDeleteCommand(object obj)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            try
            {
                if (SelectedRecords.Count == 0)
                {
                    return;
                }

                log.Info("Processing the delete command");
                if (Messages.Confirmation("Are you sure you want to delete the selected faxes?"))
                {
                    List<int> faxIds = new List<int>();
                    List<string> faxPaths = new List<string>();
                    log.Info("Deleting the selected rows");
                    foreach (var item in SelectedRecords)
                    {
                        if (item is DataRowView)
                        {
                            // Id and location are read for every row, but only rows whose id is
                            // not -1 are logged and queued for deletion.
                            int faxId = Common.DBNullToInt32(((DataRowView)item)[SqlHelper.faxIdColName]);
                            string faxLocation = Common.DBNullToString(((DataRowView)item)[SqlHelper.faxLocColName]);

                            if (faxId != -1)
                            {
                                string username = Common.DBNullToString(((DataRowView)item)[SqlHelper.usernameColName]);
                                string msgid = Common.DBNullToString(((DataRowView)item)[SqlHelper.msgIdColName]);
                                string outputtype = Common.DBNullToString(((DataRowView)item)[SqlHelper.outputTypeColName]);
                                string outputpath = Common.DBNullToString(((DataRowView)item)[SqlHelper.outputLocColName]);
                                log.InfoFormat("Fax Job marked for Deletion. Details : Username - {0}, Message Id - {1}, Fax Location - {2}, Output Type - {3}, Output Location - {4}", username, msgid, faxLocation, outputtype, outputpath);
                                // faxIds and faxPaths are filled in step, so the same index in
                                // both lists refers to the same row.
                                faxIds.Add(faxId);
                                faxPaths.Add(faxLocation);
                            }
                        }
                    }

                    // DeleteRecords is called only if at least one id was collected, yet the
                    // tables are reloaded and the selection cleared in either case once the user
                    // confirms.
                    if (faxIds.Count > 0)
                    {
                        SqlHelper.DeleteRecords(faxIds, faxPaths);
                    }

                    ConnectAndRefreshTable();
                    SelectedRecords.Clear();
                }
            }
            catch (Exception exception)
            {
                log.Error("Error while deleting the selected failed faxes");
                log.Error("Exception Details", exception);
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Executes when the switch button status is changed
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void ExecuteSwitchedCommand(object obj)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            // Only swaps between the cached texts; the files are not read again.
            ResetLogsContent();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Resets the logs content based on the ActiveStatus.
        /// </summary>
        private void ResetLogsContent()
        {
            try
            {
                // Left shows the service log and Right shows the manager log, each as last loaded
                // by ProcessLogFile.
                LogsContent = ActiveStatus == ActiveStatus.Left ? ServiceLogs : ManagerLogs;
            }
            catch (Exception exception)
            {
                log.Error("Error while reseting the logs content");
                log.Error("Exception Details", exception);
            }
        }

        /// <summary>
        /// Processes the service and manager logs
        /// </summary>
        private void ProcessLogFile()
        {
            // The service log is read before the manager log; each method catches its own errors,
            // so a failure in the first does not stop the second.
            ProcessServiceLogs();
            ProcessManagerLogs();
        }

        /// <summary>
        /// Processes the service logs
        /// </summary>
        private void ProcessServiceLogs()
        {
            try
            {
                string productName = AssemblyProduct;
                string version = AssemblyVersion;

                // The Product and Version header plus a blank line is built before the file check,
                // so when the file is missing ServiceLogs holds only that header.
                ServiceLogs = string.Empty;
                ServiceLogs += "Product: " + productName + sr;
                ServiceLogs += "Version: " + version + sr;
                ServiceLogs += sr;

                // The file name is appended straight to the execution directory, so that directory
                // string needs a trailing separator for the path to be valid.
                string serviceLogFile = @Util.GetExecutionDirectory() + @"logs\FaxAssist.log";
                log.InfoFormat("Attempting to get service logs from {0}", serviceLogFile);

                //If the log file doesn't exists, then inform the user
                if (!System.IO.File.Exists(serviceLogFile))
                {
                    log.ErrorFormat("File does not exist in {0}", serviceLogFile);

                    //Log file doesn't exists as the service might not be started yet
                    Messages.ShowInformationMessage("Service log file does not exist. Please ensure whether the service has been started.");
                    return;
                }

                // FileShare.ReadWrite lets the open succeed while another process still has the
                // log open for writing.
                using (System.IO.FileStream file = new System.IO.FileStream(serviceLogFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(file))
                    {
                        ServiceLogs += streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception exception)
            {
                log.Error("Error while getting the service logs");
                log.Error("Exception Details", exception);
                Messages.ShowErrorMessage("Error loading log file: " + exception.Message);
            }
        }

        /// <summary>
        /// Processes the manager logs
        /// </summary>
        private void ProcessManagerLogs()
        {
            try
            {
                string productName = AssemblyProduct;
                string version = AssemblyVersion;

                // Built the same way as the service log header, so a missing file leaves only the
                // header in ManagerLogs.
                ManagerLogs = string.Empty;
                ManagerLogs += "Product: " + productName + sr;
                ManagerLogs += "Version: " + version + sr;
                ManagerLogs += sr;

                // Points to FaxAssistManager\Logs\FaxAssistManager.log under the roaming
                // application data folder of the current user.
                string managerLogFile = @Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\FaxAssistManager\\" + @"Logs\FaxAssistManager.log";
                log.InfoFormat("Attempting to get manager logs from {0}", managerLogFile);

                //If the log file doesn't exists, then inform the user
                if (!System.IO.File.Exists(managerLogFile))
                {
                    log.ErrorFormat("File does not exist in {0}", managerLogFile);
                    // Unlike the service log, a missing manager log is shown as an error message.
                    Messages.ShowErrorMessage("Log file does not exist.");
                    return;
                }

                using (System.IO.FileStream file = new System.IO.FileStream(managerLogFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(file))
                    {
                        ManagerLogs += streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception exception)
            {
                log.Error("Error while getting the manager logs");
                log.Error("Exception Details", exception);
                Messages.ShowErrorMessage("Error loading log file: " + exception.Message);
            }
        }

        /// <summary>
        /// Resets the Select All Checkbox when no rows are in the Failed datatable or 
        /// if all rows are checked.
        /// </summary>
        /// <param name="count">The count.</param>
        private void ResetSelectAllCheck(int count)
        {
            try
            {
                // Zero rows always clears the check box even when stale selections remain;
                // otherwise it is checked only on an exact match, for example 3 rows with 3
                // selected gives true and with 2 selected gives false.
                IsSelectAllChecked = (count == 0) ? false : SelectedRecords.Count == count;
            }
            catch (Exception exception)
            {
                log.Error("Error while resetting the select all check box");
                log.Error("Exception Details", exception);
            }
        }

        /// <summary>
        /// Notifies the changes to the values for records
        /// </summary>
        private void NotifyRecordsProperty()
        {
            // The derived record properties have no setters of their own, so their bindings
            // refresh only through these explicit notifications.
            RaisePropertyChanged("AnyFailedRecords");
            RaisePropertyChanged("AnyProcessingRecords");
            RaisePropertyChanged("FailedRecordsCount");
            RaisePropertyChanged("ProcessingRecordsCount");
        }

        /// <summary>
        /// Connects to the database and refreshes the processing and failed fax table
        /// </summary>
        private void ConnectAndRefreshTable()
        {
            try
            {
                log.Info("Attempting to refresh the processing and failed fax table");
                // Both tables are loaded only when the connection succeeds.
                if (SqlHelper.ConnectDatabase())
                {
                    ProcessingDataTable = SqlHelper.GetProcessingRecords();
                    FailedDataTable = SqlHelper.GetFailedRecords();
                }
                else
                {
                    // Empty tables make the counts 0 and keep later Rows.Count reads off null.
                    ProcessingDataTable = new DataTable();
                    FailedDataTable = new DataTable();
                }

                // Select-all is recomputed and the derived properties announced only after both
                // tables have been replaced.
                ResetSelectAllCheck(FailedDataTable.Rows.Count);
                NotifyRecordsProperty();
            }
            catch (Exception exception)
            {
                log.Error("Error while refreshing the processing and failed fax table");
                log.Error("Exception Details", exception);
            }
        }

        #endregion
    }
}

/*
 * Drives the main account window. It reads MailboxList.xml from the execution directory into a
 * DataSet, turns each row into a FaxAccount, and on save writes the account back into its row and
 * rewrites the whole file. FaxAccount.DataSetIndex ties each account to its row position and has
 * to be kept in step when rows are added or removed. IsAddNew tracks an unsaved new account and
 * editedAccount a changed saved one; editedAccount is set from ValueChanged unless SuspendUpdates
 * is active. Commands also validate credentials, restart the local service and watch the failed
 * fax folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Xml.Linq;
using FaxAssistManager.AppSettings;
using FaxAssistManager.ChildWindows;
using FaxAssistManager.Constants;
using FaxAssistManager.Controllers;
using FaxAssistManager.Helpers;
using FaxAssistManager.Interfaces;
using FaxAssistManager.Models;
using FaxAssistManager.ViewModels;
using FaxAssistManager.Views;
using log4net;
using Newtonsoft.Json;
using SQLRepository;
using Telerik.Windows.Controls;
using mb = AuthenticationService;
using Cryptography = FaxAssist.Cryptography;
using dfsc = FaxAssist.FaxMailRetriever;

namespace FaxAssistManager
{
    public class MainWindowViewModel : BindableBase, IViewModel
    {
        /// <summary>
        /// The single table of MailboxList.xml, Tables[0] of mailboxListDataSet. It stays null
        /// until a file is read or the first new account is saved, and its row positions are what
        /// FaxAccount.DataSetIndex refers to.
        /// </summary>
        private DataTable mailboxListDataTable;

        /// <summary>
        /// Owns mailboxListDataTable, and is what WriteXml serializes each time the file is
        /// rewritten.
        /// </summary>
        private DataSet mailboxListDataSet = new DataSet();

        /// <summary>
        /// Row count as last loaded or adjusted. CreateSavedAccounts and ResetSavedAccounts loop up
        /// to this value, so it must match the table's rows before either of them runs.
        /// </summary>
        private int totalRecordsInMailboxList;

        /// <summary>
        /// True while the selected account is a new one added by AddNewAccount that has not been
        /// written to the table yet; it is cleared once SaveAccount succeeds.
        /// </summary>
        private Boolean isAddNew;

        /// <summary>
        /// Set while a new account is being discarded, so the removal and the change of selection
        /// do not mark any account as edited.
        /// </summary>
        private Boolean isCancellingAddNew;

        private Boolean isBusy;

        private Boolean isCancellable;

        private String busyContent;

        /// <summary>
        /// Bound to the account list. It is set to true to keep the current selection when the
        /// navigate-away prompt is cancelled or its save fails.
        /// </summary>
        private Boolean ignoreSelection;

        /// <summary>
        /// Static, so the failed-fax flag is shared across instances; the instance property wraps
        /// it for change notification.
        /// </summary>
        private static Boolean isFaxExist = false;

        private DelegateCommand saveCommand;

        private DelegateCommand addEntryCommand;

        private DelegateCommand cancelEntryCommand;

        private DelegateCommand deleteEntryCommand;

        private DelegateCommand viewLogsCommand;

        private DelegateCommand aboutCommand;

        private DelegateCommand sortAccountCommand;

        private DelegateCommand autoDiscoverCommand;

        private DelegateCommand validateMailboxCommand;

        private DelegateCommand validateOutputCommand;

        private DelegateCommand serviceStartCommand;

        private DelegateCommand serviceRefreshCommand;

        private DelegateCommand settingsCommand;

        private DelegateCommand onLoadedCommand;

        private DelegateCommand printerReloadCommand;

        private DelegateCommand mailboxSelectionChangedCommand;

        private DelegateCommand tabSelectionChangeCommand;

        private DelegateCommand accountSelectionChanged;

        private ObservableCollection<FaxAccount> faxAccountDetails;

        /// <summary>
        /// The saved account that has changed since its last save or undo; null means nothing is
        /// pending. OnFaxAccountValueChanged sets it and ClearEditedAccount clears it.
        /// </summary>
        private FaxAccount editedAccount;

        private ObservableCollection<Models.Format> formatList;

        private ObservableCollection<Models.Format> fileFormatList;

        //Variable to DataBind currently selected account from UI
        private FaxAccount selectedFaxAccount;

        private String configuredAccountsCount = "0";

        /// <summary>
        /// Backing field used only for change notification. SortState reads and writes
        /// ConfigSettings.AccountSortState, so the order persists in settings.
        /// </summary>
        private String sortState = String.Empty;

        /// <summary>
        /// Name of the field the view should focus. SetTabFocus empties it before setting a name,
        /// so the same name set twice still counts as a change.
        /// </summary>
        private String focusedOn = String.Empty;

        /// <summary>
        /// Message from the last credential check. The validation methods fill it, and it is
        /// emptied before each save pass. ProcessSaveCommand shows it as a warning and drops the
        /// restart prompt when it is not empty.
        /// </summary>
        private String userValidationErrorMsg = String.Empty;

        /// <summary>
        /// While true, OnFaxAccountValueChanged and the mailbox type handler ignore changes, so
        /// code can set account fields without marking the account as edited.
        /// </summary>
        private Boolean isSuspended;

        private Int32 selectedTabIndex;

        /// <summary>
        /// Points at the most recently constructed view model, so other windows can reach it.
        /// </summary>
        internal static MainWindowViewModel Instance = null;

        private static ILog log = LogManager.GetLogger(typeof(MainWindowViewModel));

        /// <summary>
        /// These two patterns match the literal placeholders case-insensitively; they are used to
        /// warn when a file name format contains neither unique token.
        /// </summary>
        private static Regex messageIdRegex = new Regex("{messageId}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static Regex randomIdRegex = new Regex("{randomId}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Computed once when the view model is created; GetFailedFaxesPath also caches the path in
        /// SqlConfigSettings.
        /// </summary>
        private string failedFaxesPath = SqlHelper.GetFailedFaxesPath();

        /// <summary>
        /// InitiateFailedFaxesWatcher points this single watcher at failedFaxesPath and adds its
        /// handlers each time that method runs.
        /// </summary>
        private FileSystemWatcher failedFaxesWatcher = new FileSystemWatcher();

        /// <summary>
        /// Sets Instance, the account collection and the format lists before creating the command
        /// objects. CloseWindow, RestoreBoundsAction and BeginAnimation are not assigned here. The
        /// view must set them: CloseWindow before the cancel button closes the window, and
        /// BeginAnimation before a tab change or focus request needs it.
        /// </summary>
        public MainWindowViewModel()
	    {
            //Instantiate Log
            ConfigureLog();

            //Initialize the properties
            log.Info("Initializing the properties and commands");

            //Caching Instance object for generic access across the window 
            Instance = this;

            //Initialize the fax account collection
            FaxAccountDetails = new ObservableCollection<FaxAccount>();

            //Initialize the Format List
            InitializeFormatList();

            //Instantiate all the commands
            saveCommand = new DelegateCommand(ExecuteSaveCommand);
            addEntryCommand = new DelegateCommand(ExecuteAddEntryCommand);
            cancelEntryCommand = new DelegateCommand(ExecuteCancelEntryCommand);
            deleteEntryCommand = new DelegateCommand(ExecuteDeleteEntryCommand);
            viewLogsCommand = new DelegateCommand(ExecuteViewLogsCommand);
            aboutCommand = new DelegateCommand(ExecuteAboutCommand);
            autoDiscoverCommand = new DelegateCommand(ExecuteAutoDiscoverCommand);
            validateMailboxCommand = new DelegateCommand(ExecuteValidateMailboxCommand);
            validateOutputCommand = new DelegateCommand(ExecuteValidateOutputCommand);
            onLoadedCommand = new DelegateCommand(ExecuteOnLoadCommand);
            serviceStartCommand = new DelegateCommand(ExecuteServiceStartCommand);
            serviceRefreshCommand = new DelegateCommand(ExecuteServiceRefreshCommand);
            settingsCommand = new DelegateCommand(ExecuteSettingsCommand);
            mailboxSelectionChangedCommand = new DelegateCommand(ExecuteMailboxSelectionChangedCommand);
            tabSelectionChangeCommand = new DelegateCommand(ExecuteTabSelectionChangeCommand);
            printerReloadCommand = new DelegateCommand(ExecutePrinterReloadCommand);
            accountSelectionChanged = new DelegateCommand(ExecuteAccountSelectionChanged);
            sortAccountCommand = new DelegateCommand(ExecuteSortAccountCommand);

            //Cancel Load Action
            CancelLoaderAction = ExecuteCancelLoaderAction;

            //Wire the window closing event
            WindowClosingAction = OnWindowClosing;

            //Selection Changing Action
            SelectionChangingAction = OnAccountListBoxSelectionChanging;

            ConfigureLog();
        }

        private void ConfigureLog()
        {
        }

        /// <summary> Static Property to store View status tab index after accessing failed notification </summary>
        public static Int32 ViewStatusTabIndex { get; set; }

        /// <summary> Gets and sets the status of Add Entry enabled state </summary>
        public Boolean IsAddNew
        {
            get
            {
                return this.isAddNew;
            }
            set
            {
                SetProperty(ref isAddNew, value);
            }
        }

        /// <summary> Gets and sets the current active accounts count </summary>
        public String ConfiguredAccountsCount
        {
            get
            {
                return this.configuredAccountsCount;
            }
            set
            {
                SetProperty(ref this.configuredAccountsCount, value);
            }
        }
        
        public Boolean IsCancellingAddNew
        {
            get
            {
                return this.isCancellingAddNew;
            }
            set
            {
                SetProperty(ref isCancellingAddNew, value);
            }
        }
        
        /// <summary> Gets and sets the current sorting state of the account list </summary>
        public String SortState
        {
            get
            {
                // The getter reads ConfigSettings rather than sortState. DoSorting treats any
                // value other than "Asc" or "Desc" as unsorted.
                return ConfigSettings.AccountSortState;
            }
            set
            {
                ConfigSettings.AccountSortState = value;
                SetProperty(ref this.sortState, value);
            }
        }
        
        /// <summary> Gets and sets the status of Account's addition/modification state </summary>
        public Boolean IsEdited
        {
            get
            {
                // Derived from editedAccount, so it has no setter and raises no change
                // notification of its own.
                return editedAccount != null;
            }
        }

        /// <summary> Gets and sets the currently focused account's field </summary>
        public String FocusedOn
        {
            get
            {
                return this.focusedOn;
            }
            set
            {
                SetProperty(ref this.focusedOn, value);
            }
        }

        /// <summary> Gets and sets the collection of FaxAccount </summary>
        public ObservableCollection<FaxAccount> FaxAccountDetails
        {
            get
            {
                return faxAccountDetails;
            }
            set
            {
                SetProperty(ref faxAccountDetails, value);
            }
        }

        /// <summary> Gets and sets the currently selected fax account  </summary>
        public FaxAccount SelectedFaxAccount
        {
            get
            {
                return selectedFaxAccount;
            }
            set
            {
                // The selection change is wrapped in Suspend/Resume, so value changes raised while
                // the view rebinds are not taken as edits. ResumeUpdates clears the flag
                // unconditionally, so a caller that was already suspended loses its suspension at
                // this point.
                SuspendUpdates();
                SetProperty(ref selectedFaxAccount, value);
                ResumeUpdates();
            }
        }

        /// <summary> Gets and sets the formats list </summary>
        public ObservableCollection<Models.Format> FormatList
        {
            get
            {
                return this.formatList;
            }
            set
            {
                SetProperty(ref this.formatList, value);
            }
        }

        /// <summary> Gets and sets the file format list </summary>
        public ObservableCollection<Models.Format> FileFormatList
        {
            get
            {
                return this.fileFormatList;
            }
            set
            {
                SetProperty(ref this.fileFormatList, value);
            }
        }

        /// <summary> Gets the current service status - Started / Stopped </summary>
        public Boolean IsServiceStarted
        {
            get
            {
                // Read live from FaxAssistServiceController. Bindings see a new value only when
                // NotifyServiceProperties raises the change.
                return FaxAssistServiceController.IsServiceStarted;
            }
        }

        /// <summary> Gets the current service status - Running / Stopped </summary>
        public String ServiceStatus
        {
            get
            {
                if(this.IsServiceInstalled)
                {
                    // Util.GetServiceStatus supplies the text when the service is installed;
                    // otherwise this returns the same "not Installed" literal as
                    // Common.GetLocalServiceStatus.
                    return Util.GetServiceStatus();
                }
                
                return "not Installed";
            }
        }

        /// <summary> Gets whether service installed or not </summary>
        public Boolean IsServiceInstalled
        {
            get
            {
                return FaxAssistServiceController.IsServiceInstalled;
            }
        }

        /// <summary> Gets Cancel Button Content  </summary>
        public String CancelButtonContent
        {
            get
            {
                // CANCEL is shown only for a new account while at least one other account exists.
                // With the new account alone the button closes the window: Count 1 gives CLOSE,
                // Count 2 gives CANCEL. ExecuteCancelEntryCommand branches on this exact text.
                if (IsAddNew)
                {
                    if (FaxAccountDetails.Count <= 1)
                        return "CLOSE";
                    else
                        return "CANCEL";
                }
                else
                    return "CLOSE";
            }
        }

        /// <summary> Gets and sets the index of the tab to be shown </summary>
        public Int32 SelectedTabIndex
        {
            get
            {
                return this.selectedTabIndex;
            }
            set
            {
                SetProperty(ref this.selectedTabIndex, value);
            }
        }

        /// <summary> Gets and sets the busy indicators status </summary>
        public Boolean IsBusy
        {
            set
            {
                SetProperty(ref this.isBusy, value);
            }
            get
            {
                return this.isBusy;
            }
        }

        /// <summary> Gets and sets the busy indicators displaying content </summary>
        public String BusyContent
        {
            get
            {
                return this.busyContent;
            }
            set
            {
                SetProperty(ref this.busyContent, value);
            }
        }

        /// <summary> Gets and sets the property to avail cancel functionality to busy indicator </summary>
        public Boolean IsCancellable
        {
            set
            {
                SetProperty(ref this.isCancellable, value);
            }
            get
            {
                return this.isCancellable;
            }
        }

        /// <summary> Gets and sets the property to check whether failed faxes alert should be shown or not </summary>
        public Boolean IsFaxExist
        {
            set
            {
                // SetProperty writes the shared static field, but the change notification is
                // raised on this instance only.
                SetProperty(ref isFaxExist, value);
            }
            get
            {
                return isFaxExist;
            }
        }

        /// <summary> Gets and sets the closing action of the window to be done by VM </summary>
        public Action CloseWindow { get; set; }

        /// <summary> Gets and sets the cancel load action of the window to be done by VM </summary>
        public Action CancelLoaderAction { get; set; }

        /// <summary> Gets and sets the window closing action of the window to be done by VM </summary>
        public Action<Rect, WindowState> WindowClosingAction { get; set; }

        /// <summary> Gets and sets the restore bounds action of the window to be done by VM </summary>
        public Action<String, String> RestoreBoundsAction { get; set; }

        /// <summary> Gets and sets the tab change animation action </summary>
        public Action<String> BeginAnimation { get; set; }

        /// <summary> Gets and sets the account list selection changed event </summary>
        public Action SelectionChangingAction { get; set; }

        /// <summary> Gets and sets the account listbox selection changing event </summary>
        public Boolean IgnoreSelection
        {
            get
            {
                return this.ignoreSelection;
            }
            set
            {
                SetProperty(ref this.ignoreSelection, value);
            }
        }

        /// <summary> Gets the ON load command </summary>
        public DelegateCommand OnLoadedCommand { get { return onLoadedCommand; } }

        /// <summary> Gets the Account selection changed command </summary>
        public DelegateCommand AccountSelectionChanged { get { return accountSelectionChanged; } }

        /// <summary> Gets the selection-changed command of Account Type </summary>
        public DelegateCommand MailboxSelectionChangedCommand { get { return mailboxSelectionChangedCommand; } }

        /// <summary> Gets the Tab selection changed command </summary>
        public DelegateCommand TabSelectionChangeCommand { get { return tabSelectionChangeCommand; } }

        /// <summary> Gets the save command </summary>
        public DelegateCommand SaveCommand { get { return saveCommand; } }

        /// <summary> Gets the Add Entry command </summary>
        public DelegateCommand AddEntryCommand { get { return addEntryCommand; } }

        /// <summary> Gets the Cancel Entry command </summary>
        public DelegateCommand CancelEntryCommand { get { return cancelEntryCommand; } }

        /// <summary> Gets the Delete Entry command </summary>
        public DelegateCommand DeleteEntryCommand { get { return deleteEntryCommand; } }

        /// <summary> Gets the View Logs command </summary>
        public DelegateCommand ViewLogsCommand { get { return viewLogsCommand; } }

        /// <summary> Gets the about command </summary>
        public DelegateCommand AboutCommand { get { return aboutCommand; } }

        /// <summary> Gets the Sort Account command </summary>
        public DelegateCommand SortAccountCommand { get { return sortAccountCommand; } }

        /// <summary> Gets the autodiscover command </summary>
        public DelegateCommand AutoDiscoverCommand { get { return autoDiscoverCommand; } }

        /// <summary> Gets the Validate Mailbox command </summary>
        public DelegateCommand ValidateMailboxCommand { get { return validateMailboxCommand; } }

        /// <summary> Gets the Validate Output command </summary>
        public DelegateCommand ValidateOutputCommand { get { return validateOutputCommand; } }

        /// <summary> Gets the Service Start command </summary>
        public DelegateCommand ServiceStartCommand { get { return serviceStartCommand; } }

        /// <summary> Gets the Service Refresh command </summary>
        public DelegateCommand ServiceRefreshCommand { get { return serviceRefreshCommand; } }

        /// <summary> Gets the Settings command </summary>
        public DelegateCommand SettingsCommand { get { return settingsCommand; } }

        /// <summary> Gets the Printer Reload command </summary>
        public DelegateCommand PrinterReloadCommand { get { return printerReloadCommand; } }

        /// <summary> Executes On Load event of the Veiw / Window associated with this View Model </summary>
        /// <param name="parameter"> Parameter for Command </param> 
        private async void ExecuteOnLoadCommand(Object parameter)
        {
            log.Info("Entering OnLoad");

            // Cleared before anything else, so a failure later in loading still leaves the first
            // run marked as done.
            ConfigSettings.IsFirstRun = false;

            // Update the Window Bounds to User Config Settings
            UpdateWindowBounds();

            try
            {
                log.Info("Validating available Disk space");

                // GetDriveSpace sits outside the inner try, so an exception there goes to the
                // outer catch and its "Error getting free space" message. A failure in
                // SufficientDriveSpace is reported by the inner catch.
                Int64 diskSpaceValue = Common.GetDriveSpace();

                try
                {
                    if (!Common.SufficientDriveSpace())
                    {
                        // The low-space message is shown, but loading continues regardless.
                        Messages.ShowErrorMessage(String.Format("Free Disk space of: {0} is insufficient to run application. Must be greater than 100MB", Common.FormatDriveSpace(diskSpaceValue)), false);

                        log.Info(String.Format("Free Disk space of: {0} is insufficient to run application. Must be greater than 100MB", Common.FormatDriveSpace(diskSpaceValue)));
                    }
                }
                catch (Exception excep)
                {
                    // Environment.CurrentDirectory.Substring(0, 1) gives the first character of
                    // the current directory, for example "C" for C:\Program Files.
                    Messages.ShowErrorMessage(String.Format("{0} while trying to obtain free disk space for application drive: {1}", excep.Message, Environment.CurrentDirectory.Substring(0, 1)), false);

                    log.Error(String.Format("{0} while trying to obtain free disk space for application drive: {1}", excep.Message, Environment.CurrentDirectory.Substring(0, 1)));
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while validating drive space");

                log.Error("Error Details", excep);

                Messages.ShowErrorMessage("Error getting free space" + excep.Message, false);
            }

            try
            {
                log.Info("Processing first run functionalities");

                // Loads the accounts and starts the failed fax watcher before registration starts.
                RefreshFaxAccount();

                RegistrationHelper faxAssistRegistration = new RegistrationHelper();

                BackgroundWorker bwRegistration = new BackgroundWorker();

                // The registration work runs on a BackgroundWorker and is not awaited, so loading
                // continues alongside it. No RunWorkerCompleted handler is attached, so its
                // outcome is not observed here.
                bwRegistration.DoWork += (o, s) => 
                    { 
                        //Get the system information and update it in DB if comes first time
                        faxAssistRegistration.GenerateRegistrationDetails();

                        faxAssistRegistration.InitiateAzureProcess();
                    };

                bwRegistration.RunWorkerAsync();

                // After a migration, the loaded accounts are validated once. The flag is cleared
                // only after that awaited validation returns.
                if (ConfigSettings.IsMigrated)
                {
                    await ValidateMigratedAccounts();

                    ConfigSettings.IsMigrated = false;
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while processing first run functionalities");

                log.Error("Error Details", excep);
            }

            log.Info("Exiting OnLoad");
        }

        /// <summary>
        /// Loads MailboxList.xml and builds the account list. When the load throws with one of the
        /// two recognised messages, a blank account is added and the method returns before the
        /// failed fax watcher is started. When the table is missing or has no rows, a blank account
        /// is added and the watcher still starts.
        /// </summary>
        private void RefreshFaxAccount()
        {
            //Get Mail Box Data
            try
            {
                GetMailboxData();
            }
            catch (Exception excep)
            {
                log.Error("Error while loading the Mails list information from the File");

                log.Error("Error Details", excep);

                // Only a missing table or a missing file is treated as "no accounts yet". Any
                // other load error is shown to the user, and processing continues with the count
                // from before the failure.
                if (excep.Message != "Cannot find table 0." && !excep.Message.StartsWith("Could not find file"))
                    Messages.ShowErrorMessage(excep.Message, false);
                else
                {
                    log.Info("Adding new account due to Unknown error");
                    AddNewAccount();
                    return;
                }
            }

            try
            {
                log.InfoFormat("{0} Accounts configured", totalRecordsInMailboxList);

                if (totalRecordsInMailboxList > 0)
                {
                    log.Info("Processing the mail box list");

                    // Suspended so the property sets made while building accounts do not mark any
                    // account as edited.
                    SuspendUpdates();

                    // Create the Accounts Collection
                    CreateSavedAccounts();

                    ResumeUpdates();
                }
                else
                {
                    log.Info("Adding new account due to empty mail box list");

                    AddNewAccount();
                }

                // Started after the accounts exist. It can open a modal alert that blocks here
                // until the user dismisses it.
                InitiateFailedFaxesWatcher();

                // The wiring is queued on the dispatcher, so it happens after the current work
                // finishes; value changes raised before then reach no handler.
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
                { 
                    WireValueChangedEvent();
                }));
            }
            catch (Exception excep)
            {
                log.Error("Error while processing Mail box list");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Refreshes the currently edited fax account </summary>
        private void RefreshEditedFaxAccount()
        {
            // Undoes unsaved edits of the selected account by reloading every field from the row
            // at its DataSetIndex into the existing AccountInfo and Options objects, so bindings
            // stay attached. It follows the same steps and defaults as CreateSavedAccounts, except
            // that a missing printer silently falls back to "None".
            log.Info("Entering RefreshEditedFaxAccount");

            if (totalRecordsInMailboxList > 0)
            {
                try
                {
                    //Create a datarow from Selected Account Data Row Index contained in DataSet
                    DataRow dataRow = mailboxListDataTable.Rows[SelectedFaxAccount.DataSetIndex];

                    //Cache the selected account
                    AccountInfo accountinfo = SelectedFaxAccount.AccountInfo;
                    Options options = SelectedFaxAccount.Options;

                    log.InfoFormat("Restoring the account {0}", accountinfo.FaxAccountName);

                    // Populate the details from the Original File
                    accountinfo.FaxAccountName = GetColumnValue("AccountName", dataRow);

                    // Populate the Mailbox Types - ( Inbound WS / IMAP )
                    accountinfo.PopulateMailboxType(MailboxType.InboundWebService);

                    // The printer list is reloaded from the machine with "None" inserted at index
                    // 0, so index 0 is the fallback selection.
                    accountinfo.PrinterNameList = GetInstalledPrinters();
                    accountinfo.PrinterNameList.Insert(0, "None");

                    // A new time zone dictionary replaces the old one; its first entry is the
                    // "Default" item added by GetTimeZones.
                    options.TimeZone = this.GetTimeZones();

                    // Set the default time zone value as System's
                    options.SelectedTimeZone = options.TimeZone.ElementAt(0);

                    // To set the Available Auth Types based on Mailbox Type
                    string mbType = GetColumnValue("MailboxType", dataRow);

                    // Maps the stored MailboxType text to the enum that decides the auth type list
                    // and whether the IMAP fields are read.
                    MailboxType furtherSelectedMbTypeEnum = accountinfo.SetSelectedMailboxType(mbType);

                    options.PopulateAuthType(furtherSelectedMbTypeEnum);

                    // Update IMAP equivalent Settings
                    if (furtherSelectedMbTypeEnum == MailboxType.Imap || furtherSelectedMbTypeEnum == MailboxType.ImapOAuth)
                    {
                        log.Info("Updating the values related to Imap Mail box type");

                        options.ArchiveMailbox = GetColumnValue("ArchiveMailbox", dataRow);
                        options.Domain = GetColumnValue("Domain", dataRow);
                        options.FailedMailbox = GetColumnValue("FailedMailbox", dataRow);
                        String cachedAuthType = GetColumnValue("AuthType", dataRow);

                        // An empty stored AuthType falls back to the first entry of the list just
                        // built for this mailbox type.
                        if (!String.IsNullOrEmpty(cachedAuthType))
                        {
                            options.SelectedAuthType = cachedAuthType;
                        }
                        else
                        {
                            options.SelectedAuthType = (options.AuthType[0]);
                        }
                        // UseSSL and ImapPort are reloaded only for IMAP types; for inbound
                        // accounts they keep their current values.
                        accountinfo.UseSSL = (Common.DBNullToBoolean(GetColumnValue("UseSSL", dataRow), false));
                        accountinfo.ImapPort = GetColumnValue("ImapPort", dataRow);
                    }

                    // Update Inbound WS equivalent Settings
                    log.Info("Updating the values related to Inbound Mail box type");

                    // Token fields are reloaded for every mailbox type, not just inbound.
                    PopulateAccessToken(dataRow, accountinfo);

                    accountinfo.StorageLocation = GetColumnValue("FileStorageLocation", dataRow);
                    options.HeaderFormat = GetColumnValue("HeaderFormat", dataRow);
                    options.FooterFormat = GetColumnValue("FooterFormat", dataRow);
                    options.FileFormat = GetColumnValue("FileFormat", dataRow);
                    // MaxMessages falls back to 20 when the column is missing or empty; PurgeDays
                    // below falls back to 7.
                    options.MaxMessages = Common.DBNullToInt32(GetColumnValue("MaxMessages", dataRow), 20);

                    //Decrpyt the password
                    String decryptValue = GetColumnValue("Password", dataRow);

                    // Stored values longer than 23 characters are passed to Cryptography.Decrypt;
                    // shorter values are used as the password as they stand.
                    if (decryptValue.Length > 23)
                    {
                        accountinfo.Password = Cryptography.Decrypt(decryptValue, ApplicationConstants.HashKey);
                    }
                    else
                    {
                        accountinfo.Password = decryptValue;
                    }

                    // Update the printer name value to the current selection
                    String currentPrinter = GetColumnValue("PrinterName", dataRow);

                    log.InfoFormat("Validating the printer {0} whether available in Printer list", currentPrinter);

                    // A stored printer that is no longer installed, and also an empty stored name,
                    // selects "None" at index 0.
                    accountinfo.SelectedPrinterName = accountinfo.PrinterNameList.Contains(currentPrinter) ? currentPrinter : accountinfo.PrinterNameList[0];
                    accountinfo.SelectedPrinterIndex = accountinfo.PrinterNameList.IndexOf(accountinfo.SelectedPrinterName);
                    options.PurgeDays = Common.DBNullToInt32(GetColumnValue("PurgeDays", dataRow), 7);
                    accountinfo.ServerAddress = GetColumnValue("Server", dataRow);
                    accountinfo.Username = GetColumnValue("Username", dataRow);
                    // When the column is missing, Enabled defaults to true,
                    // AccountValidationFailed below to true, and IsSynced to false.
                    accountinfo.IsMailboxChecked = Common.DBNullToBoolean(GetColumnValue("Enabled", dataRow), true);
                    accountinfo.ShouldStoreMetadataFile = Common.DBNullToBoolean(GetColumnValue("DoNotStoreMetaDataFile", dataRow), false);

                    // Update the time zone value to the current selection
                    log.Info("Updating the time zone value");

                    String availableTimeZoneId = Common.DBNullToString(GetColumnValue("ClientTimeZoneId", dataRow), String.Empty);

                    int currentTimeZoneIndex = 0;

                    // Default time zone will be the first record, hence index of 0 is set 
                    if (!String.IsNullOrEmpty(availableTimeZoneId))
                    {
                        // The search starts at 1 because index 0 is the Default entry, and it
                        // matches the stored value against each time zone Id. For example, an Id
                        // found at position 5 selects that entry; no match leaves index 0.
                        for (Int32 timeZoneSearchIndex = 1; timeZoneSearchIndex < options.TimeZone.Count; timeZoneSearchIndex++)
                        {
                            var timeZoneElement = options.TimeZone.ElementAt(timeZoneSearchIndex);
                            if (timeZoneElement.Value != null && timeZoneElement.Value.Equals(availableTimeZoneId))
                            {
                                currentTimeZoneIndex = timeZoneSearchIndex;

                                break;
                            }
                        }
                    }

                    options.SelectedTimeZone = options.TimeZone.ElementAt(currentTimeZoneIndex);

                    SelectedFaxAccount.IsSynced = Common.DBNullToBoolean(GetColumnValue("IsSynced", dataRow), false);

                    SelectedFaxAccount.AccountValidationFailed = Common.DBNullToBoolean(GetColumnValue("AccountValidationFailed", dataRow), true);
                }
                catch (Exception excep)
                {
                    log.Error("Error while restoring the edited account", excep);

                    Messages.ShowErrorMessage("Error occurred while refreshing edited record:", false);
                }
            }

            log.Debug("Exiting RefreshEditedFaxAccount");
        }

        /// <summary> Populate Access token based fields </summary>
        /// <param name="dataRow"> The accounts datarow from xml file </param>
        /// <param name="accountInfo"> Account Info instance to process </param>
        private void PopulateAccessToken(DataRow dataRow, AccountInfo accountInfo)
        {
            log.Info("Updating the values related to access token if present");

            String encryptedAccessToken = GetColumnValue("AccessToken", dataRow);

            // Unlike the password, both tokens go to Decrypt with no length check, whatever the
            // column holds, including an empty value.
            accountInfo.AccessToken = Cryptography.Decrypt(encryptedAccessToken, ApplicationConstants.HashKey);

            // A missing expiry falls back to DateTimeOffset.MinValue, and a missing lifetime falls
            // back to 0.
            accountInfo.AccessTokenExpiresAt = Common.DBNullToDateTimeOffset(GetColumnValue("AccessTokenExpiresAt", dataRow), DateTimeOffset.MinValue);

            accountInfo.AccessTokenExpiresIn = Common.DBNullToInt32(GetColumnValue("AccessTokenExpiresIn", dataRow), 0);

            String encryptedRefreshToken = GetColumnValue("RefreshToken", dataRow);

            accountInfo.RefreshToken = Cryptography.Decrypt(encryptedRefreshToken, ApplicationConstants.HashKey);
        }

        private async void ExecuteSaveCommand(Object parameter)
        {
            // The boolean result is discarded here; CanCloseWindow and EditAccountValidation await
            // ProcessSaveCommand directly so they can use it.
            await ProcessSaveCommand();
        }

        /// <summary> Processes Save command to update the accounts </summary>
        /// <returns> Whether process succeeded or not </returns>
        private async Task<Boolean> ProcessSaveCommand()
        {
            // There are two paths. With nothing added or edited, it only revalidates the selected
            // account and, if a new token was obtained, writes the token columns. Otherwise
            // SaveAccount validates and writes the account. It returns true when a save went
            // through with no validation message, or when a token update was written; it returns
            // false otherwise, including after any exception.
            try
            {
                log.Info("Processing the save command");

                Cursor.Current = Cursors.WaitCursor;
                Boolean shouldRestartService = false;
                Boolean isTokenUpdated = false;

                // Nothing is pending, but pressing Save still revalidates the selected account,
                // which can refresh its access token.
                if (!IsAddNew && !IsEdited)
                {
                    log.Info("No account has been edited or added");

                    EnableBusyIndicator("Please Wait");

                    userValidationErrorMsg = String.Empty;

                    //Properties changed but without actual change.This is possible when user hit Save Button when 
                    //user only changed a selection to another account.
                    if (SelectedFaxAccount != null)
                    {
                        log.InfoFormat("Validating the selected fax account : {0}", SelectedFaxAccount.AccountInfo.FaxAccountName);

                        await ValidateFaxAccount(this.SelectedFaxAccount);
                    }

                    if (SelectedFaxAccount.AccountInfo.IsTokenUpdated)
                    {
                        log.InfoFormat("New access token has been updated. Attempting to update the same in XML file.");

                        // Writes only the token columns and AccountValidationFailed of the
                        // selected row; the other fields in the file are left as they were.
                        isTokenUpdated = UpdateAccessTokenInXML();
                    }

                    DisableBusyIndicator();
                }
                else
                {
                    // True when SaveAccount validated and wrote the account; the restart prompt
                    // below depends on it.
                    shouldRestartService = await SaveAccount();
                }

                // Sorting runs on both paths, so a renamed or new account moves to its ordered
                // place; it replaces FaxAccountDetails with a new collection.
                DoSorting();

                if (shouldRestartService)
                {
                    log.Info("Account saved successfully, processing registration");

                    ConfiguredAccountsCount = Convert.ToString(FaxAccountDetails.Count);

                    // Registration of the updated account list runs on a background thread and is
                    // not awaited.
                    BackgroundWorker bwRegistration = new BackgroundWorker();

                    bwRegistration.DoWork += (o, e) => 
                        { 
                            RegistrationHelper faxAssistRegistration = new RegistrationHelper();

                            faxAssistRegistration.GenerateAndUpdateFaxAccounts();
                        };

                    bwRegistration.RunWorkerAsync();
                }

                // A credential failure still leaves the account saved, with
                // AccountValidationFailed recorded in the file; it only suppresses the restart
                // prompt for a save, not for a token update.
                if (!String.IsNullOrEmpty(userValidationErrorMsg))
                {
                    log.InfoFormat("Credentials validation failed - {0}", userValidationErrorMsg);

                    Cursor.Current = Cursors.Default;

                    Messages.ShowWarningMessage(userValidationErrorMsg, false);

                    shouldRestartService = false;
                }

                Cursor.Current = Cursors.Default;

                if (shouldRestartService || isTokenUpdated)
                {
                    log.InfoFormat("Attempting to restart the service");

                    if (IsServiceInstalled)
                    {
                        log.InfoFormat("Verified - Service is installed");

                        if (IsServiceStarted)
                        {
                            log.Info("Showing service restart confirmation dialog");

                            // Token changes and saves show different prompt texts. Declining
                            // restarts nothing, but the method still returns true, and it also
                            // returns true when the service is not installed.
                            if (isTokenUpdated)
                            {
                                shouldRestartService = Messages.Confirmation("Your access token has been changed. A restart of the service is required to reflect the changes.\n\nDo you want to restart service now?");
                            }
                            else
                            {
                                shouldRestartService = Messages.Confirmation("Your changes have been saved. A restart of the service is required to reflect the changes.\n\nDo you want to restart service now?");
                            }

                            if (shouldRestartService)
                            {
                                RestartSevice();
                            }
                        }
                        else
                        {
                            log.InfoFormat("Service is not yet started.");

                            Messages.ShowInformationMessage("Your changes have been saved.", false);
                        }
                    }

                    return true;
                }
            }
            catch (Exception excep)
            {
                // The busy indicator is cleared here because the first path enables it, and an
                // exception would skip that path's own DisableBusyIndicator call.
                DisableBusyIndicator();

                log.Error("Error while saving the account");

                log.Error("Error Details", excep);
            }

            return false;
        }

        private async void ExecuteAddEntryCommand(Object parameter)
        {
            try
            {
                log.Info("Processing add account command");

                // With unsaved edits pending, the user is asked to save, undo or stay. A false
                // result, from staying or from a failed save, cancels adding the new account.
                if (IsEdited)
                {
                    log.Info("Edited account has not been saved");

                    if ((await EditAccountValidation()) == false)
                    {
                        log.Debug("Validation error while saving edited account");

                        return;
                    }
                }

                AddNewAccount();
            }
            catch (Exception excep)
            {
                log.Error("Error while adding account");

                log.Error("Error Details", excep);
            }
        }

        private void ExecuteCancelLoaderAction()
        {
            // Cancels an OAuth sign-in in progress through ImapHelper's shared instance. The
            // constructor assigns this as CancelLoaderAction.
            ImapHelper.GetInstance().CancelAuthentication();
        }

        private void ExecuteCancelEntryCommand(Object parameter)
        {
            try
            {
                log.InfoFormat("Processing {0} command", CancelButtonContent);

                // The button text decides the action: CLOSE calls CloseWindow, which the view must
                // have assigned.
                if (CancelButtonContent == "CLOSE")
                {
                    CloseWindow();

                    return;
                }

                // Stays on while the new account is removed, so value changes raised by the change
                // of selection are not taken as edits.
                IsCancellingAddNew = true;

                log.Info("Canceling the new account edit");

                if (Messages.Confirmation("Are you sure you want to discard your changes?"))
                {
                    this.ClearAddNew();

                    // The new account is removed from the list only, since it has no row in the
                    // table yet. The last remaining account is then selected; one exists because
                    // CANCEL appears only when there are at least two accounts.
                    FaxAccountDetails.Remove(SelectedFaxAccount);

                    SelectedFaxAccount = FaxAccountDetails[FaxAccountDetails.Count - 1];
                }

                IsCancellingAddNew = false;
            }
            catch (Exception excep)
            {
                IsCancellingAddNew = false;

                log.Error("Error while canceling changes");

                log.Error("Error Details", excep);
            }
        }

        private void ExecuteDeleteEntryCommand(Object parameter)
        {
            try
            {
                log.Info("Attempting to delete a account entry");

                // Removes the account's row and rewrites MailboxList.xml at once, then rebuilds
                // the whole list from the table, because removing a row shifts the row positions
                // that later accounts' DataSetIndex values point to. Example: with rows 0 to 2,
                // deleting row 1 turns old row 2 into row 1, and the rebuild gives that account
                // DataSetIndex 1.
                if (Messages.Confirmation("Are you sure you want to delete this entry?"))
                {
                    Cursor.Current = Cursors.WaitCursor;

                    // The list position is read before removal so the same position can be
                    // selected again afterwards.
                    Int32 selectedFaxAccountIndex = FaxAccountDetails.IndexOf(SelectedFaxAccount);

                    log.InfoFormat("Confirmed to delete an Account {0}", faxAccountDetails[selectedFaxAccountIndex].AccountInfo.FaxAccountName);

                    //Remove the row based on the data set index
                    mailboxListDataTable.Rows.RemoveAt(SelectedFaxAccount.DataSetIndex);
                    // Updated to match the table, so ResetSavedAccounts loops over the remaining
                    // rows only.
                    totalRecordsInMailboxList = mailboxListDataTable.Rows.Count;

                    //Path to the XML file storing the data for the application
                    string executableFilePath = Util.GetExecutionDirectory() + "MailboxList.xml";

                    log.InfoFormat("Updating the XML file {0}", executableFilePath);
                    // The file is rewritten immediately; deletion does not wait for Save.
                    mailboxListDataSet.WriteXml(executableFilePath);

                    // The deleted account stops reporting value changes, and any pending edit is
                    // dropped.
                    SelectedFaxAccount.ValueChanged -= OnFaxAccountValueChanged;

                    ClearEditedAccount();

                    FaxAccountDetails.RemoveAt(selectedFaxAccountIndex);

                    this.ConfiguredAccountsCount = Convert.ToString(FaxAccountDetails.Count);

                    log.DebugFormat("Remaining Account Count {0}", faxAccountDetails.Count);

                    // When the last account goes, a blank new account is added, and a running
                    // service is stopped after the user is told.
                    if (FaxAccountDetails.Count == 0)
                    {
                        log.Info("Account list was empty, adding new account");

                        // Add a new account for the users convinience to enter the fax details
                        AddNewAccount();

                        if (IsServiceStarted)
                        {
                            log.Info("Stopping the service due to empty account list");

                            Messages.ShowInformationMessage("Account has been deleted. Service will stop now due to zero accounts", false);
                            
                            StopSevice();
                        }
                    }
                    else 
                    {
                        //Select the same index record in the list
                        FaxAccountDetails = new ObservableCollection<FaxAccount>();

                        // ResetSavedAccounts fills the new collection and selects the first
                        // account in sorted order; the lines below then move the selection.
                        SuspendUpdates();

                        this.ResetSavedAccounts();

                        ResumeUpdates();

                        // Handlers are attached to the freshly built accounts only after updates
                        // resume.
                        this.WireValueChangedEvent();

                        //Update Selection - to select the index position or not
                        log.Info("Changing the account selection");

                        // Keeps the same position, moved back to the new last item when needed.
                        // For example, deleting the last of four accounts, at index 3, selects
                        // index 2.
                        Int32 index = selectedFaxAccountIndex >= FaxAccountDetails.Count ? FaxAccountDetails.Count - 1 : selectedFaxAccountIndex;

                        SelectedFaxAccount = FaxAccountDetails[index];

                        this.ConfiguredAccountsCount = Convert.ToString(FaxAccountDetails.Count);
                        
                        if(IsServiceStarted)
                        {
                            log.Info("Showing service restart confirmation dialog");

                            if (Messages.Confirmation("Account has been deleted. A restart of the service is required to reflect the changes.\n\nDo you want to restart service now?"))
                            {
                                this.RestartSevice();
                            }
                        }
                    }

                    log.Info("Starting up registration process");

                    // Registration runs after every confirmed deletion, whichever branch was taken
                    // above.
                    BackgroundWorker bwRegistration = new BackgroundWorker();
                    
                    bwRegistration.DoWork += (o, e) => 
                        { 
                            RegistrationHelper faxAssistRegistration = new RegistrationHelper();

                            faxAssistRegistration.GenerateAndUpdateFaxAccounts(); 
                        };

                    bwRegistration.RunWorkerAsync();

                    Cursor.Current = Cursors.Default;
                    
                    log.Info("Account Deleted Successfully");
                }
            }
            catch(Exception excep)
            {
                log.Error("Error while deleting an account");

                log.Error("Error Details", excep);
            }
        }

        private void ExecuteViewLogsCommand(Object parameter)
        {
            try
            {
                // Index 0 opens the status window on its first tab; the failed fax alert uses
                // index 1 instead.
                ViewStatusTabIndex = 0;

                log.Info("Processing view status command");

                ViewStatus viewStatus = new ViewStatus();

                // The main window is the owner, so the modal dialog stays in front of it.
                viewStatus.Owner = System.Windows.Application.Current.MainWindow;

                viewStatus.ShowDialogWindow(false);       
            }
            catch (Exception excep)
            {
                log.Error("Error while showing view status window");

                log.Error("Error Details", excep);

                Messages.ShowErrorMessage(excep.Message, false);
            }
        }

        private void ExecuteAboutCommand(Object obj)
        {
            try
            {
                log.Info("Processing about command");

                About aboutView = new About();

                aboutView.Owner = System.Windows.Application.Current.MainWindow;

                aboutView.ShowDialogWindow(false);
            }
            catch (Exception excep)
            {
                log.Error("Error while showing about window");

                log.Error("Error Details", excep);
            }
        }

        private void ExecuteSortAccountCommand(Object obj)
        {
            try
            {
                log.Info("Processing sort account command");

                // Toggles between Asc and Desc. Any other stored state is left unchanged, and
                // DoSorting then leaves the order as it is.
                if (SortState.Equals("Asc"))
                {
                    log.Info("Changing Sort state to Descending");

                    SortState = "Desc";
                }
                else if (SortState.Equals("Desc"))
                {
                    log.Info("Changing Sort state to Ascending");

                    SortState = "Asc";
                }

                //Call internal method for sorting 
                DoSorting();
            }
            catch (Exception excep)
            {
                log.Error("Error while sorting the account list");

                log.Error("Error Details", excep);
            }
        }

        private void ExecuteAutoDiscoverCommand(Object parameter)
        {
            try
            {
                log.Info("Processing auto discover command");

                AccountInfo accountInfo = SelectedFaxAccount.AccountInfo;

                // OAuth IMAP accounts are skipped without any message.
                if(accountInfo.TypeOfMailboxSelected == MailboxType.ImapOAuth)
                {
                    log.Debug("Autodiscover is not applicable to Imap with OAuth");

                    return;
                }

                // The required fields are checked in the order Username, Password, Server, and the
                // first empty one is focused on the account tab (index 0). Only an exact empty
                // string fails; whitespace passes.
                if (accountInfo.Username == String.Empty)
                {
                    log.Debug("Username is empty");

                    Messages.ShowErrorMessage("Username cannot be empty", false);

                    SetTabFocus(SelectedFaxAccount, "Username", 0);

                    return;
                }

                if (accountInfo.Password == String.Empty)
                {
                    log.Debug("Password is empty");

                    Messages.ShowErrorMessage("Password cannot be empty", false);

                    SetTabFocus(SelectedFaxAccount, "Password", 0);

                    return;
                }

                if (accountInfo.ServerAddress == String.Empty)
                {
                    log.Debug("ServerAddress is empty");

                    Messages.ShowErrorMessage("Server cannot be empty", false);

                    SetTabFocus(SelectedFaxAccount, "ServerAddress", 0);

                    return;
                }

                log.Info("Attempting show AutoDiscover window");

                AutoDiscover autoDiscoverView = new AutoDiscover();

                autoDiscoverView.Owner = System.Windows.Application.Current.MainWindow;

                // The dialog's view model gets the selected account and reports back through
                // AutoDiscoveredSettings, UseSSL, Port and AuthMethod.
                AutoDiscoverViewModel autoDiscoverVM = new AutoDiscoverViewModel(this.SelectedFaxAccount);

                autoDiscoverView.DataContext = autoDiscoverVM;

                autoDiscoverView.ShowDialogWindow(false);

                // The account changes only when the dialog reports discovered settings. SSL, port
                // and auth type are copied, and any value changes this raises can mark the account
                // as edited.
                if (autoDiscoverVM.AutoDiscoveredSettings)
                {
                    log.InfoFormat("Updating the discovered settings. Details: UseSSL - {0}, ImapPort - {1}, AuthType - {2}", autoDiscoverVM.UseSSL.ToString(), autoDiscoverVM.Port.ToString(), autoDiscoverVM.AuthMethod);

                    accountInfo.UseSSL = autoDiscoverVM.UseSSL;
                    accountInfo.ImapPort = autoDiscoverVM.Port.ToString();
                    this.SelectedFaxAccount.Options.SelectedAuthType = autoDiscoverVM.AuthMethod;
                }
            }
            catch(Exception excep)
            {
                log.Error("Error while processing auto discover command");

                log.Error("Error Details", excep);

                Messages.ShowErrorMessage(excep.Message, false);
            }
        }

        private void ExecuteValidateMailboxCommand(Object parameter)
        {
            try
            {
                log.Info("Processing validate mail box command");

                AccountInfo accountInfo = SelectedFaxAccount.AccountInfo;
                Options options = SelectedFaxAccount.Options;

                if (accountInfo.Username == String.Empty)
                {
                    log.Debug("Username is empty");

                    Messages.ShowErrorMessage("Username cannot be empty", false);

                    SetTabFocus(SelectedFaxAccount, "Username", 0);

                    return;
                }

                // OAuth IMAP accounts need no password here, because the validation obtains a
                // token for them.
                if (accountInfo.TypeOfMailboxSelected != MailboxType.ImapOAuth && accountInfo.Password == String.Empty)
                {
                    log.Debug("Password is empty");

                    Messages.ShowErrorMessage("Password cannot be empty", false);

                    SetTabFocus(SelectedFaxAccount, "Password", 0);

                    return;
                }

                if (accountInfo.ServerAddress == String.Empty)
                {
                    log.Debug("ServerAddress is empty");

                    Messages.ShowErrorMessage("Server cannot be empty", false);

                    SetTabFocus(SelectedFaxAccount, "ServerAddress", 0);

                    return;
                }

                // IMAP and OAuth IMAP accounts get the mailbox dialog; every other type gets the
                // inbound web service dialog.
                if (accountInfo.TypeOfMailboxSelected == MailboxType.Imap || accountInfo.TypeOfMailboxSelected == MailboxType.ImapOAuth)
                {
                    log.Info("Showing validating window for IMAP account");

                    ValidateMailbox validateMailbox = new ValidateMailbox();

                    validateMailbox.Owner = System.Windows.Application.Current.MainWindow;

                    ValidateMailboxViewModel validateMailboxVM = new ValidateMailboxViewModel(SelectedFaxAccount);

                    validateMailbox.DataContext = validateMailboxVM;

                    validateMailbox.ShowDialogWindow(false);
                }
                else
                {
                    log.Info("Showing validating window for IWS account");

                    ValidateInboundWS validateWebServiceView = new ValidateInboundWS();

                    validateWebServiceView.Owner = System.Windows.Application.Current.MainWindow;

                    ValidateInboundWSViewModel validateWebServiceVM = new ValidateInboundWSViewModel(SelectedFaxAccount);

                    validateWebServiceView.DataContext = validateWebServiceVM;

                    validateWebServiceView.ShowDialogWindow(false);
                }

                // If the dialog obtained a new token, IsTokenUpdated is set. The token columns are
                // then written to the file at once, and a running service is restarted if the user
                // agrees.
                if(SelectedFaxAccount.AccountInfo.IsTokenUpdated)
                {
                    log.InfoFormat("New access token has been updated. Attempting to save in XML file.");

                    Boolean isSaved = this.UpdateAccessTokenInXML();
                    
                    if(isSaved)
                    {
                        log.InfoFormat("Attempting restart the service");

                        if(IsServiceInstalled)
                        {
                            log.InfoFormat("Service is installed");

                            if (IsServiceStarted)
                            {
                                log.Info("Showing service restart confirmation dialog");

                                if (Messages.Confirmation("Your access token has been changed. A restart of the service is required to reflect the changes.\n\nDo you want to restart service now?"))
                                {
                                    RestartSevice();
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception excep)
            {
                log.Error("Error while processing validate mail box command");

                log.Error("Error Details", excep);

                Messages.ShowErrorMessage(excep.Message, false);
            }
        }

        private void ExecuteValidateOutputCommand(Object parameter)
        {
            try
            {
                log.Info("Processing validate output command");

                // Output validation needs a real printer or a storage location; a blank printer or
                // "None" together with a blank location stops here and focuses the printer field.
                if (String.IsNullOrWhiteSpace(SelectedFaxAccount.AccountInfo.SelectedPrinterName) || SelectedFaxAccount.AccountInfo.SelectedPrinterName.Trim() == "None")
                {
                    if (String.IsNullOrWhiteSpace(this.SelectedFaxAccount.AccountInfo.StorageLocation))
                    {
                        log.Info("Printer or Storage location has not been selected");

                        Messages.ShowErrorMessage("You must supply a Printer Name or a File Storage Location", false);

                        SetTabFocus(SelectedFaxAccount, "Printers", 0);

                        return;
                    }
                }

                log.Info("Attempting to show validate output window");

                ValidateOutput validateOutput = new ValidateOutput();

                validateOutput.Owner = System.Windows.Application.Current.MainWindow;

                ValidateOutputViewModel validateOutputVM = new ValidateOutputViewModel(SelectedFaxAccount);

                validateOutput.DataContext = validateOutputVM;

                validateOutput.ShowDialogWindow(false);
            }
            catch (Exception excep)
            {
                log.Error("Error while processing validate output command", excep);

                Messages.ShowErrorMessage(excep.Message, false);
            }
        }

        private void ExecuteSettingsCommand(Object obj)
        {
            try
            {
                log.Info("Processing settings command");

                Settings settingsView = new Settings();

                settingsView.Owner = System.Windows.Application.Current.MainWindow;

                SettingsViewModel settingsVM = new SettingsViewModel();

                // Passes NotifyServiceProperties to the settings dialog so it can refresh the
                // service status bindings of this window.
                settingsVM.NotifyServiceProperties = NotifyServiceProperties;

                settingsView.DataContext = settingsVM;

                settingsView.ShowDialogWindow(false);

                // isUpdateRequired is a static flag checked after the modal dialog closes; it is
                // reset here once the background update has been started.
                if (RegistrationHelper.isUpdateRequired)
                {
                    log.Info("Starting up registration process");

                    BackgroundWorker bwRegistration = new BackgroundWorker();
                    
                    bwRegistration.DoWork += (o, e) => 
                        { 
                            RegistrationHelper faxAssistRegistration = new RegistrationHelper();
                            
                            faxAssistRegistration.GenerateAndUpdateFaxSettings(); 
                        };

                    bwRegistration.RunWorkerAsync();

                    RegistrationHelper.isUpdateRequired = false;
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while processing settings command");

                log.Error("Error Details", excep);
            }
        }

        private void ExecuteMailboxSelectionChangedCommand(Object parameter)
        {
            RadComboBox cmbBoxResult = parameter as RadComboBox;

            // Ignored while updates are suspended, when the account tab is not selected, or when
            // the sender is not a loaded RadComboBox, so changes made while loading or switching
            // accounts do not rewrite the server address.
            if (isSuspended == true || SelectedTabIndex != 0 || cmbBoxResult == null || !cmbBoxResult.IsLoaded)
                return;

            try{

                log.Info("Processing account type selection changed command");

                if (SelectedFaxAccount != null)
                {
                    AccountInfo accountInfo = SelectedFaxAccount.AccountInfo;
                    Options options = SelectedFaxAccount.Options;

                    SuspendUpdates();

                    // Switching to InboundWS fills in the configured web service URL. Switching to
                    // IMAP clears the server and file format only for a new account; a saved
                    // account keeps its values.
                    if (accountInfo.SelectedMailboxType.Equals("InboundWS", StringComparison.InvariantCultureIgnoreCase))
                    {
                        log.Info("Updating the IWS server address");

                        accountInfo.ServerAddress = mb.ConfigSettings.InboundWebServiceUrl;
                    }
                    else
                    {
                        log.Info("Reseting the server address and file format for IMAP account");

                        accountInfo.ServerAddress = IsAddNew == true ? String.Empty : accountInfo.ServerAddress;

                        options.FileFormat = IsAddNew == true ? String.Empty : options.FileFormat;
                    }

                    // The auth type list is rebuilt after updates resume, so any value change it
                    // raises counts as an edit.
                    ResumeUpdates();

                    options.PopulateAuthType(accountInfo.TypeOfMailboxSelected);
                }
                else
                {
                    log.Debug("Selected fax account is null");
                }
            }
            catch(Exception excep)
            {
                log.Error("Error while processing settings command", excep);
            }
        }

        private void ExecuteTabSelectionChangeCommand(Object obj)
        {
            try
            {
                ProcessAnimation();   
            }
            catch (Exception excep)
            {
                log.Error("Error while account type selection changed command");

                log.Error("Error Details", excep);
            }
        }

        private void ExecutePrinterReloadCommand(Object obj)
        {
            try
            {
                if (SelectedFaxAccount == null)
                    return;

                log.Info("Processing reload printer list command");

                Cursor.Current = Cursors.WaitCursor;

                // Reloading selects "None" at index 0, so the user has to choose the printer
                // again; SelectedPrinterIndex is not set here.
                List<String> printerList = GetInstalledPrinters();
                
                printerList.Insert(0, "None");
                
                SelectedFaxAccount.AccountInfo.PrinterNameList = printerList;
                
                SelectedFaxAccount.AccountInfo.SelectedPrinterName = SelectedFaxAccount.AccountInfo.PrinterNameList[0];
                
                Cursor.Current = Cursors.Default;
            }
            catch (Exception excep)
            {
                log.Error("Error while processing reload printer list command");

                log.Error("Error Details", excep);
            }
        }

        private void ExecuteAccountSelectionChanged(Object obj){

            log.Info("Processing account selection changed command");

            // Selects the account again, switches to the account tab and clears the focus target.
            SetTabFocus(SelectedFaxAccount, String.Empty, 0);
        }

        /// <summary> Refreshes the local service status and fires notification </summary>
        private void ExecuteServiceRefreshCommand(Object obj)
        {
            try
            {
                if (!this.IsServiceInstalled)
                {
                    return;
                }

                log.Info("Processing service refresh command");

                // Refresh makes the controller read the service status again before the bindings
                // are told to update.
                FaxAssistServiceController.ServiceController.Refresh();

                NotifyServiceProperties();
            }
            catch (Exception excep)
            {
                log.Error("Error while processing service refresh command");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Starts / Stops the local service </summary>
        /// <param name="obj"> The Command paramter </param>
        private void ExecuteServiceStartCommand(Object obj)
        {
            try
            {
                if (!this.IsServiceInstalled)
                {
                    return;
                }

                log.Info("Processing service start/stop command");

                // The busy text is chosen from the status at the moment of the click;
                // ProcessService then runs on the worker thread.
                String action = FaxAssistServiceController.ServiceController.Status == System.ServiceProcess.ServiceControllerStatus.Running ? "Stopping" : "Starting";

                EnableBusyIndicator(action + " the Service...");

                Boolean isValid = ValidateMailBoxXmlFile();

                if (isValid)
                {
                    BackgroundWorker bwProcessSevice = new BackgroundWorker();

                    bwProcessSevice.DoWork += (s, e) => 
                    { 
                        FaxAssistServiceController.ProcessService();
                    };

                    // Runs after the worker finishes: it clears the busy indicator and refreshes
                    // the status bindings.
                    bwProcessSevice.RunWorkerCompleted += (s, e) =>
                    {
                        DisableBusyIndicator();

                        NotifyServiceProperties();
                    };

                    bwProcessSevice.RunWorkerAsync();
                }
                else
                {
                    log.Info("Validation failed, stopping busy indicator");

                    DisableBusyIndicator();
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while processing service start/stop command");

                log.Error("Error Details", excep);
            }
        }

        #region Helpers

        /// <summary> Initializes the format lists </summary>
        private void InitializeFormatList()
        {
            // The file name list is the header and footer list minus AttachmentName and
            // CurrentPage; each Format pairs a display name with the placeholder token inserted
            // into the format string.
            log.Info("Initializing the Format lists for Header, Footer and File formats");

            //Initialize the Account formats list
            FormatList = new ObservableCollection<Models.Format>();
            FileFormatList = new ObservableCollection<Models.Format>();

            FormatList.Add(new Models.Format("AttachmentName", "{attachmentName}"));
            FormatList.Add(new Models.Format("Account", "{account}"));
            FormatList.Add(new Models.Format("CalledNumber", "{calledNumber}"));
            FormatList.Add(new Models.Format("CallerNumber", "{callerNumber}"));
            FormatList.Add(new Models.Format("CompletedTime", "{completedTime}"));
            FormatList.Add(new Models.Format("CurrentPage", "{currentPage}"));
            FormatList.Add(new Models.Format("DownloadedTime", "{downloadedTime}"));
            FormatList.Add(new Models.Format("Duration", "{duration}"));
            FormatList.Add(new Models.Format("MessageId", "{messageId}"));
            FormatList.Add(new Models.Format("RandomId", "{randomId}"));
            FormatList.Add(new Models.Format("ReceivedTime", "{receivedTime}"));
            FormatList.Add(new Models.Format("Resolution", "{resolution}"));
            FormatList.Add(new Models.Format("SenderCSID", "{senderCSID}"));
            FormatList.Add(new Models.Format("Speed", "{speed}"));
            FormatList.Add(new Models.Format("TimeZoneOffset", "{timeZoneOffset}"));
            FormatList.Add(new Models.Format("TotalPages", "{totalPages}"));

            FileFormatList.Add(new Models.Format("Account", "{account}"));
            FileFormatList.Add(new Models.Format("CalledNumber", "{calledNumber}"));
            FileFormatList.Add(new Models.Format("CallerNumber", "{callerNumber}"));
            FileFormatList.Add(new Models.Format("CompletedTime", "{completedTime}"));
            FileFormatList.Add(new Models.Format("DownloadedTime", "{downloadedTime}"));
            FileFormatList.Add(new Models.Format("Duration", "{duration}"));
            FileFormatList.Add(new Models.Format("MessageId", "{messageId}"));
            FileFormatList.Add(new Models.Format("RandomId", "{randomId}"));
            FileFormatList.Add(new Models.Format("ReceivedTime", "{receivedTime}"));
            FileFormatList.Add(new Models.Format("Resolution", "{resolution}"));
            FileFormatList.Add(new Models.Format("SenderCSID", "{senderCSID}"));
            FileFormatList.Add(new Models.Format("Speed", "{speed}"));
            FileFormatList.Add(new Models.Format("TimeZoneOffset", "{timeZoneOffset}"));
            FileFormatList.Add(new Models.Format("TotalPages", "{totalPages}"));
        }

        /// <summary> Initiates watcher on failed faxes directory </summary>
        private void InitiateFailedFaxesWatcher()
        {
            log.Debug("Entering InitiateFailedFaxesWatcher");

            try
            {
                DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(this.failedFaxesPath);

                log.DebugFormat("Checking for directory {0} Existence", failedFaxesPath);

                if (directoryInfo.Exists)
                {
                    log.DebugFormat("The Directory - {0} Exist", this.failedFaxesPath);

                    // Any file anywhere in the folder tree counts, so a modal alert is shown at
                    // load whenever at least one file exists; answering Yes opens the status
                    // window on tab 1.
                    if (directoryInfo.GetFiles("*.*", SearchOption.AllDirectories).Any())
                    {
                        log.Info("Failed faxes exist on Failed folder Location");

                        IsFaxExist = true;

                        FailedFaxAlertWindow failedFaxAlert = new FailedFaxAlertWindow("Warning", "Failed Faxes have been detected.");

                        failedFaxAlert.Owner = System.Windows.Application.Current.MainWindow;

                        failedFaxAlert.ShowDialogWindow(false);

                        if (failedFaxAlert.UserDialogResult == DialogResult.Yes)
                        {
                            ViewStatusTabIndex = 1;
                            ViewStatus viewStatus = new ViewStatus();
                            viewStatus.Owner = System.Windows.Application.Current.MainWindow;
                            viewStatus.ShowDialogWindow(false);
                        }
                    }

                    log.DebugFormat("Wiring File system watcher event for the Directory {0}", failedFaxesPath);

                }
                else
                {
                    // A missing folder is created so the watcher has a path to attach to.
                    Directory.CreateDirectory(this.failedFaxesPath);
                }

                // Events are enabled before IncludeSubdirectories is set and before the handlers
                // are attached. Calling this method again attaches the same three handlers a
                // second time.
                failedFaxesWatcher.Path = directoryInfo.FullName;
                failedFaxesWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.LastAccess;
                failedFaxesWatcher.EnableRaisingEvents = true;
                failedFaxesWatcher.IncludeSubdirectories = true;
                failedFaxesWatcher.Changed += new FileSystemEventHandler(this.FailedFaxesWatcher_Changed);
                // Changed, Deleted and Created all share one handler, which recounts the files.
                failedFaxesWatcher.Deleted += new FileSystemEventHandler(this.FailedFaxesWatcher_Changed);
                failedFaxesWatcher.Created += new FileSystemEventHandler(this.FailedFaxesWatcher_Changed);
            }
            catch (Exception excep)
            {
                log.Error("Error while validating failed fax directory");

                log.Error("Error Details", excep);
            }

            log.Debug("Exiting InitiateFailedFaxesWatcher");
        }

        /// <summary> Event to Validate Fax faxes exist </summary>
        private void FailedFaxesWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Runs on a watcher thread for each file event. IsFaxExist is recomputed from a full
            // recursive listing, so it drops to false once the last file is gone.
            log.Debug("Entering FailedFaxesWatcher_Changed ");

            try
            {
                DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(this.failedFaxesPath);

                if (directoryInfo.GetFiles("*.*", SearchOption.AllDirectories).Any())
                {
                    log.Info("Failed faxes exist in Failed folder");
                    IsFaxExist = true;
                }
                else
                {
                    IsFaxExist = false;
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while validating failed fax document", excep);
            }

            log.Debug("Exiting FailedFaxesWatcher_Changed ");
        }

        /// <summary> Does the Sorting of the account names (based on Sort State) </summary>
        public void DoSorting()
        {
            // Does nothing for an empty or null list. Otherwise it replaces FaxAccountDetails with
            // a newly sorted collection, which raises a change notification; SelectedFaxAccount is
            // not reassigned.
            try
            {
                if (FaxAccountDetails == null || FaxAccountDetails.Count == 0)
                {
                    return;
                }

                log.Info("Attempting to sort account list");

                if (SortState.Equals("Asc"))
                {
                    log.Info("Sorting in Ascending order");

                    // OrderBy uses the default string comparer on FaxAccountName, untrimmed as
                    // stored on the account.
                    FaxAccountDetails = new ObservableCollection<FaxAccount>(FaxAccountDetails.OrderBy(i => i.AccountInfo.FaxAccountName));
                }
                else if (SortState.Equals("Desc"))
                {
                    log.Info("Sorting in Descending order");

                    FaxAccountDetails = new ObservableCollection<FaxAccount>(FaxAccountDetails.OrderByDescending(i => i.AccountInfo.FaxAccountName));
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while sorting account list");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Restarts the service </summary>
        private void RestartSevice()
        {
            try
            {
                log.Info("Attempting to restart the service");

                EnableBusyIndicator("Restarting the Service...");

                // Stop service if it is in progress
                if (IsServiceStarted)
                {
                    // The stop is called on this thread; only the start that follows is moved to a
                    // worker.
                    FaxAssistServiceController.StopService();

                    NotifyServiceProperties();
                }

                // Start service
                if (!IsServiceStarted)
                {
                    // Reached when the service no longer reports running after the stop step. If
                    // it still reports running, the start is skipped and the else branch clears
                    // the indicator.
                    BackgroundWorker bwRestartService = new BackgroundWorker();

                    bwRestartService.DoWork += (s, e) => 
                    { 
                        FaxAssistServiceController.StartService();
                    };

                    bwRestartService.RunWorkerCompleted += (s, e) =>
                    {
                        DisableBusyIndicator();

                        NotifyServiceProperties();
                    };

                    bwRestartService.RunWorkerAsync();
                }
                else
                {
                    log.Info("Service is not yet stopped, stopping busy indicator");

                    DisableBusyIndicator();

                    NotifyServiceProperties();
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while restarting the service");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Stops the service </summary>
        private void StopSevice()
        {
            try
            {
                // Does nothing when the service is not started; otherwise it stops the service on
                // a worker and refreshes the bindings when done.
                if (this.IsServiceStarted)
                {
                    EnableBusyIndicator("Stopping the Service...");

                    BackgroundWorker bwStopService = new BackgroundWorker();

                    bwStopService.DoWork += (s, e) => 
                    { 
                        FaxAssistServiceController.StopService();
                    };

                    bwStopService.RunWorkerCompleted += (s, e) =>
                    {
                        DisableBusyIndicator();

                        NotifyServiceProperties();
                    };

                    bwStopService.RunWorkerAsync();
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while stopping service");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Adds new fax account  </summary>
        private void AddNewAccount()
        {
            try
            {
                log.Info("Attempting to add new account");

                // A new account defaults to the inbound web service type with the configured URL,
                // printer "None", the first auth type and the Default time zone.
                AccountInfo accountInfo = new AccountInfo();
                Options options = new Options();

                accountInfo.PopulateMailboxType(MailboxType.InboundWebService);

                accountInfo.ServerAddress = mb.ConfigSettings.InboundWebServiceUrl;

                // Add printers
                accountInfo.PrinterNameList = this.GetInstalledPrinters();

                accountInfo.PrinterNameList.Insert(0, "None");

                accountInfo.SelectedPrinterName = accountInfo.PrinterNameList[0];

                accountInfo.SelectedPrinterIndex = 0;

                options.PopulateAuthType(MailboxType.InboundWebService);

                // AuthType[0] is the first option of the list built for the inbound type.
                options.SelectedAuthType = options.AuthType[0];

                //Add Time Zone
                options.TimeZone = this.GetTimeZones();

                options.SelectedTimeZone = options.TimeZone.ElementAt(0);

                FaxAccount faxAccount = new FaxAccount(accountInfo, options);

                FaxAccountDetails.Add(faxAccount);

                // Selecting the new account suspends and resumes updates; IsAddNew is set only
                // afterwards.
                SelectedFaxAccount = FaxAccountDetails[FaxAccountDetails.Count - 1];

                SetAddNew();

                //Wire Event
                faxAccount.ValueChanged -= OnFaxAccountValueChanged;
                // Removing before adding guarantees a single subscription even if the handler was
                // already attached.
                faxAccount.ValueChanged += OnFaxAccountValueChanged;

                // Focus goes to the account name field on the first tab.
                SetTabFocus(SelectedFaxAccount, "AccountName", 0);

                log.Info("Account added successfully");
            }
            catch (Exception excep)
            {
                log.Error("Error while adding new account", excep);
            }
        }

        /// <summary> Method to verify whether there is accounts exist to restart service </summary>
        /// <returns> Whether accounts exist or not </returns>
        private Boolean ValidateMailBoxXmlFile()
        {
            try
            {
                // A running service passes, so the start/stop command can always stop it, even
                // with no accounts.
                if(this.IsServiceStarted)
                    return true;

                log.Debug("Validating the existence of Mailboxlist.xml");

                if (!File.Exists(Util.GetExecutionDirectory() + "MailboxList.xml"))
                {
                    log.Debug("Mailboxlist.xml doesn't Exist in application folder");

                    DisableBusyIndicator();

                    Messages.ShowInformationMessage("No account has been configured to process. Please add at least one account to start the service", false);
                    return false;
                }
                else if (this.GetMailBoxListCount() <= 0)
                {
                    log.Debug("Mailboxlist.xml contains zero accounts");

                    DisableBusyIndicator();

                    Messages.ShowInformationMessage("No account has been configured to process. Please add at least one account to start the service", false);
                    return false;
                }

                return true;
            }
            catch (Exception excep)
            {
                log.Error("Error while validating Mailboxlist.xml");

                log.Error("Error Details", excep);

                return false;
            }
        }

        #region Initial Population

        /// <summary> Create the Saved accounts collection </summary>
        private void CreateSavedAccounts()
        {
            // Builds one FaxAccount per table row, recording its row position in DataSetIndex. It
            // then sorts the list, selects the first account, and shows one notice if a named
            // printer was missing. It expects totalRecordsInMailboxList to equal the row count and
            // to be at least 1, since FaxAccountDetails[0] is read.
            try
            {
                log.Info("Attempting to load the accounts from the Mailboxlist.xml file");

                bool undefinedPrinter = false;

                // The loop runs from 1 to the count and reads row dataSetIndex - 1, so
                // DataSetIndex is 0-based; for example, the third row gets 2.
                for (int dataSetIndex = 1; dataSetIndex <= totalRecordsInMailboxList; dataSetIndex++)
                {
                    // Create a datarow from the available dataset based on loop index
                    DataRow dataRow = mailboxListDataTable.Rows[dataSetIndex - 1];

                    AccountInfo accountInfo = new AccountInfo();
                    Options options = new Options();

                    // Populate the details from the Original File
                    accountInfo.FaxAccountName = GetColumnValue("AccountName", dataRow);

                    log.InfoFormat("Loading the account {0}", accountInfo.FaxAccountName);

                    // Populate the Mailbox Types - ( Inbound WS / IMAP )
                    accountInfo.PopulateMailboxType(MailboxType.InboundWebService);
                    // The first mailbox type is selected before the stored type is applied below.
                    accountInfo.SelectedMailboxType = accountInfo.MailboxType[0];

                    accountInfo.PrinterNameList = GetInstalledPrinters();
                    accountInfo.PrinterNameList.Insert(0, "None");

                    options.TimeZone = this.GetTimeZones();

                    // Set the default time zone value as System's
                    options.SelectedTimeZone = options.TimeZone.ElementAt(0);

                    FaxAccount account = new FaxAccount(accountInfo, options);
                    account.DataSetIndex = dataSetIndex - 1;

                    // Build the Auth Types based on Mailbox Type
                    String mbType = GetColumnValue("MailboxType", dataRow);

                    MailboxType furtherSelectedMbTypeEnum = accountInfo.SetSelectedMailboxType(mbType);

                    options.PopulateAuthType(furtherSelectedMbTypeEnum);

                    // Update IMAP equivalent Settings
                    if (furtherSelectedMbTypeEnum == MailboxType.Imap || furtherSelectedMbTypeEnum == MailboxType.ImapOAuth)
                    {
                        log.Info("Updating the values related to Imap Mail box type");

                        options.ArchiveMailbox = GetColumnValue("ArchiveMailbox", dataRow);
                        options.Domain = GetColumnValue("Domain", dataRow);
                        options.FailedMailbox = GetColumnValue("FailedMailbox", dataRow);
                        String cachedAuthType = GetColumnValue("AuthType", dataRow);

                        if (!String.IsNullOrEmpty(cachedAuthType))
                        {
                            options.SelectedAuthType = cachedAuthType;
                        }
                        else
                        {
                            options.SelectedAuthType = (options.AuthType[0]);
                        }
                        accountInfo.UseSSL = (Common.DBNullToBoolean(GetColumnValue("UseSSL", dataRow), false));
                        accountInfo.ImapPort = GetColumnValue("ImapPort", dataRow);
                    }

                    PopulateAccessToken(dataRow, accountInfo);

                    accountInfo.StorageLocation = GetColumnValue("FileStorageLocation", dataRow);
                    options.HeaderFormat = GetColumnValue("HeaderFormat", dataRow);
                    options.FooterFormat = GetColumnValue("FooterFormat", dataRow);
                    options.FileFormat = GetColumnValue("FileFormat", dataRow);
                    options.MaxMessages = Common.DBNullToInt32(GetColumnValue("MaxMessages", dataRow), 20);

                    //Decrpyt the password
                    String decryptValue = GetColumnValue("Password", dataRow);

                    // Same rule as the undo path: values longer than 23 characters are decrypted,
                    // and shorter ones are used as they stand.
                    if (decryptValue.Length > 23)
                    {
                        accountInfo.Password = Cryptography.Decrypt(decryptValue, ApplicationConstants.HashKey);
                    }
                    else
                    {
                        accountInfo.Password = decryptValue;
                    }

                    // Update the printer name value to the current selection
                    String currentPrinter = GetColumnValue("PrinterName", dataRow);

                    log.InfoFormat("Validating the printer {0}", currentPrinter);

                    // A printer that is still installed stays selected; otherwise "None" at index
                    // 0 is selected.
                    if (accountInfo.PrinterNameList.Contains(currentPrinter))
                    {
                        accountInfo.SelectedPrinterName = currentPrinter;
                    }
                    else
                    {
                        log.Info("Printer does not exist, reset to default value");

                        // An empty stored name also lands here, since "" is not in the list, but
                        // it sets the notice flag to false.
                        undefinedPrinter = !String.IsNullOrEmpty(currentPrinter);

                        accountInfo.SelectedPrinterName = accountInfo.PrinterNameList[0];
                    }

                    accountInfo.SelectedPrinterIndex = accountInfo.PrinterNameList.IndexOf(accountInfo.SelectedPrinterName);
                    options.PurgeDays = Common.DBNullToInt32(GetColumnValue("PurgeDays", dataRow), 7);
                    accountInfo.ServerAddress = GetColumnValue("Server", dataRow);
                    accountInfo.Username = GetColumnValue("Username", dataRow);
                    accountInfo.IsMailboxChecked = Common.DBNullToBoolean(GetColumnValue("Enabled", dataRow), true);
                    accountInfo.ShouldStoreMetadataFile = Common.DBNullToBoolean(GetColumnValue("DoNotStoreMetaDataFile", dataRow), false);

                    // Update the time zone value to the current selection
                    log.Info("Updating the time zone value");

                    String availableTimeZoneId = Common.DBNullToString(GetColumnValue("ClientTimeZoneId", dataRow), String.Empty);

                    int currentTimeZoneIndex = 0;

                    // Default time zone will be the first record, hence index of 0 is set 
                    if (!String.IsNullOrEmpty(availableTimeZoneId))
                    {
                        for (Int32 timeZoneSearchIndex = 1; timeZoneSearchIndex < options.TimeZone.Count; timeZoneSearchIndex++)
                        {
                            var timeZoneElement = options.TimeZone.ElementAt(timeZoneSearchIndex);

                            if (timeZoneElement.Value != null && timeZoneElement.Value.Equals(availableTimeZoneId))
                            {
                                currentTimeZoneIndex = timeZoneSearchIndex;
                                break;
                            }
                        }
                    }

                    options.SelectedTimeZone = options.TimeZone.ElementAt(currentTimeZoneIndex);

                    account.IsSynced = Common.DBNullToBoolean(GetColumnValue("IsSynced", dataRow), false);

                    account.AccountValidationFailed = Common.DBNullToBoolean(GetColumnValue("AccountValidationFailed", dataRow), true);

                    // The account is added to the collection directly; its ValueChanged handler is
                    // attached later by WireValueChangedEvent.
                    FaxAccountDetails.Add(account);
                }

                // Sorting replaces the collection, so the selection below takes the first account
                // in sorted order.
                DoSorting();

                // The count is set here; ResetSavedAccounts leaves that to its caller.
                this.ConfiguredAccountsCount = Convert.ToString(FaxAccountDetails.Count);

                //Selected by default the first record
                SelectedFaxAccount = FaxAccountDetails[0];

                if (undefinedPrinter)
                {
                    Messages.ShowInformationMessage("Printer settings has been reset to None for some accounts", false);
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while loading the accounts from Mailboxlist.xml");

                log.Error("Error Details", excep);

                Messages.ShowErrorMessage("Error occurred while loading saved record:", false);
            }
            finally
            {
                log.Debug("Exiting CreateSavedAccounts");
            }
        }

        /// <summary> Re-loads the account from dataset and saves to collection - used for resretting selection </summary>
        private void ResetSavedAccounts()
        {
            // Same rebuild as CreateSavedAccounts, used after a deletion, with these differences:
            // the mailbox type list starts from Imap, no type is preselected before the stored one
            // is applied, the count is not updated, and a printer missing from the machine is
            // added to the list and kept selected instead of reset to None.
            try
            {
                log.Info("Attempting to re-load the accounts from the Mailboxlist.xml file");

                bool undefinedPrinter = false;

                for (int dataSetIndex = 1; dataSetIndex <= totalRecordsInMailboxList; dataSetIndex++)
                {
                    // Create a datarow from the available dataset based on loop index
                    DataRow dataRow = mailboxListDataTable.Rows[dataSetIndex - 1];

                    AccountInfo accountInfo = new AccountInfo();
                    Options options = new Options();

                    // Populate the details from the Original File
                    accountInfo.FaxAccountName = GetColumnValue("AccountName", dataRow);

                    log.InfoFormat("Loading the account {0}", accountInfo.FaxAccountName);

                    // Populate the Mailbox Types - ( Inbound WS / IMAP )
                    accountInfo.PopulateMailboxType(MailboxType.Imap);

                    accountInfo.PrinterNameList = GetInstalledPrinters();
                    accountInfo.PrinterNameList.Insert(0, "None");

                    options.TimeZone = this.GetTimeZones();

                    // Set the default time zone value as System's
                    options.SelectedTimeZone = options.TimeZone.ElementAt(0);

                    FaxAccount account = new FaxAccount(accountInfo, options);
                    account.DataSetIndex = dataSetIndex - 1;

                    // Build the Auth Types based on Mailbox Type
                    String mbType = GetColumnValue("MailboxType", dataRow);

                    MailboxType furtherSelectedMbTypeEnum = MailboxType.Imap;

                    furtherSelectedMbTypeEnum = accountInfo.SetSelectedMailboxType(mbType);

                    options.PopulateAuthType(furtherSelectedMbTypeEnum);

                    // Update IMAP equivalent Settings
                    if (furtherSelectedMbTypeEnum == MailboxType.Imap || furtherSelectedMbTypeEnum == MailboxType.ImapOAuth)
                    {
                        log.Info("Updating the values related to Imap Mail box type");

                        options.ArchiveMailbox = GetColumnValue("ArchiveMailbox", dataRow);
                        options.Domain = GetColumnValue("Domain", dataRow);
                        options.FailedMailbox = GetColumnValue("FailedMailbox", dataRow);
                        String cachedAuthType = GetColumnValue("AuthType", dataRow);

                        if (!String.IsNullOrEmpty(cachedAuthType))
                        {
                            options.SelectedAuthType = cachedAuthType;
                        }
                        else
                        {
                            options.SelectedAuthType = (options.AuthType[0]);
                        }
                        accountInfo.UseSSL = (Common.DBNullToBoolean(GetColumnValue("UseSSL", dataRow), false));
                        accountInfo.ImapPort = GetColumnValue("ImapPort", dataRow);
                    }

                    // Update Inbound WS equivalent Settings
                    log.Info("Updating the values related to Inbound Mail box type");

                    PopulateAccessToken(dataRow, accountInfo);

                    accountInfo.StorageLocation = GetColumnValue("FileStorageLocation", dataRow);
                    options.HeaderFormat = GetColumnValue("HeaderFormat", dataRow);
                    options.FooterFormat = GetColumnValue("FooterFormat", dataRow);
                    options.FileFormat = GetColumnValue("FileFormat", dataRow);
                    options.MaxMessages = Common.DBNullToInt32(GetColumnValue("MaxMessages", dataRow), 20);

                    //Decrpyt the password
                    String decryptValue = GetColumnValue("Password", dataRow);

                    if (decryptValue.Length > 23)
                    {
                        accountInfo.Password = Cryptography.Decrypt(decryptValue, ApplicationConstants.HashKey);
                    }
                    else
                    {
                        accountInfo.Password = decryptValue;
                    }

                    // Update the printer name value to the current selection
                    String currentPrinter = GetColumnValue("PrinterName", dataRow);

                    log.InfoFormat("Validating the printer {0}", currentPrinter);

                    if (accountInfo.PrinterNameList.Contains(currentPrinter))
                    {
                        accountInfo.SelectedPrinterName = currentPrinter;
                    }
                    else
                    {
                        log.Info("Printer does not exist, reset to given value");

                        accountInfo.SelectedPrinterName = currentPrinter;
                        // Appending the missing name keeps the stored printer visible, and the
                        // index below then points at it as the last entry.
                        accountInfo.PrinterNameList.Add(currentPrinter);
                    }

                    accountInfo.SelectedPrinterIndex = accountInfo.PrinterNameList.IndexOf(accountInfo.SelectedPrinterName);
                    options.PurgeDays = Common.DBNullToInt32(GetColumnValue("PurgeDays", dataRow), 7);
                    accountInfo.ServerAddress = GetColumnValue("Server", dataRow);
                    accountInfo.Username = GetColumnValue("Username", dataRow);
                    accountInfo.IsMailboxChecked = Common.DBNullToBoolean(GetColumnValue("Enabled", dataRow), true);
                    accountInfo.ShouldStoreMetadataFile = Common.DBNullToBoolean(GetColumnValue("DoNotStoreMetaDataFile", dataRow), false);

                    // Update the time zone value to the current selection
                    log.Info("Updating the time zone value");

                    String availableTimeZoneId = Common.DBNullToString(GetColumnValue("ClientTimeZoneId", dataRow), String.Empty);

                    int currentTimeZoneIndex = 0;

                    // Default time zone will be the first record, hence index of 0 is set 
                    if (!String.IsNullOrEmpty(availableTimeZoneId))
                    {
                        for (Int32 timeZoneSearchIndex = 1; timeZoneSearchIndex < options.TimeZone.Count; timeZoneSearchIndex++)
                        {
                            var timeZoneElement = options.TimeZone.ElementAt(timeZoneSearchIndex);

                            if (timeZoneElement.Value != null && timeZoneElement.Value.Equals(availableTimeZoneId))
                            {
                                currentTimeZoneIndex = timeZoneSearchIndex;

                                break;
                            }
                        }
                    }

                    options.SelectedTimeZone = options.TimeZone.ElementAt(currentTimeZoneIndex);

                    account.IsSynced = Common.DBNullToBoolean(GetColumnValue("IsSynced", dataRow), false);

                    account.AccountValidationFailed = Common.DBNullToBoolean(GetColumnValue("AccountValidationFailed", dataRow), true);

                    FaxAccountDetails.Add(account);
                }

                DoSorting();

                //Selected by default the first record
                SelectedFaxAccount = FaxAccountDetails[0];

                if (undefinedPrinter)
                {
                    Messages.ShowInformationMessage("Printer settings has been reset to None for some accounts", false);
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while re-loading the accounts from Mailboxlist.xml");

                log.Error("Error Details", excep);

                Messages.ShowErrorMessage("Error occurred while re-loading saved record:", false);
            }
            finally
            {
                log.Debug("Exiting ResetSavedAccounts");
            }
        }

        #endregion
        #endregion

        #region Save Methods

        /// <summary> Method to validate whether user has saved the account or not while closing the window and forces to save  </summary>
        /// <returns> Whether user has saved / cancelled to save or not </returns>
        public async Task<Boolean> CanCloseWindow()
        {
            try
            {
                log.InfoFormat("Validating the account changes");

                // With pending changes the user is asked. Yes saves and allows closing only if the
                // save returns true; None keeps the window open; any other answer closes without
                // saving.
                if (IsAddNew || IsEdited)
                {
                    DialogResult result = Messages.DialogResultConfirmation("Your changes have NOT been saved?  Do you want to save your changes?");

                    if (result == DialogResult.Yes)
                    {
                        Cursor.Current = Cursors.WaitCursor;

                        Boolean isServiceRestartable = await ProcessSaveCommand();

                        Cursor.Current = Cursors.Default;

                        return isServiceRestartable;
                    }
                    else if (result == DialogResult.None)
                    {
                        log.Info("Not closing the window");

                        return false;
                    }
                }

                return true;
            }
            catch (Exception excep)
            {
                log.Error("Error while validating the accounts for window close");

                log.Error("Error Details", excep);
            }

            // After an exception, the window is allowed to close.
            return true;
        }

        /// <summary> Saves the fax account </summary>
        /// <returns> Whether account has been saved (or) NOT </returns>
        private async Task<Boolean> SaveAccount()
        {
            try
            {
                log.Info("Entering SaveAccount");

                if (FaxAccountDetails.Count == 0)
                {
                    log.Info("No Fax Account found, returning to save command");

                    return false;
                }

                // Enable Busy Indicator
                EnableBusyIndicator("Please Wait");
                // Cancelling is turned off for the save; ValidateFaxAccount turns it on for OAuth
                // IMAP accounts and off again in its finally block.
                DisableLoadingCancellableIndicator();

                userValidationErrorMsg = String.Empty;

                Boolean actionStatus = false;

                if (IsAddNew)
                {
                    log.InfoFormat("Updating the new account {0}", SelectedFaxAccount.AccountInfo.FaxAccountName);

                    // A new account gets a new row; ValidateAndUpdateXML replaces its DataSetIndex
                    // with that row's position.
                    actionStatus = await ValidateAndUpdateXML(SelectedFaxAccount, SelectedFaxAccount.DataSetIndex);

                    if (actionStatus)
                    {
                        this.ClearAddNew();

                        // The count goes up so later rebuilds include the new row.
                        totalRecordsInMailboxList++;

                        log.Info("Account saved successfully");
                    }
                }
                else
                {
                    // editedAccount, the account whose change set it, is written into its own row.
                    log.InfoFormat("Updating the Account {0} ", editedAccount.AccountInfo.FaxAccountName);

                    actionStatus = await ValidateAndUpdateXML(editedAccount, editedAccount.DataSetIndex);

                    if (!actionStatus)
                    {
                        log.Info("Validation failed");
                    }
                    else
                    {
                        log.Info("Account saved successfully");
                    }
                }

                log.Info("Exiting SaveAccount");

                return actionStatus;
            }
            catch (Exception excep)
            {
                log.Error("Error while saving the edited account");

                log.Error("Error Details", excep);

                DisableBusyIndicator();
                
                Cursor.Current = Cursors.Default;

                Messages.ShowErrorMessage("Error on saving changes", false);

                return false;
            }
            finally
            {
                // The finally clears the busy indicator on every path, including after the catch
                // has already done so.
                DisableBusyIndicator();
            }
        }

        /// <summary> Validates and saves the fax account </summary>
        /// <param name="faxAccount"> The FaxAccount that should be validated and saved </param>
        /// <param name="selectedIndex"> The current index in the Fax account collection </param>
        /// <returns> Whether saved / validation succeeded or not </returns>
        private async Task<Boolean> ValidateAndUpdateXML(FaxAccount faxAccount, int selectedIndex)
        {
            // Checks the fields in a fixed order and stops at the first problem, showing the
            // message and focusing the field. It then validates credentials, normalises storage
            // paths and numeric defaults, writes every column of the account's row, and rewrites
            // MailboxList.xml. A credential failure does not stop the write; it is stored in
            // AccountValidationFailed and reported by the caller.
            try
            {
                log.Info("Entering ValidateAndUpdateXML");

                AccountInfo accountinfo = faxAccount.AccountInfo;
                Options options = faxAccount.Options;
                int currentSelectedIndex = selectedIndex;

                // Trim is called directly on FaxAccountName and Username, so both must be non-null
                // here.
                String accountName = accountinfo.FaxAccountName.Trim();
                String username = accountinfo.Username.Trim();

                if (String.IsNullOrWhiteSpace(accountName))
                {
                    log.Debug("Account name is empty");

                    ShowErrorMessage(faxAccount, "Account Name cannot be empty", "AccountName", 0);

                    return false;
                }

                log.Info("Checking for existence of account name");
                // Counts every account whose trimmed, lower-cased name matches, this one included,
                // so more than one means a duplicate; for example "Sales" and " sales " clash.
                if (FaxAccountDetails.Where(fc => fc.AccountInfo.FaxAccountName.Trim().ToLower() == accountName.ToLower()).Count() > 1)
                {
                    log.DebugFormat("Account name {0} already exists", faxAccount.AccountInfo.FaxAccountName);

                    ShowErrorMessage(faxAccount, "Account with same name already exists", "AccountName", 0);

                    return false;
                }

                MailboxType mailboxType = accountinfo.TypeOfMailboxSelected;

                if (accountinfo.Username == String.Empty)
                {
                    log.DebugFormat("Username is empty for the account {0}", faxAccount.AccountInfo.FaxAccountName);

                    ShowErrorMessage(faxAccount, "Username cannot be empty", "Username", 0);

                    return false;
                }

                if (mailboxType != MailboxType.ImapOAuth && accountinfo.Password == String.Empty)
                {
                    log.DebugFormat("Password is empty for the account {0}", faxAccount.AccountInfo.FaxAccountName);

                    ShowErrorMessage(faxAccount, "Password cannot be empty", "Password", 0);

                    return false;
                }

                log.InfoFormat("Checking for existence username {0}", faxAccount.AccountInfo.Username);
                // Usernames are compared trimmed but case-sensitively, unlike account names.
                if (FaxAccountDetails.Where(fc => fc.AccountInfo.Username.Trim() == username).Count() > 1)
                {
                    log.DebugFormat("User name {0} already configured", faxAccount.AccountInfo.Username);

                    ShowErrorMessage(faxAccount, "This username is associated with an existing account", "Username", 0);

                    return false;
                }

                // Trim username before validating it
                SuspendUpdates();

                // The trimmed values are written back while updates are suspended, so the trim
                // itself is not recorded as a new edit.
                accountinfo.FaxAccountName = accountName;
                accountinfo.Username = username;

                ResumeUpdates();

                //Validating with IMAP Mailbox type only
                if (mailboxType == MailboxType.Imap || mailboxType == MailboxType.ImapOAuth)
                {
                    log.Info("Attempting to configure IMAP account");

                    // Validating username and server fields only for IMAP Mailbox type
                    if (accountinfo.ServerAddress == String.Empty)
                    {
                        log.Debug("Server address is empty");

                        ShowErrorMessage(faxAccount, "Server cannot be empty", "ServerAddress", 0);

                        return false;
                    }

                    // Additional validation for archive mailbox for IMAP
                    if (options.ArchiveMailbox == String.Empty)
                    {
                        log.Debug("Archive Mailbox name is empty");

                        Cursor.Current = Cursors.Default;

                        // An empty archive mailbox needs the user's consent. Declining moves focus
                        // to the Archive field on the options tab (index 1).
                        if (!Messages.ShowWarningDialog("By not specifying an Archive Mailbox email messages will be deleted from email server after processing"))
                        {
                            SetTabFocus(faxAccount, "Archive", 1);

                            return false;
                        }
                        else
                        {
                            Cursor.Current = Cursors.WaitCursor;
                        }
                    }
                }
                //Sets the server address same as remote server address if account is added as Inbound WS mailbox type
                else if (accountinfo.ServerAddress == String.Empty)
                {
                    SuspendUpdates();

                    log.Info("Updating server address for IWS");

                    // An inbound account with no server gets the configured web service URL.
                    accountinfo.ServerAddress = mb.ConfigSettings.InboundWebServiceUrl;

                    ResumeUpdates();
                }

                //Printer Name or File Location should be supplied
                if (accountinfo.StorageLocation.Trim() == String.Empty)
                {
                    // An account needs a storage location or a real printer, and "None" counts as
                    // no printer.
                    if (String.IsNullOrWhiteSpace(accountinfo.SelectedPrinterName) || accountinfo.SelectedPrinterName.Trim() == "None")
                    {
                        log.Info("Printer and Storage location has not been selected");

                        ShowErrorMessage(faxAccount, "You must supply a Printer Name or a File Storage Location", "Printer", 0);

                        return false;
                    }
                }

                String fileFormat = options.FileFormat.Trim();

                if (!String.IsNullOrEmpty(fileFormat))
                {
                    log.Debug("Validating the FileFormat");

                    // A non-empty file name format without {messageId} or {randomId} is kept only
                    // after the user accepts the overwrite warning.
                    if (!messageIdRegex.IsMatch(fileFormat) && !randomIdRegex.IsMatch(fileFormat))
                    {
                        log.Debug("Filename format does not include the {messageId} or {randomId}");

                        Cursor.Current = Cursors.Default;
                        
                        if (!Messages.ShowWarningDialog("The filename format does not include the {messageId} or {randomId} and may not result in a unique file name which could cause other files to be overwritten. "))
                        {
                            SetTabFocus(faxAccount, "FileFormat", 1);

                            return false;
                        }
                        else
                        {
                            Cursor.Current = Cursors.WaitCursor;
                        }
                    }
                }

                // Credentials are checked only after every field check has passed. A failure sets
                // AccountValidationFailed and userValidationErrorMsg, and saving continues.
                log.Info("Attempting to validate the credentials");

                // Validate the credentials
                await ValidateFaxAccount(faxAccount);

                SuspendUpdates();

                // Update value only when semi-colon is present in between the string
                if (accountinfo.StorageLocation.Contains(";"))
                {
                    log.Info("Updating the storage locations based on semi colon");

                    // Entries are split on ';', empty ones dropped, and each is trimmed and given
                    // a trailing backslash. For example "C:\a; D:\b\;" becomes "C:\a\;D:\b\". A
                    // single location without ';' is left as typed.
                    String[] storageLocations = accountinfo.StorageLocation.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                    for (int counter = 0; counter < storageLocations.Length; counter++)
                    {
                        String veryEachTrimmedString = storageLocations[counter].Trim();

                        if (!veryEachTrimmedString.EndsWith("\\"))
                        {
                            veryEachTrimmedString += "\\";
                        }

                        storageLocations[counter] = veryEachTrimmedString;
                    }

                    accountinfo.StorageLocation = String.Join(";", storageLocations);
                }

                // Set default values for Try, Check, Purge days
                if (options.MaxMessages == 0)
                {
                    // Zero means unset: MaxMessages becomes 20 here and PurgeDays becomes 7 below.
                    options.MaxMessages = 20;
                }

                if (options.PurgeDays == 0)
                {
                    options.PurgeDays = 7;
                }

                ResumeUpdates();

                // Insert or append record to dataset
                if (IsAddNew)
                {
                    log.Info("Adding new datarow to Dataset");

                    // When no file was ever loaded there is no table yet, so a "Mailbox" table is
                    // created and added to the dataset.
                    if (mailboxListDataSet.Tables.Count < 1)
                    {
                        mailboxListDataTable = new DataTable("Mailbox");

                        mailboxListDataSet.Tables.Add(mailboxListDataTable);
                    }

                    // The new row is appended and accepted; its position becomes the account's
                    // DataSetIndex and the target of every AddColumnValue call below.
                    DataRow dataRow = mailboxListDataTable.NewRow();
                    mailboxListDataTable.Rows.Add(dataRow);
                    mailboxListDataTable.AcceptChanges();

                    faxAccount.DataSetIndex = mailboxListDataTable.Rows.IndexOf(dataRow);

                    currentSelectedIndex = faxAccount.DataSetIndex;
                }

                // Add column values
                log.Info("Updating the fax account values to table");

                String mailboxTypeValue = String.Empty;
                String imapPortValue = String.Empty;
                // The stored type text is "InboundWS", the configured OAuth display name, or
                // "Imap"; inbound accounts get an empty port.
                switch (accountinfo.TypeOfMailboxSelected)
                {
                    case MailboxType.InboundWebService:
                        mailboxTypeValue = "InboundWS";
                        imapPortValue = String.Empty;
                        break;
                    case MailboxType.ImapOAuth:
                        mailboxTypeValue = mb.ConfigSettings.ImapSettings.ImapOAuthDisplayName;
                        imapPortValue = accountinfo.ImapPort;
                        break;
                    default:
                        mailboxTypeValue = "Imap";
                        imapPortValue = accountinfo.ImapPort;
                        break;
                }
                //Mailbox Type
                AddColumnValue(mailboxTypeValue, "MailboxType", currentSelectedIndex);

                AddColumnValue(imapPortValue, "ImapPort", currentSelectedIndex);
                AddColumnValue(accountinfo.FaxAccountName, "AccountName", currentSelectedIndex);
                AddColumnValue(faxAccount.AccountValidationFailed.ToString(), "AccountValidationFailed", currentSelectedIndex);
                // IsSynced is written as "false" on each save.
                AddColumnValue("false", "IsSynced", currentSelectedIndex);
                AddColumnValue(options.ArchiveMailbox, "ArchiveMailbox", currentSelectedIndex);

                AddColumnValue(options.Domain, "Domain", currentSelectedIndex);
                AddColumnValue(options.FailedMailbox, "FailedMailbox", currentSelectedIndex);
                AddColumnValue(accountinfo.StorageLocation, "FileStorageLocation", currentSelectedIndex);
                AddColumnValue(options.HeaderFormat, "HeaderFormat", currentSelectedIndex);
                AddColumnValue(options.FooterFormat, "FooterFormat", currentSelectedIndex);
                AddColumnValue(options.FileFormat, "FileFormat", currentSelectedIndex);
                AddColumnValue(options.MaxMessages.ToString(), "MaxMessages", currentSelectedIndex);
                // The password is encrypted and written again on each save that gets this far.
                AddColumnValue(Cryptography.Encrypt(accountinfo.Password, ApplicationConstants.HashKey), "Password", currentSelectedIndex);
                // "None" is stored as empty, so on the next load the Contains check fails and
                // "None" at index 0 is selected again.
                if(accountinfo.SelectedPrinterName == "None")
                {
                    AddColumnValue(String.Empty, "PrinterName", currentSelectedIndex);
                }
                else
                {
                    AddColumnValue(accountinfo.SelectedPrinterName, "PrinterName", currentSelectedIndex);
                }
                
                AddColumnValue(options.PurgeDays.ToString(), "PurgeDays", currentSelectedIndex);
                AddColumnValue(accountinfo.ServerAddress, "Server", currentSelectedIndex);
                AddColumnValue(accountinfo.Username, "Username", currentSelectedIndex);

                //Ensure IMAP - Stores value, and IWS Mailbox type - empty value
                if (options.SelectedAuthType == "DEFAULT" || accountinfo.TypeOfMailboxSelected == MailboxType.InboundWebService)
                {
                    // AuthType is stored empty for inbound accounts and for the DEFAULT choice.
                    AddColumnValue(string.Empty, "AuthType", currentSelectedIndex);
                }
                else
                {
                    AddColumnValue(options.SelectedAuthType, "AuthType", currentSelectedIndex);
                }

                // Token fields are written for every mailbox type, encrypted with the same key as
                // the password.
                string encryptedAccessToken = Cryptography.Encrypt(accountinfo.AccessToken, ApplicationConstants.HashKey);
                AddColumnValue(encryptedAccessToken, "AccessToken", currentSelectedIndex);

                // The expiry is written as DateTimeOffset.ToString text and read back through
                // DBNullToDateTimeOffset.
                AddColumnValue(accountinfo.AccessTokenExpiresAt.ToString(), "AccessTokenExpiresAt", currentSelectedIndex);

                AddColumnValue(accountinfo.AccessTokenExpiresIn.ToString(), "AccessTokenExpiresIn", currentSelectedIndex);

                string encryptedRefreshToken = Cryptography.Encrypt(accountinfo.RefreshToken, ApplicationConstants.HashKey);
                AddColumnValue(encryptedRefreshToken, "RefreshToken", currentSelectedIndex);


                //Ensure IMAP - Stores value, and IWS Mailbox type - empty value
                if (!accountinfo.UseSSL || accountinfo.TypeOfMailboxSelected == MailboxType.InboundWebService)
                {
                    // UseSSL is stored either empty, which becomes DBNull, or as "true", never as
                    // "false"; loading treats empty as false.
                    AddColumnValue(string.Empty, "UseSSL", currentSelectedIndex);
                }
                else
                {
                    AddColumnValue("true", "UseSSL", currentSelectedIndex);
                }

                if (accountinfo.IsMailboxChecked)
                {
                    AddColumnValue("true", "Enabled", currentSelectedIndex);
                }
                else
                {
                    AddColumnValue("false", "Enabled", currentSelectedIndex);
                }
                
                if (accountinfo.ShouldStoreMetadataFile)
                {
                    AddColumnValue("true", "DoNotStoreMetaDataFile", currentSelectedIndex);
                }
                else
                {
                    //Storing the value only when true is present,
                    //Empty value uses its own default value which is FALSE - Hence it wil store Metadata as Default (False)
                    AddColumnValue(string.Empty, "DoNotStoreMetaDataFile", currentSelectedIndex);
                }

                // The time zone Id is stored unless it is the Default entry or null; both are
                // stored empty, so loading falls back to index 0.
                if (options.SelectedTimeZone.Value != null)
                {
                    if (options.SelectedTimeZone.Value.ToString().ToLower() != "default")
                    {
                        AddColumnValue(options.SelectedTimeZone.Value, "ClientTimeZoneId", currentSelectedIndex);
                    }
                    else
                    {
                        AddColumnValue("", "ClientTimeZoneId", currentSelectedIndex);
                    }
                }
                else
                {
                    AddColumnValue("", "ClientTimeZoneId", currentSelectedIndex);
                }

                log.Info("Updating the table to MailboxList.xml");

                //Path to the XML file storing the data for the application
                string executableFilePath = Util.GetExecutionDirectory() + "MailboxList.xml";

                //Update the XML file
                mailboxListDataSet.WriteXml(executableFilePath);

                // Reset the Token updation status
                SelectedFaxAccount.AccountInfo.IsTokenUpdated = false;

                // Clearing editedAccount marks the pending edit as saved.
                ClearEditedAccount();

                log.Info("Updated successfully");

                return true;
            }
            catch (Exception excep)
            {
                log.Error("Error while validate and updating account to XML file", excep);

                Messages.ShowErrorMessage("Error while updating the account changes", false);

                return false;
            }
        }

        /// <summary> Updates the token in XML by locating the current opened account </summary>
        private Boolean UpdateAccessTokenInXML()
        {
            try
            {
                log.InfoFormat("Updating new access token to XML");

                // Only these five columns of the selected row change before the file is rewritten;
                // other unsaved edits of the account stay out of the file.
                Int32 selectedIndex = SelectedFaxAccount.DataSetIndex;

                string encryptedAccessToken = Cryptography.Encrypt(SelectedFaxAccount.AccountInfo.AccessToken, ApplicationConstants.HashKey);
                AddColumnValue(encryptedAccessToken, "AccessToken", selectedIndex);

                DateTimeOffset accessTokenExpiresAt = SelectedFaxAccount.AccountInfo.AccessTokenExpiresAt;
                AddColumnValue(accessTokenExpiresAt.ToString(), "AccessTokenExpiresAt", selectedIndex);

                Int32 accessTokenExpiresIn = SelectedFaxAccount.AccountInfo.AccessTokenExpiresIn;
                AddColumnValue(accessTokenExpiresIn.ToString(), "AccessTokenExpiresIn", selectedIndex);

                string encryptedRefreshToken = Cryptography.Encrypt(SelectedFaxAccount.AccountInfo.RefreshToken, ApplicationConstants.HashKey);
                AddColumnValue(encryptedRefreshToken, "RefreshToken", selectedIndex);

                bool accountValidationFailed = SelectedFaxAccount.AccountValidationFailed;
                AddColumnValue(accountValidationFailed.ToString(), "AccountValidationFailed", selectedIndex);

                log.Info("Updating the table to MailboxList.xml");

                //Path to the XML file storing the data for the application
                string executableFilePath = Util.GetExecutionDirectory() + "MailboxList.xml";

                //Update the XML file
                this.mailboxListDataSet.WriteXml(executableFilePath);

                // Reset the Token updation status
                SelectedFaxAccount.AccountInfo.IsTokenUpdated = false;

                log.Info("Updated successfully");

                return true;
            }
            catch (Exception excep)
            {
                log.Error("Error while updating access token in XML", excep);

                return false;
            }
        }

        /// <summary> Validates the accounts of the migrated version </summary>
        private async Task ValidateMigratedAccounts()
        {
            try
            {
                // Skipped when there are no accounts, or when the only one is a blank new account.
                if (FaxAccountDetails.Count <= 0 || (FaxAccountDetails.Count == 1 && IsAddNew == true))
                {
                    return;
                }

                log.Info("Validating the migrated accounts");

                EnableBusyIndicator("Validating Accounts...");

                // Accounts are validated one at a time, with each result written to its row; the
                // file is rewritten once after the loop.
                foreach (FaxAccount faxAccount in FaxAccountDetails)
                {
                    await ValidateFaxAccount(faxAccount);

                    AddColumnValue(faxAccount.AccountValidationFailed.ToString(), "AccountValidationFailed", faxAccount.DataSetIndex);
                }

                DisableBusyIndicator();

                string executableFilePath = Util.GetExecutionDirectory() + "MailboxList.xml";

                mailboxListDataSet.WriteXml(executableFilePath);
            }
            catch (Exception excep)
            {
                log.Error("Error while validating the migrated accounts");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Validates the account </summary>
        /// <param name="faxAccount"> The account to be validated </param>
        private async Task ValidateFaxAccount(FaxAccount faxAccount)
        {
            try
            {
                log.InfoFormat("Validating the account {0}", faxAccount.AccountInfo.FaxAccountName);

                MailboxType mailboxType = faxAccount.AccountInfo.TypeOfMailboxSelected;

                if (mailboxType == MailboxType.Imap || mailboxType == MailboxType.ImapOAuth)
                {
                    // An OAuth sign-in can be cancelled from the busy indicator; the finally block
                    // turns cancelling off for every type.
                    if(mailboxType == MailboxType.ImapOAuth) { EnableLoadingCancellableIndicator(); }

                    //Validates the IMAP account
                    await ValidateCredentialsImap(faxAccount);
                }
                else
                {
                    //Validate the Inbound WS account
                    await ValidateCredentialsInbound(faxAccount);
                }

                return;
            }
            catch (Exception excep)
            {
                log.Error("Error while validating the account", excep);
            }
            finally
            {
                DisableLoadingCancellableIndicator();
            }
        }

        /// <summary> Validates the account if it is configured with Imap Mail box type </summary>
        /// <param name="faxAccount"> The account to be validated </param>
        private async Task ValidateCredentialsImap(FaxAccount faxAccount)
        {
            // Tests the settings with a throwaway Chilkat.Imap object by connecting and logging
            // in. The outcome goes into AccountValidationFailed, and any failure message into
            // userValidationErrorMsg. The using block disposes the object on every path.
            try
            {
                log.InfoFormat("Attempting to validate IMAP account {0}", faxAccount.AccountInfo.FaxAccountName);

                // An empty port fails the account before any connection is attempted.
                if (string.IsNullOrEmpty(faxAccount.AccountInfo.ImapPort))
                {
                    log.Debug("Imap port is empty");

                    faxAccount.AccountValidationFailed = true;

                    userValidationErrorMsg = "IMAP port should not be empty";

                    return;
                }
                else
                {
                    using(Chilkat.Imap ImapObject = new Chilkat.Imap()){
                        // The object is passed to dfsc.SetCkxImap before its port and SSL settings
                        // are assigned.
                        dfsc.SetCkxImap(ImapObject);
                        // Convert.ToInt32 throws on a non-numeric port; the catch turns that into
                        // the generic failure message.
                        ImapObject.Port = Convert.ToInt32(faxAccount.AccountInfo.ImapPort);
                        ImapObject.Ssl = faxAccount.AccountInfo.UseSSL;

                        string password;
                        if(faxAccount.AccountInfo.TypeOfMailboxSelected == MailboxType.ImapOAuth)
                        {
                            // For OAuth, the access token returned by ImapHelper is used as the
                            // login password.
                            password = await ImapHelper.GetInstance().RetrieveAccessToken(faxAccount);
                        }
                        else
                        {
                            password = faxAccount.AccountInfo.Password;
                        }

                        if (!String.IsNullOrEmpty(faxAccount.Options.Domain))
                        {
                            log.Info("Updating the IMAP port");

                            ImapObject.Domain = faxAccount.Options.Domain;
                        }

                        log.Debug("Connecting to IMAP server: " + faxAccount.AccountInfo.ServerAddress);

                        // Connect and Login report failure by returning false. LastErrorText holds
                        // the library's explanation and is written only to the debug log.
                        if (!ImapObject.Connect(faxAccount.AccountInfo.ServerAddress))
                        {
                            log.Debug("Failed to connect to IMAP server: " + faxAccount.AccountInfo.ServerAddress);

                            log.Debug("Error Message: " + ImapObject.LastErrorText);

                            faxAccount.AccountValidationFailed = true;

                            userValidationErrorMsg = String.Format("Failed to connect to IMAP server: {0}", faxAccount.AccountInfo.ServerAddress);

                            return;
                        }

                        // The auth method is set after connecting and before login.
                        ImapObject.AuthMethod = faxAccount.Options.SelectedAuthType;
                        
                        log.Debug("Logging in to server: " + faxAccount.AccountInfo.ServerAddress + " with username: " + faxAccount.AccountInfo.Username);
                        if (!ImapObject.Login(faxAccount.AccountInfo.Username, password))
                        {
                            log.Debug("Failed to login to IMAP server: " + faxAccount.AccountInfo.ServerAddress);

                            log.Debug("Error Message: " + ImapObject.LastErrorText);

                            faxAccount.AccountValidationFailed = true;

                            userValidationErrorMsg = "Credentials validation failed due to wrong username or password";

                            return;
                        }

                        // Success clears the failure flag; userValidationErrorMsg is not touched.
                        faxAccount.AccountValidationFailed = false;

                        log.Info("IMAP account validation completed successfully");
                    }
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while validating IMAP account");

                log.Error("Error Details", excep);

                faxAccount.AccountValidationFailed = true;

                userValidationErrorMsg = "Credentials Validation Failed";
            }
        }

        /// <summary> Validates the account if it is configured with Inbound Mail box type </summary>
        /// <param name="faxAccount"> The account to be validated </param>
        private async Task ValidateCredentialsInbound(FaxAccount faxAccount)
        {
            try
            {
                log.InfoFormat("Attempting to validate IWS account {0}", faxAccount.AccountInfo.FaxAccountName);

                // A message already set by ValidateCredentialsOAuth is kept; only when none was
                // set is a generic one built from the server address. A plain false from the
                // service leaves AccountValidationFailed as it was.
                if(!await ValidateCredentialsOAuth(faxAccount))
                {
                    log.InfoFormat("Validation failed for the account {0}", faxAccount.AccountInfo.FaxAccountName);

                    if (String.IsNullOrEmpty(userValidationErrorMsg))
                    {
                        userValidationErrorMsg = String.Format("Failed to validate the account : {0}", faxAccount.AccountInfo.ServerAddress);
                    }
                }
                else
                {
                    log.InfoFormat("Validation got successful for the account {0}", faxAccount.AccountInfo.FaxAccountName);
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while validating IWS account");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Validates the account credentials using OAuth </summary>
        /// <param name="faxAccount"> The account information </param>
        /// <returns> Whether credential validation succeeded or not </returns>
        private async Task<Boolean> ValidateCredentialsOAuth(FaxAccount faxAccount)
        {
            try
            {
                log.InfoFormat("Attempting to authenticate the account {0}", faxAccount.AccountInfo.FaxAccountName);

                // The username and password are sent to AuthenticateAndGetAccessToken, and the
                // token fields of the same object are read back on success.
                mb.UserAuthentication userAuthentication = new mb.UserAuthentication
                {
                    Username = faxAccount.AccountInfo.Username,
                    Password = faxAccount.AccountInfo.Password
                };

                // On success, the token fields are copied into the account and IsTokenUpdated is
                // set, which later makes Save and Validate write the token columns.
                bool isValidated = await mb.AuthenticationService.AuthenticateAndGetAccessToken(userAuthentication);

                if (isValidated)
                {
                    log.InfoFormat("Authenticated successfully for the user {0}", faxAccount.AccountInfo.Username);

                    faxAccount.AccountInfo.AccessToken = userAuthentication.AccessToken;
                    faxAccount.AccountInfo.AccessTokenExpiresAt = userAuthentication.AccessTokenExpiresAt;
                    faxAccount.AccountInfo.AccessTokenExpiresIn = userAuthentication.AccessTokenExpiresIn;
                    faxAccount.AccountValidationFailed = false;

                    faxAccount.AccountInfo.IsTokenUpdated = true;
                }
                else
                {
                    log.InfoFormat("Authentication failed for the user {0}", faxAccount.AccountInfo.Username);
                }

                return isValidated;
            }
            catch (mb.AuthenticationServiceException authException)
            {
                log.Error("Error while authenticating IWS account");

                log.Error("Error Details", authException);

                userValidationErrorMsg = mb.AuthenticationService.GetErrorMessage(authException.ErrorCode, "Credentials Validation Failed");

                // Only the wrong-credentials message marks the account as failed; other service
                // errors leave the flag unchanged.
                if (userValidationErrorMsg == "Credentials validation failed due to wrong username or password")
                {
                    log.DebugFormat("Credentials supplied for account : {0} are invalid.", faxAccount.AccountInfo.FaxAccountName);

                    log.DebugFormat("Error Code : {0}, Error Message : {1}", Convert.ToString(authException.ErrorCode), Convert.ToString(authException.Message));

                    faxAccount.AccountValidationFailed = true;
                }

                return false;
            }
            catch (Exception excep)
            {
                log.Error("Error while authenticating IWS account");

                log.Error("Error Details", excep);

                userValidationErrorMsg = "Credentials Validation Failed";

                return false;
            }
        }

        #endregion
        #region Auxiliary Methods

        /// <summary> Adds a new column in the Account list data set  </summary>
        /// <param name="value"> The value to be added </param>
        /// <param name="columnName"> The Column in which value should be added - the column gets create if unavailable </param>
        /// <param name="rowIndex"> The RowIndex at which value should be stored </param>
        private void AddColumnValue(String value, String columnName, int rowIndex)
        {
            // Writes one trimmed value into the given row and adds the column the first time a
            // non-empty value arrives. An empty or null value becomes DBNull and does not create a
            // column; for example, the first account saved with a non-empty FileFormat adds that
            // column. Errors such as a row index past the end are logged and swallowed.
            try
            {
                if (value != null)
                {
                    value = value.Trim();
                }

                bool hasColumn = mailboxListDataTable.Columns.Contains(columnName);

                if (!hasColumn && !String.IsNullOrEmpty(value))
                {
                    mailboxListDataTable.Columns.Add(columnName);

                    mailboxListDataTable.AcceptChanges();

                    hasColumn = true;
                }

                if (hasColumn && String.IsNullOrEmpty(value))
                {
                    mailboxListDataTable.Rows[rowIndex][columnName] = DBNull.Value;
                }
                else if (hasColumn)
                {
                    mailboxListDataTable.Rows[rowIndex][columnName] = value;
                }
            }
            catch (Exception excep)
            {
                log.ErrorFormat("Error while adding column value. Details: Field Name - {0}, RowIndex - {1}", columnName, rowIndex.ToString());

                log.Error("Exception Details", excep);
            }
        }

        /// <summary> Gets the value of the given column from the DataRow </summary>
        /// <param name="columnName"> The Column that has value to be fetched </param>
        /// <param name="dataRow"> The datarow from which value has to be fetched </param>
        /// <returns> The column Value </returns>
        private String GetColumnValue(String columnName, DataRow dataRow)
        {
            String value = String.Empty;

            try
            {
                // A column missing from the table yields an empty string, so rows from a file
                // without that column load with defaults; DBNull also becomes empty through
                // DBNullToString.
                if (mailboxListDataTable.Columns.Contains(columnName))
                {
                    value = Common.DBNullToString(dataRow[columnName]);
                }
            }
            catch (Exception excep)
            {
                log.ErrorFormat("Error while getting column value. Details: Field Name - {0}", columnName);

                log.Error("Exception Details", excep);
            }

            return value;
        }

        /// <summary> Gets Account list from the Mailboxlist.xml file </summary>
        public void GetMailboxList()
        {
            try
            {
                log.Debug("Loading the accounts from Mailboxlist.xml file");

                // Clear removes the rows but keeps the tables, so the same table object is reused
                // when the file is read again, and is left empty when the file is missing.
                mailboxListDataSet.Clear();

                //Path to the XML file storing the data for the application
                string value = Util.GetExecutionDirectory() + "MailboxList.xml";

                if (File.Exists(value))
                {
                    // InferSchema builds the columns from the XML itself, so only columns present
                    // in the file exist.
                    mailboxListDataSet.ReadXml(value, XmlReadMode.InferSchema);
                    mailboxListDataTable = mailboxListDataSet.Tables[0];
                }
                else
                {
                    log.Debug("Can not find the file MailBoxList.xml in installed location");
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while loading the accounts from Mailboxlist.xml file");

                log.Error("Exception Details", excep);
            }
        }

        /// <summary> Obtains the maibox list xml details </summary>
        private void GetMailboxData()
        {
            GetMailboxList();
            // A null table counts as zero accounts, which makes RefreshFaxAccount add a blank
            // account.
            this.totalRecordsInMailboxList = mailboxListDataTable == null ? 0 : mailboxListDataTable.Rows.Count;
        }

        /// <summary> Gets Mail Box configured Account count </summary>
        /// <returns> The Accounts count </returns>
        private int GetMailBoxListCount()
        {
            try
            {
                String executionPath = Util.GetExecutionDirectory() + "MailboxList.xml";

                DataSet dataSet = new DataSet();

                if (File.Exists(executionPath))
                {
                    dataSet.ReadXml(executionPath, XmlReadMode.InferSchema);
                }

                // Counts the rows of the first table in the file on disk; a missing file or a
                // missing table gives 0.
                return dataSet.Tables.Count > 0 ? dataSet.Tables[0].Rows.Count : 0;
            }
            catch (Exception excep)
            {
                log.Error("Error while getting the accounts count from Mailboxlist.xml file");

                log.Error("Exception Details", excep);

                return 0;
            }
        }

        /// <summary> Sets Add NEW value </summary>
        private void SetAddNew()
        {
            IsAddNew = true;

            // CancelButtonContent depends on IsAddNew but has no setter, so its change is raised
            // here by hand, and likewise in ClearAddNew.
            RaisePropertyChanged("CancelButtonContent");
        }

        /// <summary> Resets Add NEW value </summary>
        void ClearAddNew()
        {
            IsAddNew = false;

            RaisePropertyChanged("CancelButtonContent");
        }

        /// <summary> Set Tab focus and associated tab selection </summary>
        /// <param name="faxAccount"> The fax account to be selected </param>
        /// <param name="fieldName"> The field that should be focused </param>
        /// <param name="index"> Tab index of the tab that should be selected </param>
        private void SetTabFocus(FaxAccount faxAccount, String fieldName, int index)
        {
            try
            {
                // The account is selected first and FocusedOn is cleared. The field name is then
                // set at ApplicationIdle priority, so the focus request arrives after the
                // dispatcher has finished the selection and tab change.
                SelectedFaxAccount = faxAccount;

                // Resetting Focused on for setting focus repeatedly
                FocusedOn = String.Empty;

                if (SelectedTabIndex != index)
                {
                    SelectedTabIndex = index;

                    // The animation runs only when the tab actually changes.
                    ProcessAnimation();
                }

                Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
                { 
                    FocusedOn = fieldName;
                }), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception excep)
            {
                log.Error("Error while setting tab focus");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Processes the tab change animation </summary>
        private void ProcessAnimation()
        {
            // Index 0 plays the account info storyboard and any other index plays the options one;
            // BeginAnimation must already have been set by the view.
            if (SelectedTabIndex == 0)
            {
                BeginAnimation("Storyboard_tab_AccountInfo");
            }
            else
            {
                BeginAnimation("Storyboard_tab_Options");   
            }
        }

        /// <summary> Clears the value held to track the edited account </summary>
        void ClearEditedAccount()
        {
            editedAccount = null;
        }

        /// <summary> Suspends updates </summary>
        private void SuspendUpdates()
        {
            // A plain flag, not a counter, so nested suspensions end at the first ResumeUpdates.
            // For example, setting SelectedFaxAccount inside a suspended block clears the flag
            // early.
            isSuspended = true;
        }
        
        /// <summary> Resumes updates </summary>
        private void ResumeUpdates()
        {
            isSuspended = false;
        }

        /// <summary> Wires the property changed event for Fax account value changes </summary>
        private void WireValueChangedEvent()
        {
            // Nothing is wired when the list is empty, or when its only account is the blank new
            // one, which AddNewAccount wires itself. Otherwise each account ends up with exactly
            // one subscription.
            if ((FaxAccountDetails.Count == 1 && IsAddNew) || FaxAccountDetails.Count == 0)
            {
                return;
            }

            foreach (FaxAccount faxAccount in FaxAccountDetails)
            {
                faxAccount.ValueChanged -= OnFaxAccountValueChanged;
                faxAccount.ValueChanged += OnFaxAccountValueChanged;
            }
        }

        /// <summary> Does necessary actions for the value changed event of the account selection </summary>
        /// <param name="sender"> The sender object for which event being triggered </param>
        /// <param name="eventArgs"> The event arguments holding entity information </param>
        private void OnFaxAccountValueChanged(Object sender, ValueChangedEventArgs eventArgs)
        {
            try
            {
                // Ignored while suspended, for a new account, and during a cancel. Otherwise the
                // selected account, not the sender, becomes editedAccount.
                if (isSuspended)
                    return;

                //Ignore Add New event - because mentioned fields has to be cleared
                if (!IsAddNew && !IsCancellingAddNew && editedAccount != SelectedFaxAccount)
                {
                    editedAccount = SelectedFaxAccount;
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while setting tab focus");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Enables Busy indicator with customized message to display </summary>
        /// <param name="_busyContent"> The message to be displayed </param>
        private void EnableBusyIndicator(string _busyContent)
        {
            IsBusy = true;

            BusyContent = _busyContent;
        }

        /// <summary> Enables ability to cancel loader window </summary>
        private void EnableLoadingCancellableIndicator()
        {
            IsCancellable = true;
        }

        /// <summary> Disables ability to cancel loader window </summary>
        private void DisableLoadingCancellableIndicator()
        {
            IsCancellable = false;
        }

        /// <summary> Disables busy indicator </summary>
        private void DisableBusyIndicator()
        {
            IsBusy = false;

            BusyContent = String.Empty;
        }

        /// <summary> Shows visible error message and sets the focus and tab selection for the associated error </summary>
        /// <param name="faxAccount"> The faxAccount with which error happened </param>
        /// <param name="message"> Message to be displayed </param>
        /// <param name="fieldName"> The field in which validation error happened </param>
        /// <param name="index"> The tab index in which validation error happened </param>
        private void ShowErrorMessage(FaxAccount faxAccount, String message, String fieldName, int index)
        {
            try
            {
                // The busy overlay and the wait cursor are removed before the modal message
                // appears, and focus moves to the field once the message closes.
                DisableBusyIndicator();
                
                Cursor.Current = Cursors.Default;
                
                Messages.ShowErrorMessage(message, false);
                
                SetTabFocus(faxAccount, fieldName, index);
            }
            catch (Exception excep)
            {
                log.Error("Error while showing the error message");

                log.Error("Error Details", excep);
            }
        }

        /// <summary> Restores the window size, and state from the config file </summary>
        void UpdateWindowBounds()
        {
            try
            {
                log.Info("Restoring the bounds and state of Main window");

                // When RestoreBoundsAction is not set, or either stored value is null, the window
                // keeps its default bounds.
                if (RestoreBoundsAction == null)
                {
                    log.Debug("RestoreBoundsAction returns null value");

                    return;
                }

                if (ConfigSettings.HomePageBounds != null && ConfigSettings.HomePageState != null)
                {
                    log.InfoFormat("Restoring Bounds with {0} and Window State with {1}", ConfigSettings.HomePageBounds, ConfigSettings.HomePageState);

                    RestoreBoundsAction(ConfigSettings.HomePageBounds, ConfigSettings.HomePageState);
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while restoring the bounds and state");

                log.Error("Exception Details", excep);
            }
        }

        /// <summary> Caches the window bounds and state on closing event of the window </summary>
        /// <param name="bounds"> The window boundaries </param>
        /// <param name="state"> The window state </param>
        void OnWindowClosing(Rect bounds, WindowState state)
        {
            try
            {
                // Stored as Rect.ToString text and the enum name, the same strings that are later
                // passed back to RestoreBoundsAction.
                ConfigSettings.HomePageBounds = bounds.ToString();
                
                ConfigSettings.HomePageState = state.ToString();
            }
            catch (Exception excep)
            {
                log.Error("Error while updating the bounds and state");

                log.Error("Exception Details", excep);
            }
        }


        /// <summary> Handles the account listbox selection changing event </summary>
        void OnAccountListBoxSelectionChanging()
        {
            if (IsAddNew || IsEdited)
            {
                // The returned task is not awaited; the outcome of the prompt reaches the view
                // through IgnoreSelection.
                EditAccountValidation();
            }
        }
        
        /// <summary> Displays confimation message for edited account validation </summary>
        /// <returns> Whether user has saved/ignored the changes - returns true or false </returns>
        private async Task<Boolean> EditAccountValidation()
        {
            try
            {
                log.InfoFormat("Validating the changes for the account {0}", SelectedFaxAccount.AccountInfo.FaxAccountName);

                Boolean wasSaved = false;

                log.Info("Showing confirmation message to save or undo the changes");

                DialogResult result = Messages.EditConfirmation("Save Changes?", "Are you sure you want to navigate away from this Account?\nPress SAVE to accept the changes, or UNDO to discard the changes, or CANCEL to stay on the current Account.");

                // Yes saves and keeps the current selection if the save returns false. No reloads
                // the account from its row and drops the pending edit. Cancel, or closing the
                // dialog, stays on the current account. Returns true for a successful save or an
                // undo.
                if (result == DialogResult.Yes)
                {
                    wasSaved = await ProcessSaveCommand();

                    IgnoreSelection = !wasSaved;
                }
                else if (result == DialogResult.No)
                {
                    log.InfoFormat("Restoring the account {0}", this.SelectedFaxAccount.AccountInfo.FaxAccountName);

                    // The reload runs under suspension so the restored values are not recorded as
                    // new edits.
                    SuspendUpdates();

                    this.RefreshEditedFaxAccount();

                    ResumeUpdates();

                    ClearEditedAccount();

                    wasSaved = true;
                }
                else if (result == DialogResult.Cancel || result == DialogResult.None)
                {
                    IgnoreSelection = true;
                }

                return wasSaved;
            }
            catch (Exception excep)
            {
                log.Error("Error while validating the changes");

                log.Error("Exception Details", excep);

                return false;
            }
        }

        /// <summary> Gets the system's time zone </summary>
        /// <returns> The system's time zone </returns>
        private Dictionary<string, string> GetTimeZones()
        {
            Dictionary<string, string> resultantWithDefault = new Dictionary<string, string>();

            try
            {
                ReadOnlyCollection<TimeZoneInfo> timeZoneCollection = TimeZoneInfo.GetSystemTimeZones();

                // "Default" goes first, so index 0 is the fallback. Each system zone is then keyed
                // by display name with its Id as the value, and that Id is what gets stored in
                // ClientTimeZoneId.
                resultantWithDefault.Add("Default", "default");
                
                if (timeZoneCollection != null)
                {
                    foreach (var source in timeZoneCollection)
                    {
                        resultantWithDefault.Add(source.DisplayName, source.Id);
                    }
                }
            }
            catch (Exception excep)
            {
                log.Error("Error while populating the time zone");

                log.Error("Exception Details", excep);
            }

            return resultantWithDefault;
        }

        private void NotifyServiceProperties()
        {
            // Both properties read the live service state, so raising their change is enough to
            // refresh the bindings.
            RaisePropertyChanged("ServiceStatus");
            RaisePropertyChanged("IsServiceStarted");
        }

        /// <summary> Obtains the local machine printer list </summary>
        /// <returns> The printer list </returns>
        private List<String> GetInstalledPrinters()
        {
            var processedPrinterList = new List<String>();

            try
            {
                log.Debug("Getting Printer list");

                // Builds a new list on every call, so callers can insert "None" without affecting
                // other accounts; on error it returns whatever was collected so far, possibly
                // nothing.
                if (PrinterSettings.InstalledPrinters.Count > 0)
                {
                    foreach (String printer in PrinterSettings.InstalledPrinters)
                    {
                        processedPrinterList.Add(printer);
                    }
                }

                log.InfoFormat("{0} - Printer information found", processedPrinterList.Count);
            }
            catch (Exception excep)
            {
                log.Error("Error while populating the printer list");

                log.Error("Exception Details", excep);
            }

            return processedPrinterList;
        }

        #endregion
    }
}

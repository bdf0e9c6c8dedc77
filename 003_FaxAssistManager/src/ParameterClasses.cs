namespace FaxAssistManager
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using FaxAssistManager.Helpers;

    /// <summary>
    /// Class containing mailbox account information.
    /// </summary>
    public class AccountInfo : BindableBase
    {
        #region Member Variables

        /// <summary>
        /// Fax account username.
        /// </summary>
        private string faxAccountName = string.Empty;

        /// <summary>
        /// Username for mail account.
        /// </summary>
        private string username = string.Empty;

        /// <summary>
        /// Password for mail account.
        /// </summary>
        private string password = string.Empty;

        /// <summary>
        /// Server address for mail account.
        /// </summary>
        private string serverAddress = string.Empty;

        /// <summary>
        /// Port for mail account.
        /// </summary>
        private string imapPort = string.Empty;

        /// <summary>
        /// Ssl enabled for mail account.
        /// </summary>
        private bool useSSL;

        /// <summary>
        /// Collection of mailbox types.
        /// </summary>
        private List<string> mailboxType;

        /// <summary>
        /// Selected mailbox type from the combobox.
        /// </summary>
        private string selectedMailboxType = string.Empty;

        /// <summary>
        /// Determines if the mail account is active or not.
        /// </summary>
        private bool isMailboxChecked = true;

        /// <summary>
        /// Collection of detailed printer name.
        /// </summary>
        private List<string> printerNameList;

        /// <summary>
        /// Member variable containing name of selected printer.
        /// </summary>
        private string selectedPrinterName = string.Empty;

        /// <summary>
        /// Member variable containing index of selected printer.
        /// </summary>
        private int selectedPrinterIndex = -1;

        /// <summary>
        /// Represents the folder where the attachments will be saved.
        /// </summary>
        private string storageLocation = string.Empty;

        /// <summary>
        /// Represents whether to store metadata file into file system or not.
        /// </summary>
        private bool shouldStoreMetadataFile;

        /// <summary>
        /// OAuth access token for imap.
        /// </summary>
        DateTimeOffset accessTokenExpiresAt;
        string accessToken;

        /// <summary>
        /// imap oauth token expiry in seconds
        /// </summary>
        int accessTokenExpiresIn;

        /// <summary>
        /// refresh token for imap oauth
        /// </summary>
        string refreshToken;

        /// <summary>
        /// determines whether token is updated or not
        /// </summary>
        private bool isTokenUpdated;
        #endregion Member Variables

        #region Constructors

        /// <summary>
        /// Base constructor.
        /// </summary>
        public AccountInfo()
        {
            // Both lists start empty and are never null, so PopulateMailboxType can call Clear on
            // them directly.
            this.MailboxType = new List<string>();
            this.PrinterNameList = new List<string>();
        }

        #endregion Constructors

        #region Events

        /// <summary>
        /// Represents the event handler.
        /// </summary>
        public event ValueChangedEventHandler ValueChanged;

        /// <summary>
        /// Raises the <see cref="ValueChanged" /> event.
        /// </summary>
        /// <param name="propName">A string specifying which property changed</param>
        private void RaiseValueChangedEvent(string propName)
        {
            if (this.ValueChanged != null)
            {
                this.ValueChanged(this, new ValueChangedEventArgs() { PropertyName = propName });
            }
        }
        #endregion Events

        #region Properties

        /// <summary>
        /// Represents the fax account username.
        /// </summary>
        public string FaxAccountName
        {
            get
            {
                return this.faxAccountName;
            }

            set
            {
                this.SetProperty(ref this.faxAccountName, value);
                this.RaiseValueChangedEvent("FaxAccountName");
            }
        }

        /// <summary>
        /// Represents the mail account username..
        /// </summary>
        public string Username
        {
            get
            {
                return this.username;
            }

            set
            {
                this.SetProperty(ref this.username, value);
                this.RaiseValueChangedEvent("Username");
            }
        }

        /// <summary>
        /// Represents the mail account password.
        /// </summary>
        public string Password
        {
            get
            {
                return this.password;
            }

            set
            {
                this.SetProperty(ref this.password, value);
                this.RaiseValueChangedEvent("Password");
            }
        }

        /// <summary>
        /// Represents the mail server IP address or DNS.
        /// </summary>
        public string ServerAddress
        {
            get
            {
                return this.serverAddress;
            }

            set
            {
                this.SetProperty(ref this.serverAddress, value);
                this.RaiseValueChangedEvent("ServerAddress");
            }
        }

        /// <summary>
        /// Represents the IMAP port used by the mail account.
        /// </summary>
        public string ImapPort
        {
            get
            {
                return this.imapPort;
            }

            set
            {
                this.SetProperty(ref this.imapPort, value);
                this.RaiseValueChangedEvent("ImapPort");
            }
        }

        /// <summary>
        /// Represents the collection of mail types.
        /// </summary>
        public List<string> MailboxType
        {
            get
            {
                return this.mailboxType;
            }

            set
            {
                this.SetProperty(ref this.mailboxType, value);
            }
        }

        /// <summary>
        /// Represents the mail type selected currently for the account.
        /// </summary>
        public string SelectedMailboxType
        {
            get
            {
                return this.selectedMailboxType;
            }

            set
            {
                this.SetProperty(ref this.selectedMailboxType, value);
                this.RaiseValueChangedEvent("SelectedMailboxType");
            }
        }

        /// <summary>
        /// Represents the type of the mail.
        /// </summary>
        public MailboxType TypeOfMailboxSelected
        {
            get
            {
                // Matching ignores case. Any text not matched, including null from
                // PopulateMailboxType with Unknown, maps to Unknown.
                if (string.Equals(this.selectedMailboxType, FaxAssistManager.Common.MailboxTypeNameImap, StringComparison.InvariantCultureIgnoreCase))
                {
                    return FaxAssistManager.MailboxType.Imap;
                }
                else if (string.Equals(this.selectedMailboxType, AuthenticationService.ConfigSettings.ImapSettings.ImapOAuthDisplayName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return FaxAssistManager.MailboxType.ImapOAuth;
                }
                else if (string.Equals(this.selectedMailboxType, FaxAssistManager.Common.MailboxTypeNameIWS, StringComparison.InvariantCultureIgnoreCase))
                {
                    return FaxAssistManager.MailboxType.InboundWebService;
                }
                else
                {
                    return FaxAssistManager.MailboxType.Unknown;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the mail account uses SSL.
        /// </summary>
        public bool UseSSL
        {
            get
            {
                return this.useSSL;
            }

            set
            {
                this.SetProperty(ref this.useSSL, value);
                // Each change resets the port to the standard IMAP port (993 for SSL, 143
                // otherwise) and overwrites a custom port. Set UseSSL before ImapPort when loading
                // saved settings.
                if (value)
                {
                    this.ImapPort = "993";
                }
                else
                {
                    this.ImapPort = "143";
                }

                // Listeners receive an ImapPort event and then a UseSSL event, in that order.
                this.RaiseValueChangedEvent("UseSSL");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether mailbox is checked or not
        /// </summary>
        public bool IsMailboxChecked
        {
            get
            {
                return this.isMailboxChecked;
            }

            set
            {
                this.SetProperty(ref this.isMailboxChecked, value);
                this.RaiseValueChangedEvent("IsMailboxChecked");
            }
        }
        /// <summary>
        /// Represents the collection of printers.
        /// </summary>
        public List<string> PrinterNameList
        {
            get
            {
                return this.printerNameList;
            }

            set
            {
                this.SetProperty(ref this.printerNameList, value);
            }
        }

        /// <summary>
        /// Represents the printer selected to print faxes.
        /// </summary>
        public string SelectedPrinterName
        {
            get
            {
                return this.selectedPrinterName;
            }

            set
            {
                this.SetProperty(ref this.selectedPrinterName, value);
                this.RaiseValueChangedEvent("SelectedPrinterName");
            }
        }

        /// <summary>
        /// Represents the selected printer index.
        /// </summary>
        public int SelectedPrinterIndex
        {
            get
            {
                return this.selectedPrinterIndex;
            }

            set
            {
                this.SetProperty(ref this.selectedPrinterIndex, value);
                this.RaiseValueChangedEvent("SelectedPrinterIndex");
            }
        }

        /// <summary>
        /// Represents the folder where the attachments will be saved.
        /// </summary>
        public string StorageLocation
        {
            get
            {
                return this.storageLocation;
            }

            set
            {
                this.SetProperty(ref this.storageLocation, value);
                this.RaiseValueChangedEvent("StorageLocation");
            }
        }

        /// <summary>
        /// Represents whether to store metadata file into file system or not.
        /// </summary>
        public bool ShouldStoreMetadataFile
        {
            get
            {
                return this.shouldStoreMetadataFile;
            }

            set
            {
                this.SetProperty(ref this.shouldStoreMetadataFile, value);
                this.RaiseValueChangedEvent("ShouldStoreMetadataFile");
            }
        }

        /// <summary>
        /// Represents AccessToken
        /// </summary>
        public string AccessToken
        {
            get
            {
                return this.accessToken;
            }

            set
            {
                this.SetProperty(ref this.accessToken, value);
            }
        }

        /// <summary>
        /// Represents AccessTokenExpiresAt
        /// </summary>
        public DateTimeOffset AccessTokenExpiresAt
        {
            get
            {
                return this.accessTokenExpiresAt;
            }

            set
            {
                this.SetProperty(ref this.accessTokenExpiresAt, value);
            }
        }

        /// <summary>
        /// Represents AccessTokenExpiresIn
        /// </summary>
        public int AccessTokenExpiresIn
        {
            get
            {
                return this.accessTokenExpiresIn;
            }

            set
            {
                this.SetProperty(ref this.accessTokenExpiresIn, value);
            }
        }

        /// <summary>
        /// Represents RefreshToken
        /// </summary>
        public string RefreshToken
        {
            get
            {
                return this.refreshToken;
            }

            set
            {
                // Only this setter skips SetProperty, so changing the refresh token does not
                // notify bindings.
                this.refreshToken = value;
            }
        }

        /// <summary>
        /// Represents IsTokenUpdated
        /// </summary>
        public bool IsTokenUpdated  
        {
            get
            {
                return this.isTokenUpdated;
            }

            set
            {
                this.SetProperty(ref this.isTokenUpdated, value);
            }
        }
        #endregion Properties

        #region Utility

        /// <summary>
        /// Initializes the Mailbox Type and the Selected Item of the given mail account.
        /// </summary>
        /// <param name="mailboxTypeValue">Specifies the mailbox enum value.</param>
        /// <returns>Text value of the mail type.</returns>
        internal MailboxType SetSelectedMailboxType(string mailboxTypeValue)
        {
            MailboxType type = FaxAssistManager.MailboxType.Imap;

            if (!string.IsNullOrEmpty(mailboxTypeValue))
            {
                // The stored value "inboundws" is matched ignoring case. Null, empty or any
                // unrecognised value falls back to plain IMAP.
                if (mailboxTypeValue.Equals("inboundws", StringComparison.InvariantCultureIgnoreCase))
                {
                    type = FaxAssistManager.MailboxType.InboundWebService;
                    this.SelectedMailboxType = Common.MailboxTypeNameIWS;
                }
                else if (mailboxTypeValue.Equals(AuthenticationService.ConfigSettings.ImapSettings.ImapOAuthDisplayName, StringComparison.InvariantCultureIgnoreCase))
                {
                    type = FaxAssistManager.MailboxType.ImapOAuth;
                    this.SelectedMailboxType = AuthenticationService.ConfigSettings.ImapSettings.ImapOAuthDisplayName;                    
                }
                else
                {
                    type = FaxAssistManager.MailboxType.Imap;
                    this.SelectedMailboxType = Common.MailboxTypeNameImap;
                }               
            }
            else
            {
                type = FaxAssistManager.MailboxType.Imap;
                this.SelectedMailboxType = Common.MailboxTypeNameImap;  
            }

            return type;
        }

        /// <summary>
        /// Populates Mailbox Types.
        /// </summary>
        /// <param name="defaultMailboxType">Mailbox type selected by default</param>
        internal void PopulateMailboxType(MailboxType defaultMailboxType = FaxAssistManager.MailboxType.InboundWebService)
        {
            // The list order here fixes the dropdown order. The list is changed in place, so a
            // bound control that is not notified of the change will not refresh.
            this.MailboxType.Clear();
            this.MailboxType.Add(FaxAssistManager.Common.MailboxTypeNameImap);
            this.MailboxType.Add(AuthenticationService.ConfigSettings.ImapSettings.ImapOAuthDisplayName);
            this.MailboxType.Add(FaxAssistManager.Common.MailboxTypeNameIWS);
            
            switch(defaultMailboxType)
            {
                case FaxAssistManager.MailboxType.Unknown:
                    // Unknown clears the selection to null rather than an empty string.
                    this.SelectedMailboxType = null;
                    break;
                case FaxAssistManager.MailboxType.Imap:
                    this.SelectedMailboxType = FaxAssistManager.Common.MailboxTypeNameImap;
                    break;
                case FaxAssistManager.MailboxType.InboundWebService:
                    this.SelectedMailboxType = FaxAssistManager.Common.MailboxTypeNameIWS;
                    break;
                case FaxAssistManager.MailboxType.ImapOAuth:
                    this.SelectedMailboxType = AuthenticationService.ConfigSettings.ImapSettings.ImapOAuthDisplayName;
                    break;
                default:
                    break;
            }
        }


        #endregion Utility
    }

    /// <summary>
    /// Class containing Fax Account details
    /// </summary>
    public class FaxAccount : BindableBase
    {
        private AccountInfo accountInfo;

        private Options options;

        /// <summary>
        /// Determines if the authentication of account has failed or passed.
        /// </summary>
        private bool accountValidationFailed;

        /// <summary>
        /// Determines if all the settings of the account have synced with Service or not.
        /// </summary>
        private bool isSynced;

        /// <summary>
        /// Gets or sets the dataset index for this data set
        /// </summary>
        public int DataSetIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the event handler.
        /// </summary>
        public event ValueChangedEventHandler ValueChanged;

        /// <summary>
        /// Initializes an instance of the FaxAccount class with specified objects.
        /// </summary>
        /// <param name="_accountInfo">Represents the mailbox account information.</param>
        /// <param name="_options">Represents the mailbox options.</param>
        public FaxAccount(AccountInfo _accountInfo, Options _options)
        {
            this.accountInfo = _accountInfo;

            this.options = _options;

            // Removing the handlers before adding them keeps the same two objects from being
            // subscribed twice.
            this.accountInfo.ValueChanged -= this.OnValueChanged;
            this.options.ValueChanged -= this.OnValueChanged;

            this.accountInfo.ValueChanged += this.OnValueChanged;
            this.options.ValueChanged += this.OnValueChanged;

            // -1 marks an account with no dataset row yet.
            this.DataSetIndex = -1;
        }

        /// <param name="sender">Represents sender</param>
        /// <param name="eventArgs">Represents EventArgs</param>
        private void OnValueChanged(object sender, ValueChangedEventArgs eventArgs)
        {
            if (this.ValueChanged != null)
            {
                // The original sender, the AccountInfo or the Options, is passed through, so
                // handlers can tell which part changed.
                this.ValueChanged(sender, eventArgs);
            }
        }

        /// <summary>
        /// Represents the mail account information.
        /// </summary>
        public AccountInfo AccountInfo
        {
            get
            {
                return this.accountInfo;
            }
        }

        /// <summary>
        /// Represents the options corresponding to the mail account.
        /// </summary>
        public Options Options
        {
            get
            {
                return this.options;
            }
        }

        /// <summary>
        /// Determines if the authentication of account has failed or passed.
        /// </summary>
        public bool AccountValidationFailed
        {
            get
            {
                return this.accountValidationFailed;
            }

            set
            {
                this.SetProperty(ref this.accountValidationFailed, value);
            }
        }

        /// <summary>
        /// Determines if all the settings of the account have synced with Service or not.
        /// </summary>
        public bool IsSynced
        {
            get
            {
                return this.isSynced;
            }

            set
            {
                this.SetProperty(ref this.isSynced, value);
            }
        }
    }
}

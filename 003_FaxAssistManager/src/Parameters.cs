namespace FaxAssistManager
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using FaxAssistManager.Helpers;

    #region EventArgs

    /// <summary>
    /// Format of data of an event fired when the value of a parameter changes.
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the name of the property that changed.
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>
        /// Initializes an instance of a ValueChangedEventArgs.
        /// </summary>
        public ValueChangedEventArgs() 
        {
        }
    }

    /// <summary>
    /// Handles the event fired when the value of a parameter changes.
    /// </summary>
    public delegate void ValueChangedEventHandler(object sender, ValueChangedEventArgs eventArgs);

    #endregion EventArgs

    /// <summary>
    /// Represents the options for a mail account.
    /// </summary>
    public class Options : BindableBase
    {
        /// <summary>
        /// Mailbox where the mails will be archived.
        /// </summary>
        private string archiveMailbox = "archived";

        /// <summary>
        /// Mailbox where the mails with errors will be stored.
        /// </summary>
        private string failedMailbox = "failed";

        /// <summary>
        /// Number of days to purge.
        /// </summary>
        private int purgeDays = 7;

        /// <summary>
        /// Maximum size of mail to be downloaded.
        /// </summary>
        private int maxMessages = 20;

        /// <summary>
        /// Authentication type selected.
        /// </summary>
        private string selectedAuthType = string.Empty;

        /// <summary>
        /// Domain name needed for IIS authentication type.
        /// </summary>
        private string domain = string.Empty;

        /// <summary>
        /// Collection of authentication types.
        /// </summary>
        private ObservableCollection<string> authType;

        /// <summary>
        /// Collection of names of all time zones.
        /// </summary>
        private Dictionary<string, string> timeZone;

        /// <summary>
        /// Selected time zone.
        /// </summary>
        private KeyValuePair<string, string> selectedTimeZone;

        /// <summary>
        /// Output file format.
        /// </summary>
        private string fileFormat = string.Empty;

        /// <summary>
        /// Output file header.
        /// </summary>
        private string headerFormat = string.Empty;

        /// <summary>
        /// Output file footer.
        /// </summary>
        private string footerFormat = string.Empty;

        /// <summary>
        /// Initializes an instance of the Options class.
        /// </summary>
        public Options()
        {
            this.TimeZone = new Dictionary<string, string>();
            this.AuthType = new ObservableCollection<string>();
        }

        /// <summary>
        /// Represents the event handler.
        /// </summary>
        public event ValueChangedEventHandler ValueChanged;

        /// <summary>
        /// Raises the <see cref="ValueChanged" /> event.
        /// </summary>
        /// <param name="propName">String value of the property that has been changed.</param>
        private void RaiseValueChangedEvent(string propName)
        {
            if (this.ValueChanged != null)
            {
                this.ValueChanged(this, new ValueChangedEventArgs() { PropertyName = propName });
            }
        }

        /// <summary>
        /// Gets or sets the name of the mailbox where the mails will be archived.
        /// </summary>
        public string ArchiveMailbox
        {
            get
            {
                return this.archiveMailbox;
            }

            set
            {
                this.SetProperty(ref this.archiveMailbox, value);
                this.RaiseValueChangedEvent("ArchiveMailbox");
            }
        }

        /// <summary>
        /// Gets or sets the name of the mailbox where the mails that contain errors will be stored.
        /// </summary>
        public string FailedMailbox
        {
            get
            {
                return this.failedMailbox;
            }

            set
            {
                this.SetProperty(ref this.failedMailbox, value);
                this.RaiseValueChangedEvent("FailedMailbox");
            }
        }

        /// <summary>
        /// Gets or sets the number of days to purge.
        /// </summary>
        public int PurgeDays
        {
            get
            {
                return this.purgeDays;
            }

            set
            {
                this.SetProperty(ref this.purgeDays, value);
                this.RaiseValueChangedEvent("PurgeDays");
            }
        }

        /// <summary>
        /// Gets or sets the maximum size of mail to be downloaded.
        /// </summary>
        public int MaxMessages
        {
            get
            {
                return this.maxMessages;
            }

            set
            {
                this.SetProperty(ref this.maxMessages, value);
                this.RaiseValueChangedEvent("MaxMessages");
            }
        }

        /// <summary>
        /// Gets or sets the collection of authentication types.
        /// </summary>
        public ObservableCollection<string> AuthType
        {
            get
            {
                return this.authType;
            }

            set
            {
                this.SetProperty(ref this.authType, value);
            }
        }

        /// <summary>
        /// Gets or sets the the authentication being used.
        /// </summary>
        public string SelectedAuthType
        {
            get
            {
                return this.selectedAuthType;
            }

            set
            {
                this.SetProperty(ref this.selectedAuthType, value);
                this.RaiseValueChangedEvent("SelectedAuthType");
            }
        }

        /// <summary>
        /// Gets or sets the domain, for specific authentication types such as IIS.
        /// </summary>
        public string Domain
        {
            get
            {
                return this.domain;
            }

            set
            {
                this.SetProperty(ref this.domain, value);
                this.RaiseValueChangedEvent("Domain");
            }
        }

        /// <summary>
        /// Gets or sets the collection of time zones.
        /// </summary>
        public Dictionary<string, string> TimeZone
        {
            get
            {
                return this.timeZone;
            }

            set
            {
                this.SetProperty(ref this.timeZone, value);
            }
        }

        /// <summary>
        /// Gets or sets the time being utilized.
        /// </summary>
        public KeyValuePair<string, string> SelectedTimeZone
        {
            get
            {
                return this.selectedTimeZone;
            }

            set
            {
                this.SetProperty(ref this.selectedTimeZone, value);
                this.RaiseValueChangedEvent("SelectedTimeZone");
            }
        }

        /// <summary>
        /// Gets or sets the original format in which the output files will be saved.
        /// </summary>
        public string FileFormat
        {
            get
            {
                return this.fileFormat;
            }

            set
            {
                this.SetProperty(ref this.fileFormat, value);
                this.RaiseValueChangedEvent("FileFormat");
            }
        }

        /// <summary>
        /// Gets or sets the original header alignment in which the output files will be saved.
        /// </summary>
        public string HeaderFormat
        {
            get
            {
                return this.headerFormat;
            }

            set
            {
                this.SetProperty(ref this.headerFormat, value);
                this.RaiseValueChangedEvent("HeaderFormat");
            }
        }

        /// <summary>
        /// Gets or sets the original footer alignment in which the output files will be saved.
        /// </summary>
        public string FooterFormat
        {
            get
            {
                return this.footerFormat;
            }

            set
            {
                this.SetProperty(ref this.footerFormat, value);
                this.RaiseValueChangedEvent("FooterFormat");
            }
        }

        /// <summary>
        /// Populates authentication type.
        /// </summary>
        /// <param name="mailboxType">Current mailbox type</param>
        internal void PopulateAuthType(MailboxType mailboxType)
        {
            // Clearing also drops the current selection, which the line below then replaces.
            this.AuthType.Clear();
            if (mailboxType == MailboxType.Imap)
            {
                // Plain IMAP offers several schemes, OAuth IMAP offers only XOAUTH2, and every
                // other type gets DEFAULT.
                this.AuthType.Add("DEFAULT");
                this.AuthType.Add("LOGIN");
                this.AuthType.Add("PLAIN");
                this.AuthType.Add("NTLM");
                this.AuthType.Add("CRAM-MD5");
            }
            else if (mailboxType == MailboxType.ImapOAuth)
            {
                this.AuthType.Add("XOAUTH2");
            }
            else
            {
                this.AuthType.Add("DEFAULT");
            }
            // Each branch adds at least one entry, so index 0 always exists. The first entry
            // becomes the default selection.
            this.SelectedAuthType = AuthType[0];
        }
    }
}

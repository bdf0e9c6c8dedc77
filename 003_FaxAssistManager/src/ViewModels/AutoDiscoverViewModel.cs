/*
 * Probes an IMAP server for a working port, SSL flag and authentication method, and writes every
 * step as text for a window to show. Loading the window runs ExecuteOnLoadedCommand, which
 * restores saved bounds, switches to a wait cursor and runs StartAutoDiscover on a
 * BackgroundWorker. StartAutoDiscover tries port 993 with SSL and then 143 without it through
 * CheckPort. It then tries NTLM, CRAM-MD5, PLAIN and LOGIN in turn through CheckAuthMethod until
 * one logs in, selects the inbox and lists folders. The port, useSSL and authMethod fields carry
 * the values under test between these methods, and closing the window saves its bounds and state
 * to ConfigSettings.
 */
using Chilkat;
using FaxAssistManager.AppSettings;
using FaxAssistManager.Helpers;
using log4net;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Messages = FaxAssistManager.Helpers.Messages;
using Telerik.Windows.Controls;
using ChilkatUnlocker = FaxAssist.FaxMailRetriever;
using Cryptography = FaxAssist.Cryptography;

namespace FaxAssistManager.ViewModels
{
    /// <summary>
    /// The public Port, UseSSL, AuthMethod, Domain and AutoDiscoveredSettings setters write their
    /// fields directly and raise no change notification, unlike Title, ProcessText and
    /// TextBoxCursor.
    /// </summary>
    public class AutoDiscoverViewModel : BindableBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AutoDiscoverViewModel));
        /// <summary>
        /// sr ends one line of ProcessText output, and sr2 ends a line and leaves a blank line
        /// after it.
        /// </summary>
        string sr = Environment.NewLine;
        string sr2 = Environment.NewLine + Environment.NewLine;

        /// <summary>
        /// Only the closing action is wired here, so on an instance built this way OnLoadedCommand,
        /// CloseCommand and the account fields stay null.
        /// </summary>
        public AutoDiscoverViewModel()
        {
            this.WindowClosingAction = OnWindowClosing;
        }

        #region Constructor

        /// <summary>
        /// Copies the account's connection values into fields, and the commands are created once
        /// here and returned by the read-only command properties.
        /// </summary>
        public AutoDiscoverViewModel(FaxAccount account)
        {
            this.username = account.AccountInfo.Username;
            // The password is kept only in the form returned by Cryptography.Encrypt, and
            // CheckAuthMethod passes it through Cryptography.Decrypt just before Login.
            this.password = Cryptography.Encrypt(account.AccountInfo.Password, "<password-encryption-key>");
            this.server = account.AccountInfo.ServerAddress;
            // The domain is not probed and is passed unchanged to imap.Domain in every
            // authentication test.
            this.domain = account.Options.Domain;

            this.Title = "Auto Discover";
            this.onLoadedCommand = new DelegateCommand(this.ExecuteOnLoadedCommand);
            this.closeCommand = new DelegateCommand(this.ExecuteCloseCommand);
            this.WindowClosingAction = OnWindowClosing;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Represent the ViewModel title
        /// </summary>
        private string title;

        public string Title
        {
            get { return this.title; }
            set { this.SetProperty(ref title, value); }
        }

        private string processText;

        /// <summary>
        /// This is the whole log the user sees; each step appends with +=, so every append raises a
        /// change notification, and most appends come from the worker thread.
        /// </summary>
        public string ProcessText
        {
            get { return this.processText; }
            set { this.SetProperty(ref processText, value); }
        }


        private DelegateCommand onLoadedCommand;
        private DelegateCommand closeCommand;
        private string username;
        private string password;
        private string server;
        /// <summary>
        /// port, useSSL and authMethod are overwritten by StartAutoDiscover before each probe, and
        /// after a successful login WriteSettingsToUse sets them to the values the winning
        /// connection used.
        /// </summary>
        private int port;
        private bool useSSL;
        private string authMethod;
        private string domain;
        /// <summary>
        /// Only WriteSettingsToUse sets this to true, so it stays false when every probe fails.
        /// </summary>
        private bool autoDiscoveredSettings;
        private Cursor textBoxCursor;

        public Cursor TextBoxCursor
        {
            get { return this.textBoxCursor; }
            set { this.SetProperty(ref textBoxCursor, value); }
        }

       
        public int Port
        {
            get { return this.port; }
            set { port = value; }
        }
        public bool UseSSL
        {
            get { return this.useSSL; }
            set { useSSL = value; }
        }
        public string AuthMethod
        {
            get { return this.authMethod; }
            set { authMethod = value; }
        }
        public string Domain
        {
            get { return this.domain; }
            set { domain = value; }
        }
        public bool AutoDiscoveredSettings
        {
            get { return this.autoDiscoveredSettings; }
            set { autoDiscoveredSettings = value; }
        }

        /// <summary>
        /// Gets or sets the close window action.
        /// </summary>
        /// <value>
        /// The action to close.
        /// </value>
        public Action CloseWindow { get; set; }

        /// <summary>
        /// The view calls this with the window's bounds and state when it closes, and both
        /// constructors bind it to OnWindowClosing.
        /// </summary>
        public Action<Rect, WindowState> WindowClosingAction { get; set; }

        /// <summary>
        /// The view supplies this to apply saved bounds and state strings, and when it is null
        /// UpdateWindowBounds does nothing.
        /// </summary>
        public Action<string, string> RestoreBoundsAction { get; set; }


        public DelegateCommand OnLoadedCommand
        {
            get
            {
                return this.onLoadedCommand;
            }
        }
        public DelegateCommand CloseCommand
        {
            get
            {
                return this.closeCommand;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Close command handle method, invoke CloseWindow.
        /// </summary>
        /// <param name="obj"></param>
        private void ExecuteCloseCommand(object obj)
        {
            try
            {
                log.Debug("Attempting to close the window");
                // If the view never assigned CloseWindow, the call throws and the catch logs the
                // error and shows a message instead of letting it propagate.
                this.CloseWindow();
            }
            catch (Exception ex)
            {
                log.Error($"Error while closing the window");
                log.Error("Exception Details", ex);
                Messages.ShowErrorMessage("Error while closing the AutoDiscover window", false);
            }
        }

        private void ExecuteOnLoadedCommand(object obj)
        {
            try
            {
                // The bounds are restored before the worker starts, so the window is placed while
                // the probe runs.
                this.UpdateWindowBounds();

                log.InfoFormat($"Auto discover process has been started");
                BackgroundWorker autoDiscoverWorker = new BackgroundWorker();
                // The WinForms cursor and the bound TextBoxCursor are both set to wait here, and
                // the completion handler resets both.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                this.TextBoxCursor = Cursors.Wait;
                autoDiscoverWorker.DoWork += (s, e) =>
                {
                    // StartAutoDiscover catches every exception into ProcessText, so the
                    // completion handler runs on success and on failure alike.
                    this.StartAutoDiscover();
                };
                autoDiscoverWorker.RunWorkerCompleted += (s, e) =>
                {
                    log.InfoFormat($"Auto discover process completed");
                    this.TextBoxCursor = null;
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                };
                // This returns at once, so the surrounding catch covers only the setup and not
                // failures inside the worker.
                autoDiscoverWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                log.Error("Error while processing the auto discover");
                log.Error("Exception Details", ex);
                Messages.ShowErrorMessage("Error while processing the auto discover", false);
            }
        }

        /// <summary>
        /// The outcome is decided in stages: if 993 with SSL connects, 143 is never tried; if 993
        /// fails and 143 connects, port 143 with no SSL is used for all four authentication tests.
        /// </summary>
        public void StartAutoDiscover()
        {
            try
            {

                this.port = 993;
                this.useSSL = true;

                this.ProcessText += $"Auto Discovering server mailbox settings" + sr;
                this.ProcessText += $"IMAP Server: {server}" + sr;
                this.ProcessText += $"IMAP Username: {username}" + sr;
                this.ProcessText += $"IMAP Password: {password}" + sr;
                this.ProcessText += $"Domain: {domain}" + sr;
                this.ProcessText += sr;

                this.ProcessText += $"Attempting to detect server port and SSL settings" + sr2;
                log.Debug("Attempting to detect server port and SSL settings");
                // The second CheckPort call, with 143 and no SSL, runs only when the first fails,
                // and if both fail no authentication test is tried.
                if (CheckPort() == false)
                {
                    log.Debug("Setting port to default port = 143");
                    this.port = 143;
                    this.useSSL = false;
                    if (CheckPort() == false)
                    {
                        this.ProcessText += $"Unable to connect to IMAP server. Please verify the server name provided is valid" + sr;
                        log.Debug("Unable to connect to IMAP server. Please verify the server name provided is valid");
                        return;
                    }
                }

                this.ProcessText += $"Server Port: {port} and SSL Settings: {useSSL} will be used for authentication tests" + sr2;
                this.ProcessText += $"Running authentication method tests" + sr2;


                // The methods are tried in this fixed order, and the first CheckAuthMethod that
                // returns true ends the search with its settings already stored; for example, if
                // NTLM fails and CRAM-MD5 succeeds, PLAIN and LOGIN are never tried.
                authMethod = "NTLM";
                if (CheckAuthMethod())  return;

                authMethod = "CRAM-MD5";
                if (CheckAuthMethod()) return;

                authMethod = "PLAIN";
                if (CheckAuthMethod()) return;

                authMethod = "LOGIN";
                if (CheckAuthMethod()) return;

                // This is reached only when all four methods return false, which leaves
                // autoDiscoveredSettings false and authMethod set to LOGIN.
                this.ProcessText += Environment.NewLine + $"Unable to detect authentication information automatically" + sr;
            }
            catch (Exception ex)
            {
                // Only the exception message is appended, with no line break, and nothing is
                // logged.
                this.ProcessText += ex.Message;
            }
        }

        /// <summary>
        /// Opens a fresh connection with the current port and useSSL fields and reports whether it
        /// succeeded, without logging in; the using block disposes the Imap object on both paths.
        /// </summary>
        private bool CheckPort()
        {
            using (Imap imap = new Imap())
            {
                // Each new Imap instance is passed to ChilkatUnlocker.SetCkxImap before any other
                // setting is applied.
                ChilkatUnlocker.SetCkxImap(imap);

                imap.KeepSessionLog = true;

                // Set a connect timeout (seconds)
                imap.ConnectTimeout = 5;

                imap.Port = this.port;
                imap.Ssl = this.useSSL;
                this.ProcessText += $"Attempting to connect to server: {this.server} on port {this.port} and SSL Setting: {this.useSSL}";

                this.ProcessText += Environment.NewLine;

                // Connect to the IMAP server.
                if (imap.Connect(this.server))
                {
                    this.ProcessText += $"Connected to server: {this.server} on port {this.port} using SSL Setting: {this.useSSL}" + sr2;
                    return true;
                }
                else
                {
                    // LastErrorText is appended before the summary line, so the library's failure
                    // detail appears first.
                    this.ProcessText += imap.LastErrorText + Environment.NewLine;
                    this.ProcessText += $"Error connecting to server: {this.server} on port {this.port} and SSL Setting: {this.useSSL}" + sr2;
                    return false;
                }

            }
        }

        /// <summary>
        /// Returns true only when connecting, logging in, selecting Inbox and listing at least one
        /// folder all succeed, and it stops with false at the first step that fails; each call uses
        /// its own Imap object with the current fields.
        /// </summary>
        private bool CheckAuthMethod()
        {
            using (Imap imap = new Imap())
            {
                ChilkatUnlocker.SetCkxImap(imap);

                imap.KeepSessionLog = true;

                // Set a connect timeout (seconds)
                imap.ConnectTimeout = 5;

                imap.Domain = this.domain;
                imap.Port = this.port;
                imap.Ssl = this.useSSL;
                imap.AuthMethod = this.authMethod;
                // Connect to the IMAP server.
                if (imap.Connect(this.server))
                {
                    // Unlike CheckPort, a successful connect here does not return; it continues on
                    // to the login.
                    this.ProcessText += $"Connected to server: {this.server} on port {this.port} using SSL Setting: {this.useSSL}" + sr;
                }
                else
                {
                    this.ProcessText += imap.LastErrorText + sr;
                    this.ProcessText += $"Error connecting to server: {this.server} on port {this.port} and SSL Setting: {this.useSSL}" + sr2;
                    return false;
                }
                this.ProcessText += $"Attempting to login using AuthMethod: {this.authMethod}" + sr;

                // Login to the IMAP server.
                if (imap.Login(this.username, Cryptography.Decrypt(this.password, GlobalDefaultValues.BBCodeKey)))
                {
                    // KeepSessionLog makes SessionLog hold the protocol exchange, which is copied
                    // into the output here and again after the folder listing.
                    this.ProcessText += imap.SessionLog + sr;
                    this.ProcessText += $"Login Successful using {authMethod}" + sr;
                    this.ProcessText += $"Selecting INBOX" + System.Environment.NewLine;

                    // Select the INBOX mailbox:
                    if (imap.SelectMailbox("Inbox") == false)
                    {
                        this.ProcessText += $"Session Log: {imap.SessionLog}" + sr;
                        this.ProcessText += $"Last Error: {imap.LastErrorText}" + sr2;
                        this.ProcessText += $"Error selecting inbox" + sr;
                        return false;
                    }
                    else
                    {
                        this.ProcessText += $"INBOX Selected" + sr;
                    }

                    // Get a listing of all folders.
                    this.ProcessText += $"Getting list of folders" + System.Environment.NewLine;
                    // The call uses an empty reference and the * pattern, and a null result counts
                    // as a failure in the same way as a zero count.
                    if ((imap.ListMailboxes("", "*")?.Count ?? 0) == 0)
                    {
                        this.ProcessText += $"No folders returned for ListMailboxes command." + sr;
                        return false;
                    }
                    this.ProcessText += $"Session Log: {imap.SessionLog}" + sr2;
                    // The settings are read back from this Imap object, so the stored values are
                    // the ones the successful session actually used.
                    WriteSettingsToUse(imap);
                    return true;
                }
                else
                {
                    // A rejected PLAIN is recognised from the session log text, while other
                    // unsupported methods are recognised from LastErrorText further down.
                    if (this.authMethod == "PLAIN" && imap.SessionLog.Contains("Unexpected response from AUTHENTICATE PLAIN command"))
                    {
                        this.ProcessText += $"Last Error Text: {imap.LastErrorText}" + sr;
                        this.ProcessText += $"AuthMethod: {this.authMethod} not implemented by this IMAP server" + sr2;
                        return false;
                    }

                    else if (imap.LastErrorText.Contains($"{this.authMethod} not implemented by this IMAP server"))
                    {
                        this.ProcessText += $"Last Error Text: {imap.LastErrorText}" + sr;
                        this.ProcessText += $"AuthMethod: {this.authMethod} not implemented by this IMAP server" + sr2;
                    }
                    else
                    {
                        // Any other login failure is treated as bad credentials, and both the
                        // error text and the session log are shown.
                        this.ProcessText += "Last Error Text: " + imap.LastErrorText + sr;
                        this.ProcessText += $"Session Log: {imap.SessionLog}" + sr2;
                        this.ProcessText += $"Error validating credentials. Please verify login information" + sr;
                    }

                    // Every login failure returns false here, so StartAutoDiscover moves on to the
                    // next method.
                    return false;
                }
            }
        }

        /// <summary>
        /// Copies the port, SSL flag and authentication method from the successful session into the
        /// fields and sets autoDiscoveredSettings, so callers can read them through the public
        /// properties afterwards.
        /// </summary>
        private void WriteSettingsToUse(Imap imap)
        {
            this.port = imap.Port;
            this.useSSL = imap.Ssl;
            this.authMethod = imap.AuthMethod;
            this.autoDiscoveredSettings = true;
            this.ProcessText += sr2;
            this.ProcessText += "Settings discovered that will be used" + sr;
            this.ProcessText += "Server Port: " + imap.Port.ToString() + sr;
            this.ProcessText += "UseSSL: " + imap.Ssl.ToString() + sr;
            this.ProcessText += "AuthMethod: " + imap.AuthMethod + sr;
        }


        /// <summary>
        /// Restore the position, height, width and state of window.
        /// </summary>
        private void UpdateWindowBounds()
        {
            if (this.RestoreBoundsAction == null)
            {
                return;
            }

            try
            {
                // Both saved strings must be present, and if either is null nothing is applied.
                if (ConfigSettings.AutoDiscoverBounds != null && ConfigSettings.AutoDiscoverState != null)
                {
                    this.RestoreBoundsAction(ConfigSettings.AutoDiscoverBounds, ConfigSettings.AutoDiscoverState);
                }

            }
            catch (Exception ex)
            {
                log.Error($"Error while restoring the bounds and state of window");
                log.Error("Exception Details", ex);
            }
        }

        /// <summary>
        /// Sets the new positon, width, height and state of window to config.xml file.
        /// </summary>
        /// <param name="bounds">Bounds of window.</param>
        /// <param name="state">State of window.</param>
        private void OnWindowClosing(Rect bounds, WindowState state)
        {
            // Rect.ToString and WindowState.ToString produce the strings that UpdateWindowBounds
            // later hands to RestoreBoundsAction.
            try
            {
                ConfigSettings.AutoDiscoverBounds = bounds.ToString();
                ConfigSettings.AutoDiscoverState = state.ToString();
            }
            catch (Exception ex)
            {
                log.Error($"Error while updating the bounds and state");
                log.Error("Exception Details", ex);
            }
        }
        #endregion
    }
}

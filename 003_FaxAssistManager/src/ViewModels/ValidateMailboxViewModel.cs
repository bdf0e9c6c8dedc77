/*
 * Checks an IMAP mailbox for a fax account and builds a readable progress report in ProcessText
 * for the dialog to show. The account constructor copies the server, login, domain, authentication
 * type, port and SSL settings into fields. When the view runs OnLoadedCommand, the saved window
 * bounds are restored and StartValidate runs on a BackgroundWorker. StartValidate steps through
 * connect, login, INBOX selection and folder listing, stops at the first step that fails, and
 * writes the login outcome back to the account's AccountValidationFailed flag. The view supplies
 * CloseWindow and RestoreBoundsAction and calls WindowClosingAction, which stores the window
 * bounds and state in ConfigSettings for the next opening.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using FaxAssistManager.Helpers;
using System.ComponentModel;
using log4net;
using System.Windows.Forms;
using FaxAssistManager.AppSettings;
using Chilkat;
using dfsc = FaxAssist.FaxMailRetriever;

namespace FaxAssistManager.ViewModels
{
    public class ValidateMailboxViewModel : BindableBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ValidateMailboxViewModel));

        private string title;
        private string processText;
        private DelegateCommand onLoadedCommand;
        private DelegateCommand closeCommand;
        private string server;
        private string username;
        private string password;
        private string domain;
        private string authType;
        private string imapPort;
        private bool useSSL;
        private System.Windows.Input.Cursor textBoxCursor;
        /// <summary>
        /// Line breaks used to lay out the report; sr2 leaves a blank line between a dumped log and
        /// the error line that follows it.
        /// </summary>
        private string sr = System.Environment.NewLine;
        private string sr2 = System.Environment.NewLine + System.Environment.NewLine;
        /// <summary>
        /// Kept for three uses: the mailbox type check, the OAuth token request, and writing the
        /// login result back to AccountValidationFailed.
        /// </summary>
        private FaxAccount faxAccount;

        public ValidateMailboxViewModel()
        {
            this.WindowClosingAction = OnWindowClosing;
        }

        /// <summary>
        /// Server, credentials and options are copied once here as field values, so later edits to
        /// these account settings are not seen by StartValidate; only the mailbox type is read from
        /// the account at validation time.
        /// </summary>
        public ValidateMailboxViewModel(FaxAccount account)
        {
            this.faxAccount = account;

            this.username = account.AccountInfo.Username;
            this.password = account.AccountInfo.Password;
            this.server = account.AccountInfo.ServerAddress;
            this.domain = account.Options.Domain;
            this.authType = account.Options.SelectedAuthType;
            this.imapPort = account.AccountInfo.ImapPort;
            this.useSSL = account.AccountInfo.UseSSL;

            this.Title = "Validate Mailbox";
            this.onLoadedCommand = new DelegateCommand(ExecuteOnLoadedCommand);
            this.closeCommand = new DelegateCommand(ExecuteCloseCommand);
            this.WindowClosingAction = OnWindowClosing;
        }

        public string Title
        {
            get { return title; }
            set { SetProperty(ref this.title, value); }
        }

        public string ProcessText
        {
            get { return processText; }
            set { SetProperty(ref this.processText, value); }
        }

        public System.Windows.Input.Cursor TextBoxCursor
        {
            get { return textBoxCursor; }
            set { SetProperty(ref this.textBoxCursor, value); }
        }

        /// <summary>
        /// Set by the view; ExecuteCloseCommand invokes it, and if it is null the resulting
        /// exception is only logged.
        /// </summary>
        public System.Action CloseWindow { get; set; }

        /// <summary>
        /// Called by the view when the window closes, with its bounds and state; both constructors
        /// point it at OnWindowClosing.
        /// </summary>
        public System.Action<Rect, WindowState> WindowClosingAction { get; set; }

        /// <summary>
        /// Set by the view to apply saved bounds and state strings; while it is null
        /// UpdateWindowBounds does nothing.
        /// </summary>
        public System.Action<String, String> RestoreBoundsAction { get; set; }

        public DelegateCommand OnLoadedCommand
        {
            get { return onLoadedCommand; }
        }

        public DelegateCommand CloseCommand
        {
            get { return closeCommand; }
        }

        private void ExecuteCloseCommand(object obj)
        {
            try
            {
                CloseWindow();
            }
            catch (Exception err)
            {
                log.Error("Error while closing the window");
                log.Error("Exception Details", err);
            }
        }

        /// <summary>
        /// Restores the bounds, shows wait cursors, then hands StartValidate to a background worker
        /// so the connection attempts do not hold up the UI thread. The catch here covers only this
        /// setup; failures inside StartValidate are caught there and written to ProcessText.
        /// </summary>
        private void ExecuteOnLoadedCommand(object obj)
        {
            try
            {
                UpdateWindowBounds();
                log.InfoFormat("Validating the mail box");
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                TextBoxCursor = System.Windows.Input.Cursors.Wait;
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += (s, e) => StartValidate();
                // Clears both cursors once the worker finishes; StartValidate catches its own
                // exceptions, so this runs after every attempt, whatever it reported.
                worker.RunWorkerCompleted += (s, e) =>
                {
                    log.InfoFormat("Validation completed");
                    TextBoxCursor = null;
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                };
                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                log.Error("Error while validating the IMAP account");
                log.Error("Exception Details", err);
                Messages.ShowErrorMessage("Error while validating the mail box", false);
            }
        }

        /// <summary>
        /// Runs on the worker thread. Each step appends a status line to ProcessText, and each
        /// failure appends the session log and last error text and returns, so the report ends at
        /// the first failed step. Exceptions from any step, including the token request and the
        /// port conversion, are caught at the end and their message appended.
        /// </summary>
        private void StartValidate()
        {
            try
            {
                // The using block disposes the connection on every return path, including the
                // connect failure that returns without calling Disconnect.
                using (Imap imap1 = new Imap())
                {
                    dfsc.SetCkxImap(imap1);

                    imap1.AuthMethod = this.authType;
                    imap1.Domain = this.domain;
                    imap1.Ssl = useSSL;
                    imap1.ConnectTimeout = 5;
                    // Session logging must be on for SessionLog to hold the exchanges that the
                    // report prints after a failure and at the end.
                    imap1.KeepSessionLog = true;

                    string accessToken;

                    // For OAuth mailboxes the token from ImapHelper takes the place of the
                    // password in Login; .Result blocks this worker thread until the token request
                    // finishes.
                    if (faxAccount.AccountInfo.TypeOfMailboxSelected == MailboxType.ImapOAuth)
                    {
                        var helper = Helpers.ImapHelper.GetInstance();
                        accessToken = helper.RetrieveAccessToken(faxAccount).Result;
                    }
                    else
                    {
                        accessToken = password;
                    }

                    // An empty port leaves the library's port setting unchanged. Text such as
                    // "993" becomes 993; text that is not a number, or a value above 32767, throws
                    // and ends the check through the outer catch.
                    if (imapPort != string.Empty)
                    {
                        imap1.Port = Convert.ToInt16(imapPort);
                    }

                    ProcessText = ProcessText + "Validating email settings" + sr + "IMAP Server: " + server + sr
                                              + "IMAP Username: " + username + sr + "Domain: " + domain + sr
                                              + "Authentication Method: " + authType + sr
                                              + "Use SSL: " + useSSL.ToString() + sr + sr
                                              + "Connecting to imap sever" + sr;

                    // A failed connect returns without touching AccountValidationFailed, so the
                    // account keeps whatever value it had before.
                    if (imap1.Connect(server) != true)
                    {
                        ProcessText = ProcessText + "Session Log: " + imap1.SessionLog + sr
                                                  + "Last Error: " + imap1.LastErrorText + sr2
                                                  + "Error connecting to server: " + server + sr;
                        return;
                    }
                    else
                    {
                        ProcessText = ProcessText + "Connection Successful" + sr + sr + "Logging into server" + sr;

                    }

                    // Only the login result is written back to the account: a failure sets the
                    // flag, and a success clears it even if INBOX selection fails afterwards.
                    if (imap1.Login(username, accessToken) != true)
                    {
                        faxAccount.AccountValidationFailed = true;
                        ProcessText = ProcessText + "Session Log: " + imap1.SessionLog + sr
                                                  + "Last Error: " + imap1.LastErrorText + sr2
                                                  + "Error logging into server: " + server + sr;

                        imap1.Disconnect();
                        return;
                    }
                    else
                    {
                        faxAccount.AccountValidationFailed = false;
                        ProcessText = ProcessText + "Login Successful" + sr + sr + "Selecting INBOX" + sr;
                    }


                    if (imap1.SelectMailbox("Inbox") != true)
                    {
                        ProcessText = ProcessText + "Session Log: " + imap1.SessionLog + sr
                                                  + "Last Error: " + imap1.LastErrorText + sr2
                                                  + "Error selecting inbox";

                        imap1.Disconnect();
                        return;
                    }
                    else
                    {
                        ProcessText = ProcessText + "INBOX Selected" + sr + sr + "Getting list of folders" + sr + sr;
                    }

                    // Lists every folder, using an empty reference and the "*" pattern; the
                    // returned list is not kept, and only the separator character and the session
                    // log are reported.
                    imap1.ListMailboxes("", "*");

                    string separatorCharacter = Convert.ToChar(imap1.SeparatorChar).ToString();

                    ProcessText = ProcessText + "Separator Character: " + separatorCharacter + sr;
                    ProcessText = ProcessText + "Session Log:" + sr + imap1.SessionLog + sr2
                                              + "Finished retrieving mailbox folders" + sr + sr
                                              + "Email Settings validated" + sr + sr;

                }
            }
            catch (Exception err)
            {
                ProcessText = ProcessText + err.Message + sr;
            }
        }

        /// <summary>
        /// Both saved values must be present; RestoreBoundsAction receives the raw strings that
        /// OnWindowClosing wrote, and any error while applying them is only logged.
        /// </summary>
        private void UpdateWindowBounds()
        {
            if (RestoreBoundsAction == null)
                return;

            try
            {
                if (ConfigSettings.ValidateMailBoxBounds != null && ConfigSettings.ValidateMailBoxState != null)
                    RestoreBoundsAction(ConfigSettings.ValidateMailBoxBounds, ConfigSettings.ValidateMailBoxState);
            }
            catch (Exception err)
            {
                log.Error("Error while restoring the bounds and state of window");
                log.Error("Exception Details", err);
            }
        }

        /// <summary>
        /// Saves the bounds and state as their ToString text for UpdateWindowBounds on the next
        /// opening, then calls CancelAuthentication on the helper from ImapHelper.GetInstance, the
        /// same accessor StartValidate uses for OAuth tokens.
        /// </summary>
        private void OnWindowClosing(Rect bounds, WindowState state)
        {
            try
            {
                ConfigSettings.ValidateMailBoxBounds = bounds.ToString();
                ConfigSettings.ValidateMailBoxState = state.ToString();

                var helper = Helpers.ImapHelper.GetInstance();
                helper.CancelAuthentication();
            }
            catch (Exception err)
            {
                log.Error("Error while updating the bounds and state");
                log.Error("Exception Details", err);
            }
        }
    }
}

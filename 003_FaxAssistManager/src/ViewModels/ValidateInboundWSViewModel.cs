/*
 * Checks a fax account against an inbound web service by authenticating and then fetching the list
 * of waiting items, writing each step to ProcessText for a window to show. Loading the window runs
 * StartValidate on a BackgroundWorker and blocks that worker until the returned task finishes.
 * StartValidate signs in with the username and password through ValidateCredentialsOAuth when the
 * account has no access token, and otherwise checks the stored token through ValidateAccessToken.
 * Both methods write any new token and the AccountValidationFailed flag back onto the shared
 * FaxAccount. With valid credentials it calls GetInboundItemList, and when the response carries
 * error code -486 it gets a fresh token and calls once more; closing the window saves its bounds
 * and state to ConfigSettings.
 */
using MisaTix.IWS.IWSService;
using FaxAssistManager.AppSettings;
using FaxAssistManager.Helpers;
using log4net;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using AuthenticationService;
using ConfigSettings = FaxAssistManager.AppSettings.ConfigSettings;

namespace FaxAssistManager.ViewModels
{
    /// <summary>
    /// ViewModel handles the fax account details for validation.
    /// </summary>
    public class ValidateInboundWSViewModel : BindableBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ValidateInboundWSViewModel));
        /// <summary>
        /// sr ends one line of output, and sr2 ends a line and leaves a blank line after it.
        /// </summary>
        string sr = Environment.NewLine;
        string sr2 = Environment.NewLine + Environment.NewLine;

        /// <summary>
        /// Only the closing action is set here, so the commands and the account stay null on an
        /// instance built this way.
        /// </summary>
        public ValidateInboundWSViewModel()
        {
            this.WindowClosingAction = OnWindowClosing;
        }

        /// <summary>
        /// The account object itself is kept rather than just its values, because validation writes
        /// tokens and failure flags back onto it, and the caller sees those changes.
        /// </summary>
        public ValidateInboundWSViewModel(FaxAccount account)
        {
            this.faxAccount = account;
            this.username = account.AccountInfo.Username;
            this.password = account.AccountInfo.Password;
            this.server = account.AccountInfo.ServerAddress;
            this.Title = "Validate InboundWS";
            this.onLoadedCommand = new DelegateCommand(this.ExecuteOnLoadedCommand);
            this.closeCommand = new DelegateCommand(this.ExecuteCloseCommand);
            this.WindowClosingAction = OnWindowClosing;
        }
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
        /// This holds the whole log shown to the user, and it is appended to from the worker thread
        /// and from the await continuations.
        /// </summary>
        public string ProcessText
        {
            get { return this.processText; }
            set { this.SetProperty(ref processText, value); }
        }

        /// <summary>
        /// Gets or sets the close window action.
        /// </summary>
        /// <value>
        /// The action to close.
        /// </value>
        public Action CloseWindow { get; set; }

        /// <summary>
        /// The view calls this with the window's bounds and state on close, and both constructors
        /// bind it to OnWindowClosing.
        /// </summary>
        public Action<Rect, WindowState> WindowClosingAction { get; set; }

        /// <summary>
        /// The view supplies this to apply saved bounds, and when it is null UpdateWindowBounds
        /// skips the restore.
        /// </summary>
        public Action<string, string> RestoreBoundsAction { get; set; }


        private DelegateCommand onLoadedCommand;
        private DelegateCommand closeCommand;
        private string username;
        private string password;
        private string server;
        private Cursor textBoxCursor;
        /// <summary>
        /// This is the caller's account, read for credentials, token and MaxMessages, and updated
        /// with any new token and the validation outcome.
        /// </summary>
        private FaxAccount faxAccount;

        public Cursor TextBoxCursor
        {
            get { return this.textBoxCursor; }
            set { this.SetProperty(ref textBoxCursor, value); }
        }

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
        /// <summary>
        /// Close command handle method, invoke CloseWindow.
        /// </summary>
        /// <param name="obj"></param>
        private void ExecuteCloseCommand(object obj)
        {
            try
            {
                // If CloseWindow was never assigned, the call throws, and the catch only logs the
                // error without telling the user.
                this.CloseWindow();
            }
            catch (Exception ex)
            {
                log.Error($"Error while closing the window");
                log.Error("Exception Details", ex);
            }
        }

        private void ExecuteOnLoadedCommand(object obj)
        {
            try
            {
                this.UpdateWindowBounds();
                log.InfoFormat($"Validating the inboud web service");
                BackgroundWorker autoDiscoverWorker = new BackgroundWorker();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // The WinForms cursor and the bound TextBoxCursor are both set to wait, and the
                // completion handler resets both.
                this.TextBoxCursor = Cursors.Wait;
                autoDiscoverWorker.DoWork += (s, e) =>
                {
                    // Wait blocks the worker until the whole test has finished, so the completion
                    // handler runs only after it, and StartValidate catches its own exceptions so
                    // they do not surface here; the worker thread has no synchronization context,
                    // so the awaits inside resume on pool threads rather than on this blocked one.
                    this.StartValidate().Wait();
                };
                autoDiscoverWorker.RunWorkerCompleted += (s, e) =>
                {
                    log.InfoFormat($"Validation completed");
                    this.TextBoxCursor = null;
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                };
                // This returns at once, so the surrounding catch covers only the setup and not
                // errors during validation.
                autoDiscoverWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                log.Error($"Error while validating the IWS account");
                log.Error("Exception Details", ex);
                Messages.ShowErrorMessage("Error while validating the inbound web service", false);
            }
        }

        /// <summary>
        /// Runs credential validation first and calls the web service only when it succeeds, then
        /// ends every path that does not throw with "Test completed".
        /// </summary>
        private async Task StartValidate()
        {
            try
            {
                this.ProcessText += $"Validating inbound web service settings" + sr;
                this.ProcessText += $"Server: {server}" + sr;
                this.ProcessText += $"Username: {username}" + sr;
                this.ProcessText += sr;

                // The initial true is always overwritten by one of the two validation calls below.
                bool validateCredential = true;

                this.WriteResult("Validating the credentials using OAuth");

                // An empty or null access token means a full username and password sign-in, and
                // any stored token is checked or renewed instead.
                if (string.IsNullOrEmpty(faxAccount.AccountInfo.AccessToken))
                {
                    validateCredential = await this.ValidateCredentialsOAuth();
                }
                else
                {
                    validateCredential = await this.ValidateAccessToken();
                }

                if (validateCredential)
                {
                    this.ProcessText += $"Connecting to web service" + sr;

                    // A MaxMessages of zero or less falls back to 20; for example, MaxMessages 0
                    // asks for 20 items and MaxMessages 50 asks for 50.
                    var numberOfMessages = faxAccount.Options.MaxMessages > 0 ? faxAccount.Options.MaxMessages : 20;

                    using (InboundWS ws = new InboundWS())
                    {
                        // The account's server address is used as the service URL.
                        ws.Url = this.server;
                        // The bearer token is read from the account after validation, so it is the
                        // token the validation just obtained, renewed or confirmed.
                        ws.AddCustomHeader("Authorization", "Bearer " + faxAccount.AccountInfo.AccessToken);

                        // The range from DateTime.MinValue to one day past now covers every item
                        // dated before tomorrow, and archived items are excluded.
                        GetInboundItemListRequest ib = new GetInboundItemListRequest()
                        {
                            StartDate = DateTime.MinValue,
                            EndDate = DateTime.Now.AddDays(1),
                            MaxItems = numberOfMessages,
                            ArchivedItems = false
                        };

                        // Only the user id is sent in this object, while the credential itself
                        // travels in the Authorization header.
                        Authentication authenticate = new Authentication()
                        {
                            UserId = this.username
                        };

                        
                        GetInboundItemListResponse response = ws.GetInboundItemList(authenticate, ib);

                        // A failed response is retried only when one of its messages has error
                        // code -486, and any other failure goes straight to the error listing
                        // below.
                        if (!response.Success)
                        {
                            // Validate whether the failure happens due to invalid token
                            if (response.Messages.Where(wsError => wsError.ErrorCode.Equals(-486)).Any())
                            {
                                this.WriteResult("Fax retrieval failed due to invalid Access Token");
                                // The headers are cleared so that the rejected bearer header is
                                // not sent together with the new one.
                                ws.CustomHeaders.Clear();
                                this.WriteResult("Getting new Access Token using credentials");

                                // If getting a new token fails, response keeps the first failed
                                // result and falls through to the error listing.
                                if (await this.ValidateCredentialsOAuth())
                                {
                                    log.InfoFormat($"Obtained new access token for the account");
                                    this.ProcessText += $"Connecting to web service" + sr;

                                    ws.AddCustomHeader("Authorization", "Bearer " + faxAccount.AccountInfo.AccessToken);
                                    response = ws.GetInboundItemList(authenticate, ib);
                                }
                            }
                        }

                        if (response.Success)
                        {
                            // A successful call clears any earlier failure flag on the account.
                            faxAccount.AccountValidationFailed = false;
                            this.WriteResult( "Successfully connected to web service");
                            if (response.InboundItemCount > 0)
                            {
                                this.WriteResult("Found " + response.InboundItemCount.ToString() + " message(s) waiting on server");
                                // Each waiting item ID is written on its own line.
                                foreach (string messageID in response.InboundItemIDs)
                                {
                                    this.WriteResult("MessageID: " + messageID);
                                }
                            }
                            else
                            {
                                this.WriteResult("No Messages found");
                            }
                        }
                        else
                        {
                            this.WriteResult("Failure occurred");
                            foreach(WSError err in response.Messages)
                            {
                                // Messages with error code 0 are skipped, and only nonzero codes
                                // are reported.
                                if (err.ErrorCode != 0)
                                {
                                    this.WriteResult("Error Code: " + err.ErrorCode.ToString() + "\t Error Description: " + err.ErrorDescription);
                                    // Codes 104 and 103 get an explanation for the user, but only
                                    // 103 marks the account's validation as failed.
                                    if (err.ErrorCode == 104)
                                    {
                                        this.WriteResult("");
                                        this.WriteResult("This error indicates that the account specified does not have Inbound Web Services forwarding enabled or you have not received any faxes yet. Please verify forwarding is set to Inbound Web Services and send a fax to your account.");
                                    }
                                    else if (err.ErrorCode == 103)
                                    {
                                        faxAccount.AccountValidationFailed = true;
                                        this.WriteResult("");
                                        this.WriteResult("This error indicates that the username or password supplied are invalid. Please verify the credentials supplied");
                                    }
                                }
                            }
                        }
                    }
                }
                // This line is written even when credential validation failed and the web service
                // was never called.
                this.WriteResult(sr + "Test completed" );
            }
            catch (Exception ex)
            {
                // Only the exception message is appended; the "Test completed" line is skipped and
                // nothing is logged.
                this.ProcessText += ex.Message + sr;
            }
        }

        /// <summary>
        /// Asks the authentication service whether the stored token is still valid and returns its
        /// answer, copying a renewed token onto the account when the service replaced it; every
        /// exception becomes false.
        /// </summary>
        private async Task<bool> ValidateAccessToken()
        {
            try
            {
                // Validate the existing access token
                this.WriteResult( "Validating access token");

                // The current token details go into a separate object, so the comparison below can
                // tell whether the service changed the token.
                UserAuthentication userAuthentication = new UserAuthentication
                {
                    Username = faxAccount.AccountInfo.Username,
                    Password = faxAccount.AccountInfo.Password,
                    AccessToken = faxAccount.AccountInfo.AccessToken,
                    AccessTokenExpiresAt = faxAccount.AccountInfo.AccessTokenExpiresAt,
                    AccessTokenExpiresIn = faxAccount.AccountInfo.AccessTokenExpiresIn
                };

                bool tokenValidated = await AuthenticationService.AuthenticationService.ValidateAccessToken(userAuthentication);

                if( tokenValidated)
                {
                    log.InfoFormat("Access token validated successfully for the user {0}", faxAccount.AccountInfo.Username);
                    this.WriteResult("Access token validated successfully");
                    // If the access token has been renewed, keep the new one on the account.
                    if (faxAccount.AccountInfo.AccessToken != userAuthentication.AccessToken)
                    {
                        log.InfoFormat($"Updating new access token");
                        this.WriteResult("Updating new access token");
                        faxAccount.AccountInfo.AccessToken = userAuthentication.AccessToken;
                        faxAccount.AccountInfo.AccessTokenExpiresAt = userAuthentication.AccessTokenExpiresAt;
                        faxAccount.AccountInfo.AccessTokenExpiresIn = userAuthentication.AccessTokenExpiresIn;
                        // IsTokenUpdated is set only when the token actually changed, and an
                        // unchanged valid token leaves it as it was.
                        faxAccount.AccountInfo.IsTokenUpdated = true;
                    }
                    // A valid token clears the failure flag, but a token the service rejects
                    // without throwing leaves the flag unchanged.
                    faxAccount.AccountValidationFailed = false;
                }
                else
                {
                    log.InfoFormat("Access token validation failed for the user {0}", faxAccount.AccountInfo.Username);
                    this.WriteResult("");
                    this.WriteResult("Access token validation Failed");
                }
                return tokenValidated;
            }
            catch (AuthenticationServiceException authEx)
            {
                log.Error($"Error while validating access token");
                log.Error("Error Details", authEx);

                // The error code is turned into text through GetErrorMessage with a fallback, and
                // only an exact match with the wrong-credentials text marks the account as failed;
                // any other service error returns false and leaves the flag alone.
                if (AuthenticationService.AuthenticationService.GetErrorMessage(authEx.ErrorCode, "Credentials Validation Failed") == "Credentials validation failed due to wrong username or password")
                {
                    log.DebugFormat("Credentials supplied for account : {0} are invalid.", faxAccount.AccountInfo.FaxAccountName);
                    log.DebugFormat("Error Code : {0}, Error Message : {1}", Convert.ToString(authEx.ErrorCode), Convert.ToString(authEx.Message));
                    faxAccount.AccountValidationFailed = true;
                    this.WriteResult("");
                    this.WriteResult("Error Code: " + authEx.ErrorCode.ToString() + "\t Error Description: " + authEx.Message);
                    this.WriteResult("");
                    this.WriteResult("This error indicates that the username or password supplied are invalid. Please verify the credentials supplied");
                    return false;
                }

                this.WriteResult("");
                this.WriteResult("Error while validating access token : " + authEx.Message);
                return false;
            }
            catch (Exception ex)
            {
                log.Error($"Error while validating access token");
                log.Error("Error Details", ex);
                this.WriteResult("");
                this.WriteResult("Error while validating access token : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Signs in with the account's username and password and, when that succeeds, stores the
        /// new token and its expiry on the account; it returns false on a refusal or on any
        /// exception.
        /// </summary>
        private async Task<bool> ValidateCredentialsOAuth()
        {
            try
            {
                this.WriteResult("Authentication started");

                UserAuthentication userAuthentication = new UserAuthentication
                {
                    Username = faxAccount.AccountInfo.Username,
                    Password = faxAccount.AccountInfo.Password
                };

                // On success the service fills in the token fields of userAuthentication, and
                // those fields are then copied onto the account.
                bool isAuthenticationSuccessful = await AuthenticationService.AuthenticationService.AuthenticateAndGetAccessToken(userAuthentication);
                
                if (isAuthenticationSuccessful)
                {
                    log.InfoFormat("Authenticated successfully", faxAccount.AccountInfo.Username);
                    this.WriteResult("Authenticated successfully");
                    faxAccount.AccountInfo.AccessToken = userAuthentication.AccessToken;
                    faxAccount.AccountInfo.AccessTokenExpiresAt = userAuthentication.AccessTokenExpiresAt;
                    faxAccount.AccountInfo.AccessTokenExpiresIn = userAuthentication.AccessTokenExpiresIn;
                    faxAccount.AccountValidationFailed = false;
                    // After a successful sign-in IsTokenUpdated is always set, because a new token
                    // was issued.
                    faxAccount.AccountInfo.IsTokenUpdated = true;
                }
                else
                {
                    this.WriteResult("");
                    this.WriteResult("Authentication Failed");
                }

                return isAuthenticationSuccessful;
            }
            catch (AuthenticationServiceException authEx)
            {
                log.Error($"Error while authenticating IWS account");
                log.Error("Error Details", authEx);

                // As in ValidateAccessToken, only the exact wrong-credentials text sets
                // AccountValidationFailed, and other service errors just report the message.
                if (AuthenticationService.AuthenticationService.GetErrorMessage(authEx.ErrorCode, "Credentials Validation Failed") == "Credentials validation failed due to wrong username or password")
                {
                    log.DebugFormat("Credentials supplied for account : {0} are invalid.", faxAccount.AccountInfo.FaxAccountName);
                    log.DebugFormat("Error Code : {0}, Error Message : {1}", Convert.ToString(authEx.ErrorCode), Convert.ToString(authEx.Message));
                    faxAccount.AccountValidationFailed = true;
                    this.WriteResult("");
                    this.WriteResult("Error Code: " + authEx.ErrorCode.ToString() + "\t Error Description: " + authEx.Message);
                    this.WriteResult("");
                    this.WriteResult("This error indicates that the username or password supplied are invalid. Please verify the credentials supplied");
                    return false;
                }

                this.WriteResult("");
                this.WriteResult("Error on authentication : " + authEx.Message);
                return false;
            }
            catch (Exception ex)
            {
                log.Error($"Error while authenticating IWS account");
                log.Error("Error Details", ex);
                this.WriteResult("");
                this.WriteResult("Error on authentication : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Appends the message and one line break, so an empty string produces a blank line.
        /// </summary>
        private void WriteResult(string message)
        {
            this.ProcessText += message + sr;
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
                // This window keeps its bounds under the ValidateMailBox settings, and both
                // strings must be non-null before they are applied.
                if (ConfigSettings.ValidateMailBoxBounds != null && ConfigSettings.ValidateMailBoxState != null)
                {
                    this.RestoreBoundsAction(ConfigSettings.ValidateMailBoxBounds, ConfigSettings.ValidateMailBoxState);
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
            try
            {
                // Rect.ToString and WindowState.ToString produce the strings that
                // UpdateWindowBounds later hands to RestoreBoundsAction.
                ConfigSettings.ValidateMailBoxBounds = bounds.ToString();
                ConfigSettings.ValidateMailBoxState = state.ToString();
            }
            catch (Exception ex)
            {
                log.Error($"Error while updating the bounds and state");
                log.Error("Exception Details", ex);
            }
        }
    }
}

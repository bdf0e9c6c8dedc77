/*
 * Reads and tidies the inbox of a configured Mailbox over IMAP through the Chilkat Imap class.
 * Each internal method checks the mailbox settings and runs ValidateAccessToken, which acts only
 * for OAuth mailboxes and may write refreshed token values back into the Mailbox. It then opens
 * its own connection, logs in, selects a folder, does its work and disconnects, so no connection
 * is shared between calls. GetEmails returns a bundle of at most MaxMessages Inbox messages;
 * DeleteInboxMessages, ArchiveMessages and FailedMessages take such a bundle and find each message
 * on the server again by the UID in its ckx-imap-uid header. PurgeArchivedMessages works alone on
 * the archive folder, and bad settings throw while connect, login and folder failures are logged
 * and end the call early.
 */
using System;
using Chilkat;

namespace FaxAssist
{
	/// <summary>
	/// Holds no connection or mailbox state between calls; every method builds, uses and disposes
	/// its own Imap object.
	/// </summary>
	static class ImapClient
	{
        private const bool hasUids = true;

        /// <summary>
        /// Validates the OAuth access token and takes over refreshed token values
        /// </summary>
        /// <param name="mailbox"> mailbox class contains the OAuth credentails</param>
        /// <returns>True-Access token validated & False-Access token validation failed </returns>
        private static bool ValidateAccessToken(Mailbox mailbox)
        {
            // The finally block logs the exit on every path, including the early return for
            // non-OAuth mailboxes, which skips the entry log.
            try
            {
                // Every MailboxType other than ImapOAuth counts as validated here without calling
                // the authentication service and without touching CredentialValidationFailed.
                if (mailbox.MailboxType != MailboxType.ImapOAuth)
                    return true;

                log.DebugFormat("{0} - Entering Procedure", "ValidateAccessToken");
                log.InfoFormat("Validating access token");
                // The current token values go into a UserAuthentication that the service call may
                // change in place; the comparison after the call reads any changed values back
                // from this same object.
                AuthenticationService.UserAuthentication userAuthentication = new AuthenticationService.UserAuthentication()
                {
                    Username = mailbox.Username,
                    Password = mailbox.Password,
                    AccessToken = mailbox.AccessToken,
                    AccessTokenExpiresAt = mailbox.AccessTokenExpiresAt,
                    AccessTokenExpiresIn = mailbox.AccessTokenExpiresIn,
                    RefreshToken = mailbox.RefreshToken
                };

                bool tokenValidated = AuthenticationService.ImapAuthenticationService.GetInstance().ValidateAccessToken(userAuthentication);
                //if access token has been refreshed then update the new values
                if (tokenValidated)
                {
                    log.InfoFormat("Access token validated successfully for the user {0}", mailbox.Username);
                    // Only a changed AccessToken string counts as a refresh: if the service hands
                    // back the same token, none of the expiry or refresh token values are copied,
                    // even if they differ. IsTokenUpdated is set here but never cleared anywhere
                    // in this class.
                    if (mailbox.AccessToken != userAuthentication.AccessToken)
                    {
                        log.InfoFormat("Updating new access token");
                        mailbox.AccessToken = userAuthentication.AccessToken;
                        mailbox.AccessTokenExpiresAt = userAuthentication.AccessTokenExpiresAt;
                        mailbox.AccessTokenExpiresIn = userAuthentication.AccessTokenExpiresIn;
                        mailbox.RefreshToken = userAuthentication.RefreshToken;
                        mailbox.IsTokenUpdated = true;
                    }

                    // Cleared on every successful validation, so a mailbox marked as failed by an
                    // earlier call is marked good again.
                    mailbox.CredentialValidationFailed = false;
                }
                else
                {
                    mailbox.CredentialValidationFailed = true;
                }

                // The mailbox fields have already been updated for either outcome; callers only
                // branch on this value.
                return tokenValidated;
            }
            catch (AuthenticationService.AuthenticationServiceException ex)
            {
                log.Error("ValidateAccessToken - " + ex);
                // Only an error whose text equals the wrong-username-or-password message becomes a
                // false return. The match is on the exact string from GetErrorMessage, so if that
                // text changes, such errors fall through to the rethrow below.
                if (AuthenticationService.AuthenticationService.GetErrorMessage(ex.ErrorCode, "Credentials Validation Failed") == "Credentials validation failed due to wrong username or password")
                {
                    log.DebugFormat("Credentials supplied for account : {0} are invalid.", mailbox.AccountName);
                    log.DebugFormat("Error Code : {0}, Error Message : {1}", Convert.ToString(ex.ErrorCode), Convert.ToString(ex.Message));
                    mailbox.CredentialValidationFailed = true;
                    return false;
                }

                log.Error("Error while validating access token: " + ex.Message);
                log.Error("Exception Information", ex);
                // Every other service error is rethrown, so callers see it as an exception rather
                // than as a false result.
                throw;
            }
            catch (Exception ex)
            {
                log.Error("Error while validating access token: " + ex.Message);
                log.Error("Exception Information", ex);
                throw;
            }
            finally
            {
                log.DebugFormat("{0} - Exiting Procedure", "ValidateAccessToken");
            }
        }

        /// <summary>
        /// Returns null, not an empty bundle, when token validation, connect, login, Inbox
        /// selection or the search fails, so callers must check for null. Exceptions from the
        /// argument checks and from ValidateAccessToken propagate after the finally block logs the
        /// exit.
        /// </summary>
        internal static EmailBundle GetEmails(Mailbox mailbox)
        {
            try
            {
                log.Debug("Entering GetEmails");
                if (string.IsNullOrEmpty(mailbox.Username))
                    throw new ArgumentNullException("mailbox.Username");
                // An OAuth mailbox may have an empty Password because it logs in with its
                // AccessToken instead.
                if (string.IsNullOrEmpty(mailbox.Password) && (mailbox.MailboxType != MailboxType.ImapOAuth))
                    throw new ArgumentNullException("mailbox.Password");
                if (string.IsNullOrEmpty(mailbox.Server))
                    throw new ArgumentNullException("mailbox.Server");

                EmailBundle bundle = null;
                MessageSet set = null;
                // Runs before connecting so that any refreshed token is already in
                // mailbox.AccessToken when the credential is chosen below.
                if (!ValidateAccessToken(mailbox))
                {
                    log.InfoFormat("Access token validation failed for the user {0}", mailbox.Username);
                    return bundle;
                }
                // The using block disposes the Imap object on every exit, including the early
                // returns that never reach Disconnect.
                using (Imap imap = new Imap())
                {
                    FaxMailRetriever.SetCkxImap(imap);
                    imap.Port = mailbox.ImapPort;
                    imap.Ssl = mailbox.UseSSL;
                    // An empty Domain leaves the Imap object's own Domain setting unchanged.
                    if(!string.IsNullOrEmpty(mailbox.Domain))
                    {
                        imap.Domain = mailbox.Domain;
                    }
                    imap.AuthMethod = mailbox.AuthType;

                    log.Debug("Connecting to email server: " + mailbox.Server);
                    // A failed connect or login returns null here without touching
                    // CredentialValidationFailed; only PurgeArchivedMessages records those
                    // failures on the mailbox.
                    if (imap.Connect(mailbox.Server) == false)
                    {
                        log.Error("Failed to connect to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        return bundle;
                    }

                    string credential;
                    // Only plain Imap mailboxes log in with the password; every other type sends
                    // the possibly just refreshed AccessToken, and the AuthMethod set above
                    // decides how the server receives it.
                    if (mailbox.MailboxType == MailboxType.Imap)
                    {
                        credential = mailbox.Password;       
                    }
                    else
                    {
                        credential =  mailbox.AccessToken;
                    }
                    log.Debug("Logging in to server: " + mailbox.Server + " with username: " + mailbox.Username);
                    if (imap.Login(mailbox.Username, credential) == false)
                    {
                        log.Error("Failed to login to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        return bundle;
                    }

                    log.Debug("Selecting Inbox");
                    if (imap.SelectMailbox("Inbox") == false)
                    {
                        log.Error("Failed to select Inbox");
                        log.Error("Error Message: " + imap.LastErrorText);
                        return bundle;
                    }

                    log.Debug("Retrieving messages set with flags: " + mailbox.MaxMessages);
                    int maxMessages;
                    // MaxMessages is a string setting; a value that does not parse as an int, such
                    // as an empty one or "ten", falls back to 20. A parsed 0 or negative value is
                    // kept, and the loop below then adds no ids.
                    if (int.TryParse(mailbox.MaxMessages, out maxMessages) == false)
                    {
                        maxMessages = 20; 
                    }
                    // The true argument asks for UIDs rather than sequence numbers, which matches
                    // the later Copy and SetFlag calls that also pass true to mean a UID.
                    set = imap.Search("ALL", true);

                    // A null set is returned as a null bundle, the same as the other failures.
                    if (set == null)
                    {
                        log.Info("MessageSet returned was NULL. No messages.");
                        return bundle;
                    }

                    MessageSet newSet = new MessageSet();

                    // Keeps at most maxMessages ids in the order the search returned them. With 50
                    // matches and MaxMessages "20", indices 0 to 19 are kept; with 5 matches, all
                    // 5 are.
                    for (int i = 0; ((i < set.Count) && (i < maxMessages)); i++)
                    {
                        newSet.InsertId(set.GetId(i));
                    }

                    log.Info("Fetching email bundle");
                    // Fetches whole messages for the limited set; the ckx-imap-uid headers on
                    // these emails are what DeleteInboxMessages, ArchiveMessages and
                    // FailedMessages read to find each message again.
                    bundle = imap.FetchBundle(newSet);
                    log.Info("Disconnecting from mail server: " + mailbox.Server);
                    imap.Disconnect();
                }
                return bundle;
            }
            finally
            {
                log.Debug("Exiting GetEmails");
            }
        }

        /// <summary>
        /// Flags every message of the bundle as deleted in the Inbox and expunges it, with no copy
        /// kept anywhere. An empty bundle or a failed token check ends the call without connecting.
        /// </summary>
        internal static void DeleteInboxMessages(Mailbox mailbox, EmailBundle emailBundle)
        {
            try
            {
                log.Debug("Entering DeleteInboxMessages");
                log.Info("Archive option not set. Deleting emails directly from inbox.");

                if (string.IsNullOrEmpty(mailbox.Username))
                    throw new ArgumentNullException("mailbox.Username");
                // As in GetEmails, the OAuth token is validated, and refreshed when it has expired,
                // before the login below.
                if (string.IsNullOrEmpty(mailbox.Password) && (mailbox.MailboxType != MailboxType.ImapOAuth))
                    throw new ArgumentNullException("mailbox.Password");
                if (string.IsNullOrEmpty(mailbox.Server))
                    throw new ArgumentNullException("mailbox.Server");
                if (emailBundle == null)
                    throw new ArgumentNullException("emailBundle");
                // An empty bundle ends the call before the token check or any connection, so
                // nothing is sent to the server.
                if (emailBundle.MessageCount < 1)
                {
                    log.Warn("Message count was less than 1. Will not process request.");
                    return;
                }

                if (!ValidateAccessToken(mailbox))
                {
                    log.WarnFormat("Access token validation failed for the user {0}", mailbox.Username);
                    return;
                }

                using (Imap imap = new Imap())
                {
                    FaxMailRetriever.SetCkxImap(imap);
                    imap.Port = mailbox.ImapPort;
                    imap.Ssl = mailbox.UseSSL;
                    if (!string.IsNullOrEmpty(mailbox.Domain))
                    {
                        imap.Domain = mailbox.Domain;
                    }
                    imap.AuthMethod = mailbox.AuthType;
                    log.Info("Connecting to email server: " + mailbox.Server);
                    if (imap.Connect(mailbox.Server) == false)
                    {
                        log.Error("Failed to connect to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        return;
                    }

                    string credential;
                    if (mailbox.MailboxType == MailboxType.Imap)
                    {
                        credential = mailbox.Password;
                    }
                    else
                    {
                        credential = mailbox.AccessToken;
                    }
                    log.Info("Logging in to server: " + mailbox.Server + " with username: " + mailbox.Username);
                    if (imap.Login(mailbox.Username, credential) == false)
                    {
                        log.Error("Failed to login to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        return;
                    }

                    log.Info("Selecting Inbox");
                    // SetFlag and ExpungeAndClose act on the selected folder and UIDs are looked
                    // up there, so the bundle must hold Inbox UIDs such as those GetEmails
                    // returns.
                    if (imap.SelectMailbox("Inbox") == false)
                    {
                        log.Error("Failed to select Inbox");
                        log.Error("Imap Error Message: " + imap.LastErrorText);
                        return;
                    }

                    log.Info("Processing email bundle. Message Count: " + emailBundle.MessageCount);
                    // A failure on one message is logged and the loop carries on, so the remaining
                    // messages are still flagged.
                    for (int i = 0; i < emailBundle.MessageCount; i++)
                    {
                        log.Debug("Getting message index: " + i + " from bundle.");
                        Email email = emailBundle.GetEmail(i);

                        log.Debug("Getting header field ckx-imap-uid");
                        if (String.IsNullOrEmpty(email.GetHeaderField("ckx-imap-uid")))
                        {
                            log.Error("Error obtaining header ckx-imap-uid");
                            log.Error("Imap Server Error: " + imap.LastErrorText);
                        }

                        // The server identifier comes from the email's ckx-imap-uid header; i is
                        // only the position within the bundle and means nothing to the server.
                        uint messageId = Convert.ToUInt32(email.GetHeaderField("ckx-imap-uid"));
                        log.Debug("Header value for ckx-imap-uid: " + messageId);

                        log.Info("Setting Delete flag on messageId: " + messageId);
                        // The true argument marks messageId as a UID, and the value 1 sets the
                        // Deleted flag rather than clearing it; the message stays on the server
                        // until the expunge below.
                        if (imap.SetFlag(messageId, true, "Deleted", 1) == false)
                        {
                            log.Error("Error setting Deleted flag on messageId: " + messageId);
                            log.Error("Imap Server Error: " + imap.LastErrorText);
                        }
                    }
                    log.Info("Expunging messages from inbox");
                    // Permanently removes every Inbox message carrying the Deleted flag, including
                    // any flagged before this call, and closes the Inbox.
                    imap.ExpungeAndClose();
                    log.Info("Disconnecting from server");
                    imap.Disconnect();
                }
            }

            finally
            {
                log.Debug("Exiting DeleteInboxMessages");
            }
        }

        /// <summary>
        /// Moves each bundle message from the Inbox to ArchiveMailbox by copying it and then
        /// flagging the Inbox copy as deleted. Creates the archive folder on the server when it is
        /// missing.
        /// </summary>
        internal static void ArchiveMessages(Mailbox mailbox, EmailBundle emailBundle)
        {
            try
            {
                log.Debug("Entering ArchiveMessages");
                if (string.IsNullOrEmpty(mailbox.Username))
                    throw new ArgumentNullException("mailbox.Username");
                // Like DeleteInboxMessages, this method validates the OAuth token before logging in.
                if (string.IsNullOrEmpty(mailbox.Password) && (mailbox.MailboxType != MailboxType.ImapOAuth))
                    throw new ArgumentNullException("mailbox.Password");
                if (string.IsNullOrEmpty(mailbox.Server))
                    throw new ArgumentNullException("mailbox.Server");
                // Unlike DeleteInboxMessages, an archive target is required, and an unset
                // ArchiveMailbox throws before the bundle is looked at.
                if (string.IsNullOrEmpty(mailbox.ArchiveMailbox))
                    throw new ArgumentNullException("mailbox.ArchiveMailbox");
                if (emailBundle == null)
                    throw new ArgumentNullException("emailBundle");
                if (emailBundle.MessageCount < 1)
                {
                    log.Warn("Message count was less than 1. Will not process request.");
                    return;
                }

                if (!ValidateAccessToken(mailbox))
                {
                    log.WarnFormat("Access token validation failed for the user {0}", mailbox.Username);
                    return;
                }
                using (Imap imap = new Imap())
                {
                    FaxMailRetriever.SetCkxImap(imap);
                    imap.Port = mailbox.ImapPort;
                    imap.Ssl = mailbox.UseSSL;
                    if (!string.IsNullOrEmpty(mailbox.Domain))
                    {
                        imap.Domain = mailbox.Domain;
                    }
                    imap.AuthMethod = mailbox.AuthType;
                    log.Info("Connecting to email server: " + mailbox.Server);
                    if (imap.Connect(mailbox.Server) == false)
                    {
                        log.Error("Failed to connect to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        return;
                    }
                    string credential;
                    if (mailbox.MailboxType == MailboxType.Imap)
                    {
                        credential = mailbox.Password;
                    }
                    else
                    {
                        credential = mailbox.AccessToken;
                    }
                    log.Info("Logging in to server: " + mailbox.Server + " with username: " + mailbox.Username);
                    if (imap.Login(mailbox.Username, credential) == false)
                    {
                        log.Error("Failed to login to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        return;
                    }

                    // ExamineMailbox opens the folder read-only and serves here as an existence
                    // test; false is taken to mean the folder is missing, so a create is tried.
                    if (imap.ExamineMailbox(mailbox.ArchiveMailbox) == false)
                    {
                        log.Info("ArchiveMailbox: " + mailbox.ArchiveMailbox + " does not exist. Creating mailbox");
                        // If the create also fails, the folder list is logged for diagnosis and
                        // the whole service is stopped through Program.FaxServices instead of just
                        // this call failing; nothing in the Inbox is flagged or expunged.
                        if (imap.CreateMailbox(mailbox.ArchiveMailbox) == false)
                        {
                            log.Error("Error creating archive folder");
                            log.Error("Error Message: " + imap.LastErrorText);

                            Mailboxes mailboxes = imap.ListMailboxes("", "*");
                            log.Info("Listing out folder list for diagnostic information");
                            // The null check ends the loop at once when the listing itself returns
                            // nothing.
                            for (int i=0;mailboxes != null && i<mailboxes.Count;i++)
                            {
                                log.Info(mailboxes.GetName(i));
                            }

                            log.Fatal("Fatal Error. Archive folder when set is necessary to avoid duplicate processing attempts");
                            log.Fatal("Stopping Service");
                            // After Stop, RequestAdditionalTime is passed 5000, and the method
                            // then returns normally without throwing, so the caller is not told of
                            // the failure by an exception.
                            Program.FaxServices.Stop();
                            Program.FaxServices.RequestAdditionalTime(5000);
                            return;
                        }
                    }

                    log.Info("Selecting Inbox");
                    // A successful ExamineMailbox above leaves the archive as the current folder,
                    // so the Inbox is selected again before the UIDs are flagged and expunged.
                    if (imap.SelectMailbox("Inbox") == false)
                    {
                        log.Error("Failed to select Inbox");
                        log.Error("Imap Error Message: " + imap.LastErrorText);
                        return;
                    }

                    log.Info("Processing email bundle. Message Count: " + emailBundle.MessageCount);
                    for (int i = 0; i < emailBundle.MessageCount; i++)
                    {
                        log.Debug("Getting message index: " + i + " from bundle.");
                        Email email = emailBundle.GetEmail(i);

                        log.Debug("Getting header field ckx-imap-uid");
                        if (String.IsNullOrEmpty(email.GetHeaderField("ckx-imap-uid")))
                        {
                            log.Error("Error obtaining header ckx-imap-uid");
                            log.Error("Imap Server Error: " + imap.LastErrorText);
                        }

                        uint messageId = Convert.ToUInt32(email.GetHeaderField("ckx-imap-uid"));
                        log.Debug("Header value for ckx-imap-uid: " + messageId);

                        log.Info("Copying messageId: " + messageId + " to ArchiveMailbox: " + mailbox.ArchiveMailbox);
                        // A failed copy leaves the message unflagged, so it stays in the Inbox and
                        // is never deleted without an archived copy.
                        if (imap.Copy(messageId, true, mailbox.ArchiveMailbox) == false)
                        {
                            log.Error("Error copying messageId: " + messageId + " to ArchiveMailbox: " + mailbox.ArchiveMailbox);
                            log.Error("Imap Server Error: " + imap.LastErrorText);
                        }
                        else
                        {
                            log.Info("Setting Delete flag on messageId: " + messageId);
                            if (imap.SetFlag(messageId, true, "Deleted", 1) == false)
                            {
                                log.Error("Error setting Deleted flag on messageId: " + messageId);
                                log.Error("Imap Server Error: " + imap.LastErrorText);
                            }
                        }
                    }
                    log.Info("Expunging messages from inbox");
                    // Only messages whose copy succeeded were flagged in the loop, but any Inbox
                    // message already carrying the Deleted flag is removed too.
                    imap.ExpungeAndClose();

                    log.Info("Disconnecting from server");
                    imap.Disconnect();
                }
            }

            finally
            {
                log.Debug("Exiting ArchiveMessages");
            }
        }

        /// <summary>
        /// Moves the bundle's messages from the Inbox to FailedMailbox with the same copy, flag and
        /// expunge steps as ArchiveMessages, creating FailedMailbox when it is missing.
        /// </summary>
        internal static void FailedMessages(Mailbox mailbox, EmailBundle emailBundle)
        {
            try
            {
                log.Debug("Entering FailedMessages");
                if (string.IsNullOrEmpty(mailbox.Username))
                    throw new ArgumentNullException("mailbox.Username");
                // Equals on the enum gives the same test as the != used in the other methods, so
                // OAuth mailboxes may again have no password.
                if (string.IsNullOrEmpty(mailbox.Password) && !mailbox.MailboxType.Equals(MailboxType.ImapOAuth))
                    throw new ArgumentNullException("mailbox.Password");
                if (string.IsNullOrEmpty(mailbox.Server))
                    throw new ArgumentNullException("mailbox.Server");
                if (string.IsNullOrEmpty(mailbox.FailedMailbox))
                    throw new ArgumentNullException("mailbox.FailedMailbox");
                if (emailBundle == null)
                    throw new ArgumentNullException("emailBundle");
                if (emailBundle.MessageCount < 1)
                {
                    log.Warn("Message count was less than 1. Will not process request.");
                    return;
                }

                if (!ValidateAccessToken(mailbox))
                {
                    log.WarnFormat("Access token validation failed for the user {0}", mailbox.Username);
                    return;
                }

                using (Imap imap = new Imap())
                {
                    FaxMailRetriever.SetCkxImap(imap);
                    imap.Port = mailbox.ImapPort;
                    imap.Ssl = mailbox.UseSSL;
                    if (!string.IsNullOrEmpty(mailbox.Domain))
                    {
                        imap.Domain = mailbox.Domain;
                    }
                    imap.AuthMethod = mailbox.AuthType;
                    log.Info("Connecting to email server: " + mailbox.Server);
                    if (imap.Connect(mailbox.Server) == false)
                    {
                        log.Error("Failed to connect to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        return;
                    }

                    string credential;
                    if (mailbox.MailboxType == MailboxType.Imap)
                    {
                        credential = mailbox.Password;
                    }
                    else
                    {
                        credential = mailbox.AccessToken;
                    }
                    log.Info("Logging in to server: " + mailbox.Server + " with username: " + mailbox.Username);
                    if (imap.Login(mailbox.Username, credential) == false)
                    {
                        log.Error("Failed to login to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        return;
                    }
                    log.Debug("Checking to see if FailedMailbox: " + mailbox.FailedMailbox + " exists");
                    // As in ArchiveMessages, a read-only examine is the existence test, and a
                    // failed create stops the whole service.
                    if (imap.ExamineMailbox(mailbox.FailedMailbox) == false)
                    {
                        log.Info("FailedMailbox: " + mailbox.FailedMailbox + " does not exist. Creating mailbox");
                        if (imap.CreateMailbox(mailbox.FailedMailbox) == false)
                        {
                            log.Error("Error creating failed folder");
                            log.Error("Error Message: " + imap.LastErrorText);

                            Mailboxes mailboxes = imap.ListMailboxes("", "*");
                            log.Info("Listing out folder list for diagnostic information");
                            for (int i = 0; i < mailboxes.Count; i++)
                            {
                                log.Info(mailboxes.GetName(i));
                            }

                            log.Fatal("Fatal Error. Failed folder is critical to save failed messages");
                            log.Fatal("Stopping Service");
                            Program.FaxServices.Stop();
                            Program.FaxServices.RequestAdditionalTime(5000);
                            return;
                        }
                    }

                    log.Info("Selecting Inbox");
                    // Reselects the Inbox so the bundle's UIDs are flagged and expunged there, not
                    // in FailedMailbox.
                    if (imap.SelectMailbox("Inbox") == false)
                    {
                        log.Error("Failed to select Inbox");
                        log.Error("Imap Error Message: " + imap.LastErrorText);
                        return;
                    }

                    log.Info("Processing email bundle. Message Count: " + emailBundle.MessageCount);
                    for (int i = 0; i < emailBundle.MessageCount; i++)
                    {
                        log.Debug("Getting message index: " + i + " from bundle.");
                        Email email = emailBundle.GetEmail(i);

                        log.Debug("Getting header field ckx-imap-uid");
                        if (String.IsNullOrEmpty(email.GetHeaderField("ckx-imap-uid")))
                        {
                            log.Error("Error obtaining header ckx-imap-uid");
                            log.Error("Imap Server Error: " + imap.LastErrorText);
                        }

                        uint messageId = Convert.ToUInt32(email.GetHeaderField("ckx-imap-uid"));
                        log.Debug("Header value for ckx-imap-uid: " + messageId);

                        log.Info("Copying messageId: " + messageId + " to FailedMailbox: " + mailbox.FailedMailbox);
                        // Only a successful copy leads to the Deleted flag, so a message that
                        // could not be copied remains in the Inbox.
                        if (imap.Copy(messageId, true, mailbox.FailedMailbox) == false)
                        {
                            log.Error("Error copying messageId: " + messageId + " to FailedMailbox: " + mailbox.FailedMailbox);
                            log.Error("Imap Server Error: " + imap.LastErrorText);
                        }
                        else
                        {
                            log.Info("Setting Delete flag on messageId: " + messageId);
                            if (imap.SetFlag(messageId, true, "Deleted", 1) == false)
                            {
                                log.Error("Error setting Deleted flag on messageId: " + messageId);
                                log.Error("Imap Server Error: " + imap.LastErrorText);
                            }
                        }
                    }
                    log.Info("Expunging messages from inbox");
                    // Removes the flagged messages from the Inbox and closes it; the copies in
                    // FailedMailbox are untouched.
                    imap.ExpungeAndClose();

                    log.Info("Disconnecting from server");
                    imap.Disconnect();
                }
            }

            finally
            {
                log.Debug("Exiting FailedMessages");
            }
        }

        /// <summary>
        /// Deletes messages from ArchiveMailbox whose date is more than PurgeDays days before now.
        /// Unlike the other methods it takes no bundle: it searches the archive and fetches its
        /// headers itself, and it records in CredentialValidationFailed whether connect and login
        /// worked.
        /// </summary>
        internal static void PurgeArchivedMessages(Mailbox mailbox)
        {
            try
            {
                log.Debug("Entering PurgeArchivedMessages");
                if (string.IsNullOrEmpty(mailbox.Username))
                    throw new ArgumentNullException("mailbox.Username");
                if (string.IsNullOrEmpty(mailbox.Password) && !mailbox.MailboxType.Equals(MailboxType.ImapOAuth))
                    throw new ArgumentNullException("mailbox.Password");
                if (string.IsNullOrEmpty(mailbox.Server))
                    throw new ArgumentNullException("mailbox.Server");
                if (string.IsNullOrEmpty(mailbox.ArchiveMailbox))
                    throw new ArgumentNullException("mailbox.ArchiveMailbox");
                // Values below 1 throw; a PurgeDays of 0 would put the cutoff at the current time,
                // so nearly every archived message would qualify.
                if (mailbox.PurgeDays < 1)
                    throw new ArgumentOutOfRangeException("mailbox.PurgeDays");

                log.Info("Purging messages from " + mailbox.ArchiveMailbox + " older than " + mailbox.PurgeDays + " days.");

                if(!ValidateAccessToken(mailbox))
                {
                    log.InfoFormat("Access token validation failed for the user {0}", mailbox.Username);
                    return;
                }

                using (Imap imap = new Imap())
                {
                    FaxMailRetriever.SetCkxImap(imap);
                    imap.Port = mailbox.ImapPort;
                    imap.Ssl = mailbox.UseSSL;
                    if (!string.IsNullOrEmpty(mailbox.Domain))
                    {
                        imap.Domain = mailbox.Domain;
                    }
                    imap.AuthMethod = mailbox.AuthType;
                    log.Info("Connecting to email server: " + mailbox.Server);
                    if (imap.Connect(mailbox.Server) == false)
                    {
                        log.Error("Failed to connect to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        // Unlike the other methods, a failed connect here marks the mailbox's
                        // credentials as failed, the same as a failed login below.
                        mailbox.CredentialValidationFailed = true;
                        return;
                    }

                    string credential;
                    if (mailbox.MailboxType == MailboxType.Imap)
                    {
                        credential = mailbox.Password;
                    }
                    else
                    {
                        credential = mailbox.AccessToken;
                    }
                    log.Info("Logging in to server: " + mailbox.Server + " with username: " + mailbox.Username);
                    if (imap.Login(mailbox.Username, credential) == false)
                    {
                        log.Error("Failed to login to imap server: " + mailbox.Server);
                        log.Error("Error Message: " + imap.LastErrorText);
                        mailbox.CredentialValidationFailed = true;
                        return;
                    }

                    // A successful login clears the flag, even for a password mailbox that
                    // ValidateAccessToken did not touch.
                    mailbox.CredentialValidationFailed = false;

                    // The archive folder is created if missing so that the select below can
                    // succeed; a failed create stops the service as in ArchiveMessages.
                    if (imap.ExamineMailbox(mailbox.ArchiveMailbox) == false)
                    {
                        log.Info("ArchiveMailbox: " + mailbox.ArchiveMailbox + " does not exist. Creating mailbox");
                        if (imap.CreateMailbox(mailbox.ArchiveMailbox) == false)
                        {
                            log.Error("Error creating archive folder");
                            log.Error("Error Message: " + imap.LastErrorText);

                            Mailboxes mailboxes = imap.ListMailboxes("", "*");
                            log.Info("Listing out folder list for diagnostic information");
                            for (int i = 0; i < mailboxes.Count; i++)
                            {
                                log.Info(mailboxes.GetName(i));
                            }

                            log.Fatal("Fatal Error. Archive folder is critical to avoid duplicate processing attempts");
                            log.Fatal("Stopping Service");
                            Program.FaxServices.Stop();
                            Program.FaxServices.RequestAdditionalTime(5000);
                            return;
                        }
                    }

                    log.Info("Selecting archive folder: " + mailbox.ArchiveMailbox);
                    // The archive folder, not the Inbox, is selected because both the search and
                    // the expunge below must act on it.
                    if (imap.SelectMailbox(mailbox.ArchiveMailbox) == false)
                    {
                        log.Error("Failed to select archive folder:" + mailbox.ArchiveMailbox);
                        log.Error("Imap Error Message: " + imap.LastErrorText);
                        return;
                    }

                    // Every archived message is searched by UID; the age filtering happens on the
                    // client after the headers arrive.
                    MessageSet set = imap.Search("ALL", true);

                    if (set == null)
                    {
                        log.Warn("No messags returned from server.");
                        log.Warn("Imap Response: " + imap.LastErrorText);
                        return;
                    }

                    // Headers alone supply EmailDate and the ckx-imap-uid header, so no message
                    // bodies are downloaded for messages that are only checked.
                    EmailBundle emailBundle = imap.FetchHeaders(set);
                    if(emailBundle == null)
                    {
                        log.Error("Error retrieving email bundle.");
                        log.Error("Imap response: " + imap.LastErrorText);
                        return;
                    }

                    log.Info("Processing email bundle. Message Count: " + emailBundle.MessageCount);
                    for (int i = 0; i < emailBundle.MessageCount; i++)
                    {
                        log.Debug("Getting message index: " + i + " from bundle.");
                        Email email = emailBundle.GetEmail(i);

                        // The cutoff is the current local time minus PurgeDays and is worked out
                        // again for each message. With PurgeDays 30, a message dated 31 days ago
                        // falls before the cutoff and is flagged, while one dated 29 days ago is
                        // kept.
                        if (email.EmailDate < DateTime.Now.AddDays(-(mailbox.PurgeDays)))
                        {
                            log.Info("Message Date: " + email.EmailDate + " is older than purge days. Deleting message.");
                            log.Debug("Getting header field ckx-imap-uid");
                            if (String.IsNullOrEmpty(email.GetHeaderField("ckx-imap-uid")))
                            {
                                log.Error("Error obtaining header ckx-imap-uid");
                                log.Error("Imap Server Error: " + imap.LastErrorText);
                                // A message without the UID header is skipped here and stays in
                                // the archive.
                                continue;
                            }

                            uint messageId = Convert.ToUInt32(email.GetHeaderField("ckx-imap-uid"));
                            log.Debug("Header value for ckx-imap-uid: " + messageId);

                            log.Info("Setting Delete flag on messageId: " + messageId);
                            if (imap.SetFlag(messageId, true, "Deleted", 1) == false)
                            {
                                log.Error("Error setting Deleted flag on messageId: " + messageId);
                                log.Error("Imap Server Error: " + imap.LastErrorText);
                            }
                        }
                    }
                    log.Info("Expunging messages from: " + mailbox.ArchiveMailbox);
                    // Removes every flagged message from the archive folder and closes it.
                    imap.ExpungeAndClose();
                    log.Info("Disconnecting from server");
                    imap.Disconnect();
                }
            }

            finally
            {
                log.Debug("Exiting PurgeArchivedMessages");
            }
        }
        /// <summary>
        /// A single logger for the whole class, created by a static field initializer and named
        /// ImapClient in the log output.
        /// </summary>
        static log4net.ILog log = log4net.LogManager.GetLogger("ImapClient");
	}
}

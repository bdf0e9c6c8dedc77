/*
 * Talks to the IWS inbound web service for a Mailbox. It signs in or checks the mailbox's access
 * token through AuthenticationService, lists the inbound fax items, downloads them one request per
 * item, and removes items from the server. Token and credential state lives on the Mailbox:
 * successful sign-ins and token refreshes write the token, its expiry fields and IsTokenUpdated
 * back to it, and failures set CredentialValidationFailed. GetFaxDocuments validates the token
 * before any service call, and signs in again once if the list call reports an invalid token.
 * Downloads that throw are tracked in a static dictionary, which ShouldMessageBeSkipped uses to
 * space retries by a cool-off period and, past a maximum count, to delete the item from the
 * server.
 */
using System;
using System.Collections.Generic;
using log4net;
using MisaTix.IWS.IWSService;
using System.Reflection;
using System.Linq;

namespace FaxAssist
{
    /// <summary>
    /// Static, with no instance state; the failed-download dictionary is the only state carried
    /// from one call to the next.
    /// </summary>
    static class IWSClient
    {
        /// <summary>
        /// Error code in a failed list response that makes GetFaxDocuments sign in again and repeat
        /// the list call once.
        /// </summary>
        private const int InvalidAccessTokenErrorCode = -486;
        /// <summary>
        /// Error code in a failed list response that sets the mailbox's CredentialValidationFailed
        /// flag.
        /// </summary>
        private const int LoginFailureErrorCode = 103;

        private static readonly ILog log = LogManager.GetLogger("IWSClient");
        /// <summary>
        /// Keyed by inbound item id alone, not by mailbox, and kept for the life of the process.
        /// The tuple holds how many retries ShouldMessageBeSkipped has granted and when the last
        /// retry, or the first failure, happened. An entry is added only on a retriable exception,
        /// and removed only on a successful download or a successful server delete.
        /// </summary>
        internal static Dictionary<string, (int retryCount, DateTime lastAttemptDateTime)> faxMessageListFailedToDownload = new Dictionary<string, (int retryCount, DateTime lastAttemptDateTime)>();
        /// <summary>
        /// Chooses a full sign-in or a token check by whether the mailbox already has a token, and
        /// returns nothing. The outcome is read from mailbox.CredentialValidationFailed. Exceptions
        /// other than the wrong-username-or-password case propagate to the caller.
        /// </summary>
        public static async System.Threading.Tasks.Task ValidCredentials(Mailbox mailbox)
        {
            using (IGetInboundItemList fsWebService = new InboundWS())
            {
                fsWebService.Url = mailbox.Server;

                log.InfoFormat("Validating inbound web service credentials for username: {0}, server: {1}", mailbox.Username, mailbox.Server);

                // The user has never signed in, so use OAuth to sign in and get an access token
                // If we have an access token, then just validate it
                if (string.IsNullOrEmpty(mailbox.AccessToken))
                    await ValidateCredentialsOAuth(mailbox);
                else
                    await ValidateAccessToken(mailbox);
            }
        }

        /// <summary>
        /// Retrieves a list of fax documents available for the current user account
        /// </summary>
        /// <param name="mailbox">The mailbox that we're retrieving faxes for</param>
        /// <returns>A list of fax documents to download</returns>
        public static async System.Threading.Tasks.Task<List<FaxDocument>> GetFaxDocuments(Mailbox mailbox)
        {
            // Returned as it stands, often empty, on every early exit, so an empty inbox and a
            // failure look alike to the caller except through the logs and the mailbox flags.
            List<FaxDocument> faxDocuments = new List<FaxDocument>();

            try
            {
                log.DebugFormat("{0} - Entering Procedure", nameof(GetFaxDocuments));

                log.InfoFormat("Retrieving list of fax document(s) available for download");

                // A false result has already set CredentialValidationFailed inside
                // ValidateAccessToken. If the check throws, the exception leaves this method and
                // the finally block still logs the exit.
                if (!await ValidateAccessToken(mailbox))
                {
                    log.InfoFormat("Access token validation failed for the user {0}", mailbox.Username);
                    return faxDocuments;
                }

                using (InboundWS getInboundItemList = new InboundWS())
                {
                    getInboundItemList.Url = mailbox.Server;

                    // Add authorization header
                    getInboundItemList.AddCustomHeader("Authorization", "Bearer " + mailbox.AccessToken);

                    // The same Authentication object is reused for the list call, the retried list
                    // call and every per-item download.
                    Authentication authentication = new Authentication();
                    authentication.UserId = mailbox.Username;
                    GetInboundItemListRequest getInboundItemListRequest = new GetInboundItemListRequest();
                    getInboundItemListRequest.ArchivedItems = false;
                    // The window runs from DateTime.MinValue to one day ahead of now, so every
                    // non-archived item is listed, capped only by MaxItems.
                    getInboundItemListRequest.StartDate = DateTime.MinValue;
                    getInboundItemListRequest.EndDate = DateTime.Now.AddDays(1);
                    // MaxMessages must fit in a signed 16-bit value (at most 32767), or
                    // Convert.ToInt16 throws an OverflowException.
                    getInboundItemListRequest.MaxItems = Convert.ToInt16(mailbox.MaxMessages);

                    log.InfoFormat("Attempting for first time to retrieve the faxes for the account : {0}", mailbox.Username);
                    GetInboundItemListResponse getInboundItemListResponse = getInboundItemList.GetInboundItemList(authentication, getInboundItemListRequest);

                    // Handling the token expiry in the middle of retrieving Fax Documents.
                    if (!getInboundItemListResponse.Success && getInboundItemListResponse.Messages[0].ErrorCode == InvalidAccessTokenErrorCode)
                    {
                        log.ErrorFormat("Retrieval of fax documents has been failed in first attempt for the user {0} due to invalid access token", mailbox.Username);
                        log.InfoFormat("Performing retry attempt for the account {0}", mailbox.Username);

                        // Clear access token
                        getInboundItemList.CustomHeaders.Clear();
                        // If the sign-in throws, the error is logged with its details. The first
                        // failed response is kept and reported by the check below, so the method
                        // still returns an empty list rather than throwing.
                        try
                        {
                            // If the sign-in is refused without throwing, the mailbox token is
                            // unchanged and the second request below carries the old token. Its
                            // failure is then reported by the check that follows.
                            await ValidateCredentialsOAuth(mailbox);
                            log.InfoFormat("Obtained new access token for the account {0}", mailbox.Username);
                            // The headers were cleared above, so this is the only Authorization
                            // header on the second request.
                            getInboundItemList.AddCustomHeader("Authorization", "Bearer " + mailbox.AccessToken);
                            log.InfoFormat("Attempting for second time to retrieve the faxes for the account : {0}", mailbox.Username);
                            getInboundItemListResponse = getInboundItemList.GetInboundItemList(authentication, getInboundItemListRequest);
                        }
                        catch (Exception exception)
                        {
                            log.Error(string.Format("Error occured during obtaining new access token for the acount {0}", mailbox.Username), exception);
                        }
                    }

                    // Reached with the first response if no retry was made or the sign-in threw;
                    // otherwise it is reached with the second response.
                    if (!getInboundItemListResponse.Success)
                    {
                        WSError error = getInboundItemListResponse.Messages[0];

                        // Only this code sets the credential flag here; an invalid-token code that
                        // survived the retry is just logged.
                        if (error.ErrorCode == LoginFailureErrorCode)
                        {
                            log.ErrorFormat("User credentials are invalid, setting mailbox.CredentialsValidationFailed to true. The credentials will need to be corrected to enable this account.");
                            mailbox.CredentialValidationFailed = true;
                        }

                        log.ErrorFormat("Error retrieving fax document list. Error Code: {0} Error Description: {1}", error.ErrorCode, error.ErrorDescription);

                        return faxDocuments;
                    }

                    if (getInboundItemListResponse.InboundItemCount < 1)
                    {
                        log.InfoFormat("No documents available for retrieval");
                        return faxDocuments;
                    }

                    log.InfoFormat("{0} document(s) returned", getInboundItemListResponse.InboundItemCount);

                    // Each id gets its own request and its own InboundWS instance, so a failing
                    // item skips only itself. Each header uses mailbox.AccessToken as it stands
                    // after any sign-in above.
                    foreach (string inboundItemId in getInboundItemListResponse.InboundItemIDs)
                    {
                        log.InfoFormat("Retrieving fax document with ID: {0}", inboundItemId);

                        // Before returning, ShouldMessageBeSkipped may raise the item's retry
                        // count and timestamp, or delete the item from the server.
                        if (!ShouldMessageBeSkipped(inboundItemId, mailbox))
                        {
                            try
                            {
                                using (InboundWS downloadInboundItemList = new InboundWS())
                                {
                                    downloadInboundItemList.Url = mailbox.Server;
                                    downloadInboundItemList.AddCustomHeader("Authorization", "Bearer " + mailbox.AccessToken);
                                    GetInboundItemsByIDExRequest getInboundItemsByIDExRequest = new GetInboundItemsByIDExRequest
                                    {
                                        InboundItemIDs = new string[] { inboundItemId }
                                    };

                                    GetInboundItemsByIDExResponse getInboundItemsByIDExResponse = downloadInboundItemList.GetInboundItemsByIDEx(authentication, getInboundItemsByIDExRequest);

                                    // This check and the two below it only log and move on. They
                                    // don't touch the failed-download dictionary, so such an item
                                    // is requested again on the next call with no cool-off and no
                                    // retry limit.
                                    if (!getInboundItemsByIDExResponse.Success)
                                    {
                                        WSError error = getInboundItemsByIDExResponse.Messages[0];
                                        log.ErrorFormat("Error retrieving fax documents. Error Code: {0} Error Description: {1}", error.ErrorCode, error.ErrorDescription);
                                        continue;
                                    }

                                    // One id is requested per call, so a FailureCount of 1 means
                                    // that id failed.
                                    if (getInboundItemsByIDExResponse.FailureCount == 1)
                                    {
                                        WSError error = getInboundItemsByIDExResponse.Messages[0];
                                        log.ErrorFormat("Failed to retrieve messageId: {0}, Code: {1}, Description: {2}", inboundItemId, error.ErrorCode, error.ErrorDescription);
                                        continue;
                                    }

                                    if (getInboundItemsByIDExResponse.InboundItemCount < 1)
                                    {
                                        log.ErrorFormat("While the server indicated {0} documents were available. No document was returned", getInboundItemListResponse.InboundItemCount);
                                        continue;
                                    }

                                    log.InfoFormat("Successfully retrieved document for MessaegId: {0}", inboundItemId);

                                    // Only the first returned item is used, which matches the
                                    // single id requested.
                                    InboundItemEx inboundItemEx = getInboundItemsByIDExResponse.InboundItems[0];
                                    InboundItemDocumentEx inboundItemDocumentEx = inboundItemEx.Document;

                                    // Compared through ToLower, so "Fax" and "FAX" also pass. Any
                                    // other type is skipped and is not added to the failed list.
                                    if (inboundItemDocumentEx.ContentType.ToLower() != "fax")
                                    {
                                        log.WarnFormat("Content Type: {0} is not a fax. Skipping", inboundItemDocumentEx.ContentType);
                                        continue;
                                    }

                                    log.InfoFormat("Creating fax document for MessageId: {0}", inboundItemDocumentEx.MessageID);

                                    // If the FaxDocument constructor throws, the catch below
                                    // records the id as a retriable failure.
                                    FaxDocument faxDocument = new FaxDocument(inboundItemEx, mailbox);

                                    log.InfoFormat("Fax document with MessageId: {0} added to list", inboundItemDocumentEx.MessageID);
                                    faxDocuments.Add(faxDocument);

                                    // A successful download clears any earlier failure record, so
                                    // a later failure starts counting again from zero.
                                    if (faxMessageListFailedToDownload.ContainsKey(inboundItemId))
                                    {
                                        faxMessageListFailedToDownload.Remove(inboundItemId);
                                        log.InfoFormat("Fax message downloaded successfully, Removing it from failed message list MessageId: " + inboundItemId);
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                // An existing entry is left unchanged, because
                                // ShouldMessageBeSkipped already raised its count and timestamp
                                // before this retry. A new failure starts at (0, now).
                                if (ConsiderFailureForDownload(exception))
                                {
                                    if (!faxMessageListFailedToDownload.ContainsKey(inboundItemId))
                                        faxMessageListFailedToDownload.Add(inboundItemId, (0, DateTime.Now));
                                    log.Error(string.Format("Error downloading message for User:{0} MessageId:{1} FailedRetryCount:{2} MaximumRetryCount:{3}", mailbox.AccountName, inboundItemId, faxMessageListFailedToDownload[inboundItemId].retryCount, ConfigSettings.MessageDownloadFailureMaxAttempts), exception);
                                }
                                else
                                {
                                    // WebExceptions are only logged, so the item is tried again on
                                    // the next call as if it had never failed.
                                    log.Error("Error downloading message for User:" + mailbox.AccountName + " MessageId:" + inboundItemId, exception);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                log.DebugFormat("{0} - Exiting Procedure", nameof(GetFaxDocuments));
            }

            return faxDocuments;
        }

        /// <summary>
        /// Returns true when the item should not be downloaded on this pass; ids with no entry are
        /// never skipped. Example with MessageDownloadFailureMaxAttempts = 3 and a 5-minute
        /// cool-off (300 s): a first failure stores (0, t0). A pass at t0+200 s skips, with 100 s
        /// left. At t0+301 s the entry becomes (1, now) and the download proceeds. After three
        /// failed retries the count is 3, so the next pass deletes the item and skips it, giving at
        /// most four download attempts.
        /// </summary>
        private static bool ShouldMessageBeSkipped(string inboundItemId, Mailbox mailbox)
        {
            bool skip = false;
            if (faxMessageListFailedToDownload.ContainsKey(inboundItemId))
            {
                var failedCount = faxMessageListFailedToDownload[inboundItemId].retryCount;
                // Whole seconds since the last attempt. The cast drops the fraction, so 300.9 s
                // counts as 300.
                var elaspedTime = (int)(DateTime.Now - faxMessageListFailedToDownload[inboundItemId].lastAttemptDateTime).TotalSeconds;
                // The limit is checked before the cool-off, so an item at the limit is deleted at
                // once without waiting out the cool-off.
                if (failedCount >= ConfigSettings.MessageDownloadFailureMaxAttempts)
                {
                    log.Warn(string.Format("Deleting message from server as it has exceeded the maximum download failure attempts:{0} User:{1} MessageId:{2}", ConfigSettings.MessageDownloadFailureMaxAttempts, mailbox.AccountName, inboundItemId));
                    try
                    {
                        // The delete goes through the private id-based overload, so it is not
                        // limited to documents marked processed. The message is removed from the
                        // server rather than left to fail again.
                        // The entry is dropped only once the server has deleted the message; if
                        // the delete fails or throws, the entry stays and the delete is tried
                        // again on the next pass.
                        if (DeleteFaxDocuments(mailbox, new List<string> { inboundItemId }))
                        {
                            faxMessageListFailedToDownload.Remove(inboundItemId);
                        }
                    }
                    catch (Exception exception)
                    {
                        log.Error("Error deleting message from IWS server User:" + mailbox.AccountName + " MessageId:" + inboundItemId, exception);
                    }

                    // The item is skipped whether or not the delete succeeded.
                    skip = true;
                }
                else if (elaspedTime <= ConfigSettings.MessageDownloadFailureCoolOffPeriod * 60)
                {
                    // Used only to log the clock time of the next allowed retry.
                    var remainingWaitPeriod = ConfigSettings.MessageDownloadFailureCoolOffPeriod * 60 - elaspedTime;
                    log.Info(string.Format("Skipping this message download, as its recently tried, next retry will be after time {0} User:{1} MessageId:{2} RetryCount(Current/Max):{3}/{4}", DateTime.Now.AddSeconds(remainingWaitPeriod).ToString("HH:mm:ss"), mailbox.AccountName, inboundItemId, faxMessageListFailedToDownload[inboundItemId].retryCount, ConfigSettings.MessageDownloadFailureMaxAttempts));
                    skip = true;
                }
                else
                {
                    // The retry is counted and time-stamped before the download, so a retry that
                    // fails needs no further update in the catch block of GetFaxDocuments.
                    faxMessageListFailedToDownload[inboundItemId] = (faxMessageListFailedToDownload[inboundItemId].retryCount + 1, DateTime.Now);
                    log.Info(string.Format("Retry downloading failed fax message for User:{0} MessageId:{1} RetryCount(Current/Max):{2}/{3} CoolOfElaspedTime(Current/Max):{4}/{5} Seconds", mailbox.AccountName, inboundItemId, faxMessageListFailedToDownload[inboundItemId].retryCount, ConfigSettings.MessageDownloadFailureMaxAttempts, elaspedTime, ConfigSettings.MessageDownloadFailureCoolOffPeriod * 60));
                }
            }

            return skip;
        }

        /// <summary>
        /// Returns false only for WebException and any type derived from it. Every other exception
        /// counts toward the retry limit.
        /// </summary>
        private static bool ConsiderFailureForDownload(Exception ex)
        {
            bool retriable = true;
            if (ex is System.Net.WebException)
            {
                retriable = false;
            }
            return retriable;
        }

        /// <summary>
        /// Signs in with the mailbox's username and password. On success it copies the new token
        /// and its expiry fields onto the mailbox and clears the credential flag. A refused
        /// sign-in, or a wrong-username-or-password error, sets CredentialValidationFailed and
        /// returns normally; any other error is logged and rethrown.
        /// </summary>
        private static async System.Threading.Tasks.Task ValidateCredentialsOAuth(Mailbox mailbox)
        {
            try
            {
                log.DebugFormat("{0} - Entering Procedure", nameof(ValidateCredentialsOAuth));

                log.InfoFormat("Validating credentials using OAuth");
                AuthenticationService.UserAuthentication user = new AuthenticationService.UserAuthentication
                {
                    Username = mailbox.Username,
                    Password = mailbox.Password
                };

                if (await AuthenticationService.AuthenticationService.AuthenticateAndGetAccessToken(user))
                {
                    log.InfoFormat("Authenticated successfully for the user {0}", mailbox.Username);
                    mailbox.AccessToken = user.AccessToken;
                    mailbox.AccessTokenExpiresAt = user.AccessTokenExpiresAt;
                    mailbox.AccessTokenExpiresIn = user.AccessTokenExpiresIn;
                    mailbox.IsTokenUpdated = true;
                    mailbox.CredentialValidationFailed = false;
                }
                else
                {
                    mailbox.CredentialValidationFailed = true;
                }
            }
            catch (AuthenticationService.AuthenticationServiceException authException)
            {
                log.Error("ValidateCredentialsOAuth - " + authException);
                // The wrong-credentials case is told apart by comparing the service's message text
                // for the error code with this exact string.
                if (AuthenticationService.AuthenticationService.GetErrorMessage(authException.ErrorCode, "Credentials Validation Failed") == "Credentials validation failed due to wrong username or password")
                {
                    log.DebugFormat("Credentials supplied for account : {0} are invalid.", mailbox.AccountName);
                    log.DebugFormat("Error Code : {0}, Error Message : {1}", Convert.ToString(authException.ErrorCode), Convert.ToString(authException.Message));
                    mailbox.CredentialValidationFailed = true;
                }
                else
                {
                    log.Error("Error while validating credentials using OAuth: " + authException.Message);
                    log.Error("Exception Information", authException);

                    // throw; rethrows the same exception with its original stack trace.
                    throw;
                }
            }
            catch (Exception exception)
            {
                // This general catch must follow the AuthenticationServiceException catch. An
                // exception rethrown from that catch block is not caught a second time here.
                log.Error("Error while validating credentials using OAuth: " + exception.Message);
                log.Error("Exception Information", exception);

                throw;
            }
            finally
            {
                log.DebugFormat("{0} - Exiting Procedure", nameof(ValidateCredentialsOAuth));
            }
        }

        /// <summary>
        /// Passes the mailbox's current token and expiry to the service, which may hand back a
        /// different token in the same UserAuthentication object. Returns the service's verdict, or
        /// false for the wrong-username-or-password error.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> ValidateAccessToken(Mailbox mailbox)
        {
            try
            {
                log.DebugFormat("{0} - Entering Procedure", nameof(ValidateAccessToken));
                log.InfoFormat("Validating access token");

                AuthenticationService.UserAuthentication user = new AuthenticationService.UserAuthentication
                {
                    Username = mailbox.Username,
                    Password = mailbox.Password,
                    AccessToken = mailbox.AccessToken,
                    AccessTokenExpiresAt = mailbox.AccessTokenExpiresAt,
                    AccessTokenExpiresIn = mailbox.AccessTokenExpiresIn
                };

                bool isValid = await AuthenticationService.AuthenticationService.ValidateAccessToken(user);

                if (isValid)
                {
                    log.InfoFormat("Access token validated successfully for the user {0}", mailbox.Username);

                    // Only a changed token string is copied back, so IsTokenUpdated is set only
                    // when the service replaced the token.
                    if (mailbox.AccessToken != user.AccessToken)
                    {
                        log.InfoFormat("Updating new access token");
                        mailbox.AccessToken = user.AccessToken;
                        mailbox.AccessTokenExpiresAt = user.AccessTokenExpiresAt;
                        mailbox.AccessTokenExpiresIn = user.AccessTokenExpiresIn;
                        mailbox.IsTokenUpdated = true;
                    }

                    // Cleared on any valid token, so a mailbox flagged earlier is enabled again
                    // once its token checks out.
                    mailbox.CredentialValidationFailed = false;
                }
                else
                {
                    mailbox.CredentialValidationFailed = true;
                }

                return isValid;
            }
            catch (AuthenticationService.AuthenticationServiceException authException)
            {
                log.Error("ValidateAccessToken - " + authException);
                if (AuthenticationService.AuthenticationService.GetErrorMessage(authException.ErrorCode, "Credentials Validation Failed") == "Credentials validation failed due to wrong username or password")
                {
                    log.DebugFormat("Credentials supplied for account : {0} are invalid.", mailbox.AccountName);
                    log.DebugFormat("Error Code : {0}, Error Message : {1}", Convert.ToString(authException.ErrorCode), Convert.ToString(authException.Message));
                    mailbox.CredentialValidationFailed = true;
                    return false;
                }
                else
                {
                    log.Error("Error while validating access token: " + authException.Message);
                    log.Error("Exception Information", authException);
                    throw;
                }
            }
            catch (Exception exception)
            {
                log.Error("Error while validating access token: " + exception.Message);
                log.Error("Exception Information", exception);
                throw;
            }
            finally
            {
                log.DebugFormat("{0} - Exiting Procedure", nameof(ValidateAccessToken));
            }
        }

        /// <summary>
        /// Deletes processed fax documents from the server
        /// </summary>
        /// <param name="mailbox">The mailbox that the faxes belong to</param>
        /// <param name="faxDocuments">A list of faxes to be deleted</param>
        public static void DeleteFaxDocuments(Mailbox mailbox, List<FaxDocument> faxDocuments)
        {
            // Only documents with Processed set are sent for deletion. The private overload's
            // result is discarded, and its exceptions reach the caller because nothing here
            // catches them.
            List<string> faxDocumentsToDelete = new List<string>();

            try
            {
                // GetCurrentMethod().Name is the same for both overloads, so the enter and exit
                // lines don't show which overload ran.
                log.DebugFormat("{0} - Entering Procedure", MethodInfo.GetCurrentMethod().Name);

                foreach (FaxDocument faxDocument in faxDocuments)
                {
                    if (faxDocument.Processed)
                    {
                        log.InfoFormat("FaxDocument with MessageId: {0} to list of faxes to be deleted", faxDocument.MessageId);
                        faxDocumentsToDelete.Add(faxDocument.MessageId);
                    }
                    else
                    {
                        log.InfoFormat("FaxDocument with MessageId: {0} was not marked processed. Skipping deletion", faxDocument.MessageId);
                    }
                }

                // With no processed documents the list is empty, and the overload returns without
                // calling the server.
                DeleteFaxDocuments(mailbox, faxDocumentsToDelete);
            }
            finally
            {
                log.DebugFormat("{0} - Exiting Procedure", MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Returns true only when the list is empty, or when the server call succeeds with no
        /// per-item failure. ShouldMessageBeSkipped uses this result to decide whether to drop its
        /// entry.
        /// </summary>
        private static bool DeleteFaxDocuments(Mailbox mailbox, List<string> itemsToRemove)
        {
            try
            {
                log.DebugFormat("{0} - Entering Procedure", MethodInfo.GetCurrentMethod().Name);

                if (itemsToRemove.Count == 0)
                {
                    log.InfoFormat("No FaxDocuments to be deleted");
                    return true;
                }

                using (InboundWS removeInboundItemsList = new InboundWS())
                {
                    removeInboundItemsList.Url = mailbox.Server;

                    // Add authorization header
                    removeInboundItemsList.AddCustomHeader("Authorization", "Bearer " + mailbox.AccessToken);

                    // Uses mailbox.AccessToken as it stands; no token check or sign-in happens on
                    // this path.
                    Authentication auth = new Authentication();
                    auth.UserId = mailbox.Username;

                    RemoveInboundItemsByIDRequest removeInboundItemsByIDRequest = new RemoveInboundItemsByIDRequest();
                    removeInboundItemsByIDRequest.InboundItemIDs = itemsToRemove.ToArray();

                    log.InfoFormat("Executing RemoveInboundItemsByID");
                    RemoveInboundItemsByIDResponse removeInboundItemsByIDResponse = removeInboundItemsList.RemoveInboundItemsByID(auth, removeInboundItemsByIDRequest);

                    // A failed call logs every returned message, not just the first.
                    if (!removeInboundItemsByIDResponse.Success)
                    {
                        log.Error("Error deleting FaxDocuments from server.");
                        foreach (WSError error in removeInboundItemsByIDResponse.Messages)
                        {
                            log.ErrorFormat("Error Code: {0} Error Description {1}", error.ErrorCode, error.ErrorDescription);
                        }

                        return false;
                    }

                    // Any per-item failure makes the result false, even if some ids were removed.
                    // For the single-id call from ShouldMessageBeSkipped, this means that id was
                    // not deleted.
                    if (removeInboundItemsByIDResponse.FailureCount > 0)
                    {
                        if (removeInboundItemsByIDResponse.FailureCount == removeInboundItemsByIDRequest.InboundItemIDs.Length)
                        {
                            log.Error("All FaxDocuments requested to be deleted failed");
                        }
                        else
                        {
                            log.Error("One ore more FaxDocuments failed to be deleted");
                        }

                        // FailedItemIDs is used only to log which of the requested ids were
                        // removed.
                        List<string> failed_ids = new List<string>(removeInboundItemsByIDResponse.FailedItemIDs);

                        foreach (string documentId in itemsToRemove)
                        {
                            if (!failed_ids.Contains(documentId))
                            {
                                log.InfoFormat("Successfully deleted FaxDocument with MessageId: {0}", documentId);
                            }
                        }

                        foreach (WSError error in removeInboundItemsByIDResponse.Messages)
                        {
                            // Messages with ErrorCode 0 are left out of the error log.
                            if (error.ErrorCode != 0)
                            {
                                log.ErrorFormat("FaxDocument delete failed with Error Code: {0} Error Description: {1}", error.ErrorCode, error.ErrorDescription);
                            }
                        }

                        return false;
                    }

                    log.InfoFormat("Successfully deleted all FaxDocuments from server");

                    foreach (string documentId in itemsToRemove)
                    {
                        log.InfoFormat("Successfully deleted FaxDocument with MessageId: {0}", documentId);
                    }
                }
                // Reached after the using block has disposed the service object; the finally block
                // still logs the exit.
                return true;
            }
            finally
            {
                log.DebugFormat("{0} - Exiting Procedure", MethodInfo.GetCurrentMethod().Name);
            }
        }
    }
}

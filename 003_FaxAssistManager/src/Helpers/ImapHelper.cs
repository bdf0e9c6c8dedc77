using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace FaxAssistManager.Helpers
{
    /// <summary>
    /// Signs IMAP OAuth accounts in through the sign-in service; one instance serves the whole Manager, so a
    /// sign-in that the user cancels in one window is cancelled everywhere.
    /// </summary>
    public class ImapHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ImapHelper));

        private static readonly ImapHelper instance = new ImapHelper();

        private CancellationTokenSource cancellation = new CancellationTokenSource();

        public static ImapHelper GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Gives the account's access token: the saved one while it is valid, else a renewed one or one from a new
        /// sign-in, which is put back into the account (IsTokenUpdated). Empty when sign-in fails or is cancelled.
        /// </summary>
        public async Task<string> RetrieveAccessToken(FaxAccount faxAccount)
        {
            AccountInfo accountInfo = faxAccount.AccountInfo;
            AuthenticationService.UserAuthentication user = new AuthenticationService.UserAuthentication
            {
                Username = accountInfo.Username,
                Password = accountInfo.Password,
                AccessToken = accountInfo.AccessToken,
                AccessTokenExpiresAt = accountInfo.AccessTokenExpiresAt,
                AccessTokenExpiresIn = accountInfo.AccessTokenExpiresIn,
                RefreshToken = accountInfo.RefreshToken
            };

            CancellationTokenSource current = new CancellationTokenSource();
            cancellation = current;
            Task<bool> signIn = Task.Run(() => AuthenticationService.ImapAuthenticationService.GetInstance().ValidateAccessToken(user)
                || AuthenticationService.AuthenticationService.AuthenticateAndGetAccessToken(user).Result);

            if (await Task.WhenAny(signIn, Task.Delay(Timeout.Infinite, current.Token)) != signIn)
            {
                log.InfoFormat("Sign-in of {0} cancelled", accountInfo.Username);
                return string.Empty;
            }

            try
            {
                if (!await signIn)
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while signing in " + accountInfo.Username, ex);
                return string.Empty;
            }

            if (user.AccessToken != accountInfo.AccessToken)
            {
                log.InfoFormat("New access token for {0}", accountInfo.Username);
                accountInfo.AccessToken = user.AccessToken;
                accountInfo.AccessTokenExpiresAt = user.AccessTokenExpiresAt;
                accountInfo.AccessTokenExpiresIn = user.AccessTokenExpiresIn;
                accountInfo.RefreshToken = user.RefreshToken;
                accountInfo.IsTokenUpdated = true;
            }

            return user.AccessToken;
        }

        /// <summary>Stops waiting for the pending sign-in.</summary>
        public void CancelAuthentication()
        {
            cancellation.Cancel();
        }
    }
}

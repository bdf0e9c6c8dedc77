// Stand-in for the provider's sign-in service client (AuthenticationService): it signs a user in against a local
// users file and issues an access token, a JWT signed HMAC-SHA256. App settings of the running exe:
// AuthUsersFile (lines "username:password", default auth-users.txt beside the exe) and AuthSigningKey (required).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AuthenticationService
{
    public class UserAuthentication
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string AccessToken { get; set; }

        public DateTimeOffset AccessTokenExpiresAt { get; set; }

        public int AccessTokenExpiresIn { get; set; }

        public string RefreshToken { get; set; }
    }

    public class AuthenticationServiceException : Exception
    {
        public AuthenticationServiceException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public static class AuthenticationService
    {
        private const int WrongCredentials = 1;
        private const int NotConfigured = 2;
        private const int TokenLifetime = 3600;

        private static readonly Dictionary<int, string> errorMessages = new Dictionary<int, string>
        {
            { WrongCredentials, "Credentials validation failed due to wrong username or password" },
            { NotConfigured, "The sign-in service is not configured" }
        };

        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>The message of a sign-in error code; defaultMessage for a code it does not know.</summary>
        public static string GetErrorMessage(int errorCode, string defaultMessage)
        {
            string message;
            return errorMessages.TryGetValue(errorCode, out message) ? message : defaultMessage;
        }

        /// <summary>Signs the user in with Username and Password and fills in the token fields; throws
        /// AuthenticationServiceException for an unknown user or an empty or wrong password.</summary>
        public static Task<bool> AuthenticateAndGetAccessToken(UserAuthentication user)
        {
            byte[] key = SigningKey();
            if (string.IsNullOrEmpty(user.Password) || !PasswordMatches(user.Username, user.Password))
                throw new AuthenticationServiceException(WrongCredentials, errorMessages[WrongCredentials]);

            DateTimeOffset now = DateTimeOffset.Now;
            long issuedAt = now.ToUnixTimeSeconds();
            string content = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "."
                + Base64Url(Encoding.UTF8.GetBytes("{\"sub\":" + json.Serialize(user.Username) + ",\"iat\":" + issuedAt + ",\"exp\":" + (issuedAt + TokenLifetime) + "}"));
            user.AccessToken = content + "." + Sign(content, key);
            user.AccessTokenExpiresIn = TokenLifetime;
            user.AccessTokenExpiresAt = now.AddSeconds(TokenLifetime);
            byte[] refreshToken = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(refreshToken);
            }
            user.RefreshToken = Base64Url(refreshToken);
            return Task.FromResult(true);
        }

        /// <summary>True when AccessToken carries a valid signature, was issued to Username and has not expired.
        /// An expired token is renewed in place by signing in again when the caller holds the password.</summary>
        public static Task<bool> ValidateAccessToken(UserAuthentication user)
        {
            long? expires = VerifiedExpiry(user.AccessToken, user.Username, SigningKey());
            if (expires == null)
                return Task.FromResult(false);
            if (expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return Task.FromResult(true);
            if (string.IsNullOrEmpty(user.Password))
                return Task.FromResult(false);
            return AuthenticateAndGetAccessToken(user);
        }

        private static long? VerifiedExpiry(string token, string username, byte[] key)
        {
            string[] parts = (token ?? "").Split('.');
            if (parts.Length != 3 || parts[2] != Sign(parts[0] + "." + parts[1], key))
                return null;
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
                Dictionary<string, object> claims = json.DeserializeObject(payload) as Dictionary<string, object>;
                object subject, expires;
                if (claims == null || !claims.TryGetValue("sub", out subject) || !claims.TryGetValue("exp", out expires)
                    || !string.Equals(subject as string, username, StringComparison.OrdinalIgnoreCase))
                    return null;
                return Convert.ToInt64(expires);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException)
            {
                return null;
            }
        }

        private static byte[] SigningKey()
        {
            string key = ConfigurationManager.AppSettings["AuthSigningKey"];
            if (string.IsNullOrEmpty(key))
                throw new AuthenticationServiceException(NotConfigured, "Sign-in refused: the application setting AuthSigningKey is not set");
            return Encoding.UTF8.GetBytes(key);
        }

        private static bool PasswordMatches(string username, string password)
        {
            string path = ConfigurationManager.AppSettings["AuthUsersFile"];
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(path) ? "auth-users.txt" : path);
            if (!File.Exists(path))
                throw new AuthenticationServiceException(NotConfigured, "Sign-in refused: the users file " + path + " does not exist");
            foreach (string line in File.ReadAllLines(path))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), (username ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1) == password;
            }
            return false;
        }

        private static string Sign(string content, byte[] key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(content)));
            }
        }

        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>The sign-in service as the IMAP OAuth mailboxes use it.</summary>
    public class ImapAuthenticationService
    {
        private static readonly ImapAuthenticationService instance = new ImapAuthenticationService();

        public static ImapAuthenticationService GetInstance()
        {
            return instance;
        }

        public bool ValidateAccessToken(UserAuthentication user)
        {
            return AuthenticationService.ValidateAccessToken(user).Result;
        }
    }
}

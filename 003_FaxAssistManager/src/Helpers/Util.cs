/*
 * Small independent helpers for the manager UI: finding the install folder, checking for an open
 * window type, validating e-mail text, probing internet reachability and giving the service status
 * as display text.
 */
using FaxAssistManager.Controllers;
using log4net;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows;

namespace FaxAssistManager.Helpers
{
    public static class Util
    {
        internal const string accessTokenKey = "YOUR_ACCESS_TOKEN_KEY";

        private static readonly ILog log = LogManager.GetLogger(typeof(Util));

        /// <summary>
        /// Always ends with a separator, so callers can append a file name directly. The Manager is
        /// installed in the service's folder.
        /// </summary>
        internal static string GetExecutionDirectory()
        {
            return FaxAssist.Util.GetExecutionDirectory();
        }

        /// <summary>
        /// True when any window in Application.Current.Windows is a T.
        /// </summary>
        internal static bool IsWindowOpen<T>()
        {
            return Application.Current.Windows.OfType<T>().Any();
        }
              

        static Regex emailAddressRegex = new Regex(@"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$", RegexOptions.Compiled | RegexOptions.IgnoreCase, Common.RegexMatchTimeoutSecond);
        public static bool IsValidEmail(string emailAddress)
        {
            return emailAddressRegex.IsMatch(emailAddress);
        }

        /// <summary>
        /// Tests only one public host. Opening the response stream is enough, and any exception
        /// yields false.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new WebClient())
                using (client.OpenRead("https://www.google.com"))
                    return true;
            }
            catch
            {
                log.Error("No internet connection");
                return false;
            }
        }

        /// <summary>
        /// Spells out the four pending states with a space; every other status uses its enum name,
        /// e.g. Running.
        /// </summary>
        public static string GetServiceStatus()
        {
            var status = FaxAssistServiceController.ServiceController.Status;
            switch (status)
            {
                case ServiceControllerStatus.ContinuePending: return "Continue Pending";
                case ServiceControllerStatus.PausePending: return "Pause Pending";
                case ServiceControllerStatus.StartPending: return "Start Pending";
                case ServiceControllerStatus.StopPending: return "Stop Pending";
                default: return FaxAssistServiceController.ServiceController.Status.ToString();
            }
        }

    }
}

/*
 * Static helpers on the partial Common class that report the state of the local Windows service
 * through FaxAssistServiceController and read operating system details from WMI. The service
 * helpers treat a null ServiceController as "not installed" and return either the literal "not
 * Installed" or false. Each of the two OS queries opens its own CIMV2 scope on the local machine
 * with impersonation, runs one Win32_OperatingSystem query, and returns from the first non-null
 * result. DayPlural is a small suffix helper for day counts.
 */
using System;
using System.Management;
using log4net;
using FaxAssistManager.Helpers;
using FaxAssistManager.Constants;
using System.IO;
using System.Linq;
using FaxAssistManager.Controllers;
using System.Windows.Forms;
using System.Windows;

namespace FaxAssistManager
{
    public static partial class Common
    {

        #region Local Services definitions

        public static bool IsLocalServiceInstalled()
        {
            return FaxAssistServiceController.IsServiceInstalled;
        }

        /// <summary>
        /// Returns the ServiceControllerStatus name, such as Running or Stopped, or the literal
        /// "not Installed" when no controller exists, so a caller comparing the text must allow for
        /// both forms.
        /// </summary>
        public static string GetLocalServiceStatus()
        {
            if (FaxAssistServiceController.ServiceController == null)
            {
                return "not Installed";
            }
            else
            {
                return FaxAssistServiceController.ServiceController.Status.ToString();
            }
        }

        /// <summary>
        /// Only the Running status counts as started; StartPending, StopPending, Paused and the
        /// other states all return false.
        /// </summary>
        public static bool IsLocalServiceStarted()
        {
            if (FaxAssistServiceController.ServiceController == null)
            {
                return false;
            }

            if (FaxAssistServiceController.ServiceController.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                return true;
            }

            return false;
        }
        #endregion
        /// <summary>
        /// Returns "s" for counts above 1 and an empty string otherwise, so 2 gives "days" while 1,
        /// 0 and negative counts give "day".
        /// </summary>
        public static String DayPlural(int days) { return days > 1 ? "s" : string.Empty; }
        #region Operating Types

        /// <summary> Gets the Operating System type of the machine </summary>
        /// <returns> OS type of 32 / 64 bit </returns>
        public static int GetOSType()
        {
            log.Debug("Getting Operating System Type");

          // Searcher setup section - to get OS Architecture
            ConnectionOptions connectOptions = new ConnectionOptions();
          connectOptions.Impersonation = ImpersonationLevel.Impersonate;
          // The scope path is built as \\<machine name>\root\CIMV2; Connect can throw when WMI is
          // unreachable, and this method does not catch it.
          ManagementScope scope = new ManagementScope(@"\\" + Environment.MachineName + @"\root\CIMV2", connectOptions);
          scope.Connect();
          ObjectQuery query = new ObjectQuery("SELECT OSArchitecture FROM Win32_OperatingSystem");
          ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

          // Loop through the results to get the value
          ManagementObjectCollection captionCollection = searcher.Get();
          foreach (ManagementObject mgt in captionCollection)
          {
            if (mgt != null)
            {
              log.Info("OS Architecture is : " + mgt.Properties["OSArchitecture"].Value);
              // Any architecture text that contains "64", such as "64-bit", maps to Os64Bit; any
              // other text maps to Os32Bit.
              return mgt.Properties["OSArchitecture"].Value.ToString().IndexOf("64") > -1 ? ApplicationConstants.Os64Bit : ApplicationConstants.Os32Bit;              
            }
          }
          // Reached only when the query returns no non-null object; 32-bit is the fallback.
          return ApplicationConstants.Os32Bit;
        }

        /// <summary> Gets the version of the operating system </summary>
        /// <returns> The OS type </returns>
        public static string GetOSType2()
        {
            log.Debug("Getting Operating System Type");
            // Searcher setup section - to get OS Architecture
            ConnectionOptions connectOptions = new ConnectionOptions();
            connectOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\" + Environment.MachineName + @"\root\CIMV2", connectOptions);
            scope.Connect();
            ObjectQuery query = new ObjectQuery("SELECT Caption FROM Win32_OperatingSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            // Loop through the results to get the value
            ManagementObjectCollection captionCollection = searcher.Get();
            foreach (ManagementObject mgt in captionCollection)
            {
                if (mgt != null)
                {
                    log.Info("OS Type Caption is : " + mgt.Properties["Caption"].Value);
                    // Returns the Caption text of the first result as it stands; when the
                    // collection is empty the method falls through to string.Empty.
                    return mgt.Properties["Caption"].Value.ToString();
                }
            }
            return string.Empty;
        }

        #endregion
    }
}

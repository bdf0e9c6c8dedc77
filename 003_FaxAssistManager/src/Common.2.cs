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
    public class Common
    {

        private static ILog log = LogManager.GetLogger(typeof(Common));

        #region Local Services definitions

        public bool IsLocalServiceInstalled()
        {
            return FaxAssistServiceController.IsServiceInstalled;
        }

        public string GetLocalServiceStatus()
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

        public bool IsLocalServiceStarted()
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
        public static String DayPlural(int days) { return days > 1 ? "s" : string.Empty; }
        #region Disk Space validation

        /// <summary> Gets driver space information for currently executing folder </summary>
        /// <returns> The disk space occupied </returns>
        public static Int64 GetDriveSpace()
        {
            log.Debug("Getting Drive letter from executable path");

            string driveLetter = System.Environment.CurrentDirectory.Substring(0, 1);

            log.InfoFormat("Drive letter is : {0}", driveLetter);

            log.Info("Getting Drive free space in bytes");

            return (new DriveInfo(driveLetter).AvailableFreeSpace);
        }

        public const Int64 MinimumDiskSpaceToAlert = 50 * 1024 * 1024; 
        
        /// <summary> Checks whether sufficient disk space is available </summary>
        public static Boolean SufficientDriveSpace()
        {
            if(Common.GetDriveSpace() <= Common.MinimumDiskSpaceToAlert)
                return false;
            return true;
        }

        public static string FormatDriveSpace(Int64 driveSpace)
        {
            if (driveSpace >= 1073741824)
                return string.Format("{0}GB", driveSpace / 1024 / 1024 / 1024);
            return string.Format("{0}MB", driveSpace / 1024 / 1024);
        }

        #endregion
        #region Operating Types

        /// <summary> Gets the Operating System type of the machine </summary>
        /// <returns> OS type of 32 / 64 bit </returns>
        public static int GetOSType()
        {
            log.Debug("Getting Operating System Type");

          // Searcher setup section - to get OS Architecture
            ConnectionOptions connectOptions = new ConnectionOptions();
          connectOptions.Impersonation = ImpersonationLevel.Impersonate;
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
              return mgt.Properties["OSArchitecture"].Value.ToString().IndexOf("64") > -1 ? ApplicationConstants.Os64Bit : ApplicationConstants.Os32Bit;              
            }
          }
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
                    return mgt.Properties["Caption"].Value.ToString();
                }
            }
            return string.Empty;
        }

        #endregion

        public static Boolean DBNullToBoolean(Object value, Boolean result)
        {
            try
            {
                if (value == null || value == DBNull.Value) return result;
                return Convert.ToBoolean(value);
            }
            catch (Exception)
            {
                return result;
            }
        }

        public static DateTimeOffset DBNullToDateTimeOffset(Object value, DateTimeOffset result)
        {
            DateTimeOffset returnResult;
            try
            {
                if (value == null || value == DBNull.Value) return result;

                returnResult = DateTimeOffset.Parse(value.ToString());
                return returnResult;
            }
            catch (Exception)
            {
                return result;
            }
        }

        public static Int32 DBNullToInt32(Object value, Int32 result)
        {
            try
            {
                if (value == null || value == DBNull.Value) return result;
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return result;
            }
        }

        public static String DBNullToString(Object value, String result)
        {
            try
            {
                if (value == null || value == DBNull.Value) return result;
                return Convert.ToString(value);
            }
            catch (Exception)
            {
                return result;
            }
        }

        public static String DBNullToString(Object value)
        {
            return DBNullToString(value, Strings.EmptyString);
        }
    }
}

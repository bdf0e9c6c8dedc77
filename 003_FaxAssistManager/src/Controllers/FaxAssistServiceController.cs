/*
 * Starts, stops and queries the local FaxAssist service through the Windows service control
 * manager. One ServiceController is shared by every member. The ServiceController property creates
 * it the first time the service is found installed and keeps it from then on. While the service is
 * not installed, that property returns null. IsServiceStarted and ProcessService refresh the
 * cached status before they read it. StartService and StopService block the calling thread until
 * the service reaches the requested state, or until the timeout passes.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using log4net;

namespace FaxAssistManager.Controllers
{
    /// <summary>
    /// Controls the local FaxAssist service through the Windows service control manager.
    /// </summary>
    public static class FaxAssistServiceController
    {
        /// <summary>The ServiceName that FaxAssistService gives itself.</summary>
        private const string ServiceName = "Service1";

        /// <summary>
        /// Bounds every WaitForStatus call. If the service does not reach the state within this
        /// time, WaitForStatus throws System.ServiceProcess.TimeoutException to the caller.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(60);

        private static readonly ILog log = LogManager.GetLogger(typeof(FaxAssistServiceController));

        private static ServiceController serviceController;

        public static bool IsServiceInstalled
        {
            get
            {
                try
                {
                    // Compares case-insensitively against every installed service. If the list
                    // cannot be read, the error is logged and the service is reported as not
                    // installed.
                    return ServiceController.GetServices().Any(service => service.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    log.Error("Error while looking for the service", ex);
                    return false;
                }
            }
        }

        public static bool IsServiceStarted
        {
            get
            {
                if (ServiceController == null)
                {
                    return false;
                }

                // ServiceController keeps the Status from its last query, so without Refresh this
                // would report a stale state.
                ServiceController.Refresh();
                return ServiceController.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>The service, or null when it is not installed.</summary>
        public static ServiceController ServiceController
        {
            get
            {
                // While the service is not installed, each read scans the service list again. Once
                // an instance is created, it is reused and never cleared.
                if (serviceController == null && IsServiceInstalled)
                {
                    serviceController = new ServiceController(ServiceName);
                }

                return serviceController;
            }
        }

        /// <summary>Starts the service when it is stopped, stops it when it is running.</summary>
        public static void ProcessService()
        {
            // Other states, such as StartPending or StopPending, fall through both branches and
            // nothing is done.
            ServiceController.Refresh();
            if (ServiceController.Status == ServiceControllerStatus.Running)
            {
                StopService();
            }
            else if (ServiceController.Status == ServiceControllerStatus.Stopped)
            {
                StartService();
            }
        }

        public static void StartService()
        {
            log.Info("Starting the service");
            ServiceController.Start();
            // Blocks for up to the timeout. SettingsViewModel therefore calls Stop and Start from
            // a BackgroundWorker rather than the UI thread.
            ServiceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }

        public static void StopService()
        {
            log.Info("Stopping the service");
            ServiceController.Stop();
            ServiceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        }
    }
}

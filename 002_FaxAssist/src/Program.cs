/*
 * Runs the process as a Windows service hosting a single FaxAssistService, and exposes that
 * instance through FaxServices after Main fills the array.
 */
using System.ServiceProcess;
using log4net;
using log4net.Config;
using System.Reflection.Emit;

namespace FaxAssist
{
    public static class Program
    {
        private static ServiceBase[] servicesToRun;
        public static ServiceBase FaxServices
        {
            get
            {
                // Reading this before Main assigns servicesToRun throws NullReferenceException.
                return servicesToRun[0];
            }
        }

        static void Main()
        {
            servicesToRun = new ServiceBase[]
            {
                new FaxAssistService()
            };
            ServiceBase.Run(servicesToRun);         // Passing control to the main thread
        }
    }
}

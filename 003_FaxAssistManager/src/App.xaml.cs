using System.IO;
using System.Windows;
using FaxAssistManager.AppSettings;
using FaxAssistManager.Helpers;
using FaxAssistManager.Views;
using log4net;
using log4net.Config;

namespace FaxAssistManager
{
    /// <summary>
    /// The Manager's start: logging from Log4Net.config beside the exe, the licence agreement, on the first run the settings of an
    /// earlier installation, then the main window with its view model.
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(App));

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            XmlConfigurator.ConfigureAndWatch(new FileInfo(Util.GetExecutionDirectory() + "Log4Net.config"));
            log.Info("Starting the Manager");

            // The licence agreement window (About with LicenseAgrementViewModel) until the user agrees.
            if (!ConfigSettings.AgreeLicenseAgreement)
            {
                new ChildWindows.About().ShowDialogWindow(true);
                if (!ConfigSettings.AgreeLicenseAgreement)
                {
                    log.Info("The licence agreement was not accepted");
                    Shutdown();
                    return;
                }
            }

            if (ConfigSettings.IsFirstRun)
            {
                MigrateSettings();
            }

            // MainWindow binds the view model's commands and window actions and runs its OnLoadedCommand.
            MainWindow mainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
            MainWindow = mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }

        /// <summary>
        /// Takes over the accounts of an earlier installation when the user agrees (validated on load, IsMigrated);
        /// otherwise brings the encryption of this folder's accounts up to date.
        /// </summary>
        private static void MigrateSettings()
        {
            MigrationHelper migrationHelper = new MigrationHelper();
            if (migrationHelper.IsFilesExist().Count > 0
                && Messages.MigrationConfirmation("Settings of an earlier installation have been found.\n\nDo you want to use them?"))
            {
                log.Info("Migrating the settings of the earlier installation");
                migrationHelper.MigrateFiles();
                ConfigSettings.IsMigrated = true;
            }
            else
            {
                migrationHelper.UpdateCryptography();
            }
        }
    }
}

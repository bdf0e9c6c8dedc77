/*
 * Loads three application settings from the service's configuration through
 * FaxAssistManagerConfigurationManager into bindable properties. Missing or unreadable values are
 * replaced with defaults. Saving checks the interval, writes only the keys whose value differs,
 * saves the file and marks the registration for update when the interval changed. If the service
 * is running, saving offers to restart it on a BackgroundWorker, and NotifyServiceProperties is
 * called afterwards. CloseWindow must be set by the owner before SaveCommand or CloseCommand runs,
 * because both call it without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using FaxAssistManager.AppSettings;
using FaxAssistManager.Controllers;
using FaxAssistManager.Helpers;
using log4net;
using Telerik.Windows.Controls;

namespace FaxAssistManager.ViewModels
{
    /// <summary>
    /// Edits the service's application settings in its configuration file (FaxAssist.exe.config): the check
    /// interval and the encoding of the metadata files. The service reads them when it starts, so a running service is
    /// restarted on request.
    /// </summary>
    public class SettingsViewModel : BindableBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SettingsViewModel));

        private int checkInterval;
        private string defaultMetadataTemplateEncoding;
        private bool defaultMetadataTemplateEncodingIncludeByteOrderMark;

        public SettingsViewModel()
        {
            SaveCommand = new DelegateCommand(ExecuteSaveCommand);
            CloseCommand = new DelegateCommand(obj => CloseWindow());

            // Unset or unreadable values show the service's defaults.
            try
            {
                KeyValueConfigurationCollection settings = FaxAssistManagerConfigurationManager.OpenServiceConfiguration().AppSettings.Settings;
                // A missing or non-numeric value leaves the field at 0, and the constructor raises
                // it to the minimum below.
                int.TryParse(settings[Common.CheckInterval]?.Value, out checkInterval);
                defaultMetadataTemplateEncoding = settings[Common.MetadataTemplateEncodingType]?.Value;
                bool includeBom;
                // The byte order mark defaults to included unless the value parses as a bool. For
                // example, "False" gives false, while a missing value or "abc" gives true.
                defaultMetadataTemplateEncodingIncludeByteOrderMark = !bool.TryParse(settings[Common.MetadataTemplateIncludeBOM]?.Value, out includeBom) || includeBom;
            }
            catch (Exception ex)
            {
                log.Error("Error while reading the service's settings", ex);
                // After a read failure, the interval is 0 and the encoding is null, and both are
                // corrected just below.
                defaultMetadataTemplateEncodingIncludeByteOrderMark = true;
            }

            checkInterval = Math.Max(checkInterval, Common.MinimumInterval);
            // List<string>.Contains matches exactly and case-sensitively, so null or any unlisted
            // name falls back to UTF-8.
            if (!MetadataTemplateEncodings.Contains(defaultMetadataTemplateEncoding))
            {
                defaultMetadataTemplateEncoding = Common.EncodingUTF8;
            }
        }

        /// <summary>Seconds between two checks of the mailboxes, at least Common.MinimumInterval.</summary>
        public int CheckInterval
        {
            get { return checkInterval; }
            set { SetProperty(ref checkInterval, value); }
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so the list already exists
        /// when the constructor checks it.
        /// </summary>
        public List<string> MetadataTemplateEncodings { get; } = new List<string> { Common.EncodingUTF8, Common.EncodingUTF16LE, Common.EncodingUTF16BE };

        public string DefaultMetadataTemplateEncoding
        {
            get { return defaultMetadataTemplateEncoding; }
            set { SetProperty(ref defaultMetadataTemplateEncoding, value); }
        }

        public bool DefaultMetadataTemplateEncodingIncludeByteOrderMark
        {
            get { return defaultMetadataTemplateEncodingIncludeByteOrderMark; }
            set { SetProperty(ref defaultMetadataTemplateEncodingIncludeByteOrderMark, value); }
        }

        public DelegateCommand SaveCommand { get; }

        public DelegateCommand CloseCommand { get; }

        public Action CloseWindow { get; set; }

        /// <summary>Tells the main window that the service's state changed.</summary>
        public Action NotifyServiceProperties { get; set; }

        private void ExecuteSaveCommand(object obj)
        {
            try
            {
                // The CheckInterval setter accepts any value, so the minimum is enforced only
                // here. The window stays open on failure.
                if (CheckInterval < Common.MinimumInterval)
                {
                    Messages.ShowErrorMessage(string.Format("Check interval cannot be less than {0} seconds", Common.MinimumInterval), false);
                    return;
                }

                Configuration configuration = FaxAssistManagerConfigurationManager.OpenServiceConfiguration();
                // The interval is compared on its own because only its change marks the
                // registration for update.
                bool intervalChanged = SetValue(configuration, Common.CheckInterval, CheckInterval.ToString());
                bool settingsChanged = SetValue(configuration, Common.MetadataTemplateEncodingType, DefaultMetadataTemplateEncoding);
                // The compound |= on bool always evaluates its right side, so the BOM key is
                // written even when the encoding key changed.
                settingsChanged |= SetValue(configuration, Common.MetadataTemplateIncludeBOM, DefaultMetadataTemplateEncodingIncludeByteOrderMark.ToString());
                if (intervalChanged || settingsChanged)
                {
                    log.InfoFormat("Saving the service's settings in {0}", configuration.FilePath);
                    // Modified mode writes only the settings that changed. If nothing differs, the
                    // file is not touched at all.
                    configuration.Save(ConfigurationSaveMode.Modified);

                    // The registration carries the check interval.
                    RegistrationHelper.isUpdateRequired |= intervalChanged;

                    // Only a running service needs a restart. A stopped one reads the new values
                    // when it next starts.
                    if (FaxAssistServiceController.IsServiceStarted
                        && Messages.Confirmation("Your changes have been saved. A restart of the service is required to reflect the changes.\n\nDo you want to restart service now?"))
                    {
                        RestartService();
                    }
                }

                // Closes after a successful save or when nothing changed. Validation failures and
                // exceptions skip this and leave the window open.
                CloseWindow();
            }
            catch (Exception ex)
            {
                log.Error("Error while saving the service's settings", ex);
                Messages.ShowErrorMessage("Error while saving the settings: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Returns whether the file needs saving. An absent key is added. An equal value, such as
        /// an interval of 60 already stored as "60", returns false.
        /// </summary>
        private static bool SetValue(Configuration configuration, string key, string value)
        {
            KeyValueConfigurationElement element = configuration.AppSettings.Settings[key];
            if (element == null)
            {
                configuration.AppSettings.Settings.Add(key, value);
                return true;
            }

            if (element.Value == value)
            {
                return false;
            }

            element.Value = value;
            return true;
        }

        private void RestartService()
        {
            // Each step can block up to 60 seconds, so the work runs off the UI thread.
            // RunWorkerCompleted runs on the starting thread's synchronization context, which is
            // the UI thread when started from there.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                // If Stop throws or times out, Start is skipped and the exception arrives in
                // e.Error.
                FaxAssistServiceController.StopService();
                FaxAssistServiceController.StartService();
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                if (e.Error != null)
                {
                    log.Error("Error while restarting the service", e.Error);
                }

                // Called even after an error, so the main window re-reads whatever state the
                // service ended in.
                NotifyServiceProperties?.Invoke();
            };
            worker.RunWorkerAsync();
        }
    }
}

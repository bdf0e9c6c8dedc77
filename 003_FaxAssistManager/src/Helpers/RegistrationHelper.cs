/*
 * Builds a Registration from the assembly, the operating system, the locale, the main window's
 * accounts and the service's check interval. It compares that Registration with the JSON saved in
 * ConfigSettings.Registration. GenerateRegistrationDetails must run before InitiateAzureProcess,
 * which sends only when that comparison found a change. GenerateAndUpdateFaxAccounts and
 * GenerateAndUpdateFaxSettings reload the saved copy, replace one part and send every time.
 * SendRegistration stores the JSON only after the upload succeeds, so the saved copy is always the
 * last registration the server accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using FaxAssistManager.AppSettings;
using FaxAssistManager.Constants;
using FaxAssistManager.Models;
using log4net;
using Newtonsoft.Json;

namespace FaxAssistManager.Helpers
{
    /// <summary>
    /// Registers this installation (application, system, locale, accounts and service settings; no passwords) with
    /// the registration server named by Common.AzureServerUrl. The last registration sent is kept in the user's
    /// settings with its ids.
    /// </summary>
    public class RegistrationHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RegistrationHelper));

        /// <summary>Set when the service's settings changed, so the registration's settings are sent again.</summary>
        public static bool isUpdateRequired;

        /// <summary>
        /// The working registration shared by the public methods. It is null until
        /// GenerateRegistrationDetails or LoadRegistration runs.
        /// </summary>
        private Registration registration;

        /// <summary>
        /// Only GenerateRegistrationDetails sets this. It stays false by default, so
        /// InitiateAzureProcess sends nothing if called first.
        /// </summary>
        private bool isChanged;

        /// <summary>Builds this installation's details; ids of an earlier registration are kept.</summary>
        public void GenerateRegistrationDetails()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Registration current = new Registration
            {
                ApplicationDetails = new ApplicationDetails { Name = assembly.GetName().Name, Version = assembly.GetName().Version.ToString() },
                OSDetails = GetOSDetails(),
                LocaleDetails = new LocaleDetails
                {
                    TimeZoneDisplayName = TimeZoneInfo.Local.DisplayName,
                    TimeZoneOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).ToString(),
                    Language = CultureInfo.CurrentCulture.Name
                },
                FaxAccountDetails = GetFaxAccounts(),
                FaxAssistSettings = GetFaxAssistSettings()
            };

            registration = GetSavedRegistration();
            // The comparison uses the saved copy as read, before Clone gives it the fresh details.
            isChanged = registration == null || !registration.Equals(current);
            if (registration == null)
            {
                // New ids are created only when nothing usable is saved, including when the saved
                // JSON fails to deserialize.
                current.ApplicationDetails.ApplicationRegistrationId = Guid.NewGuid().ToString();
                current.ApplicationDetails.UserRegistrationId = Guid.NewGuid().ToString();
                registration = current;
            }
            else
            {
                registration.Clone(current);
            }
        }

        /// <summary>Sends the details built by GenerateRegistrationDetails when they changed since the last registration.</summary>
        public void InitiateAzureProcess()
        {
            if (isChanged)
            {
                SendRegistration();
            }
        }

        public void GenerateAndUpdateFaxAccounts()
        {
            // If nothing is saved, LoadRegistration falls back to a full
            // GenerateRegistrationDetails with new ids. The part is then replaced anyway.
            LoadRegistration();
            registration.FaxAccountDetails = GetFaxAccounts();
            SendRegistration();
        }

        public void GenerateAndUpdateFaxSettings()
        {
            LoadRegistration();
            registration.FaxAssistSettings = GetFaxAssistSettings();
            SendRegistration();
        }

        private void LoadRegistration()
        {
            registration = GetSavedRegistration();
            if (registration == null)
            {
                GenerateRegistrationDetails();
            }
        }

        private static Registration GetSavedRegistration()
        {
            try
            {
                string saved = ConfigSettings.Registration;
                // A null or empty setting means no earlier registration. Deserialization errors
                // are logged and also yield null.
                return string.IsNullOrEmpty(saved) ? null : JsonConvert.DeserializeObject<Registration>(saved);
            }
            catch (Exception ex)
            {
                log.Error("Error while reading the saved registration", ex);
                return null;
            }
        }

        private void SendRegistration()
        {
            string url = Common.AzureServerUrl;
            // Nothing is sent or saved, so a later GenerateRegistrationDetails still finds a
            // change and tries again.
            if (string.IsNullOrEmpty(url))
            {
                log.Info("No registration server is set (AzureServerUrl), registration skipped");
                return;
            }

            try
            {
                string json = JsonConvert.SerializeObject(registration);
                log.InfoFormat("Sending the registration to {0}", url);
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // WebClient.UploadString sends a POST and throws on transport or HTTP errors.
                    // In that case the save below is skipped.
                    client.UploadString(url, json);
                }

                ConfigSettings.Registration = json;
            }
            catch (Exception ex)
            {
                log.Error("Error while sending the registration", ex);
            }
        }

        private static OSDetails GetOSDetails()
        {
            try
            {
                // If these helpers throw, the catch builds the same details from Environment
                // alone.
                return new OSDetails { Name = Common.GetOSType2(), Version = Environment.OSVersion.Version.ToString(), Bitness = Common.GetOSType() };
            }
            catch (Exception ex)
            {
                log.Error("Error while reading the operating system through WMI", ex);
                return new OSDetails
                {
                    Name = Environment.OSVersion.VersionString,
                    Version = Environment.OSVersion.Version.ToString(),
                    Bitness = Environment.Is64BitOperatingSystem ? ApplicationConstants.Os64Bit : ApplicationConstants.Os32Bit
                };
            }
        }

        private static List<FaxAccountRegDetails> GetFaxAccounts()
        {
            // Before the main window's view model exists, the registration carries no accounts.
            if (MainWindowViewModel.Instance == null)
            {
                return new List<FaxAccountRegDetails>();
            }

            // The account collection is copied with ToList before each account is mapped to its
            // registration fields.
            return MainWindowViewModel.Instance.FaxAccountDetails.ToList().Select(account => new FaxAccountRegDetails
            {
                AccountInfo = new AccountInfoReg
                {
                    FaxAccountName = account.AccountInfo.FaxAccountName,
                    Username = account.AccountInfo.Username,
                    ServerAddress = account.AccountInfo.ServerAddress,
                    ImapPort = account.AccountInfo.ImapPort,
                    SelectedMailboxType = account.AccountInfo.SelectedMailboxType,
                    UseSSL = account.AccountInfo.UseSSL,
                    IsMailboxChecked = account.AccountInfo.IsMailboxChecked,
                    SelectedPrinterName = account.AccountInfo.SelectedPrinterName,
                    StorageLocation = account.AccountInfo.StorageLocation,
                    ShouldStoreMetadataFile = account.AccountInfo.ShouldStoreMetadataFile
                },
                Options = new OptionsReg
                {
                    ArchiveMailbox = account.Options.ArchiveMailbox,
                    FailedMailbox = account.Options.FailedMailbox,
                    PurgeDays = account.Options.PurgeDays,
                    MaxMessages = account.Options.MaxMessages,
                    SelectedAuthType = account.Options.SelectedAuthType,
                    Domain = account.Options.Domain,
                    SelectedTimeZone = account.Options.SelectedTimeZone,
                    FileFormat = account.Options.FileFormat,
                    HeaderFormat = account.Options.HeaderFormat,
                    FooterFormat = account.Options.FooterFormat
                }
            }).ToList();
        }

        /// <summary>The service's check interval, as its configuration file sets it.</summary>
        private static FaxAssistSettings GetFaxAssistSettings()
        {
            int interval;
            try
            {
                // A missing key (null through ?.) or a non-numeric value makes TryParse return
                // false and leaves interval at 0.
                int.TryParse(FaxAssistManagerConfigurationManager.OpenServiceConfiguration().AppSettings.Settings[Common.CheckInterval]?.Value, out interval);
            }
            catch (Exception ex)
            {
                log.Error("Error while reading the service's configuration", ex);
                interval = 0;
            }

            // Raises any lower value to the minimum. For example, a missing or unreadable setting
            // gives 0, which becomes Common.MinimumInterval.
            return new FaxAssistSettings { ServiceInterval = Math.Max(interval, Common.MinimumInterval) };
        }
    }
}

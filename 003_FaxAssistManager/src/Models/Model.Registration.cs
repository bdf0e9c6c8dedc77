/*
 * Defines the registration document serialized with Json.NET: application, operating system and
 * locale details, a list of fax account records and service settings, with each property mapped to
 * a camelCase JSON key. Registration.Clone copies another registration into an existing instance.
 * The Equals overrides compare only identifying fields, so two registrations with the same
 * application name and version, OS and locale count as equal whatever their accounts or settings.
 * The account records carry mailbox connection, printer, storage and processing options.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FaxAssistManager.Models
{
    [JsonObject("registration")]
    public class Registration
    {
        [JsonProperty("app")]
        public ApplicationDetails ApplicationDetails { get; set; }

        [JsonProperty("os")]
        public OSDetails OSDetails { get; set; }

        [JsonProperty("locale")]
        public LocaleDetails LocaleDetails { get; set; }

        [JsonProperty("faxAssistAccounts")]
        public List<FaxAccountRegDetails> FaxAccountDetails { get; set; }

        [JsonProperty("faxAssistSettings")]
        public FaxAssistSettings FaxAssistSettings { get; set; }

        /// <summary>
        /// Copies into this instance rather than creating a new one. The application name and
        /// version are written into this object's existing ApplicationDetails, which must therefore
        /// be non-null, and its two registration IDs are left as they were. The other four members
        /// become references shared with newObject.
        /// </summary>
        public void Clone(Registration newObject)
        {
            this.ApplicationDetails.Name = newObject.ApplicationDetails.Name;
            this.ApplicationDetails.Version = newObject.ApplicationDetails.Version;
            this.OSDetails = newObject.OSDetails;
            this.LocaleDetails = newObject.LocaleDetails;
            this.FaxAccountDetails = newObject.FaxAccountDetails;
            this.FaxAssistSettings = newObject.FaxAssistSettings;
        }

        /// <summary>
        /// Compares application, OS and locale details only; FaxAccountDetails and
        /// FaxAssistSettings play no part. This object's three detail members must be non-null,
        /// while a null member on the other object simply yields false through that member's own
        /// Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            Registration item = obj as Registration;
            if (item == null)
            {
                return false;
            }
            return this.ApplicationDetails.Equals(item.ApplicationDetails) &&
                   this.OSDetails.Equals(item.OSDetails) &&
                   this.LocaleDetails.Equals(item.LocaleDetails);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class ApplicationDetails
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("applicationRegistrationId")]
        public string ApplicationRegistrationId { get; set; }

        [JsonProperty("userRegistrationId")]
        public string UserRegistrationId { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// Only name and version decide equality; the application and user registration IDs are
        /// ignored, so two records differing only in their IDs compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            ApplicationDetails item = obj as ApplicationDetails;
            if (item == null)
            {
                return false;
            }
            return Name == item.Name &&
                   Version == item.Version;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class OSDetails
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("bitness")]
        public int Bitness { get; set; }

        /// <summary>
        /// All three fields must match, and the strings use C#'s ordinal, case-sensitive equality,
        /// so "Windows" and "windows" differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            OSDetails item = obj as OSDetails;
            if (item == null)
            {
                return false;
            }
            return Name == item.Name &&
                   Version == item.Version &&
                   Bitness == item.Bitness;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class LocaleDetails
    {
        [JsonProperty("timeZoneDisplayName")]
        public string TimeZoneDisplayName { get; set; }

        /// <summary>
        /// The offset is kept as a string, so Equals compares its text rather than a time value:
        /// "+01:00" and "+1:00" would differ.
        /// </summary>
        [JsonProperty("timeZoneOffset")]
        public string TimeZoneOffset { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        public override bool Equals(object obj)
        {
            LocaleDetails item = obj as LocaleDetails;
            if (item == null)
            {
                return false;
            }
            return TimeZoneDisplayName == item.TimeZoneDisplayName &&
                   TimeZoneOffset == item.TimeZoneOffset &&
                   Language == item.Language;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// One entry of the faxAssistAccounts list, splitting an account into connection details and
    /// processing options.
    /// </summary>
    public class FaxAccountRegDetails
    {
        [JsonProperty("accountInfo")]
        public AccountInfoReg AccountInfo { get; set; }

        [JsonProperty("options")]
        public OptionsReg Options { get; set; }
    }

    public class AccountInfoReg
    {
        [JsonProperty("faxAccountName")]
        public string FaxAccountName { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("serverAddress")]
        public string ServerAddress { get; set; }

        /// <summary>
        /// The IMAP port is stored and serialized as a string, not a number.
        /// </summary>
        [JsonProperty("imapPort")]
        public string ImapPort { get; set; }

        [JsonProperty("selectedMailboxType")]
        public string SelectedMailboxType { get; set; }

        [JsonProperty("useSSL")]
        public bool UseSSL { get; set; }

        [JsonProperty("isMailboxChecked")]
        public bool IsMailboxChecked { get; set; }

        [JsonProperty("selectedPrinterName")]
        public string SelectedPrinterName { get; set; }

        [JsonProperty("storageLocation")]
        public string StorageLocation { get; set; }

        [JsonProperty("shouldStoreMetadataFile")]
        public bool ShouldStoreMetadataFile { get; set; }
    }

    public class OptionsReg
    {
        [JsonProperty("archiveMailbox")]
        public string ArchiveMailbox { get; set; }

        [JsonProperty("failedMailbox")]
        public string FailedMailbox { get; set; }

        /// <summary>
        /// Purge days and the message limit are plain integers with no range check here, so zero or
        /// negative values pass through unchanged.
        /// </summary>
        [JsonProperty("purgeDays")]
        public int PurgeDays { get; set; }

        [JsonProperty("maxMessages")]
        public int MaxMessages { get; set; }

        [JsonProperty("selectedAuthType")]
        public string SelectedAuthType { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        /// <summary>
        /// Json.NET writes a KeyValuePair as an object with Key and Value properties, so this
        /// appears in the JSON as {"Key": ..., "Value": ...}.
        /// </summary>
        [JsonProperty("selectedTimeZone")]
        public KeyValuePair<string, string> SelectedTimeZone { get; set; }

        [JsonProperty("fileFormat")]
        public string FileFormat { get; set; }

        [JsonProperty("headerFormat")]
        public string HeaderFormat { get; set; }

        [JsonProperty("footerFormat")]
        public string FooterFormat { get; set; }
    }

    public class FaxAssistSettings
    {
        /// <summary>
        /// Stored as a bare integer with no unit or range attached here.
        /// </summary>
        [JsonProperty("serviceInterval")]
        public int ServiceInterval { get; set; }
    }
}

using System;

namespace FaxAssist
{
    /// <summary>
    /// One account of MailboxList.xml as the service works with it. Password and tokens are held
    /// decrypted; the Store, Print and Archive switches follow from the folders and printer named.
    /// </summary>
    internal class Mailbox
    {
        public string AccountName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public int ImapPort { get; set; }
        public bool UseSSL { get; set; }
        public string Domain { get; set; }
        public string AuthType { get; set; }
        public MailboxType MailboxType { get; set; }
        public string MaxMessages { get; set; }
        public string ArchiveMailbox { get; set; }
        public string FailedMailbox { get; set; }
        public bool ArchiveMessages => !string.IsNullOrEmpty(ArchiveMailbox);
        public int PurgeDays { get; set; }
        public string PrinterName { get; set; }
        public bool PrintDocument => !string.IsNullOrEmpty(PrinterName);
        public string FileStorageLocation { get; set; }
        public bool StoreFile => !string.IsNullOrEmpty(FileStorageLocation);
        public bool DoNotStoreMetaDataFile { get; set; }
        public bool StoreMetadataFile => !DoNotStoreMetaDataFile;
        public string HeaderFormat { get; set; }
        public string FooterFormat { get; set; }
        public string FileFormat { get; set; }
        public bool HasHeaderFormat => !string.IsNullOrWhiteSpace(HeaderFormat);
        public bool HasFooterFormat => !string.IsNullOrWhiteSpace(FooterFormat);
        public bool HasFileFormat => !string.IsNullOrWhiteSpace(FileFormat);
        public string ClientTimeZoneId { get; set; }
        public string ClientTimeZoneDisplayName { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset AccessTokenExpiresAt { get; set; }
        public int AccessTokenExpiresIn { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>Set when a new token was obtained, so it is written back to MailboxList.xml.</summary>
        public bool IsTokenUpdated { get; set; }
        /// <summary>Set when the sign-in refused the credentials; the mailbox is skipped until restart.</summary>
        public bool CredentialValidationFailed { get; set; }
        public bool PrintFailed { get; set; }
        public bool StoreFailed { get; set; }

        /// <summary>
        /// Clears the outcome of the last processing pass.
        /// </summary>
        public void Reset()
        {
            PrintFailed = false;
            StoreFailed = false;
        }
    }
}

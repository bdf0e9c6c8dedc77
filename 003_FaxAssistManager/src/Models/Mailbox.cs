namespace FaxAmdinWinService.Models
{
    /// <summary>
    /// A mailbox as the Mailbox table of the SQL Server database holds it (Helpers/SqlHelper).
    /// </summary>
    public class Mailbox
    {
        /// <summary>The name the account had before this change; the row to update.</summary>
        public string OldAccountName { get; set; }

        public string AccountName { get; set; }

        public string MailboxType { get; set; }

        public bool ForwardTiff { get; set; }

        public string ImapPort { get; set; }

        public string ArchiveMailbox { get; set; }

        public string AuthType { get; set; }

        public string Domain { get; set; }

        public string EncryptedPassword { get; set; }

        public string PrinterName { get; set; }

        public int? PurgeFailedFaxDays { get; set; }

        public int? TryGetNewFaxCount { get; set; }

        public string Server { get; set; }

        public bool UseSsl { get; set; }

        public string Username { get; set; }

        public string HeaderFormat { get; set; }

        public string FooterFormat { get; set; }

        public string FileStorageLocation { get; set; }

        /// <summary>Failed faxes are kept in an archive mailbox (MailboxFlags.Failed).</summary>
        public bool IsFailedFaxArchived { get; set; }
    }
}

/*
 * Turns each DataTable row into a Mailbox, one row after another. Value maps missing columns and
 * empty strings to DBNull so that the Util converters fall back to their defaults. Rows that are
 * disabled, or that throw while being read, are left out. Inbound web service accounts have their
 * credentials checked with an await before the next row starts, so a slow check delays every later
 * row. Each row that is added is marked IsSynced in the caller's own table.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace FaxAssist
{
    /// <summary>
    /// Builds the mailboxes from the rows of MailboxList.xml as the Manager writes them.
    /// </summary>
    internal static class MailboxFactory
    {
        private static readonly ILog log = LogManager.GetLogger("MailboxFactory");

        /// <summary>
        /// One Mailbox per enabled row, each row taken marked IsSynced. Passwords longer than 23
        /// characters, and tokens, are decrypted; web service accounts have their credentials
        /// checked, which may set CredentialValidationFailed.
        /// </summary>
        internal static async Task<List<Mailbox>> GetMailboxList(DataTable mailboxTable)
        {
            List<Mailbox> mailboxes = new List<Mailbox>();

            foreach (DataRow row in mailboxTable.Rows)
            {
                string accountName = Util.DBNullToString(Value(row, "AccountName"));
                // Enabled defaults to true, so a missing column, an empty value or an unparseable
                // value all count as enabled.
                if (!Util.DBNullToBoolean(Value(row, "Enabled"), true))
                {
                    log.InfoFormat("Mailbox {0} is disabled. Skipping", accountName);
                    continue;
                }

                // The mailbox is assigned only inside the try, and the catch continues the loop,
                // so it is always set below.
                Mailbox mailbox;
                try
                {
                    // A password longer than 23 characters is taken as encrypted. A 12-character
                    // password is kept as plain text. A failed decrypt yields an empty password
                    // rather than an exception.
                    string password = Util.DBNullToString(Value(row, "Password"));
                    bool useSSL = Util.DBNullToBoolean(Value(row, "UseSSL"), false);
                    // An unknown or empty zone id falls back to the local zone, so the stored
                    // ClientTimeZoneId can differ from the row's value.
                    TimeZoneInfo timeZone = Util.GetTimeZone(Util.DBNullToString(Value(row, "ClientTimeZoneId")));

                    // Defaults when a value is not set: port 993 with SSL, otherwise 143;
                    // MaxMessages "20" (kept as a string); PurgeDays 7. An empty token decrypts to
                    // an empty string. A missing or unparseable expiry becomes
                    // DateTimeOffset.MinValue.
                    mailbox = new Mailbox
                    {
                        AccountName = accountName,
                        Username = Util.DBNullToString(Value(row, "Username")),
                        Password = password.Length > 23 ? Cryptography.Decrypt(password, FaxAssistService.encryptionKey) : password,
                        Server = Util.DBNullToString(Value(row, "Server")),
                        ImapPort = Util.DBNullToInt32(Value(row, "ImapPort"), useSSL ? 993 : 143),
                        UseSSL = useSSL,
                        Domain = Util.DBNullToString(Value(row, "Domain")),
                        AuthType = Util.DBNullToString(Value(row, "AuthType")),
                        MailboxType = ToMailboxType(Util.DBNullToString(Value(row, "MailboxType"))),
                        MaxMessages = Util.DBNullToString(Value(row, "MaxMessages"), "20"),
                        ArchiveMailbox = Util.DBNullToString(Value(row, "ArchiveMailbox")),
                        FailedMailbox = Util.DBNullToString(Value(row, "FailedMailbox")),
                        PurgeDays = Util.DBNullToInt32(Value(row, "PurgeDays"), 7),
                        PrinterName = Util.DBNullToString(Value(row, "PrinterName")),
                        FileStorageLocation = Util.DBNullToString(Value(row, "FileStorageLocation")),
                        DoNotStoreMetaDataFile = Util.DBNullToBoolean(Value(row, "DoNotStoreMetaDataFile"), false),
                        HeaderFormat = Util.DBNullToString(Value(row, "HeaderFormat")),
                        FooterFormat = Util.DBNullToString(Value(row, "FooterFormat")),
                        FileFormat = Util.DBNullToString(Value(row, "FileFormat")),
                        ClientTimeZoneId = timeZone.Id,
                        ClientTimeZoneDisplayName = timeZone.DisplayName,
                        AccessToken = Cryptography.Decrypt(Util.DBNullToString(Value(row, "AccessToken")), FaxAssistService.encryptionKey),
                        AccessTokenExpiresAt = Util.DBNullToDateTimeOffset(Value(row, "AccessTokenExpiresAt"), DateTimeOffset.MinValue),
                        AccessTokenExpiresIn = Util.DBNullToInt32(Value(row, "AccessTokenExpiresIn"), 0),
                        RefreshToken = Cryptography.Decrypt(Util.DBNullToString(Value(row, "RefreshToken")), FaxAssistService.encryptionKey)
                    };
                }
                catch (Exception ex)
                {
                    // A row that fails here is never marked IsSynced, so it keeps whatever value
                    // it had before.
                    log.Error("Error reading mailbox " + accountName + ". Skipping", ex);
                    continue;
                }

                // A failed or throwing validation is only logged; the mailbox is still added
                // below.
                if (mailbox.MailboxType == MailboxType.InboundWebService)
                {
                    try
                    {
                        await IWSClient.ValidCredentials(mailbox);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error validating credentials of mailbox " + accountName, ex);
                    }
                }

                log.InfoFormat("Mailbox {0} ({1}, {2}) added", accountName, mailbox.MailboxType, mailbox.Username);
                mailboxes.Add(mailbox);
                // The table must have an IsSynced column. Otherwise this indexer throws outside
                // any try, and the whole call fails.
                row["IsSynced"] = true;
            }

            return mailboxes;
        }

        /// <summary>
        /// The column's value; a missing column or an empty element counts as not set.
        /// </summary>
        private static object Value(DataRow row, string columnName)
        {
            object value = row.Table.Columns.Contains(columnName) ? row[columnName] : DBNull.Value;
            // Only the exact empty string maps to DBNull. Whitespace and non-string values pass
            // through unchanged.
            return value as string == string.Empty ? DBNull.Value : value;
        }

        /// <summary>
        /// "InboundWS" or the IMAP OAuth display name, in any case; anything else is plain IMAP, as
        /// the Manager reads it.
        /// </summary>
        private static MailboxType ToMailboxType(string mailboxType)
        {
            // The argument comes from DBNullToString and is never null. A missing type reads as
            // "", which matches neither name and falls through to Imap; "inboundws" matches the
            // first check because case is ignored.
            if (mailboxType.Equals("InboundWS", StringComparison.InvariantCultureIgnoreCase))
            {
                return MailboxType.InboundWebService;
            }

            // The OAuth display name is read from the configuration on every call.
            if (mailboxType.Equals(AuthenticationService.ConfigSettings.ImapSettings.ImapOAuthDisplayName, StringComparison.InvariantCultureIgnoreCase))
            {
                return MailboxType.ImapOAuth;
            }

            return MailboxType.Imap;
        }
    }
}

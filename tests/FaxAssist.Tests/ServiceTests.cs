using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace FaxAssist.Tests
{
    /// <summary>
    /// The service's start and the rules it reads MailboxList.xml by. The start uses the repository and
    /// MailboxList.xml of the exe folder, so it shares the "DatabaseHelpers" collection.
    /// </summary>
    [Collection("DatabaseHelpers")]
    public class ServiceTests
    {
        private static DataTable MailboxTable(params object[][] rows)
        {
            DataTable table = new DataTable("Mailbox");
            foreach (string column in new[] { "MailboxType", "AccountName", "Username", "Password", "Server", "Enabled", "IsSynced" })
            {
                table.Columns.Add(column);
            }
            foreach (object[] row in rows)
            {
                table.Rows.Add(row);
            }
            return table;
        }

        [Fact]
        public void StartReadsTheMailboxListAndCreatesTheRepository()
        {
            string file = Util.GetExecutionDirectory() + "MailboxList.xml";
            new XElement("NewDataSet",
                new XElement("Mailbox", new XElement("MailboxType", "Imap"), new XElement("AccountName", "on"), new XElement("Username", "faxuser"),
                    new XElement("Password", "faxpass"), new XElement("Server", "127.0.0.1"), new XElement("ImapPort", "1"), new XElement("Enabled", "true")),
                new XElement("Mailbox", new XElement("MailboxType", "Imap"), new XElement("AccountName", "off"), new XElement("Enabled", "false"))).Save(file);
            FaxAssistService service = new FaxAssistService();
            try
            {
                service.Start();

                DataSet written = new DataSet();
                written.ReadXml(file);
                Assert.Equal(new[] { "True", "" }, written.Tables[0].Rows.Cast<DataRow>().Select(r => Util.DBNullToString(r["IsSynced"])));
                Assert.True(File.Exists(Util.GetExecutionDirectory() + Path.Combine("faxrepository", "database", "faxrepository")));
                Assert.True(Directory.Exists(Util.GetExecutionDirectory() + "temp"));
            }
            finally
            {
                typeof(FaxAssistService).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
                File.Delete(file);
            }
        }

        [Fact]
        public async Task PasswordsOf23CharactersOrFewerArePlainText()
        {
            string plain = new string('p', 23);
            DataTable table = MailboxTable(
                new object[] { "Imap", "plain", "u1", plain, "127.0.0.1", "true" },
                new object[] { "Imap", "encrypted", "u2", Cryptography.Encrypt("secret", FaxAssistService.encryptionKey), "127.0.0.1", "true" });

            List<Mailbox> mailboxes = await MailboxFactory.GetMailboxList(table);

            Assert.Equal(new[] { plain, "secret" }, mailboxes.Select(m => m.Password));
        }

        [Fact]
        public void EncryptedTextIsReadOnlyWithItsKey()
        {
            string encrypted = Cryptography.Encrypt("secret", FaxAssistService.encryptionKey);

            Assert.True(encrypted.Length > 23);
            Assert.NotEqual(encrypted, Cryptography.Encrypt("secret", FaxAssistService.encryptionKey));
            Assert.Equal("secret", Cryptography.Decrypt(encrypted, FaxAssistService.encryptionKey));
            // An empty key is the service's key, as the Manager's migration decrypts with it.
            Assert.Equal("secret", Cryptography.Decrypt(encrypted, string.Empty));
            Assert.Equal("", Cryptography.Decrypt(encrypted, "another key"));
            Assert.Equal("", Cryptography.Decrypt(Cryptography.Encrypt_Obsolete("secret"), FaxAssistService.encryptionKey));
            Assert.Equal("", Cryptography.Decrypt("not encrypted at all", FaxAssistService.encryptionKey));
        }

        [Fact]
        public async Task InboundWebServiceAccountWithAWrongPasswordIsFlagged()
        {
            string users = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth-users.txt");
            if (!File.Exists(users) || !File.ReadAllLines(users).Contains("svcuser:right"))
            {
                File.AppendAllText(users, Environment.NewLine + "svcuser:right" + Environment.NewLine);
            }
            DataTable table = MailboxTable(
                new object[] { "InboundWS", "wrong", "svcuser", "wrong", Path.GetTempPath(), "true" },
                new object[] { "InboundWS", "right", "svcuser", "right", Path.GetTempPath(), "true" });

            List<Mailbox> mailboxes = await MailboxFactory.GetMailboxList(table);

            Assert.Equal(new[] { true, false }, mailboxes.Select(m => m.CredentialValidationFailed));
            Assert.Equal(new[] { false, true }, mailboxes.Select(m => m.IsTokenUpdated));
        }
    }
}

/*
 * Tests the service's start, how mailbox rows are read, and the encryption of stored passwords.
 * The start test first clears the repository file and temp folder. It then starts the service on
 * one enabled row and one disabled row, and checks the rewritten MailboxList.xml, the in-memory
 * mailbox list, and the files and table that Start creates. The password tests build rows directly
 * and compare what MailboxFactory returns, while the encryption test calls Cryptography with the
 * service's key and with other keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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
        [Fact]
        public void StartReadsTheMailboxListAndCreatesTheRepository()
        {
            // GetExecutionDirectory is joined without a separator, so it is expected to end with
            // one. Both paths are removed first so the later existence checks prove that Start
            // created them.
            string database = Util.GetExecutionDirectory() + Path.Combine("faxrepository", "database", "faxrepository");
            string temp = Util.GetExecutionDirectory() + "temp";
            File.Delete(database);
            if (Directory.Exists(temp))
            {
                Directory.Delete(temp, true);
            }

            TestSupport.StartService(TestSupport.MailboxRow("Imap", "faxuser", "faxpass", "127.0.0.1", ("AccountName", "on"), ("ImapPort", "1")),
                TestSupport.MailboxRow("Imap", "faxuser", "faxpass", "127.0.0.1", ("AccountName", "off"), ("Enabled", "false")));

            DataSet written = new DataSet();
            written.ReadXml(TestSupport.MailboxListFile);
            // Only the enabled row is marked synced: the first row reads "True" and the disabled
            // second row keeps an empty IsSynced.
            Assert.Equal(new[] { "True", "" }, written.Tables[0].Rows.Cast<DataRow>().Select(r => Util.DBNullToString(r["IsSynced"])));
            // The disabled "off" row is left out of the service's mailbox list.
            Assert.Equal(new[] { "on" }, FaxAssistService.mailboxList.Select(m => m.AccountName));
            Assert.True(File.Exists(database));
            Assert.True(Directory.Exists(temp));
            Assert.NotNull(SqlHelper.GetDataTableToUpdate().Columns[SqlHelper.faxIdColName]);
        }

        [Fact]
        public void AStartEndedBeforeItsTimerStopsCleanly()
        {
            // As Start does on low drive space.
            new FaxAssistService().Stop();
        }

        [Fact]
        public async Task PasswordsOf23CharactersOrFewerArePlainText()
        {
            // Encrypted text is asserted below to be longer than 23 characters, so 23 is the
            // longest length still expected back unchanged.
            string plain = new string('p', 23);

            List<Mailbox> mailboxes = await TestSupport.Mailboxes(TestSupport.MailboxRow("Imap", "u1", plain, "127.0.0.1"),
                TestSupport.MailboxRow("Imap", "u2", Cryptography.Encrypt("secret", FaxAssistService.encryptionKey), "127.0.0.1"));

            Assert.Equal(new[] { plain, "secret" }, mailboxes.Select(m => m.Password));
        }

        [Fact]
        public void EncryptedTextIsReadOnlyWithItsKey()
        {
            string encrypted = Cryptography.Encrypt("secret", FaxAssistService.encryptionKey);

            Assert.True(encrypted.Length > 23);
            // Two encryptions of the same text differ, so comparing ciphertexts cannot tell
            // whether two passwords match.
            Assert.NotEqual(encrypted, Cryptography.Encrypt("secret", FaxAssistService.encryptionKey));
            Assert.Equal("secret", Cryptography.Decrypt(encrypted, FaxAssistService.encryptionKey));
            // An empty key is the service's key, as the Manager's migration decrypts with it.
            Assert.Equal("secret", Cryptography.Decrypt(encrypted, string.Empty));
            // A wrong key, text from Encrypt_Obsolete and plain text all decrypt to an empty
            // string rather than throwing.
            Assert.Equal("", Cryptography.Decrypt(encrypted, "another key"));
            Assert.Equal("", Cryptography.Decrypt(Cryptography.Encrypt_Obsolete("secret"), FaxAssistService.encryptionKey));
            Assert.Equal("", Cryptography.Decrypt("not encrypted at all", FaxAssistService.encryptionKey));
        }
    }
}

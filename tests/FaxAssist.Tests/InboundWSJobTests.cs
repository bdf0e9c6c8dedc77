/*
 * Exercises the inbound web-service path end to end. Each test makes a new sign-in user and a
 * store folder holding fax files with XML payloads, then builds the mailbox through the same
 * factory the service uses. It then either calls IWSClient.GetFaxDocuments directly or runs one
 * service fetch followed by one delivery pass. Assertions read the processing folder, the output
 * folder, the store and the faxmanifest and processedfaxes rows. The failed-download dictionary
 * and the metadata template cache are static, so tests use unique message ids and reset the
 * template where they change it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

namespace FaxAssist.Tests
{
    /// <summary>
    /// The inbound web service job: IWSClient and FaxDocument as the service joins them, against the
    /// sign-in stand-in (auth-users.txt beside the tests) and the InboundWS folder store
    /// (&lt;store&gt;/&lt;user&gt;/&lt;id&gt;.&lt;ext&gt; and &lt;id&gt;.xml). Each test has its own store and user.
    /// </summary>
    [Collection("DatabaseHelpers")]
    public class InboundWSJobTests
    {
        private static string NewFolder()
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) keeps every folder apart from
            // other tests and earlier runs.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "iws-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>A new user with the password "pw-&lt;user&gt;" in the users file, and a store holding its folder.</summary>
        private static string NewStore(out string user)
        {
            // The first eight hex digits of a GUID give a short user name that is still unique per
            // test, so store folders and database rows never mix.
            user = "iws" + Guid.NewGuid().ToString("N").Substring(0, 8);
            TestSupport.AddSignInUser(user, "pw-" + user);
            string store = NewFolder();
            Directory.CreateDirectory(Path.Combine(store, user));
            return store;
        }

        /// <summary>Puts a fax and its payload into the store, the fax file dated minutesAgo; gives the fax file.</summary>
        private static string AddItem(string store, string user, string id, string messageType = "fax", int minutesAgo = 0)
        {
            // Only the "fax" type gets .pdf; every other type gets .wav, yet the bytes are the
            // same PDF-like text either way.
            string fax = Path.Combine(store, user, id + (messageType == "fax" ? ".pdf" : ".wav"));
            File.WriteAllBytes(fax, Encoding.ASCII.GetBytes("%PDF-1.4 " + id));
            // The write time sets the file's age. Tests pass older ages to items they expect
            // earlier in the fetched list, e.g. 4, 3, 2 minutes for a1, bb2, ccc3.
            File.SetLastWriteTime(fax, DateTime.Now.AddMinutes(-minutesAgo));
            // The caller number is "555" plus the id length, so "a1" gives 5552 and "ccc3" gives
            // 5554; tests predict file names and metadata from this.
            new XElement("faxdetails", new XElement("messageId", id), new XElement("messageType", messageType), new XElement("contenttype", "pdf"),
                new XElement("callerNumber", "555" + id.Length), new XElement("calledNumber", "5550199"), new XElement("receivedTime", "2024-05-01T10:05:30"),
                new XElement("duration", "90"), new XElement("numPages", "1"), new XElement("status", "Success")).Save(Path.Combine(store, user, id + ".xml"));
            return fax;
        }

        /// <summary>The mailbox of an InboundWS row as MailboxFactory builds it (signed in on the way).</summary>
        private static async Task<Mailbox> NewMailbox(string user, string store, params (string Name, object Value)[] values)
        {
            // The factory signs in with the "pw-<user>" password set by NewStore, so the assert
            // below fails if the user file or sign-in service refused it.
            Mailbox mailbox = (await TestSupport.Mailboxes(TestSupport.MailboxRow("InboundWS", user, "pw-" + user, store, values))).Single();
            Assert.False(mailbox.CredentialValidationFailed);
            return mailbox;
        }

        private static string[] FileNames(string folder)
        {
            // Ordinal sorting makes the result independent of directory enumeration order, so it
            // can be compared to a fixed array.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        /// <summary>One pass of the service over the mailbox (fetch and rows), then one delivery pass.</summary>
        private static async Task FetchAndDeliver(Mailbox mailbox, Action<string> beforeDelivery)
        {
            SqlHelper.CreateDatabase();
            SqlHelper.CreateTable();
            // The service is given a Timer of its own before ProcessMailboxes is called on it.
            FaxAssistService service = new FaxAssistService { timer = new System.Timers.Timer() };
            // The static mailbox list is replaced so this pass touches only the test's mailbox.
            FaxAssistService.mailboxList = new List<Mailbox> { mailbox };
            await service.ProcessMailboxes();
            // The callback runs between fetch and delivery, the only moment the processing folder
            // still holds the fetched files and manifest rows.
            beforeDelivery(SqlHelper.GetDocumentFolderPath() + mailbox.Username);
            service.ProcessRecievedFaxes();
        }

        private static void UseMetadataTemplate(string fileName, string contents)
        {
            // Every MetadataTemplate.* is removed first, so at most one template, of the chosen
            // extension, is left in the execution directory.
            foreach (string template in Directory.GetFiles(Util.GetExecutionDirectory(), "MetadataTemplate.*"))
            {
                File.Delete(template);
            }
            if (fileName != null)
            {
                File.WriteAllText(Util.GetExecutionDirectory() + fileName, contents);
            }
            // Clearing the cached contents forces the next document to read the template from disk
            // again; without it a template from an earlier test would still be used.
            FaxDocument.templateContents = null;
        }

        private static void CoolOffPassed(string id)
        {
            (int retryCount, DateTime lastAttemptDateTime) entry = IWSClient.faxMessageListFailedToDownload[id];
            // The retry count is kept while the last attempt is moved back by the whole cool-off
            // period plus one second, so the next GetFaxDocuments call treats the cool-off as
            // over.
            IWSClient.faxMessageListFailedToDownload[id] = (entry.retryCount, entry.lastAttemptDateTime.AddMinutes(-ConfigSettings.MessageDownloadFailureCoolOffPeriod).AddSeconds(-1));
        }

        [Fact]
        public async Task StartSignsInAndTheCycleWritesTheTokenAndTheWrongPasswordBack()
        {
            string user;
            string store = NewStore(out user);
            // Both rows share the same user and store; only the password differs, so the sign-in
            // outcome is the only difference between them.
            FaxAssistService service = TestSupport.StartService(TestSupport.MailboxRow("InboundWS", user, "pw-" + user, store, ("AccountName", "right")),
                TestSupport.MailboxRow("InboundWS", user, "not-" + user, store, ("AccountName", "wrong")));

            // Writes the mailbox list back to MailboxListFile, which the assertions below read.
            service.ProcessUpdateXml();

            DataSet written = new DataSet();
            written.ReadXml(TestSupport.MailboxListFile);
            DataRow[] rows = written.Tables[0].Rows.Cast<DataRow>().ToArray();
            // Rows come back in the order given to StartService: the right password first, the
            // wrong one marked as failed.
            Assert.Equal(new[] { "False", "True" }, rows.Select(r => r["AccountValidationFailed"]));
            // The stored token is encrypted with the service's key and is checked as a real token
            // of the sign-in service once decrypted.
            string token = Cryptography.Decrypt(rows[0]["AccessToken"].ToString(), FaxAssistService.encryptionKey);
            Assert.True(await AuthenticationService.AuthenticationService.ValidateAccessToken(new AuthenticationService.UserAuthentication { Username = user, AccessToken = token }));
            // The row whose sign-in failed keeps no token; DBNullToString turns a missing value
            // into "".
            Assert.Equal("", Util.DBNullToString(rows[1]["AccessToken"]));
        }

        /// <summary>Holds the list call until the access token has expired, as when it expires in the middle of a fetch.</summary>
        private class ExpireBeforeTheList : AppenderSkeleton
        {
            /// <summary>
            /// Unix seconds at which the held log call may return.
            /// </summary>
            internal long Expires;
            /// <summary>
            /// Set only after the wait, so the test can prove the list call really waited.
            /// </summary>
            internal bool Held;

            protected override void Append(LoggingEvent loggingEvent)
            {
                // The client logs this message just before its list call, so blocking here delays
                // that call on the same thread.
                if (loggingEvent.RenderedMessage.StartsWith("Attempting for first time"))
                {
                    // Whole seconds are compared, so the wait ends in the first second at or after
                    // Expires, up to about two seconds from the test's start.
                    while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < Expires)
                    {
                        Thread.Sleep(20);
                    }
                    Held = true;
                }
            }
        }

        [Fact]
        public async Task TokenRefusedByTheListSignsInAgainAndRetriesOnce()
        {
            string user;
            string store = NewStore(out user);
            AddItem(store, user, "r1");
            Mailbox mailbox = await NewMailbox(user, store);
            // A genuine token of the sign-in service that expires two seconds from now.
            DateTimeOffset expires = DateTimeOffset.UtcNow.AddSeconds(2);
            ExpireBeforeTheList hold = new ExpireBeforeTheList { Expires = expires.ToUnixTimeSeconds() };
            // Replaces the token from sign-in with one expiring in two seconds, so the list call
            // meets an expired token once the appender releases it.
            string token = mailbox.AccessToken = TestSupport.Token(user, expires);
            // Reset so the assertion below shows that the client itself set the flag when it
            // signed in again.
            mailbox.IsTokenUpdated = false;
            Logger logger = (Logger)LogManager.GetLogger(typeof(IWSClient).Assembly, "IWSClient").Logger;
            ((Hierarchy)logger.Repository).Configured = true;
            logger.AddAppender(hold);
            List<FaxDocument> documents;
            try
            {
                documents = await IWSClient.GetFaxDocuments(mailbox);
            }
            finally
            {
                // Removed in a finally block so later tests logging through IWSClient are never
                // held.
                logger.RemoveAppender(hold);
            }

            // Held shows the token expired before the list call, and the single fetched document
            // shows the retry after signing in again succeeded.
            Assert.True(hold.Held);
            Assert.Equal("r1", documents.Single().MessageId);
            Assert.True(mailbox.IsTokenUpdated);
            Assert.NotEqual(token, mailbox.AccessToken);
        }

        [Fact]
        public async Task FaxesAreStoredByFileFormatDeliveredAndRemovedAFullBatchFetchingAgain()
        {
            string user;
            string store = NewStore(out user);
            string storage = NewFolder() + Path.DirectorySeparatorChar;
            AddItem(store, user, "a1", minutesAgo: 4);
            AddItem(store, user, "bb2", minutesAgo: 3);
            AddItem(store, user, "ccc3", minutesAgo: 2);
            AddItem(store, user, "voice4", "voice", 1);
            // With MaxMessages 2 and three faxes, all three are still expected, so a batch that
            // comes back full leads to another fetch. DoNotStoreMetaDataFile keeps the .xml out of
            // the processing folder.
            Mailbox mailbox = await NewMailbox(user, store, ("MaxMessages", 2), ("FileStorageLocation", storage), ("FileFormat", "{callerNumber}_{messageId}"), ("DoNotStoreMetaDataFile", "true"));
            string[] names = { "5552_a1.pdf", "5553_bb2.pdf", "5554_ccc3.pdf" };

            await FetchAndDeliver(mailbox, processing =>
            {
                // The caller number from each payload and the message id fill the file format,
                // e.g. a1 with caller 5552 becomes 5552_a1.pdf.
                Assert.Equal(names, FileNames(processing));
                Assert.Equal(names, TestSupport.Rows("faxmanifest", user).Select(r => Path.GetFileName(r["FaxLocation"].ToString())).OrderBy(n => n));
                // Fetched faxes and their payloads are gone from the store; the voice message and
                // its payload are not fetched and stay.
                Assert.Equal(new[] { "voice4.wav", "voice4.xml" }, FileNames(Path.Combine(store, user)));
            });

            Assert.Equal(names, FileNames(storage));
            // Delivery moves every delivered row out of faxmanifest into processedfaxes.
            Assert.Empty(TestSupport.Rows("faxmanifest", user));
            Assert.Equal(new[] { "a1", "bb2", "ccc3" }, TestSupport.Rows("processedfaxes", user).Select(r => r["MessageId"].ToString()).OrderBy(n => n));
        }

        [Fact]
        public async Task MetadataFillsTheDefaultTemplateInTheConfiguredEncodingBesideTheFax()
        {
            string user;
            string store = NewStore(out user);
            string storage = NewFolder() + Path.DirectorySeparatorChar;
            AddItem(store, user, "m1");
            Mailbox mailbox = await NewMailbox(user, store, ("FileStorageLocation", storage));
            // With no template left, the assertion after delivery expects a default
            // MetadataTemplate.xml containing %{CallerNumber} to exist.
            UseMetadataTemplate(null, null);

            await FetchAndDeliver(mailbox, processing => Assert.Equal(new[] { "m1.pdf", "m1.xml" }, FileNames(processing)));

            Assert.Contains("%{CallerNumber}", File.ReadAllText(Util.GetExecutionDirectory() + "MetadataTemplate.xml"));
            Assert.Equal(new[] { "m1.pdf", "m1.xml" }, FileNames(storage));
            byte[] bytes = File.ReadAllBytes(storage + "m1.xml");
            // UTF-16LE without a byte order mark, as the tests' App.config sets.
            Assert.Equal(new byte[] { (byte)'<', 0, (byte)'?', 0 }, bytes.Take(4));
            XElement metadata = XElement.Parse(Encoding.Unicode.GetString(bytes));
            Assert.Equal("m1", metadata.Element("messageId").Value);
            // "m1" has two characters, so AddItem gave it caller number 5552.
            Assert.Equal("5552", metadata.Element("callerNumber").Value);
            Assert.Equal("Success", metadata.Element("status").Value);
            Assert.Equal("m1.pdf", metadata.Element("attachmentName").Value);
            // Both sides are compared as DateTimeOffset instants, so any offset written in the
            // file passes if it names the same moment as the expected local time.
            Assert.Equal(new DateTimeOffset(new DateTime(2024, 5, 1, 10, 4, 0)), DateTimeOffset.Parse(metadata.Element("receivedTime").Value));
        }

        [Fact]
        public async Task SplitDocumentGivesThePageOfItsMessageId()
        {
            string user;
            string store = NewStore(out user);
            AddItem(store, user, "4711_page07", minutesAgo: 1);
            AddItem(store, user, "4712");
            // A payload without its message id.
            AddItem(store, user, "4710", minutesAgo: 2);
            XElement payload = XElement.Load(Path.Combine(store, user, "4710.xml"));
            payload.Element("messageId").Remove();
            payload.Save(Path.Combine(store, user, "4710.xml"));
            Mailbox mailbox = await NewMailbox(user, store);
            // A .txt template with the message id, page and split placeholders makes each
            // document's Metadata one line that is easy to compare.
            UseMetadataTemplate("MetadataTemplate.txt", "%{MessageID};%{CurrentPage};%{SplitDocument}");
            try
            {
                List<FaxDocument> documents = await IWSClient.GetFaxDocuments(mailbox);

                // Order follows file age, oldest first. Only an id with a "_page07" suffix yields
                // page 7 and split true; the others give NA and false. The message id comes from
                // the payload, not the file name.
                Assert.Equal(new[] { ";NA;false", "4711_page07;7;true", "4712;NA;false" }, documents.Select(d => d.Metadata));
                // The metadata file name takes the template's extension.
                Assert.Equal("4711_page07.txt", documents[1].MetadataFileName);
            }
            finally
            {
                // Restored in finally so later tests do not pick up the .txt template.
                UseMetadataTemplate(null, null);
            }
        }

        [Fact]
        public async Task FailedDownloadWaitsOutTheCoolOffThenIsRetried()
        {
            string user;
            string store = NewStore(out user);
            // The id includes the unique user because the failed-download dictionary is static and
            // shared by every test.
            string id = "cool" + user;
            string fax = AddItem(store, user, id);
            Mailbox mailbox = await NewMailbox(user, store);

            // The provider holds the file: the download fails.
            using (new FileStream(fax, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // While the file is open without sharing the download fails, no document is
                // returned and an entry with retry count 0 is recorded.
                Assert.Empty(await IWSClient.GetFaxDocuments(mailbox));
            }
            Assert.Equal(0, IWSClient.faxMessageListFailedToDownload[id].retryCount);
            // Readable again, but not tried within the cool-off period.
            Assert.Empty(await IWSClient.GetFaxDocuments(mailbox));
            CoolOffPassed(id);

            // After the cool-off the file is read again, the fax is returned and its failure entry
            // is removed.
            Assert.Equal(id, (await IWSClient.GetFaxDocuments(mailbox)).Single().MessageId);
            Assert.False(IWSClient.faxMessageListFailedToDownload.ContainsKey(id));
        }

        [Fact]
        public async Task FailedDownloadIsDeletedFromTheStoreAfterTheMaxAttempts()
        {
            string user;
            string store = NewStore(out user);
            string id = "max" + user;
            string fax = AddItem(store, user, id);
            Mailbox mailbox = await NewMailbox(user, store);

            using (new FileStream(fax, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // The first failure and then MessageDownloadFailureMaxAttempts retries, each after the cool-off.
                for (int retries = 0; retries <= ConfigSettings.MessageDownloadFailureMaxAttempts; retries++)
                {
                    Assert.Empty(await IWSClient.GetFaxDocuments(mailbox));
                    // Each failed pass after the cool-off raises the count by one, e.g. with 3 max
                    // attempts the four passes record 0, 1, 2 and 3.
                    Assert.Equal(retries, IWSClient.faxMessageListFailedToDownload[id].retryCount);
                    CoolOffPassed(id);
                }
            }

            // The pass after the last retry returns nothing and clears the entry, even though the
            // file can now be read.
            Assert.Empty(await IWSClient.GetFaxDocuments(mailbox));
            Assert.False(IWSClient.faxMessageListFailedToDownload.ContainsKey(id));
            // The fax and its payload are both deleted from the store.
            Assert.Empty(Directory.GetFiles(Path.Combine(store, user)));
        }
    }
}

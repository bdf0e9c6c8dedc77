/*
 * Runs the service's IMAP passes end to end against a live IMAP server. Each test makes a fresh
 * account with the services script, appends mails carrying PDF and XML attachments, and starts the
 * service on one or more mailbox rows. It then calls ProcessMailboxes, the fetch, archive and
 * purge pass, and in some tests ProcessRecievedFaxes, the copy into storage folders. Results are
 * checked in three places: files under the document and failed folders, rows of the faxmanifest,
 * processedfaxes and failedfaxes tables read through TestSupport, and message counts per IMAP
 * folder. Storage folders all lie under one temporary work folder per run, and the DatabaseHelpers
 * collection keeps these tests from running in parallel with the others in it.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using MailKit;
using MailClient = MailKit.Net.Imap.ImapClient;
using MailKit.Security;
using MimeKit;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace FaxAssist.Tests
{
    /// <summary>
    /// The service's IMAP jobs against the local Dovecot of scripts/services.sh (FAXASSIST_IMAP_HOST/PORT,
    /// FAXASSIST_STATE): each test adds its own IMAP user, puts mail in by APPEND, starts the service on a
    /// MailboxList.xml and runs its passes as the timer and the delivery thread do.
    /// </summary>
    [Collection("DatabaseHelpers")]
    public class ImapJobTests
    {
        /// <summary>
        /// Every test account uses this password: NewUser hands it to the script, and both Connect
        /// and MailboxRow log in with it.
        /// </summary>
        private const string Password = "faxpass";
        private static readonly string host = Environment.GetEnvironmentVariable("FAXASSIST_IMAP_HOST") ?? "127.0.0.1";
        /// <summary>
        /// A non-numeric FAXASSIST_IMAP_PORT makes int.Parse throw while the class initialises,
        /// which fails every test in it.
        /// </summary>
        private static readonly int port = int.Parse(Environment.GetEnvironmentVariable("FAXASSIST_IMAP_PORT") ?? "10143");
        private static readonly string exeFolder = Util.GetExecutionDirectory();
        /// <summary>
        /// A new Guid per run keeps runs apart, and the trailing separator lets Folder and the
        /// blocked-folder test append names directly.
        /// </summary>
        private static readonly string work = Path.Combine(Path.GetTempPath(), "faxassist-imap-tests", Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        /// <summary>
        /// The tests look for these values again: messageId 4711 in manifest rows and footers, and
        /// callerNumber 5551234 in stamped headers.
        /// </summary>
        private const string Metadata = "<faxdetails><messageId>4711</messageId><callerNumber>5551234</callerNumber><calledNumber>5559876</calledNumber>"
            + "<numPages>2</numPages><receivedTime>2024-05-01T10:00:30</receivedTime><duration>30</duration></faxdetails>";

        /// <summary>
        /// A new Dovecot user, added by scripts/services.sh.
        /// </summary>
        private static string NewUser()
        {
            // "imap" plus the first ten hex digits of a new Guid gives a 14-character name that
            // differs on each call.
            string user = "imap" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary folder to the one holding scripts/services.sh; if the
            // root is passed without a match, root becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "scripts", "services.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string state = Environment.GetEnvironmentVariable("FAXASSIST_STATE") ?? "/tmp/faxassist-services";
            using (Process script = Process.Start(new ProcessStartInfo("bash", $"scripts/services.sh adduser {user} {Password} {state}") { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reading the output to its end before WaitForExit keeps the script from blocking
                // on a full pipe; any non-zero exit code fails the test.
                script.StandardOutput.ReadToEnd();
                script.WaitForExit();
                Assert.Equal(0, script.ExitCode);
            }
            return user;
        }

        private static MailClient Connect(string user)
        {
            MailClient client = new MailClient();
            // SecureSocketOptions.None gives a plain connection with no TLS, so the server must
            // accept plain logins on this port.
            client.Connect(host, port, SecureSocketOptions.None);
            client.Authenticate(user, Password);
            return client;
        }

        /// <summary>
        /// Appends a mail with the given attachments (name, data) to the folder, created when missing.
        /// </summary>
        private static void Append(string user, string folder, DateTimeOffset date, params (string Name, byte[] Data)[] attachments)
        {
            BodyBuilder body = new BodyBuilder { TextBody = "Fax received" };
            foreach (var attachment in attachments)
            {
                body.Attachments.Add(attachment.Name, attachment.Data);
            }
            MimeMessage message = new MimeMessage { Subject = "Fax", Date = date, Body = body.ToMessageBody() };
            message.From.Add(new MailboxAddress("Fax", "fax@example.com"));
            message.To.Add(new MailboxAddress(user, user + "@example.com"));
            using (MailClient client = Connect(user))
            {
                // INBOX is used as it is; any other name is made through Create under the first
                // personal namespace before the append.
                IMailFolder target = folder == "INBOX" ? client.Inbox : client.GetFolder(client.PersonalNamespaces[0]).Create(folder, true);
                target.Append(message);
            }
        }

        /// <summary>
        /// The number of mails in each folder; -1 for a folder that does not exist.
        /// </summary>
        private static int[] Count(string user, params string[] folders)
        {
            using (MailClient client = Connect(user))
            {
                return folders.Select(name =>
                {
                    // A folder is found by its FullName in the personal namespace's folder list;
                    // no match gives -1 without opening anything.
                    IMailFolder folder = name == "INBOX" ? client.Inbox : client.GetFolders(client.PersonalNamespaces[0]).FirstOrDefault(f => f.FullName == name);
                    if (folder == null)
                    {
                        return -1;
                    }
                    // Opening read-only counts the messages without changing flags or expunging
                    // anything.
                    folder.Open(FolderAccess.ReadOnly);
                    return folder.Count;
                }).ToArray();
            }
        }

        private static XElement MailboxRow(string user, params (string Name, object Value)[] values)
        {
            // ImapPort comes first and the caller's values follow, so every row connects to the
            // test server on the configured port.
            return TestSupport.MailboxRow("Imap", user, Password, host, new[] { ("ImapPort", (object)port) }.Concat(values).ToArray());
        }

        /// <summary>
        /// The service started on these mailboxes, the day's purge counted as done.
        /// </summary>
        private static FaxAssistService StartService(params XElement[] mailboxes)
        {
            FaxAssistService service = TestSupport.StartService(mailboxes);
            // Marking today's purge as done keeps ProcessMailboxes from purging; the purge test
            // calls TestSupport.StartService directly so its first pass still purges.
            service.lastPurgeDate = DateTime.Now;
            return service;
        }

        private static string ProcessingFile(string user, string name)
        {
            // The user and name are joined without adding a separator, so GetDocumentFolderPath
            // must return a path that already ends in one.
            return SqlHelper.GetDocumentFolderPath() + user + Path.DirectorySeparatorChar + name;
        }

        private static string Folder(string name)
        {
            return work + name + Path.DirectorySeparatorChar;
        }

        private static byte[] Pdf(int pages)
        {
            using (PdfDocument document = new PdfDocument())
            using (MemoryStream ms = new MemoryStream())
            {
                for (int i = 0; i < pages; i++)
                {
                    document.AddPage();
                }
                document.Save(ms);
                return ms.ToArray();
            }
        }

        private static string FaxName()
        {
            // Next excludes its upper bound, so the name is "ct" plus a seven-digit number from
            // 1000000 to 9999998, which passes the attachment name rule; a random number keeps
            // files of earlier runs from colliding.
            return "ct" + new Random().Next(1000000, 9999999) + ".pdf";
        }

        [Fact]
        public async Task FetchStoresTheFaxAndArchivesTheMail()
        {
            string user = NewUser();
            Append(user, "INBOX", DateTimeOffset.Now, ("ct1234567.pdf", Pdf(1)), ("ct1234567.xml", Encoding.UTF8.GetBytes(Metadata)));
            // Two storage folders joined by ";" make one manifest row per attachment and folder: 2
            // files times 2 folders gives the 4 rows checked below.
            FaxAssistService service = StartService(MailboxRow(user, ("ArchiveMailbox", "Archive"), ("FileStorageLocation", Folder("a") + ";" + Folder("b"))));

            await service.ProcessMailboxes();

            Assert.True(File.Exists(ProcessingFile(user, "ct1234567.pdf")));
            Assert.True(File.Exists(ProcessingFile(user, "ct1234567.xml")));
            DataRow[] rows = TestSupport.Rows("faxmanifest", user);
            // Trimming '/' before GetFileName yields the last folder name, "a" or "b"; sorting
            // makes the comparison independent of row order.
            Assert.Equal(new[] { "ct1234567.pdf a", "ct1234567.pdf b", "ct1234567.xml a", "ct1234567.xml b" },
                rows.Select(r => Path.GetFileName((string)r["FaxLocation"]) + " " + Path.GetFileName(((string)r["OutputLocation"]).TrimEnd('/'))).OrderBy(s => s));
            Assert.All(rows, r => Assert.Equal("4711", r["MessageId"]));
            // After the fetch the mail has left INBOX for the archive mailbox.
            Assert.Equal(new[] { 0, 1 }, Count(user, "INBOX", "Archive"));
            TestSupport.Forget(user);
        }

        [Fact]
        public async Task AMailWhoseAttachmentFailsTheNameRuleIsDeletedAndNothingStored()
        {
            // The rule takes "ct" in either case followed by seven digits, even inside a longer
            // name; six digits fail.
            Assert.True(FaxMailRetriever.IsValidAttachment("CT1234567.tif"));
            Assert.True(FaxMailRetriever.IsValidAttachment("fax_ct7654321_2.pdf"));
            Assert.False(FaxMailRetriever.IsValidAttachment("ct123456.pdf"));
            string user = NewUser();
            Append(user, "INBOX", DateTimeOffset.Now, ("fax.pdf", Pdf(1)));
            FaxAssistService service = StartService(MailboxRow(user, ("FileStorageLocation", Folder("rule"))));

            await service.ProcessMailboxes();

            // A rejected mail leaves no processing folder and no manifest rows, and it is gone
            // from INBOX rather than archived.
            Assert.False(Directory.Exists(SqlHelper.GetDocumentFolderPath() + user));
            Assert.Empty(TestSupport.Rows("faxmanifest", user));
            Assert.Equal(new[] { 0 }, Count(user, "INBOX"));
        }

        [Fact]
        public async Task DeliveryCopiesTheFaxIntoEachStorageFolderWithItsMetadataFile()
        {
            // Both users get the same mail; the second row sets DoNotStoreMetaDataFile, so only
            // its PDF should reach storage.
            string user = NewUser(), noMetadataUser = NewUser();
            foreach (string u in new[] { user, noMetadataUser })
            {
                Append(u, "INBOX", DateTimeOffset.Now, ("ct2345678.pdf", Pdf(1)), ("ct2345678.xml", Encoding.UTF8.GetBytes(Metadata)));
            }
            FaxAssistService service = StartService(
                MailboxRow(user, ("FileStorageLocation", Folder(user + "a") + ";" + Folder(user + "b"))),
                MailboxRow(noMetadataUser, ("FileStorageLocation", Folder(noMetadataUser)), ("DoNotStoreMetaDataFile", "true")));
            await service.ProcessMailboxes();

            // The delivery pass, as the delivery thread runs it, copies what the fetch put in the
            // manifest.
            service.ProcessRecievedFaxes();

            foreach (string folder in new[] { Folder(user + "a"), Folder(user + "b") })
            {
                Assert.True(File.Exists(folder + "ct2345678.pdf"));
                Assert.Equal(Metadata, File.ReadAllText(folder + "ct2345678.xml"));
            }
            Assert.Equal(new[] { "ct2345678.pdf" }, Directory.GetFiles(Folder(noMetadataUser)).Select(Path.GetFileName));
            Assert.Empty(TestSupport.Rows("faxmanifest", user));
            // 2 files times 2 folders gives 4 Completed rows; the second user has only the PDF in
            // one folder, so one row.
            Assert.Equal(4, TestSupport.Rows("processedfaxes", user).Count(r => (string)r["Status"] == "Completed"));
            Assert.Single(TestSupport.Rows("processedfaxes", noMetadataUser));
            // Once every copy has completed, the processing copy is removed.
            Assert.False(File.Exists(ProcessingFile(user, "ct2345678.pdf")));
        }

        [Fact]
        public async Task AStorageFolderThatCannotBeWrittenCountsTheAttemptsDownThenTheFaxFails()
        {
            string user = NewUser(), fax = FaxName();
            Directory.CreateDirectory(work);
            // A plain file named "file" means "file/sub/" can never be made as a folder.
            File.WriteAllText(work + "file", "");
            Directory.CreateDirectory(Folder("blocked"));
            // The link points into a folder that does not exist, so copying onto it throws; this
            // setup relies on ln and Unix links.
            Process.Start("ln", "-s " + work + "nowhere/" + fax + " " + Folder("blocked") + fax).WaitForExit();
            Append(user, "INBOX", DateTimeOffset.Now, (fax, Pdf(1)));
            // No folder can be made under a file; the copy onto a link into a missing folder throws.
            FaxAssistService service = StartService(MailboxRow(user, ("FileStorageLocation", work + "file/sub/;" + Folder("blocked"))));
            await service.ProcessMailboxes();
            int maxAttempt = SqlHelper.maxAttempt;
            try
            {
                service.ProcessRecievedFaxes();
                // After one pass every row has used one attempt and is still Pending: with a
                // maxAttempt of 3, both rows would show 2.
                Assert.Equal(new[] { (maxAttempt - 1).ToString() }, TestSupport.Rows("faxmanifest", user).Select(r => r["AvailableAttempt"].ToString()).Distinct());
                Assert.All(TestSupport.Rows("faxmanifest", user), r => Assert.Equal("Pending", r["Status"]));
                // One reason per storage folder; OrderBy puts "copying" before "creating".
                Assert.Equal(new[] { "Error while copying file from " + fax + " to " + Folder("blocked") + fax, "Error while creating storage folder" },
                    TestSupport.Rows("faxmanifest", user).Select(r => (string)r["Reason"]).OrderBy(s => s));

                // maxAttempt - 1 further passes, maxAttempt passes in all, use up the remaining
                // attempts.
                for (int i = 1; i < maxAttempt; i++)
                {
                    service.ProcessRecievedFaxes();
                }
            }
            finally
            {
                TestSupport.Forget(user);
            }

            string failed = SqlHelper.GetFailedFolderPath() + user + Path.DirectorySeparatorChar + fax;
            Assert.True(File.Exists(failed));
            DataRow[] rows = TestSupport.Rows("failedfaxes", user);
            Assert.Equal(2, rows.Length);
            // The expected 0 is written as 0L because the column holds a long, and Assert.Equal on
            // object arrays compares the boxed values by type as well.
            Assert.All(rows, r => Assert.Equal(new object[] { "Failed", 0L, failed }, new[] { r["Status"], r["AvailableAttempt"], r["FaxLocation"] }));
            Assert.False(File.Exists(ProcessingFile(user, fax)));
        }

        [Fact]
        public async Task AMailThatCannotBeProcessedMovesToTheFailedMailbox()
        {
            string user = NewUser(), fax = FaxName();
            Append(user, "INBOX", DateTimeOffset.Now, (fax, Pdf(1)));
            // A folder in the way of the attachment's temporary file.
            Directory.CreateDirectory(exeFolder + "temp" + Path.DirectorySeparatorChar + fax);
            try
            {
                FaxAssistService service = StartService(MailboxRow(user, ("ArchiveMailbox", "Archive"), ("FailedMailbox", "Failed"), ("FileStorageLocation", Folder("failedmail"))));
                await service.ProcessMailboxes();
            }
            finally
            {
                Directory.Delete(exeFolder + "temp" + Path.DirectorySeparatorChar + fax);
            }

            // The mail moved to Failed; Archive is still -1 because nothing was ever archived.
            Assert.Equal(new[] { 0, 1, -1 }, Count(user, "INBOX", "Failed", "Archive"));
            Assert.Empty(TestSupport.Rows("faxmanifest", user));
        }

        [Fact]
        public async Task TheFirstPassOfTheDayPurgesArchivedMailOlderThanPurgeDays()
        {
            string user = NewUser();
            // With PurgeDays 7, the 8-day-old mail is older than the limit and the 6-day-old one
            // is not.
            Append(user, "Archive", DateTimeOffset.Now.AddDays(-8), ("ct1111111.pdf", Pdf(1)));
            Append(user, "Archive", DateTimeOffset.Now.AddDays(-6), ("ct2222222.pdf", Pdf(1)));
            Append(user, "INBOX", DateTimeOffset.Now, ("ct3333333.pdf", Pdf(1)));
            FaxAssistService service = TestSupport.StartService(MailboxRow(user, ("ArchiveMailbox", "Archive"), ("PurgeDays", 7), ("FileStorageLocation", Folder("purge"))));

            await service.ProcessMailboxes();
            // The first pass of the day only purges: the 8-day mail is gone, the 6-day one stays,
            // and INBOX is not fetched.
            Assert.Equal(new[] { 1, 1 }, Count(user, "INBOX", "Archive"));

            await service.ProcessMailboxes();
            // With the purge done for the day, the second pass archives the INBOX mail, leaving
            // the 6-day mail and the new one in Archive.
            Assert.Equal(new[] { 0, 2 }, Count(user, "INBOX", "Archive"));
            TestSupport.Forget(user);
        }

        [Fact]
        public async Task APdfFaxGetsTheHeaderAndFooterOfTheMailboxOrFailsItsMail()
        {
            string user = NewUser();
            Append(user, "INBOX", DateTimeOffset.Now, ("ct4444444.pdf", Pdf(2)), ("ct4444444.xml", Encoding.UTF8.GetBytes(Metadata)));
            // These bytes are not a readable PDF, so the stamp cannot be applied to this
            // attachment.
            Append(user, "INBOX", DateTimeOffset.Now, ("ct4444445.pdf", Encoding.ASCII.GetBytes("%PDF-1.4 no pages")), ("ct4444445.xml", Encoding.UTF8.GetBytes(Metadata)));
            // Placeholders are filled from the metadata and the page numbers: a 2-page PDF gives
            // "page 1 of 2" and "page 2 of 2".
            FaxAssistService service = StartService(MailboxRow(user, ("FileStorageLocation", Folder("header")), ("FailedMailbox", "Failed"),
                ("HeaderFormat", "From {callerNumber} page {currentPage} of {totalPages}"), ("FooterFormat", "Fax {messageId}")));

            await service.ProcessMailboxes();

            // The PDF that cannot be stamped is not stored unstamped: its mail moves to the failed mailbox.
            Assert.False(File.Exists(ProcessingFile(user, "ct4444445.pdf")));
            Assert.Equal(new[] { 0, 1 }, Count(user, "INBOX", "Failed"));

            using (PdfDocument pdf = PdfReader.Open(ProcessingFile(user, "ct4444444.pdf"), PdfDocumentOpenMode.Import))
            {
                // Each page's text strings are joined with "|", so header text must come before
                // footer text in the content stream.
                Assert.Equal(new[] { "From 5551234 page 1 of 2|Fax 4711", "From 5551234 page 2 of 2|Fax 4711" }, pdf.Pages.Cast<PdfPage>().Select(page => string.Join("|", Texts(ContentReader.ReadContent(page)))));
            }
            TestSupport.Forget(user);
        }

        /// <summary>
        /// An IMAP OAuth mailbox row with its access token encrypted, as the Manager writes it.
        /// </summary>
        private static XElement OAuthRow(string user, string accessToken, string password)
        {
            // The access token is encrypted with the service's key, as it is stored in the mailbox
            // list.
            return MailboxRow(user, ("MailboxType", AuthenticationService.ConfigSettings.ImapSettings.ImapOAuthDisplayName), ("AuthType", "XOAUTH2"), ("Password", password),
                ("AccessToken", Cryptography.Encrypt(accessToken, FaxAssistService.encryptionKey)), ("FileStorageLocation", Folder(user)));
        }

        [Fact]
        public async Task AnImapOAuthMailboxLogsInByXOAuth2WithItsCheckedToken()
        {
            string user = NewUser();
            Append(user, "INBOX", DateTimeOffset.Now, ("ct5555555.pdf", Pdf(1)));
            string token = TestSupport.Token(user, DateTimeOffset.Now.AddHours(1));
            // No password: only the token logs in.
            FaxAssistService service = StartService(OAuthRow(user, token, ""));

            await service.ProcessMailboxes();

            // The token is not expired, so it is used as it is and not replaced.
            Assert.Equal(new[] { 0 }, Count(user, "INBOX"));
            Assert.True(File.Exists(ProcessingFile(user, "ct5555555.pdf")));
            Assert.False(FaxAssistService.mailboxList.Single().CredentialValidationFailed);
            Assert.Equal(token, FaxAssistService.mailboxList[0].AccessToken);
            TestSupport.Forget(user);
        }

        [Fact]
        public async Task RenewedTokensAndTheValidationFlagAreWrittenBackEncryptedForTheManager()
        {
            string user = NewUser(), refused = NewUser();
            // A sign-in user with this password lets the expired token be renewed; the second
            // account has no password and a token that is not one.
            TestSupport.AddSignInUser(user, Password);
            string expired = TestSupport.Token(user, DateTimeOffset.Now.AddMinutes(-5));
            Append(user, "INBOX", DateTimeOffset.Now, ("ct6666666.pdf", Pdf(1)));
            Append(refused, "INBOX", DateTimeOffset.Now, ("ct6666666.pdf", Pdf(1)));
            FaxAssistService service = StartService(OAuthRow(user, expired, Password), OAuthRow(refused, "not a token", ""));

            await service.ProcessMailboxes();
            // ProcessUpdateXml writes the mailbox list back to MailboxListFile, with rows in the
            // order the service was started with.
            service.ProcessUpdateXml();

            // The renewed account's mail is fetched, while the refused account's mail stays in
            // INBOX.
            Assert.Equal(new[] { 0, 1 }, new[] { Count(user, "INBOX")[0], Count(refused, "INBOX")[0] });
            DataSet written = new DataSet();
            written.ReadXml(TestSupport.MailboxListFile);
            DataRow renewed = written.Tables[0].Rows[0], flagged = written.Tables[0].Rows[1];
            // The file is decrypted with the Manager's HashKey, so this passes only while it
            // matches the service's encryptionKey.
            string token = Cryptography.Decrypt((string)renewed["AccessToken"], FaxAssistManager.Constants.ApplicationConstants.HashKey);
            Assert.NotEqual(expired, token);
            Assert.True(await AuthenticationService.AuthenticationService.ValidateAccessToken(new AuthenticationService.UserAuthentication { Username = user, AccessToken = token }));
            Assert.NotEmpty(Cryptography.Decrypt((string)renewed["RefreshToken"], FaxAssistManager.Constants.ApplicationConstants.HashKey));
            Assert.True(DateTimeOffset.Parse((string)renewed["AccessTokenExpiresAt"]) > DateTimeOffset.Now);
            Assert.Equal(new[] { "False", "True" }, new[] { renewed["AccountValidationFailed"], flagged["AccountValidationFailed"] });
            // A mailbox that fails validation keeps its token unchanged, encrypted again on write.
            Assert.Equal("not a token", Cryptography.Decrypt((string)flagged["AccessToken"], FaxAssistManager.Constants.ApplicationConstants.HashKey));
            TestSupport.Forget(user);
        }

        /// <summary>
        /// Walks the content tree recursively: a string yields its value, sequences and operator
        /// operands are searched in turn, and any other object yields nothing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> Texts(CObject content)
        {
            return content is CString text ? new[] { text.Value } : content is CSequence sequence ? sequence.SelectMany(Texts)
                : content is COperator op ? op.Operands.SelectMany(Texts) : Enumerable.Empty<string>();
        }
    }
}

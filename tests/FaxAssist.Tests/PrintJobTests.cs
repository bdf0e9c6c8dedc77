/*
 * Tests the delivery thread printing faxes through CUPS. A multi-page bilevel TIFF is built in
 * memory, stored in the mailbox's processing folder and queued as a printer row in faxmanifest.
 * One ProcessRecievedFaxes pass then prints it, and the print-to-file output is polled until
 * lpstat shows no queued jobs before its pages are counted. An unknown printer runs the row's
 * attempts down until the file and row move to failedfaxes. A further test checks that the IMAP
 * insert adds a printer row only for a .tif attachment.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLRepository;
using Xunit;

namespace FaxAssist.Tests
{
    /// <summary>
    /// The delivery thread's print path: a printer row as the IMAP fetch queues it, printed through
    /// CUPS (CUPS_SERVER and FAXASSIST_PRINTER / FAXASSIST_PRINT_OUTPUT from scripts/services.sh).
    /// </summary>
    [Collection("DatabaseHelpers")]
    public class PrintJobTests
    {
        /// <summary>
        /// An uncompressed bilevel TIFF at fax standard resolution (204 x 98 dpi), one IFD per page;
        /// written by hand as libgdiplus cannot SaveAdd frames.
        /// </summary>
        private static byte[] MultiPageTiff(int pages, int width, int height)
        {
            // Each row is padded up to whole bytes. For example, 216 pixels give 27 bytes per row,
            // and 100 rows give a 2700-byte strip.
            int rowBytes = (width + 7) / 8, stripBytes = rowBytes * height;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                // The little-endian "II" byte order mark and magic number 42 that open every TIFF.
                w.Write(new byte[] { 0x49, 0x49, 42, 0 });
                // Offset of the first IFD, directly after this 8-byte header.
                w.Write(8);
                for (int page = 0; page < pages; page++)
                {
                    // The two resolution rationals follow the IFD: 2 bytes of count, 12 entries of
                    // 12 bytes and a 4-byte next offset. On page one that is 8 + 2 + 144 + 4 =
                    // 158, and the strip starts 16 bytes later at 174.
                    int rationals = (int)ms.Position + 2 + 12 * 12 + 4, strip = rationals + 16;
                    // Each entry holds one value in its own 4-byte field, or an offset when the
                    // value is a rational.
                    void Entry(int tag, int type, int value) { w.Write((short)tag); w.Write((short)type); w.Write(1); w.Write(value); }
                    // The count must match the twelve entries below, or the rationals and strip
                    // offsets computed above would point to the wrong bytes.
                    w.Write((short)12);
                    Entry(256, 4, width);
                    Entry(257, 4, height);
                    Entry(258, 3, 1);
                    Entry(259, 3, 1);
                    Entry(262, 3, 0);
                    Entry(273, 4, strip);
                    Entry(277, 3, 1);
                    Entry(278, 4, height);
                    Entry(279, 4, stripBytes);
                    Entry(282, 5, rationals);
                    Entry(283, 5, rationals + 8);
                    Entry(296, 3, 2);
                    // Points to the IFD written right after this page's strip, e.g. 174 + 2700 =
                    // 2874 on page one; 0 ends the chain on the last page.
                    w.Write(page < pages - 1 ? strip + stripBytes : 0);
                    // Resolution rationals 204/1 and 98/1, with resolution unit 2 (inches) set
                    // above.
                    w.Write(204); w.Write(1); w.Write(98); w.Write(1);
                    // A black band further down on each page.
                    byte[] data = new byte[stripBytes];
                    // With photometric 0 (WhiteIsZero), set bits are black. Page n blackens rows
                    // 10(n+1) to 10(n+2)−1, e.g. rows 10 to 19 on the first page.
                    for (int i = (page + 1) * 10 * rowBytes; i < (page + 2) * 10 * rowBytes; i++)
                    {
                        data[i] = 0xFF;
                    }
                    w.Write(data);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A fax file stored for the mailbox and its printer row in faxmanifest, as the IMAP fetch
        /// leaves them; gives the file's path.
        /// </summary>
        private static async Task<string> QueueFaxForPrinter(string username, string printerName)
        {
            Mailbox mailbox = (await TestSupport.Mailboxes(TestSupport.MailboxRow("Imap", username, "faxpass", "127.0.0.1", ("PrinterName", printerName)))).Single();
            // A PrinterName on the row is expected to turn printing on for the mailbox.
            Assert.True(mailbox.PrintDocument);

            SqlHelper.CreateDatabase();
            SqlHelper.CreateTable();
            string documentFolder = SqlHelper.GetDocumentFolderPath() + username + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(documentFolder);
            // The tick count makes the file name unique, so runs and tests never share a fax file.
            string destFile = documentFolder + "ct" + DateTime.Now.Ticks + ".tif";
            File.WriteAllBytes(destFile, MultiPageTiff(3, 216, 100));

            DataTable insert = SqlHelper.GetDataTableSchema();
            // Adds the printer row to the table passed by ref; InsertDataTable then writes it to
            // faxmanifest.
            Assert.True(SqlHelper.InsertDetailsForPrinter(ref insert, destFile, mailbox, null));
            Assert.True(SqlHelper.InsertDataTable(insert));
            return destFile;
        }

        [Fact]
        public async Task FaxPrintsOnePagePerTiffPageToTheFileQueue()
        {
            string output = Environment.GetEnvironmentVariable("FAXASSIST_PRINT_OUTPUT");
            Assert.False(string.IsNullOrEmpty(output), "run under scripts/test.sh (CUPS_SERVER, FAXASSIST_PRINT_OUTPUT)");
            // Removes output from earlier runs so the polling below waits for this job.
            File.Delete(output);
            string user = "print" + Guid.NewGuid().ToString("N");
            string faxFile = await QueueFaxForPrinter(user, Environment.GetEnvironmentVariable("FAXASSIST_PRINTER"));

            new FaxAssistService().ProcessRecievedFaxes();

            Assert.Empty(TestSupport.Rows("faxmanifest", user));
            DataRow processed = TestSupport.Rows("processedfaxes", user).Single();
            // The processed row keeps the original path even though the fax file itself is removed
            // after printing.
            Assert.Equal(new object[] { FAXSTATUS.Completed.ToString(), faxFile }, new[] { processed["Status"], processed["FaxLocation"] });
            Assert.False(File.Exists(faxFile));
            // Polls for up to 300 × 100 ms, about 30 seconds, until the output exists and lpstat
            // lists no queued job.
            for (int i = 0; i < 300 && (!File.Exists(output) || PendingJobs() != string.Empty); i++)
            {
                Thread.Sleep(100);
            }
            // One PostScript "%%Page:" comment per TIFF page shows each frame became its own
            // printed page.
            Assert.Equal(3, File.ReadLines(output).Count(line => line.StartsWith("%%Page:")));
            // Each page carries its frame, drawn to the page (not into an empty printable area).
            Assert.Equal(3, File.ReadLines(output).Count(line => line.Trim() == "/Width 216"));
        }

        [Fact]
        public async Task UnknownPrinterCountsTheAttemptsDownToFailedFaxes()
        {
            int maxAttempt = SqlHelper.maxAttempt;
            // Lowered to 2 so two passes exhaust the attempts. It is static, so the finally block
            // restores it for other tests.
            SqlHelper.maxAttempt = 2;
            try
            {
                string user = "noprinter" + Guid.NewGuid().ToString("N");
                string faxFile = await QueueFaxForPrinter(user, "NoSuchPrinter");
                FaxAssistService service = new FaxAssistService();

                service.ProcessRecievedFaxes();
                DataRow pending = TestSupport.Rows("faxmanifest", user).Single();
                Assert.Equal(FAXSTATUS.Pending.ToString(), pending["Status"]);
                // The first failure takes one attempt from 2, leaving 1, and the row stays pending
                // with the printer name in its reason.
                Assert.Equal(1L, pending["AvailableAttempt"]);
                Assert.EndsWith(" : NoSuchPrinter", (string)pending["Reason"]);

                service.ProcessRecievedFaxes();
                string failedFile = SqlHelper.GetFailedFolderPath() + user + Path.DirectorySeparatorChar + Path.GetFileName(faxFile);
                Assert.Empty(TestSupport.Rows("faxmanifest", user));
                DataRow failed = TestSupport.Rows("failedfaxes", user).Single();
                Assert.Equal(new object[] { FAXSTATUS.Failed.ToString(), failedFile }, new[] { failed["Status"], failed["FaxLocation"] });
                // The second failure reaches 0 attempts, so the row moves to failedfaxes and the
                // file moves into the failed folder under the user.
                Assert.Equal(0L, failed["AvailableAttempt"]);
                Assert.True(File.Exists(failedFile));
                Assert.False(File.Exists(faxFile));
                File.Delete(failedFile);
            }
            finally
            {
                SqlHelper.maxAttempt = maxAttempt;
            }
        }

        [Fact]
        public async Task OnlyATiffAttachmentGetsAPrinterRow()
        {
            Mailbox mailbox = (await TestSupport.Mailboxes(TestSupport.MailboxRow("Imap", "printrule", "faxpass", "127.0.0.1", ("PrinterName", "FaxPrinter")))).Single();
            SqlHelper.CreateDatabase();
            SqlHelper.CreateTable();
            DataTable insert = SqlHelper.GetDataTableSchema();

            // The .pdf call returns true but adds no row, and only the .tif becomes a printer row,
            // as the single-row assertion shows.
            Assert.True(SqlHelper.InsertImapFaxDetails(ref insert, "ct1234567.pdf", mailbox, null));
            Assert.True(SqlHelper.InsertImapFaxDetails(ref insert, "ct1234567.tif", mailbox, null));

            Assert.Equal(new object[] { "ct1234567.tif" }, insert.Rows.Cast<DataRow>().Select(r => r[SqlHelper.faxLocColName]));
        }

        private static string PendingJobs()
        {
            // "lpstat -o" lists queued jobs; trimmed empty output means the queue has drained.
            using (Process lpstat = Process.Start(new ProcessStartInfo("lpstat", "-o") { RedirectStandardOutput = true, UseShellExecute = false }))
            {
                string text = lpstat.StandardOutput.ReadToEnd().Trim();
                lpstat.WaitForExit();
                return text;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using FaxAssistManager.Helpers;
using Xunit;
using ManagerSqlHelper = FaxAssistManager.Helpers.SqlHelper;

namespace FaxAssist.Tests
{
    /// <summary>
    /// The Manager's data paths on the files the service uses: the fax repository and MailboxList.xml in the
    /// exe folder, which the two share.
    /// </summary>
    [Collection("DatabaseHelpers")]
    public class ManagerDataTests
    {
        private static DataRow[] Rows(DataTable dt, string user)
        {
            return dt.Rows.Cast<DataRow>().Where(r => Equals(r[SqlHelper.usernameColName], user)).ToArray();
        }

        [Fact]
        public void FailedFaxesOfTheServiceAreShownReprocessedAndDeleted()
        {
            // The service queues one fax file for two storage folders; both run out of attempts, so it copies
            // the file to its failed folder and moves both rows.
            SqlHelper.CreateDatabase();
            Assert.True(SqlHelper.CreateTable());
            string user = "user" + Guid.NewGuid().ToString("N");
            string file = SqlHelper.GetDocumentFolderPath() + user + Path.DirectorySeparatorChar + "ct1234567.tif";
            string failed = SqlHelper.GetFailedFolderPath() + user + Path.DirectorySeparatorChar + "ct1234567.tif";
            DataTable dt = SqlHelper.GetDataTableSchema();
            string outputs = Path.Combine(Path.GetTempPath(), user) + Path.DirectorySeparatorChar;
            foreach (string output in new[] { outputs + "out1/", outputs + "out2/" })
            {
                DataRow dr = dt.NewRow();
                dr[SqlHelper.usernameColName] = user;
                dr[SqlHelper.faxLocColName] = file;
                dr[SqlHelper.outputTypeColName] = "Storage";
                dr[SqlHelper.outputLocColName] = output;
                dr[SqlHelper.statusColName] = "Pending";
                dt.Rows.Add(dr);
            }
            Assert.True(SqlHelper.InsertDataTable(dt));
            Directory.CreateDirectory(Path.GetDirectoryName(failed));
            File.WriteAllText(failed, "fax");
            foreach (DataRow dr in Rows(SqlHelper.GetDataTableToUpdate(), user))
            {
                Assert.True(SqlHelper.MoveToFailedFaxes(dr, failed));
            }

            Assert.Equal(SqlHelper.GetFailedFolderPath(), ManagerSqlHelper.GetFailedFaxesPath());
            Assert.True(ManagerSqlHelper.ConnectDatabase());
            Assert.Empty(Rows(ManagerSqlHelper.GetProcessingRecords(), user));
            DataRow[] failedRows = Rows(ManagerSqlHelper.GetFailedRecords(), user);
            Assert.Equal(2, failedRows.Length);

            // Reprocess one: pending again with the service's attempts, its file back in processing; the
            // failed file stays for the other row.
            Assert.True(ManagerSqlHelper.MovingFaxesToProcessing(failedRows[0]));
            DataRow pending = Rows(SqlHelper.GetDataTableToUpdate(), user).Single();
            Assert.Equal(failedRows[0][SqlHelper.faxIdColName], pending[SqlHelper.faxIdColName]);
            Assert.Equal(10L, pending[SqlHelper.attemptColName]);
            Assert.Equal(file, pending[SqlHelper.faxLocColName]);
            Assert.True(File.Exists(file));
            Assert.True(File.Exists(failed));

            // Delete the other: its row and, no longer used, the failed file.
            ManagerSqlHelper.DeleteRecords(new List<int> { Convert.ToInt32(failedRows[1][SqlHelper.faxIdColName]) }, new List<string> { failed });
            Assert.Empty(Rows(ManagerSqlHelper.GetFailedRecords(), user));
            Assert.Single(Rows(ManagerSqlHelper.GetProcessingRecords(), user));
            Assert.False(File.Exists(failed));
            TestSupport.Forget(user);
        }

        [Fact]
        public void AccountChecksOnTypeAndAddress()
        {
            Assert.Equal(FaxAssistManager.MailboxType.Unknown, new FaxAssistManager.AccountInfo { SelectedMailboxType = null }.TypeOfMailboxSelected);
            Assert.True(FaxAssistManager.Helpers.Util.IsValidEmail("Fax.User@Example.ORG"));
            Assert.False(FaxAssistManager.Helpers.Util.IsValidEmail("send to fax@example.org now"));
        }

        [Fact]
        public async Task AccountsTheManagerMigratesAreReadByTheService()
        {
            // An earlier installation's list: a plain password and a token under the old encryption.
            string file = TestSupport.MailboxListFile;
            new XElement("NewDataSet", new XElement("Mailbox",
                new XElement("MailboxType", "Imap"),
                new XElement("Username", "fax@example.org"),
                new XElement("Password", "secret"),
                new XElement("Server", "127.0.0.1"),
                new XElement("ImapPort", "1143"),
                new XElement("AccessToken", Cryptography.Encrypt_Obsolete("token")))).Save(file);
            try
            {
                // Internal, as App calls it on the first start (Mono cannot read the Manager's friend assemblies).
                typeof(MigrationHelper).GetMethod("UpdateCryptography", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new MigrationHelper(), null);

                DataSet dataSet = new DataSet();
                dataSet.ReadXml(file);
                DataRow row = dataSet.Tables["Mailbox"].Rows[0];
                Assert.Equal("fax@example.org", row["AccountName"]);
                Assert.NotEqual("secret", row["Password"]);

                dataSet.Tables["Mailbox"].Columns.Add("IsSynced"); // as the service's Start does
                Mailbox mailbox = (await MailboxFactory.GetMailboxList(dataSet.Tables["Mailbox"])).Single();
                Assert.Equal("secret", mailbox.Password);
                Assert.Equal("token", mailbox.AccessToken);
                Assert.Equal(1143, mailbox.ImapPort);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

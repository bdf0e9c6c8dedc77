using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using SQLRepository;
using Xunit;

namespace FaxAssist.Tests
{
    /// <summary>
    /// DatabaseHelpers through the calls the service's SqlHelper makes. The helpers remember
    /// one database path, so tests that use it share the "DatabaseHelpers" collection.
    /// </summary>
    [Collection("DatabaseHelpers")]
    public class SqlRepositoryTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sqlrepo-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private void StartService()
        {
            // As SqlHelper.CreateDatabase and CreateTable do on every start.
            Assert.True(DatabaseHelpers.CreateDatabase("faxrepository", folder + @"faxrepository\database"));
            List<FaxFields> fields = new List<FaxFields> { new FaxFields { AutoIncrement = true, IsPrimary = true, FieldName = "FaxId", FieldType = "INTEGER" } };
            foreach (string name in new[] { "MessageId", "Username", "FaxLocation", "OutputType", "AvailableAttempt", "ProcessedOn", "Status", "Reason" })
            {
                fields.Add(new FaxFields { FieldName = name, FieldType = name == "AvailableAttempt" ? "INTEGER" : "VARCHAR" });
            }
            Assert.True(DatabaseHelpers.CreateTable("faxmanifest", fields));
            fields[0].AutoIncrement = false;
            fields[0].IsPrimary = false;
            Assert.True(DatabaseHelpers.CreateTable("processedfaxes", fields));
        }

        [Fact]
        public void FaxRowsAreInsertedUpdatedAndMoved()
        {
            StartService();
            StartService();
            Assert.True(File.Exists(Path.Combine(folder, "faxrepository", "database", "faxrepository")));

            DataTable insert = DatabaseHelpers.GetDataTableForDBTable("faxmanifest", false);
            foreach (string user in new[] { "alice", "bob" })
            {
                DataRow dr = insert.NewRow();
                dr["Username"] = user;
                dr["OutputType"] = FAXOUTPUTTYPE.Storage.ToString();
                dr["AvailableAttempt"] = "10";
                dr["Status"] = FAXSTATUS.Inprogress.ToString();
                insert.Rows.Add(dr);
            }
            Assert.True(DatabaseHelpers.InsertRecords("faxmanifest", insert));

            DataTable update = DatabaseHelpers.FetchRecordsFromTable("SELECT *,'' as Condition FROM faxmanifest WHERE Status='Inprogress' or Status='Pending'");
            Assert.Equal(new long[] { 1, 2 }, new[] { (long)update.Rows[0]["FaxId"], (long)update.Rows[1]["FaxId"] });
            update.Rows[0]["Status"] = FAXSTATUS.Pending.ToString();
            update.Rows[0]["AvailableAttempt"] = "9";
            update.Rows[0]["Condition"] = "FaxId=1";
            Assert.True(DatabaseHelpers.UpdateRecords(update, "Condition"));

            Dictionary<string, object> values = new Dictionary<string, object> { { "Status", FAXSTATUS.Completed.ToString() }, { "ProcessedOn", "now" } };
            Assert.True(DatabaseHelpers.MoveRecords("faxmanifest", "processedfaxes", "2", true, values));

            DataTable manifest = DatabaseHelpers.ExecuteQuery("SELECT FaxId, Username, Status, AvailableAttempt FROM faxmanifest");
            Assert.Single(manifest.Rows);
            Assert.Equal(new object[] { 1L, "alice", "Pending", 9L }, manifest.Rows[0].ItemArray);
            DataTable processed = DatabaseHelpers.FetchRecordsFromTable("SELECT FaxId, Username, Status, ProcessedOn FROM processedfaxes");
            Assert.Equal(new object[] { 2L, "bob", "Completed", "now" }, processed.Rows[0].ItemArray);
        }

        [Fact]
        public void FailedQueryGivesNullSoTheFaxFileIsKept()
        {
            StartService();
            Assert.Null(DatabaseHelpers.ExecuteQuery("SELECT * FROM faxmanifest WHERE NoSuchColumn = 'x'"));
        }
    }
}

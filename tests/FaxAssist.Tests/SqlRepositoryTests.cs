/*
 * Exercises the repository helpers on a database made in a fresh temp folder for each test, which
 * Dispose removes again. One test inserts two fax rows, records a failed attempt on one and moves
 * the other to processedfaxes, then reads both tables back. The other test checks CanDeleteFax
 * before and after the table exists.
 */
using System;
using System.Data;
using System.IO;
using SQLRepository;
using Xunit;

namespace FaxAssist.Tests
{
    /// <summary>
    /// DatabaseHelpers through the service's SqlHelper, on a new database of the test's own. The helpers
    /// remember one database path, so tests that use it share the "DatabaseHelpers" collection.
    /// </summary>
    [Collection("DatabaseHelpers")]
    public class SqlRepositoryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
        /// The trailing separator lets names be appended directly.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sqlrepo-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The database as SqlHelper.CreateDatabase makes it beside the exe, here in the test's folder.
        /// </summary>
        private void CreateDatabase()
        {
            Assert.True(DatabaseHelpers.CreateDatabase(SqlHelper.databaseName, folder + @"faxrepository\database"));
        }

        [Fact]
        public void FaxRowsAreInsertedUpdatedAndMoved()
        {
            // Twice, as every start of the service does.
            for (int start = 0; start < 2; start++)
            {
                // Creating the database and table a second time in the same folder must also
                // succeed.
                CreateDatabase();
                Assert.True(SqlHelper.CreateTable());
            }
            Assert.True(File.Exists(Path.Combine(folder, "faxrepository", "database", "faxrepository")));

            DataTable insert = SqlHelper.GetDataTableSchema();
            foreach (string user in new[] { "alice", "bob" })
            {
                DataRow dr = insert.NewRow();
                dr["Username"] = user;
                dr["OutputType"] = FAXOUTPUTTYPE.Storage.ToString();
                dr["AvailableAttempt"] = "10";
                dr["Status"] = FAXSTATUS.Inprogress.ToString();
                insert.Rows.Add(dr);
            }
            Assert.True(SqlHelper.InsertDataTable(insert));

            DataTable update = SqlHelper.GetDataTableToUpdate();
            // FaxIds are assigned in insertion order, starting at 1 in a new database.
            Assert.Equal(new long[] { 1, 2 }, new[] { (long)update.Rows[0]["FaxId"], (long)update.Rows[1]["FaxId"] });
            // The attempt is recorded on the in-memory table and written by UpdateDataTable. The
            // read-back shows Status Pending, AvailableAttempt 10 - 1 = 9, and the given reason
            // stored.
            SqlHelper.UpdateAttemptEntry(ref update, update.Rows[0], "no folder");
            Assert.True(SqlHelper.UpdateDataTable(update));

            // Moving bob's row takes it out of faxmanifest, which leaves a single manifest row,
            // and stores it in processedfaxes as Completed.
            Assert.True(SqlHelper.MoveProcessedFaxes(update.Rows[1]));

            DataTable manifest = DatabaseHelpers.ExecuteQuery("SELECT FaxId, Username, Status, AvailableAttempt, Reason FROM faxmanifest");
            Assert.Single(manifest.Rows);
            Assert.Equal(new object[] { 1L, "alice", "Pending", 9L, "no folder" }, manifest.Rows[0].ItemArray);
            DataTable processed = DatabaseHelpers.FetchRecordsFromTable("SELECT FaxId, Username, Status, ProcessedOn FROM processedfaxes");
            Assert.Equal(new object[] { 2L, "bob", "Completed" }, new[] { processed.Rows[0][0], processed.Rows[0][1], processed.Rows[0][2] });
            // ProcessedOn comes back as text, so it is parsed and must fall within the last minute
            // of local time.
            Assert.InRange(DateTime.Parse((string)processed.Rows[0]["ProcessedOn"]), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void AFaxFileIsKeptWhenItsRowsCannotBeQueried()
        {
            CreateDatabase();
            // Before CreateTable, the query behind CanDeleteFax fails and the file is kept. Once
            // the empty table exists, the same name may be deleted.
            Assert.False(SqlHelper.CanDeleteFax("ct1234567.pdf"));

            Assert.True(SqlHelper.CreateTable());
            Assert.True(SqlHelper.CanDeleteFax("ct1234567.pdf"));
        }
    }
}

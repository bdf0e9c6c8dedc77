/*
 * Keeps rows of SQLite tables in one database file and hands them to callers as DataTables.
 * CreateDatabase or ConnectDatabase must succeed first, because they set the shared connection
 * string that Open needs; until then every data call is logged and returns false or null. Each
 * public operation builds SQL text with table and column names wrapped by Quote and values bound
 * as @p0, @p1 and so on. It then passes a lambda to Execute, which gives it one connection and one
 * transaction and commits only if the lambda finishes. FetchRecordsFromTable names its result
 * after the table in the FROM clause so that UpdateRecords can write edited rows back to that
 * table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;

namespace SQLRepository
{
    /// <summary>
    /// A SQLite file database: remembers its path and opens a connection per call. Calls are serialised
    /// by one lock, as several threads use it at once.
    /// </summary>
    public static class DatabaseHelpers
    {
        private static readonly ILog log = LogManager.GetLogger("DatabaseHelpers");
        private static readonly object dbLock = new object();
        /// <summary>
        /// Captures the first word after the first FROM, skipping one opening [ or double quote;
        /// for SELECT * FROM "Inbox" WHERE x = 1, group 1 is Inbox.
        /// </summary>
        private static readonly Regex fromTableRegex = new Regex(@"\bFROM\s+[\[""]?(\w+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Column that MoveRecords both selects and deletes by.
        /// </summary>
        private const string faxIdColumn = "FaxId";
        /// <summary>
        /// Shared by every call. It is null until a connect succeeds and is set back to null when a
        /// connect fails, so Open then throws.
        /// </summary>
        private static string connectionString;

        /// <summary>
        /// Creates the folder (with any missing parents) and the database file when they are
        /// absent, then connects. Errors from folder or file creation are logged here and give
        /// false, while connect errors are logged by ConnectDatabase.
        /// </summary>
        public static bool CreateDatabase(string databaseName, string folder)
        {
            try
            {
                folder = ToLocalPath(folder);
                Directory.CreateDirectory(folder);
                string fullPath = Path.Combine(folder, databaseName);
                // CreateFile writes a new empty file over any existing one, so it runs only when
                // no file exists and existing data is kept.
                if (!File.Exists(fullPath))
                {
                    SQLiteConnection.CreateFile(fullPath);
                }
                return ConnectDatabase(fullPath);
            }
            catch (Exception ex)
            {
                log.Error("Error while creating the database", ex);
                return false;
            }
        }

        public static bool ConnectDatabase(string fullPath)
        {
            // Held so that swapping the connection string cannot interleave with an Execute that
            // is using it.
            lock (dbLock)
            {
                try
                {
                    // FailIfMissing makes a missing file an error instead of a new empty database.
                    // BusyTimeout is in milliseconds, so a statement waits up to 30 s for a lock
                    // held by another connection before failing.
                    connectionString = new SQLiteConnectionStringBuilder { DataSource = ToLocalPath(fullPath), FailIfMissing = true, BusyTimeout = 30000 }.ToString();
                    // Opening and at once closing proves the file opens; only the string is kept,
                    // and each later call opens its own connection.
                    using (Open())
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error while connecting to the database: " + fullPath, ex);
                    // Cleared so that later calls fail in Open instead of using a path that did
                    // not open.
                    connectionString = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Each FaxFields becomes one column definition; for example FaxId, INTEGER, primary and
        /// auto gives "FaxId" INTEGER PRIMARY KEY AUTOINCREMENT. FieldType is inserted without
        /// quoting. SQLite accepts AUTOINCREMENT only on an INTEGER PRIMARY KEY, so any other use
        /// fails the statement and returns false.
        /// </summary>
        public static bool CreateTable(string table, List<FaxFields> fields)
        {
            string columns = string.Join(", ", fields.Select(f => Quote(f.FieldName) + " " + f.FieldType
                + (f.IsPrimary ? " PRIMARY KEY" : "") + (f.AutoIncrement ? " AUTOINCREMENT" : "")));
            // IF NOT EXISTS leaves an existing table as it is, even when its columns differ, and
            // the call still returns true.
            return Execute("creating table " + table, (conn, tx) => Run(conn, tx, "CREATE TABLE IF NOT EXISTS " + Quote(table) + " (" + columns + ")"));
        }

        public static DataTable GetDataTableForDBTable(string table, bool withRows)
        {
            // With withRows false, LIMIT 0 returns the columns with no rows, giving an empty
            // template of the table. The result is null on error.
            DataTable dt = ExecuteQuery("SELECT * FROM " + Quote(table) + (withRows ? "" : " LIMIT 0"));
            if (dt != null)
            {
                dt.TableName = table;
            }
            return dt;
        }

        /// <summary>
        /// Inserts every row; a key left DBNull is numbered by the database.
        /// </summary>
        public static bool InsertRecords(string table, DataTable dataTable)
        {
            return Execute("inserting records into " + table, (conn, tx) =>
            {
                DataColumn[] cols = dataTable.Columns.Cast<DataColumn>().ToArray();
                // One statement serves every row, with column i bound to @pi. All rows run in one
                // transaction, so one failing row rolls back the whole batch.
                string sql = "INSERT INTO " + Quote(table) + " (" + string.Join(", ", cols.Select(c => Quote(c.ColumnName)))
                    + ") VALUES (" + string.Join(", ", cols.Select((c, i) => "@p" + i)) + ")";
                foreach (DataRow row in dataTable.Rows)
                {
                    Run(conn, tx, sql, cols.Select(c => row[c]).ToArray());
                }
            });
        }

        /// <summary>
        /// Updates each row that holds a condition such as "FaxId=12" in conditionColumn, in the table
        /// named by dataTable.TableName.
        /// </summary>
        public static bool UpdateRecords(DataTable dataTable, string conditionColumn)
        {
            return Execute("updating records of " + dataTable.TableName, (conn, tx) =>
            {
                // The condition column is left out of SET, so its text is never written to the
                // table.
                DataColumn[] cols = dataTable.Columns.Cast<DataColumn>().Where(c => c.ColumnName != conditionColumn).ToArray();
                foreach (DataRow row in dataTable.Rows)
                {
                    // A DBNull condition converts to "", which has no '=' and is skipped.
                    string condition = Convert.ToString(row[conditionColumn]);
                    int eq = condition.IndexOf('=');
                    // A row is skipped without error when there is no '=' (-1) or when '=' comes
                    // first (0), since then there is no column name.
                    if (eq <= 0)
                    {
                        continue;
                    }
                    // Built for each row because the WHERE column can differ between rows. For
                    // "FaxId=12" with two other columns, this gives SET "A" = @p0, "B" = @p1 WHERE
                    // "FaxId" = @p2, with "12" bound to @p2 as text.
                    string sql = "UPDATE " + Quote(dataTable.TableName) + " SET " + string.Join(", ", cols.Select((c, i) => Quote(c.ColumnName) + " = @p" + i))
                        + " WHERE " + Quote(condition.Substring(0, eq).Trim()) + " = @p" + cols.Length;
                    Run(conn, tx, sql, cols.Select(c => row[c]).Concat(new object[] { condition.Substring(eq + 1).Trim() }).ToArray());
                }
            });
        }

        /// <summary>
        /// Runs a query; the result is named after the table it reads (UpdateRecords writes back there).
        /// Gives an empty table on error.
        /// </summary>
        public static DataTable FetchRecordsFromTable(string sql)
        {
            DataTable dt = ExecuteQuery(sql) ?? new DataTable();
            // With no match, TableName stays as ExecuteQuery left it, which is empty.
            Match match = fromTableRegex.Match(sql);
            if (match.Success)
            {
                dt.TableName = match.Groups[1].Value;
            }
            return dt;
        }

        /// <summary>
        /// Runs a query, its values bound to @p0, @p1...; null on error.
        /// </summary>
        public static DataTable ExecuteQuery(string sql, params object[] args)
        {
            // Created outside the lambda so the rows survive it. A table half filled before an
            // error is dropped, and null is returned instead.
            DataTable dt = new DataTable();
            bool done = Execute("running query: " + sql, (conn, tx) =>
            {
                using (SQLiteCommand cmd = Command(conn, tx, sql, args))
                using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd))
                {
                    adapter.Fill(dt);
                }
            });
            return done ? dt : null;
        }

        /// <summary>
        /// Copies the row with the given FaxId from one table to another with the given column values
        /// replaced, and removes it from the first table when removeFromSource is set, in one transaction.
        /// </summary>
        public static bool MoveRecords(string fromTable, string toTable, string faxId, bool removeFromSource, Dictionary<string, object> values)
        {
            return Execute("moving fax " + faxId + " from " + fromTable + " to " + toTable, (conn, tx) =>
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                // faxId is bound as given, and only the first matching row is read.
                using (SQLiteCommand cmd = Command(conn, tx, "SELECT * FROM " + Quote(fromTable) + " WHERE " + Quote(faxIdColumn) + " = @p0", faxId))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        // Thrown so that Execute rolls back, logs and returns false.
                        throw new InvalidOperationException("No record with " + faxIdColumn + " " + faxId + " in " + fromTable);
                    }
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.GetValue(i);
                    }
                }
                // Entries in values replace copied columns or add new ones; for example {Status:
                // Sent} overwrites Status. The FaxId column is copied too unless values replaces
                // it.
                foreach (KeyValuePair<string, object> value in values)
                {
                    row[value.Key] = value.Value;
                }
                // The column list and the parameters both come from the one dictionary, whose Keys
                // and Values enumerate in the same order, so column i matches @pi.
                Run(conn, tx, "INSERT INTO " + Quote(toTable) + " (" + string.Join(", ", row.Keys.Select(Quote))
                    + ") VALUES (" + string.Join(", ", row.Keys.Select((k, i) => "@p" + i)) + ")", row.Values.ToArray());
                // The delete runs after the insert and in the same transaction, so a failed insert
                // leaves the source row in place.
                if (removeFromSource)
                {
                    Run(conn, tx, "DELETE FROM " + Quote(fromTable) + " WHERE " + Quote(faxIdColumn) + " = @p0", faxId);
                }
            });
        }

        /// <summary>
        /// Runs work on one connection in one transaction; false (and logged) on error.
        /// </summary>
        private static bool Execute(string what, Action<SQLiteConnection, SQLiteTransaction> work)
        {
            // The lock is held for the whole unit of work, so concurrent callers wait instead of
            // interleaving statements.
            lock (dbLock)
            {
                try
                {
                    using (SQLiteConnection conn = Open())
                    using (SQLiteTransaction tx = conn.BeginTransaction())
                    {
                        // If work throws, Commit is skipped and disposing the transaction rolls
                        // back everything it did.
                        work(conn, tx);
                        tx.Commit();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error while " + what, ex);
                    return false;
                }
            }
        }

        private static SQLiteConnection Open()
        {
            // Thrown before any connect has succeeded. Every caller is inside a try that logs it.
            if (connectionString == null)
            {
                throw new InvalidOperationException("No database has been created or connected");
            }
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            conn.Open();
            return conn;
        }

        private static SQLiteCommand Command(SQLiteConnection conn, SQLiteTransaction tx, string sql, params object[] args)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, conn, tx);
            for (int i = 0; i < args.Length; i++)
            {
                // A null value is bound as DBNull, which becomes SQL NULL. The caller must use
                // exactly @p0 to @p(n-1) in sql.
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        private static void Run(SQLiteConnection conn, SQLiteTransaction tx, string sql, params object[] args)
        {
            using (SQLiteCommand cmd = Command(conn, tx, sql, args))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static string Quote(string identifier)
        {
            // Wraps the name in double quotes and doubles any quote inside it; for example a"b
            // becomes "a""b".
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        private static string ToLocalPath(string path)
        {
            // A path written with '\' (as on Windows) is taken with this system's separator.
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}

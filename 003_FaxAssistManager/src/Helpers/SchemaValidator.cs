using System;
using System.Data.SqlClient;
using System.Linq;
using log4net;

namespace FaxAssistManager.Helpers
{
    /// <summary>
    /// Checks that the database holds the tables SqlHelper works on; throws when one is missing.
    /// </summary>
    public class SchemaValidator
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SchemaValidator));

        private static readonly string[] tables = { "Mailbox", "MailboxFlag", "Settings" };

        public SchemaValidator(object sender, SqlConnection sqlConnection)
        {
            log.InfoFormat("Validating the database schema for {0}", sender);
            SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", sqlConnection);
            string[] missing = tables.Where(table =>
            {
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("TableName", table));
                return Convert.ToInt32(cmd.ExecuteScalar()) == 0;
            }).ToArray();

            if (missing.Length > 0)
            {
                throw new InvalidOperationException("The database lacks the tables " + string.Join(", ", missing));
            }
        }
    }

    /// <summary>
    /// The account a fax mailbox belongs to.
    /// </summary>
    public class MailFaxDetails
    {
        public string AccountName { get; set; }
    }
}

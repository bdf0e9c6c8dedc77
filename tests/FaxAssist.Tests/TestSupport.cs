using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SQLRepository;

namespace FaxAssist.Tests
{
    /// <summary>
    /// What the test classes share: MailboxList.xml rows as the Manager writes them, read by MailboxFactory or by
    /// the service's start, users and tokens of the sign-in stand-in, and a user's rows in the repository.
    /// </summary>
    internal static class TestSupport
    {
        internal static readonly string MailboxListFile = Util.GetExecutionDirectory() + "MailboxList.xml";

        /// <summary>
        /// An enabled MailboxList.xml row; the values given replace or add columns.
        /// </summary>
        internal static XElement MailboxRow(string type, string user, string password, string server, params (string Name, object Value)[] values)
        {
            XElement row = new XElement("Mailbox", new XElement("MailboxType", type), new XElement("AccountName", user), new XElement("Username", user),
                new XElement("Password", password), new XElement("Server", server), new XElement("Enabled", "true"));
            foreach (var value in values)
            {
                row.SetElementValue(value.Name, value.Value);
            }
            return row;
        }

        /// <summary>
        /// The mailboxes MailboxFactory makes of these rows, read as the service's start reads the file.
        /// </summary>
        internal static Task<List<Mailbox>> Mailboxes(params XElement[] rows)
        {
            DataSet dataSet = new DataSet();
            dataSet.ReadXml(new XElement("NewDataSet", rows).CreateReader());
            dataSet.Tables[0].Columns.Add("IsSynced");
            return MailboxFactory.GetMailboxList(dataSet.Tables[0]);
        }

        /// <summary>
        /// The service started on a MailboxList.xml of these rows, its timer stopped and its first delivery pass
        /// over, so that each test runs the passes itself.
        /// </summary>
        internal static FaxAssistService StartService(params XElement[] rows)
        {
            new XElement("NewDataSet", rows).Save(MailboxListFile);
            FaxAssistService service = new FaxAssistService();
            service.Start();
            service.timer.Stop();
            ((Thread)typeof(FaxAssistService).GetField("processThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service)).Join();
            return service;
        }

        /// <summary>
        /// A user of the sign-in stand-in (its users file beside the tests).
        /// </summary>
        internal static void AddSignInUser(string user, string password)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth-users.txt"), Environment.NewLine + user + ":" + password + Environment.NewLine);
        }

        /// <summary>
        /// An access token as the sign-in stand-in signs it, expiring at the given time.
        /// </summary>
        internal static string Token(string user, DateTimeOffset expires)
        {
            Func<byte[], string> base64Url = data => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string content = base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "."
                + base64Url(Encoding.UTF8.GetBytes("{\"sub\":\"" + user + "\",\"exp\":" + expires.ToUnixTimeSeconds() + "}"));
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["AuthSigningKey"])))
            {
                return content + "." + base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(content)));
            }
        }

        /// <summary>
        /// The user's rows in a table of the repository, by FaxId.
        /// </summary>
        internal static DataRow[] Rows(string table, string user)
        {
            return DatabaseHelpers.ExecuteQuery("SELECT * FROM " + table + " WHERE Username = @p0 ORDER BY FaxId", user).Rows.Cast<DataRow>().ToArray();
        }

        /// <summary>
        /// Drops the user's rows left in faxmanifest, so that later delivery passes leave them alone.
        /// </summary>
        internal static void Forget(string user)
        {
            DatabaseHelpers.ExecuteQuery("DELETE FROM faxmanifest WHERE Username = @p0", user);
        }
    }
}

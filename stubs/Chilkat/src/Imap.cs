// Stand-in for Chilkat.Imap, the IMAP client of the commercial Chilkat library: only the members this project
// calls, handing the work on to MailKit. UnlockComponent takes no unlock code and answers false.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    public class Imap : IDisposable
    {
        private ImapClient client;
        private IMailFolder selected;
        private MemoryStream sessionLog;

        public int Port { get; set; } = 143;

        public bool Ssl { get; set; }

        /// <summary>The Windows domain sent with NTLM.</summary>
        public string Domain { get; set; } = "";

        /// <summary>"" or DEFAULT (the best the server offers), LOGIN (the IMAP LOGIN command), PLAIN, NTLM, CRAM-MD5, XOAUTH2.</summary>
        public string AuthMethod { get; set; } = "";

        /// <summary>Seconds; 0 leaves MailKit's own timeout.</summary>
        public int ConnectTimeout { get; set; }

        public bool KeepSessionLog { get; set; }

        public string SessionLog => sessionLog == null ? "" : Encoding.UTF8.GetString(sessionLog.ToArray());

        /// <summary>The hierarchy separator of the mailbox names, as a character code (known after ListMailboxes).</summary>
        public int SeparatorChar { get; private set; } = '/';

        /// <summary>The error of the last call, empty when it succeeded.</summary>
        public string LastErrorText { get; private set; } = "";

        /// <summary>
        /// Chilkat's own UnlockComponent accepts any string, starts a trial and returns true. This
        /// stub always returns false.
        /// </summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastErrorText = "UnlockComponent: this stand-in accepts no unlock code.";
            return false;
        }

        public bool Connect(string hostname)
        {
            return Run(() =>
            {
                client?.Dispose();
                selected = null;
                sessionLog = KeepSessionLog ? new MemoryStream() : null;
                client = sessionLog == null ? new ImapClient() : new ImapClient(new ProtocolLogger(sessionLog, true));
                using (CancellationTokenSource timeout = new CancellationTokenSource())
                {
                    if (ConnectTimeout > 0)
                        timeout.CancelAfter(TimeSpan.FromSeconds(ConnectTimeout));
                    try
                    {
                        client.Connect(hostname, Port, Ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None, timeout.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        throw new TimeoutException("No connection to " + hostname + ":" + Port + " within " + ConnectTimeout + " seconds.");
                    }
                }
                return true;
            });
        }

        /// <summary>Logs in with AuthMethod; for XOAUTH2 the password is the access token.</summary>
        public bool Login(string login, string password)
        {
            return Run(() =>
            {
                NetworkCredential credential = new NetworkCredential(login, password, Domain ?? "");
                string method = (AuthMethod ?? "").Trim().ToUpperInvariant();
                if (method == "DEFAULT")
                    method = "";
                if (method == "LOGIN")
                    Client.AuthenticationMechanisms.Clear();   // with no SASL mechanism left MailKit sends the LOGIN command
                else if (method != "" && !Client.AuthenticationMechanisms.Contains(method))
                    throw new NotSupportedException(method + " not implemented by this IMAP server");

                if (method == "" || method == "LOGIN")
                    Client.Authenticate(credential);
                else
                    Client.Authenticate(method == "XOAUTH2" ? new SaslMechanismOAuth2(login, password) : SaslMechanism.Create(method, credential));
                return true;
            });
        }

        public bool SelectMailbox(string mailbox)
        {
            return Open(mailbox, FolderAccess.ReadWrite);
        }

        public bool ExamineMailbox(string mailbox)
        {
            return Open(mailbox, FolderAccess.ReadOnly);
        }

        public bool CreateMailbox(string mailbox)
        {
            return Run(() =>
            {
                Client.GetFolder(Client.PersonalNamespaces[0]).Create(mailbox, true);
                return true;
            });
        }

        /// <summary>The mailboxes whose full names match reference + pattern (* any text, % any text within a level); empty on failure.</summary>
        public Mailboxes ListMailboxes(string reference, string wildcardedMailbox)
        {
            Mailboxes mailboxes = new Mailboxes();
            Run(() =>
            {
                FolderNamespace personal = Client.PersonalNamespaces[0];
                SeparatorChar = personal.DirectorySeparator;
                string level = "[^" + Regex.Escape(personal.DirectorySeparator.ToString()) + "]*";
                Regex pattern = new Regex("^" + Regex.Escape((reference ?? "") + wildcardedMailbox).Replace(@"\*", ".*").Replace("%", level) + "$", RegexOptions.IgnoreCase);
                foreach (IMailFolder folder in Client.GetFolders(personal, false))
                {
                    if (pattern.IsMatch(folder.FullName))
                        mailboxes.Names.Add(folder.FullName);
                }
                return true;
            });
            return mailboxes;
        }

        /// <summary>The UIDs of the selected mailbox's messages; the callers search for ALL by UID, the only search
        /// this stand-in makes. Null on failure.</summary>
        public MessageSet Search(string criteria, bool bUid)
        {
            MessageSet set = null;
            Run(() =>
            {
                if (!bUid || !string.Equals((criteria ?? "").Trim(), "ALL", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("Only a search for ALL by UID is implemented: " + criteria);
                MessageSet found = new MessageSet();
                Selected.Search(SearchQuery.All).ToList().ForEach(uid => found.InsertId((int)uid.Id));
                set = found;
                return true;
            });
            return set;
        }

        /// <summary>Whole messages, each with its UID in the header field ckx-imap-uid. Null on failure.</summary>
        public EmailBundle FetchBundle(MessageSet messageSet)
        {
            return Fetch(messageSet, false);
        }

        /// <summary>Headers only, each with its UID in the header field ckx-imap-uid. Null on failure.</summary>
        public EmailBundle FetchHeaders(MessageSet messageSet)
        {
            return Fetch(messageSet, true);
        }

        public bool Copy(uint msgId, bool bUid, string copyToMailbox)
        {
            return Run(() =>
            {
                IMailFolder destination = GetFolder(copyToMailbox);
                if (bUid)
                    Selected.CopyTo(new UniqueId(msgId), destination);
                else
                    Selected.CopyTo((int)msgId - 1, destination);
                return true;
            });
        }

        /// <summary>Sets (value 1) or clears (value 0) a system flag such as "Deleted" or "Seen".</summary>
        public bool SetFlag(uint msgId, bool bUid, string flagName, int value)
        {
            return Run(() =>
            {
                MessageFlags flag;
                if (!Enum.TryParse((flagName ?? "").TrimStart('\\'), true, out flag) || flag == MessageFlags.None || flag == MessageFlags.UserDefined)
                    throw new ArgumentException("Unsupported flag: " + flagName);
                StoreFlagsRequest request = new StoreFlagsRequest(value != 0 ? StoreAction.Add : StoreAction.Remove, flag) { Silent = true };
                if (bUid)
                    Selected.Store(new UniqueId(msgId), request);
                else
                    Selected.Store((int)msgId - 1, request);
                return true;
            });
        }

        /// <summary>Closes the selected mailbox, removing the messages flagged Deleted.</summary>
        public bool ExpungeAndClose()
        {
            return Run(() =>
            {
                Selected.Close(true);
                selected = null;
                return true;
            });
        }

        public bool Disconnect()
        {
            return Run(() =>
            {
                if (client != null && client.IsConnected)
                    client.Disconnect(true);
                selected = null;
                return true;
            });
        }

        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }

        private ImapClient Client
        {
            get
            {
                if (client == null || !client.IsConnected)
                    throw new InvalidOperationException("Not connected to an IMAP server.");
                return client;
            }
        }

        private IMailFolder Selected
        {
            get
            {
                if (selected == null || !selected.IsOpen)
                    throw new InvalidOperationException("No mailbox is selected.");
                return selected;
            }
        }

        private IMailFolder GetFolder(string mailbox)
        {
            return string.Equals(mailbox, "INBOX", StringComparison.OrdinalIgnoreCase) ? Client.Inbox : Client.GetFolder(mailbox);
        }

        private bool Open(string mailbox, FolderAccess access)
        {
            return Run(() =>
            {
                selected = null;
                IMailFolder folder = GetFolder(mailbox);
                folder.Open(access);
                selected = folder;
                return true;
            });
        }

        private EmailBundle Fetch(MessageSet messageSet, bool headersOnly)
        {
            EmailBundle bundle = null;
            Run(() =>
            {
                EmailBundle fetched = new EmailBundle();
                MessageSummaryItems items = MessageSummaryItems.UniqueId | MessageSummaryItems.Size | (headersOnly ? MessageSummaryItems.Headers : MessageSummaryItems.None);
                var summaries = messageSet.Count == 0 ? new IMessageSummary[0]
                    : Selected.Fetch(messageSet.Ids.Select(id => new UniqueId((uint)id)).ToList(), items);
                foreach (IMessageSummary summary in summaries)
                {
                    MimeMessage message;
                    if (headersOnly)
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            summary.Headers.WriteTo(stream);
                            stream.Write(new byte[] { 13, 10 }, 0, 2);
                            stream.Position = 0;
                            message = MimeMessage.Load(stream);
                        }
                    }
                    else
                    {
                        message = Selected.GetMessage(summary.UniqueId);
                    }
                    message.Headers.Add("ckx-imap-uid", summary.UniqueId.Id.ToString(CultureInfo.InvariantCulture));
                    fetched.AddEmail(new Email(message, (int)(summary.Size ?? 0)));
                }
                bundle = fetched;
                return true;
            });
            return bundle;
        }

        private bool Run(Func<bool> action)
        {
            LastErrorText = "";
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                LastErrorText = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }
    }
}

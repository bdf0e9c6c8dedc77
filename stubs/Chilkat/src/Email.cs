// Stand-ins for Chilkat.Email, Chilkat.EmailBundle, Chilkat.MessageSet and Chilkat.Mailboxes of the commercial
// Chilkat library: only the members this project calls. An Email wraps a MimeKit message fetched by Imap.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Chilkat
{
    public class Email
    {
        private readonly MimeMessage message;
        private readonly List<MimePart> attachments;

        internal Email(MimeMessage message, int size)
        {
            this.message = message;
            Size = size;
            attachments = message.BodyParts.OfType<MimePart>().Where(part => part.IsAttachment || !string.IsNullOrEmpty(part.FileName)).ToList();
        }

        public string FromAddress => message.From.Mailboxes.Select(mailbox => mailbox.Address).FirstOrDefault() ?? "";

        public string Subject => message.Subject ?? "";

        /// <summary>The Date header in local time.</summary>
        public DateTime EmailDate => message.Date.LocalDateTime;

        /// <summary>The size of the message on the server, in bytes.</summary>
        public int Size { get; }

        public int NumAttachments => attachments.Count;

        public string GetAttachmentFilename(int index)
        {
            return attachments[index].FileName ?? "";
        }

        public byte[] GetAttachmentData(int index)
        {
            using (MemoryStream data = new MemoryStream())
            {
                attachments[index].Content?.DecodeTo(data);
                return data.ToArray();
            }
        }

        /// <summary>The value of a header field, empty when the message has none.</summary>
        public string GetHeaderField(string fieldName)
        {
            return message.Headers[fieldName] ?? "";
        }
    }

    public class EmailBundle
    {
        private readonly List<Email> emails = new List<Email>();

        public int MessageCount => emails.Count;

        public Email GetEmail(int index)
        {
            return index >= 0 && index < emails.Count ? emails[index] : null;
        }

        public void AddEmail(Email email)
        {
            emails.Add(email);
        }
    }

    /// <summary>Message UIDs.</summary>
    public class MessageSet
    {
        internal readonly List<int> Ids = new List<int>();

        public int Count => Ids.Count;

        public int GetId(int index)
        {
            return Ids[index];
        }

        public void InsertId(int id)
        {
            if (!Ids.Contains(id))
                Ids.Add(id);
        }
    }

    public class Mailboxes
    {
        internal readonly List<string> Names = new List<string>();

        public int Count => Names.Count;

        public string GetName(int index)
        {
            return index >= 0 && index < Names.Count ? Names[index] : null;
        }
    }
}

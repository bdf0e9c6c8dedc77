namespace FaxAssist
{
    /// <summary>
    /// Kind of account: MailboxList.xml stores "Imap", "InboundWS" or the IMAP OAuth display name.
    /// </summary>
    internal enum MailboxType
    {
        Unknown,
        Imap,
        ImapOAuth,
        InboundWebService
    }
}

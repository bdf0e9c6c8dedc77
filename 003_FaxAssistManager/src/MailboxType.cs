namespace FaxAssistManager
{
    /// <summary>
    /// The kinds of mailbox an account can be.
    /// </summary>
    public enum MailboxType
    {
        Unknown,
        Imap,
        ImapOAuth,
        InboundWebService
    }
}

namespace FaxAssist
{
    /// <summary>
    /// File type of a fax document, taken from the content type of its payload.
    /// </summary>
    internal enum DocumentType
    {
        Unknown,
        Pdf,
        Tiff
    }
}

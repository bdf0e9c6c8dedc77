namespace SQLRepository
{
    /// <summary>
    /// One column of a table made by DatabaseHelpers.CreateTable.
    /// </summary>
    public class FaxFields
    {
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public bool IsPrimary { get; set; }
        public bool AutoIncrement { get; set; }
    }
}

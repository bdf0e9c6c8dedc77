/*
 * Pairs a metadata type name with a selection flag; the one-argument constructor marks the entry
 * selected, while the two-argument one takes the flag explicitly.
 */
namespace FaxAssistManager.Models
{
    public class MetaData
    {
        public MetaData(string metadataType)
        {
            IsSelected = true;
            MetaDataType = metadataType;
        }

        public MetaData(bool isSelected, string metadataType)
        {
            IsSelected = isSelected;
            MetaDataType = metadataType;
        }

        public bool IsSelected { get; set; }
        public string MetaDataType { get; set; }
    }
}

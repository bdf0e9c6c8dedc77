/*
 * Pairs a text shown to the user with a separate format text, both set by the constructor and
 * replaceable afterwards; unlike the bindable models, assigning these properties raises no change
 * notification.
 */
namespace FaxAssistManager.Models
{
    public class Format
    {
        private string formatDisplayText;
        private string formatText;

        /// <summary>
        /// Both arguments are stored exactly as given, and null is accepted.
        /// </summary>
        public Format(string _formatDisplayText, string _formatText)
        {
            this.formatDisplayText = _formatDisplayText;
            this.formatText = _formatText;
        }

        public string FormatDisplayText
        {
            get
            {
                return this.formatDisplayText;
            }
            set
            {
                this.formatDisplayText = value;
            }
        }

        public string FormatText
        {
            get
            {
                return this.formatText;
            }
            set
            {
                this.formatText = value;
            }
        }
    }
}

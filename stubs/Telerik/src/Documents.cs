// Stand-in for Telerik's rich text document model and its HTML import: a WPF FlowDocument built from the HTML's
// text, one paragraph per HTML block.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Documents;

namespace Telerik.Windows.Documents.Model
{
    public class RadDocument : FlowDocument
    {
    }
}

namespace Telerik.Windows.Documents.FormatProviders.Html
{
    using Telerik.Windows.Documents.Model;

    public class HtmlFormatProvider
    {
        private static readonly Regex hidden = new Regex(@"<(head|script|style)\b.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex blockBreak = new Regex(@"<br\s*/?>|</?(?:p|div|h[1-6]|li|tr|table|ul|ol)\b[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex tag = new Regex("<[^>]*>");
        private static readonly Regex space = new Regex(@"\s+");

        /// <summary>Reads an HTML page (in the system's default encoding) into a document.</summary>
        public RadDocument Import(byte[] input)
        {
            RadDocument document = new RadDocument();
            string html = hidden.Replace(Encoding.Default.GetString(input), string.Empty);
            foreach (string block in blockBreak.Split(html))
            {
                string text = WebUtility.HtmlDecode(space.Replace(tag.Replace(block, string.Empty), " ")).Trim();
                if (text.Length > 0)
                {
                    document.Blocks.Add(new Paragraph(new Run(text)));
                }
            }

            return document;
        }
    }
}

using PdfSharp.Fonts;
using System;
using System.IO;

namespace FaxAssist
{
    /// <summary>
    /// Serves "Arial", the font of the PDF header and footer, where PDFsharp finds no Windows fonts:
    /// Liberation Sans (Debian fonts-liberation), metric-compatible with Arial.
    /// </summary>
    internal class PdfFontResolver : IFontResolver
    {
        private const string fontFile = "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf";

        /// <summary>
        /// Sets the resolver once, off Windows and when the font is installed.
        /// </summary>
        internal static void Register()
        {
            if (GlobalFontSettings.FontResolver == null && Environment.OSVersion.Platform == PlatformID.Unix && File.Exists(fontFile))
            {
                GlobalFontSettings.FontResolver = new PdfFontResolver();
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            return string.Equals(familyName, "Arial", StringComparison.OrdinalIgnoreCase) ? new FontResolverInfo("LiberationSans", bold, italic) : null;
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(fontFile);
        }
    }
}

/*
 * Loads a multi-page TIFF from disk and writes a copy in which each page gets a centred line of
 * text over its top and/or bottom edge. The constructor opens the image and counts its pages, so
 * TotalPages is set before AddHeaderFooter runs. AddHeaderFooter walks the frames in order, draws
 * the text, and appends each frame to one multi-frame TIFF file with CCITT Group 4 compression.
 * The loaded image stays open until Dispose releases it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace FaxAssist
{
    class Tif : IDisposable
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Tif));
        /// <summary>
        /// Guards Dispose(bool) so that a second call does nothing.
        /// </summary>
        bool disposed = false;

        string fileName;

        /// <summary>
        /// Kept open for the object's lifetime because frames are selected from it on demand, and
        /// released in Dispose.
        /// </summary>
        Image tiffImage;

        public Tif(string fileName)
        {
            this.fileName = fileName;
            // Loading happens in the constructor, so an empty or missing path throws here and no
            // instance is returned.
            LoadImage();

        }

        /// <summary>
        /// Number of page frames in the loaded image, set once in LoadImage.
        /// </summary>
        public int TotalPages { get; private set; }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void LoadImage()
        {
            try
            {
                log.DebugFormat("Loading tif image from file : {0}", fileName);

                if (string.IsNullOrEmpty(fileName))
                {
                    throw new InvalidOperationException("Filename cannot be empty or null");
                }
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException("Could not locate file: " + fileName);
                }
                // Image.FromFile keeps the file locked until the image is disposed.
                tiffImage = Image.FromFile(fileName);
                // Counting along the page dimension gives, for example, 3 for a three-page fax and
                // 1 for a single-frame file.
                TotalPages = tiffImage.GetFrameCount(FrameDimension.Page);
            }
            finally
            {
                // Runs whether loading succeeded or threw, and any exception still reaches the
                // caller.
                log.Debug("Exiting  LoadImage");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // When disposing is false, managed objects such as the image are left alone.
                if (disposing)
                {
                    if (tiffImage != null)
                    {
                        tiffImage.Dispose();
                    }
                }
                disposed = true;
            }
        }

        public static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            // Returns null when no installed encoder has this MIME type, and throws if more than
            // one matches.
            return ImageCodecInfo.GetImageEncoders().SingleOrDefault(ici => ici.MimeType == mimeType);
        }

        public void AddHeaderFooter(string headerTemplate, string footerTemplate, string destinationFile, FaxDocument faxDocument)
        {

            // Each band is 25 pixels tall and is painted over the page's own edge, so the page
            // size does not change.
            int headerHeight = 25;
            int footerHeight = 25;
            var hasHeaderTemplate = !string.IsNullOrEmpty(headerTemplate);
            var hasFooterTemplate = !string.IsNullOrEmpty(footerTemplate);

            var myFont = new System.Drawing.Font("Arial", 8f);

            var stringFormat = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };


            ImageCodecInfo ici = GetEncoderInfo("image/tiff");
            // Frame 0 must be active before the copy so that bitmapImage holds page one. The whole
            // multi-frame file is then saved and extended through that bitmap.
            tiffImage.SelectActiveFrame(FrameDimension.Page, 0);
            using (var bitmapImage = new Bitmap(tiffImage, tiffImage.Width, tiffImage.Height))
            {
                bitmapImage.SetResolution(tiffImage.HorizontalResolution, tiffImage.VerticalResolution);

                for (int index = 0; index < TotalPages; index++)
                {
                    var page = index + 1;
                    // When the document is split, each frame is numbered with the document's
                    // CurrentPage. Otherwise the number is the 1-based position, so index 2 prints
                    // 3.
                    var pgNumber = faxDocument.SplitDocument ? Convert.ToInt32(faxDocument.CurrentPage) : page;
                    if (index > 0)
                    {
                        // Frame 0 was already selected before the loop.
                        tiffImage.SelectActiveFrame(FrameDimension.Page, index);
                    }

                    // Copy of the currently active frame. Pages after the first are drawn onto it.
                    using (var graphicsImage = new Bitmap(tiffImage, tiffImage.Width, tiffImage.Height))
                    {
                        graphicsImage.SetResolution(tiffImage.HorizontalResolution, tiffImage.VerticalResolution);



                        Graphics graphic = null;
                        // Page one is drawn onto bitmapImage because that bitmap is the one saved
                        // first.
                        if (page == 1)
                        {
                            graphic = Graphics.FromImage(bitmapImage);
                        }
                        else
                        {
                            graphic = Graphics.FromImage(graphicsImage);
                        }


                        if (hasHeaderTemplate)
                        {
                            // Spans the full width starting at y=0. On a page 1728 pixels wide,
                            // the band covers x 0..1728 and y 0..25.
                            var headerRectangle = new RectangleF(0, 0, tiffImage.Width, headerHeight);
                            var header = Util.AddPageInformation(headerTemplate, pgNumber);
                            log.InfoFormat("Adding to page {0} header {1}", pgNumber, header);
                            // The white fill hides any page content under the text so that it
                            // stays readable.
                            graphic.FillRectangle(Brushes.White, headerRectangle);
                            graphic.DrawString(header, myFont, Brushes.Black, headerRectangle, stringFormat);

                        }

                        if (hasFooterTemplate)
                        {
                            // The band's top is Height minus 25, for example 2175 on a page 2200
                            // pixels tall.
                            var footerRectangle = new RectangleF(0, tiffImage.Height - footerHeight, tiffImage.Width, footerHeight);
                            var footer = Util.AddPageInformation(footerTemplate, pgNumber);
                            log.InfoFormat("Adding to page {0} footer {1}", pgNumber, footer);
                            graphic.FillRectangle(Brushes.White, footerRectangle);
                            graphic.DrawString(footer, myFont, Brushes.Black, footerRectangle, stringFormat);
                        }
                        graphic.Dispose();


                        // The first save, with MultiFrame, creates the destination file. Later
                        // frames are appended with FrameDimensionPage, and the file is only
                        // completed by the Flush save below.
                        if (page == 1)
                        {
                            EncoderParameters ep = new EncoderParameters(2);
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
                            ep.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
                            bitmapImage.Save(destinationFile, ici, ep);
                        }
                        else
                        {
                            EncoderParameters ep = new EncoderParameters(2);
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                            ep.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
                            bitmapImage.SaveAdd(graphicsImage, ep);
                        }

                        // Checked after the frame is appended, so a one-page document is flushed
                        // right after its first save.
                        if (page == TotalPages)
                        {
                            EncoderParameters ep = new EncoderParameters(2);
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.Flush);
                            ep.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
                            bitmapImage.SaveAdd(ep);
                        }
                    }
                }
                log.InfoFormat("Saving results to temporary destination file {0}", destinationFile);
            }
            myFont.Dispose();
            stringFormat.Dispose();



        }

    }
}

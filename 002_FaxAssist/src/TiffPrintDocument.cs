/*
 * Prints a multi-page TIFF through the System.Drawing printing pipeline, one frame per sheet,
 * scaled to fit the printable area. The image is loaded lazily on the first OnPrintPage call, from
 * either a file path or a byte array; bytes are first written to a temporary file so
 * Image.FromFile can read them. currentPage moves forward once per page, and HasMorePages tells
 * the print controller whether to call again. OnEndPrint resets the counter so the same instance
 * can print again, and Dispose releases the image and deletes the temporary file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using log4net;

namespace FaxAssist
{
    class TiffPrintDocument : PrintDocument
    {
        private static readonly ILog log = LogManager.GetLogger("TiffPrintDocument");
        /// <summary>
        /// Path source for LoadImage, used only when fileData is null.
        /// </summary>
        private string fileToPrint;
        /// <summary>
        /// Frame count of the loaded TIFF; stays 0 until LoadImage has run.
        /// </summary>
        private int pages;
        /// <summary>
        /// One-based index of the next page to print; frames are selected with currentPage - 1.
        /// </summary>
        private int currentPage = 1;
        private Image tiffImage = null;
        private FrameDimension frameDimension = null;
        private FaxDocument faxDocument = null;
        private string headerFormat;
        private string footerFormat;
        /// <summary>
        /// Raw TIFF bytes; when set, they take precedence over fileToPrint.
        /// </summary>
        private byte[] fileData;
        /// <summary>
        /// Set only when fileData was spooled to disk, so Dispose knows there is a file to delete.
        /// </summary>
        private string tempFileName;
        /// <summary>
        /// Only the path constructor sets this, so plain file prints get no header or footer pass.
        /// </summary>
        private bool skipHeaderFooter = false;

        internal TiffPrintDocument()
            : base()
        {
    }
 
        /// <summary>
        /// Prints a file as it is; skipHeaderFooter is turned on here.
        /// </summary>
        internal TiffPrintDocument(string fileToPrint)
            : base()
        {
            this.fileToPrint = fileToPrint;
            this.skipHeaderFooter = true;
    }
    
        /// <summary>
        /// Header and footer code still runs with these bytes, but faxDocument stays null, so only
        /// the page-count log line is produced.
        /// </summary>
        internal TiffPrintDocument(byte[] fileData)
            : base()
        {
            this.fileData = fileData;
        }

        /// <summary>
        /// The only constructor that supplies faxDocument and the formats needed for a header and
        /// footer.
        /// </summary>
        internal TiffPrintDocument(FaxDocument faxDocument, Mailbox mailbox)
            : base()
        {
            this.fileData = faxDocument.DocumentFileData;
            this.faxDocument = faxDocument;
            this.headerFormat = mailbox.HeaderFormat;
            this.footerFormat = mailbox.FooterFormat;
        }

        /// <summary>
        /// Lets the parameterless constructor be given a path later; skipHeaderFooter stays false
        /// in that case.
        /// </summary>
        internal string FileToPrint
        {
            get { return fileToPrint; }
            set { fileToPrint = value; }
        }

        private void LoadImage()
        {
            try
            {
                log.Debug("Entering LoadImage");
                if (!string.IsNullOrEmpty(fileToPrint) && fileData == null)
                {
                    log.DebugFormat("Loading tiff image from file: {0}",fileToPrint);
                    tiffImage = Image.FromFile(fileToPrint);
                }
                else if(fileData != null)
                {
                    log.Debug("Loading tiff image from supplied fileData");
                    // GetRandomFileName returns a bare name with no directory, so the file is
                    // created relative to the current working directory.
                    tempFileName = Path.GetRandomFileName();
                    log.DebugFormat("Created temp file: {0}", tempFileName);
                    log.Debug("Writing fileData to temp file");
                    File.WriteAllBytes(tempFileName, fileData);
                    log.Debug("Loading image from temp file");
                    // Image.FromFile keeps the file open while the image is alive, which is why
                    // deletion waits until Dispose.
                    tiffImage = Image.FromFile(tempFileName);
                }
                else
                {
                    throw new Exception("No file or file data supplied");
                }
                // The first frame dimension of a TIFF holds its pages, so GetFrameCount gives the
                // page count.
                frameDimension = new FrameDimension(tiffImage.FrameDimensionsList[0]);
                pages = tiffImage.GetFrameCount(frameDimension);
                
            }
            catch (System.IO.IOException e)
            {
                log.Error("IO Exception when loading: " + fileToPrint);
                throw e;
            }
            catch (System.OutOfMemoryException e)
            {
                log.Error("Out of Memory Exception when loading: " + fileToPrint);
                throw e;
            }
            catch (Exception e)
            {
                log.Error("Exception when loading: " + fileToPrint); 
                throw e;
            }
            finally
            {
                log.Debug("Exiting  LoadImage");
            }
        }

        /// <summary>
        /// Reads 0 until the first page has been printed, because loading happens there.
        /// </summary>
        internal int Pages
        {
            get { return pages; }
        }

        internal int CurrentPage
        {
            get { return currentPage; }
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            
            // The base call raises the PrintPage event before the frame is drawn.
            base.OnPrintPage(e);

            Graphics g = null;
            float H = 0;
            float W = 0;
            double wFactor = 0;
            double hFactor = 0;
            double factor = 0;
            // A new font and StringFormat are made for each page and disposed in the finally
            // block.
            Font font = new Font("Arial", 8);
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            try
            {
                log.Debug("Entering OnPrintPage Event");
                // Calculate scaling to fit the page size
                g = e.Graphics;
                // After a reprint, currentPage is back to 1 but tiffImage is kept, so the image is
                // not loaded twice.
                if (currentPage == 1 && tiffImage == null)
                {
                    LoadImage();
                }
                log.Debug("Selecting ActiveFrame: " + (currentPage - 1).ToString());
                tiffImage.SelectActiveFrame(frameDimension, currentPage - 1);

                log.Info("Tiff Width: " + (tiffImage.Width).ToString());
                log.Info("Tiff Height: " + (tiffImage.Height).ToString());
                log.Info("Tiff Horizontal Resolution: " + tiffImage.HorizontalResolution.ToString());
                log.Info("Tiff Vertical Resolution: " + tiffImage.VerticalResolution.ToString());

                // Mono leaves PrintableArea empty; the page bounds stand in for it there.
                RectangleF printableArea = e.PageSettings.PrintableArea.IsEmpty ? e.PageBounds : e.PageSettings.PrintableArea;
                wFactor = (printableArea.Width) / tiffImage.Width;
                // Below 125 dpi vertically, the frame has about half as many rows per inch as it
                // has columns. Its height is therefore fitted at half scale and later drawn
                // doubled.
                if (tiffImage.VerticalResolution < 125)
                {
                    log.Info("Tiff image is draft resolution");
                    hFactor = ((printableArea.Height) / tiffImage.Height) / 2;
                }
                else
                {
                    log.Info("Tiff image is low resolution");
                    hFactor = (printableArea.Height) / tiffImage.Height;
                }
                // The smaller factor wins so that the whole frame fits. Example: a 1728x1145 frame
                // at 98 dpi in an 800x1050 area gives wFactor 0.463 and hFactor (1050/1145)/2 =
                // 0.4585. The height factor is used, which yields W of about 792 and H of
                // 1145*0.4585*2 = 1050.
                if (wFactor < hFactor)
                {
                    log.Debug("Width scale smaller than height. Using Width scale: " + wFactor.ToString());
                    factor = wFactor;
                }
                else
                {
                    log.Debug("Height scale smaller than width. Using Height scale: " + hFactor.ToString());
                    factor = hFactor;
                }
                W = (float)(tiffImage.Width * factor);
                if (tiffImage.VerticalResolution < 125)
                {
                    // This doubling undoes the halving of hFactor, so the drawn height matches the
                    // page proportions.
                    H = (float)((tiffImage.Height * factor)*2);
                }
                else
                {
                    H = (float)(tiffImage.Height * factor);
                }
                log.Debug("Printable Area width: " + printableArea.Width.ToString() + " and height: " + printableArea.Height.ToString());
                log.Info("Scaled Image width: " + W.ToString() + " and height: " + H.ToString());
                // Both strips are 10 units tall and as wide as the scaled image. The footer sits
                // inside the bottom of the drawn image, not the bottom of the page.
                RectangleF rectHeader = new RectangleF(0, 0, W, 10);
                RectangleF rectFooter = new RectangleF(0, H - 10, W, 10);

                g.DrawImage(tiffImage, 0, 0, W, H);


                if (skipHeaderFooter == false)
                {
                    // Split fax documents report their own page number; otherwise the local
                    // counter is used.
                    int pageNumber = (faxDocument != null && faxDocument.SplitDocument) ? Convert.ToInt32(faxDocument.CurrentPage) : currentPage;
                    if (faxDocument != null && !string.IsNullOrEmpty(headerFormat))
                    {
                        string header = Util.GetFormatFromFaxDocument(faxDocument, headerFormat);
                        header = Util.AddPageInformation(header, pageNumber);
                        log.Info("Adding header to document: " + header);
                        // White fill blanks the image strip under the text so the header stays
                        // readable.
                        g.FillRectangle(Brushes.White, rectHeader);
                        g.DrawString(header, font, Brushes.Black, rectHeader, sf);
                    }
                    if (faxDocument != null && !string.IsNullOrEmpty(footerFormat))
                    {
                        string footer = Util.GetFormatFromFaxDocument(faxDocument, footerFormat);
                        footer = Util.AddPageInformation(footer, pageNumber);
                        log.Info("Adding footer to document: " + footer);
                        g.FillRectangle(Brushes.White, rectFooter);
                        g.DrawString(footer, font, Brushes.Black, rectFooter, sf);
                    }
                    log.Info("Printing page " + pageNumber.ToString() + " of " + pages.ToString());
                }
                // Increment first, then compare. With pages = 3, printing page 3 makes currentPage
                // 4, so HasMorePages is false and printing stops.
                e.HasMorePages = (++currentPage <= pages);
            }
           
            finally
            {
                font.Dispose();
                sf.Dispose();
                log.Debug("Exiting OnPrintPage Event");
            }  
        }

        /// <summary>
        /// Wraps the base call with debug tracing only.
        /// </summary>
        protected override void OnBeginPrint(PrintEventArgs e)
        {
            try 
            {
                log.Debug("Entering OnBeginPrint");
                base.OnBeginPrint(e);
            }
            finally 
            {
                log.Debug("Exiting OnBeginPrint");
            }
        }

        protected override void OnEndPrint(PrintEventArgs e)
        {
            try
            {
                log.Debug("Entering OnEndPrint");
                base.OnEndPrint(e);
                log.Debug("Finishing printing document");
                // Resetting here lets Print be called again on the same instance, reusing the
                // loaded image.
                currentPage = 1;
            }
            finally
            {
                log.Debug("Exiting OnEndPrint");
            }  
         }

        /// <summary>
        /// Wraps the base call with debug tracing only; page settings are not changed here.
        /// </summary>
        protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
        {
            try 
            {
                log.Debug("Entering OnQueryPageSettings");
                base.OnQueryPageSettings(e);
            }
            finally 
            {
                log.Debug("Exiting OnQueryPageSettings");
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The image must be disposed before File.Delete, because Image.FromFile holds the
            // temporary file open.
            if (tiffImage != null)
            {
                tiffImage.Dispose();
            }
            if (frameDimension != null)
            {
                frameDimension = null;
            }
            if (faxDocument != null)
            {
                faxDocument = null;
            }
            if (fileData != null)
            {
                fileData = null;
            }
            if (tempFileName != null)
            {
                log.DebugFormat("Removing temp file: {0}", tempFileName);
                try
                {
                    // A failed delete is logged as a warning and not rethrown, so disposal always
                    // completes.
                    File.Delete(tempFileName);
                }
                catch(Exception ex)
                {
                    log.Warn("Error deleting temp file: " + ex.Message);
                }
            }
        }
    }
}

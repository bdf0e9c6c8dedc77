namespace FaxAssistManager
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Printing;

    /// <summary>
    /// Class to represent a Tiff print document.
    /// </summary>
    internal class TiffPrintDocument : PrintDocument
    {
        #region Member variables

        /// <summary>
        /// String value representing the file to be printed.
        /// </summary>
        private string fileToPrint;

        /// <summary>
        /// Integer value representing the number of pages to be printed.
        /// </summary>
        private int pages;

        /// <summary>
        /// Represents the current page being printed.
        /// </summary>
        private int currentPage = 1;

        /// <summary>
        /// Represents the Image value to be printed.
        /// </summary>
        private Image tiffImage = null;

        /// <summary>
        /// Frame dimensions of the image
        /// </summary>
        private FrameDimension frameDimension;

        /// <summary>
        /// Member Variable holding the List of statuses of each page.
        /// </summary>
        private List<string> results = new List<string>();
        #endregion Member variables

        #region Properties

        /// <summary>
        /// Gets the list of results messages.
        /// </summary>
        public List<string> Results
        {
            get
            {
                return this.results;
            }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Base Constructor.
        /// </summary>
        internal TiffPrintDocument()
        {
        }

        /// <summary>
        /// Initializes an instance of the TiffPrintDocument class with the specified file to print.
        /// </summary>
        /// <param name="fileToPrint">The path of the file to print.</param>
        internal TiffPrintDocument(string fileToPrint)
        {
            this.FileToPrint = fileToPrint;
        }

        /// <summary>
        /// Gets or sets a string value representing the path of the file to print.
        /// </summary>
        internal string FileToPrint
        {
            get
            {
                if (this.tiffImage == null)
                {
                    try
                    {
                        // The image is loaded lazily on first read when only the field was set.
                        // Load failures are recorded in Results before being rethrown.
                        this.tiffImage = Image.FromFile(this.fileToPrint);
                    }
                    catch (OutOfMemoryException ex)
                    {
                        this.results.Add("Out of Memory Exception when loading: " + this.fileToPrint);

                        // Rethrowing with "throw ex" replaces the original stack trace.
                        throw ex;
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        this.results.Add("File Not Found exception when loading: " + this.fileToPrint);

                        throw ex;
                    }
                    
                    // Only the first frame dimension is used to count pages. For a TIFF this is
                    // the page dimension.
                    this.frameDimension = new FrameDimension(this.tiffImage.FrameDimensionsList[0]);
                    this.pages = this.tiffImage.GetFrameCount(this.frameDimension);
                }

                return this.fileToPrint;
            }

            set
            {
                this.fileToPrint = value;
                // The setter loads the image eagerly, so a bad path throws from the constructor.
                // Any image loaded earlier is disposed first, releasing its file.
                this.tiffImage?.Dispose();
                this.tiffImage = Image.FromFile(this.fileToPrint);

                this.frameDimension = new FrameDimension(this.tiffImage.FrameDimensionsList[0]);
                this.pages = this.tiffImage.GetFrameCount(this.frameDimension);
            }
        }

        /// <summary>
        /// Represents the number of pages to print.
        /// </summary>
        internal int Pages
        {
            get
            {
                return this.pages;
            }
        }

        /// <summary>
        /// Represents the current page to print.
        /// </summary>
        internal int CurrentPage
        {
            get
            {
                return this.currentPage;
            }
        }
        #endregion Methods

        #region Events

        /// <summary>
        /// Occurs when the <.Print> method is called and before the first page of the document prints.
        /// </summary>
        /// <param name="e">A PrintPageEventArgs that contains the event data.</param>
        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            // resize and print current page
            // TIF height is doubled in resizing to match width if current tif is not 200dpi, which
            // stops a print overflow warning from TIF being scaled too small.
            base.OnPrintPage(e);
            
            Graphics processedTiffGraphics = null;
            float tiffPrintableAreaHeight = 0;
            float tiffPrintableAreaWidth = 0;
            double hRatio = 0;
            double wRatio = 0;
            double ratio = 0;

            try
            {
                this.results.Add("Entering OnPrintPage Event");
                processedTiffGraphics = e.Graphics;

                // This reloads the image when a previous print's OnEndPrint disposed it, so the
                // same document can be printed again.
                if (this.currentPage == 1 && this.tiffImage == null)
                {
                    this.tiffImage = Image.FromFile(this.fileToPrint);
                    this.frameDimension = new FrameDimension(this.tiffImage.FrameDimensionsList[0]);
                    this.pages = this.tiffImage.GetFrameCount(this.frameDimension);
                }

                this.results.Add("Selecting ActiveFrame: " + (this.currentPage - 1).ToString());
                // Frames are zero-based while currentPage is one-based.
                this.tiffImage.SelectActiveFrame(this.frameDimension, this.currentPage - 1);

                this.results.Add("Tiff Width: " + this.tiffImage.Width.ToString());
                this.results.Add("Tiff Height: " + this.tiffImage.Height.ToString());
                this.results.Add("Tiff Horizontal Resolution: " + this.tiffImage.HorizontalResolution.ToString());
                this.results.Add("Tiff Vertical Resolution: " + this.tiffImage.VerticalResolution.ToString());

                // PrintableArea is in hundredths of an inch, while the image size is in pixels, so
                // the ratio maps pixels to hundredths of an inch.
                wRatio = e.PageSettings.PrintableArea.Width / this.tiffImage.Width;

                // Handles Draft/Low Resolution Tiff
                if (this.tiffImage.VerticalResolution < 125)
                {
                    this.results.Add("Tiff image is draft resolution");
                    hRatio = (e.PageSettings.PrintableArea.Height / this.tiffImage.Height) / 2;
                }
                else
                {
                    this.results.Add("Tiff image is low resolution");
                    hRatio = e.PageSettings.PrintableArea.Height / this.tiffImage.Height;
                }

                if (wRatio < hRatio)
                {
                    this.results.Add("Width scale smaller than height. Using Width scale: " + wRatio.ToString());
                    ratio = wRatio;
                }
                else
                {
                    this.results.Add("Height scale smaller than width. Using Height scale: " + hRatio.ToString());
                    ratio = hRatio;
                }

                // One ratio for both axes keeps the aspect ratio, apart from the low-resolution
                // doubling.
                tiffPrintableAreaWidth = (float)(this.tiffImage.Width * ratio);

                if (this.tiffImage.VerticalResolution < 125)
                {
                    tiffPrintableAreaHeight = (float)(this.tiffImage.Height * ratio * 2);
                }
                else
                {
                    tiffPrintableAreaHeight = (float)(this.tiffImage.Height * ratio);
                }

                this.results.Add("Printable Area width: " + e.PageSettings.PrintableArea.Width.ToString() + " and height: " + e.PageSettings.PrintableArea.Height.ToString());
                this.results.Add("Scaled Image width: " + tiffPrintableAreaWidth.ToString() + " and height: " + tiffPrintableAreaHeight.ToString());
                processedTiffGraphics.DrawImage(this.tiffImage, 0, 0, tiffPrintableAreaWidth, tiffPrintableAreaHeight);
                this.results.Add("Printing page " + this.currentPage.ToString() + " of " + this.pages);
                // Post-increment compares the page just printed, then advances. For example, on
                // page 3 of 3 the test 3 < 3 is false and printing stops.
                e.HasMorePages = this.currentPage++ < this.pages;
            }
            finally
            {
                this.results.Add("Disposing Graphic");
                // processedTiffGraphics is still null if e.Graphics was never read, and then this
                // line throws a NullReferenceException inside the finally.
                processedTiffGraphics.Dispose();

                this.results.Add("Exiting OnPrintPage Event");
            }
        }

        /// <summary>
        /// Raises the BeginPrint event. Called after the Print method is called and before the first page of the document prints.
        /// </summary>
        /// <param name="e">A PrintEventArgs that contains the event data.</param>
        protected override void OnBeginPrint(PrintEventArgs e)
        {
            try
            {
                this.results.Add("Entering OnBeginPrint");
                base.OnBeginPrint(e);
            }
            finally
            {
                this.results.Add("Exiting OnBeginPrint");
            }
        }

        /// <summary>
        /// Represents the end of the printed document.
        /// </summary>
        /// <param name="e">A PrintEventArgs that contains the event data.</param>
        protected override void OnEndPrint(PrintEventArgs e)
        {
            try
            {
                this.results.Add("Entering OnEndPrint");
                base.OnEndPrint(e);

                this.results.Add("Finishing printing document");

                this.results.Add("Disposing tiff image");
                // Releasing the image frees the file lock that Image.FromFile holds. Resetting
                // currentPage lets OnPrintPage reload the image for the next print.
                this.tiffImage.Dispose();
                this.tiffImage = null;

                this.currentPage = 1;
            }
            finally
            {
                this.results.Add("Exiting OnEndPrint");
            }
        }

        /// <summary>
        /// Raises the QueryPageSettings event. Called before the OnPrintPage method.
        /// </summary>
        /// <param name="e">A QueryPageSettingsEventArgs that contains the event data.</param>
        protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
        {
            try
            {
                this.results.Add("Entering OnQueryPageSettings");
                base.OnQueryPageSettings(e);
            }
            finally
            {
                this.results.Add("Exiting OnQueryPageSettings");
            }
        }
        #endregion Events
    }
}

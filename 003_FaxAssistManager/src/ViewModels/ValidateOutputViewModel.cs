/*
 * Tests a fax account's output targets and writes a step-by-step report into ProcessText for the
 * dialog. The account constructor keeps the selected printer name and the storage location string.
 * When the view runs OnLoadedCommand, the saved window bounds are restored and StartValidate runs
 * on a BackgroundWorker. StartValidate first prints a test TIF file to the printer, unless the
 * name is empty or "None". It then copies the same file into each semicolon-separated storage
 * folder and checks that folder's free disk space. The view supplies CloseWindow and
 * RestoreBoundsAction and calls WindowClosingAction, which saves the window bounds and state in
 * ConfigSettings.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using FaxAssistManager.Helpers;
using System.ComponentModel;
using log4net;
using System.Windows.Forms;

namespace FaxAssistManager.ViewModels
{
    public class ValidateOutputViewModel : BindableBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ValidateMailboxViewModel));

        private string title;
        private string processText;
        private DelegateCommand onLoadedCommand;
        private DelegateCommand closeCommand;
        private string printerName;
        private string fileStorage;
        private System.Windows.Input.Cursor textBoxCursor;
        /// <summary>
        /// Line breaks for the report text; sr2 gives a blank line.
        /// </summary>
        private string sr = System.Environment.NewLine;
        private string sr2 = System.Environment.NewLine + System.Environment.NewLine;

        public ValidateOutputViewModel()
        {
            this.WindowClosingAction = OnWindowClosing;
        }

        /// <summary>
        /// Only the printer name and the storage string are taken from the account, and nothing is
        /// written back to it.
        /// </summary>
        public ValidateOutputViewModel(FaxAccount account)
        {

            this.printerName = account.AccountInfo.SelectedPrinterName;
            this.fileStorage = account.AccountInfo.StorageLocation;

            this.Title = "Validate Output";
            this.onLoadedCommand = new DelegateCommand(ExecuteOnLoadedCommand);
            this.closeCommand = new DelegateCommand(ExecuteCloseCommand);
            this.WindowClosingAction = OnWindowClosing;
        }

        public string Title
        {
            get { return title; }
            set { SetProperty(ref this.title, value); }
        }

        public string ProcessText
        {
            get { return processText; }
            set { SetProperty(ref this.processText, value); }
        }

        public System.Windows.Input.Cursor TextBoxCursor
        {
            get { return textBoxCursor; }
            set { SetProperty(ref this.textBoxCursor, value); }
        }

        /// <summary>
        /// Set by the view; ExecuteCloseCommand invokes it, and if it is null the resulting
        /// exception is only logged.
        /// </summary>
        public System.Action CloseWindow { get; set; }

        /// <summary>
        /// Called by the view when the window closes; both constructors point it at
        /// OnWindowClosing.
        /// </summary>
        public System.Action<Rect, WindowState> WindowClosingAction { get; set; }

        /// <summary>
        /// Set by the view to apply saved bounds and state; while it is null UpdateWindowBounds
        /// returns at once.
        /// </summary>
        public System.Action<String, String> RestoreBoundsAction { get; set; }

        public DelegateCommand OnLoadedCommand
        {
            get { return onLoadedCommand; }
        }

        public DelegateCommand CloseCommand
        {
            get { return closeCommand; }
        }

        private void ExecuteCloseCommand(object obj)
        {
            try
            {
                CloseWindow();
            }
            catch (Exception err)
            {
                log.Error("Error while closing the window");
                log.Error("Exception Details", err);
            }
        }

        /// <summary>
        /// Restores the bounds, sets wait cursors and starts StartValidate on a background worker.
        /// Its catch covers only this setup, since StartValidate reports its own errors into
        /// ProcessText.
        /// </summary>
        private void ExecuteOnLoadedCommand(object obj)
        {
            try
            {
                UpdateWindowBounds();
                log.InfoFormat("Validating the printer and storage location output");
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                TextBoxCursor = System.Windows.Input.Cursors.Wait;
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += (s, e) => StartValidate();
                // Clears both cursors once the worker finishes, whatever StartValidate reported.
                worker.RunWorkerCompleted += (s, e) =>
                {
                    log.InfoFormat("Validation completed");
                    TextBoxCursor = null;
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                };
                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                log.Error("Error while validating printer and storage location");
                log.Error("Exception Details", err);
                Messages.ShowErrorMessage("Error while validating the mail box", false);
            }
        }

        /// <summary>
        /// Needs both saved strings; they are the Rect and WindowState text that OnWindowClosing
        /// stored, passed unchanged to the view.
        /// </summary>
        private void UpdateWindowBounds()
        {
            if (RestoreBoundsAction == null)
                return;

            try
            {
                if (AppSettings.ConfigSettings.ValidateOutputBounds != null && AppSettings.ConfigSettings.ValidateOutputState != null)
                    RestoreBoundsAction(AppSettings.ConfigSettings.ValidateOutputBounds, AppSettings.ConfigSettings.ValidateOutputState);
            }
            catch (Exception err)
            {
                log.Error("Error while restoring the bounds and state of window");
                log.Error("Exception Details", err);
            }
        }


        /// <summary>
        /// Stores the bounds and state as their ToString text so UpdateWindowBounds can hand them
        /// back on the next opening; a failure here is only logged and does not stop the window
        /// from closing.
        /// </summary>
        private void OnWindowClosing(Rect bounds, WindowState state)
        {
            try
            {
                AppSettings.ConfigSettings.ValidateOutputBounds = bounds.ToString();
                AppSettings.ConfigSettings.ValidateOutputState = state.ToString();
            }
            catch (Exception err)
            {
                log.Error("Error while updating the bounds and state");
                log.Error("Exception Details", err);
            }
        }

        /// <summary>
        /// Runs on the worker thread in two phases, printer then storage. A return anywhere ends
        /// both phases, so a printer failure means no storage location is tested. Within the
        /// storage loop, a missing folder or a disk-space check error moves on to the next folder,
        /// while a failed copy or too little space stops the rest. Every step appends to
        /// ProcessText, and most failures also show an error message box.
        /// </summary>
        private void StartValidate()
        {
            try
            {
                // An empty printer name and the name "None" both skip the printer test entirely,
                // and the method goes straight to the storage phase.
                if (string.IsNullOrEmpty(printerName) == false && printerName != "None")
                {
                    string executionDirectory = Util.GetExecutionDirectory();
                    // The printer phase looks for the test file in the execution directory; the
                    // storage phase below builds its path from the executing assembly's folder
                    // instead.
                    string pdfFileName = executionDirectory + "Test.TIF";

                    ProcessText = ProcessText + "Testing Printer: " + printerName + sr;
                    ProcessText = ProcessText + "Test Document: " + pdfFileName + sr;
                    try
                    {
                        // A missing test file stops the whole method. If the existence check
                        // itself throws, the error is reported and the print setup below still
                        // runs.
                        if (System.IO.File.Exists(pdfFileName) == false)
                        {
                            ProcessText = ProcessText + "Could not access test document" + sr;
                            Messages.ShowErrorMessage("Error: While accessing the test document", false);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        ProcessText = ProcessText + "Exception while accessing test document" + sr;
                        ProcessText = ProcessText + e.Message + sr;
                        Messages.ShowErrorMessage("Error: While accessing the test document", false);
                    }

                    ProcessText = ProcessText + "Setting up print document" + sr;

                    try
                    {
                        // Any exception from creating or disposing the print document, or from the
                        // finally block, lands in the outer catch, which reports it and lets the
                        // storage phase run.
                        using (TiffPrintDocument ptd = new TiffPrintDocument(pdfFileName))
                        {
                            try
                            {
                                try
                                {
                                    ProcessText = ProcessText + "Setting printer name: " + printerName + sr;
                                    ptd.PrinterSettings.PrinterName = printerName;
                                    ProcessText = ProcessText + "Checking printer was selected" + sr;
                                    // A name that does not match a usable printer leaves IsValid
                                    // false, and the test stops here before Print is called.
                                    if (ptd.PrinterSettings.IsValid == false)
                                    {
                                        ProcessText = ProcessText + "Error setting printer: " + printerName + sr;
                                        Messages.ShowErrorMessage("Error: While setting the printer", false);
                                        return;
                                    }
                                    ProcessText = ProcessText + "Printer selection succeeded" + sr;

                                }
                                catch (Exception soe)
                                {
                                    ProcessText = ProcessText + "Error setting printer name: " + printerName + sr;
                                    ProcessText = ProcessText + soe.Message + sr;
                                    Messages.ShowErrorMessage("Error: While setting the printer", false);
                                    return;
                                }

                                try
                                {
                                    ProcessText = ProcessText + "Printing document" + sr;
                                    ptd.Print();
                                    ProcessText = ProcessText + "Print successful." + sr;
                                }
                                catch (System.Drawing.Printing.InvalidPrinterException ipe)
                                {
                                    ProcessText = ProcessText + "Error printing document" + sr;
                                    ProcessText = ProcessText + ipe.Message + sr;
                                    Messages.ShowErrorMessage("Error: While printing the document", false);
                                    return;
                                }
                                catch (Exception printSelectException)
                                {
                                    ProcessText = ProcessText + "Error printing document" + sr;
                                    ProcessText = ProcessText + printSelectException.Message + sr;
                                    return;
                                }
                            }
                            finally
                            {
                                // Runs even after the returns above, so the document's own Results
                                // log is added to the report whether printing succeeded or not.
                                ProcessText = ProcessText + "Writing PrintDocument Logging" + sr;
                                foreach (string logitem in ptd.Results)
                                {
                                    ProcessText = ProcessText + logitem + sr;
                                }
                            }
                        } // using...
                    }
                    catch (Exception pEx)
                    {
                        ProcessText = ProcessText + "Exception while printing document" + sr;
                        ProcessText += pEx.Message;
                    }
                }

                if (string.IsNullOrEmpty(fileStorage) == false)
                {
                    // Empty entries are dropped, so "C:\Fax;;D:\Out;" yields two folders, "C:\Fax"
                    // and "D:\Out", each tested in turn.
                    string[] fileStores = fileStorage.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                    System.IO.FileInfo assemblyInfo = new System.IO.FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    // Same test file name as in the printer phase, but located next to the
                    // executing assembly.
                    string pdfFileName = assemblyInfo.DirectoryName + "\\" + "Test.TIF";

                    try
                    {
                        // The file must exist before any folder is tried; otherwise the method
                        // ends. If the check itself throws, the error is reported and the loop
                        // still runs.
                        if (System.IO.File.Exists(pdfFileName) == false)
                        {
                            ProcessText = ProcessText + "Could not access test document" + sr;
                            Messages.ShowErrorMessage("Could not find test document", false);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        ProcessText = ProcessText + "Exception while accessing test document" + sr;
                        ProcessText = ProcessText + e.Message + sr;
                        Messages.ShowErrorMessage("Error occurred while accessing test document", false);
                    }

                    foreach (string fileStore in fileStores)
                    {
                        ProcessText = ProcessText + sr + sr;
                        ProcessText = ProcessText + "Testing File Storage: " + fileStore + sr;
                        ProcessText = ProcessText + "Test Document: " + pdfFileName + sr;

                        // A missing folder is reported and skipped, and the remaining folders are
                        // still tested.
                        if (System.IO.Directory.Exists(fileStore) == false)
                        {
                            ProcessText = ProcessText + "Storage location does not exist" + sr;
                            Messages.ShowErrorMessage("Storage location does not exist, see results for more details", false);
                            continue;
                        }

                        try
                        {
                            ProcessText = ProcessText + "Copying file" + sr;
                            // Overwrites any Test.TIF left by an earlier run. A failed copy, for
                            // example a denied write, ends the whole method instead of moving to
                            // the next folder.
                            System.IO.File.Copy(pdfFileName, fileStore + "\\Test.TIF", true);
                            ProcessText = ProcessText + "File Copied" + sr;
                        }
                        catch (Exception err)
                        {
                            ProcessText = ProcessText + "Exception while copying file" + sr;
                            ProcessText = ProcessText + err.Message + sr;
                            Messages.ShowErrorMessage("Error occurred while copying test file: " + err.Message, false);
                            return;
                        }

                        try
                        {
                            // Free space is read before the sufficiency check so that it can be
                            // shown on both the failure line and the success line. An exception
                            // from this call goes to the outer catch below, which reports it and
                            // lets the loop continue.
                            long drivespace = Common.GetDriveSpaceEx(fileStore);

                            try
                            {
                                // Too little space ends the method, so later folders are not
                                // tested; an exception inside this block only skips to the next
                                // folder.
                                if (Common.SufficientMailboxSpace(fileStore) == false)
                                {
                                    ProcessText = ProcessText + string.Format("File Storage disk space insufficient: {0}{1}", Common.FormatDriveSpace(drivespace), sr);
                                    ProcessText = ProcessText + "Disk space should be greater than 100MB" + sr;
                                    FaxAssistManager.Helpers.Messages.ShowErrorMessage("Disk does not have sufficient free disk space. See results for details", false);
                                    return;
                                }

                                ProcessText = ProcessText + string.Format("File Storage disk space: {0}{1}", Common.FormatDriveSpace(drivespace), sr);

                            }
                            catch (Exception crdsEx)
                            {
                                ProcessText = ProcessText + string.Format("ERROR: {0} while obtaining free disk space for file storage location: {1}", crdsEx.Message, fileStore);
                                FaxAssistManager.Helpers.Messages.ShowErrorMessage("Error occurred while checking for sufficient disk space: " + crdsEx.Message, false);
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            ProcessText = ProcessText + ex.Message + sr;
                            FaxAssistManager.Helpers.Messages.ShowErrorMessage("Unexpected exception occurred while checking file storage: " + ex.Message, false);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Catches anything thrown outside the inner try blocks; the message is appended
                // and the worker finishes normally, so the completion handler still resets the
                // cursors.
                ProcessText = ProcessText + err.Message + sr;
            }
        }

    }
}

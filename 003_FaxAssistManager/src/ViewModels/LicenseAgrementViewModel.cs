using FaxAssistManager.AppSettings;
using FaxAssistManager.Helpers;
using FaxAssistManager.Models;
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.FormatProviders.Html;

namespace FaxAssistManager.ViewModels
{
    public class LicenseAgrementViewModel : BindableBase
    {
        private static ILog log = LogManager.GetLogger(typeof(LicenseAgrementViewModel));


        RadRichTextBox RichControl;

        /// <summary>
        /// Represents the OnLoadWindowCommand
        /// </summary>
        private DelegateCommand onLoadWindowCommand;

        private LicenseAgreementModel licenseAgreementModel;

        /// <summary>
        /// Initializes a new instance of the LicenseAgrementViewModel
        /// </summary>
        public LicenseAgrementViewModel()
        {
            this.AgreeCommand = new DelegateCommand(this.RaiseAgreeCommand);
            this.CancelCommand = new DelegateCommand(this.RaiseCancelCommand);
        }

        /// <summary>
        /// Gets or sets the command to handle Agree request.
        /// </summary>
        /// <value>
        /// Command to handle Agree request.
        /// </value>
        public DelegateCommand AgreeCommand { get; set; }

        /// <summary>
        /// Gets or sets the Cancel Command to handle Cancel request.
        /// </summary>
        /// <value>
        /// Command to handle Cancel request.
        /// </value>
        public DelegateCommand CancelCommand { get; set; }

        /// <summary>
        /// Gets or sets the close window action.
        /// </summary>
        /// <value>
        /// Action to be invoked while closing window.
        /// </value>
        public Action CloseWindow { get; set; }


        public DelegateCommand OnLoadWindowCommand
        {
            get
            {
                if (this.onLoadWindowCommand == null)
                {
                    this.onLoadWindowCommand = new DelegateCommand(this.OnLoaded);
                }

                return this.onLoadWindowCommand;
            }
        }

        public LicenseAgreementModel LicenseAgreementModel
        {
            get
            {
                return this.licenseAgreementModel;
            }

            set
            {
                this.SetProperty(ref this.licenseAgreementModel, value);
            }
        }

        public bool IsAgree { get => ConfigSettings.AgreeLicenseAgreement; }

        #region Private methods

        #region Load

        /// <summary>
        /// OnLoaded function of Window. Creates HtmlFormatProvider object to load LRD document.
        /// </summary>
        /// <param name="bodyControl">Window as object.</param>
        private void OnLoaded(object bodyControl)
        {
            // Gets instance of RadRichTextBox object
            this.RichControl = bodyControl as RadRichTextBox;
            // Creates HtmlFormatProvider object to load LRD document.
            this.LoadDocument(this.GetLicenseAgreement());
        }

        /// <summary>
        /// Impure Support function of on loaded of window to load LRD document.
        /// </summary>
        /// <param name="document">License document to load.</param>
        private void LoadDocument(byte[] document)
        {
            try
            {
                HtmlFormatProvider htmlProvider = new HtmlFormatProvider();
                this.RichControl.Document = htmlProvider.Import(document);
                this.RichControl.UpdateLayout();
            }
            catch (Exception ex)
            {
                log.Error($"Error while loading the document");
                log.Error("Exception Details", ex);
                Messages.ShowErrorMessage("Unhandled error while attempting to load license document: " + ex.Message, false);
            }
        }
        #endregion Load

        /// <summary>
        /// Impure Support function to Agree button click to agree and close window.
        /// </summary>
        /// <param name="obj">Arguments to action.</param>
        private void RaiseAgreeCommand(object obj)
        {
            // Agrees user to usage terms
            this.Agree();
            // and closes
            this.CloseWindow();
        }

        /// <summary>
        /// Impure Support function to Cancel button click to close window. 
        /// </summary>
        /// <param name="obj">Arguments to action.</param>
        private void RaiseCancelCommand(object obj)
        {
            // Closes window.
            this.CloseWindow();
        }

        public byte[] GetLicenseAgreement()
        {
            try
            {
                log.InfoFormat($"Loading license agreement");
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                this.LicenseAgreementModel = new LicenseAgreementModel();
                using (Stream file = thisExe.GetManifestResourceStream("FaxAssistManager.Resources.LicenseAgreement.htm"))
                {
                    using (StreamReader r = new StreamReader(file))
                    {
                        this.LicenseAgreementModel.LicenseAgreementContent = r.ReadToEnd(); ;
                        return Encoding.Default.GetBytes(this.LicenseAgreementModel.LicenseAgreementContent);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error while loading the license agreement");
                log.Error("Exception Details", ex);
                Messages.ShowErrorMessage(ex.ToString(), false);
                return null;
            }
        }
        /// <summary>
        /// Sets Config File based on user's agreement.
        /// </summary>
        public void Agree()
        {
            ConfigSettings.AgreeLicenseAgreement = true;
        }
        #endregion Private methods
    }
}

/*
 * Sets the version text from the executing assembly. On Loaded, it hands the license rich text box
 * to the view model's OnLoadWindowCommand, which loads the agreement into it.
 */
using System.Reflection;
using System.Windows;
using FaxAssistManager.UserControls;
using FaxAssistManager.ViewModels;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Shows the version and the license agreement that LicenseAgrementViewModel loads.
    /// </summary>
    public partial class About : FaxWindow
    {
        public About()
        {
            InitializeComponent();
            versionTextBlock.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Assumes the DataContext is a LicenseAgrementViewModel; a null or other DataContext
        /// throws here.
        /// </summary>
        private void FaxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ((LicenseAgrementViewModel)DataContext).OnLoadWindowCommand.Execute(licenseRichTextBox);
        }
    }
}

using System.Windows;
using FaxAssistManager.UserControls;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Tells of failed faxes; Yes means the user wants the failed faxes tab of the status window.
    /// </summary>
    public partial class FailedFaxAlertWindow : FaxWindow
    {
        public FailedFaxAlertWindow(string title, string message)
        {
            InitializeComponent();
            Title = title;
            messageTextBlock.Text = message;
        }

        private void ViewButton_Click(object sender, RoutedEventArgs e)
        {
            UserDialogResult = System.Windows.Forms.DialogResult.Yes;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            UserDialogResult = System.Windows.Forms.DialogResult.No;
            Close();
        }
    }
}

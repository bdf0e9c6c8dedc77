using System.Windows;
using FaxAssistManager.UserControls;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Message box with an OK button and an optional link button (see Messages).
    /// </summary>
    public partial class AlertWindow : FaxWindow
    {
        public AlertWindow(string title, string message)
        {
            InitializeComponent();
            Title = title;
            messageTextBlock.Text = message;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            UserDialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}

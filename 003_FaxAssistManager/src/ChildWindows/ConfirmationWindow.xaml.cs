/*
 * Each button stores its answer in UserDialogResult before closing, so the caller can read the
 * choice once the window is gone.
 */
using System.Windows;
using FaxAssistManager.UserControls;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Yes/No question; UserDialogResult stays None when the window is closed otherwise.
    /// </summary>
    public partial class ConfirmationWindow : FaxWindow
    {
        public ConfirmationWindow(string message)
        {
            InitializeComponent();
            messageTextBlock.Text = message;
        }

        /// <summary>
        /// Set before Close so the value is already in place when the caller resumes after the
        /// window closes.
        /// </summary>
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            UserDialogResult = System.Windows.Forms.DialogResult.Yes;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            UserDialogResult = System.Windows.Forms.DialogResult.No;
            Close();
        }
    }
}

/*
 * Maps the three buttons to Yes, No and Cancel in UserDialogResult. Each sets its value before
 * Close, so the caller can tell save, undo and stay apart once the window has closed.
 */
using System.Windows;
using FaxAssistManager.UserControls;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Save (Yes), undo (No) or stay (Cancel) for an edited account.
    /// </summary>
    public partial class EditConfirmationWindow : FaxWindow
    {
        public EditConfirmationWindow(string title, string message)
        {
            InitializeComponent();
            Title = title;
            messageTextBlock.Text = message;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            UserDialogResult = System.Windows.Forms.DialogResult.Yes;
            Close();
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            UserDialogResult = System.Windows.Forms.DialogResult.No;
            Close();
        }

        /// <summary>
        /// Stay is reported as Cancel, kept distinct from No so that staying is never taken as
        /// undoing the edit.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            UserDialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }
    }
}

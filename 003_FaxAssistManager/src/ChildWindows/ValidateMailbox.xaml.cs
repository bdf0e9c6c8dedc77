using System.Windows;
using FaxAssistManager.UserControls;
using FaxAssistManager.ViewModels;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Signs in to the account's IMAP mailbox and reports each step.
    /// The caller sets a ValidateMailboxViewModel as DataContext.
    /// </summary>
    public partial class ValidateMailbox : FaxWindow
    {
        public ValidateMailbox()
        {
            InitializeComponent();
        }

        private void FaxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ((ValidateMailboxViewModel)DataContext).OnLoadedCommand.Execute(null);
        }
    }
}

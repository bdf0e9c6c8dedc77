using System.Windows;
using FaxAssistManager.UserControls;
using FaxAssistManager.ViewModels;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Looks up the IMAP settings of the account (port, SSL, sign-in method).
    /// The caller sets a AutoDiscoverViewModel as DataContext.
    /// </summary>
    public partial class AutoDiscover : FaxWindow
    {
        public AutoDiscover()
        {
            InitializeComponent();
        }

        private void FaxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ((AutoDiscoverViewModel)DataContext).OnLoadedCommand.Execute(null);
        }
    }
}

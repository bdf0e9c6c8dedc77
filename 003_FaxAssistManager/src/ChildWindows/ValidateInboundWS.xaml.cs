using System.Windows;
using FaxAssistManager.UserControls;
using FaxAssistManager.ViewModels;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Signs in to the inbound web service with the account and reports each step.
    /// The caller sets a ValidateInboundWSViewModel as DataContext.
    /// </summary>
    public partial class ValidateInboundWS : FaxWindow
    {
        public ValidateInboundWS()
        {
            InitializeComponent();
        }

        private void FaxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ((ValidateInboundWSViewModel)DataContext).OnLoadedCommand.Execute(null);
        }
    }
}

using System.Windows;
using FaxAssistManager.UserControls;
using FaxAssistManager.ViewModels;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Prints Test.TIF on the account's printer and copies it to each storage folder.
    /// The caller sets a ValidateOutputViewModel as DataContext.
    /// </summary>
    public partial class ValidateOutput : FaxWindow
    {
        public ValidateOutput()
        {
            InitializeComponent();
        }

        private void FaxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ((ValidateOutputViewModel)DataContext).OnLoadedCommand.Execute(null);
        }
    }
}

using FaxAssistManager.UserControls;

namespace FaxAssistManager.ChildWindows
{
    /// <summary>
    /// Edits the service's application settings; the caller sets a SettingsViewModel as DataContext.
    /// </summary>
    public partial class Settings : FaxWindow
    {
        public Settings()
        {
            InitializeComponent();
        }
    }
}

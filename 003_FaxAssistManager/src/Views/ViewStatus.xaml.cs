using FaxAssistManager.UserControls;

namespace FaxAssistManager.Views
{
    /// <summary>
    /// Interaction logic for ViewStatus.xaml
    /// </summary>
    public partial class ViewStatus : FaxWindow
    {
        /// <summary>
        /// Builds the status tabs for in-progress faxes, failed faxes and logs from the XAML
        /// layout.
        /// </summary>
        public ViewStatus()
        {
            InitializeComponent();
        }
    }
}

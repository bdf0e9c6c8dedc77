using FaxAssistManager.UserControls;

namespace FaxAssistManager.Views
{
    /// <summary>
    /// Lists the storage folders of an account for adding, editing and deleting.
    /// </summary>
    public partial class FolderListWindow : FaxWindow
    {
        public FolderListWindow()
        {
            InitializeComponent();
        }
    }
}

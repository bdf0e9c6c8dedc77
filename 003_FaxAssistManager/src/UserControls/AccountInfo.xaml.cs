using System.Windows;
using System.Windows.Controls;

namespace FaxAssistManager.UserControls
{
    /// <summary>
    /// Interaction logic for AccountInfo.xaml
    /// </summary>
    public partial class AccountInfo : UserControl
    {
        public AccountInfo()
        {
            // InitializeComponent loads the XAML and assigns the named fields, so touch no field
            // before it.
            InitializeComponent();
        }
    }
}

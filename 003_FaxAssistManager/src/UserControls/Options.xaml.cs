/*
 * Code-behind for the Options control, which only loads its XAML layout in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace FaxAssistManager.UserControls
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class Options : UserControl
    {
       public Options()
        {
            InitializeComponent();
        }
    }
}

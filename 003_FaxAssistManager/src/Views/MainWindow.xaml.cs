namespace FaxAssistManager.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : UserControls.FaxWindow
    {

        /// <summary>
        /// Only loads the XAML layout; account list and tabs get no data here.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}

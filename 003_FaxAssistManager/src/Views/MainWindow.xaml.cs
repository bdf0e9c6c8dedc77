using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FaxAssistManager.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : UserControls.FaxWindow
    {

        /// <summary>
        /// Loads the XAML layout; the account list and tabs get their data through bindings.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is INotifyPropertyChanged viewModel)
                {
                    viewModel.PropertyChanged += OnViewModelPropertyChanged;
                }
            };
        }

        private MainWindowViewModel ViewModel
        {
            get { return (MainWindowViewModel)DataContext; }
        }

        // The handlers below hand the window's events to the view model's commands.
        private void FaxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.OnLoadedCommand.Execute(null);
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of the lists inside the tabs bubble up here too.
            if (e.OriginalSource == tabControl)
            {
                ViewModel.TabSelectionChangeCommand.Execute(null);
            }
        }

        private void AccountInfo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == accountInfo.typeComboBox)
            {
                ViewModel.MailboxSelectionChangedCommand.Execute(accountInfo.typeComboBox);
            }
        }

        private void AccountsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewModel.AccountSelectionChanged.Execute(null);
        }

        /// <summary>
        /// Before a click selects another account, lets the view model ask about unsaved changes;
        /// the click is dropped when it answers with IgnoreSelection.
        /// </summary>
        private void AccountsListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem item = ItemsControl.ContainerFromElement(accountsListBox, (DependencyObject)e.OriginalSource) as ListBoxItem;
            if (item == null || item.DataContext == ViewModel.SelectedFaxAccount)
            {
                return;
            }

            ViewModel.IgnoreSelection = false;
            ViewModel.SelectionChangingAction();
            e.Handled = ViewModel.IgnoreSelection;
        }

        /// <summary>
        /// Moves the keyboard focus to the field named by FocusedOn (a field that failed a check).
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "FocusedOn")
            {
                return;
            }

            switch (ViewModel.FocusedOn)
            {
                case "AccountName": accountInfo.accountNameTextBox.Focus(); break;
                case "Username": accountInfo.usernameTextBox.Focus(); break;
                case "Password": ((UIElement)accountInfo.passwordTextBox.Content).Focus(); break;
                case "ServerAddress": accountInfo.serverAddressTextBox.Focus(); break;
                case "Printer":
                case "Printers": accountInfo.printerComboBox.Focus(); break;
                case "Archive": options.archiveMailboxTextBox.Focus(); break;
                case "FileFormat": options.fileFormatTextBox.Focus(); break;
            }
        }
    }
}

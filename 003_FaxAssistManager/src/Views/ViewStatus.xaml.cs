using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FaxAssistManager.UserControls;
using FaxAssistManager.ViewModels;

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
            ViewModel.ClearSearchText = () => searchTextBox.Clear();
        }

        private ViewStatusViewModel ViewModel
        {
            get { return (ViewStatusViewModel)DataContext; }
        }

        // The handlers below hand the window's events to the view model's commands.
        private void FaxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.OnLoadedCommand.Execute(null);
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of the grids inside the tabs bubble up here too.
            if (e.OriginalSource == tabControl)
            {
                ViewModel.TabSelectionChangeCommand.Execute(null);
            }
        }

        private void SwitchButton_Switched(object sender, SwitchedEventArgs e)
        {
            ViewModel.SwitchedCommand.Execute(e);
        }

        /// <summary>
        /// Keeps SelectedRecords (what reprocess and delete act on) equal to the failed grid's selection.
        /// </summary>
        private void RadGridFailedFaxes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (object item in e.RemovedItems)
            {
                ViewModel.SelectedRecords.Remove(item);
            }

            foreach (object item in e.AddedItems)
            {
                ViewModel.SelectedRecords.Add(item);
            }
        }

        /// <summary>
        /// Pressing a cell of the grid selects that row alone unless it is selected already, so an
        /// unselected row is checked on press (before that) and a selected one unchecked on release.
        /// </summary>
        private void RowCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            checkBox.ClickMode = checkBox.IsChecked == true ? ClickMode.Release : ClickMode.Press;
        }

        /// <summary>
        /// Shows only the rows of the current grid that hold the search text in any column.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataTable table = tabControl.SelectedIndex == 0 ? ViewModel.ProcessingDataTable : ViewModel.FailedDataTable;
            if (tabControl.SelectedIndex > 1 || table == null)
            {
                return;
            }

            string text = Regex.Replace(searchTextBox.Text, @"[\[\]*%]", "[$0]").Replace("'", "''");
            table.DefaultView.RowFilter = text.Length == 0 ? string.Empty : string.Join(" OR ", table.Columns.Cast<DataColumn>()
                .Select(column => "CONVERT([" + column.ColumnName.Replace("]", "\\]") + "], 'System.String') LIKE '*" + text + "*'"));
            ViewModel.SearchFilterChanged(table.DefaultView.Count);
        }
    }
}

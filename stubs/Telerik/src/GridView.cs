// Stand-in for the Telerik grid view (RadGridView, its columns and rows): a WPF DataGrid whose rows are GridViewRow.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    public class RadGridView : DataGrid
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new GridViewRow();
        }
    }

    /// <summary>A column laid out by its CellTemplate (such as a check box column).</summary>
    public class GridViewColumn : DataGridTemplateColumn
    {
    }

    /// <summary>A text column showing the value named by DataMemberBinding.</summary>
    public class GridViewDataColumn : DataGridTextColumn
    {
        public BindingBase DataMemberBinding
        {
            get { return Binding; }
            set { Binding = value; }
        }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewRow : DataGridRow
    {
        /// <summary>The grid that holds this row.</summary>
        public DataGrid GridViewDataControl
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as DataGrid; }
        }
    }
}

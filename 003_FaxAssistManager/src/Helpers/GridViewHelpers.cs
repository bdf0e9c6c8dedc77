using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace FaxAssistManager.Helpers
{
    /// <summary>
    /// Check box selection of the rows of a grid (the failed faxes).
    /// </summary>
    public static class GridViewHelpers
    {
        /// <summary>
        /// Selects or unselects the row whose box was clicked. With Shift held, selects every row from the row
        /// clicked before (startIndex) to this one, in place of the previous Shift range (shiftSelectionItems).
        /// </summary>
        public static void ProcessRowChecked(RadGridView radGridView, GridViewRow gridViewRow, DataTable dataTable, ref int startIndex, ref List<object> shiftSelectionItems)
        {
            object item = gridViewRow.DataContext;
            int index = radGridView.Items.IndexOf(item);
            if (dataTable == null || index < 0)
            {
                return;
            }

            if (startIndex >= 0 && startIndex < radGridView.Items.Count && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                foreach (object selected in shiftSelectionItems ?? new List<object>())
                {
                    radGridView.SelectedItems.Remove(selected);
                }

                shiftSelectionItems = new List<object>();
                for (int i = Math.Min(startIndex, index); i <= Math.Max(startIndex, index); i++)
                {
                    shiftSelectionItems.Add(radGridView.Items[i]);
                    if (!radGridView.SelectedItems.Contains(radGridView.Items[i]))
                    {
                        radGridView.SelectedItems.Add(radGridView.Items[i]);
                    }
                }

                return;
            }

            if (radGridView.SelectedItems.Contains(item))
            {
                radGridView.SelectedItems.Remove(item);
            }
            else
            {
                radGridView.SelectedItems.Add(item);
            }

            startIndex = index;
            shiftSelectionItems = null;
        }

        /// <summary>Selects every row, or none.</summary>
        public static void ProcessSelectAllChecked(RadGridView radGridView, bool isChecked)
        {
            if (isChecked)
            {
                radGridView.SelectAll();
            }
            else
            {
                radGridView.UnselectAll();
            }
        }
    }
}

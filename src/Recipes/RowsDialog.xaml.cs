/*
 * Builds a dialog whose header is the given title and whose body stacks one row view per entry, in
 * the order given, with a gap above every row after the first.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes {
    /// <summary>
    /// Popup window showing a header and a list of rows.
    /// </summary>
    public partial class RowsDialog : DialogWindow {
        public RowsDialog(string _title, IEnumerable<RowItem> _entries) {
            InitializeComponent();
            Header = _title;
            AutomationExtensions.SetAutomationId(CloseButton, ResourceStrings.Lookup(168528));

            foreach (var _entry in _entries) {
                var _row = ViewFactory.Row(_entry, Strings.FilterByDateText);
                // The child count is checked before the add, so only the first row keeps its
                // default margin and the list starts flush with the top.
                if (Rows.Children.Count > 0) {
                    _row.Margin = new Thickness(0, 18, 0, 0);
                }
                _ = Rows.Children.Add(_row);
            }
        }

        private void Close(object _sender, RoutedEventArgs _e) {
            Close();
        }
    }
}

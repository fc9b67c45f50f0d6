/*
 * Dialog whose add button calls the embedded tree editor's AddItem, after tagging the button and
 * the editor with automation ids looked up from resource strings.
 */
using Telerik.Windows.Controls;
using System.Windows;

namespace Recipes
{
    public partial class AddItemDialog : DialogWindow
    {
        #region Events

        public AddItemDialog()
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(AddButton, ResourceStrings.Lookup(87681));
            AutomationExtensions.SetAutomationId(TreeEditor, ResourceStrings.Lookup(87384));
        }

        private void OnAddClicked(object sender, RoutedEventArgs e)
        {
            TreeEditor.AddItem();
        }

        #endregion
    }
}

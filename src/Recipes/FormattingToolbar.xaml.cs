/*
 * Attaches a formatting toolbar to a text editor and keeps that editor's text formatted. Setting
 * PanelBarItem finds the editor: the item's first entry if it is a TextBox, or else the first
 * TextBox inside it if that entry is a Panel. Setting it also hooks focus events, so the toolbar
 * appears when the editor gains focus (if the setting allows) and collapses when focus leaves.
 * ControlLoaded then adds command bindings and the TextChanged hook, but only if the editor was
 * already found by then. The buttons either wrap the selection in markers, toggle list prefixes
 * through TextEditing, or insert escaped names and values at the caret. Buttons that don't fit the
 * width move into an overflow menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Recipes
{
    /// <summary>
    /// Interaction logic for FormattingToolbar.xaml
    /// </summary>
    public partial class FormattingToolbar : ViewBase
    {
        /// <summary>
        /// Setting this property is what connects the toolbar to an editor, through
        /// OnParentPanelChanged.
        /// </summary>
        public static readonly DependencyProperty PanelBarItemProperty =
            DependencyProperty.Register(
                ResourceStrings.Lookup(81045),
                typeof(RadPanelBarItem),
                typeof(FormattingToolbar),
                new PropertyMetadata(null, OnParentPanelChanged));

        /// <summary>
        /// If the new value is not a RadPanelBarItem, or no TextBox is found, the toolbar keeps its
        /// current editor and handlers.
        /// </summary>
        private static void OnParentPanelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is RadPanelBarItem panelBarItem)
            {
                object firstItem = panelBarItem.Items.Count > 0 ? panelBarItem.Items[0] : null;
                System.Windows.Controls.TextBox textBox = firstItem as System.Windows.Controls.TextBox
                    ?? (firstItem as System.Windows.Controls.Panel)?.Children.OfType<System.Windows.Controls.TextBox>().FirstOrDefault();
                if (textBox != null)
                {
                    (d as FormattingToolbar).EditorTextBox = textBox;
                    (d as FormattingToolbar).SubscribeFocusEvents();
                }
            }
        }

        /// <summary>
        /// Null until OnParentPanelChanged finds a text box; ControlLoaded, FormatWholeText and
        /// ApplyListFormat return early while it is null.
        /// </summary>
        private System.Windows.Controls.TextBox editorTextBox;
        public System.Windows.Controls.TextBox EditorTextBox
        {
            get { return editorTextBox; }
            set { editorTextBox = value; }
        }

        public RadPanelBarItem PanelBarItem
        {
            get { return (RadPanelBarItem)GetValue(PanelBarItemProperty); }
            set { SetValue(PanelBarItemProperty, value); }
        }

        /// <summary>
        /// Width of one button plus its left and right margins, measured once from the first
        /// button; 0 means it has not been measured yet.
        /// </summary>
        private double buttonWidth;
        /// <summary>
        /// Last editor text seen by OnTextChanged; null before the first change, so the first
        /// change is recorded and not compared.
        /// </summary>
        private string recordText;
        /// <summary>
        /// True only while OnTextChanged writes its own rewrite back into the editor, so the nested
        /// TextChanged just records the text.
        /// </summary>
        private bool recordLocked;

        public FormattingToolbar()
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(OverflowButton, ResourceStrings.Lookup(81285));
        }

        private void OnDockPanelResized(object sender, SizeChangedEventArgs e)
        {
            OnResizeButtonPanel();
        }

        /// <summary>
        /// Assumes every button is as wide as the first. Take 5 buttons 30 wide whose last right
        /// margin is 2: 5*30-2=148 fits a dock of 150, so all show. In a dock of 100,
        /// floor((100-30)/30)=2 show, leaving one slot free for the overflow button.
        /// </summary>
        private void OnResizeButtonPanel()
        {
            var buttons = ButtonStack.Children.OfType<RadButton>().ToList();

            // A collapsed or not-yet-laid-out first button can't be measured, so visibility stays
            // as it is until a later resize.
            if (buttonWidth == 0.0)
            {
                var firstButton = buttons[0];
                if (firstButton.Visibility != Visibility.Visible
                    || firstButton.ActualWidth == 0)
                {
                    return;
                }
                buttonWidth = firstButton.ActualWidth + firstButton.Margin.Left + firstButton.Margin.Right;
            }

            // The last button's right margin is left out because nothing follows it. The fallback
            // branch keeps one buttonWidth free for the overflow button.
            int numVisibleButtons = buttons.Count * buttonWidth - buttons[buttons.Count - 1].Margin.Right <= ToolbarDock.ActualWidth
                ? buttons.Count
                : Math.Max(0, (int)Math.Floor((ToolbarDock.ActualWidth - buttonWidth) / buttonWidth));

            for (int n = 0; n < buttons.Count; n++)
            {
                buttons[n].Visibility = n < numVisibleButtons ? Visibility.Visible : Visibility.Collapsed;
            }
            OverflowButton.Visibility = numVisibleButtons < buttons.Count ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the menu on every opening from the buttons that are currently collapsed. Each
        /// item copies its button's tooltip, icon source and command, and uses the button as the
        /// command target, so choosing the item runs the command as if the button had been clicked.
        /// </summary>
        private void OnDropDownOpening(object sender, RoutedEventArgs e)
        {
            OverflowMenu.Items.Clear();
            var hiddenButtons = ButtonStack.Children.OfType<RadButton>()
                    .Where((button) => button.Visibility != Visibility.Visible);

            foreach (var button in hiddenButtons)
            {
                var items = OverflowMenu.Items;
                var item = new RadMenuItem();
                item.Header = button.ToolTip;
                item.Icon = new Paprika.Windows.Views.Icon() { Source = (button.Content as Paprika.Windows.Views.Icon).Source };
                item.Command = button.Command;
                item.CommandTarget = button;
                items.Add(item);
            }
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            if (EditorTextBox == null)
            {
                return;
            }
            // These route the editor's copy and paste commands to the two marker wrappers below,
            // and its find command to the toolbar.
            EditorTextBox.CommandBindings.Add(new CommandBinding(EditCommands.CopyCommand, OnCopyCommandExecuted));
            EditorTextBox.CommandBindings.Add(new CommandBinding(EditCommands.PasteCommand, OnPasteCommandExecuted));
            EditorTextBox.CommandBindings.Add(new CommandBinding(EditCommands.FindCommand, OnFindCommandExecuted));

            EditorTextBox.TextChanged += OnTextChanged;
        }

        /// <summary>
        /// Compares the previous and current text. When TextEditing.TryBackspaceListItem returns a
        /// rewrite, the text and caret are replaced. Assigning Text raises TextChanged again; under
        /// the lock, that nested call only records the text. The finally block makes sure the lock
        /// is cleared even if the assignment throws.
        /// </summary>
        private void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string current = EditorTextBox.Text ?? "";
            if (recordLocked == true)
            {
                recordText = current;
                return;
            }

            string previous = recordText;
            recordText = current;
            if (previous == null)
            {
                return;
            }

            var result = TextEditing.TryBackspaceListItem(previous, current, EditorTextBox.CaretIndex);
            if (result == null)
            {
                return;
            }
            recordLocked = true;
            try
            {
                EditorTextBox.Text = result.Value.Text;
                EditorTextBox.CaretIndex = result.Value.CaretIndex;
                recordText = EditorTextBox.Text;
            }
            finally
            {
                recordLocked = false;
            }
        }

        /// <summary>
        /// Called from OnParentPanelChanged; each call adds one more pair of handlers.
        /// </summary>
        public void SubscribeFocusEvents()
        {
            EditorTextBox.GotFocus += OnEditorGotFocus;
            EditorTextBox.LostFocus += OnEditorLostFocus;
        }

        private void OnEditorLostFocus(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The toolbar shows only when AppSettings2.ShowFormattingBar2 is true, but losing focus
        /// collapses it in every case.
        /// </summary>
        private void OnEditorGotFocus(object sender, RoutedEventArgs e)
        {
            if (!AppSettings2.ShowFormattingBar2)
            {
                return;
            }
            Visibility = Visibility.Visible;
        }

        // Helpers
        private string SelectedEditorText { get => EditorTextBox.SelectedText; }
        /// <summary>
        /// Applies two replacements in sequence; the second one sees the output of the first.
        /// </summary>
        private string EscapeName(string name)
        {
            return name
                .Replace(ResourceStrings.Lookup(81326), ResourceStrings.Lookup(81324))
                .Replace(ResourceStrings.Lookup(81323), ResourceStrings.Lookup(81321));
        }
        private string EscapeValue(string value)
        {
            return value
                .Replace(ResourceStrings.Lookup(81316), ResourceStrings.Lookup(81314))
                .Replace(ResourceStrings.Lookup(81313), ResourceStrings.Lookup(80991));
        }

        /// <summary>
        /// Trailing whitespace is moved outside the closing marker: with selection "abc  " and
        /// marker "*", the result is "*abc*  ". With an empty selection, or when trimAndIndent is
        /// false, only the opening marker is inserted before the selection.
        /// </summary>
        private void WrapSelection(string marker, bool trimAndIndent = true)
        {
            string selection = SelectedEditorText;
            string closing = "";
            if (trimAndIndent
                && selection.Length > 0)
            {
                closing = marker;
                int numSpaces = selection.Length;
                selection = selection.TrimEnd();
                int trimmed = numSpaces - selection.Length;
                if (trimmed != 0)
                {
                    closing += new string(' ', trimmed);
                }
            }
            string text = marker + selection + closing;
            InsertText(text);
        }
        /// <summary>
        /// Replaces the selection (or inserts at the caret when nothing is selected), then
        /// collapses the selection to just after the inserted text.
        /// </summary>
        private void InsertText(string text)
        {
            int start = EditorTextBox.SelectionStart;
            EditorTextBox.SelectedText = text;
            EditorTextBox.Select(start + text.Length, 0);
        }
        public void ApplyLeadingMarker()
        {
            WrapSelection(ResourceStrings.Lookup(80986));
        }
        public void ApplyTrailingMarker()
        {
            WrapSelection(ResourceStrings.Lookup(80985));
        }
        /// <summary>
        /// The three format buttons map to heading, bullet and numbered lists, in that order.
        /// </summary>
        public void ApplyFirstFormat()
        {
            ApplyListFormat(TextEditing.ListKind.Heading);
        }
        public void ApplySecondFormat()
        {
            ApplyListFormat(TextEditing.ListKind.Bullet);
        }
        public void ApplyThirdFormat()
        {
            ApplyListFormat(TextEditing.ListKind.Numbered);
        }
        /// <summary>
        /// Strips line prefixes across the whole text. If nothing changed, it returns before
        /// assigning, so the text and caret are left as they are.
        /// </summary>
        public void FormatWholeText()
        {
            if (EditorTextBox == null)
            {
                return;
            }
            var result = TextEditing.RemoveLinePrefixes(EditorTextBox.Text, EditorTextBox.CaretIndex);
            if (result.Text == EditorTextBox.Text)
            {
                return;
            }
            EditorTextBox.Text = result.Text;
            EditorTextBox.Select(result.CaretStart, 0);
        }
        /// <summary>
        /// TextEditing.ToggleList works on the whole text with the current selection; the result
        /// replaces all the text and restores the selection it reports.
        /// </summary>
        private void ApplyListFormat(TextEditing.ListKind kind)
        {
            if (EditorTextBox == null)
            {
                return;
            }
            var result = TextEditing.ToggleList(EditorTextBox.Text, EditorTextBox.SelectionStart, EditorTextBox.SelectionLength, kind);
            EditorTextBox.Text = result.Text;
            EditorTextBox.Select(result.CaretStart, result.SelectionLength);
        }
        /// <summary>
        /// Each escaped name is wrapped in a prefix and suffix, and the lines are joined by a
        /// separator. An empty list inserts an empty string, which still deletes any selected text.
        /// </summary>
        public void InsertNameList(List<RecipePhoto> items)
        {
            var lines = new List<string>();
            foreach (RecipePhoto item in items)
            {
                string name = EscapeName(item.Name);
                lines.Add(ResourceStrings.Lookup(80983) + name + ResourceStrings.Lookup(80910));
            }

            string text = string.Join(ResourceStrings.Lookup(80952), lines);
            InsertText(text);
        }
        /// <summary>
        /// The value and name are escaped by different rules before they are placed between three
        /// fixed pieces of text.
        /// </summary>
        public void InsertNamedValue(string name, string value)
        {
            string valueText = EscapeValue(value);
            string nameText = EscapeName(name);
            string text = $"{ResourceStrings.Lookup(81109)}{nameText}{ResourceStrings.Lookup(81107)}{valueText}{ResourceStrings.Lookup(81102)}";
            InsertText(text);
        }
        public void InsertNameReference(Recipe4 recipe)
        {
            string name = EscapeName(recipe.Name);
            string text = ResourceStrings.Lookup(81100) + name + ResourceStrings.Lookup(81093);
            InsertText(text);
        }

        private void OnCopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ApplyLeadingMarker();
        }

        private void OnPasteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ApplyTrailingMarker();
        }

        /// <summary>
        /// Re-executes the find command with the toolbar as target, so handlers up the toolbar's
        /// element tree can handle it.
        /// </summary>
        private void OnFindCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EditCommands.FindCommand.Execute(null, this);
        }
    }

    /// <summary>
    /// Attached property that holds any object, with a null default and no change callback.
    /// </summary>
    public static class TrailingAttachedProperties
    {
        // Using a DependencyProperty as the backing store for Trailing.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TrailingProperty =
            DependencyProperty.RegisterAttached(ResourceStrings.Lookup(66538), typeof(object), typeof(TrailingAttachedProperties), new PropertyMetadata(null));

        public static object GetTrailing(DependencyObject obj)
        {
            return obj.GetValue(TrailingProperty);
        }

        public static void SetTrailing(DependencyObject obj, object value)
        {
            obj.SetValue(TrailingProperty, value);
        }
    }
}

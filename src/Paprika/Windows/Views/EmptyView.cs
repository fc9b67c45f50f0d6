/*
 * Shows a title, description and button, hiding each element whenever its text is set to null or
 * empty, and forwards the button click as the parameterless ButtonClicked event.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Paprika.Windows.Views
{
    public partial class EmptyView : UserControl
    {
        public event Action ButtonClicked;

        public string Title
        {
            get
            {
                return TitleText.Text;
            }
            set
            {
                TitleText.Text = value;
                global::Recipes.UIElementExtensions.SetVisible(TitleText, !string.IsNullOrEmpty(value));
            }
        }

        public string Description
        {
            get
            {
                return DescriptionText.Text;
            }
            set
            {
                DescriptionText.Text = value;
                global::Recipes.UIElementExtensions.SetVisible(DescriptionText, !string.IsNullOrEmpty(value));
            }
        }

        public string ButtonTitle
        {
            get
            {
                // Returns null if Content holds something other than a string.
                return Button.Content as string;
            }
            set
            {
                Button.Content = value;
                global::Recipes.UIElementExtensions.SetVisible(Button, !string.IsNullOrEmpty(value));
            }
        }

        public EmptyView()
        {
            InitializeComponent();
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // With no subscribers the click does nothing.
            ButtonClicked?.Invoke();
        }
    }
}

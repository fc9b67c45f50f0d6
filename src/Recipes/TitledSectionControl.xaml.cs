using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes;

/// <summary>
/// <c>TitledSectionControl</c> represents a custom control that holds a title, a description and a button,
/// and hides each of them when its text is not set.
/// </summary>
public partial class TitledSectionControl : UserControl
{
	/// <summary>
	/// Occurs when the button is clicked.
	/// </summary>
	public event Action ButtonClicked;

	/// <summary>
	/// Initializes a new instance of the <see cref="TitledSectionControl"/>.
	/// </summary>
	public TitledSectionControl()
	{
		InitializeComponent();

		AutomationExtensions.SetAutomationId(actionButton, ResourceStrings.Lookup(110767));
	}

	/// <summary>
	/// Executed when the user clicks the button.
	/// </summary>
	/// <param name="sender">Event sender.</param>
	/// <param name="e">Event args.</param>
	private void Button_OnClick(object sender, RoutedEventArgs e)
	{
		ButtonClicked?.Invoke();
	}

	/// <summary>
	/// Executed when the value of the <see cref="TitleProperty"/> is updated.
	/// </summary>
	/// <param name="d">Event sender.</param>
	/// <param name="e">Event args.</param>
	private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var control = d as TitledSectionControl;
		// Empty and null both hide the title, so assigning "" collapses it rather than leaving a
		// blank line.
		UIElementExtensions.SetVisible(control.TitleText, !string.IsNullOrEmpty(e.NewValue as string));
	}

	/// <summary>
	/// The title text.
	/// </summary>
	public string Title
	{
		get { return (string)GetValue(TitleProperty); }
		set { SetValue(TitleProperty, value); }
	}

	/// <summary>
	/// Register the TitleProperty.
	/// </summary>
	public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(ResourceStrings.Lookup(118531), typeof(string), typeof(TitledSectionControl), new PropertyMetadata(null, OnTitleChanged));

	/// <summary>
	/// Executed when the value of the <see cref="DescriptionProperty"/> is updated.
	/// </summary>
	/// <param name="d">Event sender.</param>
	/// <param name="e">Event args.</param>
	private static void OnDescriptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var control = d as TitledSectionControl;
		UIElementExtensions.SetVisible(control.descriptionText, !string.IsNullOrEmpty(e.NewValue as string));
	}

	/// <summary>
	/// The description text.
	/// </summary>
	public string Description
	{
		get { return (string)GetValue(DescriptionProperty); }
		set { SetValue(DescriptionProperty, value); }
	}

	/// <summary>
	/// Register the DescriptionProperty.
	/// </summary>
	public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(ResourceStrings.Lookup(118589), typeof(string), typeof(TitledSectionControl), new PropertyMetadata(null, OnDescriptionChanged));

	/// <summary>
	/// Executed when the value of the <see cref="ButtonTitleProperty"/> is updated.
	/// </summary>
	/// <param name="d">Event sender.</param>
	/// <param name="e">Event args.</param>
	private static void OnButtonTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var control = d as TitledSectionControl;
		// The button is hidden until it has a caption, so a section without ButtonTitle never
		// raises ButtonClicked from a click.
		UIElementExtensions.SetVisible(control.actionButton, !string.IsNullOrEmpty(e.NewValue as string));
	}

	/// <summary>
	/// The button title text.
	/// </summary>
	public string ButtonTitle
	{
		get { return (string)GetValue(ButtonTitleProperty); }
		set { SetValue(ButtonTitleProperty, value); }
	}

	/// <summary>
	/// Register the ButtonTitleProperty.
	/// </summary>
	public static readonly DependencyProperty ButtonTitleProperty = DependencyProperty.Register(ResourceStrings.Lookup(118577), typeof(string), typeof(TitledSectionControl), new PropertyMetadata(null, OnButtonTitleChanged));
}

/*
 * Dialog that shares either a list of recipes or one cookbook by email. The constructor sets Mode.
 * WindowLoaded then builds the view model and fills the title, subject and description for that
 * mode. Valid addresses typed into the search box become selected contacts. Sending passes the
 * recipe uids or the cookbook uid to ApiClient, then confirms and closes with DialogResult true.
 * When the debug setting is off, sending only shows a message.
 */
namespace Recipes;

using EmailValidation;
using Paprika.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;

public partial class ShareRecipesDialog : DialogWindow, IComponentConnector
{
	private ContactsViewModel? _viewModel;
	
	private List<Recipe4>? Recipes;
	
	private SourceKind Mode;
	private Cookbook? Cookbook;
	
	/// <summary>
	/// Wraps the single recipe in a one-item list so that the multi-recipe path handles it.
	/// </summary>
	public ShareRecipesDialog(Recipe4 recipe) : this(new List<Recipe4> { recipe })
	{
	}
	
	public ShareRecipesDialog(List<Recipe4> recipes)
	{
		Recipes = recipes;
		
		Mode = SourceKind.Website;
		
		InitializeComponent();
		ApplyAutomationIds();
		
		Configure(null, 420, 420);
	}
	
	public ShareRecipesDialog(Cookbook cookbook)
	{
		Cookbook = cookbook;
		
		Mode = SourceKind.Cookbook;
		
		InitializeComponent();
		ApplyAutomationIds();
		
		Configure(null, 420, 420);
	}
	
	private void ApplyAutomationIds()
	{
		AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(69234));
		AutomationExtensions.SetAutomationId(sendButton, ResourceStrings.Lookup(66442));
		AutomationExtensions.SetAutomationId(subjectBox, ResourceStrings.Lookup(66494));
		AutomationExtensions.SetAutomationId(contactSearchBox, ResourceStrings.Lookup(79472));
	}
	
	protected override void WindowLoaded(object sender, RoutedEventArgs e)
	{
		// _viewModel is null until this runs. AddContact and sendButton_Click both dereference it
		// with the null-forgiving operator.
		_viewModel = new();
		
		_viewModel.Load();
		
		DataContext = _viewModel;
		
		if (Mode == SourceKind.Website)
		{
			// With one recipe the subject is its name. With several, for example 3, the subject is
			// FormatEmailCount(3).
			if (Recipes!.Count == 1)
			{
				titleText.Text = Strings.ImageSizeText;
				subjectBox.Text = Recipes[0].DisplayName;
			}
			else
			{
				titleText.Text = Strings.OtherText;
				subjectBox.Text = Strings.FormatEmailCount(Recipes.Count);
			}
			
			Header = Strings.SearchSavedText;
			descriptionText.Text = Strings.ShareLinkText;
		}
		else if (Mode == SourceKind.Cookbook)
		{
			titleText.Text = Strings.Cookbook;
			subjectBox.Text = Cookbook!.DisplayName;
			
			Header = Strings.SendCookbook;
			descriptionText.Text = Strings.ShareEmailText;
		}
	}
	
	private async void sendButton_Click(object sender, RoutedEventArgs e)
	{
		// Adds any valid address still typed in the search box before the recipient count is
		// checked.
		AddContact();
		
		if (!SessionState.AppSettings.IsDebug)
		{
			UIElementExtensions.ShowMessage(this, Strings.SharePinterestText, null);
			
			return;
		}
		
		if (_viewModel!.SelectedContacts!.Count == 0)
		{
			UIElementExtensions.ShowMessage(this, Strings.ShareSocialText, null);
			
			return;
		}
		
		List<string> emails = _viewModel.SelectedContacts.Select(p => p.Email).ToList();
		// This is null in cookbook mode, where Recipes is never set. Likewise, Cookbook?.Uid is
		// null in recipe mode.
		IEnumerable<string>? ids = Recipes?.Select(p => p.Uid);
		
		string? message = messageBox.Text;
		string? title = subjectBox.Text;
		
		// The numeric value of Mode is passed as the share type.
		int type = (int)Mode;
		
		UIElementExtensions.Show(progressBar);
		
		sendButton.IsEnabled = false;
		
		try
		{
			await TaskExtensions.RunAsync(() => ApiClient.Instance.SearchEntries(type, emails, ids, Cookbook?.Uid, message, title));
		}
		catch (Exception ex)
		{
			TraceLog.LogError(ResourceStrings.Lookup(89795), ex);
			
			// When PurchaseWindow handles the exception, the raw message is not shown. In either
			// case the dialog stays open.
			if (!PurchaseWindow.ShowForException(ex, this, SearchResultKind.Other))
			{
				UIElementExtensions.ShowMessage(this, ex.Message, null);
			}
			
			// Returning here still runs finally, so the progress bar hides and the button
			// re-enables on failure too.
			return;
		}
		finally
		{
			UIElementExtensions.Hide(progressBar);
			
			sendButton.IsEnabled = true;
		}
		
		// Reached only after a successful call. Lists every recipient, joined by a looked-up
		// separator, before closing.
		await UIElementExtensions.ShowInfoAsync(this, string.Format(Strings.ShareTwitterText, string.Join(ResourceStrings.Lookup(89831), emails)), Strings.ShareFacebookText, null);
		
		DialogResult = true;
		
		Close();
	}
	
	private void cancelButton_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
		
		Close();
	}
	
	private void contactSearchBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
	{
		if (e.Key == System.Windows.Input.Key.Enter)
		{
			AddContact();
		}
	}
	
	private void contactSearchBox_LostFocus(object sender, RoutedEventArgs e)
	{
		AddContact();
	}
	
	private void AddContact()
	{
		// Text that fails validation is not added, but the box is cleared anyway, so invalid text
		// is discarded. No duplicate check is made, so an address entered twice is added twice.
		if (EmailValidator.Validate(contactSearchBox.SearchText, false, false))
		{
			_viewModel!.SelectedContacts!.Add(new Contact() { Email = contactSearchBox.SearchText });
		}
		
		contactSearchBox.SearchText = "";
	}
}

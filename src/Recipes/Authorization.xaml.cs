/*
 * Hosts seven child views and keeps at most one visible, switching between them in response to
 * events the children raise. ShowView is the single place that maps a ProfileField value to a
 * visible view, and every event handler just picks a value for it. On Initialized the starting
 * view depends on the debug setting, and all child events are subscribed there. When ResultsView
 * becomes visible after it has loaded, its status is refreshed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
    public partial class ViewModeSwitcher : UserControl
    {
        /// <summary>
        /// Automation IDs are assigned after InitializeComponent because the named child elements
        /// exist only once it has run.
        /// </summary>
        public ViewModeSwitcher()
        {
            this.InitializeComponent();
            AutomationExtensions.SetAutomationId(PreviewView, ResourceStrings.Lookup(68653));
            AutomationExtensions.SetAutomationId(FilterView, ResourceStrings.Lookup(68818));
            AutomationExtensions.SetAutomationId(SortView, ResourceStrings.Lookup(68803));
            AutomationExtensions.SetAutomationId(DetailView, ResourceStrings.Lookup(68844));
            AutomationExtensions.SetAutomationId(ItemListView, ResourceStrings.Lookup(68760));
            AutomationExtensions.SetAutomationId(SearchPanel, ResourceStrings.Lookup(68751));
        }
        /// <summary>
        /// Handlers are attached here rather than in the constructor, so any child event raised
        /// before Initialized fires is not routed to ShowView.
        /// </summary>
        void ViewModeSwitcher_Initialized(object sender, EventArgs e)
        {
            // Debug builds start on ItemListView (Name); otherwise the start is ResultsView
            // (Email).
            ShowView(SessionState.AppSettings.IsDebug ? ProfileField.Name : ProfileField.Email);
            ItemListView.ForgotPasswordRequested += new EventHandler(ItemListView_ForgotPasswordRequested);
            ItemListView.UpgradeRequested += new EventHandler(ItemListView_UpgradeRequested);
            ItemListView.LoginSucceeded += new EventHandler(ItemListView_LoginSucceeded);
            DetailView.Cancelled += new EventHandler(DetailView_Cancelled);
            DetailView.LoginSucceeded += new EventHandler(DetailView_LoginSucceeded);
            SearchPanel.Cancelled += new EventHandler(SearchPanel_Cancelled);
            SearchPanel.Completed += new EventHandler(SearchPanel_Completed);
            ResultsView.Refreshed += new EventHandler(ResultsView_Refreshed);
            ResultsView.UpgradeRequested += new EventHandler(ResultsView_UpgradeRequested);
            ResultsView.RestoreRequested += new EventHandler(ResultsView_RestoreRequested);
            ResultsView.ManageRequested += new EventHandler(ResultsView_ManageRequested);
            FilterView.Cleared += new EventHandler(FilterView_Cleared);
            FilterView.ResetCompleted += new EventHandler(FilterView_ResetCompleted);
            PreviewView.LoggedIn += new EventHandler(PreviewView_LoggedIn);
            PreviewView.Cleared += new EventHandler(PreviewView_Cleared);
            SortView.PasswordChanged += new EventHandler(SortView_PasswordChanged);
            SortView.Cleared += new EventHandler(SortView_Cleared);
        }
        /// <summary>
        /// Avatar maps to SearchPanel in ShowView, so this request shows the search panel.
        /// </summary>
        void ItemListView_ForgotPasswordRequested(object sender, EventArgs e)
        {
            ShowView(ProfileField.Avatar);
        }
        /// <summary>
        /// Phone maps to DetailView.
        /// </summary>
        void ItemListView_UpgradeRequested(object sender, EventArgs e)
        {
            ShowView(ProfileField.Phone);
        }
        void ItemListView_LoginSucceeded(object sender, EventArgs e)
        {
            ShowView(ProfileField.Email);
        }
        /// <summary>
        /// Returning with Name shows ItemListView again.
        /// </summary>
        void DetailView_Cancelled(object sender, EventArgs e)
        {
            ShowView(ProfileField.Name);
        }
        void DetailView_LoginSucceeded(object sender, EventArgs e)
        {
            ShowView(ProfileField.Email);
        }
        /// <summary>
        /// Both outcomes of SearchPanel lead back to ItemListView.
        /// </summary>
        void SearchPanel_Completed(object sender, EventArgs e)
        {
            ShowView(ProfileField.Name);
        }
        void SearchPanel_Cancelled(object sender, EventArgs e)
        {
            ShowView(ProfileField.Name);
        }
        void ResultsView_Refreshed(object sender, EventArgs e)
        {
            ShowView(ProfileField.Name);
        }
        /// <summary>
        /// Bio maps to FilterView.
        /// </summary>
        void ResultsView_UpgradeRequested(object sender, EventArgs e)
        {
            ShowView(ProfileField.Bio);
        }
        /// <summary>
        /// Website maps to SortView.
        /// </summary>
        void ResultsView_ManageRequested(object sender, EventArgs e)
        {
            ShowView(ProfileField.Website);
        }
        /// <summary>
        /// Location maps to PreviewView.
        /// </summary>
        void ResultsView_RestoreRequested(object sender, EventArgs e)
        {
            ShowView(ProfileField.Location);
        }
        /// <summary>
        /// Every FilterView, PreviewView and SortView outcome returns to ResultsView via Email,
        /// which also triggers RefreshStatus.
        /// </summary>
        void FilterView_ResetCompleted(object sender, EventArgs e)
        {
            ShowView(ProfileField.Email);
        }
        void FilterView_Cleared(object sender, EventArgs e)
        {
            ShowView(ProfileField.Email);
        }
        void PreviewView_LoggedIn(object sender, EventArgs e)
        {
            ShowView(ProfileField.Email);
        }
        void PreviewView_Cleared(object sender, EventArgs e)
        {
            ShowView(ProfileField.Email);
        }
        void SortView_PasswordChanged(object sender, EventArgs e)
        {
            ShowView(ProfileField.Email);
        }
        void SortView_Cleared(object sender, EventArgs e)
        {
            ShowView(ProfileField.Email);
        }
        /// <summary>
        /// Each line compares z with one value, so one call updates all seven views. For example, z
        /// = Bio leaves only FilterView visible. A value outside these seven hides them all.
        /// </summary>
        void ShowView(ProfileField z)
        {
            UIElementExtensions.SetVisible(ResultsView, z == ProfileField.Email);
            UIElementExtensions.SetVisible(ItemListView, z == ProfileField.Name);
            UIElementExtensions.SetVisible(DetailView, z == ProfileField.Phone);
            UIElementExtensions.SetVisible(SearchPanel, z == ProfileField.Avatar);
            UIElementExtensions.SetVisible(FilterView, z == ProfileField.Bio);
            UIElementExtensions.SetVisible(PreviewView, z == ProfileField.Location);
            UIElementExtensions.SetVisible(SortView, z == ProfileField.Website);
            // The IsLoaded check skips RefreshStatus when ResultsView is shown before it has
            // loaded, such as the first call from Initialized.
            if (z == ProfileField.Email && ResultsView.IsLoaded)
            {
                ResultsView.RefreshStatus();
            }
        }
    }
}

/*
 * Saves window bounds, grid column widths and the selected category into app settings, with each
 * entry named by a Key member. Restoring reads them back, clamps sizes and positions, and logs
 * failures instead of throwing. The file also replaces some localized strings and sets automation
 * names on RadWindow template parts when those windows load. It shows one short-lived toast at a
 * time, with a fade in and a timed fade out, using a static popup and timer shared across calls.
 * It also reorders a flat list after a tree drag-and-drop move, and reports UI stalls by measuring
 * how late a dispatcher timer ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;

namespace Recipes
{
	/// <summary>
	/// Singleton reached through Instance. Each method reads or writes one settings entry, whose
	/// name is the matching Key member's ToString().
	/// </summary>
	internal class LayoutStateManager
	{
		/// <summary>
		/// Lazy defers construction until the first access of Instance and, in its default mode,
		/// builds the object only once even under concurrent access.
		/// </summary>
		private static readonly Lazy<LayoutStateManager> instance = new Lazy<LayoutStateManager>(() => new LayoutStateManager());

		public static LayoutStateManager Instance
		{
			get
			{
				return instance.Value;
			}
		}

		public void ClearAllSavedStates()
		{
			// Removes the entry for every Key name, so every later restore finds nothing and
			// leaves controls at their defaults.
			Enum.GetNames(typeof(Key)).ToList().ForEach(key => AppSettings2.RemoveKey(key));
		}

		public void SaveMainWindow()
		{
			var shell = ((MainApplication)Application.Current).Shell;
			SaveWindowState(Key.MainWindowState, shell);
		}

		public void RestoreMainWindow()
		{
			var shell = ((MainApplication)Application.Current).Shell;
			RestoreWindowState(Key.MainWindowState, shell, true);
		}

		/// <summary>
		/// Left and Top are clamped to zero and the size is raised to the minimums before storing.
		/// Maximized is stored as 1 or 0 so it fits the double-valued dictionary.
		/// </summary>
		public void SaveWindowState(Key key, RadWindow window)
		{
			try
			{
				var values = new Dictionary<string, double>()
				{
					[ResourceStrings.Lookup(122841)] = Math.Max(window.Left, 0d),
					[ResourceStrings.Lookup(122849)] = Math.Max(window.Top, 0d),
					[ResourceStrings.Lookup(122781)] = Math.Max(window.Width, window.MinWidth),
					[ResourceStrings.Lookup(122775)] = Math.Max(window.Height, window.MinHeight),
					[ResourceStrings.Lookup(122766)] = window.WindowState == System.Windows.WindowState.Maximized ? 1 : 0
				};
				AppSettings2.SetValue(key.ToString(), values);
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(122756) + ex.Message);
			}
		}

		/// <summary>
		/// Returns without change if nothing was saved. A missing or non-numeric value throws into
		/// the catch, which logs it; any properties already assigned keep their new values.
		/// </summary>
		public void RestoreWindowState(Key key, RadWindow window, bool restorePosition)
		{
			try
			{
				JObject values = AppSettings2.GetValue<JObject>(key.ToString(), null);
				if (values == null)
				{
					return;
				}

				window.Width = Math.Max((double)values[ResourceStrings.Lookup(122423)], window.MinWidth);
				window.Height = Math.Max((double)values[ResourceStrings.Lookup(122559)], window.MinHeight);
				window.WindowState = (double)values[ResourceStrings.Lookup(120618)] == 1d ? System.Windows.WindowState.Maximized : System.Windows.WindowState.Normal;

				// Clamps the position so the window ends inside the primary screen. For example, a
				// saved left of 1800 with width 400 on a 1920-wide screen gives 2200 > 1920, so
				// left becomes 1520.
				if (restorePosition)
				{
					double left = Math.Max((double)values[ResourceStrings.Lookup(120798)], 0d);
					if (left + window.Width > SystemParameters.PrimaryScreenWidth)
					{
						left = SystemParameters.PrimaryScreenWidth - window.Width;
					}
					window.Left = left;

					double top = Math.Max((double)values[ResourceStrings.Lookup(120795)], 0d);
					if (top + window.Height > SystemParameters.PrimaryScreenHeight)
					{
						top = SystemParameters.PrimaryScreenHeight - window.Height;
					}
					window.Top = top;
				}
				else
				{
					// Without a restored position, the window is centered on its owner instead.
					window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				}
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(123186) + ex.Message);
			}
		}

		/// <summary>
		/// Stores one entry per ColumnDefinition in grid order, with the unit type saved as its
		/// enum name. Pixel widths are raised to the column's MinWidth; star and auto values are
		/// stored as they are.
		/// </summary>
		public void SaveColumnWidths(Key key, Grid grid)
		{
			try
			{
				var columns = new List<Dictionary<string, object>>();
				foreach (ColumnDefinition column in grid.ColumnDefinitions)
				{
					var values = new Dictionary<string, object>();
					values[ResourceStrings.Lookup(123000)] = column.Width.GridUnitType.ToString();
					if (column.Width.GridUnitType == GridUnitType.Pixel)
					{
						values[ResourceStrings.Lookup(129732)] = Math.Max(column.Width.Value, column.MinWidth);
					}
					else
					{
						values[ResourceStrings.Lookup(129732)] = column.Width.Value;
					}
					columns.Add(values);
				}
				AppSettings2.SetValue(key.ToString(), columns);
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(129790) + ex.Message);
			}
		}

		/// <summary>
		/// Applies saved entries by position, so it runs only when the saved count equals the
		/// current column count. On a mismatch it logs and changes nothing.
		/// </summary>
		public void RestoreColumnWidths(Key key, Grid grid)
		{
			try
			{
				var columns = AppSettings2.GetValue<List<Dictionary<string, object>>>(key.ToString(), null);
				if (columns == null)
				{
					return;
				}
				if (columns.Count != grid.ColumnDefinitions.Count)
				{
					TraceLog.LogError(ResourceStrings.Lookup(129681));
					return;
				}

				int index = 0;
				foreach (var values in columns)
				{
					double width = (double)values[ResourceStrings.Lookup(129358)];
					// If parsing fails, unitType keeps the enum default, GridUnitType.Auto.
					Enum.TryParse((string)values[ResourceStrings.Lookup(129352)], out GridUnitType unitType);
					grid.ColumnDefinitions[index].Width = new GridLength(width, unitType);
					index++;
				}
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(69371) + ex.Message);
			}
		}

		/// <summary>
		/// Stores only resizable columns and keys each by UniqueName, so restoring does not depend
		/// on column order or count.
		/// </summary>
		public void SaveColumnWidths(Key key, RadGridView gridView)
		{
			try
			{
				var columns = new List<Dictionary<string, object>>();
				foreach (Telerik.Windows.Controls.GridViewColumn column in gridView.Columns)
				{
					if (column.IsResizable)
					{
						var values = new Dictionary<string, object>()
						{
							[ResourceStrings.Lookup(69304)] = column.UniqueName,
							[ResourceStrings.Lookup(69295)] = column.Width.Value,
							[ResourceStrings.Lookup(69289)] = column.Width.UnitType.ToString()
						};
						columns.Add(values);
					}
				}
				AppSettings2.SetValue(key.ToString(), columns);
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(68958) + ex.Message);
			}
		}

		/// <summary>
		/// Matches saved entries to columns by UniqueName. Entries whose column is absent or no
		/// longer resizable are skipped.
		/// </summary>
		public void RestoreGridColumns(Key key, RadGridView gridView)
		{
			try
			{
				var columns = AppSettings2.GetValue<List<Dictionary<string, object>>>(key.ToString(), null);
				if (columns == null)
				{
					return;
				}

				foreach (var values in columns)
				{
					string uniqueName = (string)values[ResourceStrings.Lookup(67869)];
					double width = (double)values[ResourceStrings.Lookup(67842)];
					Enum.TryParse((string)values[ResourceStrings.Lookup(70332)], out GridViewLengthUnitType unitType);
					var column = gridView.Columns[uniqueName];
					if (column != null && column.IsResizable)
					{
						column.Width = new GridViewLength(width, unitType);
					}
				}
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(70325) + ex.Message);
			}
		}

		/// <summary>
		/// Stores the model's Uid for a model-backed item, or the preset's name for a preset item.
		/// With no CategoryItem selected, nothing is written and the previous value stays.
		/// </summary>
		public void SaveSelectedCategory(CategoryTreeView view)
		{
			var item = view.categoryTree.SelectedItem as CategoryItem;
			if (item == null)
			{
				return;
			}

			string id = "";
			if (item.Model != null)
			{
				id = item.Model.Uid;
			}
			else
			{
				id = SortKindExtensions.GetName(item.Preset);
			}
			AppSettings2.SetValue(Key.SelectedCategoryState.ToString(), id);
		}

		/// <summary>
		/// Reads the saved id, tries to parse it as a preset filter first, and otherwise treats it
		/// as a category name. A category is used only if it exists, its status differs from the
		/// looked-up value, and it belongs to the view's cookbook.
		/// </summary>
		public void RestoreSelectedCategory(CategoryTreeView view)
		{
			string id = AppSettings2.GetValue(Key.SelectedCategoryState.ToString(), "");
			CategoryItem item = null;

			if (!string.IsNullOrEmpty(id))
			{
				if (SortKindExtensions.TryParse(id, out RecipeFilter2 filter))
				{
					item = view.FindCategoryFor(filter);
				}
				else
				{
					RecipeCategory category = Stores.RecipeCategories.FindByName(id);
					if (category != null && category.Status != ResourceStrings.Lookup(69921))
					{
						if (Paprika.Shared.Models.Cookbook.SameCookbook(category.CookbookUid, view.Cookbook?.Uid))
						{
							item = view.FindCategoryFor(category);
						}
					}
				}
			}

			// Falls back to the All filter item. If even that is not found, the current selection
			// is left unchanged.
			if (item == null)
			{
				item = view.FindCategoryFor(RecipeFilter2.All);
			}
			if (item == null)
			{
				return;
			}
			view.categoryTree.SelectedItem = item;
			view.categoryTree.BringItemIntoView(item);
		}

		/// <summary>
		/// Member names become the settings names, so renaming a member leaves its saved state
		/// unreachable.
		/// </summary>
		public enum Key
		{
			MainWindowState = 0,
			ChooseIngredientsWindowState = 1,
			ChooseCategoriesWindowsState = 2,
			SelectedCategoryState = 3,
			ExpandedCategoriesState = 4,
			NavSplitViewState = 5,
			RecipesSplitViewState = 6,
			GroceriesSplitViewState = 7,
			MenusSplitViewState = 8,
			SharingSplitViewState = 9,
			PantrySplitViewState = 10,
			RecipesGridViewState = 11,
			PantryGridViewState = 12,
			GroceryGridViewState = 13,
		}
	}

	/// <summary>
	/// Maps several lookup keys onto the application's own strings; any other key falls through to
	/// the base manager.
	/// </summary>
	internal class LocalizationOverrides : LocalizationManager
	{
		public override string GetStringOverride(string key)
		{
			if (key == ResourceStrings.Lookup(70034) || key == ResourceStrings.Lookup(79425) || key == ResourceStrings.Lookup(79381))
			{
				return Strings.PostalCodeText;
			}
			if (key == ResourceStrings.Lookup(83076) || key == ResourceStrings.Lookup(89434))
			{
				return Strings.CountryText;
			}
			if (key == ResourceStrings.Lookup(82767) || key == ResourceStrings.Lookup(86614))
			{
				return Strings.LatitudeText;
			}
			if (key == ResourceStrings.Lookup(86595) || key == ResourceStrings.Lookup(86636))
			{
				return Strings.LongitudeText;
			}
			if (key == ResourceStrings.Lookup(92634))
			{
				return Strings.LegalText;
			}
			if (key == ResourceStrings.Lookup(92606))
			{
				return Strings.PrivacyText;
			}
			if (key == ResourceStrings.Lookup(70016))
			{
				return Strings.BrandText;
			}
			if (key == ResourceStrings.Lookup(92594))
			{
				return Strings.PrintRecipeText;
			}
			return base.GetStringOverride(key);
		}

		/// <summary>
		/// Registers a class handler, so the Loaded event of every RadWindow instance reaches
		/// OnWindowLoaded.
		/// </summary>
		public static void RegisterLoadedHandler()
		{
			EventManager.RegisterClassHandler(typeof(RadWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
		}

		/// <summary>
		/// Windows without a template have no parts to name, so they are skipped.
		/// </summary>
		static void OnWindowLoaded(object sender, RoutedEventArgs e)
		{
			var window = sender as RadWindow;
			if (window == null || window.Template == null)
			{
				return;
			}
			Name(window, ResourceStrings.Lookup(120424), Strings.PostalCodeText);
			Name(window, ResourceStrings.Lookup(120345), Strings.CountryText);
			Name(window, ResourceStrings.Lookup(120325), Strings.LatitudeText);
			Name(window, ResourceStrings.Lookup(120369), Strings.LongitudeText);
		}

		/// <summary>
		/// Parts that are not found, or are not DependencyObjects, are ignored.
		/// </summary>
		static void Name(RadWindow window, string partName, string automationName)
		{
			var part = window.Template.FindName(partName, window) as DependencyObject;
			if (part != null)
			{
				System.Windows.Automation.AutomationProperties.SetName(part, automationName);
			}
		}
	}

	public partial class ToastPopup : UserControl
	{
		/// <summary>
		/// Fade-in and fade-out durations, and how long a toast stays up: 2 s without a button and
		/// 5 s with one.
		/// </summary>
		static readonly TimeSpan AnimationTime = TimeSpan.FromMilliseconds(120);
		static readonly TimeSpan AnimationTimeBack = TimeSpan.FromMilliseconds(250);
		static readonly TimeSpan AnimationBackDelayNonInteractive = TimeSpan.FromSeconds(2);
		static readonly TimeSpan AnimationBackDelayInteractive = TimeSpan.FromSeconds(5);
		static readonly double PopupHeight = 72d;

		/// <summary>
		/// Shared across all toasts, so showing a new one can close the one before it.
		/// </summary>
		static Popup currentPopup;
		static DispatcherTimer timer;
		public ToastPopup()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Does nothing for empty text, a null element or a hidden element. Hit testing is enabled
		/// only when an action is given, so a passive toast does not block clicks on the element
		/// below it.
		/// </summary>
		public static void ShowToast(string text, FrameworkElement element, string buttonText = null, Action action = null)
        {
			if (string.IsNullOrEmpty(text) || element == null || !element.IsVisible)
            {
				return;
            }
			HideCurrent();
			bool interactable = action != null;

			var content = new ToastPopup();
			content.MessageText.Text = text;
			content.IsHitTestVisible = interactable;

			if (interactable)
            {
				content.CloseButton.Content = buttonText;
				content.CloseButton.Visibility = Visibility.Visible;
				// The button closes the toast first and then runs the caller's action.
				content.CloseButton.Click += delegate
				{
					HideCurrent();
					action();
				};
            }

			// Centered on the element, then pushed down by half its height minus 72. For example,
			// a 400-tall element gives an offset of 128, placing the toast toward the bottom. Any
			// element 144 or shorter gives an offset of 0, leaving the toast centered.
			var popup = new Popup()
			{
				Child = content,
				PlacementTarget = element,
				Placement = PlacementMode.Center,
				VerticalOffset = Math.Max(0, element.ActualHeight / 2 - PopupHeight),
				AllowsTransparency = true,
				StaysOpen = true,
				IsHitTestVisible = interactable,
				Focusable = false,
			};

			currentPopup = popup;
			popup.IsOpen = true;
			content.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new(AnimationTime)));

			AnnounceMessage(content);

			// A new timer is created for each toast. Its tick stops the timer so the fade-out
			// starts only once.
			timer = new DispatcherTimer()
			{
				Interval = interactable ? AnimationBackDelayInteractive : AnimationBackDelayNonInteractive
			};
			timer.Tick += delegate
			{
				timer.Stop();
				FadeOut(popup, content);
			};
			timer.Start();
		}

		/// <summary>
		/// Closes the current toast at once, with no animation. It stops the timer so that an old
		/// tick cannot fade out a toast that has since been replaced.
		/// </summary>
		static void HideCurrent()
        {
			timer?.Stop();
			timer = null;
			if (currentPopup != null)
            {
				currentPopup.IsOpen = false;
				currentPopup = null;
			}
		}

		/// <summary>
		/// Fades from 1 to 0 and closes the popup when done. It clears currentPopup only if it
		/// still points to this popup, so a toast shown during the fade is kept.
		/// </summary>
		static void FadeOut(Popup popup, ToastPopup content)
		{
			DoubleAnimation animation = new(1, 0, new(AnimationTimeBack));
			animation.Completed += delegate
			{
				popup.IsOpen = false;

				if (currentPopup == popup)
				{
					currentPopup = null;
				}
			};
			content.BeginAnimation(OpacityProperty, animation);
		}

		/// <summary>
		/// Raises LiveRegionChanged on the message text so screen readers announce it. Nothing is
		/// raised when no automation client listens for that event.
		/// </summary>
		static void AnnounceMessage(ToastPopup element)
		{
			if (!System.Windows.Automation.Peers.AutomationPeer.ListenerExists(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged))
			{
				return;
			}
			var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(element.MessageText);
			peer?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
		}
    }
	internal class TreeDragHelper
	{
		/// <summary>
		/// Uses a DataTemplate from the application resources. Setting the offset to the start
		/// point keeps the visual where the pointer first grabbed the item.
		/// </summary>
		public static void ApplyDragVisual(DragInitializeEventArgs e, string text)
		{
			e.DragVisual = new DragVisual
			{
				Content = text,
				ContentTemplate = Application.Current.Resources[ResourceStrings.Lookup(67917)] as DataTemplate
			};
			e.DragVisualOffset = e.RelativeStartPoint;
		}
		/// <summary>
		/// Applies a Move drop to the list in place and returns that same list. It returns null for
		/// other drop actions or when there is no target item. For example, with [A,B,C,D] and A
		/// dropped after C: old index 0, new index 2 then 3; after removal [B,C,D] the index
		/// becomes 2; the result is [B,C,A,D].
		/// </summary>
		public static List<object> ReorderTreeItems(DragDropCompletedEventArgs e, List<object> view)
		{
			var tree = Telerik.Windows.DragDrop.DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;

			//Only support REORDERING currently, not drag and dropping to auto nest things
			if (tree != null && tree.DropAction == DropAction.Move)
			{
				var source = tree.DragSourceItem.Item;
				int oldIndex = view.IndexOf(source);

				var target = tree.DropTargetItem?.Item;
				if (target == null)
				{
					return null;
				}
				int newIndex = view.IndexOf(target);

				if (tree.DropPosition == Telerik.Windows.Controls.DropPosition.After)
				{
					//If dropped on the target, insert after rather than in front of
					newIndex++;
				}

				view.RemoveAt(oldIndex);
				if (oldIndex < newIndex)
				{
					//The list has shifted its indices after the removal, so everything
					//behind the removed element has moved forward one spot already.
					newIndex--;
				}
				view.Insert(newIndex, source);
				return view;
			}
			else
			{
				return null;
			}
		}
	}
	/// <summary>
	/// Detects stalls on the dispatcher's thread by checking how late an Input-priority timer ticks
	/// against its 100 ms interval.
	/// </summary>
	internal sealed class UiStallMonitor
	{
		readonly DispatcherTimer timer;
		long currentOperationStart;
		static readonly TimeSpan time = TimeSpan.FromMilliseconds(100d);
		const double deviationTolerance = 150d;
		public UiStallMonitor(Dispatcher dispatcher)
		{
			// This DispatcherTimer constructor starts the timer, so Stop keeps it idle until
			// SetRunning(true) is called.
			timer = new DispatcherTimer(time, DispatcherPriority.Input, OnTick, dispatcher);
			timer.Stop();
		}
		public bool IsRunning
		{
			get
			{
				return timer.IsEnabled;
			}

		}
		/// <summary>
		/// Does nothing if the timer is already in the requested state. Starting resets the
		/// baseline so that time spent stopped is not counted as a stall.
		/// </summary>
		public void SetRunning(bool value)
		{
			if (value == timer.IsEnabled)
			{
				return;
			}

			if (value)
			{
				currentOperationStart = Stopwatch.GetTimestamp();
				timer.Start();
			}
			else
			{
				timer.Stop();
			}
		}

		/// <summary>
		/// Measures the milliseconds since the last tick, or since the start, and moves the
		/// baseline to now. For example, a gap of 320 ms gives a deviation of 220, which is
		/// reported; a gap of 240 ms gives 140, which is below the 150 ms tolerance and is ignored.
		/// </summary>
		void OnTick(object sender, EventArgs e)
		{
			var timestamp = Stopwatch.GetTimestamp();
			var delta = ((timestamp - currentOperationStart) * 1_000d) / Stopwatch.Frequency;
			currentOperationStart = timestamp;

			var deviation = delta - time.TotalMilliseconds;
			if (deviation >= deviationTolerance)
			{
				Profiler.ReportDuration(deviation);
			}
		}
	}
}

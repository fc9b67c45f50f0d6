/*
 * Hosts the main window content: a navigation tree beside a content grid whose panel is switched
 * by ImageQuality key through the KeyedPanelSwitcher base (Show2, GetOrCreateControl,
 * CreateControl). The tree holds a fixed group of view entries, a group of pinned Recipe4 items
 * fed by PinManager, a ShoppingCollection group, and a purchase group shown only outside premium
 * mode. Selecting a view entry switches panels; other nodes open dialogs or apply a recipe and
 * then put the selection back on the current view. Message bus subscriptions let other code
 * request navigation and react to purchase mode changes, and dropping recipes on the pinned group
 * pins them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Threading;
using Paprika.Shared.Billing;
using Paprika.Windows.Timers;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;

namespace Recipes
{
	public partial class MainPage : KeyedPanelSwitcher<ImageQuality>, IPrintable
	{
		/// <summary>
		/// Kept as a field because BuildDropMode compares tree items against this exact instance to
		/// find the pinned group.
		/// </summary>
		private NavigationNode _pinnedGroup;

		/// <summary>
		/// Source for the tree; index 0 must stay the views group, because SelectNavItem reads
		/// NavigationTree.Items[0].
		/// </summary>
		private ObservableCollection<NavigationNode> _items = new ObservableCollection<NavigationNode>();

		/// <summary>
		/// Built once and then added or removed by reference as purchase mode changes. Its single
		/// DefaultOptions child opens the purchase window when chosen.
		/// </summary>
		private NavigationNode _premiumGroup = new NavigationNode
		{
			Name = Strings.FilterByDateText,
			Children = new ObservableCollection<object>(new List<object>
			{
				new DefaultOptions()
			}),
		};

		public MainPage()
		{
			InitializeComponent();
			AutomationExtensions.SetAutomationId(StoreMenuItem, ResourceStrings.Lookup(85290));
			AutomationExtensions.SetAutomationId(Splitter, ResourceStrings.Lookup(85446));
			AutomationExtensions.SetAutomationId(UnpinMenuItem, ResourceStrings.Lookup(85495));
			AutomationExtensions.SetAutomationId(NavigationTree, ResourceStrings.Lookup(85407));
		}

		private void ContentGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			double width = e.NewSize.Width;
			double height = e.NewSize.Height;
			// The clip is rebuilt on every resize. Example at 300 by 200: the figure starts at
			// (0,7), arcs with radius 7 to (7,0), runs to (300,0), (300,200) and (0,200), and
			// closes back to (0,7), so only the top-left corner is rounded.
			StreamGeometry clip = new StreamGeometry();
			using (StreamGeometryContext sgc = clip.Open())
			{
				sgc.BeginFigure(new Point(0.0, 7.0), isFilled: true, isClosed: true);
				sgc.ArcTo(new Point(7.0, 0.0), new Size(7.0, 7.0), 0.0, isLargeArc: false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
				sgc.LineTo(new Point(width, 0.0), isStroked: true, isSmoothJoin: false);
				sgc.LineTo(new Point(width, height), isStroked: true, isSmoothJoin: false);
				sgc.LineTo(new Point(0.0, height), isStroked: true, isSmoothJoin: false);
			}
			// Freezing makes the geometry read-only before it is assigned as the clip.
			clip.Freeze();
			ContentGrid.Clip = clip;
		}

		protected override void ControlInitialized(object sender, EventArgs e)
		{
			base.ControlInitialized(sender, e);
			// The tree is filled before ContentPanel is set and the subscriptions start, so a
			// navigation message that arrives later finds the views group in place.
			BuildFixedMenuItems();

			ContentPanel = ContentGrid;

			MessageBus.Instance.Subscribe<DownloadItem>(OnNavigationRequested);
			MessageBus.Instance.Subscribe<PurchaseModeHolder>(OnLibraryChanged);

			// The handlers are registered with true so they also run for drag events that the tree
			// has already marked handled.
			DragDropManager.AddDragInitializeHandler(NavigationTree, DragInitializeHandler, true);
			DragDropManager.AddDragOverHandler(NavigationTree, DragOverHandler, true);
			DragDropManager.AddDragLeaveHandler(NavigationTree, DragLeaveHandler, true);
			DragDropManager.AddDropHandler(NavigationTree, DropHandler, true);
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);
			LayoutStateManager.Instance.RestoreColumnWidths(LayoutStateManager.Key.NavSplitViewState, RootGrid);

			// Background priority defers building the view until work queued at higher priorities,
			// such as layout, has run.
			Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(BuildInitialView));
		}

		private void BuildInitialView()
		{
			// A view chosen before this runs, for example by a navigation message, is kept; only
			// an empty selection falls back to the startup default.
			if (!SelectedKey.HasValue)
			{
				Show2(GetDefaultNavCommand());
			}

			SelectNavItem();
		}

		protected override void WindowClosing(object sender, CancelEventArgs e)
		{
			base.WindowClosing(sender, e);
			LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.NavSplitViewState, RootGrid);
		}

		private void BuildFixedMenuItems()
		{
			NavigationNode viewsGroup = new NavigationNode
			{
				Name = Strings.DraftText,
				Children = new ObservableCollection<object>()
			};

			viewsGroup.Children.Add(new ItemInfo { Name = Strings.OtherText, View = ImageQuality.Low, IsHome = true, Icon = ResourceStrings.Lookup(85397) });
			viewsGroup.Children.Add(new ItemInfo { Name = Strings.ReviewText, View = ImageQuality.Medium, Icon = ResourceStrings.Lookup(85389) });
			viewsGroup.Children.Add(new ItemInfo { Name = Strings.ApproveText, View = ImageQuality.High, Icon = ResourceStrings.Lookup(85435) });
			viewsGroup.Children.Add(new ItemInfo { Name = Strings.AddressText, View = ImageQuality.Original, Icon = ResourceStrings.Lookup(85420) });
			viewsGroup.Children.Add(new ItemInfo { Name = Strings.RejectText, View = ImageQuality.Thumbnail, Icon = ResourceStrings.Lookup(85417) });
			viewsGroup.Children.Add(new ItemInfo { Name = Strings.ResubmitText, View = ImageQuality.Preview, Icon = ResourceStrings.Lookup(85082) });
			viewsGroup.Children.Add(new ItemInfo { Name = Strings.CookbookTypeText, View = ImageQuality.Full, Icon = ResourceStrings.Lookup(84312) });

			_items.Add(viewsGroup);

			// The pinned group shares PinManager's collection, so pinning and unpinning change the
			// tree directly.
			_pinnedGroup = new NavigationNode { Name = Strings.RetryText, Children = PinManager.Instance.Cookbooks };
			_items.Add(_pinnedGroup);

			NavigationNode settingsGroup = new NavigationNode
			{
				Name = Strings.ThumbnailTargetText,
				Children = new ShoppingCollection()
			};

			_items.Add(settingsGroup);

			// OnLibraryChanged adds or removes this group later when the mode changes.
			if (SubscriptionManager.Instance.CurrentMode != PurchaseMode.Premium)
			{
				_items.Add(_premiumGroup);
			}

			NavigationTree.ItemsSource = _items;
		}

		private void NavigationTree_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Only view entries switch panels; other node types are handled in the preview
			// handler.
			if (NavigationTree.SelectedItem is ItemInfo item)
			{
				Show2(item.View);
			}
		}

		private async void NavigationTree_PreviewSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count > 0)
			{
				object added = e.AddedItems[0];

				// Marking non-view nodes handled keeps the tree selection on the current view
				// entry.
				if (!(added is ItemInfo))
				{
					e.Handled = true;
				}

				// A pinned recipe opens in the Low view. ApplyRecipeAsync is not awaited, and the
				// selection is reset after the current event finishes through a queued
				// RestoreNavSelection call.
				if (added is Recipe4 pin)
				{
					Show2(ImageQuality.Low);

					(GetOrCreateControl(ImageQuality.Low) as RecipeEditHost).ApplyRecipeAsync(pin);

					e.Handled = true;

					Dispatcher.BeginInvoke(new Action(RestoreNavSelection));
				}
				else if (added is TimerViewModel store)
				{
					TimerDialog dialog = new TimerDialog
					{
						Timer = store.Timer,
						Owner = System.Windows.Window.GetWindow(this)
					};

					await dialog.ShowDialogAsync();
				}
				else if (added is AddTimerButton)
				{
					TimerDialog dialog = new TimerDialog
					{
						IsEditView = true,
						Owner = System.Windows.Window.GetWindow(this)
					};

					await dialog.ShowDialogAsync();
				}
				else if (added is DefaultOptions)
				{
					// The purchase window opens without blocking, unlike the timer dialogs above,
					// which are awaited.
					PurchaseWindow window = new PurchaseWindow(Stage.None, false, null, null, false)
					{
						Owner = System.Windows.Window.GetWindow(this)
					};

					window.Show();
				}
			}
		}

		private void DragInitializeHandler(object sender, DragInitializeEventArgs e)
		{
			// Cancelling every drag start means tree nodes cannot be dragged; the tree only
			// accepts drops.
			e.Cancel = true;
		}

		private void DragOverHandler(object sender, DragEventArgs e)
		{
			// The payload is a list of Recipe4 stored under Recipe4.LegacyKey. If the list is
			// missing or empty, the event is left unhandled.
			List<Recipe4> pins = DragDropPayloadManager.GetDataFromObject(e.Data, Recipe4.LegacyKey) as List<Recipe4>;

			if (pins == null || pins.Count == 0)
			{
				return;
			}

			RadTreeViewItem dropZone = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);

			bool mode = BuildDropMode(dropZone);
			// Example: hovering over the pinned group header gives Scroll plus Move and highlights
			// the node; hovering over a view entry gives None and clears the highlight.
			e.Effects = mode ? System.Windows.DragDropEffects.Scroll | System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None;

			if (dropZone != null)
			{
				dropZone.IsDragOver = mode;
			}

			e.Handled = true;
		}

		private void DragLeaveHandler(object sender, DragEventArgs e)
		{
			RadTreeViewItem dropZone = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);
			if (dropZone != null)
			{
				dropZone.IsDragOver = false;
			}
		}

		private void DropHandler(object sender, DragEventArgs e)
		{
			List<Recipe4> pins = DragDropPayloadManager.GetDataFromObject(e.Data, Recipe4.LegacyKey) as List<Recipe4>;

			if (pins == null || pins.Count == 0)
			{
				return;
			}

			RadTreeViewItem dropZone = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e);

			bool mode = BuildDropMode(dropZone);
			if (!mode)
			{
				return;
			}

			foreach (Recipe4 pin in pins)
			{
				// Derived pins are replaced by the stored item fetched by Id. A pin that cannot be
				// found, or that already has a pin state, is skipped, so dropping an already
				// pinned recipe adds nothing.
				Recipe4 savedPin = pin.IsDerived ? Stores.MealGroupService.GetById(pin.Id) : pin;
				if (savedPin != null && (PinManager.Instance.GetPinState(savedPin) == null))
				{
					PinManager.Instance.Pin(savedPin, new PinInfo());
				}
			}

			if (dropZone != null)
			{
				dropZone.IsDragOver = false;
			}

			e.Handled = true;
		}

		private bool BuildDropMode(RadTreeViewItem dropZone)
		{
			// Drops are allowed on the pinned group header or on a Recipe4 node whose parent is
			// that group. Everything else is refused, including the case where no node is found.
			if (dropZone == null)
			{
				return false;
			}

			if (dropZone.Item == _pinnedGroup)
			{
				return true;
			}

			if (dropZone.Item is Recipe4)
			{
				return dropZone.ParentItem?.Item == _pinnedGroup;
			}

			return false;
		}

		private ImageQuality GetDefaultNavCommand()
		{
			// Maps the startup setting to a view key; any unlisted value opens Low, the home
			// entry.
			switch (AppSettings2.StartupScreen2)
			{
				case SortOrder.Descending:
					return ImageQuality.Medium;
				case SortOrder.ByName:
					return ImageQuality.High;
				case SortOrder.ByDate:
					return ImageQuality.Original;
				case SortOrder.ByRating:
					return ImageQuality.Thumbnail;
				case SortOrder.ByTime:
					return ImageQuality.Preview;
				case SortOrder.ByServings:
					return ImageQuality.Full;
				default:
					return ImageQuality.Low;
			}
		}

		private void OnNavigationRequested(DownloadItem request)
		{
			// Switching first makes sure the target control exists before it is fetched below, and
			// SelectNavItem keeps the tree in step.
			Show2(request.Source);
			SelectNavItem();

			if (request.Source == ImageQuality.Medium)
			{
				// For the import view a URL takes priority over IsForced: a URL is processed, and
				// otherwise a forced request only focuses the address box.
				RecipeImportPage importPage = ((RecipeEditHost)GetOrCreateControl(ImageQuality.Medium)).RootContent as RecipeImportPage;
				string url = request.Url;
				if (url != null)
				{
					importPage.ProcessAddress(url);
					return;
				}

				if (request.IsForced)
				{
					importPage.FocusAddressBox();
					return;
				}
			}
			else if (request.Source == ImageQuality.Low)
			{
				// For the Low view the checks run in the order IsRequired, Handler, IsComplete,
				// and the first match decides. For example, a request with both IsRequired and a
				// Handler only opens a panel.
				if (request.IsRequired)
				{
					if (request.IsBackground)
					{
						((RecipeEditHost)GetOrCreateControl(ImageQuality.Low)).ShowEditorPanel(request.Progress, false);
						return;
					}

					((RecipeEditHost)GetOrCreateControl(ImageQuality.Low)).ShowRecipeEditPanel(null, false);
					return;
				}

				if (request.Handler != null)
				{
					((RecipeEditHost)GetOrCreateControl(ImageQuality.Low)).ApplyRecipeAsync(request.Handler);
					return;
				}

				if (request.IsComplete)
				{
					((RecipeEditHost)GetOrCreateControl(ImageQuality.Low)).ResetView();
				}
			}
		}

		private void OnLibraryChanged(PurchaseModeHolder message)
		{
			if (SubscriptionManager.Instance.CurrentMode == PurchaseMode.Premium)
			{
				// The Contains checks make repeated messages harmless; when the group returns it
				// is appended at the end.
				if (_items.Contains(_premiumGroup))
				{
					_items.Remove(_premiumGroup);
				}
			}
			else if (!_items.Contains(_premiumGroup))
			{
				_items.Add(_premiumGroup);
			}
		}

		public bool CanPrint
		{
			get
			{
				// Returns false when there is no current control or it does not implement
				// IPrintable.
				return (CurrentControl as IPrintable)?.CanPrint ?? false;
			}
		}

		public void Print()
		{
			(CurrentControl as IPrintable)?.Print();
		}

		protected override UIElement CreateControl(ImageQuality navCommand)
		{
			// Each key gets a new control of its own type; keys outside these seven give null.
			switch (navCommand)
			{
				case ImageQuality.Low:
					return new RecipeEditHost(new RecipeSplitPage());

				case ImageQuality.Medium:
					return new RecipeEditHost(new RecipeImportPage());

				case ImageQuality.High:
					return new PrintableWindow();

				case ImageQuality.Original:
					return new PantryPage();

				case ImageQuality.Thumbnail:
					return new RecipeEditHost(new MealCalendarPage());

				case ImageQuality.Preview:
					return new RecipeEditHost(new MenusView());

				case ImageQuality.Full:
					return new SharingSplitViewWindow();

				default:
					return null;
			}
		}

		private void SelectNavItem()
		{
			foreach (object o in ((NavigationNode)NavigationTree.Items[0]).Children)
			{
				// Selects the first view entry matching SelectedKey, or the first entry when
				// nothing is selected. For example, SelectedKey High selects the ApproveText
				// entry.
				if (o is ItemInfo item && (item.View == SelectedKey || !SelectedKey.HasValue))
				{
					NavigationTree.SelectedItem = item;
					break;
				}
			}
		}

		private void RadTreeViewItem_OnPrepared(object sender, RadTreeViewItemPreparedEventArgs preparedEventArgs)
		{
			var item = preparedEventArgs.PreparedItem.Item;

			// Gives each tree node an automation name based on its type; nodes of unknown types
			// keep whatever name they had.
			string result = item switch
			{
				NavigationNode group => group.Name,
				ItemInfo info => info.Name,
				Recipe4 pin => pin.DisplayName,
				TimerViewModel store => store.DisplayName,
				AddTimerButton => Strings.SendText,
				DefaultOptions => Strings.EmailReadText,
				_ => null,
			};

			if (result != null)
			{
				AutomationProperties.SetName(preparedEventArgs.PreparedItem, result);
			}
		}

		private void UnpinItem_OnClick(object sender, RoutedEventArgs e)
		{
			// The Recipe4 is found from the tree item containing the clicked element. A derived
			// item is resolved to the stored item by Id before unpinning.
			Recipe4 itemToRemove = RoutedEventArgsExtensions.FindParentOfType<RadTreeViewItem>(e)?.Item as Recipe4;

			if (itemToRemove != null)
			{
				if (itemToRemove.IsDerived)
				{
					itemToRemove = Stores.MealGroupService.GetById(itemToRemove.Id);
				}

				PinManager.Instance.Unpin(itemToRemove);
			}
		}

		private void ContextMenu_OnOpening(object sender, RadRoutedEventArgs e)
		{
			RadTreeViewItem item = ContextMenu.GetClickedElement<RadTreeViewItem>();

			// The unpin and store entries switch visibility by node type; for any other node the
			// opening event is marked handled.
			if (item?.Item is Recipe4)
			{
				UIElementExtensions.SetVisible(UnpinMenuItem, true);
				UIElementExtensions.SetVisible(StoreMenuItem, false);
			}
			else if (item?.Item is TimerViewModel)
			{
				UIElementExtensions.SetVisible(UnpinMenuItem, false);
				UIElementExtensions.SetVisible(StoreMenuItem, true);
			}
			else
			{
				e.Handled = true;
			}
		}

		private void RemovePin_OnClick(object sender, RadRoutedEventArgs e)
		{
			// Same unpin steps as UnpinItem_OnClick, but the node comes from the element the
			// context menu was opened on.
			Recipe4 itemToRemove = ContextMenu.GetClickedElement<RadTreeViewItem>()?.Item as Recipe4;

			if (itemToRemove != null)
			{
				if (itemToRemove.IsDerived)
				{
					itemToRemove = Stores.MealGroupService.GetById(itemToRemove.Id);
				}

				PinManager.Instance.Unpin(itemToRemove);
			}
		}

		private void RemoveStore_OnClick(object sender, RadRoutedEventArgs e)
		{
			TimerViewModel store = ContextMenu.GetClickedElement<RadTreeViewItem>()?.Item as TimerViewModel;

			if (store != null)
			{
				TimerManager.Instance.RemoveTimer(store.Timer, true);
			}
		}

		private void RestoreNavSelection()
		{
			// Wraps SelectNavItem as a parameterless method so it can be queued on the dispatcher.
			SelectNavItem();
		}
	}
}

/*
 * Adds a view model to ViewBase: a fresh TViewModel is created on each load and set as
 * DataContext, then unsubscribed and dropped on unload. It also provides delete confirmation that
 * deletes the entities and publishes a message for each, and a helper that logs how long an
 * ItemsControl takes to settle after its ItemsSource changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace Recipes {
    public class ViewBase<TViewModel> : ViewBase where TViewModel : BoolSortComparer, new() {
        protected TViewModel viewModel;
        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e) {
            base.ControlLoaded(sender, e);
            // A new instance is made on every load, so a view that is unloaded and loaded again
            // starts with a fresh view model. ViewModelLoaded is hooked before DataContext is set.
            viewModel = System.Activator.CreateInstance<TViewModel>();
            ((BoolSortComparer)viewModel).ViewModelLoaded += new System.Action(ViewModelLoaded);
            base.DataContext = (object)viewModel;
        }
        protected override void ControlUnloaded(object sender, System.Windows.RoutedEventArgs e) {
            base.ControlUnloaded(sender, e);
            // Unsubscribe is called only for view models that implement ISubscriptionService.
            ISubscriptionService subscription = (object)viewModel as ISubscriptionService;
            if (subscription != null) {
                subscription.Unsubscribe();
            }
            // Removing with a new delegate for the same method detaches the handler added on load.
            if ((object)viewModel != null) {
                ((BoolSortComparer)viewModel).ViewModelLoaded -= new System.Action(ViewModelLoaded);
            }
            // After unload the field is default, so Fetch called then would fail on a null view
            // model.
            viewModel = default(TViewModel);
        }
        protected virtual void ViewModelLoaded() {
        }
        protected static void WatchItemsSource(System.Windows.Controls.ItemsControl source) {
            string sourceName = ((System.Windows.FrameworkElement)source).Name;
            ((System.ComponentModel.PropertyDescriptor)System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.ItemsControl.ItemsSourceProperty, ((object)source).GetType())).AddValueChanged((object)source, delegate (object d, System.EventArgs h) {
                // The timestamp is taken when the source changes, and Finish is queued at Loaded
                // priority, so the logged time runs until the dispatcher reaches work of that
                // priority after the change. The watcher is never removed.
                long timestamp = Profiler.GetTimestamp();
                ((System.Windows.Threading.DispatcherObject)source).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (System.Delegate)new System.Action(delegate {
                    Profiler.Finish(ResourceStrings.Lookup(175688), sourceName, timestamp);
                }));
            });
        }
        protected virtual void Fetch() {
            viewModel.Load();
        }
        protected virtual void ConfirmDelete<T>(T item, string singleMessage = null, string multipleMessage = null) {
            // A single item is wrapped in a one-element list so both overloads share one
            // confirmation path.
            this.ConfirmDelete<T>(new System.Collections.Generic.List<T>() { item }, singleMessage, multipleMessage);
        }
        protected virtual async void ConfirmDelete<T>(System.Collections.Generic.List<T> items, string singleMessage = null, string multipleMessage = null) {
            // The message depends on the count: one item uses singleMessage or a default text, any
            // other count, zero included, uses multipleMessage or another default.
            // ConfigureAwait(true) resumes on the UI thread before deleting; being async void,
            // exceptions are not returned to the caller.
            if (await MessageDialogs.ConfirmAsync(items.Count == 1 ? (singleMessage ?? global::Recipes.Strings.BrothText) : (multipleMessage ?? global::Recipes.Strings.SeasoningText), global::Recipes.Strings.MarinadeText, null, global::Recipes.Strings.MarinadeText, global::Recipes.Strings.PrivacyText).ConfigureAwait(true)) {
                DeleteObjects<T>(items);
            }
        }
        protected virtual void DeleteObjects<T>(System.Collections.Generic.List<T> items) {
            // Items that are not SyncableEntity are skipped; each entity is deleted and then an
            // ItemAssignment for ListKind.Pantry is published under its runtime type.
            foreach (object obj in items) {
                var eo = obj as SyncableEntity;
                if (eo != null) {
                    eo.DeleteEntity();
                    MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(eo, ListKind.Pantry, true), eo.GetType());
                }
            }
        }
    }
}

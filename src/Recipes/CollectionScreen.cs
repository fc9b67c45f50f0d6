/*
 * Keeps a screen's observable collection in step with items published on a message bus, and works
 * out whether the empty view shows. Load raises a nesting depth and starts bus listening. Items
 * that arrive while any load is in progress are buffered, and OnLoadFinished replays them into the
 * collection, attaches to it through Subscribe, and stops bus listening once the outermost load
 * ends. Unsubscribe marks the screen stopped and drops buffered items, so a load already under way
 * that finishes later neither resubscribes nor replays. syncRoot guards the depth, the buffer, the
 * stopped flag and the listener flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Recipes
{
	public abstract class CollectionScreen<T> : BoolSortComparer, ISubscriptionService where T : IdentifiedModel
	{
		private readonly object syncRoot = new object();
		private NameSortKind<T> collection;
		private List<ItemAssignment> pendingItems;
		/// <summary>
		/// Counts overlapping loads: two nested Load calls give 2, and only the finish that brings
		/// it back to 0 stops bus listening.
		/// </summary>
		private int loadDepth;
		private bool isListening;
		private bool unsubscribed;

		public override bool IsLoading
		{
			get { return loadingState; }
			set
			{
				if (SetField(ref loadingState, value, ResourceStrings.Lookup(103970)))
				{
					UpdateShowEmptyView();
				}
			}
		}

		public NameSortKind<T> Collection
		{
			get { return collection; }
			set
			{
				NameSortKind<T> oldCollection = collection;
				if (oldCollection != null && !ReferenceEquals(oldCollection, value))
				{
					// The closure captures the old collection, so a detach posted to the UI thread
					// still targets it even after the field has changed.
					Action detach = () =>
					{
						oldCollection.UnregisterListener();
						oldCollection.CollectionChanged -= CollectionChanged;
					};
					if (DispatcherHelper.IsOnUiThread())
					{
						detach();
					}
					else
					{
						DispatcherHelper.BeginInvokeOnUi(detach);
					}
				}
				if (SetField(ref collection, value, ResourceStrings.Lookup(115691)))
				{
					UpdateShowEmptyView();
				}
			}
		}

		public override void Load()
		{
			lock (syncRoot)
			{
				loadDepth++;
				unsubscribed = false;
				RegisterListener();
			}
			base.Load();
		}

		protected override void OnLoadFinished()
		{
			List<ItemAssignment> pending = null;
			bool finished;
			bool stopped;
			lock (syncRoot)
			{
				loadDepth--;
				finished = loadDepth == 0;
				stopped = unsubscribed;
				if (!stopped && pendingItems != null)
				{
					pending = new List<ItemAssignment>(pendingItems);
					pendingItems = null;
				}
				if (finished || stopped)
				{
					pendingItems = null;
				}
			}

			if (!stopped)
			{
				Subscribe();
				if (pending != null && Collection != null)
				{
					foreach (ItemAssignment item in pending)
					{
						Collection.OnChanged(item);
					}
				}
			}

			if (finished)
			{
				// Depth is checked again under the lock because a new Load may have started after
				// the first lock was released; unregistering then would lose that load's items.
				lock (syncRoot)
				{
					if (loadDepth == 0)
					{
						UnregisterListener();
					}
				}
			}
			base.OnLoadFinished();
		}

		private void RegisterListener()
		{
			if (isListening)
			{
				return;
			}
			isListening = true;
			MessageBus.Instance.Subscribe<ItemAssignment>(OnItemAdded, typeof(T));
		}

		private void UnregisterListener()
		{
			if (!isListening)
			{
				return;
			}
			isListening = false;
			MessageBus.Instance.Unsubscribe<ItemAssignment>(OnItemAdded, typeof(T));
		}

		private void OnItemAdded(ItemAssignment item)
		{
			lock (syncRoot)
			{
				if (loadDepth > 0)
				{
					if (pendingItems == null)
					{
						pendingItems = new List<ItemAssignment>();
					}
					pendingItems.Add(item);
					return;
				}
			}

			NameSortKind<T> current = Collection;
			if (current == null)
			{
				return;
			}
			current.OnChanged(item);
		}

		public virtual void Subscribe()
		{
			lock (syncRoot)
			{
				unsubscribed = false;
			}
			if (Collection != null)
			{
				Collection.RegisterListener();
				// Removing before adding keeps repeated Subscribe calls from attaching the handler
				// twice.
				Collection.CollectionChanged -= CollectionChanged;
				Collection.CollectionChanged += CollectionChanged;
			}
		}

		public virtual void Unsubscribe()
		{
			lock (syncRoot)
			{
				unsubscribed = true;
				pendingItems = null;
				UnregisterListener();
			}
			if (Collection != null)
			{
				Collection.UnregisterListener();
				Collection.CollectionChanged -= CollectionChanged;
			}
		}

		protected virtual void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			UpdateShowEmptyView();
		}

		protected virtual void UpdateShowEmptyView()
		{
			// Shows the empty view only when not loading and the collection is null or has no
			// items; while loading it stays hidden.
			ShowEmptyView = !IsLoading && (Collection == null || Collection.Count == 0);
		}
	}
}

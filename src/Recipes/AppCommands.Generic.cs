using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Recipes;

/// <summary>
/// Grid rows for a sectioned collection: one row view model per entity (section headers are
/// skipped), kept in the source's order. Rows are kept per key, so a changed source reuses them.
/// </summary>
public class AppCommands<T> : ObservableCollection<T> where T : class {
	private readonly ObservableCollection<object> source;
	private readonly Func<object, object> keySelector;
	private readonly Func<object, T> factory;
	private Dictionary<object, T> rows = new Dictionary<object, T>();

	public AppCommands(ObservableCollection<object> source, Func<object, object> keySelector, Func<object, T> factory) {
		this.source = source;
		this.keySelector = keySelector;
		this.factory = factory;
		Refresh();
		source.CollectionChanged += OnSourceChanged;
	}

	private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e) {
		Refresh();
	}

	private void Refresh() {
		var wanted = new List<T>();
		var next = new Dictionary<object, T>();
		foreach (object item in source) {
			if (item is Group3) {
				continue;
			}
			object key = keySelector(item);
			if (key == null || next.ContainsKey(key)) {
				continue;
			}
			if (!rows.TryGetValue(key, out T row)) {
				row = factory(item);
			}
			next[key] = row;
			wanted.Add(row);
		}
		rows = next;
		for (int i = Count - 1; i >= 0; i--) {
			if (!wanted.Contains(this[i])) {
				RemoveAt(i);
			}
		}
		for (int i = 0; i < wanted.Count; i++) {
			int at = IndexOf(wanted[i]);
			if (at < 0) {
				Insert(i, wanted[i]);
			} else if (at != i) {
				Move(at, i);
			}
		}
	}

	public T FindRow(object item) {
		object key = item == null ? null : keySelector(item);
		return key != null && rows.TryGetValue(key, out T row) ? row : null;
	}

	public T FindViewModel(object item) {
		return FindRow(item);
	}
}

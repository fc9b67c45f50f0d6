using System.Collections.ObjectModel;
using System.Linq;
using Paprika.Windows.Timers;

namespace Recipes
{
    /// <summary>
    /// Children of the navigation tree's timers group: one entry per timer of TimerManager, then the
    /// entry that adds a timer. It is rebuilt whenever the timer list changes.
    /// </summary>
    public class ShoppingCollection : ObservableCollection<object>
    {
        public ShoppingCollection()
        {
            TimerManager.Instance.Timers.CollectionChanged += (sender, e) => Rebuild();
            Rebuild();
        }

        private void Rebuild()
        {
            Clear();
            foreach (TimerEntry timer in TimerManager.Instance.Timers.OfType<TimerEntry>())
            {
                Add(new TimerViewModel(timer));
            }
            Add(new AddTimerButton());
        }
    }
}

/*
 * Wraps a TimerEntry for binding, exposing its display name and a remaining-time string that
 * raises change notifications.
 */
using Recipes;

namespace Paprika.Windows.Timers
{
    public class TimerViewModel : ObservableModel
    {
        public TimerEntry Timer { get; set; }
        public string DisplayName => Timer.DisplayName;

        private string _timeLeftString;
        public string TimeLeftString
        {
            get => _timeLeftString;
            set => SetField(ref _timeLeftString, value);
        }

        public TimerViewModel(TimerEntry timer)
        {
            Timer = timer;
            Update();
        }

        /// <summary>
        /// Copies the timer's formatted remaining time into the observable property, so callers
        /// must invoke it to refresh bindings.
        /// </summary>
        public void Update()
        {
            TimeLeftString = Timer.FormattedRemaining;
        }
    }
    
    public class AddTimerButton
    {
    }
}

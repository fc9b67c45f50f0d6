/*
 * Shows a dialog for a single timer that either wraps an existing TimerEntry or collects a name
 * and duration for a new one, switching between a running view and an edit view. Callers set
 * Timer, or TimerName and Time, before the window loads, because WindowLoaded reads them once to
 * fill the fields. Button clicks go through TimerManager.Instance, and OnTimerTick then relabels
 * the buttons from the timer's state. While the window is open, the manager's Ticked event
 * refreshes the remaining time, and a bus message about a matching TimerEntry closes the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Recipes;
using Telerik.Windows.Controls;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Timers
{
    public partial class TimerDialog
    {
        public string TimerName { get; set; } = Strings.Timer;

        /// <summary>
        /// Default duration in seconds for a new timer, used when Timer is null.
        /// </summary>
        public double Time { get; set; } = 300;

        public TimerEntry Timer { get; set; }

        public bool IsEditView { get; set; }

        public TimerDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            
            HoursLabel.Text = StringUtility.ToLabel(Strings.Hr);
            MinutesLabel.Text = StringUtility.ToLabel(Strings.Min);
            SecondsLabel.Text = StringUtility.ToLabel(Strings.Sec);

            // An existing timer shows its own name and remaining time; otherwise the defaults also
            // seed the edit fields and steppers.
            if (Timer != null)
            {
                NameText.Text = Timer.Name;
                TimeText.Text = Timer.FormattedRemaining;
            }
            else
            {
                NameText.Text = TimerName;                
                TimeText.Text = DurationFormatter.FormatSeconds(Time);
                NameEditText.Text = TimerName;
                HMSFromSeconds(Time);
            }
            
            OnTimerTick();
            SetupView();

            // These subscriptions are removed in WindowUnloaded.
            TimerManager.Instance.Ticked += OnTimerDone;
            MessageBus.Instance.Subscribe<ItemAssignment>(OnNotificationReceived, typeof(TimerEntry));
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            TimerManager.Instance.Ticked -= OnTimerDone;
            MessageBus.Instance.Unsubscribe<ItemAssignment>(OnNotificationReceived, typeof(TimerEntry));
        }

        private void OnResetClicked(object e, RoutedEventArgs f)
        {
            if (Timer != null)
            {
                TimerManager.Instance.ResetTimer(Timer);
                TimeText.Text = Timer.FormattedRemaining;
                OnTimerTick();
            }
        }

        private void StartResume(object e, RoutedEventArgs f)
        {
            // Acts as a toggle: it creates the timer on first use, resumes a timer without a
            // completion date, and pauses one that has a completion date.
            if (Timer == null)
            {
                Timer = TimerManager.Instance.AddTimer(TimerName, Time);
            }
            else if (!Timer.HasCompletionDate)
            {
                // A stopped or paused timer is started or resumed.
                TimerManager.Instance.ResumeTimer(Timer);   
            }
            else
            {
                TimerManager.Instance.PauseTimer(Timer);
            }

            OnTimerTick();
        }

        private void EditTimer(object e, RoutedEventArgs f)
        {
            IsEditView = true;

            // Pausing fixes RemainingSeconds, so the steppers get a value that stops changing
            // while the user edits.
            if (Timer != null)
            {
                // Pause first
                if (Timer.HasCompletionDate)
                {
                    TimerManager.Instance.PauseTimer(Timer);
                }
                NameEditText.Text = Timer.Name;
                HMSFromSeconds(Timer.RemainingSeconds);
            }

            SetupView();
        }

        /// <summary>
        /// Runs on every manager tick, not only at completion, so the displayed remaining time
        /// keeps updating.
        /// </summary>
        private void OnTimerDone(object e, EventArgs f)
        {
            if (Timer != null)
            {
                TimeText.Text = Timer.FormattedRemaining;
            }
        }

        private void OnNotificationReceived(ItemAssignment e)
        {
            // A timer that ends is removed, so its removal is the end notice.
            if (e.Kind == ListKind.Pantry)
            {
                var t = (TimerEntry) e.Target;
                // Closes only when the message's target has the same Id as this dialog's timer.
                if (Timer != null && t.Id == Timer.Id)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Sets button captions from the timer's state: a completion date means running (Pause), a
        /// CurrentTime without one means paused (Resume), and neither means not started (Start).
        /// </summary>
        private void OnTimerTick()
        {
            if (Timer != null)
            {
                if (Timer.HasCompletionDate)
                {
                    StartResumeButton.Content = Strings.PauseTimer;
                }
                else if (Timer.CurrentTime.HasValue)
                {
                    StartResumeButton.Content = Strings.ResumeTimer;
                }
                else
                {
                    StartResumeButton.Content = Strings.Start;    
                }
            }
            
            DoneButton.Content = Timer != null ? Strings.Done : Strings.Start;
            DeleteButton.Content = Timer != null ? Strings.Delete : Strings.Cancel;
        }

        private void SetupView()
        {
            // Exactly one of each pair is visible: edit box or timer box, and the edit-only
            // buttons versus the run-view buttons.
            UIElementExtensions.SetVisible(EditBox, IsEditView);
            UIElementExtensions.SetVisible(TimerBox, !IsEditView);
            
            // Some buttons are for editing
            UIElementExtensions.SetVisible(EditButton, !IsEditView);
            UIElementExtensions.SetVisible(DoneButton, IsEditView);
            UIElementExtensions.SetVisible(StartResumeButton, !IsEditView);
            UIElementExtensions.SetVisible(ResetButton, !IsEditView);
            UIElementExtensions.SetVisible(DeleteButton, IsEditView);
            
            if (IsEditView)
            {
                Title = Timer != null ? Strings.EditTimer : Strings.AddTimer;
            }
            else
            {
                Title = Strings.Timer;
            }
        }

        private void OnDeleteClicked(object e, RoutedEventArgs f)
        {
            // For an existing timer, this removes it through the manager and does not call Close
            // here.
            if (Timer != null)
            {
                TimerManager.Instance.RemoveTimer(Timer, true);
            }
            else
            {
                Close();
            }
        }

        private void OnSaveClicked(object e, RoutedEventArgs f)
        {
            IsEditView = false;
            
            // If it's adding a new one, don't try to edit Timer
            if (Timer == null)
            {
                Timer = TimerManager.Instance.AddTimer(NameEditText.Text, GetSeconds());
                // A duration the timer manager refuses adds no timer, so the edit view stays.
                if (Timer == null) { IsEditView = true; return; }
                NameText.Text = Timer.Name;
                TimeText.Text = Timer.FormattedRemaining;
            }
            else
            {
                TimerManager.Instance.EditTimer(Timer, NameEditText.Text, GetSeconds());
                NameText.Text = Timer.Name;
                TimeText.Text = Timer.FormattedRemaining;
            }

            OnTimerTick();
            SetupView();
        }

        private double GetSeconds()
        {
            // An empty stepper counts as zero; for example 1 h, 2 min and 5 s gives 3600 + 120 + 5
            // = 3725 seconds.
            var hr = HoursStepper.Value.GetValueOrDefault();
            var min = MinutesStepper.Value.GetValueOrDefault();
            var sec = SecondsStepper.Value.GetValueOrDefault();
            return hr * 3600 + min * 60 + sec;
        }

        private void HMSFromSeconds(double seconds)
        {
            // Only the TimeSpan's hour, minute and whole-second components are used, so days and
            // fractions are dropped; for example 3725.4 s gives 1, 2, 5 and 90000 s gives 1, 0, 0.
            var ts = TimeSpan.FromSeconds(seconds);
            HoursStepper.Value = ts.Hours;
            MinutesStepper.Value = ts.Minutes;
            SecondsStepper.Value = ts.Seconds;
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Paprika.Windows.Timers
{
    public partial class TimerDialog
    {
        public string TimerName { get; set; } = Strings.Timer;

        /// <summary>
        /// Duration in seconds for a new timer. 300 shows as 0 h 5 min 0 s in the steppers.
        /// </summary>
        public double Time { get; set; } = 300;

        public Timer Timer { get; set; }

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

            if (Timer != null)
            {
                NameText.Text = Timer.Name;
                TimeText.Text = Timer.TimeSpanString;
            }
            else
            {
                NameText.Text = TimerName;                
                TimeText.Text = TimeUtility.FormatSeconds(Time);
                NameEditText.Text = TimerName;
                // Prefills the steppers so the edit view opens on the default duration.
                HMSFromSeconds(Time);
            }
            
            // Sets the button labels before the first view is shown.
            OnTimerTick();
            SetupView();

            // Both subscriptions are removed in WindowUnloaded; keep them paired so the handlers
            // stop once the window closes.
            Tools.ToolsManager.ToolsUpdated += OnTimerDone;
            BackgroundApp.BackgroundManager.AddNotificationHandler<ToolNotification>(OnNotificationReceived, typeof(Timer));
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            Tools.ToolsManager.ToolsUpdated -= OnTimerDone;
            BackgroundApp.BackgroundManager.RemoveNotificationHandler<ToolNotification>(OnNotificationReceived, typeof(Timer));
        }

        private void OnResetClicked(object e, RoutedEventArgs f)
        {
            if (Timer != null)
            {
                Tools.ToolsManager.ResetTimer(Timer);
                TimeText.Text = Timer.TimeSpanString;
                OnTimerTick();
            }
        }

        private void StartResume(object e, RoutedEventArgs f)
        {
            if (Timer == null)
            {
                // With no timer yet, this starts a new one from TimerName and Time, not from the
                // edit fields.
                Timer = Tools.ToolsManager.AddTimer(TimerName, Time);
            }
            else if (!Timer.IsRunning)
            {
                // A stopped or paused timer is started or resumed by adding it again.
                Tools.ToolsManager.AddTimer(Timer);   
            }
            else
            {
                Tools.ToolsManager.PauseTimer(Timer);
            }

            OnTimerTick();
        }

        private void EditTimer(object e, RoutedEventArgs f)
        {
            IsEditView = true;

            if (Timer != null)
            {
                // Pause first
                if (Timer.IsRunning)
                {
                    Tools.ToolsManager.PauseTimer(Timer);
                }
                // Loads the remaining time, not the original duration, so saving keeps the
                // countdown where it was paused.
                NameEditText.Text = Timer.Name;
                HMSFromSeconds(Timer.Remaining);
            }

            SetupView();
        }

        private void OnTimerDone(object e, EventArgs f)
        {
            if (Timer != null)
            {
                TimeText.Text = Timer.TimeSpanString;
            }
        }

        private void OnNotificationReceived(ToolNotification e)
        {
            var type = e.Type;
            if (type == TaskNotificationAction.TimerEnded)
            {
                var t = (Timer) e.Tool;
                // Only this dialog's own timer closes it. Without a timer, every notification is
                // ignored.
                if (Timer != null && t.Id == Timer.Id)
                {
                    Close();
                }
            }
        }

        private void OnTimerTick()
        {
            if (Timer != null)
            {
                if (Timer.IsRunning)
                {
                    StartResumeButton.Content = Strings.PauseTimer;
                }
                else if (Timer.IsPaused)
                {
                    StartResumeButton.Content = Strings.ResumeTimer;
                }
                else
                {
                    StartResumeButton.Content = Strings.Start;    
                }
            }
            
            // With no timer, saving creates one, so the button reads Start.
            DoneButton.Content = Timer != null ? Strings.Done : Strings.Start;
            // With no timer, this button only closes the window, so it reads Cancel.
            DeleteButton.Content = Timer != null ? Strings.Delete : Strings.Cancel;
        }

        private void SetupView()
        {
            // The countdown and edit views are exclusive and swap on IsEditView.
            UiUtility.SetVisible(EditBox, IsEditView);
            UiUtility.SetVisible(TimerBox, !IsEditView);
            
            // Some buttons are for editing
            UiUtility.SetVisible(EditButton, !IsEditView);
            UiUtility.SetVisible(DoneButton, IsEditView);
            UiUtility.SetVisible(StartResumeButton, !IsEditView);
            UiUtility.SetVisible(ResetButton, !IsEditView);
            UiUtility.SetVisible(DeleteButton, IsEditView);
            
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
            if (Timer != null)
            {
                // Only the branch without a timer closes the window here.
                Tools.ToolsManager.RemoveTimer(Timer, true);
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
                Timer = Tools.ToolsManager.AddTimer(NameEditText.Text, GetSeconds());
                NameText.Text = Timer.Name;
                TimeText.Text = Timer.TimeSpanString;
            }
            else
            {
                Tools.ToolsManager.EditTimer(Timer, NameEditText.Text, GetSeconds());
                NameText.Text = Timer.Name;
                TimeText.Text = Timer.TimeSpanString;
            }

            OnTimerTick();
            SetupView();
        }

        private double GetSeconds()
        {
            var hr = HoursStepper.Value.GetValueOrDefault();
            var min = MinutesStepper.Value.GetValueOrDefault();
            var sec = SecondsStepper.Value.GetValueOrDefault();
            // An empty stepper counts as 0. For example, 1 h 30 min 15 s gives 3600 + 1800 + 15 =
            // 5415.
            return hr * 3600 + min * 60 + sec;
        }

        private void HMSFromSeconds(double seconds)
        {
            // Hours holds 0–23, so whole days are not carried over, and fractions of a second are
            // dropped. For example, 5415.7 gives 1, 30, 15.
            var ts = TimeSpan.FromSeconds(seconds);
            HoursStepper.Value = ts.Hours;
            MinutesStepper.Value = ts.Minutes;
            SecondsStepper.Value = ts.Seconds;
        }
    }
}

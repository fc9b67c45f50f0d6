using System.Globalization;
using System.Resources;

namespace Paprika.Localization
{
    /// <summary>
    /// Interface texts of the main window, read by name from this assembly's resources (Strings.resx
    /// and its per-culture satellites) in the current UI culture; a name with no text gives null.
    /// </summary>
    public class Strings
    {
        private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Strings));

        internal static string Get(string name) => resourceManager.GetString(name, CultureInfo.CurrentUICulture);

        public static string rEo => Get(nameof(rEo));
        public static string rCu => Get(nameof(rCu));
        public static string rCv => Get(nameof(rCv));
        public static string rFj => Get(nameof(rFj));
        public static string rGz => Get(nameof(rGz));
        public static string rHp => Get(nameof(rHp));
        public static string rMw => Get(nameof(rMw));

        // Texts of the timer dialog (Paprika.Windows.Timers.TimerDialog).
        public static string Timer => Get(nameof(Timer));
        public static string Hr => Get(nameof(Hr));
        public static string Min => Get(nameof(Min));
        public static string Sec => Get(nameof(Sec));
        public static string PauseTimer => Get(nameof(PauseTimer));
        public static string ResumeTimer => Get(nameof(ResumeTimer));
        public static string Start => Get(nameof(Start));
        public static string Done => Get(nameof(Done));
        public static string Delete => Get(nameof(Delete));
        public static string Cancel => Get(nameof(Cancel));
        public static string EditTimer => Get(nameof(EditTimer));
        public static string AddTimer => Get(nameof(AddTimer));
    }

    /// <summary>
    /// Accessible names of the sign-in window's buttons, from the same resources as <see cref="Strings"/>.
    /// </summary>
    public class Lang
    {
        public static string btn_free_trial => Strings.Get(nameof(btn_free_trial));
        public static string btn_enter_key => Strings.Get(nameof(btn_enter_key));
        public static string btn_exchange => Strings.Get(nameof(btn_exchange));
    }
}

namespace Paprika.Windows.Settings
{
    /// <summary>
    /// The panel <see cref="SyncSettingsView"/> shows: without a purchase only the upgrade panel,
    /// signed out the login, sign-up or password-reset panel, signed in the sync panel.
    /// </summary>
    public enum ControlState
    {
        DisabledSync,
        ManageSync,
        Login,
        SignUp,
        Reset
    }
}

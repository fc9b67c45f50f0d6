namespace Paprika.Shared.Network
{
    /// <summary>Specifies the type of sync update that should be performed.</summary>
    public enum SyncUpdate
    {
        /// <summary>
        /// Member order matters if values are stored as numbers.
        /// </summary>
        Automatic,

        Manual,

        Wifi
    }
}

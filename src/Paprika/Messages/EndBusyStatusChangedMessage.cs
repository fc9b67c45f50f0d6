namespace Paprika.Messages
{
    /// <summary>
    /// Published on the program's `MessageBus` when a long job ends (the import progress dialog).
    /// </summary>
    public class EndBusyStatusChangedMessage
    {
    }
}

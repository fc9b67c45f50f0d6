namespace Paprika.Messages
{
    /// <summary>
    /// Published on the program's `MessageBus` when a long job begins (the import progress dialog).
    /// </summary>
    public class BeginBusyStatusChangedMessage
    {
    }
}

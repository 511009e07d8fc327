namespace Messaging
{
    /// <summary>
    /// The application-wide message hub that AppServices creates; nothing sends through it.
    /// </summary>
    internal class MessageHub
    {
    }
}

namespace Messaging
{
    /// <summary>
    /// The application-wide message hub that ServiceLocator2 creates; nothing sends through it.
    /// </summary>
    internal class MessageHub
    {
    }
}

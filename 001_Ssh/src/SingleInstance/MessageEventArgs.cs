using System;

namespace SingleInstance
{
    /// <summary>
    /// Carries one message, such as the argument a later launch hands to the first instance.
    /// </summary>
    public class MessageEventArgs<T> : EventArgs
    {
        public MessageEventArgs(T message)
        {
            this.Message = message;
        }

        public T Message { get; private set; }
    }
}

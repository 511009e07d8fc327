using System;

namespace CloudStorage
{
    /// <summary>
    /// A short description of a provider class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class CloudDescriptionAttribute : Attribute
    {
        public CloudDescriptionAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}

using System;

namespace CloudStorage
{
    /// <summary>
    /// A short description of a provider class; nothing reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class CloudDescriptionAttribute : Attribute
    {
        public CloudDescriptionAttribute(string text)
        {
        }
    }
}

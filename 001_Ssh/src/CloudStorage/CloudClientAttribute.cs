using System;

namespace CloudStorage
{
    /// <summary>
    /// Marks a provider class with its key (the account's Provider). Not inherited, so a preset
    /// derived from a marked class carries only its own key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class CloudClientAttribute : Attribute
    {
        public CloudClientAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CloudStorage;

namespace Providers
{
    /// <summary>
    /// Finds the provider classes marked [CloudClient(key)] in this assembly. Each GetProvider call
    /// returns a new instance, so every disk connects with its own provider and folder tree.
    /// </summary>
    public class ProviderRegistry
    {
        private readonly Dictionary<string, Type> providers = new Dictionary<string, Type>();

        public ProviderRegistry()
        {
            Type[] types;
            try
            {
                types = Assembly.GetExecutingAssembly().GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that cannot be loaded here (their base assembly is absent) are skipped.
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (Type type in types)
            {
                // Only the attribute on the class itself counts, not one of a base class.
                foreach (CloudClientAttribute attribute in type.GetCustomAttributes(typeof(CloudClientAttribute), false))
                {
                    if (!type.IsAbstract && typeof(CloudProvider).IsAssignableFrom(type))
                        providers[attribute.Key] = type;
                }
            }
        }

        /// <summary>
        /// A new instance of the provider with the given key, or null when there is none.
        /// </summary>
        public CloudProvider GetProvider(string key)
        {
            Type type;
            if (key == null || !providers.TryGetValue(key, out type))
                return null;
            return (CloudProvider)Activator.CreateInstance(type);
        }

        public List<string> GetProviderNames()
        {
            return providers.Keys.ToList();
        }
    }
}

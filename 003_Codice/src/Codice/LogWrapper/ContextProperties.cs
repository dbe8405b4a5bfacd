/*
 * Snapshots and restores the current thread's log4net ThreadContext properties as name-value
 * pairs, so they can be carried to another thread.
 */
using log4net.Util;
using log4net;

namespace Codice.LogWrapper
{
    public static class ContextProperties
    {
        public static ContextPropertyInfo[] Get()
        {
            string[] allPropertyKeys = ThreadContext.Properties.GetKeys();
            // Returns null when log4net gives no key list.
            if (allPropertyKeys == null)
                return null;

            ContextPropertyInfo[] allItems = new ContextPropertyInfo[allPropertyKeys.Length];
            for (int i = 0; i < allPropertyKeys.Length; i++)
            {
                var propertyKey = allPropertyKeys[i];
                allItems[i] = new ContextPropertyInfo(
                    propertyKey,
                    ThreadContext.Properties[propertyKey]);
            }

            return allItems;
        }

        public static void Set(ContextPropertyInfo[] properties)
        {
            // Set replaces rather than merges: existing properties are cleared first, and a null
            // array leaves the context empty.
            ThreadContext.Properties.Clear();

            if (properties == null)
                return;

            foreach (var property in properties)
            {
                ThreadContext.Properties[property.Name] = property.Value;
            }
        }
    }
}

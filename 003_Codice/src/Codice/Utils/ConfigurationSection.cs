/*
 * Holds one section's entries as a list of key/value pairs, searched linearly with case-sensitive
 * key matching. SetString keeps each key once, in the order it was first set, and the static
 * helpers convert a Guid to and from two longs.
 */
using System;
using System.Collections.Generic;

namespace Codice.Utils
{
    /// <summary>
    /// The key=value entries of one [section] of a ConfigurationFile, in file order.
    /// </summary>
    public class ConfigurationSection
    {
        public ConfigurationSection(string name)
        {
            mName = name;
        }

        public string Name { get { return mName; } }

        /// <summary>
        /// Returns the live list, so changes made through it act on the section directly.
        /// </summary>
        public List<KeyValuePair<string, string>> Entries { get { return mEntries; } }

        public string GetString(string key, string defaultValue)
        {
            string result = GetString(key);
            // The default is used only for a missing key; an entry with an empty value returns "".
            return result == null ? defaultValue : result;
        }

        public string GetString(string key)
        {
            foreach (KeyValuePair<string, string> entry in mEntries)
            {
                if (entry.Key == key)
                    return entry.Value;
            }

            return null;
        }

        public void SetString(string key, string value)
        {
            for (int i = 0; i < mEntries.Count; i++)
            {
                if (mEntries[i].Key != key)
                    continue;

                // KeyValuePair is immutable, so a new pair replaces the old one in the same slot,
                // which keeps its position for Save.
                mEntries[i] = new KeyValuePair<string, string>(key, value);
                return;
            }

            mEntries.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>
        /// Splits the 16 bytes of a Guid into two longs (first and last 8 bytes).
        /// </summary>
        public static void GuidToLongs(Guid guid, out long first, out long second)
        {
            byte[] bytes = guid.ToByteArray();
            first = BitConverter.ToInt64(bytes, 0);
            second = BitConverter.ToInt64(bytes, 8);
        }

        public static Guid GuidFromLongs(long first, long second)
        {
            byte[] bytes = new byte[16];
            BitConverter.GetBytes(first).CopyTo(bytes, 0);
            BitConverter.GetBytes(second).CopyTo(bytes, 8);
            // Inverse of GuidToLongs: both use BitConverter's byte order, so a round trip gives
            // back the same Guid.
            return new Guid(bytes);
        }

        readonly string mName;
        readonly List<KeyValuePair<string, string>> mEntries =
            new List<KeyValuePair<string, string>>();
    }
}

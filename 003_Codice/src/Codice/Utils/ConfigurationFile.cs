/*
 * Keeps an INI-style file in memory as an ordered list of sections, each holding ordered key/value
 * pairs. Load rebuilds that list from disk, the Get and Set methods read and change it, and Save
 * writes it back, so changes reach the file only through Save. Sections are found by exact,
 * case-sensitive name, and GetSection adds any that is missing; Load and SetEntryValue both create
 * sections that way.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.Utils
{
    /// <summary>
    /// A text configuration file of key=value lines; the lines after a [name] header belong to
    /// that section, the lines before any header to the section "".
    /// </summary>
    public class ConfigurationFile
    {
        public ConfigurationFile(string path)
        {
            mPath = path;
        }

        public void Load()
        {
            // Clearing first makes Load replace, not merge with, whatever was held before. The
            // root section is then created first, so Save writes it before any header.
            mSections.Clear();
            ConfigurationSection current = GetSection(string.Empty);

            foreach (string rawLine in File.ReadAllLines(mPath))
            {
                string line = rawLine.Trim();

                // Blank lines and # comments are dropped, so Save does not write them back.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A repeated header returns the existing section, so its entries merge. "[
                    // main ]" gives "main", and "[]" gives the root section.
                    current = GetSection(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }

                // Splits at the first '=', so "url = a=b" gives key "url" and value "a=b". A line
                // without '=' is skipped, and a repeated key keeps its last value.
                int separator = line.IndexOf('=');
                if (separator < 0)
                    continue;

                current.SetString(
                    line.Substring(0, separator).Trim(),
                    line.Substring(separator + 1).Trim());
            }
        }

        public void Save()
        {
            string folder = Path.GetDirectoryName(mPath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);

            using (StreamWriter writer = new StreamWriter(mPath))
            {
                foreach (ConfigurationSection section in mSections)
                {
                    if (section.Name != string.Empty)
                        writer.WriteLine("[" + section.Name + "]");

                    foreach (KeyValuePair<string, string> entry in section.Entries)
                        writer.WriteLine(entry.Key + "=" + entry.Value);
                }
            }
        }

        public string GetEntryValue(string section, string key)
        {
            ConfigurationSection result = FindSection(section);
            // Returns null when either the section or the key is missing, without adding the
            // section.
            return result == null ? null : result.GetString(key);
        }

        public void SetEntryValue(string section, string key, string value)
        {
            GetSection(section).SetString(key, value);
        }

        /// <summary>
        /// A section that the file does not hold yet is added, empty.
        /// </summary>
        public ConfigurationSection GetSection(string section)
        {
            ConfigurationSection result = FindSection(section);
            if (result != null)
                return result;

            result = new ConfigurationSection(section);
            mSections.Add(result);
            return result;
        }

        ConfigurationSection FindSection(string section)
        {
            foreach (ConfigurationSection candidate in mSections)
            {
                if (candidate.Name == section)
                    return candidate;
            }

            return null;
        }

        readonly string mPath;
        readonly List<ConfigurationSection> mSections = new List<ConfigurationSection>();
    }
}

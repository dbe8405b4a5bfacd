/*
 * Gives typed, cached access to named configuration files. Each file is loaded on first use, from
 * the installation folder or else the user config folder. It is then kept in a static dictionary
 * that is guarded by locking on the dictionary itself. Reads, writes and saves all act on the
 * cached ConfigurationFile. Typed getters parse the raw string entry and signal failure with the
 * type's MinValue, which the overloads taking a default replace.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.Utils
{
    public class ConfigurationManager
    {
        /// <summary>
        /// A missing or unparsable entry yields int.MinValue from the inner call and thus the
        /// default; an entry that really stores int.MinValue also returns the default. Example:
        /// "abc" fails TryParse, so defaultValue is returned.
        /// </summary>
        public static int GetInt(string configFile, string configKey, int defaultValue)
        {
            int val = GetInt(configFile, configKey);
            if (val == int.MinValue)
                return defaultValue;

            return val;
        }

        /// <summary>
        /// Keys without a section are looked up in the unnamed section, passed as an empty string.
        /// </summary>
        public static int GetInt(string configFile, string configKey)
        {
            string strValue = GetEntry(configFile, configKey);

            int intValue;
            if (int.TryParse(strValue, out intValue))
                return intValue;

            return int.MinValue;
        }

        public static int GetInt(string configFile,
            string configSection, string configKey)
        {
            string strValue = GetEntry(configFile, configSection, configKey);

            int intValue;
            if (int.TryParse(strValue, out intValue))
                return intValue;

            return int.MinValue;
        }

        public static long GetLong(string configFile, string configKey, long defaultValue)
        {
            long val = GetLong(configFile, configKey);
            if (val == long.MinValue)
                return defaultValue;

            return val;
        }

        public static long GetLong(
            string configFile,
            string configKey)
        {
            string strValue = GetEntry(configFile, configKey);

            long longValue;
            if (long.TryParse(strValue, out longValue))
                return longValue;

            return long.MinValue;
        }

        /// <summary>
        /// Parsing uses the current culture's number format, so the same file can read differently
        /// under different cultures; the same holds for GetDouble.
        /// </summary>
        public static float GetFloat(string configFile, string configKey, float defaultValue)
        {
            float val = GetFloat(configFile, configKey);
            if (val == float.MinValue)
                return defaultValue;

            return val;
        }

        public static float GetFloat(
            string configFile,
            string configKey)
        {
            string strValue = GetEntry(configFile, configKey);

            float floatValue;
            if (float.TryParse(strValue, out floatValue))
                return floatValue;

            return float.MinValue;
        }

        public static double GetDouble(string configFile, string configKey, double defaultValue)
        {
            double val = GetDouble(configFile, configKey);
            if (val == double.MinValue)
                return defaultValue;

            return val;
        }

        public static double GetDouble(
            string configFile,
            string configKey)
        {
            string strValue = GetEntry(configFile, configKey);

            double doubleValue;
            return double.TryParse(strValue, out doubleValue) ? doubleValue : double.MinValue;
        }

        /// <summary>
        /// bool.TryParse accepts only the words true or false, ignoring case; anything else,
        /// including a missing entry, gives the default.
        /// </summary>
        public static bool GetBool(
            string configFile,
            string configKey)
        {
            return GetBool(configFile, configKey, false);
        }

        public static bool GetBool(
            string configFile,
            string configKey,
            bool defaultValue)
        {
            string strValue = GetEntry(configFile, configKey);

            bool boolValue;
            if (bool.TryParse(strValue, out boolValue))
                return boolValue;

            return defaultValue;
        }

        /// <summary>
        /// An entry that is present but empty counts as not defined.
        /// </summary>
        public static bool HasEntryDefined(string configFile,
            string configKey)
        {
            string val = GetEntry(configFile, "", configKey);
            return !string.IsNullOrEmpty(val);
        }

        public static string GetEntry(string configFile,
            string configKey)
        {
            return GetEntry(configFile, "", configKey);
        }

        public static string GetEntry(string configFile,
            string configSection, string configKey)
        {
            ConfigurationFile config = GetConfigFile(configFile);
            return config == null ? null : config.GetEntryValue(configSection, configKey);
        }

        public static void SetEntry(string configFile,
            string configKey, string val)
        {
            SetEntry(configFile, "", configKey, val);
        }

        public static void SetEntry(string configFile,
            string configSection, string configKey, string val)
        {
            ConfigurationFile conf = GetConfigFile(configFile);

            if (conf == null)
                return;

            conf.SetEntryValue(configSection, configKey, val);
        }

        public static ConfigurationSection GetSection(string configFile,
            string configSection)
        {
            ConfigurationFile conf = GetConfigFile(configFile);
            return conf == null ? null : conf.GetSection(configSection);
        }

        /// <summary>
        /// Saves every file loaded so far while holding the cache lock, so no file is added or
        /// replaced during the loop.
        /// </summary>
        public static void SaveAll()
        {
            lock (mConfigFiles)
            {
                foreach (ConfigurationFile conf in mConfigFiles.Values)
                {
                    conf.Save();
                }
            }
        }

        public static void Save(string configFile)
        {
            ConfigurationFile conf = GetConfigFile(configFile);

            if (conf == null)
                return;

            conf.Save();
        }

        /// <summary>
        /// Replaces the cached object with a fresh load; a ConfigurationSection obtained earlier
        /// from GetSection still belongs to the replaced object.
        /// </summary>
        public static void ReloadFile(string configFile)
        {
            lock (mConfigFiles)
            {
                mConfigFiles[configFile] = LoadConfigFile(configFile);
            }
        }

        /// <summary>
        /// Caches a new ConfigurationFile built from the bare name without calling Load, replacing
        /// whatever was cached for that name.
        /// </summary>
        public static void SetEmptyConfigFile(string configFile)
        {
            lock (mConfigFiles)
            {
                mConfigFiles[configFile] = new ConfigurationFile(configFile);
            }
        }

        public static void ResetConfigFilesForTesting()
        {
            lock (mConfigFiles)
            {
                mConfigFiles.Clear();
            }
        }

        public static void ResetConfigFileForTesting(string configFile)
        {
            lock (mConfigFiles)
            {
                mConfigFiles.Remove(configFile);
            }
        }

        /// <summary>
        /// Loading happens inside the lock, so two threads asking for the same file at once load it
        /// only once; the second waits and receives the cached object.
        /// </summary>
        static ConfigurationFile GetConfigFile(string configFile)
        {
            ConfigurationFile config = null;

            lock (mConfigFiles)
            {
                if (mConfigFiles.TryGetValue(configFile, out config))
                    return config;

                config = LoadConfigFile(configFile);
                mConfigFiles.Add(configFile, config);
            }

            return config;
        }

        /// <summary>
        /// Lookup order is the installation folder first, then the user folder. When neither has
        /// the file, an unloaded ConfigurationFile pointing at the user-folder path is returned
        /// instead.
        /// </summary>
        static ConfigurationFile LoadConfigFile(string configFile)
        {
            string installationFolder = ApplicationLocation.GetAppPath();
            ConfigurationFile conf = TryLoadOn(installationFolder, configFile);
            if (conf != null)
                return conf;

            string userFolder = UserConfigFolder.GetFolder();
            conf = TryLoadOn(userFolder, configFile);
            if (conf != null)
                return conf;

            return new ConfigurationFile(Path.Combine(userFolder, configFile));
        }

        /// <summary>
        /// Returns null only when the file does not exist; an existing file is loaded at once, and
        /// any exception from Load propagates to the caller.
        /// </summary>
        static ConfigurationFile TryLoadOn(string path, string configFile)
        {
            string filePath = Path.Combine(path, configFile);

            if (!File.Exists(filePath))
                return null;

            ConfigurationFile conf = new ConfigurationFile(filePath);
            conf.Load();
            return conf;
        }

        static Dictionary<string, ConfigurationFile> mConfigFiles =
            new Dictionary<string, ConfigurationFile>();
    }
}

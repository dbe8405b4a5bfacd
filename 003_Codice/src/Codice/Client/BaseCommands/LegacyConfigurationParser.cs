/*
 * Loads a legacy XML configuration file for a named issue tracker and then retires it.
 * GetLegacyConfiguration dispatches by name to JiraLegacyConfigurationParser or
 * MantisLegacyConfigurationParser, and both call back into LoadLocalConfig. LoadLocalConfig
 * locates the file, deserializes it with XmlSerializer and, after a successful read, moves it to a
 * .bkp copy.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using Codice.Client.IssueTracker;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    internal static class LegacyConfigurationParser
    {
        internal static IssueTrackerConfiguration GetLegacyConfiguration(
            string issueTrackerName)
        {
            // Matching is case-insensitive against lowercase constants, and an unknown name
            // returns null. A null name throws at ToLower.
            switch (issueTrackerName.ToLower())
            {
                case ISSUE_TRACKER_JIRA:
                    return JiraLegacyConfigurationParser.GetLegacyConfiguration();
                case ISSUE_TRACKER_MANTIS:
                    return MantisLegacyConfigurationParser.GetLegacyConfiguration();
                default:
                    return null;
            }
        }

        internal static T LoadLocalConfig<T>(string configfile)
        {
            string localconfig_path = ConfigFileLocation.GetConfigFilePath(configfile);
            // A missing path or file gives default(T), which is null for the class types the
            // parsers pass.
            if (localconfig_path == null ||
                !File.Exists(localconfig_path))
                return default(T);

            T config = default(T);
            try
            {
                using (StreamReader stream_reader = new StreamReader(localconfig_path))
                {
                    config = DeserializeConfig<T>(stream_reader);
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged at info level and returns default(T), leaving
                // the file in place for a later attempt.
                mLog.InfoFormat(
                    "Unable to load legacy configuration file '{0}': {1}",
                    localconfig_path, ex.Message);
                return default(T);
            }

            // The backup runs only after a successful parse.
            MoveLegacyFileToBackup(localconfig_path);

            return config;
        }

        static T DeserializeConfig<T>(TextReader reader)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            XmlReaderSettings settings = new XmlReaderSettings();
            // DTD declarations are skipped and no XmlResolver is set, so parsing does not fetch
            // external resources.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;

            using (XmlReader xmlReader = XmlReader.Create(reader, settings))
            {
                return (T)serializer.Deserialize(xmlReader);
            }
        }

        static void MoveLegacyFileToBackup(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            try
            {
                // Copy with overwrite and then delete, so an earlier .bkp is replaced. A failure
                // is logged and not rethrown, and LoadLocalConfig still returns the parsed config.
                string backupFilePath = filePath + ".bkp";
                File.Copy(filePath, backupFilePath, true);
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to rename legacy configuration file '{0}': {1}",
                    filePath, ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        const string ISSUE_TRACKER_JIRA = "jira";
        const string ISSUE_TRACKER_MANTIS = "mantis";

        static readonly ILog mLog = LogManager.GetLogger("IssueTracker");
    }
}

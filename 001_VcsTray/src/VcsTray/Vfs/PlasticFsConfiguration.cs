/*
 * Holds the file system settings, starting from the field defaults. Load applies the config file
 * first and command-line arguments second, so an argument overrides the same setting from the
 * file. File lines take the form key=value. Keys are matched case-sensitively against lowercase
 * names, unknown keys are ignored, and a value that fails to parse throws out of Load.
 */
using System;
using System.Globalization;
using System.IO;

using Codice.Utils;

namespace VcsTray.Vfs
{
    internal class PlasticFsConfiguration
    {
        internal const string PLASTICFS_CONF_FILE = "plasticfs.conf";

        /// <summary>
        /// The three path fields stay null unless set; the service then derives paths under its
        /// storage base directory.
        /// </summary>
        internal string StorageBasePath;
        internal string SharedCacheBasePath;
        internal string PredictiveDownloadBasePath;
        internal int InitialSizeToDownloadInGb;
        /// <summary>
        /// Defaults to 0, which PlasticFsService treats as a request to size the cache from the
        /// disk holding the shared cache.
        /// </summary>
        internal int CacheMaxSizeInGb;
        internal int CacheFreePercentageIfTooBig = 25;
        internal short DownloadThreadsCount = 2;
        internal TimeSpan CacheAutoSavePeriod = TimeSpan.FromMinutes(3);
        internal TimeSpan CacheOutOfDiskCleanPeriod = TimeSpan.FromMinutes(10);
        internal TimeSpan CacheSizeLimitCleanPeriod = TimeSpan.FromMinutes(10);
        internal TimeSpan CacheRebuildFromDiskPeriod = TimeSpan.FromHours(8);
        internal TimeSpan WorkspaceContentAutoSavePeriod = TimeSpan.FromMinutes(1);
        internal TimeSpan DeletedWorkspaceStoragePeriod = TimeSpan.FromDays(7);
        internal bool GenerateAccessBindings = true;
        internal TimeSpan CorrelatedAccessThreshold = TimeSpan.FromSeconds(3);
        internal TimeSpan AccessBindingsBuildPeriod = TimeSpan.FromHours(1);
        internal bool EnablePredictiveDownload = true;
        internal TimeSpan ModelExpirationTime = TimeSpan.FromHours(24);
        internal TimeSpan EvaluateModelsPeriod = TimeSpan.FromMinutes(30);
        internal int MaxPredictedFiles = 750;
        internal bool EnableDefenderExclusions = true;
        internal bool AutoStart = false;

        internal static PlasticFsConfiguration Load(
            string[] commandLineArgs,
            string configFile = null)
        {
            PlasticFsConfiguration result = new PlasticFsConfiguration();

            // A null or empty path falls back to the default config location, so an unset
            // command-line value can be passed straight through.
            if (System.String.IsNullOrEmpty(configFile))
                configFile = ConfigFileLocation.GetConfigFilePath(PLASTICFS_CONF_FILE);

            UpdateConfigFromFile(result, configFile);

            CommandLineArgs.UpdateConfigFromArgs(result, commandLineArgs);

            return result;
        }

        internal static void UpdateConfigFromFile(PlasticFsConfiguration config, string path)
        {
            // A missing file leaves every field at its default.
            if (!File.Exists(path))
                return;

            using (StreamReader reader = new StreamReader(path))
            {
                string currentLine;

                while ((currentLine = reader.ReadLine()) != null)
                {
                    // TrimStart lets indented lines starting with # count as comments too.
                    if (currentLine.TrimStart().StartsWith('#'))
                        continue;

                    // Entries are trimmed and empty ones dropped. So " cachemaxsizeingb = 40 "
                    // gives cachemaxsizeingb and 40, while "autostart=" gives one part and "a=b=c"
                    // gives three. The length check skips both of those and blank lines.
                    string[] splittedLine = currentLine.Split(
                        "=", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    if (splittedLine.Length != 2)
                        continue;

                    SetParsedValue(config, splittedLine[0], splittedLine[1]);
                }
            }
        }

        static void SetParsedValue(
            PlasticFsConfiguration config,
            string key,
            string value)
        {
            // Matching is case-sensitive, so AutoStart=true hits no case and leaves AutoStart
            // false. int, short and bool Parse throw on malformed text, and short.Parse also
            // throws for a thread count above 32767.
            switch (key)
            {
                case "storagebasepath":
                    config.StorageBasePath = value;
                    break;
                case "sharedcachebasepath":
                    config.SharedCacheBasePath = value;
                    break;
                case "predictivedownloadbasepath":
                    config.PredictiveDownloadBasePath = value;
                    break;
                case "initialsizetodownloadingb":
                    config.InitialSizeToDownloadInGb = int.Parse(value);
                    break;
                case "cachemaxsizeingb":
                    config.CacheMaxSizeInGb = int.Parse(value);
                    break;
                case "cachefreepercentageiftoobig":
                    config.CacheFreePercentageIfTooBig = int.Parse(value);
                    break;
                case "downloadthreadscount":
                    config.DownloadThreadsCount = short.Parse(value);
                    break;
                case "cacheautosaveperiod":
                    config.CacheAutoSavePeriod = ParseTimeSpan(value);
                    break;
                case "cacheoutofdiskcleanperiod":
                    config.CacheOutOfDiskCleanPeriod = ParseTimeSpan(value);
                    break;
                case "cachesizelimitcleanperiod":
                    config.CacheSizeLimitCleanPeriod = ParseTimeSpan(value);
                    break;
                case "cacherebuildfromdiskperiod":
                    config.CacheRebuildFromDiskPeriod = ParseTimeSpan(value);
                    break;
                case "workspacecontentautosaveperiod":
                    config.WorkspaceContentAutoSavePeriod = ParseTimeSpan(value);
                    break;
                case "deletedworkspacestorageperiod":
                    config.DeletedWorkspaceStoragePeriod = ParseTimeSpan(value);
                    break;
                case "generateaccessbindings":
                    config.GenerateAccessBindings = bool.Parse(value);
                    break;
                case "correlatedaccessthreshold":
                    config.CorrelatedAccessThreshold = ParseTimeSpan(value);
                    break;
                case "accessbindingsbuildperiod":
                    config.AccessBindingsBuildPeriod = ParseTimeSpan(value);
                    break;
                case "enablepredictivedownload":
                    config.EnablePredictiveDownload = bool.Parse(value);
                    break;
                case "modelexpirationtime":
                    config.ModelExpirationTime = ParseTimeSpan(value);
                    break;
                case "evaluatemodelsperiod":
                    config.EvaluateModelsPeriod = ParseTimeSpan(value);
                    break;
                case "maxpredictedfiles":
                    config.MaxPredictedFiles = int.Parse(value);
                    break;
                case "enabledefenderexclusions":
                    config.EnableDefenderExclusions = bool.Parse(value);
                    break;
                case "autostart":
                    config.AutoStart = bool.Parse(value);
                    break;
            }
        }

        /// <summary>
        /// Uses the invariant TimeSpan format whatever the machine locale, so 00:03:00 is three
        /// minutes and 1.00:00:00 is one day.
        /// </summary>
        static TimeSpan ParseTimeSpan(string value)
        {
            return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Turns the process argument array into settings in two separate passes. ParseCommandLineArgs
 * fills a new CommandLineArgs with config file paths, the debug print level and the
 * single-workspace target. UpdateConfigFromArgs overwrites fields of an existing
 * PlasticFsConfiguration. Both scan every argument, match flags case-insensitively and ignore
 * tokens they do not know. A flag that takes a value consumes the next argument through the Get
 * helpers. The two passes read the same array independently, so each one steps over the other's
 * flags as unknown tokens.
 */
using System;

namespace VcsTray.Vfs
{
    internal class CommandLineArgs
    {
        /// <summary>
        /// Stays -1 unless --unitydebugprintlevel is given.
        /// </summary>
        internal int UnityDebugPrintLevel = -1;

        internal string PlasticFsConf;
        internal string ClientConf;
        internal string PlasticWorkspacesFilePath;

        /// <summary>
        /// Set by any of --wkid, --drive, --mount or --tree. Drive, Spec and WorkspaceId keep their
        /// defaults (null or Guid.Empty) for flags that are not given.
        /// </summary>
        internal bool IsSingleWorkspaceMode;
        internal string Drive;
        internal string Spec;
        internal Guid WorkspaceId;

        internal static CommandLineArgs ParseCommandLineArgs(string[] args)
        {
            CommandLineArgs result = new CommandLineArgs();

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                // ToLower makes flags case-insensitive, so "--WKID" matches. The ++i inside a case
                // makes the loop skip the value argument. Example:
                // {"--drive","X:","--tree","main"} sets Drive "X:", Spec "main" and
                // IsSingleWorkspaceMode in two iterations, at i=0 and i=2. A repeated flag
                // overwrites the earlier value.
                switch (arg.ToLower())
                {
                    case "--unitydebugprintlevel": result.UnityDebugPrintLevel = GetInt(args, ++i); break;
                    case "--plasticfsconf": result.PlasticFsConf = GetString(args, ++i); break;
                    case "--clientconf": result.ClientConf = GetString(args, ++i); break;
                    case "--plasticworkspaces": result.PlasticWorkspacesFilePath = GetString(args, ++i); break;
                    // A malformed GUID makes Guid.Parse throw FormatException, which propagates
                    // out of ParseCommandLineArgs.
                    case "--wkid":
                        result.IsSingleWorkspaceMode = true; result.WorkspaceId = GetGuid(args, ++i);
                        break;
                    // --mount is an alias for --drive.
                    case "--drive":
                    case "--mount":
                        result.IsSingleWorkspaceMode = true; result.Drive = GetString(args, ++i);
                        break;
                    case "--tree":
                        result.IsSingleWorkspaceMode = true; result.Spec = GetString(args, ++i);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Mutates config in place. Fields whose flags are absent keep the values config already
        /// holds.
        /// </summary>
        internal static void UpdateConfigFromArgs(PlasticFsConfiguration config, string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                switch (arg.ToLower())
                {
                    // These three switches take no value and can only turn features off.
                    case "--skipgenerateaccessbindings": config.GenerateAccessBindings = false; break;
                    case "--nopredictivedownload": config.EnablePredictiveDownload = false; break;
                    case "--disabledefenderexclusions": config.EnableDefenderExclusions = false; break;
                    case "--cachepath": config.StorageBasePath = GetString(args, ++i); break;
                    case "--initialsizetodownloadingb": config.InitialSizeToDownloadInGb = GetInt(args, ++i); break;
                    // The value must fit in a short (-32768..32767), or short.Parse throws
                    // OverflowException.
                    case "--downloadthreads": config.DownloadThreadsCount = GetShort(args, ++i); break;
                    case "--cachemaxsizeingb": config.CacheMaxSizeInGb = GetInt(args, ++i); break;
                    case "--cachefreepercentageiftoobig": config.CacheFreePercentageIfTooBig = GetInt(args, ++i); break;
                    // Period flags take whole numbers in the unit named by the flag. For example,
                    // "--cacheautosaveperiodinmin 15" gives TimeSpan.FromMinutes(15), and
                    // "--deletedworkspacestorageperioddays 30" gives 30 days.
                    case "--cacheautosaveperiodinmin": config.CacheAutoSavePeriod = TimeSpan.FromMinutes(GetInt(args, ++i)); break;
                    case "--cacheoutofdiskcleanperiodinmin": config.CacheOutOfDiskCleanPeriod = TimeSpan.FromMinutes(GetInt(args, ++i)); break;
                    case "--cachesizelimitcleanperiodinmin": config.CacheSizeLimitCleanPeriod = TimeSpan.FromMinutes(GetInt(args, ++i)); break;
                    case "--cacherebuildfromdiskperiodinmin": config.CacheRebuildFromDiskPeriod = TimeSpan.FromMinutes(GetInt(args, ++i)); break;
                    case "--autosaveperiodinmin": config.WorkspaceContentAutoSavePeriod = TimeSpan.FromMinutes(GetInt(args, ++i)); break;
                    case "--deletedworkspacestorageperioddays": config.DeletedWorkspaceStoragePeriod = TimeSpan.FromDays(GetInt(args, ++i)); break;
                    case "--accessthresholdinsec": config.CorrelatedAccessThreshold = TimeSpan.FromSeconds(GetInt(args, ++i)); break;
                    case "--accessbindingsbuildperiodinmin": config.AccessBindingsBuildPeriod = TimeSpan.FromMinutes(GetInt(args, ++i)); break;
                    case "--modelexpirationtimeinhours": config.ModelExpirationTime = TimeSpan.FromHours(GetInt(args, ++i)); break;
                    case "--evaluatemodelsperiodinmins": config.EvaluateModelsPeriod = TimeSpan.FromMinutes(GetInt(args, ++i)); break;
                    case "--maxpredictedfiles": config.MaxPredictedFiles = GetInt(args, ++i); break;
                }
            }
        }

        /// <summary>
        /// A value flag in last position gets null here, so string settings end up null rather than
        /// failing.
        /// </summary>
        static string GetString(string[] args, int index) { return index < args.Length ? args[index] : null; }

        /// <summary>
        /// When the value is missing, int.Parse(null) throws ArgumentNullException, and a
        /// non-numeric value throws FormatException. Either exception propagates to the caller.
        /// </summary>
        static int GetInt(string[] args, int index) { return index < args.Length ? int.Parse(args[index]) : int.Parse(null); }

        static short GetShort(string[] args, int index) { return index < args.Length ? short.Parse(args[index]) : short.Parse(null); }

        /// <summary>
        /// The string cast selects the Guid.Parse(string) overload for null. It throws
        /// ArgumentNullException like the other parsers.
        /// </summary>
        static Guid GetGuid(string[] args, int index) { return index < args.Length ? Guid.Parse(args[index]) : Guid.Parse((string)null); }
    }
}

/*
 * Reports whether a path's change should be hidden, using the hidden_changes.conf patterns of
 * whichever workspace contains the path; paths in no workspace are never hidden.
 */
using Codice.Client.BaseCommands.Config;

namespace Codice.Client.BaseCommands
{
    public class HiddenChangesFilesFilter : MultipleWorkspacesPathMatcher, IHiddenChangesFilter
    {
        /// <summary>
        /// Also used by FilterWriter and WkHiddenChangesFilesFilter to name the same file.
        /// </summary>
        public static string PATTERNS_FILE_NAME = "hidden_changes.conf";

        public HiddenChangesFilesFilter(
           IGlobalConfig globalConfig, bool bAllowDownloadGlobalConfigFromServer)
            : base(globalConfig, PATTERNS_FILE_NAME, bAllowDownloadGlobalConfigFromServer)
        {
        }

        public virtual bool IsHiddenChanged(string fullPath)
        {
            return Match(fullPath);
        }
    }
}

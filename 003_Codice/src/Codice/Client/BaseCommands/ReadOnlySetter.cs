/*
 * Decides, for each workspace file, whether to set or clear the read-only attribute. When the
 * client configuration sets files as read-only, every file is a read-only candidate and no
 * read-only filter is built. Otherwise the workspace's read-only filter rules pick the candidates.
 * The writable filter is always built and overrides both cases, so a file it keeps writable stays
 * writable. Instances come only from CreateForWorkspace.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ReadOnlySetter : IReadonlySetter
    {
        bool mbSetFilesAsReadonly;
        WkReadOnlyFilesFilter mReadOnlyFilter;
        WkWritableFilesFilter mWritableFilter;

        ReadOnlySetter()
        {
        }

        internal static ReadOnlySetter CreateForWorkspace(
            WorkspaceInfo wkInfo)
        {
            ReadOnlySetter result = new ReadOnlySetter();

            result.mbSetFilesAsReadonly = ClientConfig.Get().SetFilesAsReadOnly();

            if (!result.mbSetFilesAsReadonly)
            {
                result.mReadOnlyFilter = WkReadOnlyFilesFilter.CreateForWorkspace(
                    GlobalConfig.Instance,
                    wkInfo, true);
            }

            result.mWritableFilter = WkWritableFilesFilter.CreateForWorkspace(
                GlobalConfig.Instance, wkInfo, true);

            return result;
        }

        public bool IsAllWorkspaceWritable()
        {
            if (mbSetFilesAsReadonly)
                return false;

            // With the global setting off, the workspace counts as all writable exactly when no
            // read-only rules are defined; the writable filter is not consulted here.
            return !mReadOnlyFilter.AreRulesDefined();
        }

        public void SetReadOnlyAttributes(string filePath)
        {
            if (KeepWritable(filePath))
            {
                BaseServices.SetNonReadOnlyAttributes(filePath);
                return;
            }

            BaseServices.SetReadOnlyAttributes(filePath);
        }

        /// <summary>
        /// Returns true for files that are not read-only candidates, and for candidates the
        /// writable filter keeps writable. For example, a file that matches both a read-only rule
        /// and a writable rule is kept writable.
        /// </summary>
        internal bool KeepWritable(string filePath)
        {
            if (!NeedSetReadOnly(filePath))
                return true;

            return NeedKeepWritable(filePath);
        }

        bool NeedSetReadOnly(string filePath)
        {
            if (mbSetFilesAsReadonly)
                return true;

            if (mReadOnlyFilter == null)
                return false;

            return mReadOnlyFilter.SetAsReadOnly(filePath);
        }

        bool NeedKeepWritable(string filePath)
        {
            if (mWritableFilter == null)
                return false;

            return mWritableFilter.KeepWritable(filePath);
        }
    }
}

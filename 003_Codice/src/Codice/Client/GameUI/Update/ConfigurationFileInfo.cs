/*
 * Describes one file to download during an update. The revision's server, ids, size, hash and type
 * go to the DownloadFileInfo base, while the repository spec, the full revision and the
 * file-system protection stay here for the later write into the workspace tree.
 */
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Update;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Update
{
    public class ConfigurationFileInfo : DownloadFileInfo
    {
        public ConfigurationFileInfo(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string path,
            int itemFsProtection,
            bool bFileExist
        ) : base(
            repSpec.Server,
            revInfo.RepId,
            revInfo.Id,
            revInfo.Size,
            revInfo.Hash,
            revInfo.Type,
            true,
            path,
            bFileExist)
        {
            RepSpec = repSpec;
            RevInfo = revInfo;
            ItemFSProtection = itemFsProtection;

            // Cleared on every instance, whatever the base constructor left in it.
            bWriteEmptyData = false;
        }

        public readonly RepositorySpec RepSpec;
        public readonly RevisionInfo RevInfo;
        public readonly int ItemFSProtection;
    }
}

/*
 * Contract that takes candidate changes for a level with a maximum size, returns a change's
 * content as a string, and clears.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands
{
    public interface IChangesContentDownloader
    {
        string GetContent(ChangeInfo removed);

        void Clear();

        void DownloadCandidatesForLvl(
            IList<ChangeInfo> candidates, int lvl, long maxSizeToDownload);
    }
}

/*
 * Writes a revision's content to a new temporary file through the base commands and returns that
 * file's path, or returns null when no revision is given.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.Api
{
    public class ContentDownloader
    {
        public ContentDownloader(IBaseCommands baseCommands)
        {
            mBaseCommands = baseCommands;
        }

        internal string DownloadRevisionContentToFile(
            RepositorySpec repSpec,
            RevisionInfo revInfo)
        {
            if (revInfo == null)
                return null;

            // Nothing here deletes the temporary file; whoever receives the path has to remove it.
            string tmpPath = BaseServices.GetTmpFilePath();

            mBaseCommands.GetRevision(null, repSpec, tmpPath, revInfo);

            return tmpPath;
        }

        IBaseCommands mBaseCommands;
    }
}

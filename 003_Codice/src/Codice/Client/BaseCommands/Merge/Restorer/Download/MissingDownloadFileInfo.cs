/*
 * Describes one missing file to download. It passes the server, repository id, revision id, size,
 * hash and type to the base class, and keeps the repository spec, revision and file-system
 * protection for the download actions.
 */
using System.IO;

using Codice.Client.BaseCommands.Download;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Merge.Restorer.Download
{
    public class MissingDownloadFileInfo : DownloadFileInfo
    {
        internal readonly RepositorySpec RepSpec;
        internal readonly RevisionInfo RevInfo;
        internal int FSProtection;

        /// <summary>
        /// File.Exists is evaluated once, when the object is built, and passed to the base class
        /// with the output path.
        /// </summary>
        internal MissingDownloadFileInfo(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string outputfile,
            int itemFsProtection) :
            base(repSpec.Server, revInfo.RepId, revInfo.Id, revInfo.Size, revInfo.Hash,
                revInfo.Type, true, outputfile, File.Exists(outputfile))
        {
            RepSpec = repSpec;
            RevInfo = revInfo;
            FSProtection = itemFsProtection;
        }
    }
}

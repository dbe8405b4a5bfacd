/*
 * Pairs a git repository with a RepositorySpec, plus per-mapping flags that the mapping parser
 * fills from writable: and relativeserver: fields.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Settings.Git
{
    public class GitRepositoryMapping
    {
        public Repository GitRepository;
        public RepositorySpec PlasticRepository;

        public bool bIsRelativeServer;
        public bool bIsWritable;
        public bool bSkipUnresolvedXlinks = false;
    }
}

/*
 * Abstract selector content that subclasses extend with repository lookup by path, the root
 * repository spec, mount points and unresolved xlinks. Unresolved xlinks are reported as a map
 * from a string key to an exception.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands
{
    public abstract class TreeContent : SelectorContent
    {
        public abstract RepositoryInfo GetRepositoryInfo(string cmPath);
        public abstract RepositorySpec GetRootRepSpec();
        public abstract IList<MountPointWithPath> GetMountPoints();

        public abstract Dictionary<string, System.Exception> GetUnresolvedXlinks();
        public abstract bool IsUnresolvedXlink(string cmPath);
    }
}

/*
 * Carries one listed item from NodePrinter to LsDisplay. Status decides which fields are read:
 * revision, branch, repository and GUIDs for controlled items, and Type, Date and Size for private
 * ones.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands.Ls
{
    internal class LsDisplayObject
    {
        internal LsDisplayItemStatus Status;
        internal string CurrentPath;
        internal string Name;
        internal string WorkspacePath;
        internal int Chmod;
        internal RevisionInfo RevInfo;
        internal BranchInfo BrInfo;
        internal RepositorySpec RepSpec;
        internal string SymlinkTarget;
        internal Guid Guid;
        internal Guid ItemGuid;
        internal string Type;
        internal DateTime Date;
        internal long Size = 0;
    }
}

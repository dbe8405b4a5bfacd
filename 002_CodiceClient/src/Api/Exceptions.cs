/*
 * Defines the client API's error types, each turning its constructor arguments into a fixed
 * English message. Most of them derive from NotFoundException, so one catch can handle any failed
 * lookup of a repository, workspace, branch, label, changeset, parent changeset, item or revision.
 * WorkspaceLockedException derives straight from Exception and is not caught by that handler.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Api
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message)
            : base(message) {}
    }
    public class RepositoryNotFoundException : NotFoundException
    {
        public RepositoryNotFoundException(string repName)
            : base(string.Format("Unknown repository: {0}", repName)) { }

        public RepositoryNotFoundException(string wkName, string wkPath)
            : base(string.Format(
                "No repository found in workspace {0} ({1})", wkName, wkPath)) { }
    }

    public class WorkspaceNotFoundException : NotFoundException
    {
        public WorkspaceNotFoundException(string wkName)
            : base(string.Format("Unknown workspace: {0}", wkName)) { }
    }

    public class BranchNotFoundException : NotFoundException
    {
        public BranchNotFoundException(string fullBranchName, string repName)
            : base(string.Format(
                "Branch '{0}' not found in repository {1}", fullBranchName, repName)) { }

        /// <summary>
        /// This single-string overload reports a malformed spec rather than a missing branch,
        /// though it is still a NotFoundException.
        /// </summary>
        public BranchNotFoundException(string spec)
            : base(string.Format("Branch spec {0} is not valid", spec)) { }
    }

    public class LabelNotFoundException : NotFoundException
    {
        public LabelNotFoundException(string labelName, string repName)
            : base(string.Format(
                "Label '{0}' not found in repository {1}", labelName, repName)) { }

        public LabelNotFoundException(string spec)
            : base(string.Format("Label spec {0} is not valid", spec)) { }
    }

    public class ChangesetNotFoundException : NotFoundException
    {
        public ChangesetNotFoundException(long changesetId, string repName)
            : base(string.Format(
                "Changeset {0} not found in repository {1}", changesetId, repName)) { }

        public ChangesetNotFoundException(string spec)
            : base(string.Format(
                "Changeset spec {0} is not valid", spec)) { }
    }

    /// <summary>
    /// The type name lacks the Exception suffix, but the type still derives from NotFoundException.
    /// </summary>
    public class ParentChangesetNotFound : NotFoundException
    {
        public ParentChangesetNotFound(string branchName, string repName)
            : base(string.Format(
                "Parent changeset of branch '{0}' not found in repository {1}", branchName, repName)) {}
    }

    /// <summary>
    /// The message takes its arguments in a different order from the parameters: path "/a.cs",
    /// objectType "changeset", source "12" and repName "main" give "Item '/a.cs' not found in
    /// repository main at changeset 12.".
    /// </summary>
    public class ItemNotFoundException : NotFoundException
    {
        public ItemNotFoundException(string path, string objectType, string source, string repName)
            : base(string.Format(
                "Item '{0}' not found in repository {1} at {2} {3}.",
                        path, repName, objectType, source))
        { }
    }

    public class RevisionNotFoundException : NotFoundException
    {
        public RevisionNotFoundException(long revId, string repName)
            : base(string.Format(
                "Revision {0} not found in repository {1}", revId, repName)) { }
    }

    /// <summary>
    /// Thrown by ActionExecutor when the base commands report the target workspace as locked.
    /// </summary>
    public class WorkspaceLockedException : Exception
    {
        public WorkspaceLockedException(string wkName)
            : base(string.Format(
                "Unable to perform the requested action: workspace '{0}' is locked.", wkName)) { }
    }
}

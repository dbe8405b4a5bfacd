/*
 * Turns the Difference nodes of a client-side diff into DiffViewEntry objects. It picks a creator
 * from the node status, and each creator hands its work to a DiffViewEntryBuilder. Entries built
 * for changed, non-xlink items are also stored in a cache keyed first by mount point id and then
 * by right-side revision id, so GetChanged can return them later; Clear empties that cache. A
 * file's type is found from its workspace-side path through the current FileTypeChecker, which
 * SetFileTypeChecker can replace between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Differences
{
    /// <summary>
    /// Holds the per-mount cache of changed entries until Clear, so one instance can serve several
    /// Adapt calls over the same diff.
    /// </summary>
    public class DiffViewEntryClientDiffAdapter
    {
        public DiffViewEntryClientDiffAdapter(
            BranchResolver brResolver,
            FileTypeChecker fileTypeChecker,
            string wkPath)
        {
            mBuilder = new DiffViewEntryBuilder(brResolver);
            mFileTypeChecker = fileTypeChecker;
            mWkPath = wkPath;
        }

        public void Clear()
        {
            mChangedByRevIdByMount.Clear();
        }

        /// <summary>
        /// Changed, Added, Deleted and Moved are the only statuses handled; any other status
        /// returns null, so callers must expect a null entry.
        /// </summary>
        public DiffViewEntry Adapt(MountPoint mount, Difference diff)
        {
            switch(diff.Status)
            {
                case Difference.DiffNodeStatus.Changed:
                    return CreateChangedReviewEntry(
                        mount, diff as DiffChanged);

                case Difference.DiffNodeStatus.Added:
                    return CreateAddedReviewEntry(
                        mount, diff as DiffChanged);

                case Difference.DiffNodeStatus.Deleted:
                    return CreateDeletedReviewEntry(
                        mount, diff as DiffChanged);

                case Difference.DiffNodeStatus.Moved:
                    return CreateMovedReviewEntry(
                        mount, diff as DiffMoved);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Finds only entries stored by AddChanged, which means changed non-xlink entries. Added,
        /// deleted, moved and xlink entries are never returned here. Returns null when the mount
        /// has no stored entries or the revision id is not among them.
        /// </summary>
        public DiffViewEntry GetChanged(
            MountPoint mount, RevisionInfo revInfo)
        {
            Dictionary<long, DiffViewEntry> changedByRevId;
            if (!mChangedByRevIdByMount.TryGetValue(mount.Id, out changedByRevId))
                return null;

            DiffViewEntry result;

            if (changedByRevId.TryGetValue(revInfo.Id, out result))
                return result;

            return null;
        }

        public void SetFileTypeChecker(FileTypeChecker fileTypeChecker)
        {
            mFileTypeChecker = fileTypeChecker;
        }

        DiffViewEntry CreateChangedReviewEntry(MountPoint mount, DiffChanged node)
        {
            if (node is DiffXlinkChanged)
            {
                // Things are different since we are trying to diff two xlinks,
                // that's why we get the xlink from two different DiffNode subclasses:
                // Xlink --> DiffChanged
                // BaseXlink --> DiffXlinkChanged
                DiffXlinkChanged diffXlinkChanged = node as DiffXlinkChanged;
                // If only the file-system protection of the xlink changed, its target is the same
                // on both sides, so the current xlink is used as the base as well.
                Xlink baseXlink = diffXlinkChanged.IsContentChanged
                    ? diffXlinkChanged.BaseXlink
                    : diffXlinkChanged.Xlink;

                return  mBuilder.CreateXlinkChangedWithFsProtReviewEntry(
                    mount,
                    diffXlinkChanged.Xlink,
                    baseXlink,
                    node.ItemFSProtection,
                    node.BaseItemFSProtection,
                    node.Path);
            }

            // A change limited to file-system protection leaves the content revision unchanged, so
            // the right revision is shown on both sides instead of node.Base.
            RevisionInfo baseRevInfo = node.OnlyChangedItemFsProtection
                ? node.RevInfo
                : node.Base;

            DiffViewEntry result = mBuilder.CreateChangedWithFsProtReviewEntry(
                mount,
                node.RevInfo,
                baseRevInfo,
                node.ItemFSProtection,
                node.BaseItemFSProtection,
                node.Path,
                RevisionType.GetType(
                    GetClientPath(mWkPath, node.Path),
                    node.RevInfo.Type,
                    mFileTypeChecker),
                false);

            // Stored so that GetChanged can find this entry later by mount and right-side revision
            // id.
            AddChanged(result);

            return result;
        }

        DiffViewEntry CreateAddedReviewEntry(MountPoint mount, DiffChanged node)
        {
            if (node is DiffXlinkChanged)
            {
                DiffXlinkChanged diffXlinkChanged = node as DiffXlinkChanged;

                return mBuilder.CreateXlinkAddedReviewEntry(
                    mount, diffXlinkChanged.Xlink, node.Path);
            }

            return mBuilder.CreateAddedReviewEntry(
                mount,
                node.RevInfo,
                node.Path,
                RevisionType.GetType(
                    GetClientPath(mWkPath, node.Path),
                    node.RevInfo.Type,
                    mFileTypeChecker),
                false);
        }

        DiffViewEntry CreateDeletedReviewEntry(MountPoint mount, DiffChanged node)
        {
            if (node is DiffXlinkChanged)
            {
                DiffXlinkChanged diffXlinkChanged = node as DiffXlinkChanged;

                return mBuilder.CreateXlinkDeletedReviewEntry(
                    mount, diffXlinkChanged.Xlink, node.Path);
            }

            return mBuilder.CreateDeletedReviewEntry(
                mount,
                node.RevInfo,
                node.Path,
                RevisionType.GetType(
                    GetClientPath(mWkPath, node.Path),
                    node.RevInfo.Type,
                    mFileTypeChecker));
        }

        MovedCodeReviewEntry CreateMovedReviewEntry(MountPoint mount, DiffMoved node)
        {
            return mBuilder.CreateMovedReviewEntry(
                mount,
                node.RevInfo,
                node.DstPath,
                node.SrcPath,
                RevisionType.GetType(
                    GetClientPath(mWkPath, node.Path),
                    node.RevInfo.Type,
                    mFileTypeChecker));
        }

        /// <summary>
        /// Entries with no right revision or no mount are not stored. Dictionary.Add throws if the
        /// same revision id is already stored for that mount, for example when the same changed
        /// node is adapted twice without a Clear in between.
        /// </summary>
        void AddChanged(DiffViewEntry change)
        {
            if (change.Right.Revision == null)
                return;

            if (change.Mount == null)
                return;

            Dictionary<long, DiffViewEntry> changedByRevId;

            if (!mChangedByRevIdByMount.TryGetValue(change.Mount.Id, out changedByRevId))
            {
                changedByRevId = new Dictionary<long, DiffViewEntry>();
                mChangedByRevIdByMount.Add(change.Mount.Id, changedByRevId);
            }

            changedByRevId.Add(change.Right.Revision.Id, change);
        }

        /// <summary>
        /// Type detection needs a workspace-side path. With no workspace path the repository path
        /// is passed through unchanged; otherwise it is mapped into the workspace using the
        /// platform's directory separator.
        /// </summary>
        static string GetClientPath(string wkPath, string nodePath)
        {
            if (wkPath == null)
                return nodePath;

            return WorkspacePath.GetWorkspacePathFromCmPath(
                wkPath, nodePath, Path.DirectorySeparatorChar);
        }

        readonly DiffViewEntryBuilder mBuilder;

        FileTypeChecker mFileTypeChecker;
        readonly string mWkPath;

        /// <summary>
        /// Outer key is the mount point id and inner key is the right-side revision id; entries
        /// stay here until Clear.
        /// </summary>
        Dictionary<MountPointId, Dictionary<long, DiffViewEntry>> mChangedByRevIdByMount =
            new Dictionary<MountPointId, Dictionary<long, DiffViewEntry>>();
    }
}

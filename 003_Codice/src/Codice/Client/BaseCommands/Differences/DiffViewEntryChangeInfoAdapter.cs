/*
 * Turns a pending change (ChangeInfo) into a DiffViewEntry through DiffViewEntryBuilder, choosing
 * the builder call from the change's type flags in a fixed priority order. The left-side revision
 * is the replaced revision, the parent revision fetched from the server for checked-out items, or
 * the revision itself. Xlinks take separate builder calls for added, deleted and changed items,
 * with the previous xlink read from the workspace tree. The two-argument Adapt lets a pure move
 * take its sides and type from a matching change while keeping its own path data.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewEntryChangeInfoAdapter
    {
        public DiffViewEntryChangeInfoAdapter(BranchResolver brResolver)
        {
            mBuilder = new DiffViewEntryBuilder(brResolver);
        }

        /// <summary>
        /// Only for a change in the moved category but not the modified one, and only when a match
        /// exists, are the sides and type copied from the adapted match; the path fields of the
        /// first entry stay.
        /// </summary>
        public DiffViewEntry Adapt(ChangeInfo change, ChangeInfo changeMoveMatch)
        {
            DiffViewEntry entry = Adapt(change);

            if (!IsMovedKind(change))
                return entry;

            if (changeMoveMatch == null)
                return entry;

            DiffViewEntry entryMove = Adapt(changeMoveMatch);
            entry.Left = entryMove.Left;
            entry.Right = entryMove.Right;
            entry.Type = entryMove.Type;

            return entry;
        }

        /// <summary>
        /// The first matching group wins, so a change flagged both Added and Moved becomes an added
        /// entry, and Changed with Moved becomes a changed entry. Flags matching no group fall back
        /// to a changed entry.
        /// </summary>
        internal DiffViewEntry Adapt(ChangeInfo change)
        {
            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                    ChangeTypes.Private | ChangeTypes.Added | ChangeTypes.Ignored))
            {
                return BuildAddedEntry(change);
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                    ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
            {
                return BuildDeletedEntry(change);
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                    ChangeTypes.Replaced))
            {
                return BuildReplacedEntry(change);
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                    ChangeTypes.Copied))
            {
                return BuildAddedEntry(change);
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                    ChangeTypes.Changed | ChangeTypes.CheckedOut))
            {
                return BuildChangedEntry(change);
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                    ChangeTypes.LocallyMoved|ChangeTypes.Moved))
            {
                return BuildMovedEntry(change);
            }

            return BuildChangedEntry(change);
        }

        bool IsMovedKind(ChangeInfo change)
        {
            return ChangeTypesClassifier.IsInMovedCategory(change.ChangeTypes)
                   && !ChangeTypesClassifier.IsInModifiedCategory(change.ChangeTypes);
        }

        /// <summary>
        /// A non-xlink addition gets a blank revision holding only the type and BranchId -1, and is
        /// marked as local data.
        /// </summary>
        DiffViewEntry BuildAddedEntry(ChangeInfo change)
        {
            if (change.IsXlink)
            {
                return mBuilder.CreateXlinkAddedReviewEntry(
                    change.Mount.Mount, change.ClientXLink, change.Path);
            }

            RevisionInfo revInfo = BuildAddedRevision(change.Path, change.DataType);
            return mBuilder.CreateAddedReviewEntry(
                change.Mount.Mount, revInfo, change.Path, change.DataType, true);
        }

        DiffViewEntry BuildDeletedEntry(ChangeInfo change)
        {
            if (change.IsXlink)
            {
                return mBuilder.CreateXlinkDeletedReviewEntry(
                    change.Mount.Mount, change.ClientXLink, change.Path);
            }

            return mBuilder.CreateDeletedReviewEntry(
                change.Mount.Mount, change.RevInfo, change.Path, change.DataType);
        }

        /// <summary>
        /// Xlinks are built on the parent mount against the xlink found in the workspace tree.
        /// Otherwise the right side is local data unless the local file is missing and the revision
        /// is not checked out.
        /// </summary>
        DiffViewEntry BuildChangedEntry(ChangeInfo change)
        {
            if (change.IsXlink)
            {
                return mBuilder.CreateXlinkChangedReviewEntry(
                    change.XlinkParentMount.Mount, change.ClientXLink,
                    GetPreviousXlink(change.Path), change.Path);
            }

            DiffViewEntry entry = mBuilder.CreateChangedReviewEntry(
                change.Mount.Mount, change.RevInfo,
                GetLeftRevisionForChangedEntry(change), change.Path, change.DataType,
                !change.LocalInfo.IsMissing || change.RevInfo.CheckedOut);
            return entry;
        }

        /// <summary>
        /// A replacement with no replaced revision is shown as an addition.
        /// </summary>
        DiffViewEntry BuildReplacedEntry(ChangeInfo change)
        {
            RevisionInfo replacedRev = change.ReplacedRevInfo;
            if (replacedRev == null)
                return BuildAddedEntry(change);

            return mBuilder.CreateChangedReviewEntry(
                change.Mount.Mount, change.RevInfo, replacedRev,
                change.Path, change.DataType,
                !change.LocalInfo.IsMissing || change.RevInfo.CheckedOut);
        }

        /// <summary>
        /// Unless the move is local and the similarity is not exactly 1.0, only the right side is
        /// built. Otherwise the current revision is compared with itself, or with its parent when
        /// checked out, and the right side is marked as local data.
        /// </summary>
        DiffViewEntry BuildMovedEntry(ChangeInfo change)
        {
            if (!ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.LocallyMoved)
                || change.SimilarityPerUnit == 1.0f)
            {
                return mBuilder.CreateMovedReviewEntry(
                    change.Mount.Mount, change.RevInfo,
                    change.Path, change.OldPath, change.DataType);
            }

            RevisionInfo revInfo = change.RevInfo;
            if (change.RevInfo.CheckedOut)
                revInfo = GetParentRev(change.RevInfo, change.RepositorySpec);

            DiffViewEntry entry = mBuilder.CreateMovedWithBaseRevReviewEntry(
                change.Mount.Mount, change.RevInfo, revInfo,
                change.Path, change.OldPath, change.DataType);

            entry.Right.bLocalData = true;
            entry.Right.DataType = change.DataType;

            return entry;
        }

        RevisionInfo BuildAddedRevision(string path, EnumRevisionType revType)
        {
            RevisionInfo ret = new RevisionInfo();
            ret.Type = revType;
            ret.BranchId = -1;
            return ret;
        }

        /// <summary>
        /// Priority: the replaced revision, then the parent of a checked-out revision, else the
        /// same revision, so the hash comparison finds no content change.
        /// </summary>
        RevisionInfo GetLeftRevisionForChangedEntry(ChangeInfo changeInfo)
        {
            if (ChangeTypesOperator.ContainsAny(changeInfo.ChangeTypes, ChangeTypes.Replaced)
                && changeInfo.ReplacedRevInfo != null)
                return changeInfo.ReplacedRevInfo;

            if (changeInfo.RevInfo.CheckedOut)
                return GetParentRev(changeInfo.RevInfo, changeInfo.RepositorySpec);

            return changeInfo.RevInfo;
        }

        /// <summary>
        /// Returns null when the path is not inside a workspace or the workspace tree has no
        /// changed node with an xlink there.
        /// </summary>
        ClientXlink GetPreviousXlink(string path)
        {
            IBaseCommands baseCommands = new BaseCommandsImpl();

            WorkspaceInfo wkInfo = baseCommands.GetWorkspaceFromPath(path);
            if (wkInfo == null)
                return null;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            TreeChangedNode changeInfo = wkTreeHandler.GetChangedNodeForPath(wkInfo, path);

            if (changeInfo == null || changeInfo.Xlink == null)
                return null;

            return changeInfo.ClientXLink;
        }

        /// <summary>
        /// Returns null for a missing revision or ParentId -1; otherwise the parent is fetched from
        /// the repository's server, and a null answer raises CmClientException with the parent id
        /// and the repository's display spec.
        /// </summary>
        RevisionInfo GetParentRev(RevisionInfo revInfo, RepositorySpec repSpec)
        {
            if (revInfo == null || revInfo.ParentId == -1)
                return null;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            RevisionInfo parentRev = CmConnection.Get().GetItemHandler(repInfo.Server).GetRevisionInfo(
                revInfo.RepId, revInfo.ParentId);
            if (parentRev != null)
                return parentRev;

            //normally shouldn't be hit as any revision which is checked out will have its
            //parent available
            throw new CmClientException(
                "PARENT_REVISION_NOT_FOUND", revInfo.ParentId,
                repInfo.GetRepSpec().ToDisplayString());
        }

        readonly DiffViewEntryBuilder mBuilder;
    }
}

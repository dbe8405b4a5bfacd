/*
 * Sends each item-handling operation to a server as a remote call. Each operation copies its
 * arguments into a request message and creates an empty response message. It passes both, with a
 * PlasticMethods identifier and the stored server, to the injected invoker, then returns the field
 * that the invoker filled in the response. Many operations add a one-shot version fallback: if the
 * invoker throws MethodVersionNotSupportedException, the request's Version is lowered to the
 * reported or a fixed version and the same request is sent once more, sometimes after a check that
 * rethrows instead. The query operations also choose the request version before sending and turn
 * two server error texts into keyed CmExceptions; the only shared state is the two fields set in
 * the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client proxy whose explicit IItemHandler members forward every call through mInvokeMethod to
    /// mServer. IPlasticProtocolProxy lets other code get back the same invoker through
    /// GetInvokeMethod.
    /// </summary>
    public class ItemHandlerProxy :
        IItemHandler,
        IPlasticProtocolProxy
    {
        /// <summary>
        /// Stores the target server and the invoker that every remote call goes through. Neither
        /// argument is checked here, and no method reassigns the fields afterwards.
        /// </summary>
        public ItemHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Sends the repository id, the segments, the target volume, the comment and the base file
        /// name in one request. The response is an empty VoidMessage, so the method returns as soon
        /// as Invoke completes, and a failure can only reach the caller as an exception.
        /// </summary>
        void IItemHandler.ArchiveData(RepId repId, ArchiveSegment[] segments, Guid volume, string comment, string baseFileName)
        {
            ArchiveDataMessage msg = new ArchiveDataMessage();
            msg.RepId = repId;
            msg.Segments = segments;
            msg.Volume = volume;
            msg.Comment = comment;
            msg.BaseFileName = baseFileName;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ArchiveData, msg, resp);
        }

        /// <summary>
        /// Sends the merge source at the message's own default version first. If the server rejects
        /// that version, the request is resent once at the maximum version the server reports.
        /// </summary>
        MergeResult IItemHandler.CalculateMerge(MergeSource mergeSource)
        {
            CalculateMergeMessage msg = new CalculateMergeMessage();
            msg.MergeSource = mergeSource;

            try
            {
                MergeResultResponseMessage resp = new MergeResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.CalculateMerge, msg, resp);

                return resp.MergeResult;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // A reported maximum of 0 is not retried here, so for this operation the original
                // exception reaches the caller. Example: the server reports 0, so the exception is
                // rethrown; it reports 2, so Version becomes 2 and the request is sent again.
                if (ex.MaxVersionSupported == 0)
                    throw;

                // The retry reuses the same request object, so every field set above is sent again
                // and only Version differs. An exception from this second Invoke is not caught and
                // reaches the caller.
                msg.Version = ex.MaxVersionSupported;

                // A new response object is created so that the retry starts from an empty response
                // rather than the one used by the rejected attempt.
                MergeResultResponseMessage resp = new MergeResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.CalculateMerge, msg, resp);

                return resp.MergeResult;
            }
        }

        /// <summary>
        /// Changes the revision type of one item with a single call. There is no version fallback,
        /// so a version rejection propagates unchanged.
        /// </summary>
        void IItemHandler.ChangeRevisionType(RepId repId, long itemId, EnumRevisionType type)
        {
            ChangeRevisionTypeMessage msg = new ChangeRevisionTypeMessage();

            msg.RepId = repId;
            msg.ItemId = itemId;
            msg.RevisionType = type;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ChangeRevisionType, msg, resp);
        }

        /// <summary>
        /// Check-in identified by a root revision id. resp is declared outside the try block, so
        /// the first attempt and the retry both feed the single return at the end.
        /// </summary>
        CheckInResult IItemHandler.CheckIn(RepId repId, long brId, long rootRevId, CheckinSource ciSource, CheckinOptions options)
        {
            CheckInMessage msg = new CheckInMessage();

            msg.RepId = repId;
            msg.BranchId = brId;
            msg.RootRevId = rootRevId;
            msg.CiSource = ciSource;
            msg.Options = options;

            CheckInResultResponseMessage resp = new CheckInResultResponseMessage();

            try
            {
                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.CheckIn, msg, resp);
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // As in the tree-based overload, version 0 cannot carry the options, so the retry
                // happens at 0 only when options is None.
                if (ex.MaxVersionSupported == 0 && options != CheckinOptions.None)
                    throw;

                // Example: options None and server maximum 0 gives a retry at version 0. Options
                // set and maximum 0 gives a rethrow. Maximum 3 gives a retry at 3 whatever the
                // options are.
                msg.Version = ex.MaxVersionSupported;
                // The response is replaced so that the value returned below comes only from the
                // retried call.
                resp = new CheckInResultResponseMessage();

                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.CheckIn, msg, resp);
            }

            return resp.CheckInResult;
        }

        /// <summary>
        /// Check-in driven by a changed tree instead of a root revision id, sent under
        /// CheckInChangedTree. It uses the same response type and the same fallback shape as the
        /// other overload.
        /// </summary>
        CheckInResult IItemHandler.CheckIn(
            RepId repId, long brId, ChangedNode changedTree, CheckinSource ciSource, CheckinOptions options)
        {
            CheckInChangedTreeMessage msg = new CheckInChangedTreeMessage();

            msg.RepId = repId;
            msg.BranchId = brId;
            msg.ChangedTree = changedTree;
            msg.CiSource = ciSource;
            msg.Options = options;

            CheckInResultResponseMessage resp = new CheckInResultResponseMessage();

            try
            {
                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.CheckInChangedTree, msg, resp);
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // The retry falls back to version 0 only when no check-in options are requested.
                // With any option set and a maximum of 0, the original exception is rethrown. With
                // a nonzero maximum the retry happens whatever the options are.
                if (ex.MaxVersionSupported == 0 && options != CheckinOptions.None)
                    throw;

                // The lowered version is written into the same request, so the changed tree and
                // the other fields are sent again unchanged.
                msg.Version = ex.MaxVersionSupported;
                resp = new CheckInResultResponseMessage();

                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.CheckInChangedTree, msg, resp);
            }

            return resp.CheckInResult;
        }

        /// <summary>
        /// Moves a changeset to another branch with one call and no fallback. The method returns
        /// once Invoke completes.
        /// </summary>
        void IItemHandler.MoveChangeset(RepId repId, long changesetId, long branchId)
        {
            MoveChangesetMessage msg = new MoveChangesetMessage();

            msg.RepId = repId;
            msg.ChangesetId = changesetId;
            msg.BranchId = branchId;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.MoveChangeset, msg, resp);
        }

        /// <summary>
        /// Returns the server's boolean as it is. A false result is passed back to the caller, not
        /// turned into an exception.
        /// </summary>
        bool IItemHandler.DeleteChangeset(RepId repId, long changesetId)
        {
            DeleteChangesetMessage msg = new DeleteChangesetMessage();

            msg.RepId = repId;
            msg.ChangesetId = changesetId;

            BoolResponseMessage resp = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteChangeset, msg, resp);

            return resp.Response;
        }

        /// <summary>
        /// Diff between two changesets. Unlike CalculateMerge, the fallback has no guard, so even a
        /// reported maximum of 0 leads to a retry at version 0.
        /// </summary>
        DiffResult IItemHandler.Diff(RepId repId, long srcCsetId, long dstCsetId, DiffModifiers flags)
        {
            DiffMessage msg = new DiffMessage();

            msg.RepId = repId;
            msg.SrcCsetId = srcCsetId;
            msg.DstCsetId = dstCsetId;
            msg.Flags = flags;

            try
            {
                DiffResultResponseMessage resp = new DiffResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.Diff, msg, resp);

                return resp.DiffResult;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // The lowered version is written into the same request, so the ids and the flags
                // are sent again unchanged.
                msg.Version = ex.MaxVersionSupported;

                DiffResultResponseMessage resp = new DiffResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.Diff, msg, resp);

                return resp.DiffResult;
            }
        }

        /// <summary>
        /// Diff that also sends the source and destination changed trees and optional cloaking info
        /// alongside the two changeset ids.
        /// </summary>
        DiffResult IItemHandler.DiffWithChanges(
            RepId repId, long srcCsetId, long dstCsetId,
            ChangedNode srcChangedTree, ChangedNode dstChangedTree,
            DiffModifiers flags, MergeCloakedInfo cloakedInfo)
        {
            DiffWithChangesMessage msg = new DiffWithChangesMessage();

            msg.RepId = repId;
            msg.SrcCsetId = srcCsetId;
            msg.DstCsetId = dstCsetId;

            msg.SrcChangedTree = srcChangedTree;
            msg.DstChangedTree = dstChangedTree;

            msg.Flags = flags;
            msg.CloakedInfo = cloakedInfo;

            try
            {
                DiffResultResponseMessage resp = new DiffResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.DiffWithChanges, msg, resp);

                return resp.DiffResult;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // Falling back to version 0 is refused only when cloakedInfo is non-null, and then
                // the original exception is rethrown. Example: cloakedInfo null and maximum 0
                // gives a retry at 0. cloakedInfo set and maximum 1 gives a retry at 1.
                if (ex.MaxVersionSupported == 0 && cloakedInfo != null)
                    throw;

                msg.Version = ex.MaxVersionSupported;

                DiffResultResponseMessage resp = new DiffResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.DiffWithChanges, msg, resp);

                return resp.DiffResult;
            }
        }

        /// <summary>
        /// Diff limited to the subtree at cmpath. Like Diff, the fallback has no guard and retries
        /// at whatever maximum the server reports, including 0.
        /// </summary>
        DiffResult IItemHandler.SubtreeDiff(RepId repId, long srcCsetId, long dstCsetId, string cmpath, DiffModifiers flags)
        {
            SubTreeDiffMessage msg = new SubTreeDiffMessage();

            msg.RepId = repId;
            msg.SrcCsetId = srcCsetId;
            msg.DstCsetId = dstCsetId;
            msg.CmPath = cmpath;
            msg.Flags = flags;

            try
            {
                DiffResultResponseMessage resp = new DiffResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.SubtreeDiff, msg, resp);

                return resp.DiffResult;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                DiffResultResponseMessage resp = new DiffResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.SubtreeDiff, msg, resp);

                return resp.DiffResult;
            }
        }

        /// <summary>
        /// Sends the query string for the repository. The response object is filled by Invoke, but
        /// nothing is returned to the caller.
        /// </summary>
        void IItemHandler.ExecuteQuery(RepId repId, string query)
        {
            ExecuteQueryMessage msg = new ExecuteQueryMessage();

            msg.RepId = repId;
            msg.Query = query;

            ExecuteQueryResultResponseMessage resp = new ExecuteQueryResultResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ExecuteQuery, msg, resp);
        }

        /// <summary>
        /// Runs several queries in one request. The request version is chosen from all the queries
        /// together before anything is sent.
        /// </summary>
        object[] IItemHandler.ExecuteSimpleQuery(RepId[] repIds, Query[] queries)
        {
            ExecuteSimpleQueriesMessage msg = new ExecuteSimpleQueriesMessage();

            msg.RepIds = repIds;
            msg.Queries = queries;

            // The flag becomes true if any single query pages or sorts. An empty queries array
            // leaves both flags false, so the request goes at version 0. A null array throws in
            // the foreach before any call is made.
            bool bUsesPaginationOrSorting = false;
            foreach (Query query in queries)
            {
                bUsesPaginationOrSorting |= UsesPaginationOrSorting(query);
            }

            bool bObjectTypeRequiresResponseVersion = false;
            foreach (Query query in queries)
            {
                bObjectTypeRequiresResponseVersion |= ObjectTypeRequiresResponseVersion(query);
            }

            // Version 2 wins over 1 because it is assigned last. Example: one query with Limit 50
            // on an object type outside the helper's list gives version 1; adding a Review query
            // to the array gives version 2.
            msg.Version = 0;
            if (bUsesPaginationOrSorting)
                msg.Version = 1;

            if (bObjectTypeRequiresResponseVersion)
                msg.Version = 2;

            try
            {
                QueryResultArrayResponseMessage resp = new QueryResultArrayResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.ExecuteSimpleQueries, msg, resp);

                return resp.QueryResults;
            }
            catch (CmException ex)
            {
                if (ex.Message.Contains(FIND_QUERY_BRANCH_HIDDEN_NOT_SUPPORTED_ERROR))
                    throw new CmException("HIDE_UNHIDE_BRANCH_NOT_SUPPORTED", mServer.OriginalUrl);

                if (ex.Message.Contains(FIND_QUERY_CHANGE_REVIEW_COMMENT_NOT_SUPPORTED_ERROR))
                    throw new CmException("UPGRADE_SERVER_FOR_NEW_CODE_REVIEW_ERROR", mServer.OriginalUrl);

                throw;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // The code treats a server limited to version 0 as unable to run paged or sorted
                // queries and reports FIND_SORTING_PAGINATION_NOT_SUPPORTED. Without paging or
                // sorting, even a maximum of 0 is retried.
                if (bUsesPaginationOrSorting && (ex.MaxVersionSupported == 0))
                {
                    throw new CmException("FIND_SORTING_PAGINATION_NOT_SUPPORTED", mServer.OriginalUrl);
                }
                // This retry runs inside the version handler, so a CmException from the second
                // Invoke is not translated by the handler above. Example: a version-2 request to a
                // server reporting 1 is resent at 1.
                msg.Version = ex.MaxVersionSupported;

                QueryResultArrayResponseMessage resp = new QueryResultArrayResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.ExecuteSimpleQueries, msg, resp);

                return resp.QueryResults;
            }
        }

        /// <summary>
        /// Single-query counterpart of the array overload. It uses the same version selection and
        /// the same error translation, with both flags taken from the one query.
        /// </summary>
        object IItemHandler.ExecuteSimpleQuery(RepId repId, Query query)
        {
            ExecuteSimpleQueryMessage msg = new ExecuteSimpleQueryMessage();

            msg.RepId = repId;
            msg.Query = query;

            // Start from 0, raise the version to 1 for paging or sorting, and to 2 for the object
            // types the helper lists. The last assignment wins, so a paged Review query goes at 2.
            msg.Version = 0;
            if (UsesPaginationOrSorting(query))
                msg.Version = 1;

            if (ObjectTypeRequiresResponseVersion(query))
                msg.Version = 2;

            try
            {
                QueryResultResponseMessage resp = new QueryResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.ExecuteSimpleQuery, msg, resp);

                return resp.QueryResult;
            }
            catch (CmException ex)
            {
                if (ex.Message.Contains(FIND_QUERY_BRANCH_HIDDEN_NOT_SUPPORTED_ERROR))
                    throw new CmException("HIDE_UNHIDE_BRANCH_NOT_SUPPORTED", mServer.OriginalUrl);

                if (ex.Message.Contains(FIND_QUERY_CHANGE_REVIEW_COMMENT_NOT_SUPPORTED_ERROR))
                    throw new CmException("UPGRADE_SERVER_FOR_NEW_CODE_REVIEW_ERROR", mServer.OriginalUrl);

                throw;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // UsesPaginationOrSorting is evaluated again on the same query and gives the same
                // answer as it did before the call.
                if (UsesPaginationOrSorting(query) && ex.MaxVersionSupported == 0)
                {
                    throw new CmException("FIND_SORTING_PAGINATION_NOT_SUPPORTED", mServer.OriginalUrl);
                }

                // The retry sends the same query again. Only Version changes, so an exception from
                // this call reaches the caller as it is.
                msg.Version = ex.MaxVersionSupported;

                QueryResultResponseMessage resp = new QueryResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.ExecuteSimpleQuery, msg, resp);

                return resp.QueryResult;
            }
        }

        /// <summary>
        /// Annotate request built from a RevisionInfo alone. The fallback retries once at the
        /// reported maximum, with no check, and returns the node from whichever attempt succeeded.
        /// </summary>
        AnnotateNode IItemHandler.GetAnnotate(RevisionInfo revInfo)
        {
            GetAnnotateMessage msg = new GetAnnotateMessage();

            msg.RevisionInfo = revInfo;

            try
            {
                AnnotateNodeResponseMessage resp = new AnnotateNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetAnnotate, msg, resp);

                return resp.Node;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                AnnotateNodeResponseMessage resp = new AnnotateNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetAnnotate, msg, resp);

                return resp.Node;
            }
        }

        /// <summary>
        /// Annotate graph for branch differences, keyed by branch, item and revision ids. The
        /// unconditional fallback works as in GetAnnotate.
        /// </summary>
        AnnotateNode IItemHandler.GetAnnotateGraphForBranchDifferences(RepId repId, long brId, long itemId, long revId)
        {
            GetAnnotateGraphForBranchDifferencesMessage msg = new GetAnnotateGraphForBranchDifferencesMessage();

            msg.RepId = repId;
            msg.BranchId = brId;
            msg.ItemId = itemId;
            msg.RevId = revId;

            try
            {
                AnnotateNodeResponseMessage resp = new AnnotateNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetAnnotateGraphForBranchDifferences, msg, resp);

                return resp.Node;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                AnnotateNodeResponseMessage resp = new AnnotateNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetAnnotateGraphForBranchDifferences, msg, resp);

                return resp.Node;
            }
        }

        /// <summary>
        /// Changeset-based variant of the branch-difference annotate call. It has the same request
        /// shape apart from CsetId, and the same retry.
        /// </summary>
        AnnotateNode IItemHandler.GetAnnotateGraphForChangesetDifferences(RepId repId, long csetId, long itemId, long revId)
        {
            GetAnnotateGraphForChangesetDifferencesMessage msg = new GetAnnotateGraphForChangesetDifferencesMessage();

            msg.RepId = repId;
            msg.CsetId = csetId;
            msg.ItemId = itemId;
            msg.RevId = revId;

            try
            {
                AnnotateNodeResponseMessage resp = new AnnotateNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetAnnotateGraphForChangesetDifferences, msg, resp);

                return resp.Node;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                AnnotateNodeResponseMessage resp = new AnnotateNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetAnnotateGraphForChangesetDifferences, msg, resp);

                return resp.Node;
            }
        }

        /// <summary>
        /// Looks up one changeset by GUID with a single call and no fallback. What the server
        /// returns for an unknown GUID is passed through unchanged.
        /// </summary>
        ChangesetInfo IItemHandler.GetChangesetInfo(RepId repId, Guid csGuid)
        {
            GetChangesetInfoByGuidMessage msg = new GetChangesetInfoByGuidMessage();

            msg.RepId = repId;
            msg.GUID = csGuid;

            ChangesetInfoResponseMessage resp = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetInfoByGuid, msg, resp);

            return resp.CsetInfo;
        }

        /// <summary>
        /// Same lookup as the GUID overload, keyed by changeset number and sent under
        /// GetChangesetInfoByNumber.
        /// </summary>
        ChangesetInfo IItemHandler.GetChangesetInfo(RepId repId, long csNumber)
        {
            GetChangesetInfoByCsetNumberMessage msg = new GetChangesetInfoByCsetNumberMessage();

            msg.RepId = repId;
            msg.CsetNumber = csNumber;

            ChangesetInfoResponseMessage resp = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetInfoByNumber, msg, resp);

            return resp.CsetInfo;
        }

        /// <summary>
        /// Batch lookup by GUID. The list is sent as given and the response list is returned as it
        /// is, with no reordering or matching done here.
        /// </summary>
        IList<ChangesetInfo> IItemHandler.GetChangesetsInfo(
            RepId repId, IList<Guid> csets)
        {
            GetChangesetsInfoByGuidMessage msg = new GetChangesetsInfoByGuidMessage();

            msg.RepId = repId;
            msg.GUIDS = csets;

            ChangesetInfoListResponseMessage resp = new ChangesetInfoListResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetsInfoByGuid, msg, resp);

            return resp.ChangesetsInfo;
        }

        /// <summary>
        /// Batch lookup by changeset number. It shares the response message type with the GUID
        /// batch but is sent under GetChangesetsInfoByNumber.
        /// </summary>
        List<ChangesetInfo> IItemHandler.GetChangesetsInfo(
            RepId repId, List<long> csNumbers)
        {
            GetChangesetsInfoByCsetNumberMessage msg = new GetChangesetsInfoByCsetNumberMessage();

            msg.RepId = repId;
            msg.CsetNumbers = csNumbers;

            ChangesetInfoListResponseMessage resp = new ChangesetInfoListResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetsInfoByNumber, msg, resp);

            return resp.ChangesetsInfo;
        }

        /// <summary>
        /// Fetches the tree of a changeset below cmpath with the given tree options. The fallback
        /// retries once at the server's reported maximum.
        /// </summary>
        TreeNode IItemHandler.GetChangesetTree(RepId repId, long csetNumber, string cmpath, TreeOptions options)
        {
            GetChangesetTreeMessage msg = new GetChangesetTreeMessage();

            msg.RepId = repId;
            msg.CsetNumber = csetNumber;
            msg.CmPath = cmpath;
            msg.TreeOptions = options;

            try
            {
                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTree, msg, resp);

                return resp.TreeNode;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTree, msg, resp);

                return resp.TreeNode;
            }
        }

        /// <summary>
        /// Tree request that also carries cloaking rules, a mount path and cloaked options. On
        /// fallback these fields stay in the request and are resent with only Version lowered.
        /// </summary>
        TreeNode IItemHandler.GetChangesetCloakedTree(RepId repId, long csetNumber, string cmpath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            GetChangesetCloakedTreeMessage msg = new GetChangesetCloakedTreeMessage();

            msg.RepId = repId;
            msg.CsetNumber = csetNumber;
            msg.CmPath = cmpath;
            msg.TreeOptions = treeOptions;
            msg.CloakedRules = cloakedRules;
            msg.MountPath = mountPath;
            msg.CloakedOptions = cloakedOptions;

            try
            {
                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetCloakedTree, msg, resp);

                return resp.TreeNode;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetCloakedTree, msg, resp);

                return resp.TreeNode;
            }
        }

        /// <summary>
        /// Fetches a changeset tree located through one revision id. It uses the same one-shot
        /// fallback and the same serialized tree response as GetChangesetTree.
        /// </summary>
        TreeNode IItemHandler.GetChangesetTreeForRevision(RepId repId, long revId, TreeOptions options)
        {
            GetChangesetTreeForRevisionMessage msg = new GetChangesetTreeForRevisionMessage();

            msg.RepId = repId;
            msg.RevId = revId;
            msg.Options = options;

            try
            {
                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTreeForRevision, msg, resp);

                return resp.TreeNode;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTreeForRevision, msg, resp);

                return resp.TreeNode;
            }
        }

        /// <summary>
        /// Same as the revision-id variant, but the revision is named by a RevSpec, which the
        /// request carries as it is.
        /// </summary>
        TreeNode IItemHandler.GetChangesetTreeForRevisionByRevSpec(
            RepId repId, RevSpec revSpec, TreeOptions options)
        {
            GetChangesetTreeForRevisionByRevSpecMessage msg = new GetChangesetTreeForRevisionByRevSpecMessage();

            msg.RepId = repId;
            msg.RevSpec = revSpec;
            msg.Options = options;

            try
            {
                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTreeForRevisionByRevSpec, msg, resp);

                return resp.TreeNode;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTreeForRevisionByRevSpec, msg, resp);

                return resp.TreeNode;
            }
        }

        /// <summary>
        /// Combines the RevSpec lookup with the cloaking fields of GetChangesetCloakedTree. The
        /// retry again changes only Version.
        /// </summary>
        TreeNode IItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
            RepId repId, RevSpec revSpec, string cmPath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            GetChangesetCloakedTreeForRevisionByRevSpecMessage msg =
                new GetChangesetCloakedTreeForRevisionByRevSpecMessage();

            msg.RepId = repId;
            msg.RevSpec = revSpec;
            msg.CmPath = cmPath;
            msg.TreeOptions = treeOptions;
            msg.CloakedRules = cloakedRules;
            msg.MountPath = mountPath;
            msg.CloakedOptions = cloakedOptions;

            try
            {
                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec, msg, resp);

                return resp.TreeNode;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec, msg, resp);

                return resp.TreeNode;
            }
        }

        /// <summary>
        /// Tree for a revision that exists only within a merge source, selected by item id. The
        /// fallback retries once at the reported maximum.
        /// </summary>
        TreeNode IItemHandler.GetChangesetTreeForVirtualRevision(MergeSource mergeSource, long itemId)
        {
            GetChangesetTreeForVirtualRevisionMessage msg = new GetChangesetTreeForVirtualRevisionMessage();

            msg.MergeSource = mergeSource;
            msg.ItemId = itemId;

            try
            {
                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTreeForVirtualRevision, msg, resp);

                return resp.TreeNode;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTreeForVirtualRevision, msg, resp);

                return resp.TreeNode;
            }
        }

        /// <summary>
        /// Returns the first changeset on a branch with a single call and no version fallback.
        /// </summary>
        ChangesetInfo IItemHandler.GetFirstChangesetOnBranch(RepId repId, long brId)
        {
            GetFirstChangesetOnBranchMessage msg = new GetFirstChangesetOnBranchMessage();

            msg.RepId = repId;
            msg.BranchId = brId;

            ChangesetInfoResponseMessage resp = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetFirstChangesetOnBranch, msg, resp);

            return resp.CsetInfo;
        }

        /// <summary>
        /// Returns item metadata for one item id. There is no fallback, so a version rejection
        /// reaches the caller.
        /// </summary>
        ItemInfo IItemHandler.GetItemInfo(RepId repId, long itemId)
        {
            GetItemInfoMessage msg = new GetItemInfoMessage();

            msg.RepId = repId;
            msg.ItemId = itemId;

            ItemInfoResponseMessage resp = new ItemInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetItemInfo, msg, resp);

            return resp.ItemInfo;
        }

        /// <summary>
        /// Mirror of GetFirstChangesetOnBranch for the last changeset, using the same response
        /// type.
        /// </summary>
        ChangesetInfo IItemHandler.GetLastChangesetOnBranch(RepId repId, long brId)
        {
            GetLastChangesetOnBranchMessage msg = new GetLastChangesetOnBranchMessage();

            msg.RepId = repId;
            msg.BranchId = brId;

            ChangesetInfoResponseMessage resp = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLastChangesetOnBranch, msg, resp);

            return resp.CsetInfo;
        }

        ChangesetInfo IItemHandler.GetNewestChangesetForRepository(RepId repId)
        {
            // Builds its request with an initializer that sets only RepId, so BranchId keeps its
            // default value, and sends it under GetNewestChangesetForRepository.
            GetLastChangesetOnBranchMessage msg = new GetLastChangesetOnBranchMessage() { RepId = repId };

            ChangesetInfoResponseMessage resp = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetNewestChangesetForRepository, msg, resp);

            return resp.CsetInfo;
        }

        /// <summary>
        /// Returns SelectorContent rather than a bare TreeNode for the last changeset on a branch.
        /// The one-shot fallback works as in the other tree calls.
        /// </summary>
        SelectorContent IItemHandler.GetLastChangesetTreeOnBranch(RepId repId, long brId, string cmpath, TreeOptions options)
        {
            GetLastChangesetTreeOnBranchMessage msg = new GetLastChangesetTreeOnBranchMessage();

            msg.RepId = repId;
            msg.BranchId = brId;
            msg.CmPath = cmpath;
            msg.TreeOptions = options;

            try
            {
                SerializedSelectorContentResponseMessage resp = new SerializedSelectorContentResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetLastChangesetTreeOnBranch, msg, resp);

                return resp.SelectorContent;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                SerializedSelectorContentResponseMessage resp = new SerializedSelectorContentResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetLastChangesetTreeOnBranch, msg, resp);

                return resp.SelectorContent;
            }
        }

        /// <summary>
        /// Cloaked variant of GetLastChangesetTreeOnBranch. It sends the rules, mount path and
        /// cloaked options, and resends them unchanged on fallback.
        /// </summary>
        Codice.CM.Common.Tree.SelectorContent IItemHandler.GetLastChangesetCloakedTreeOnBranch(
            RepId repId, long brId, string cmpath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            GetLastChangesetCloakedTreeOnBranchMessage msg = new GetLastChangesetCloakedTreeOnBranchMessage();

            msg.RepId = repId;
            msg.BranchId = brId;
            msg.CmPath = cmpath;
            msg.TreeOptions = treeOptions;
            msg.CloakedRules = cloakedRules;
            msg.MountPath = mountPath;
            msg.CloakedOptions = cloakedOptions;

            try
            {
                SerializedSelectorContentResponseMessage resp = new SerializedSelectorContentResponseMessage();
                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.GetLastChangesetCloakedTreeOnBranch, msg, resp);

                return resp.SelectorContent;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                SerializedSelectorContentResponseMessage resp = new SerializedSelectorContentResponseMessage();
                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.GetLastChangesetCloakedTreeOnBranch, msg, resp);

                return resp.SelectorContent;
            }
        }

        /// <summary>
        /// Returns the server's name array for the given item ids. No mapping, ordering or length
        /// check is done here.
        /// </summary>
        string[] IItemHandler.GetLastItemNames(RepId repId, long[] itemIds)
        {
            GetLastItemNamesMessage msg = new GetLastItemNamesMessage();

            msg.RepId = repId;
            msg.ItemIds = itemIds;

            StringArrayResponseMessage resp = new StringArrayResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLastItemNames, msg, resp);

            return resp.Response;
        }

        /// <summary>
        /// Keyed by repository name rather than RepId, unlike most calls in this class.
        /// </summary>
        LockRule IItemHandler.GetLockRule(string repname)
        {
            GetLockRuleMessage msg = new GetLockRuleMessage();

            msg.RepName = repname;

            try
            {
                LockRuleResponseMessage resp = new LockRuleResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetLockRule, msg, resp);

                return resp.LockRule;
            }
            catch (MethodVersion.MethodVersionNotSupportedException)
            {
                // This fallback ignores the exception's reported maximum and always retries at
                // version 1. If the server rejects 1 as well, that second exception reaches the
                // caller.
                msg.Version = 1;

                LockRuleResponseMessage resp = new LockRuleResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetLockRule, msg, resp);

                return resp.LockRule;
            }
        }

        /// <summary>
        /// Adds a lock rule. dryRun is passed through, and the method returns once Invoke
        /// completes.
        /// </summary>
        void IItemHandler.AddLockRule(RepId repId, string newRule, bool dryRun)
        {
            AddLockRuleMessage msg = new AddLockRuleMessage();

            msg.RepId = repId;
            msg.NewRule = newRule;
            msg.DryRun = dryRun;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.AddLockRule, msg, resp);
        }

        /// <summary>
        /// Requests merge links from the given UTC tick count onward. The ticks value is sent as it
        /// is, with no conversion here.
        /// </summary>
        IList<MergeLink> IItemHandler.GetMergeLinks(RepId repId, ulong fromUtcTicks)
        {
            GetMergeLinksMessage msg = new GetMergeLinksMessage();

            msg.RepId = repId;
            msg.FromUtcTicks = fromUtcTicks;

            MergeLinkListResponseMessage resp = new MergeLinkListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetMergeLinks, msg, resp);

            return resp.MergeLinks;
        }

        /// <summary>
        /// Requests size new ids for the repository. The result is returned as the non-generic
        /// IList that the response provides.
        /// </summary>
        IList IItemHandler.GetNewRepositoryIds(RepId repId, int size)
        {
            GetNewRepositoryIdsMessage msg = new GetNewRepositoryIdsMessage();

            msg.RepId = repId;
            msg.Size = size;

            NewRepositoryIdsResponseMessage resp = new NewRepositoryIdsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetNewRepositoryIds, msg, resp);

            return resp.NewRepositoryIds;
        }

        /// <summary>
        /// Returns the not-merged heads of a branch as a changeset list, with no fallback.
        /// </summary>
        IList<ChangesetInfo> IItemHandler.GetNotMergedHeadsOnBranch(RepId repId, long brId)
        {
            GetNotMergedHeadsOnBranchMessage msg = new GetNotMergedHeadsOnBranchMessage();

            msg.RepId = repId;
            msg.BranchId = brId;

            ChangesetInfoListResponseMessage resp = new ChangesetInfoListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetNotMergedHeadsOnBranch, msg, resp);

            return resp.ChangesetsInfo;
        }

        /// <summary>
        /// Fetches one segment of one object's data of the given type. The segment index goes
        /// unchanged into the request.
        /// </summary>
        DataPacket IItemHandler.GetObjectData(RepId repId, long objId, EnumDataType dataType, ulong segment)
        {
            GetObjectDataMessage msg = new GetObjectDataMessage();

            msg.RepId = repId;
            msg.ObjId = objId;
            msg.DataType = dataType;
            msg.Segment = segment;

            DataPacketMessage resp = new DataPacketMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectData, msg, resp);

            return resp.DataPacket;
        }

        /// <summary>
        /// Maps object ids to GUIDs in one call and returns the server's array as it is.
        /// </summary>
        Guid[] IItemHandler.GetObjectGuids(RepId repId, long[] objIds)
        {
            GetObjectGuidsMessage msg = new GetObjectGuidsMessage();

            msg.RepId = repId;
            msg.ObjIds = objIds;

            GuidArrayResponseMessage resp = new GuidArrayResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectGuids, msg, resp);

            return resp.GUIDs;
        }

        /// <summary>
        /// The three arrays are sent side by side as given. No length check or pairing is done
        /// here, and the whole result comes back as one DataPacket.
        /// </summary>
        DataPacket IItemHandler.GetObjectsData(RepId repId, long[] revIds, EnumDataType[] types, ulong[] segments)
        {
            GetObjectsDataMessage msg = new GetObjectsDataMessage();

            msg.RepId = repId;
            msg.RevIds = revIds;
            msg.Types = types;
            msg.Segments = segments;

            DataPacketMessage resp = new DataPacketMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectsData, msg, resp);

            return resp.DataPacket;
        }

        /// <summary>
        /// Returns the changeset a branch starts from, with a single call and no version fallback.
        /// </summary>
        ChangesetInfo IItemHandler.GetParentChangesetForBranch(RepId repId, long brId)
        {
            GetParentChangesetForBranchMessage msg = new GetParentChangesetForBranchMessage();

            msg.RepId = repId;
            msg.BranchId = brId;

            ChangesetInfoResponseMessage resp = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetParentChangesetForBranch, msg, resp);

            return resp.CsetInfo;
        }

        /// <summary>
        /// Partial tree for a changeset id. The fallback retries once at the reported maximum.
        /// </summary>
        TreeNode IItemHandler.GetPartialChangesetTree(RepId repId, long csetId)
        {
            GetPartialChangesetTreeMessage msg = new GetPartialChangesetTreeMessage();

            msg.RepId = repId;
            msg.CsetId = csetId;

            try
            {
                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetPartialChangesetTree, msg, resp);

                return resp.TreeNode;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                SerializedTreeNodeResponseMessage resp = new SerializedTreeNodeResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetPartialChangesetTree, msg, resp);

                return resp.TreeNode;
            }
        }

        /// <summary>
        /// Declared public, so it can be called directly on the proxy type without a cast to
        /// IItemHandler. The requested time range is sent as UTC ticks.
        /// </summary>
        public BranchExplorerData GetBranchExplorer(
               RepId repId, long utcStartTicks, long utcEndTicks, BranchExplorerOptions options)
        {
            GetBranchExplorerMessage msg = new GetBranchExplorerMessage();

            msg.RepId = repId;
            msg.UtcStartTicks = utcStartTicks;
            msg.UtcEndTicks = utcEndTicks;
            msg.Options = options;

            // 64361 Default to version 1 if using the default.
            // This is to avoid a client-server version mismatch if the
            // client and server are modified in the same sprint.
            if (options == BranchExplorerOptions.None)
                msg.Version = 1;

            // resp is created once, so the retry below fills the same response object that the
            // first attempt used.
            BranchExplorerDataResponseMessage resp = new BranchExplorerDataResponseMessage();
            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchExplorer, msg, resp);
                return resp.BranchExplorerData;
            }
            catch (MethodVersion.MethodVersionNotSupportedException)
            {
                // With IncludeHidden set, the fallback is refused and the original exception
                // propagates. Otherwise the request is resent at the fixed version 1, not at the
                // server's reported maximum. Example: options IncludeHidden gives a rethrow;
                // options without that flag give a resend at 1.
                if (options.HasFlag(BranchExplorerOptions.IncludeHidden))
                    throw;

                msg.Version = 1;

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchExplorer, msg, resp);
                return resp.BranchExplorerData;
            }
        }

        /// <summary>
        /// Lists the children of one directory revision with a single call and no fallback.
        /// </summary>
        ChildItem[] IItemHandler.GetRevisionChildren(RepId repId, long directoryRevisionId)
        {
            GetRevisionChildrenMessage msg = new GetRevisionChildrenMessage();

            msg.RepId = repId;
            msg.DirectoryRevisionId = directoryRevisionId;

            ChildItemArrayResponseMessage resp = new ChildItemArrayResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionChildren, msg, resp);

            return resp.ChildItems;
        }

        /// <summary>
        /// History of one item. The unconditional one-shot fallback uses the reported maximum.
        /// </summary>
        HistoryBase[] IItemHandler.GetRevisionHistory(RepId repId, long itemId)
        {
            GetRevisionHistoryMessage msg = new GetRevisionHistoryMessage();

            msg.RepId = repId;
            msg.ItemId = itemId;

            try
            {
                HistoryBaseArrayResponseMessage resp = new HistoryBaseArrayResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionHistory, msg, resp);

                return resp.History;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                HistoryBaseArrayResponseMessage resp = new HistoryBaseArrayResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionHistory, msg, resp);

                return resp.History;
            }
        }

        /// <summary>
        /// Metadata for one revision id, with the same one-shot fallback as GetRevisionHistory.
        /// </summary>
        RevisionInfo IItemHandler.GetRevisionInfo(RepId repId, long revisionId)
        {
            GetRevisionInfoMessage msg = new GetRevisionInfoMessage();

            msg.RepId = repId;
            msg.RevisionId = revisionId;

            try
            {
                RevisionInfoResponseMessage resp = new RevisionInfoResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionInfo, msg, resp);

                return resp.RevisionInfo;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                RevisionInfoResponseMessage resp = new RevisionInfoResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionInfo, msg, resp);

                return resp.RevisionInfo;
            }
        }

        /// <summary>
        /// Merges of one object, filtered by object type and change type. There is no version
        /// fallback.
        /// </summary>
        RevisionMerge[] IItemHandler.GetRevisionMerges(
            RepId repId, long objId, ObjectType type, MergeChangeType changeType)
        {
            GetRevisionMergesMessage msg = new GetRevisionMergesMessage();

            msg.RepId = repId;
            msg.ObjId = objId;
            msg.ObjectType = type;
            msg.MergeChangeType = changeType;

            SerializedRevisionMergesResponseMessage resp = new SerializedRevisionMergesResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionMerges, msg, resp);

            return resp.RevisionMerges;
        }

        /// <summary>
        /// Batch revision lookup. The id list is sent as it is, and the fallback retries once at
        /// the reported maximum.
        /// </summary>
        List<RevisionInfo> IItemHandler.GetRevisionsInfo(RepId repId, List<long> revisionIds)
        {
            GetRevisionsInfoMessage msg = new GetRevisionsInfoMessage();

            msg.RepId = repId;
            msg.RevisionIds = revisionIds;

            try
            {
                RevisionInfoArrayResponseMessage resp = new RevisionInfoArrayResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionsInfo, msg, resp);

                return resp.RevisionInfos;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                RevisionInfoArrayResponseMessage resp = new RevisionInfoArrayResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionsInfo, msg, resp);

                return resp.RevisionInfos;
            }
        }

        /// <summary>
        /// Sends the base changesets and the heads side by side, and returns the server's changeset
        /// list unchanged.
        /// </summary>
        IList<ChangesetInfo> IItemHandler.GetUnlinkedFromBaseChangesets(
            RepId repId, IList<long> baseCsets, IList<long> heads)
        {
            GetUnlinkedFromBaseChangesetMessage msg = new GetUnlinkedFromBaseChangesetMessage();

            msg.RepId = repId;
            msg.BaseCsets = baseCsets;
            msg.Heads = heads;

            ChangesetInfoListResponseMessage resp = new ChangesetInfoListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetUnlinkedFromBaseChangesets, msg, resp);

            return resp.ChangesetsInfo;
        }

        /// <summary>
        /// Locks the items described by lockSource with a single call. There is no fallback, and
        /// the method returns once Invoke completes.
        /// </summary>
        void IItemHandler.LockItems(RepId repId, LockRepSource lockSource)
        {
            LockItemsMessage msg = new LockItemsMessage();

            msg.RepId = repId;
            msg.LockSource = lockSource;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.LockItems, msg, resp);
        }

        /// <summary>
        /// Sends a LockExtendedItemsMessage under the PlasticMethods.LockItems identifier. There is
        /// no fallback, so a version rejection reaches the caller.
        /// </summary>
        void IItemHandler.LockExtendedItems(RepId repId, ExtendedLockRepSource lockSource, LockOptions options)
        {
            LockExtendedItemsMessage msg = new LockExtendedItemsMessage();

            msg.RepId = repId;
            msg.LockSource = lockSource;
            msg.Options = options;

            // 64361 Default to version 2 if using the default.
            // This is to avoid a client-server version mismatch if the
            // client and server are modified in the same sprint.
            if (options == LockOptions.None)
                msg.Version = 2;

            // With options other than None, the request keeps whatever version the message
            // defaults to.
            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.LockItems, msg, resp);
        }

        /// <summary>
        /// Merges into the destination given by the merge source. The comment and the triggers GUID
        /// travel in the request, and the fallback retries once at the reported maximum without
        /// conditions.
        /// </summary>
        MergeToResult IItemHandler.MergeTo(MergeSource mergeSource, string comment, Guid triggersGuid)
        {
            MergeToMessage msg = new MergeToMessage();

            msg.MergeSource = mergeSource;
            msg.Comment = comment;
            msg.TriggersGuid = triggersGuid;

            MergeToResultResponseMessage resp = new MergeToResultResponseMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.MergeTo, msg, resp);
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // The lowered version is written into the same request, so the comment and the
                // triggers GUID are sent again.
                msg.Version = ex.MaxVersionSupported;

                resp = new MergeToResultResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.MergeTo, msg, resp);
            }

            return resp.MergeToResult;
        }

        /// <summary>
        /// Asks the server to remove the data of the given object ids. The method returns once
        /// Invoke completes.
        /// </summary>
        void IItemHandler.RemoveFilesData(RepId repId, long[] objIds)
        {
            RemoveFilesDataMessage msg = new RemoveFilesDataMessage();

            msg.RepId = repId;
            msg.ObjIds = objIds;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RemoveFilesData, msg, resp);
        }

        /// <summary>
        /// Sends the repository id and a UTC tick value in one call, and returns once Invoke
        /// completes.
        /// </summary>
        void IItemHandler.ResetRepositoryDateIfEmpty(RepId repId, ulong utcTimeTicks)
        {
            ResetRepositoryDateIfEmptyMessage msg = new ResetRepositoryDateIfEmptyMessage();

            msg.RepId = repId;
            msg.UtcTimeTicks = utcTimeTicks;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ResetRepositoryDateIfEmpty, msg, resp);
        }

        /// <summary>
        /// Resolves a RevSpec to revision metadata, with a one-shot fallback at the reported
        /// maximum.
        /// </summary>
        RevisionInfo IItemHandler.ResolveRevSpec(RepId repId, RevSpec spec)
        {
            ResolveRevSpecMessage msg = new ResolveRevSpecMessage();

            msg.RepId = repId;
            msg.Spec = spec;

            try
            {
                RevisionInfoResponseMessage resp = new RevisionInfoResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.ResolveRevSpec, msg, resp);

                return resp.RevisionInfo;
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;

                RevisionInfoResponseMessage resp = new RevisionInfoResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.ResolveRevSpec, msg, resp);

                return resp.RevisionInfo;
            }
        }

        /// <summary>
        /// Uploads one segment of one object's data. The segment index goes unchanged into the
        /// request.
        /// </summary>
        void IItemHandler.SetObjectData(
            RepId repId, long objId, BaseObjectDataInfo data, ulong segment)
        {
            SetObjectDataMessage msg = new SetObjectDataMessage();

            msg.RepId = repId;
            msg.ObjId = objId;
            msg.Data = data;
            msg.Segment = segment;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.SetObjectData, msg, resp);
        }

        /// <summary>
        /// Batch upload. The id, data and segment arrays are sent side by side without a length
        /// check here.
        /// </summary>
        void IItemHandler.SetObjectsData(
            RepId repId, long[] objId, BaseObjectDataInfo[] data, ulong[] segment)
        {
            SetObjectsDataMessage msg = new SetObjectsDataMessage();

            msg.RepId = repId;
            msg.ObjIds = objId;
            msg.Data = data;
            msg.Segments = segment;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.SetObjectsData, msg, resp);
        }

        /// <summary>
        /// Uploads data already packed into a DataPacket, with a single call.
        /// </summary>
        void IItemHandler.SetObjectsDataPacket(RepId repId, DataPacket packet)
        {
            SetObjectsDataPacketMessage msg = new SetObjectsDataPacketMessage();

            msg.RepId = repId;
            msg.Data = packet;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.SetObjectsDataPacket, msg, resp);
        }

        /// <summary>
        /// Check-in trial that returns the exceptions the server reports, as an array, instead of
        /// committing.
        /// </summary>
        CheckinException[] IItemHandler.TryCheckIn(
            RepId repId, long brId, ChangedNode changedTree, TryCheckinSource tryCiSource, TryCheckinOptions options)
        {
            TryCheckInMessage msg = new TryCheckInMessage();

            msg.RepId = repId;
            msg.BranchId = brId;
            msg.ChangedTree = changedTree;
            msg.TryCiSource = tryCiSource;
            msg.Options = options;

            // Only the no-options case pins version 0. With options set, the message keeps its own
            // default version.
            if (options == TryCheckinOptions.None)
                msg.Version = 0;

            CheckInExceptionArrayResponseMessage resp = new CheckInExceptionArrayResponseMessage();

            try
            {
                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.TryCheckIn, msg, resp);
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // This retry has no options check, unlike CheckIn: any reported maximum, 0
                // included, is used.
                msg.Version = ex.MaxVersionSupported;
                resp = new CheckInExceptionArrayResponseMessage();

                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.TryCheckIn, msg, resp);
            }

            return resp.CheckInExceptionArray;
        }

        /// <summary>
        /// Restores archived data for the given revision ids with a single call.
        /// </summary>
        void IItemHandler.UnarchiveData(RepId repId, long[] revIds)
        {
            UnarchiveDataMessage msg = new UnarchiveDataMessage();

            msg.RepId = repId;
            msg.RevIds = revIds;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.UnarchiveData, msg, resp);
        }

        /// <summary>
        /// Edits locks on items of a branch for the given workspace. The edit type decides whether
        /// a version fallback may simply be skipped.
        /// </summary>
        void IItemHandler.EditLockedItems(
            RepId repId, long brId, LockRepItem[] items, Guid wkGuid, EditLockType editLockType)
        {
            EditLockedItemsMessage msg = new EditLockedItemsMessage();

            msg.RepId = repId;
            msg.BranchId = brId;
            msg.LockItems = items;
            msg.WorkspaceGuid = wkGuid;
            msg.EditLockType = editLockType;

            VoidMessage resp = new VoidMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.EditLockedItems, msg, resp);
            }
            catch (MethodVersion.MethodVersionNotSupportedException ex)
            {
                // An UpdateLockedRevision edit against a server reporting a maximum below 2
                // returns without another send, so the caller sees a normal return. Example:
                // maximum 1 with UpdateLockedRevision returns; maximum 1 with another edit type
                // retries at 1.
                if (editLockType == EditLockType.UpdateLockedRevision && ex.MaxVersionSupported < 2)
                    return;

                // Every other case retries once at the reported maximum. A failure of that retry
                // reaches the caller.
                msg.Version = ex.MaxVersionSupported;
                resp = new VoidMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.EditLockedItems, msg, resp);
            }
        }

        /// <summary>
        /// Updates one repository object from the given info, with a single call.
        /// </summary>
        void IItemHandler.UpdateObject(RepId repId, RepObjectInfo repObjInfo)
        {
            UpdateObjectMessage msg = new UpdateObjectMessage();

            msg.RepId = repId;
            msg.RepObjectInfo = repObjInfo;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.UpdateObject, msg, resp);
        }

        /// <summary>
        /// Lists the repository's bindings files with their sizes, as returned by the server.
        /// </summary>
        List<Codice.CM.Common.FileWithSize> IItemHandler.ListBindingsFiles(RepId repId)
        {
            ListBindingFilesMessage msg = new ListBindingFilesMessage();

            msg.RepId = repId;

            FileWithSizeListResponseMessage resp = new FileWithSizeListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ListBindingsFiles, msg, resp);

            return resp.FilesWithSize;
        }

        /// <summary>
        /// Downloads the named bindings files together in one DataPacket.
        /// </summary>
        DataPacket IItemHandler.DownloadBindingsFiles(RepId repId, List<string> names)
        {
            DownloadBindingsFilesMessage msg = new DownloadBindingsFilesMessage();

            msg.RepId = repId;
            msg.FileNames = names;

            DataPacketMessage resp = new DataPacketMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DownloadBindingsFiles, msg, resp);

            return resp.DataPacket;
        }

        /// <summary>
        /// Uploads one bindings file with its size info, with a single call.
        /// </summary>
        void IItemHandler.UploadBindingsFile (RepId repId, ObjectDataInfoWithSize file)
        {
            UploadBindingsFileMessage msg = new UploadBindingsFileMessage();

            msg.RepId = repId;
            msg.File = file;

            VoidMessage resp = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.UploadBindingsFile, msg, resp);
        }

        /// <summary>
        /// Registers a purge for the given file types and returns the Guid the server assigns. The
        /// later purge methods in this class take a Guid purge id.
        /// </summary>
        Guid IItemHandler.RegisterPurgeRequest(RepId repId, List<PurgeFileTypeRequest> fileTypes)
        {
            RegisterPurgeRequestMessage msg = new RegisterPurgeRequestMessage();

            msg.RepId = repId;
            msg.FileTypes = fileTypes;

            GuidMessage resp = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RegisterPurgeRequest, msg, resp);

            return resp.Guid;
        }

        /// <summary>
        /// The request is a GuidMessage carrying only the purge id. The boolean response is
        /// returned as it is.
        /// </summary>
        bool IItemHandler.TryUnregisterPurgeRequest(Guid purgeId)
        {
            GuidMessage msg = new GuidMessage();
            msg.Guid = purgeId;

            BoolResponseMessage resp = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.TryUnregisterPurgeRequest, msg, resp);

            return resp.Response;
        }

        /// <summary>
        /// Fetches the report for one purge id with the given options.
        /// </summary>
        PurgeReport IItemHandler.GetPurgeReport(Guid purgeId, PurgeReportOptions options)
        {
            GetPurgeReportMessage msg = new GetPurgeReportMessage();

            msg.PurgeId = purgeId;
            msg.Options = options;

            PurgeReportMessage resp = new PurgeReportMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPurgeReport, msg, resp);

            return resp.PurgeReport;
        }

        /// <summary>
        /// Paging and sort values are sent as given, with no range check here.
        /// </summary>
        PurgeHistoryResult IItemHandler.GetPurgeHistory(int start, int limit, OrderType sort, PurgeHistoryOptions options)
        {
            GetPurgeHistoryMessage msg = new GetPurgeHistoryMessage();

            msg.Start = start;
            msg.Limit = limit;
            msg.Sort = sort;
            msg.Options = options;

            PurgeHistoryResultMessage resp = new PurgeHistoryResultMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPurgeHistory, msg, resp);

            return resp.HistoryResult;
        }

        /// <summary>
        /// Uses the same GuidMessage request shape as TryUnregisterPurgeRequest and returns the
        /// server's boolean.
        /// </summary>
        bool IItemHandler.TryExecutePurge(Guid purgeId)
        {
            GuidMessage msg = new GuidMessage();
            msg.Guid = purgeId;

            BoolResponseMessage resp = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.TryExecutePurge, msg, resp);

            return resp.Response;
        }

        /// <summary>
        /// Returns the same invoker instance that was given to the constructor.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// True when the query asks for a row limit, an offset, or any ordering. Example: Limit 0,
        /// Offset 0 and OrderByType None give false; Offset 20 alone gives true.
        /// </summary>
        static bool UsesPaginationOrSorting(Query query)
        {
            return query.Limit != 0 || query.Offset != 0 || query.OrderByType != OrderType.None;
        }

        /// <summary>
        /// True for ChangeReviewComment, Review, RemovedRealization, MoveRealization, or the enum's
        /// default value. Any of these makes both ExecuteSimpleQuery overloads request version 2.
        /// </summary>
        static bool ObjectTypeRequiresResponseVersion(Query query)
        {
            return query.ObjectType is EnumQueryObjectType.ChangeReviewComment or EnumQueryObjectType.Review ||
                   query.ObjectType == default(EnumQueryObjectType) ||
                   query.ObjectType == EnumQueryObjectType.RemovedRealization ||
                   query.ObjectType == EnumQueryObjectType.MoveRealization;
        }

        /// <summary>
        /// Target server passed to every Invoke call. Its OriginalUrl is attached to the
        /// CmExceptions that the query methods throw.
        /// </summary>
        PlasticServer mServer;
        /// <summary>
        /// Invoker that performs every remote call. It is set once in the constructor and is also
        /// exposed through GetInvokeMethod.
        /// </summary>
        IInvokeMethod mInvokeMethod;

        /// <summary>
        /// Text searched for in CmException messages from the query calls; a match is replaced by
        /// HIDE_UNHIDE_BRANCH_NOT_SUPPORTED. string.Contains is case-sensitive, so any change in
        /// the server's wording stops the translation.
        /// </summary>
        const string FIND_QUERY_BRANCH_HIDDEN_NOT_SUPPORTED_ERROR = "The condition 103 is not supported yet.";
        /// <summary>
        /// Text searched for in the same way; a match is replaced by
        /// UPGRADE_SERVER_FOR_NEW_CODE_REVIEW_ERROR. It is checked after the branch text, so a
        /// message containing both texts yields the branch error.
        /// </summary>
        const string FIND_QUERY_CHANGE_REVIEW_COMMENT_NOT_SUPPORTED_ERROR = "find is not supported for object '19'";
    }
}

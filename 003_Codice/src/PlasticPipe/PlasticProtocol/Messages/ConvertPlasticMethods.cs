/*
 * Converts method identifiers between the PlasticMethods enum and the PlasticMethodsVersion0 enum
 * by pairing members that carry the same name. TryFromVersion0 goes from PlasticMethodsVersion0 to
 * PlasticMethods, and TryToVersion0 goes the other way. Each is a single switch with one case per
 * listed name: a match returns true with its twin member, and the default branch returns false.
 * Because every pair is written out by name, the result never depends on the numeric values the
 * two enums assign. The class holds no fields, so calls share no state and need no particular
 * order, but the two directions stay inverse only while both switches list the same names.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Static with no fields, so each call depends on its argument alone. For every name present in
    /// both switches the two methods undo each other. For example,
    /// PlasticMethodsVersion0.GetBranchList converts to PlasticMethods.GetBranchList, and
    /// converting that back yields PlasticMethodsVersion0.GetBranchList again, with both calls
    /// returning true.
    /// </summary>
    public static class ConvertPlasticMethods
    {
        /// <summary>
        /// Converts a PlasticMethodsVersion0 value into the same-named PlasticMethods member and
        /// returns true when methodV0 is one of the listed cases. Anything else, including an
        /// integer cast to PlasticMethodsVersion0 that no case names, sets method to
        /// PlasticMethods.Unknow and returns false. The out value is set on every path, so callers
        /// may read it after a false result, but only the return value tells whether a real match
        /// was found.
        /// </summary>
        public static bool TryFromVersion0(
            PlasticMethodsVersion0 methodV0,
            out PlasticMethods method)
        {
            // Each case label is tested for equality against the enum value, so the order of the
            // cases does not change the result, and two labels for the same value would not
            // compile. Nothing here reads the numeric value itself, so reordering or renumbering
            // members of either enum keeps every pair below intact as long as the names still
            // exist in both enums.
            switch (methodV0)
            {
                // ChangeInCallContext and the three Internal members head the list; like every
                // later case, each maps to the same-named PlasticMethods member and reports
                // success. For example, passing PlasticMethodsVersion0.Internal sets method to
                // PlasticMethods.Internal and returns true. InternalReadOnly lands on its own
                // case, not on Internal.
                case PlasticMethodsVersion0.ChangeInCallContext:
                    method = PlasticMethods.ChangeInCallContext;
                    return true;
                case PlasticMethodsVersion0.InternalUnknownYet:
                    method = PlasticMethods.InternalUnknownYet;
                    return true;
                case PlasticMethodsVersion0.Internal:
                    method = PlasticMethods.Internal;
                    return true;
                case PlasticMethodsVersion0.InternalReadOnly:
                    method = PlasticMethods.InternalReadOnly;
                    return true;
                // The repository cases begin here. CreateRepository and CreateRepositoryWithGuid
                // are separate members with separate cases, and a switch has no fallback between
                // similar names. A version-0 value whose case is taken out drops to the default
                // branch and yields Unknow with false, not the nearest related member.
                case PlasticMethodsVersion0.CheckRepositoryExists:
                    method = PlasticMethods.CheckRepositoryExists;
                    return true;
                case PlasticMethodsVersion0.CreateRepository:
                    method = PlasticMethods.CreateRepository;
                    return true;
                case PlasticMethodsVersion0.CreateRepositoryWithGuid:
                    method = PlasticMethods.CreateRepositoryWithGuid;
                    return true;
                case PlasticMethodsVersion0.AddRepository:
                    method = PlasticMethods.AddRepository;
                    return true;
                case PlasticMethodsVersion0.DeleteRepository:
                    method = PlasticMethods.DeleteRepository;
                    return true;
                case PlasticMethodsVersion0.RenameRepository:
                    method = PlasticMethods.RenameRepository;
                    return true;
                case PlasticMethodsVersion0.GetRepositoryList:
                    method = PlasticMethods.GetRepositoryList;
                    return true;
                case PlasticMethodsVersion0.GetRepositoryInfoByRepId:
                    method = PlasticMethods.GetRepositoryInfoByRepId;
                    return true;
                case PlasticMethodsVersion0.GetRepositoryInfoByName:
                    method = PlasticMethods.GetRepositoryInfoByName;
                    return true;
                // RepCommitTransaction and RepRollbackTransaction map only to their same-named
                // members. FwdTryRepCommitTransaction and FwdTryRepRollbackTransaction near the
                // end of the switch are different members with their own cases, so neither form
                // ever converts into the other.
                case PlasticMethodsVersion0.RepCommitTransaction:
                    method = PlasticMethods.RepCommitTransaction;
                    return true;
                case PlasticMethodsVersion0.RepRollbackTransaction:
                    method = PlasticMethods.RepRollbackTransaction;
                    return true;
                // GetRepositoryServerInfo, CheckRepositoryServerDB and CheckRepositoryDB differ
                // only in small parts of their names, and both enums have all three. A label
                // pointing at the wrong one of them would still compile, so edits here need a
                // name-by-name check against the matching cases in TryToVersion0.
                case PlasticMethodsVersion0.GetRepositoryServerInfo:
                    method = PlasticMethods.GetRepositoryServerInfo;
                    return true;
                case PlasticMethodsVersion0.CheckRepositoryServerDB:
                    method = PlasticMethods.CheckRepositoryServerDB;
                    return true;
                case PlasticMethodsVersion0.CheckRepositoryDB:
                    method = PlasticMethods.CheckRepositoryDB;
                    return true;
                case PlasticMethodsVersion0.CheckConnection:
                    method = PlasticMethods.CheckConnection;
                    return true;
                case PlasticMethodsVersion0.GetWorkingMode:
                    method = PlasticMethods.GetWorkingMode;
                    return true;
                case PlasticMethodsVersion0.CheckConnectionToRepository:
                    method = PlasticMethods.CheckConnectionToRepository;
                    return true;
                // The branch cases begin here. CreateBranch and CreateBranchWithUtcTicks are
                // distinct members, so a version-0 value of one never turns into the other.
                // GetBranchInfoByGuid, GetBranchInfoById, GetBranchInfoByName and GetBranchInfos
                // likewise each keep their own counterpart.
                case PlasticMethodsVersion0.CreateBranch:
                    method = PlasticMethods.CreateBranch;
                    return true;
                case PlasticMethodsVersion0.CreateBranchWithUtcTicks:
                    method = PlasticMethods.CreateBranchWithUtcTicks;
                    return true;
                case PlasticMethodsVersion0.CheckBranchExists:
                    method = PlasticMethods.CheckBranchExists;
                    return true;
                case PlasticMethodsVersion0.DeleteBranch:
                    method = PlasticMethods.DeleteBranch;
                    return true;
                case PlasticMethodsVersion0.RenameBranch:
                    method = PlasticMethods.RenameBranch;
                    return true;
                case PlasticMethodsVersion0.GetBranchInfoByGuid:
                    method = PlasticMethods.GetBranchInfoByGuid;
                    return true;
                case PlasticMethodsVersion0.GetBranchInfoById:
                    method = PlasticMethods.GetBranchInfoById;
                    return true;
                case PlasticMethodsVersion0.GetBranchInfos:
                    method = PlasticMethods.GetBranchInfos;
                    return true;
                case PlasticMethodsVersion0.GetBranchInfoByName:
                    method = PlasticMethods.GetBranchInfoByName;
                    return true;
                case PlasticMethodsVersion0.GetBranchList:
                    method = PlasticMethods.GetBranchList;
                    return true;
                // GetMainBranch, UpdateBranchHead and IsBranchEmpty close the branch cases.
                // GetBranchesHeads and GetChangesetsOnBranch, further down in the alphabetical
                // block, are different members and are never produced from these values.
                case PlasticMethodsVersion0.GetMainBranch:
                    method = PlasticMethods.GetMainBranch;
                    return true;
                case PlasticMethodsVersion0.UpdateBranchHead:
                    method = PlasticMethods.UpdateBranchHead;
                    return true;
                case PlasticMethodsVersion0.IsBranchEmpty:
                    method = PlasticMethods.IsBranchEmpty;
                    return true;
                // The trigger cases begin here. GetTriggerList and GetFullTriggerList are two
                // members with two cases. ExecuteAfterTrigger here and FwdTryExecuteAfterTrigger
                // near the end are also kept apart, each converting only to its own twin.
                case PlasticMethodsVersion0.CreateTrigger:
                    method = PlasticMethods.CreateTrigger;
                    return true;
                case PlasticMethodsVersion0.DeleteTrigger:
                    method = PlasticMethods.DeleteTrigger;
                    return true;
                case PlasticMethodsVersion0.UpdateTrigger:
                    method = PlasticMethods.UpdateTrigger;
                    return true;
                case PlasticMethodsVersion0.GetTrigger:
                    method = PlasticMethods.GetTrigger;
                    return true;
                case PlasticMethodsVersion0.GetTriggerList:
                    method = PlasticMethods.GetTriggerList;
                    return true;
                case PlasticMethodsVersion0.GetFullTriggerList:
                    method = PlasticMethods.GetFullTriggerList;
                    return true;
                case PlasticMethodsVersion0.ExecuteAfterTrigger:
                    method = PlasticMethods.ExecuteAfterTrigger;
                    return true;
                // GetLinkInfo, GetLinkInfoByName and GetLinkList each form a one-to-one pair.
                // GetMergeLinks, later in the switch, is a separate member with its own case and
                // is unrelated to these labels as far as the conversion goes.
                case PlasticMethodsVersion0.GetLinkInfo:
                    method = PlasticMethods.GetLinkInfo;
                    return true;
                case PlasticMethodsVersion0.GetLinkInfoByName:
                    method = PlasticMethods.GetLinkInfoByName;
                    return true;
                case PlasticMethodsVersion0.GetLinkList:
                    method = PlasticMethods.GetLinkList;
                    return true;
                // The attribute cases begin here. GetAttributeRealizationForObjects and
                // GetAttributeRealizationForObjectsByAttName differ only by a suffix. A swap
                // between such near-identical labels would still compile and silently change which
                // member a converted value becomes, so each label must stay aligned with its own
                // name.
                case PlasticMethodsVersion0.CreateAttribute:
                    method = PlasticMethods.CreateAttribute;
                    return true;
                case PlasticMethodsVersion0.DeleteAttribute:
                    method = PlasticMethods.DeleteAttribute;
                    return true;
                case PlasticMethodsVersion0.RenameAttribute:
                    method = PlasticMethods.RenameAttribute;
                    return true;
                case PlasticMethodsVersion0.AddAttributesToObjects:
                    method = PlasticMethods.AddAttributesToObjects;
                    return true;
                case PlasticMethodsVersion0.DeleteAttributeFromObject:
                    method = PlasticMethods.DeleteAttributeFromObject;
                    return true;
                case PlasticMethodsVersion0.GetAttributeInfo:
                    method = PlasticMethods.GetAttributeInfo;
                    return true;
                case PlasticMethodsVersion0.GetAttributeInfoByName:
                    method = PlasticMethods.GetAttributeInfoByName;
                    return true;
                case PlasticMethodsVersion0.GetAttributeRealizationForObjects:
                    method = PlasticMethods.GetAttributeRealizationForObjects;
                    return true;
                case PlasticMethodsVersion0.GetAttributeRealizationForObjectsByAttName:
                    method = PlasticMethods.GetAttributeRealizationForObjectsByAttName;
                    return true;
                case PlasticMethodsVersion0.GetValuesForAttribute:
                    method = PlasticMethods.GetValuesForAttribute;
                    return true;
                // The server-wide cases begin here. NetworkBenchmarckUpload and GetLiceseData are
                // written exactly as the enum members are named. Case labels must name existing
                // members, so renaming any of these in one enum without editing the matching lines
                // in both methods stops the file from compiling rather than silently changing a
                // mapping.
                case PlasticMethodsVersion0.GetServerInstanceId:
                    method = PlasticMethods.GetServerInstanceId;
                    return true;
                case PlasticMethodsVersion0.GetUtcTimestamp:
                    method = PlasticMethods.GetUtcTimestamp;
                    return true;
                case PlasticMethodsVersion0.NetworkBenchmarkDownload:
                    method = PlasticMethods.NetworkBenchmarkDownload;
                    return true;
                case PlasticMethodsVersion0.NetworkBenchmarckUpload:
                    method = PlasticMethods.NetworkBenchmarckUpload;
                    return true;
                case PlasticMethodsVersion0.GetLiceseData:
                    method = PlasticMethods.GetLiceseData;
                    return true;
                case PlasticMethodsVersion0.UpdateLicense:
                    method = PlasticMethods.UpdateLicense;
                    return true;
                // SetServerEncryption and InstallServerCertificate have Fwd-prefixed counterparts
                // near the end of the switch. Each of the four maps only to its same-named member,
                // so no value is redirected between the prefixed and unprefixed forms.
                case PlasticMethodsVersion0.SetServerEncryption:
                    method = PlasticMethods.SetServerEncryption;
                    return true;
                case PlasticMethodsVersion0.InstallServerCertificate:
                    method = PlasticMethods.InstallServerCertificate;
                    return true;
                // ExecuteAdminCommand and GetWebadminPortAndProtocol are plain one-to-one pairs.
                // As everywhere in this switch, the result is decided only by which label matches,
                // with no other input consulted.
                case PlasticMethodsVersion0.ExecuteAdminCommand:
                    method = PlasticMethods.ExecuteAdminCommand;
                    return true;
                case PlasticMethodsVersion0.GetWebadminPortAndProtocol:
                    method = PlasticMethods.GetWebadminPortAndProtocol;
                    return true;
                // The marker cases begin here. CreateMarker and CreateMarkerWithUtcTimeTicks are
                // distinct members, like the two CreateBranch members above. The marker variant
                // ends in UtcTimeTicks while the branch one ends in UtcTicks, and each label must
                // match its own enum member exactly. MarkChangeset sits among them and maps to
                // itself like the rest.
                case PlasticMethodsVersion0.CheckMarkerExists:
                    method = PlasticMethods.CheckMarkerExists;
                    return true;
                case PlasticMethodsVersion0.CreateMarker:
                    method = PlasticMethods.CreateMarker;
                    return true;
                case PlasticMethodsVersion0.CreateMarkerWithUtcTimeTicks:
                    method = PlasticMethods.CreateMarkerWithUtcTimeTicks;
                    return true;
                case PlasticMethodsVersion0.DeleteMarker:
                    method = PlasticMethods.DeleteMarker;
                    return true;
                case PlasticMethodsVersion0.RenameMarker:
                    method = PlasticMethods.RenameMarker;
                    return true;
                case PlasticMethodsVersion0.MarkChangeset:
                    method = PlasticMethods.MarkChangeset;
                    return true;
                case PlasticMethodsVersion0.GetMarkerInfo:
                    method = PlasticMethods.GetMarkerInfo;
                    return true;
                case PlasticMethodsVersion0.GetMarkerInfoByName:
                    method = PlasticMethods.GetMarkerInfoByName;
                    return true;
                case PlasticMethodsVersion0.GetMarkerList:
                    method = PlasticMethods.GetMarkerList;
                    return true;
                // The lock-related cases are split. Unlock and ListLocks sit here, while
                // GetLockRule, AddLockRule, LockItems and EditLockedItems appear much later.
                // Position in the switch has no effect, so to find out whether a member is already
                // mapped, search for its name rather than looking at neighbouring cases.
                case PlasticMethodsVersion0.Unlock:
                    method = PlasticMethods.Unlock;
                    return true;
                case PlasticMethodsVersion0.ListLocks:
                    method = PlasticMethods.ListLocks;
                    return true;
                // CreateReview, DeleteReview and EditReview come first. CreateComment,
                // DeleteComment and EditComment are separate from CreateCodeReviewComment and
                // CreateCodeReviewCommentReply, and SetCodeReviewCommentAppliedInChangeset
                // converts only to its own twin. Every one of these returns true, so none is
                // reported as unconvertible.
                case PlasticMethodsVersion0.CreateReview:
                    method = PlasticMethods.CreateReview;
                    return true;
                case PlasticMethodsVersion0.DeleteReview:
                    method = PlasticMethods.DeleteReview;
                    return true;
                case PlasticMethodsVersion0.EditReview:
                    method = PlasticMethods.EditReview;
                    return true;
                case PlasticMethodsVersion0.CreateComment:
                    method = PlasticMethods.CreateComment;
                    return true;
                case PlasticMethodsVersion0.DeleteComment:
                    method = PlasticMethods.DeleteComment;
                    return true;
                case PlasticMethodsVersion0.EditComment:
                    method = PlasticMethods.EditComment;
                    return true;
                case PlasticMethodsVersion0.CreateCodeReviewComment:
                    method = PlasticMethods.CreateCodeReviewComment;
                    return true;
                case PlasticMethodsVersion0.CreateCodeReviewCommentReply:
                    method = PlasticMethods.CreateCodeReviewCommentReply;
                    return true;
                case PlasticMethodsVersion0.SetCodeReviewCommentAppliedInChangeset:
                    method = PlasticMethods.SetCodeReviewCommentAppliedInChangeset;
                    return true;
                // GetRevisionInfo and GetRevisionsInfo, like GetObjectData, GetObjectsData,
                // SetObjectData and SetObjectsData, differ by a single letter. Each has its own
                // case, and mixing them up would still compile because every one of these names
                // exists in both enums.
                case PlasticMethodsVersion0.GetRevisionInfo:
                    method = PlasticMethods.GetRevisionInfo;
                    return true;
                case PlasticMethodsVersion0.GetRevisionsInfo:
                    method = PlasticMethods.GetRevisionsInfo;
                    return true;
                case PlasticMethodsVersion0.GetObjectData:
                    method = PlasticMethods.GetObjectData;
                    return true;
                case PlasticMethodsVersion0.GetObjectsData:
                    method = PlasticMethods.GetObjectsData;
                    return true;
                case PlasticMethodsVersion0.SetObjectData:
                    method = PlasticMethods.SetObjectData;
                    return true;
                case PlasticMethodsVersion0.SetObjectsData:
                    method = PlasticMethods.SetObjectsData;
                    return true;
                // RemoveFilesData and GetRevisionChildren are ordinary one-to-one pairs. The
                // switch treats them exactly like their neighbours: a match sets the twin and
                // returns true.
                case PlasticMethodsVersion0.RemoveFilesData:
                    method = PlasticMethods.RemoveFilesData;
                    return true;
                case PlasticMethodsVersion0.GetRevisionChildren:
                    method = PlasticMethods.GetRevisionChildren;
                    return true;
                // TryCheckIn, CheckIn and CheckInChangedTree are three distinct members. The Try
                // prefix is part of the member name only; the conversion itself succeeds for
                // TryCheckIn just as it does for CheckIn.
                case PlasticMethodsVersion0.TryCheckIn:
                    method = PlasticMethods.TryCheckIn;
                    return true;
                case PlasticMethodsVersion0.CheckIn:
                    method = PlasticMethods.CheckIn;
                    return true;
                case PlasticMethodsVersion0.CheckInChangedTree:
                    method = PlasticMethods.CheckInChangedTree;
                    return true;
                // GetRevisionHistory, GetRevisionTree, GetItemInfo, GetLastItemNames,
                // ChangeRevisionType and GetBranchExplorer are plain pairs. None of these cases
                // inspects anything but the enum value, so the conversion cannot fail for any of
                // them.
                case PlasticMethodsVersion0.GetRevisionHistory:
                    method = PlasticMethods.GetRevisionHistory;
                    return true;
                case PlasticMethodsVersion0.GetRevisionTree:
                    method = PlasticMethods.GetRevisionTree;
                    return true;
                case PlasticMethodsVersion0.GetItemInfo:
                    method = PlasticMethods.GetItemInfo;
                    return true;
                case PlasticMethodsVersion0.GetLastItemNames:
                    method = PlasticMethods.GetLastItemNames;
                    return true;
                case PlasticMethodsVersion0.ChangeRevisionType:
                    method = PlasticMethods.ChangeRevisionType;
                    return true;
                case PlasticMethodsVersion0.GetBranchExplorer:
                    method = PlasticMethods.GetBranchExplorer;
                    return true;
                // ExecuteSimpleQuery, ExecuteSimpleQueries and ExecuteQuery differ only by a
                // plural ending or the word Simple. Each has its own case; ResolveRevSpec and
                // UpdateObject follow with the same one-to-one pattern.
                case PlasticMethodsVersion0.ExecuteSimpleQuery:
                    method = PlasticMethods.ExecuteSimpleQuery;
                    return true;
                case PlasticMethodsVersion0.ExecuteSimpleQueries:
                    method = PlasticMethods.ExecuteSimpleQueries;
                    return true;
                case PlasticMethodsVersion0.ExecuteQuery:
                    method = PlasticMethods.ExecuteQuery;
                    return true;
                case PlasticMethodsVersion0.ResolveRevSpec:
                    method = PlasticMethods.ResolveRevSpec;
                    return true;
                case PlasticMethodsVersion0.UpdateObject:
                    method = PlasticMethods.UpdateObject;
                    return true;
                // GetChangesetInfoByNumber, GetChangesetsInfoByNumber and GetChangesetInfoByGuid
                // map one to one. GetChangesetsInfoByGuid is mapped further down, after
                // ResetRepositoryDateIfEmpty, and FwdTryGetChangesetInfoByNumber near the end.
                // Keeping each of these names on its own twin is what preserves the round trip
                // with TryToVersion0.
                case PlasticMethodsVersion0.GetChangesetInfoByNumber:
                    method = PlasticMethods.GetChangesetInfoByNumber;
                    return true;
                case PlasticMethodsVersion0.GetChangesetsInfoByNumber:
                    method = PlasticMethods.GetChangesetsInfoByNumber;
                    return true;
                case PlasticMethodsVersion0.GetChangesetInfoByGuid:
                    method = PlasticMethods.GetChangesetInfoByGuid;
                    return true;
                // CalculateMerge and MergeTo come first, then the three annotate members. The two
                // GetAnnotateGraphFor cases differ only in Branch versus Changeset, so an edit
                // slip between them would compile and convert to the wrong twin.
                case PlasticMethodsVersion0.CalculateMerge:
                    method = PlasticMethods.CalculateMerge;
                    return true;
                case PlasticMethodsVersion0.MergeTo:
                    method = PlasticMethods.MergeTo;
                    return true;
                case PlasticMethodsVersion0.GetAnnotate:
                    method = PlasticMethods.GetAnnotate;
                    return true;
                case PlasticMethodsVersion0.GetAnnotateGraphForBranchDifferences:
                    method = PlasticMethods.GetAnnotateGraphForBranchDifferences;
                    return true;
                case PlasticMethodsVersion0.GetAnnotateGraphForChangesetDifferences:
                    method = PlasticMethods.GetAnnotateGraphForChangesetDifferences;
                    return true;
                // ArchiveData and UnarchiveData each convert to their own twin; neither direction
                // of archiving is folded into the other.
                case PlasticMethodsVersion0.ArchiveData:
                    method = PlasticMethods.ArchiveData;
                    return true;
                case PlasticMethodsVersion0.UnarchiveData:
                    method = PlasticMethods.UnarchiveData;
                    return true;
                // GetFirstChangesetOnBranch, GetParentChangesetForBranch, GetLastChangesetOnBranch
                // and GetNewestChangesetForRepository each map to their own twin.
                // GetChangesetsOnBranch, in the alphabetical block below, is another separate
                // member.
                case PlasticMethodsVersion0.GetFirstChangesetOnBranch:
                    method = PlasticMethods.GetFirstChangesetOnBranch;
                    return true;
                case PlasticMethodsVersion0.GetParentChangesetForBranch:
                    method = PlasticMethods.GetParentChangesetForBranch;
                    return true;
                case PlasticMethodsVersion0.GetLastChangesetOnBranch:
                    method = PlasticMethods.GetLastChangesetOnBranch;
                    return true;
                case PlasticMethodsVersion0.GetNewestChangesetForRepository:
                    method = PlasticMethods.GetNewestChangesetForRepository;
                    return true;
                // The tree cases come in plain and Cloaked forms: GetChangesetTree with
                // GetChangesetCloakedTree, GetLastChangesetTreeOnBranch with
                // GetLastChangesetCloakedTreeOnBranch, and GetChangesetTreeForRevisionByRevSpec
                // with GetChangesetCloakedTreeForRevisionByRevSpec. GetChangesetTreeForRevision
                // and GetPartialChangesetTree have no Cloaked partner in this list. Each converts
                // only to the member with the identical name.
                case PlasticMethodsVersion0.GetChangesetTree:
                    method = PlasticMethods.GetChangesetTree;
                    return true;
                case PlasticMethodsVersion0.GetChangesetCloakedTree:
                    method = PlasticMethods.GetChangesetCloakedTree;
                    return true;
                case PlasticMethodsVersion0.GetLastChangesetTreeOnBranch:
                    method = PlasticMethods.GetLastChangesetTreeOnBranch;
                    return true;
                case PlasticMethodsVersion0.GetLastChangesetCloakedTreeOnBranch:
                    method = PlasticMethods.GetLastChangesetCloakedTreeOnBranch;
                    return true;
                case PlasticMethodsVersion0.GetChangesetTreeForRevision:
                    method = PlasticMethods.GetChangesetTreeForRevision;
                    return true;
                case PlasticMethodsVersion0.GetChangesetTreeForRevisionByRevSpec:
                    method = PlasticMethods.GetChangesetTreeForRevisionByRevSpec;
                    return true;
                case PlasticMethodsVersion0.GetChangesetCloakedTreeForRevisionByRevSpec:
                    method = PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec;
                    return true;
                case PlasticMethodsVersion0.GetPartialChangesetTree:
                    method = PlasticMethods.GetPartialChangesetTree;
                    return true;
                // GetNewRepositoryIds comes first, then the three diff members Diff,
                // DiffWithChanges and SubtreeDiff, each a separate case with its own twin.
                case PlasticMethodsVersion0.GetNewRepositoryIds:
                    method = PlasticMethods.GetNewRepositoryIds;
                    return true;
                case PlasticMethodsVersion0.Diff:
                    method = PlasticMethods.Diff;
                    return true;
                case PlasticMethodsVersion0.DiffWithChanges:
                    method = PlasticMethods.DiffWithChanges;
                    return true;
                case PlasticMethodsVersion0.SubtreeDiff:
                    method = PlasticMethods.SubtreeDiff;
                    return true;
                // MoveChangeset, DeleteChangeset and ResetRepositoryDateIfEmpty are plain pairs.
                // Like every case here, they return true and leave no other state behind.
                case PlasticMethodsVersion0.MoveChangeset:
                    method = PlasticMethods.MoveChangeset;
                    return true;
                case PlasticMethodsVersion0.DeleteChangeset:
                    method = PlasticMethods.DeleteChangeset;
                    return true;
                case PlasticMethodsVersion0.ResetRepositoryDateIfEmpty:
                    method = PlasticMethods.ResetRepositoryDateIfEmpty;
                    return true;
                // GetChangesetsInfoByGuid is placed here, away from GetChangesetInfoByGuid. The
                // position changes nothing, since each case is matched on its value alone.
                case PlasticMethodsVersion0.GetChangesetsInfoByGuid:
                    method = PlasticMethods.GetChangesetsInfoByGuid;
                    return true;
                case PlasticMethodsVersion0.GetNotMergedHeadsOnBranch:
                    method = PlasticMethods.GetNotMergedHeadsOnBranch;
                    return true;
                case PlasticMethodsVersion0.GetUnlinkedFromBaseChangesets:
                    method = PlasticMethods.GetUnlinkedFromBaseChangesets;
                    return true;
                case PlasticMethodsVersion0.GetMergeLinks:
                    method = PlasticMethods.GetMergeLinks;
                    return true;
                case PlasticMethodsVersion0.GetChangesetTreeForVirtualRevision:
                    method = PlasticMethods.GetChangesetTreeForVirtualRevision;
                    return true;
                // GetObjectGuids here and GetObjectGuid in the alphabetical block below are two
                // different members, and GetObjectIdsFromGuids is a third. The plural and singular
                // forms must each keep their own label.
                case PlasticMethodsVersion0.GetObjectGuids:
                    method = PlasticMethods.GetObjectGuids;
                    return true;
                // GetLockRule, AddLockRule, LockItems and EditLockedItems complete the
                // lock-related names begun with Unlock and ListLocks above. GetRevisionMerges
                // follows as another plain pair.
                case PlasticMethodsVersion0.GetLockRule:
                    method = PlasticMethods.GetLockRule;
                    return true;
                case PlasticMethodsVersion0.AddLockRule:
                    method = PlasticMethods.AddLockRule;
                    return true;
                case PlasticMethodsVersion0.LockItems:
                    method = PlasticMethods.LockItems;
                    return true;
                case PlasticMethodsVersion0.EditLockedItems:
                    method = PlasticMethods.EditLockedItems;
                    return true;
                case PlasticMethodsVersion0.GetRevisionMerges:
                    method = PlasticMethods.GetRevisionMerges;
                    return true;
                // ListBindingsFiles and DownloadBindingsFiles use the plural Files, while
                // UploadBindingsFile uses the singular. The labels follow the enum names exactly
                // as written.
                case PlasticMethodsVersion0.ListBindingsFiles:
                    method = PlasticMethods.ListBindingsFiles;
                    return true;
                case PlasticMethodsVersion0.DownloadBindingsFiles:
                    method = PlasticMethods.DownloadBindingsFiles;
                    return true;
                case PlasticMethodsVersion0.UploadBindingsFile:
                    method = PlasticMethods.UploadBindingsFile;
                    return true;
                // The purge cases are RegisterPurgeRequest, GetPurgeReport, TryExecutePurge,
                // GetPurgeHistory and TryUnregisterPurgeRequest. The Try prefixes are part of the
                // member names; the conversion still returns true for these like any other listed
                // case.
                case PlasticMethodsVersion0.RegisterPurgeRequest:
                    method = PlasticMethods.RegisterPurgeRequest;
                    return true;
                case PlasticMethodsVersion0.GetPurgeReport:
                    method = PlasticMethods.GetPurgeReport;
                    return true;
                case PlasticMethodsVersion0.TryExecutePurge:
                    method = PlasticMethods.TryExecutePurge;
                    return true;
                case PlasticMethodsVersion0.GetPurgeHistory:
                    method = PlasticMethods.GetPurgeHistory;
                    return true;
                case PlasticMethodsVersion0.TryUnregisterPurgeRequest:
                    method = PlasticMethods.TryUnregisterPurgeRequest;
                    return true;
                // The permission cases begin here. SetPermissions, RemovePermissions and
                // CalculateAcl, then RemoveInheritance, AddInheritance and ReplaceInheritance,
                // each convert to their own twin.
                case PlasticMethodsVersion0.SetPermissions:
                    method = PlasticMethods.SetPermissions;
                    return true;
                case PlasticMethodsVersion0.RemovePermissions:
                    method = PlasticMethods.RemovePermissions;
                    return true;
                case PlasticMethodsVersion0.CalculateAcl:
                    method = PlasticMethods.CalculateAcl;
                    return true;
                case PlasticMethodsVersion0.RemoveInheritance:
                    method = PlasticMethods.RemoveInheritance;
                    return true;
                case PlasticMethodsVersion0.AddInheritance:
                    method = PlasticMethods.AddInheritance;
                    return true;
                case PlasticMethodsVersion0.ReplaceInheritance:
                    method = PlasticMethods.ReplaceInheritance;
                    return true;
                // SetOwner and GetOwner, followed by the security-member lookups
                // GetSecurityMembers, GetUsers, GetGroups, GetGroupSecurityMembers and
                // GetSecurityMemberFromName, all map one to one.
                case PlasticMethodsVersion0.SetOwner:
                    method = PlasticMethods.SetOwner;
                    return true;
                case PlasticMethodsVersion0.GetOwner:
                    method = PlasticMethods.GetOwner;
                    return true;
                case PlasticMethodsVersion0.GetSecurityMembers:
                    method = PlasticMethods.GetSecurityMembers;
                    return true;
                case PlasticMethodsVersion0.GetUsers:
                    method = PlasticMethods.GetUsers;
                    return true;
                case PlasticMethodsVersion0.GetGroups:
                    method = PlasticMethods.GetGroups;
                    return true;
                case PlasticMethodsVersion0.GetGroupSecurityMembers:
                    method = PlasticMethods.GetGroupSecurityMembers;
                    return true;
                case PlasticMethodsVersion0.GetSecurityMemberFromName:
                    method = PlasticMethods.GetSecurityMemberFromName;
                    return true;
                // The user cases are GetActiveUsers, GetInactiveUsers, GetMaxUsersNumber,
                // ActivateUser, IsAdministrator, DeactivateUser and ChangeUserPassword.
                // ActivateUser and DeactivateUser sit apart but are separate labels, so their
                // order has no bearing on the result.
                case PlasticMethodsVersion0.GetActiveUsers:
                    method = PlasticMethods.GetActiveUsers;
                    return true;
                case PlasticMethodsVersion0.GetInactiveUsers:
                    method = PlasticMethods.GetInactiveUsers;
                    return true;
                case PlasticMethodsVersion0.GetMaxUsersNumber:
                    method = PlasticMethods.GetMaxUsersNumber;
                    return true;
                case PlasticMethodsVersion0.ActivateUser:
                    method = PlasticMethods.ActivateUser;
                    return true;
                case PlasticMethodsVersion0.IsAdministrator:
                    method = PlasticMethods.IsAdministrator;
                    return true;
                case PlasticMethodsVersion0.DeactivateUser:
                    method = PlasticMethods.DeactivateUser;
                    return true;
                case PlasticMethodsVersion0.ChangeUserPassword:
                    method = PlasticMethods.ChangeUserPassword;
                    return true;
                // GetOidcSignInUrl comes first, then GetSeid, GetNameFromSeid and GetSeidFromName.
                // The last two have mirror-image names and must not be swapped: both exist in both
                // enums, so a swap would compile.
                case PlasticMethodsVersion0.GetOidcSignInUrl:
                    method = PlasticMethods.GetOidcSignInUrl;
                    return true;
                case PlasticMethodsVersion0.GetSeid:
                    method = PlasticMethods.GetSeid;
                    return true;
                case PlasticMethodsVersion0.GetNameFromSeid:
                    method = PlasticMethods.GetNameFromSeid;
                    return true;
                case PlasticMethodsVersion0.GetSeidFromName:
                    method = PlasticMethods.GetSeidFromName;
                    return true;
                // The secured-path cases begin here. GetSecuredPaths, GetSecuredPath and
                // GetAllSecuredPaths are three members, each with its own label, alongside
                // CreateSecuredPath, UpdateSecuredPath and DeleteSecuredPath.
                case PlasticMethodsVersion0.CreateSecuredPath:
                    method = PlasticMethods.CreateSecuredPath;
                    return true;
                case PlasticMethodsVersion0.UpdateSecuredPath:
                    method = PlasticMethods.UpdateSecuredPath;
                    return true;
                case PlasticMethodsVersion0.GetSecuredPaths:
                    method = PlasticMethods.GetSecuredPaths;
                    return true;
                case PlasticMethodsVersion0.GetSecuredPath:
                    method = PlasticMethods.GetSecuredPath;
                    return true;
                case PlasticMethodsVersion0.DeleteSecuredPath:
                    method = PlasticMethods.DeleteSecuredPath;
                    return true;
                case PlasticMethodsVersion0.GetAllSecuredPaths:
                    method = PlasticMethods.GetAllSecuredPaths;
                    return true;
                // GetObjectsDataFromCacheHandler is its own member, apart from GetObjectsData
                // above. It converts only to the same-named PlasticMethods member.
                case PlasticMethodsVersion0.GetObjectsDataFromCacheHandler:
                    method = PlasticMethods.GetObjectsDataFromCacheHandler;
                    return true;
                // From Cancel to StartPush the case labels run in alphabetical order, unlike the
                // cases above, and TryToVersion0 repeats the same order. Cancel, ContactServer,
                // Finish, GetStatus, ImportPackage and ReplicationSetObjectData each have a
                // Fwd-prefixed counterpart further down, and none converts to it.
                case PlasticMethodsVersion0.Cancel:
                    method = PlasticMethods.Cancel;
                    return true;
                case PlasticMethodsVersion0.ContactServer:
                    method = PlasticMethods.ContactServer;
                    return true;
                case PlasticMethodsVersion0.FilterBranchesCandidates:
                    method = PlasticMethods.FilterBranchesCandidates;
                    return true;
                case PlasticMethodsVersion0.Finish:
                    method = PlasticMethods.Finish;
                    return true;
                case PlasticMethodsVersion0.GetBranchesCandidates:
                    method = PlasticMethods.GetBranchesCandidates;
                    return true;
                case PlasticMethodsVersion0.GetBranchesHeads:
                    method = PlasticMethods.GetBranchesHeads;
                    return true;
                case PlasticMethodsVersion0.GetChangesetsOnBranch:
                    method = PlasticMethods.GetChangesetsOnBranch;
                    return true;
                case PlasticMethodsVersion0.GetExistingCsets:
                    method = PlasticMethods.GetExistingCsets;
                    return true;
                case PlasticMethodsVersion0.GetNewObjectsInfo:
                    method = PlasticMethods.GetNewObjectsInfo;
                    return true;
                case PlasticMethodsVersion0.GetObjectGuid:
                    method = PlasticMethods.GetObjectGuid;
                    return true;
                case PlasticMethodsVersion0.GetObjectIdsFromGuids:
                    method = PlasticMethods.GetObjectIdsFromGuids;
                    return true;
                // GetPackage, StartGetPackage and FwdTryGetBigPackage are three different members.
                // The same holds for SendPackage and FwdTrySendBigPackage, and for ImportPackage,
                // StartImportPackage and FwdTryImportPackage. Each converts only to its exact
                // twin.
                case PlasticMethodsVersion0.GetPackage:
                    method = PlasticMethods.GetPackage;
                    return true;
                case PlasticMethodsVersion0.GetPendingChangesets:
                    method = PlasticMethods.GetPendingChangesets;
                    return true;
                case PlasticMethodsVersion0.GetPushedFileRevisions:
                    method = PlasticMethods.GetPushedFileRevisions;
                    return true;
                case PlasticMethodsVersion0.GetPushedFiles:
                    method = PlasticMethods.GetPushedFiles;
                    return true;
                case PlasticMethodsVersion0.GetReplicationSourcesForObjects:
                    method = PlasticMethods.GetReplicationSourcesForObjects;
                    return true;
                case PlasticMethodsVersion0.GetReplicationSyncStatus:
                    method = PlasticMethods.GetReplicationSyncStatus;
                    return true;
                case PlasticMethodsVersion0.GetStatus:
                    method = PlasticMethods.GetStatus;
                    return true;
                case PlasticMethodsVersion0.ImportPackage:
                    method = PlasticMethods.ImportPackage;
                    return true;
                // KeepTransactionAlive and RestoreTransactionAlive are two members with two cases.
                // ReplicationSetObjectData, between them, is distinct from SetObjectData above.
                case PlasticMethodsVersion0.KeepTransactionAlive:
                    method = PlasticMethods.KeepTransactionAlive;
                    return true;
                case PlasticMethodsVersion0.ReplicationSetObjectData:
                    method = PlasticMethods.ReplicationSetObjectData;
                    return true;
                case PlasticMethodsVersion0.ResolveChangeset:
                    method = PlasticMethods.ResolveChangeset;
                    return true;
                case PlasticMethodsVersion0.RestoreTransactionAlive:
                    method = PlasticMethods.RestoreTransactionAlive;
                    return true;
                case PlasticMethodsVersion0.SendPackage:
                    method = PlasticMethods.SendPackage;
                    return true;
                case PlasticMethodsVersion0.StartFetch:
                    method = PlasticMethods.StartFetch;
                    return true;
                case PlasticMethodsVersion0.StartGetPackage:
                    method = PlasticMethods.StartGetPackage;
                    return true;
                case PlasticMethodsVersion0.StartImportPackage:
                    method = PlasticMethods.StartImportPackage;
                    return true;
                case PlasticMethodsVersion0.StartPush:
                    method = PlasticMethods.StartPush;
                    return true;
                // The last fourteen cases are the members whose names start with Fwd. Each maps
                // only to its own Fwd-named counterpart, never to the unprefixed member such as
                // ContactServer or Cancel.
                case PlasticMethodsVersion0.FwdContactServer:
                    method = PlasticMethods.FwdContactServer;
                    return true;
                case PlasticMethodsVersion0.FwdInstallServerCertificate:
                    method = PlasticMethods.FwdInstallServerCertificate;
                    return true;
                case PlasticMethodsVersion0.FwdSetServerEncryption:
                    method = PlasticMethods.FwdSetServerEncryption;
                    return true;
                case PlasticMethodsVersion0.FwdTryRepCommitTransaction:
                    method = PlasticMethods.FwdTryRepCommitTransaction;
                    return true;
                case PlasticMethodsVersion0.FwdTryRepRollbackTransaction:
                    method = PlasticMethods.FwdTryRepRollbackTransaction;
                    return true;
                case PlasticMethodsVersion0.FwdTryGetChangesetInfoByNumber:
                    method = PlasticMethods.FwdTryGetChangesetInfoByNumber;
                    return true;
                case PlasticMethodsVersion0.FwdTryExecuteAfterTrigger:
                    method = PlasticMethods.FwdTryExecuteAfterTrigger;
                    return true;
                case PlasticMethodsVersion0.FwdTryImportPackage:
                    method = PlasticMethods.FwdTryImportPackage;
                    return true;
                case PlasticMethodsVersion0.FwdTryGetBigPackage:
                    method = PlasticMethods.FwdTryGetBigPackage;
                    return true;
                case PlasticMethodsVersion0.FwdTrySendBigPackage:
                    method = PlasticMethods.FwdTrySendBigPackage;
                    return true;
                case PlasticMethodsVersion0.FwdTryReplicationSetObjectData:
                    method = PlasticMethods.FwdTryReplicationSetObjectData;
                    return true;
                case PlasticMethodsVersion0.FwdTryGetStatus:
                    method = PlasticMethods.FwdTryGetStatus;
                    return true;
                case PlasticMethodsVersion0.FwdTryCancel:
                    method = PlasticMethods.FwdTryCancel;
                    return true;
                case PlasticMethodsVersion0.FwdTryFinish:
                    method = PlasticMethods.FwdTryFinish;
                    return true;
                // Reached by any value that no case names, such as a PlasticMethodsVersion0 member
                // without a label or an integer cast to the enum. C# permits such values, so this
                // branch is what lets the method report them instead of leaving the out parameter
                // unassigned. For example, a member added to PlasticMethodsVersion0 without a case
                // here converts to Unknow with false.
                default:
                    // Unknow is the fallback output here, yet TryToVersion0 has no case for it.
                    // Converting this result back therefore gives false and the value 255, not a
                    // version-0 member.
                    method = PlasticMethods.Unknow;
                    return false;
            }
        }

        /// <summary>
        /// Converts a PlasticMethods value into the same-named PlasticMethodsVersion0 member. For
        /// each listed name it sets methodV0 to the twin and returns true. Any other PlasticMethods
        /// value, Unknow included, falls to the default branch and returns false. Its case list
        /// holds the same set of names as TryFromVersion0's, so a value that came out of
        /// TryFromVersion0 with true converts back to the value that went in.
        /// </summary>
        public static bool TryToVersion0(
            PlasticMethods method,
            out PlasticMethodsVersion0 methodV0)
        {
            // The labels here run in the same order as in TryFromVersion0, so the two lists can be
            // compared side by side; as there, the order has no effect on results. A member added
            // to only one of the two switches converts in one direction and returns false in the
            // other, so new names go into both.
            switch (method)
            {
                case PlasticMethods.ChangeInCallContext:
                    methodV0 = PlasticMethodsVersion0.ChangeInCallContext;
                    return true;
                // For example, PlasticMethods.InternalUnknownYet matches this case and comes out
                // as PlasticMethodsVersion0.InternalUnknownYet with true. Passing that result to
                // TryFromVersion0 returns PlasticMethods.InternalUnknownYet, completing the round
                // trip.
                case PlasticMethods.InternalUnknownYet:
                    methodV0 = PlasticMethodsVersion0.InternalUnknownYet;
                    return true;
                case PlasticMethods.Internal:
                    methodV0 = PlasticMethodsVersion0.Internal;
                    return true;
                case PlasticMethods.InternalReadOnly:
                    methodV0 = PlasticMethodsVersion0.InternalReadOnly;
                    return true;
                // These repository cases mirror those in TryFromVersion0. CreateRepositoryWithGuid
                // converts to the version-0 member of that exact name and is never narrowed to
                // CreateRepository, even though both exist.
                case PlasticMethods.CheckRepositoryExists:
                    methodV0 = PlasticMethodsVersion0.CheckRepositoryExists;
                    return true;
                case PlasticMethods.CreateRepository:
                    methodV0 = PlasticMethodsVersion0.CreateRepository;
                    return true;
                case PlasticMethods.CreateRepositoryWithGuid:
                    methodV0 = PlasticMethodsVersion0.CreateRepositoryWithGuid;
                    return true;
                case PlasticMethods.AddRepository:
                    methodV0 = PlasticMethodsVersion0.AddRepository;
                    return true;
                case PlasticMethods.DeleteRepository:
                    methodV0 = PlasticMethodsVersion0.DeleteRepository;
                    return true;
                case PlasticMethods.RenameRepository:
                    methodV0 = PlasticMethodsVersion0.RenameRepository;
                    return true;
                case PlasticMethods.GetRepositoryList:
                    methodV0 = PlasticMethodsVersion0.GetRepositoryList;
                    return true;
                case PlasticMethods.GetRepositoryInfoByRepId:
                    methodV0 = PlasticMethodsVersion0.GetRepositoryInfoByRepId;
                    return true;
                case PlasticMethods.GetRepositoryInfoByName:
                    methodV0 = PlasticMethodsVersion0.GetRepositoryInfoByName;
                    return true;
                // RepCommitTransaction and RepRollbackTransaction are handled here and their
                // FwdTry forms at the end. As in the other direction, the two forms never convert
                // into each other.
                case PlasticMethods.RepCommitTransaction:
                    methodV0 = PlasticMethodsVersion0.RepCommitTransaction;
                    return true;
                case PlasticMethods.RepRollbackTransaction:
                    methodV0 = PlasticMethodsVersion0.RepRollbackTransaction;
                    return true;
                case PlasticMethods.GetRepositoryServerInfo:
                    methodV0 = PlasticMethodsVersion0.GetRepositoryServerInfo;
                    return true;
                case PlasticMethods.CheckRepositoryServerDB:
                    methodV0 = PlasticMethodsVersion0.CheckRepositoryServerDB;
                    return true;
                case PlasticMethods.CheckRepositoryDB:
                    methodV0 = PlasticMethodsVersion0.CheckRepositoryDB;
                    return true;
                case PlasticMethods.CheckConnection:
                    methodV0 = PlasticMethodsVersion0.CheckConnection;
                    return true;
                case PlasticMethods.GetWorkingMode:
                    methodV0 = PlasticMethodsVersion0.GetWorkingMode;
                    return true;
                case PlasticMethods.CheckConnectionToRepository:
                    methodV0 = PlasticMethodsVersion0.CheckConnectionToRepository;
                    return true;
                // The branch cases begin here. For example, PlasticMethods.GetBranchInfoById
                // becomes PlasticMethodsVersion0.GetBranchInfoById with true. The four
                // GetBranchInfo lookups and GetBranchList stay distinct, and
                // CreateBranchWithUtcTicks stays apart from CreateBranch.
                case PlasticMethods.CreateBranch:
                    methodV0 = PlasticMethodsVersion0.CreateBranch;
                    return true;
                case PlasticMethods.CreateBranchWithUtcTicks:
                    methodV0 = PlasticMethodsVersion0.CreateBranchWithUtcTicks;
                    return true;
                case PlasticMethods.CheckBranchExists:
                    methodV0 = PlasticMethodsVersion0.CheckBranchExists;
                    return true;
                case PlasticMethods.DeleteBranch:
                    methodV0 = PlasticMethodsVersion0.DeleteBranch;
                    return true;
                case PlasticMethods.RenameBranch:
                    methodV0 = PlasticMethodsVersion0.RenameBranch;
                    return true;
                case PlasticMethods.GetBranchInfoByGuid:
                    methodV0 = PlasticMethodsVersion0.GetBranchInfoByGuid;
                    return true;
                case PlasticMethods.GetBranchInfoById:
                    methodV0 = PlasticMethodsVersion0.GetBranchInfoById;
                    return true;
                case PlasticMethods.GetBranchInfos:
                    methodV0 = PlasticMethodsVersion0.GetBranchInfos;
                    return true;
                case PlasticMethods.GetBranchInfoByName:
                    methodV0 = PlasticMethodsVersion0.GetBranchInfoByName;
                    return true;
                case PlasticMethods.GetBranchList:
                    methodV0 = PlasticMethodsVersion0.GetBranchList;
                    return true;
                case PlasticMethods.GetMainBranch:
                    methodV0 = PlasticMethodsVersion0.GetMainBranch;
                    return true;
                case PlasticMethods.UpdateBranchHead:
                    methodV0 = PlasticMethodsVersion0.UpdateBranchHead;
                    return true;
                case PlasticMethods.IsBranchEmpty:
                    methodV0 = PlasticMethodsVersion0.IsBranchEmpty;
                    return true;
                // The trigger, link and attribute cases follow in the same order as in
                // TryFromVersion0. Each returns its version-0 twin and true, so none of these
                // PlasticMethods values is ever reported as unconvertible.
                case PlasticMethods.CreateTrigger:
                    methodV0 = PlasticMethodsVersion0.CreateTrigger;
                    return true;
                case PlasticMethods.DeleteTrigger:
                    methodV0 = PlasticMethodsVersion0.DeleteTrigger;
                    return true;
                case PlasticMethods.UpdateTrigger:
                    methodV0 = PlasticMethodsVersion0.UpdateTrigger;
                    return true;
                case PlasticMethods.GetTrigger:
                    methodV0 = PlasticMethodsVersion0.GetTrigger;
                    return true;
                case PlasticMethods.GetTriggerList:
                    methodV0 = PlasticMethodsVersion0.GetTriggerList;
                    return true;
                case PlasticMethods.GetFullTriggerList:
                    methodV0 = PlasticMethodsVersion0.GetFullTriggerList;
                    return true;
                case PlasticMethods.ExecuteAfterTrigger:
                    methodV0 = PlasticMethodsVersion0.ExecuteAfterTrigger;
                    return true;
                case PlasticMethods.GetLinkInfo:
                    methodV0 = PlasticMethodsVersion0.GetLinkInfo;
                    return true;
                case PlasticMethods.GetLinkInfoByName:
                    methodV0 = PlasticMethodsVersion0.GetLinkInfoByName;
                    return true;
                case PlasticMethods.GetLinkList:
                    methodV0 = PlasticMethodsVersion0.GetLinkList;
                    return true;
                case PlasticMethods.CreateAttribute:
                    methodV0 = PlasticMethodsVersion0.CreateAttribute;
                    return true;
                case PlasticMethods.DeleteAttribute:
                    methodV0 = PlasticMethodsVersion0.DeleteAttribute;
                    return true;
                case PlasticMethods.RenameAttribute:
                    methodV0 = PlasticMethodsVersion0.RenameAttribute;
                    return true;
                case PlasticMethods.AddAttributesToObjects:
                    methodV0 = PlasticMethodsVersion0.AddAttributesToObjects;
                    return true;
                case PlasticMethods.DeleteAttributeFromObject:
                    methodV0 = PlasticMethodsVersion0.DeleteAttributeFromObject;
                    return true;
                case PlasticMethods.GetAttributeInfo:
                    methodV0 = PlasticMethodsVersion0.GetAttributeInfo;
                    return true;
                case PlasticMethods.GetAttributeInfoByName:
                    methodV0 = PlasticMethodsVersion0.GetAttributeInfoByName;
                    return true;
                case PlasticMethods.GetAttributeRealizationForObjects:
                    methodV0 = PlasticMethodsVersion0.GetAttributeRealizationForObjects;
                    return true;
                case PlasticMethods.GetAttributeRealizationForObjectsByAttName:
                    methodV0 = PlasticMethodsVersion0.GetAttributeRealizationForObjectsByAttName;
                    return true;
                case PlasticMethods.GetValuesForAttribute:
                    methodV0 = PlasticMethodsVersion0.GetValuesForAttribute;
                    return true;
                case PlasticMethods.GetServerInstanceId:
                    methodV0 = PlasticMethodsVersion0.GetServerInstanceId;
                    return true;
                case PlasticMethods.GetUtcTimestamp:
                    methodV0 = PlasticMethodsVersion0.GetUtcTimestamp;
                    return true;
                // NetworkBenchmarckUpload and GetLiceseData keep the spelling of the enum members.
                // The labels here must match PlasticMethods' own names and the assignments must
                // match PlasticMethodsVersion0's, and the compiler checks both.
                case PlasticMethods.NetworkBenchmarkDownload:
                    methodV0 = PlasticMethodsVersion0.NetworkBenchmarkDownload;
                    return true;
                case PlasticMethods.NetworkBenchmarckUpload:
                    methodV0 = PlasticMethodsVersion0.NetworkBenchmarckUpload;
                    return true;
                case PlasticMethods.GetLiceseData:
                    methodV0 = PlasticMethodsVersion0.GetLiceseData;
                    return true;
                case PlasticMethods.UpdateLicense:
                    methodV0 = PlasticMethodsVersion0.UpdateLicense;
                    return true;
                case PlasticMethods.SetServerEncryption:
                    methodV0 = PlasticMethodsVersion0.SetServerEncryption;
                    return true;
                case PlasticMethods.InstallServerCertificate:
                    methodV0 = PlasticMethodsVersion0.InstallServerCertificate;
                    return true;
                case PlasticMethods.ExecuteAdminCommand:
                    methodV0 = PlasticMethodsVersion0.ExecuteAdminCommand;
                    return true;
                case PlasticMethods.GetWebadminPortAndProtocol:
                    methodV0 = PlasticMethodsVersion0.GetWebadminPortAndProtocol;
                    return true;
                // The marker cases begin here, with CreateMarkerWithUtcTimeTicks kept apart from
                // CreateMarker. The lock, CreateReview and comment cases follow in the same order
                // as above.
                case PlasticMethods.CheckMarkerExists:
                    methodV0 = PlasticMethodsVersion0.CheckMarkerExists;
                    return true;
                case PlasticMethods.CreateMarker:
                    methodV0 = PlasticMethodsVersion0.CreateMarker;
                    return true;
                case PlasticMethods.CreateMarkerWithUtcTimeTicks:
                    methodV0 = PlasticMethodsVersion0.CreateMarkerWithUtcTimeTicks;
                    return true;
                case PlasticMethods.DeleteMarker:
                    methodV0 = PlasticMethodsVersion0.DeleteMarker;
                    return true;
                case PlasticMethods.RenameMarker:
                    methodV0 = PlasticMethodsVersion0.RenameMarker;
                    return true;
                case PlasticMethods.MarkChangeset:
                    methodV0 = PlasticMethodsVersion0.MarkChangeset;
                    return true;
                case PlasticMethods.GetMarkerInfo:
                    methodV0 = PlasticMethodsVersion0.GetMarkerInfo;
                    return true;
                case PlasticMethods.GetMarkerInfoByName:
                    methodV0 = PlasticMethodsVersion0.GetMarkerInfoByName;
                    return true;
                case PlasticMethods.GetMarkerList:
                    methodV0 = PlasticMethodsVersion0.GetMarkerList;
                    return true;
                case PlasticMethods.Unlock:
                    methodV0 = PlasticMethodsVersion0.Unlock;
                    return true;
                case PlasticMethods.ListLocks:
                    methodV0 = PlasticMethodsVersion0.ListLocks;
                    return true;
                case PlasticMethods.CreateReview:
                    methodV0 = PlasticMethodsVersion0.CreateReview;
                    return true;
                case PlasticMethods.DeleteReview:
                    methodV0 = PlasticMethodsVersion0.DeleteReview;
                    return true;
                case PlasticMethods.EditReview:
                    methodV0 = PlasticMethodsVersion0.EditReview;
                    return true;
                case PlasticMethods.CreateComment:
                    methodV0 = PlasticMethodsVersion0.CreateComment;
                    return true;
                case PlasticMethods.DeleteComment:
                    methodV0 = PlasticMethodsVersion0.DeleteComment;
                    return true;
                case PlasticMethods.EditComment:
                    methodV0 = PlasticMethodsVersion0.EditComment;
                    return true;
                case PlasticMethods.CreateCodeReviewComment:
                    methodV0 = PlasticMethodsVersion0.CreateCodeReviewComment;
                    return true;
                case PlasticMethods.CreateCodeReviewCommentReply:
                    methodV0 = PlasticMethodsVersion0.CreateCodeReviewCommentReply;
                    return true;
                case PlasticMethods.SetCodeReviewCommentAppliedInChangeset:
                    methodV0 = PlasticMethodsVersion0.SetCodeReviewCommentAppliedInChangeset;
                    return true;
                // The single-letter differences among GetObjectData, GetObjectsData, SetObjectData
                // and SetObjectsData matter in this direction too. Each PlasticMethods member must
                // reach the version-0 member with the identical name.
                case PlasticMethods.GetRevisionInfo:
                    methodV0 = PlasticMethodsVersion0.GetRevisionInfo;
                    return true;
                case PlasticMethods.GetRevisionsInfo:
                    methodV0 = PlasticMethodsVersion0.GetRevisionsInfo;
                    return true;
                case PlasticMethods.GetObjectData:
                    methodV0 = PlasticMethodsVersion0.GetObjectData;
                    return true;
                case PlasticMethods.GetObjectsData:
                    methodV0 = PlasticMethodsVersion0.GetObjectsData;
                    return true;
                case PlasticMethods.SetObjectData:
                    methodV0 = PlasticMethodsVersion0.SetObjectData;
                    return true;
                case PlasticMethods.SetObjectsData:
                    methodV0 = PlasticMethodsVersion0.SetObjectsData;
                    return true;
                case PlasticMethods.RemoveFilesData:
                    methodV0 = PlasticMethodsVersion0.RemoveFilesData;
                    return true;
                case PlasticMethods.GetRevisionChildren:
                    methodV0 = PlasticMethodsVersion0.GetRevisionChildren;
                    return true;
                case PlasticMethods.TryCheckIn:
                    methodV0 = PlasticMethodsVersion0.TryCheckIn;
                    return true;
                case PlasticMethods.CheckIn:
                    methodV0 = PlasticMethodsVersion0.CheckIn;
                    return true;
                case PlasticMethods.CheckInChangedTree:
                    methodV0 = PlasticMethodsVersion0.CheckInChangedTree;
                    return true;
                case PlasticMethods.GetRevisionHistory:
                    methodV0 = PlasticMethodsVersion0.GetRevisionHistory;
                    return true;
                case PlasticMethods.GetRevisionTree:
                    methodV0 = PlasticMethodsVersion0.GetRevisionTree;
                    return true;
                case PlasticMethods.GetItemInfo:
                    methodV0 = PlasticMethodsVersion0.GetItemInfo;
                    return true;
                case PlasticMethods.GetLastItemNames:
                    methodV0 = PlasticMethodsVersion0.GetLastItemNames;
                    return true;
                case PlasticMethods.ChangeRevisionType:
                    methodV0 = PlasticMethodsVersion0.ChangeRevisionType;
                    return true;
                case PlasticMethods.GetBranchExplorer:
                    methodV0 = PlasticMethodsVersion0.GetBranchExplorer;
                    return true;
                case PlasticMethods.ExecuteSimpleQuery:
                    methodV0 = PlasticMethodsVersion0.ExecuteSimpleQuery;
                    return true;
                case PlasticMethods.ExecuteSimpleQueries:
                    methodV0 = PlasticMethodsVersion0.ExecuteSimpleQueries;
                    return true;
                case PlasticMethods.ExecuteQuery:
                    methodV0 = PlasticMethodsVersion0.ExecuteQuery;
                    return true;
                case PlasticMethods.ResolveRevSpec:
                    methodV0 = PlasticMethodsVersion0.ResolveRevSpec;
                    return true;
                case PlasticMethods.UpdateObject:
                    methodV0 = PlasticMethodsVersion0.UpdateObject;
                    return true;
                // The three changeset-info lookups convert one to one.
                // FwdTryGetChangesetInfoByNumber, at the end, is never produced from
                // GetChangesetInfoByNumber.
                case PlasticMethods.GetChangesetInfoByNumber:
                    methodV0 = PlasticMethodsVersion0.GetChangesetInfoByNumber;
                    return true;
                case PlasticMethods.GetChangesetsInfoByNumber:
                    methodV0 = PlasticMethodsVersion0.GetChangesetsInfoByNumber;
                    return true;
                case PlasticMethods.GetChangesetInfoByGuid:
                    methodV0 = PlasticMethodsVersion0.GetChangesetInfoByGuid;
                    return true;
                case PlasticMethods.CalculateMerge:
                    methodV0 = PlasticMethodsVersion0.CalculateMerge;
                    return true;
                case PlasticMethods.MergeTo:
                    methodV0 = PlasticMethodsVersion0.MergeTo;
                    return true;
                case PlasticMethods.GetAnnotate:
                    methodV0 = PlasticMethodsVersion0.GetAnnotate;
                    return true;
                case PlasticMethods.GetAnnotateGraphForBranchDifferences:
                    methodV0 = PlasticMethodsVersion0.GetAnnotateGraphForBranchDifferences;
                    return true;
                case PlasticMethods.GetAnnotateGraphForChangesetDifferences:
                    methodV0 = PlasticMethodsVersion0.GetAnnotateGraphForChangesetDifferences;
                    return true;
                case PlasticMethods.ArchiveData:
                    methodV0 = PlasticMethodsVersion0.ArchiveData;
                    return true;
                case PlasticMethods.UnarchiveData:
                    methodV0 = PlasticMethodsVersion0.UnarchiveData;
                    return true;
                case PlasticMethods.GetFirstChangesetOnBranch:
                    methodV0 = PlasticMethodsVersion0.GetFirstChangesetOnBranch;
                    return true;
                case PlasticMethods.GetParentChangesetForBranch:
                    methodV0 = PlasticMethodsVersion0.GetParentChangesetForBranch;
                    return true;
                case PlasticMethods.GetLastChangesetOnBranch:
                    methodV0 = PlasticMethodsVersion0.GetLastChangesetOnBranch;
                    return true;
                case PlasticMethods.GetNewestChangesetForRepository:
                    methodV0 = PlasticMethodsVersion0.GetNewestChangesetForRepository;
                    return true;
                // The tree cases come in plain and Cloaked forms. Each form converts only to the
                // same form in PlasticMethodsVersion0, so a Cloaked value never becomes a plain
                // one through this method.
                case PlasticMethods.GetChangesetTree:
                    methodV0 = PlasticMethodsVersion0.GetChangesetTree;
                    return true;
                case PlasticMethods.GetChangesetCloakedTree:
                    methodV0 = PlasticMethodsVersion0.GetChangesetCloakedTree;
                    return true;
                case PlasticMethods.GetLastChangesetTreeOnBranch:
                    methodV0 = PlasticMethodsVersion0.GetLastChangesetTreeOnBranch;
                    return true;
                case PlasticMethods.GetLastChangesetCloakedTreeOnBranch:
                    methodV0 = PlasticMethodsVersion0.GetLastChangesetCloakedTreeOnBranch;
                    return true;
                case PlasticMethods.GetChangesetTreeForRevision:
                    methodV0 = PlasticMethodsVersion0.GetChangesetTreeForRevision;
                    return true;
                case PlasticMethods.GetChangesetTreeForRevisionByRevSpec:
                    methodV0 = PlasticMethodsVersion0.GetChangesetTreeForRevisionByRevSpec;
                    return true;
                case PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec:
                    methodV0 = PlasticMethodsVersion0.GetChangesetCloakedTreeForRevisionByRevSpec;
                    return true;
                case PlasticMethods.GetPartialChangesetTree:
                    methodV0 = PlasticMethodsVersion0.GetPartialChangesetTree;
                    return true;
                case PlasticMethods.GetNewRepositoryIds:
                    methodV0 = PlasticMethodsVersion0.GetNewRepositoryIds;
                    return true;
                case PlasticMethods.Diff:
                    methodV0 = PlasticMethodsVersion0.Diff;
                    return true;
                case PlasticMethods.DiffWithChanges:
                    methodV0 = PlasticMethodsVersion0.DiffWithChanges;
                    return true;
                case PlasticMethods.SubtreeDiff:
                    methodV0 = PlasticMethodsVersion0.SubtreeDiff;
                    return true;
                case PlasticMethods.MoveChangeset:
                    methodV0 = PlasticMethodsVersion0.MoveChangeset;
                    return true;
                case PlasticMethods.DeleteChangeset:
                    methodV0 = PlasticMethodsVersion0.DeleteChangeset;
                    return true;
                case PlasticMethods.ResetRepositoryDateIfEmpty:
                    methodV0 = PlasticMethodsVersion0.ResetRepositoryDateIfEmpty;
                    return true;
                case PlasticMethods.GetChangesetsInfoByGuid:
                    methodV0 = PlasticMethodsVersion0.GetChangesetsInfoByGuid;
                    return true;
                case PlasticMethods.GetNotMergedHeadsOnBranch:
                    methodV0 = PlasticMethodsVersion0.GetNotMergedHeadsOnBranch;
                    return true;
                case PlasticMethods.GetUnlinkedFromBaseChangesets:
                    methodV0 = PlasticMethodsVersion0.GetUnlinkedFromBaseChangesets;
                    return true;
                case PlasticMethods.GetMergeLinks:
                    methodV0 = PlasticMethodsVersion0.GetMergeLinks;
                    return true;
                case PlasticMethods.GetChangesetTreeForVirtualRevision:
                    methodV0 = PlasticMethodsVersion0.GetChangesetTreeForVirtualRevision;
                    return true;
                case PlasticMethods.GetObjectGuids:
                    methodV0 = PlasticMethodsVersion0.GetObjectGuids;
                    return true;
                // GetLockRule, AddLockRule, LockItems and EditLockedItems map to their version-0
                // twins, matching the same names in TryFromVersion0, so the lock names round-trip
                // in both directions.
                case PlasticMethods.GetLockRule:
                    methodV0 = PlasticMethodsVersion0.GetLockRule;
                    return true;
                case PlasticMethods.AddLockRule:
                    methodV0 = PlasticMethodsVersion0.AddLockRule;
                    return true;
                case PlasticMethods.LockItems:
                    methodV0 = PlasticMethodsVersion0.LockItems;
                    return true;
                case PlasticMethods.EditLockedItems:
                    methodV0 = PlasticMethodsVersion0.EditLockedItems;
                    return true;
                case PlasticMethods.GetRevisionMerges:
                    methodV0 = PlasticMethodsVersion0.GetRevisionMerges;
                    return true;
                case PlasticMethods.ListBindingsFiles:
                    methodV0 = PlasticMethodsVersion0.ListBindingsFiles;
                    return true;
                case PlasticMethods.DownloadBindingsFiles:
                    methodV0 = PlasticMethodsVersion0.DownloadBindingsFiles;
                    return true;
                case PlasticMethods.UploadBindingsFile:
                    methodV0 = PlasticMethodsVersion0.UploadBindingsFile;
                    return true;
                // The purge cases convert one to one. TryExecutePurge and
                // TryUnregisterPurgeRequest keep their Try prefix on the version-0 side as well.
                case PlasticMethods.RegisterPurgeRequest:
                    methodV0 = PlasticMethodsVersion0.RegisterPurgeRequest;
                    return true;
                case PlasticMethods.GetPurgeReport:
                    methodV0 = PlasticMethodsVersion0.GetPurgeReport;
                    return true;
                case PlasticMethods.TryExecutePurge:
                    methodV0 = PlasticMethodsVersion0.TryExecutePurge;
                    return true;
                case PlasticMethods.GetPurgeHistory:
                    methodV0 = PlasticMethodsVersion0.GetPurgeHistory;
                    return true;
                case PlasticMethods.TryUnregisterPurgeRequest:
                    methodV0 = PlasticMethodsVersion0.TryUnregisterPurgeRequest;
                    return true;
                // The permission, owner, security-member and user cases follow the same order as
                // in TryFromVersion0. Each converts to its twin with true.
                case PlasticMethods.SetPermissions:
                    methodV0 = PlasticMethodsVersion0.SetPermissions;
                    return true;
                case PlasticMethods.RemovePermissions:
                    methodV0 = PlasticMethodsVersion0.RemovePermissions;
                    return true;
                case PlasticMethods.CalculateAcl:
                    methodV0 = PlasticMethodsVersion0.CalculateAcl;
                    return true;
                case PlasticMethods.RemoveInheritance:
                    methodV0 = PlasticMethodsVersion0.RemoveInheritance;
                    return true;
                case PlasticMethods.AddInheritance:
                    methodV0 = PlasticMethodsVersion0.AddInheritance;
                    return true;
                case PlasticMethods.ReplaceInheritance:
                    methodV0 = PlasticMethodsVersion0.ReplaceInheritance;
                    return true;
                case PlasticMethods.SetOwner:
                    methodV0 = PlasticMethodsVersion0.SetOwner;
                    return true;
                case PlasticMethods.GetOwner:
                    methodV0 = PlasticMethodsVersion0.GetOwner;
                    return true;
                case PlasticMethods.GetSecurityMembers:
                    methodV0 = PlasticMethodsVersion0.GetSecurityMembers;
                    return true;
                case PlasticMethods.GetUsers:
                    methodV0 = PlasticMethodsVersion0.GetUsers;
                    return true;
                case PlasticMethods.GetGroups:
                    methodV0 = PlasticMethodsVersion0.GetGroups;
                    return true;
                case PlasticMethods.GetGroupSecurityMembers:
                    methodV0 = PlasticMethodsVersion0.GetGroupSecurityMembers;
                    return true;
                case PlasticMethods.GetSecurityMemberFromName:
                    methodV0 = PlasticMethodsVersion0.GetSecurityMemberFromName;
                    return true;
                case PlasticMethods.GetActiveUsers:
                    methodV0 = PlasticMethodsVersion0.GetActiveUsers;
                    return true;
                case PlasticMethods.GetInactiveUsers:
                    methodV0 = PlasticMethodsVersion0.GetInactiveUsers;
                    return true;
                case PlasticMethods.GetMaxUsersNumber:
                    methodV0 = PlasticMethodsVersion0.GetMaxUsersNumber;
                    return true;
                case PlasticMethods.ActivateUser:
                    methodV0 = PlasticMethodsVersion0.ActivateUser;
                    return true;
                case PlasticMethods.IsAdministrator:
                    methodV0 = PlasticMethodsVersion0.IsAdministrator;
                    return true;
                case PlasticMethods.DeactivateUser:
                    methodV0 = PlasticMethodsVersion0.DeactivateUser;
                    return true;
                case PlasticMethods.ChangeUserPassword:
                    methodV0 = PlasticMethodsVersion0.ChangeUserPassword;
                    return true;
                case PlasticMethods.GetOidcSignInUrl:
                    methodV0 = PlasticMethodsVersion0.GetOidcSignInUrl;
                    return true;
                // GetSeid, GetNameFromSeid and GetSeidFromName map by exact name. The mirror-named
                // pair must stay unswapped here too, or the round trip through TryFromVersion0
                // would still succeed but return a different member.
                case PlasticMethods.GetSeid:
                    methodV0 = PlasticMethodsVersion0.GetSeid;
                    return true;
                case PlasticMethods.GetNameFromSeid:
                    methodV0 = PlasticMethodsVersion0.GetNameFromSeid;
                    return true;
                case PlasticMethods.GetSeidFromName:
                    methodV0 = PlasticMethodsVersion0.GetSeidFromName;
                    return true;
                case PlasticMethods.CreateSecuredPath:
                    methodV0 = PlasticMethodsVersion0.CreateSecuredPath;
                    return true;
                case PlasticMethods.UpdateSecuredPath:
                    methodV0 = PlasticMethodsVersion0.UpdateSecuredPath;
                    return true;
                case PlasticMethods.GetSecuredPaths:
                    methodV0 = PlasticMethodsVersion0.GetSecuredPaths;
                    return true;
                case PlasticMethods.GetSecuredPath:
                    methodV0 = PlasticMethodsVersion0.GetSecuredPath;
                    return true;
                case PlasticMethods.DeleteSecuredPath:
                    methodV0 = PlasticMethodsVersion0.DeleteSecuredPath;
                    return true;
                case PlasticMethods.GetAllSecuredPaths:
                    methodV0 = PlasticMethodsVersion0.GetAllSecuredPaths;
                    return true;
                case PlasticMethods.GetObjectsDataFromCacheHandler:
                    methodV0 = PlasticMethodsVersion0.GetObjectsDataFromCacheHandler;
                    return true;
                // This is the alphabetical block from Cancel to StartPush, in the same order as in
                // TryFromVersion0. Cancel converts to PlasticMethodsVersion0.Cancel, not to
                // FwdTryCancel; the Fwd forms come only from the Fwd members below.
                case PlasticMethods.Cancel:
                    methodV0 = PlasticMethodsVersion0.Cancel;
                    return true;
                case PlasticMethods.ContactServer:
                    methodV0 = PlasticMethodsVersion0.ContactServer;
                    return true;
                case PlasticMethods.FilterBranchesCandidates:
                    methodV0 = PlasticMethodsVersion0.FilterBranchesCandidates;
                    return true;
                case PlasticMethods.Finish:
                    methodV0 = PlasticMethodsVersion0.Finish;
                    return true;
                case PlasticMethods.GetBranchesCandidates:
                    methodV0 = PlasticMethodsVersion0.GetBranchesCandidates;
                    return true;
                case PlasticMethods.GetBranchesHeads:
                    methodV0 = PlasticMethodsVersion0.GetBranchesHeads;
                    return true;
                case PlasticMethods.GetChangesetsOnBranch:
                    methodV0 = PlasticMethodsVersion0.GetChangesetsOnBranch;
                    return true;
                case PlasticMethods.GetExistingCsets:
                    methodV0 = PlasticMethodsVersion0.GetExistingCsets;
                    return true;
                case PlasticMethods.GetNewObjectsInfo:
                    methodV0 = PlasticMethodsVersion0.GetNewObjectsInfo;
                    return true;
                case PlasticMethods.GetObjectGuid:
                    methodV0 = PlasticMethodsVersion0.GetObjectGuid;
                    return true;
                case PlasticMethods.GetObjectIdsFromGuids:
                    methodV0 = PlasticMethodsVersion0.GetObjectIdsFromGuids;
                    return true;
                case PlasticMethods.GetPackage:
                    methodV0 = PlasticMethodsVersion0.GetPackage;
                    return true;
                case PlasticMethods.GetPendingChangesets:
                    methodV0 = PlasticMethodsVersion0.GetPendingChangesets;
                    return true;
                case PlasticMethods.GetPushedFileRevisions:
                    methodV0 = PlasticMethodsVersion0.GetPushedFileRevisions;
                    return true;
                case PlasticMethods.GetPushedFiles:
                    methodV0 = PlasticMethodsVersion0.GetPushedFiles;
                    return true;
                case PlasticMethods.GetReplicationSourcesForObjects:
                    methodV0 = PlasticMethodsVersion0.GetReplicationSourcesForObjects;
                    return true;
                case PlasticMethods.GetReplicationSyncStatus:
                    methodV0 = PlasticMethodsVersion0.GetReplicationSyncStatus;
                    return true;
                case PlasticMethods.GetStatus:
                    methodV0 = PlasticMethodsVersion0.GetStatus;
                    return true;
                case PlasticMethods.ImportPackage:
                    methodV0 = PlasticMethodsVersion0.ImportPackage;
                    return true;
                case PlasticMethods.KeepTransactionAlive:
                    methodV0 = PlasticMethodsVersion0.KeepTransactionAlive;
                    return true;
                case PlasticMethods.ReplicationSetObjectData:
                    methodV0 = PlasticMethodsVersion0.ReplicationSetObjectData;
                    return true;
                case PlasticMethods.ResolveChangeset:
                    methodV0 = PlasticMethodsVersion0.ResolveChangeset;
                    return true;
                case PlasticMethods.RestoreTransactionAlive:
                    methodV0 = PlasticMethodsVersion0.RestoreTransactionAlive;
                    return true;
                case PlasticMethods.SendPackage:
                    methodV0 = PlasticMethodsVersion0.SendPackage;
                    return true;
                case PlasticMethods.StartFetch:
                    methodV0 = PlasticMethodsVersion0.StartFetch;
                    return true;
                case PlasticMethods.StartGetPackage:
                    methodV0 = PlasticMethodsVersion0.StartGetPackage;
                    return true;
                case PlasticMethods.StartImportPackage:
                    methodV0 = PlasticMethodsVersion0.StartImportPackage;
                    return true;
                case PlasticMethods.StartPush:
                    methodV0 = PlasticMethodsVersion0.StartPush;
                    return true;
                // These are the fourteen Fwd-prefixed members, each converting to its Fwd-prefixed
                // twin. Together with the cases above, this completes the same set of names that
                // TryFromVersion0 accepts.
                case PlasticMethods.FwdContactServer:
                    methodV0 = PlasticMethodsVersion0.FwdContactServer;
                    return true;
                case PlasticMethods.FwdInstallServerCertificate:
                    methodV0 = PlasticMethodsVersion0.FwdInstallServerCertificate;
                    return true;
                case PlasticMethods.FwdSetServerEncryption:
                    methodV0 = PlasticMethodsVersion0.FwdSetServerEncryption;
                    return true;
                case PlasticMethods.FwdTryRepCommitTransaction:
                    methodV0 = PlasticMethodsVersion0.FwdTryRepCommitTransaction;
                    return true;
                case PlasticMethods.FwdTryRepRollbackTransaction:
                    methodV0 = PlasticMethodsVersion0.FwdTryRepRollbackTransaction;
                    return true;
                case PlasticMethods.FwdTryGetChangesetInfoByNumber:
                    methodV0 = PlasticMethodsVersion0.FwdTryGetChangesetInfoByNumber;
                    return true;
                case PlasticMethods.FwdTryExecuteAfterTrigger:
                    methodV0 = PlasticMethodsVersion0.FwdTryExecuteAfterTrigger;
                    return true;
                case PlasticMethods.FwdTryImportPackage:
                    methodV0 = PlasticMethodsVersion0.FwdTryImportPackage;
                    return true;
                case PlasticMethods.FwdTryGetBigPackage:
                    methodV0 = PlasticMethodsVersion0.FwdTryGetBigPackage;
                    return true;
                case PlasticMethods.FwdTrySendBigPackage:
                    methodV0 = PlasticMethodsVersion0.FwdTrySendBigPackage;
                    return true;
                case PlasticMethods.FwdTryReplicationSetObjectData:
                    methodV0 = PlasticMethodsVersion0.FwdTryReplicationSetObjectData;
                    return true;
                case PlasticMethods.FwdTryGetStatus:
                    methodV0 = PlasticMethodsVersion0.FwdTryGetStatus;
                    return true;
                case PlasticMethods.FwdTryCancel:
                    methodV0 = PlasticMethodsVersion0.FwdTryCancel;
                    return true;
                case PlasticMethods.FwdTryFinish:
                    methodV0 = PlasticMethodsVersion0.FwdTryFinish;
                    return true;
                // Any PlasticMethods value without a case lands here. PlasticMethods.Unknow is one
                // such value, since no label names it, and so is any integer cast to
                // PlasticMethods that matches no label. The method then reports false.
                default:
                    // The out parameter gets the integer 255 converted to PlasticMethodsVersion0;
                    // C# allows that cast whether or not a member holds that value. Callers should
                    // test the return value rather than compare this out value with any member.
                    methodV0 = (PlasticMethodsVersion0)255;
                    return false;
            }
        }
    }
}

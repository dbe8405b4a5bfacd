/*
 * Declares the option enums and the IBaseCommands contract through which client code reaches
 * workspaces, repositories, branches, labels, attributes, triggers, queries, diffs and code
 * reviews. Workspace-bound calls take a WorkspaceInfo, while repository-side calls take a
 * RepositoryInfo, a RepositorySpec or a server string, so callers choose an overload by the
 * context they hold. The flag enums are combined with bitwise OR and passed to their methods:
 * CheckoutModifiers to CheckOut, DeleteModifiers to Delete and FindChangedModifiers to
 * FindChanged. Many queries return an untyped IList or an array, whose elements arrive typed as
 * object.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.CM.Interfaces;

namespace Codice.Client.Commands
{
    /// <summary>
    /// Four change-list kinds with implicit values 0 to 3; Default is 0, so a field of this type
    /// that was never assigned reads as Default.
    /// </summary>
    public enum ChangeListType
    {
        Default,
        UserDefined,
        Merge,
        HiddenChanges
    }

    /// <summary>
    /// Bit options for the CheckOut overloads that take a CheckoutModifiers; test a single option
    /// with (options &amp; SkipLock) != 0.
    /// </summary>
    [System.FlagsAttribute]
    public enum CheckoutModifiers
    {
        /// <summary>
        /// HasFlag(None) returns true for any value, so to check that no option is set, compare
        /// with == None.
        /// </summary>
        None = 0,
        /// <summary>
        /// Each bit is unique: for example ProcessSymlinks | SkipLock equals 3. A new flag must use
        /// the next free shift, 1 &lt;&lt; 8.
        /// </summary>
        ProcessSymlinks = 1 << 0,
        SkipLock = 1 << 1,
        SkipCloakedCheck = 1 << 2,
        SkipInputChecks = 1 << 3,
        SkipUnderModifiableXlinkCheck = 1 << 4,
        IgnoreFailed = 1 << 5,
        SkipTriggersExecution = 1 << 6,
        /// <summary>
        /// This is the highest bit in use, value 128; OR-ing all eight options gives 255.
        /// </summary>
        IntelliCheckout = 1 << 7,
    }

    /// <summary>
    /// Bit options for both Delete overloads, with values 1, 2, 4, 8 and 16; DeleteOnDisk |
    /// CheckOutParent is 3, and all five together make 31.
    /// </summary>
    [System.FlagsAttribute]
    public enum DeleteModifiers
    {
        None = 0,
        DeleteOnDisk = 1 << 0,
        CheckOutParent = 1 << 1,
        SkipCloakedCheck = 1 << 2,
        PreserveChanged = 1 << 3,
        DontThrowOnError = 1 << 4,
    }

    /// <summary>
    /// Explicit values 0 and 1; UseConfiguration is default(DiffToolViewMode).
    /// </summary>
    public enum DiffToolViewMode
    {
        UseConfiguration = 0,
        ForceToShowDialog = 1
    }

    /// <summary>
    /// Any method that takes a string and returns a bool fits, so System.IO.Directory.Exists can be
    /// passed as a method group.
    /// </summary>
    public delegate bool DirectoryExistsDelegate(string path);

    /// <summary>
    /// Bit options for FindChanged: RecurseZero 1, RecurseInfinite 2, CheckContent 4, OnlyChanged
    /// 8, DontCheckRoot 16. The type itself does not stop RecurseZero | RecurseInfinite, which is
    /// 3.
    /// </summary>
    [System.FlagsAttribute]
    public enum FindChangedModifiers
    {
        None = 0,
        RecurseZero = 1 << 0,
        RecurseInfinite = 1 << 1,
        CheckContent = 1 << 2,
        OnlyChanged = 1 << 3,
        DontCheckRoot = 1 << 4,
    }

    /// <summary>
    /// Each operation gets its workspace or repository context as an argument; the interface
    /// declares no property that holds a current workspace.
    /// </summary>
    public interface IBaseCommands
    {
        /// <summary>
        /// InitLocalization and InitClientHandlers take no arguments and return nothing, so any
        /// effect they have stays inside the implementing object.
        /// </summary>
        void InitLocalization();

        void InitClientHandlers();

        /// <summary>
        /// Sets one ICmdNotifier for the whole instance, whereas UpdateToLatest and the Switch
        /// methods take a notifier on each call.
        /// </summary>
        void SetNotifier(ICmdNotifier notifier);

        //Actions
        WkCheckoutResult CheckOut(
            WorkspaceInfo wkInfo, string[] paths, bool processSymlinks);
        /// <summary>
        /// The four CheckOut overloads cover two choices: with or without an explicit SEID author,
        /// and a bool processSymlinks or a full CheckoutModifiers set.
        /// </summary>
        WkCheckoutResult CheckOut(
            WorkspaceInfo wkInfo, string[] paths, SEID author, bool processSymlinks);

        /// <summary>
        /// Through CheckoutModifiers several options go in one argument; for example, SkipLock |
        /// IgnoreFailed is 2 + 32 = 34.
        /// </summary>
        WkCheckoutResult CheckOut(
            WorkspaceInfo wkInfo, string[] paths, CheckoutModifiers options);
        WkCheckoutResult CheckOut(
            WorkspaceInfo wkInfo, string[] paths, SEID author, CheckoutModifiers options);

        /// <summary>
        /// All checkin inputs travel in one CheckinParams object. CreateCheckInOperation below
        /// returns an ICheckinOperation instead of a finished CheckinResult.
        /// </summary>
        CheckinResult CheckIn(
            WorkspaceInfo wkInfo, CheckinParams checkinParams);

        ICheckinOperation CreateCheckInOperation();

        /// <summary>
        /// History can be requested by workspace path, which also carries processSymlinks, or by
        /// repository item id.
        /// </summary>
        ItemHistory GetRevisionHistory(
            WorkspaceInfo wkInfo, string path, bool processSymlinks);
        ItemHistory GetRevisionHistory(
            RepositoryInfo repInfo, long itemId);

        /// <summary>
        /// This form returns an untyped IList, while the next overload, which adds a format string
        /// and an IRunMergeDuringUpdate controller, returns an IUpdateResult.
        /// </summary>
        IList Update(string path, UpdateFlags flags);

        IUpdateResult Update(string path, string formatString, UpdateFlags flags,
            IRunMergeDuringUpdate controller);

        /// <summary>
        /// Takes its own ICmdNotifier on each call, along with a formatString and an
        /// XmlOutputConfig that shape the output.
        /// </summary>
        IUpdateResult UpdateToLatest(
            WorkspaceInfo wkInfo, string formatString,
            XmlOutputConfig xmlConfig, UpdateFlags flags,
            IRunMergeDuringUpdate controller,
            ICmdNotifier updateNotifier);

        /// <summary>
        /// The selected directories and files arrive as two separate untyped lists, and
        /// WorkspaceInfo comes last here instead of first, as it does in CheckOut.
        /// </summary>
        IList SelectiveUpdate(
            UpdateFlags flags,
            IList dirsSelected, IList filesSelected, WorkspaceInfo wkInfo);

        /// <summary>
        /// Batch form for many paths; GetWorkspaceTreeNodeFromPath below returns a single node for
        /// one path.
        /// </summary>
        List<WorkspaceTreeNode> GetWorkspaceTreeNodes(
            WorkspaceInfo wkInfo,
            List<string> paths);

        WorkspaceTreeNode GetWorkspaceTreeNodeFromPath(
            WorkspaceInfo wkInfo,
            string path);

        /// <summary>
        /// Two unrelated shapes share this name: this void form takes a workspace, a
        /// RepositorySpec, a path and a RevisionInfo, while the next returns a RevisionInfo looked
        /// up by id.
        /// </summary>
        void GetRevision(
            WorkspaceInfo wkInfo, RepositorySpec repSpec,
            string path, RevisionInfo revInfo);

        RevisionInfo GetRevision(RepositoryInfo repInfo, long revId);

        /// <summary>
        /// Besides the WkAddResult, returns an untyped IList through the out parameter checkouts;
        /// the caller needs a variable for it but does not have to initialize it.
        /// </summary>
        WkAddResult Add(WorkspaceInfo wkInfo,
            string[] paths,
            AddOptions options,
            string outputFormat,
            string resultFormat,
            out IList checkouts);

        void UndoChange(WorkspaceInfo wkInfo, string[] paths);

        /// <summary>
        /// The two UndoCheckout overloads differ only in the trailing IProgressNotifier, and
        /// skippedLocks is a separate string list passed next to paths.
        /// </summary>
        void UndoCheckout(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<string> skippedLocks,
            UndoCheckoutModifiers flags);

        void UndoCheckout(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<string> skippedLocks,
            UndoCheckoutModifiers flags,
            IProgressNotifier progressNotifier);

        void Move(
            WorkspaceInfo wkInfo, string source, string destination,
            MoveModifiers options);

        /// <summary>
        /// The single-path Delete returns a bool, while the list form returns
        /// List&lt;ItemError&gt;. Both take DeleteModifiers; for example, DeleteOnDisk |
        /// DontThrowOnError is 17.
        /// </summary>
        bool Delete(WorkspaceInfo wkInfo, string path,
            DeleteModifiers flags);

        List<ItemError> Delete(
            WorkspaceInfo wkInfo, List<string> paths, DeleteModifiers flags);

        /// <summary>
        /// Returns nothing; its options come as FindChangedModifiers bits, so RecurseInfinite |
        /// CheckContent is 6.
        /// </summary>
        void FindChanged(
            WorkspaceInfo wkInfo, string path,
            FindChangedModifiers flags);

        /// <summary>
        /// Three bools in a row, bRecurse, bCheckExcluded and bRecusePrivates, can be swapped
        /// without a compile error; passing them as named arguments avoids that.
        /// </summary>
        IList FindPrivate(
            WorkspaceInfo wkInfo, string path,
            bool bRecurse, bool bCheckExcluded, bool bRecusePrivates);

        //Queries
        QueryResult FindQuery(
            WorkspaceInfo currentWk, string stringQuery,
            string dateformat, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// The repository form has no dateformat parameter; the array form below takes several
        /// query strings and returns a QueryResult array.
        /// </summary>
        QueryResult FindQuery(
            RepositoryInfo repInfo, string stringQuery,
            IUnityOrgResolver unityOrgResolver);

        QueryResult[] FindQuery(WorkspaceInfo currentWk, string[] stringQueries,
            IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Hands its result to an IToolLauncher instead of returning data. The parameter is named
        /// ShowDialog here but showDialog in Diff, which matters only for named arguments.
        /// </summary>
        void DiffWithPrevious(
            string spec, string symbolicName, string defaultPath,
            string comparisonMethod, string textEncoding, string fileExt,
            RepositoryInfo currentRepInfo, WorkspaceInfo currentWkInfo,
            IToolLauncher xDiffLauncher, bool ShowDialog);

        void Diff(
            string revspec1, string revspec2,
            string symbolicName1, string symbolicName2,
            string defaultPath1, string defaultPath2,
            string comparisonMethod, string textEncoding, string fileExt,
            RepositoryInfo currentRepInfo, WorkspaceInfo currentWkInfo,
            IToolLauncher xDiffLauncher, bool showDialog);

        /// <summary>
        /// Takes the same revision arguments as Diff, without the launcher and dialog flag, and
        /// returns a DiffInfo of the kind LaunchDifferences accepts.
        /// </summary>
        DiffInfo GetDiffInfo(
            string revspec1, string revspec2,
            string symbolicName1, string symbolicName2,
            string defaultPath1, string defaultPath2,
            string comparisonMethod, string textEncoding, string fileExt,
            RepositoryInfo currentRepInfo, WorkspaceInfo currentWkInfo);

        /// <summary>
        /// The Added form takes only the second side's arguments (revspec2 and so on), and the
        /// Deleted form below only the first side's.
        /// </summary>
        DiffInfo GetAddedDiffInfo(
            string revspec2,
            string symbolicName2,
            string defaultPath2,
            string comparisonMethod, string textEncoding, string fileExt,
            RepositoryInfo currentRepInfo, WorkspaceInfo currentWkInfo);

        DiffInfo GetDeletedDiffInfo(
            string revspec1,
            string symbolicName1,
            string defaultPath1,
            string comparisonMethod, string textEncoding, string fileExt,
            RepositoryInfo currentRepInfo, WorkspaceInfo currentWkInfo);

        void LaunchDifferences(
            DiffInfo info,
            IToolLauncher xDiffLauncher,
            bool bShowDialog);

        /// <summary>
        /// Compares two changesets by numeric id, src then dst, in one repository.
        /// </summary>
        List<ClientDiff> DiffChangeset(RepositoryInfo repInfo, long src, long dst);

        DiffMetricsData ObtainDiffMetrics(
            string filespec1, string filespec2,
            string comparisonMethod, string encoding,
            IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Three data-to-file forms: by RepositorySpec and RevisionInfo, by a revspec string
        /// resolved with an IUnityOrgResolver, and a batch form that takes three separate arrays.
        /// </summary>
        void GetRevisionDataToFile(
            RepositorySpec repSpec, RevisionInfo revInfo,
            string outputfile);

        void GetRevisionDataToFile(
            string revspec, string outputfile, IUnityOrgResolver unityOrgResolver);

        void GetRevisionDatasToFiles(
            RepositorySpec[] repSpecs, RevisionInfo[] revInfos, string[] outputfiles);

        /// <summary>
        /// Unlike the GetRevisionDataToFile forms, this one takes an IItemHandler as its first
        /// argument.
        /// </summary>
        void DownloadRevisionToFile(
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string outputFilePath);

        //Structure
        bool LabelChangeset(
            RepositorySpec repSpec, WorkspaceInfo wkInfo,
            long mkId, long csetId);

        RepositoryInfo MkRepository(string repositoryServer, string repositoryName);

        /// <summary>
        /// Creates a workspace from a path, a name and a repository name string, and returns the
        /// WorkspaceInfo used by the workspace calls.
        /// </summary>
        WorkspaceInfo MkWorkspace(
            string wkPath, string wkName, string repName, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// bKeepMetadata is the only option; the removal is given the full WorkspaceInfo rather
        /// than a path.
        /// </summary>
        void RmWorkspace(WorkspaceInfo wkInfo, bool bKeepMetadata);

        /// <summary>
        /// Each rename method returns an info object of its kind: WorkspaceInfo here, MarkerInfo
        /// for labels, BranchInfo for branches and RepositoryInfo for repositories.
        /// </summary>
        WorkspaceInfo RenameWorkspace(WorkspaceInfo wkInfo, string newName);

        MarkerInfo RenameLabel(RepositoryInfo lbSpecRepInfo, long lbID, string newName);

        void RemoveLabel(RepositoryInfo repInfo, long lbID);

        WorkspaceSelector SetSelector(
            WorkspaceInfo wkInfo, string strSelector, SetSelectorFlags flags);

        /// <summary>
        /// Argument order here is csetId before repInfo, the reverse of GetRevision(repInfo,
        /// revId); GetChangesets takes a list of ids in the same order.
        /// </summary>
        ChangesetInfo GetChangeset(long csetId, RepositoryInfo repInfo);

        List<ChangesetInfo> GetChangesets(List<long> csetIds, RepositoryInfo repInfo);

        /// <summary>
        /// Branches can be fetched by numeric id or by full name string, both within a
        /// RepositoryInfo.
        /// </summary>
        BranchInfo GetBranch(long branchId, RepositoryInfo repInfo);

        BranchInfo GetBranch(string fullBranchName, RepositoryInfo repInfo);

        ChangesetInfo GetBranchParentChangeset(long branchId, RepositoryInfo repInfo);

        MarkerInfo GetLabel(string labelName, RepositoryInfo repInfo);

        /// <summary>
        /// Returns the selector as an object; GetWorkspaceSelectorText below returns it as a
        /// string.
        /// </summary>
        WorkspaceSelector GetWorkspaceSelector(WorkspaceInfo wkInfo);

        string GetWorkspaceSelectorText(WorkspaceInfo wkInfo);

        /// <summary>
        /// Results come back through five ref strings, so each argument must be an assignable
        /// variable that is definitely assigned before the call.
        /// </summary>
        void GetSelectorUserInformation(
            WorkspaceSelector selector, ref string selectedRepository,
            ref string selectedBranch, ref string selectedLabel,
            ref string selectedChangeset, ref string selectedShelve,
            bool bMachineReadable);

        string GetDefaultOrFirstSelector();

        bool IsWorkspaceLocked(WorkspaceInfo wkInfo);

        //Admin

        AttributeInfo MkAttribute(
            RepositoryInfo repInfo, string attributeName, string comment);

        /// <summary>
        /// Takes ids for both the attribute and the target object, plus the value as a string.
        /// </summary>
        void SetAttribute(
            RepositoryInfo repInfo, long attId, long objId, string attributeValue);

        void RenameAttribute(RepositoryInfo repInfo, long attId, string newName);

        void DeleteAttribute(RepositoryInfo repInfo, long attId);

        /// <summary>
        /// changeset is a numeric changeset id. MkLabelInAllXlinkedRepositories below takes no
        /// repository, only the name, the comment and the xlink list.
        /// </summary>
        MarkerInfo MkLabel(RepositoryInfo repInfo, string labelName, long changeset, string comment);

        IList MkLabelInAllXlinkedRepositories(
            string labelName,
            string comment,
            IList<ClientXlink> xlinks);

        /// <summary>
        /// The second overload inserts parentBranch, a long id, before changeset; both overloads
        /// take changeset and comment.
        /// </summary>
        BranchInfo CreateBranch(RepositoryInfo repInfo, string newbranchName,
            long changeset, string comment);

        BranchInfo CreateBranch(RepositoryInfo repinfo, string branchName,
            long parentBranch, long changeset, string comment);

        /// <summary>
        /// Identifies the branch by a branchSpec string rather than an id, and also needs the
        /// WorkspaceInfo.
        /// </summary>
        BranchInfo RenameBranch(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo, string branchSpec,
            string newName);

        void DeleteBranch(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo,
            string branchSpec, DeleteBranchOptions deleteBranchOptions);

        string GetPath(string path);

        /// <summary>
        /// Takes three plain strings, repdbname, repalias and repServer, and returns nothing,
        /// unlike MkRepository, which returns a RepositoryInfo.
        /// </summary>
        void AddRepository(string repdbname, string repalias, string repServer);

        RepositoryInfo RenameRepository(
            RepositoryInfo repInfo, string newName);

        void RemoveRepository(RepositoryInfo repInfo);

        /// <summary>
        /// The target type can be given as an EnumRevisionType or as a string; both overloads
        /// return an EnumRevisionType.
        /// </summary>
        EnumRevisionType ChangeRevisionType(WorkspaceInfo wkInfo, string path, EnumRevisionType targetType);

        EnumRevisionType ChangeRevisionType(WorkspaceInfo wkInfo, string path, string targetType);

        /// <summary>
        /// The single-argument overload below omits doPlatformSymLinkGetPath.
        /// </summary>
        WorkspaceInfo GetWorkspaceFromPath(string path, bool doPlatformSymLinkGetPath);

        WorkspaceInfo GetWorkspaceFromPath(string path);

        void Revert(string path, WorkspaceInfo wkInfo, RevisionInfo wkRevInfo,
            RevisionInfo cmRevInfo, string spec);

        string GetParentPath(string path);

        ////Tasks and Change documents

        void LinkTask(WorkspaceInfo currentWkInfo, RepositoryInfo currentRepInfo, string changesetspec, IList tasks, string attpreffix, bool updateExtension, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Matches LinkTask parameter for parameter; tasks is an untyped IList.
        /// </summary>
        void UnlinkTask(WorkspaceInfo currentWkInfo, RepositoryInfo currentRepInfo, string changesetspec, IList tasks, string attpreffix, bool updateExtension, IUnityOrgResolver unityOrgResolver);

        IList GetTaskList(WorkspaceInfo currentWkInfo, RepositoryInfo currentRepInfo,
            string changesetspec, string attpreffix, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Looks up from a task id to changesets; unlike GetTaskList, it takes no
        /// IUnityOrgResolver.
        /// </summary>
        IList GetChangesetList(WorkspaceInfo currentWkInfo, RepositoryInfo repInfo,
            string taskid, string attpreffix);

        //Triggers
        RepositoryServerInfo GetRepositoryServerInfo(string server);

        /// <summary>
        /// Two forms: by repository name and server, or by a single repository string resolved
        /// through an IUnityOrgResolver.
        /// </summary>
        RepositoryInfo GetRepositoryInfo(string repName, string server);

        RepositoryInfo GetRepositoryInfo(string repository, IUnityOrgResolver unityOrgResolver);

        RepositoryInfo GetRepositoryInfoFromPath(WorkspaceInfo wkInfo, string path);

        long GetObjectIdFromSpec(
            RepositoryInfo defaultRep, ObjectSpec spec);

        /// <summary>
        /// Creation returns a TriggerInfo, while RemoveTrigger and UpdateTrigger take the full
        /// TriggerInfo plus the server name and return nothing.
        /// </summary>
        TriggerInfo MkTrigger(
            TriggerInfo trigger, string server);

        void RemoveTrigger(TriggerInfo trigger, string server);

        void UpdateTrigger(TriggerInfo trigger, string server);

        /// <summary>
        /// Filters by trigger type and event subtype; the two-argument form below filters only by
        /// repository type and server.
        /// </summary>
        TriggerInfo[] QueryTrigger(
            EnumTriggerType type, EnumTriggerEventType subtype,
            RepositoryType repositoryType, string server);

        TriggerInfo[] QueryTrigger(RepositoryType repositoryType, string server);

        /// <summary>
        /// Takes an array of SwitchToSelectorEntry and returns a string.
        /// </summary>
        string SwitchWorkspaceSelector(
            WorkspaceInfo wkInfo,
            SwitchToSelectorEntry[] entries);

        WorkspaceTreeNode GetWorkspaceTree(
            WorkspaceInfo wkInfo,
            string path,
            bool bRecurse);

        /// <summary>
        /// Moving a changeset takes the ChangesetInfo and the destination BranchInfo objects, not
        /// ids.
        /// </summary>
        void MoveChangeset(
            RepositoryInfo repInfo,
            ChangesetInfo cset,
            BranchInfo dstBranch);

        void EditChangesetComment(
            RepositoryInfo repInfo,
            ChangesetInfo cset,
            string newComment);

        //Utils
        bool IsParentOf(string basePath, string childPath);

        bool IsSamePath(string path1, string path2);

        bool IsOnChangedTree(string path, WorkspaceInfo wkInfo);

        /// <summary>
        /// Gives two answers, the bool result and bReplaced through out; an out parameter must be
        /// assigned by the method before it returns.
        /// </summary>
        bool IsCopied(
            WorkspaceInfo wkInfo,
            string path,
            out bool bReplaced);

        RepositoryInfo[] GetRepositoryList(string server);

        /// <summary>
        /// Integrity checks return an untyped IList, either for the whole server or for one RepId.
        /// </summary>
        IList CheckRepositoryServerDBIntegrity(string repServer);

        IList CheckRepositoryDBIntegrity(string repServer, RepId repId);

        /// <summary>
        /// The current user is available both as a name string and as a SEID.
        /// </summary>
        string GetCurrentUserName();

        SEID GetCurrentSeid();

        /// <summary>
        /// GetUsers, GetGroups and GetSecurityMembers share one shape: a server name and a filter
        /// string in, a SecurityMember array out.
        /// </summary>
        SecurityMember[] GetUsers(string servername, string filter);

        SecurityMember[] GetGroups(string servername, string filter);
        SecurityMember[] GetSecurityMembers(string servername, string filter);

        /// <summary>
        /// Takes UncoUnchangedModifiers flags and returns a List&lt;string&gt;.
        /// </summary>
        List<string> UncoUnchanged(WorkspaceInfo wkInfo, List<string> paths,
            UncoUnchangedModifiers flags);

        /// <summary>
        /// The result is keyed by WorkspaceInfo, so looking up a key relies on WorkspaceInfo's
        /// Equals and GetHashCode under the default comparer.
        /// </summary>
        Dictionary<WorkspaceInfo, List<string>> GroupPathsByWorkspace(
            List<string> paths, WorkspaceInfo[] wkInfos);

        /// <summary>
        /// Takes an array of item ids and returns a string array.
        /// </summary>
        string[] GetItemLastPath(
            RepositoryInfo repInfo, WorkspaceInfo wkInfo, long[] itemIds);

        RevisionInfo GetSelectorRevisionInfo(
            WorkspaceInfo wkInfo,
            string path);

        WorkspaceInfo[] GetWorkspaceList();

        IList GetRepositoriesFromWorkspace(WorkspaceInfo wkInfo);

        /// <summary>
        /// bFilterDeleted is the only option and the result is a typed List&lt;RepositoryInfo&gt;,
        /// unlike GetRepositoriesFromWorkspace, which returns an untyped IList.
        /// </summary>
        List<RepositoryInfo> GetAllRepositories(bool bFilterDeleted);

        IPathResolver CreatePathResolver();

        TreeContent GetSelectorContent(
            string selector,
            string cmPath,
            bool bRecurse);

        /// <summary>
        /// Takes the same three arguments as GetWorkspaceChanges; this one returns a bool, the
        /// other an untyped IList.
        /// </summary>
        bool HasChanges(
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            MovedMatchingOptions matchingOptions);

        IList GetWorkspaceChanges(
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            MovedMatchingOptions matchingOptions);

        bool HasControlledChanges(WorkspaceInfo wkInfo);

        /// <summary>
        /// The four Switch methods share the shape wkInfo, repInfo, target, UpdateFlags,
        /// IProgressNotifier, ICmdNotifier, and each returns an IUpdateResult.
        /// </summary>
        IUpdateResult SwitchToBranch(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            UpdateFlags updFlags,
            IProgressNotifier progressNotifier,
            ICmdNotifier updateNotifier);

        IUpdateResult SwitchToLabel(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            MarkerInfo mkInfo,
            UpdateFlags updFlags,
            IProgressNotifier progressNotifier,
            ICmdNotifier updateNotifier);

        /// <summary>
        /// Needs the BranchInfo as well as the ChangesetInfo.
        /// </summary>
        IUpdateResult SwitchToChangeset(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            ChangesetInfo csInfo,
            UpdateFlags updFlags,
            IProgressNotifier progressNotifier,
            ICmdNotifier updateNotifier);

        /// <summary>
        /// The shelve target is passed as a ChangesetInfo named shInfo.
        /// </summary>
        IUpdateResult SwitchToShelve(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            ChangesetInfo shInfo,
            UpdateFlags updFlags,
            IProgressNotifier progressNotifier,
            ICmdNotifier updateNotifier);

        /// <summary>
        /// Takes the selector as plain text instead of a branch, label or changeset object.
        /// </summary>
        IUpdateResult SetSelectorAndUpdate(
            WorkspaceInfo wkInfo,
            string selector,
            UpdateFlags updFlags,
            IProgressNotifier progressNotifier,
            ICmdNotifier updateNotifier);

        /// <summary>
        /// Returns nothing.
        /// </summary>
        void CheckSelector(string selector);

        /// <summary>
        /// This overload works from a workspace and a DiffViewEntry, unlike the revspec-based
        /// GetDiffInfo above.
        /// </summary>
        DiffInfo GetDiffInfo(
            WorkspaceInfo wkInfo,
            DiffViewEntry entry,
            string compMethod,
            string encoding,
            string fileExtension);

        RevisionMerge[] GetRevisionMerges(
            string serverName,
            RepId repId,
            long objId,
            ObjectType type,
            MergeChangeType changeType);

        /// <summary>
        /// status is a plain int and reviewers a List&lt;SEID&gt;. The branch form below mirrors
        /// this form, and CreateCodeReview takes a whole ReviewInfo.
        /// </summary>
        ReviewInfo CreateCodeReviewForChangeset(
            RepositoryInfo repInfo,
            ChangesetInfo csInfo,
            string title,
            int status,
            List<SEID> reviewers);

        ReviewInfo CreateCodeReviewForBranch(
            RepositoryInfo repInfo,
            BranchInfo branchInfo,
            string title,
            int status,
            List<SEID> reviewers);

        ReviewInfo CreateCodeReview(
            RepositoryInfo repInfo,
            ReviewInfo reviewInfo);

        ReviewInfo GetCodeReviewInfo(
            RepositoryInfo repInfo,
            long reviewId);

        void EditCodeReview(
            RepositoryInfo repInfo,
            ReviewInfo editedReview);

        void EditReviewTitle(
            RepositoryInfo repInfo,
            long reviewId,
            string title);

        /// <summary>
        /// Takes a MergeRequestStatus together with a mergeChangesetId.
        /// </summary>
        void EditMergeRequestStatus(RepositoryInfo repInfo,
            long reviewId, MergeRequestStatus newStatus, long mergeChangesetId);

        void EditMergeRequestDestinationBranch(RepositoryInfo repInfo,
            long reviewId, long newMergeDestinationBranchId);

        void DeleteCodeReview(
            RepositoryInfo repInfo,
            long reviewId);

        /// <summary>
        /// Returns an untyped IList; GetReviewComment below returns one typed CodeReviewCommentInfo
        /// by review and comment id.
        /// </summary>
        IList GetReviewComments(
            RepositoryInfo repInfo,
            long reviewId);

        CodeReviewCommentInfo GetReviewComment(
            RepositoryInfo repInfo,
            long reviewId,
            long commentId);

        IList GetReviewCommentsFromReviewIds(
            RepositoryInfo repInfo, List<long> reviewIds);

        /// <summary>
        /// Returns a long. The three long ids, reviewId, revisionId and changesetId, sit among
        /// other positional arguments, so named arguments help keep them apart.
        /// </summary>
        long CreateCodeReviewComment(
            RepositoryInfo repInfo,
            long reviewId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId);

        /// <summary>
        /// A reply is attached by parentCommentId alone, with no reviewId.
        /// </summary>
        long CreateCodeReviewCommentReply(
            RepositoryInfo repInfo,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type);

        /// <summary>
        /// Takes a CodeReviewCommentInfo but returns a ReviewCommentInfo, a different type.
        /// </summary>
        ReviewCommentInfo EditReviewComment(
            RepositoryInfo repInfo,
            long reviewId,
            CodeReviewCommentInfo editedComment);

        void DeleteReviewComment(
            RepositoryInfo repInfo,
            long commentId);

        List<CodeReviewerInfo> GetReviewers(
            RepositoryInfo repInfo,
            long reviewId);

        /// <summary>
        /// AddReviewer returns a CodeReviewerInfo, while RemoveReviewer below returns nothing.
        /// </summary>
        CodeReviewerInfo AddReviewer(
            RepositoryInfo repInfo,
            long reviewId,
            SEID reviewer);

        void RemoveReviewer(
            RepositoryInfo repInfo,
            long reviewId,
            SEID reviewer);

        /// <summary>
        /// Its parameter list is identical to UpdateReviewer below, so the two can only be told
        /// apart by name.
        /// </summary>
        CodeReviewerInfo LegacyUpdateReviewer(
            RepositoryInfo repInfo,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string statusChangeComment);

        CodeReviewerInfo UpdateReviewer(
            RepositoryInfo repInfo,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string statusChangeComment);

        /// <summary>
        /// The same query is available with either a RepositorySpec or a RepositoryInfo.
        /// </summary>
        List<ClientXlink> GetXlinksInChangesetTree(
            RepositorySpec repSpec,
            long changesetId);

        List<ClientXlink> GetXlinksInChangesetTree(
            RepositoryInfo repInfo,
            long changesetId);
    }
}

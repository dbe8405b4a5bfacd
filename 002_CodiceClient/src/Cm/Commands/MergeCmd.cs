/*
 * Runs the merge command. Execute checks the options and reads them into mUserOptions, the one
 * field that nearly every other method and the notification overrides read. It then either handles
 * a conflict-marker or completion subcommand, or resolves the source spec into a MergeSource and
 * mount with GetMergeSource and picks a path. The paths are a server-side merge, a client-side
 * merge-to, a merge into the workspace (compute, print, resolve directory conflicts, apply) or a
 * merge-to driven by file conflict resolutions. ApplyShelve and ResolveConflictsAndProcessMerges
 * reuse the same pipeline for other callers and assign a fresh MergeUserOptions first, because the
 * overrides dereference it.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Merge.MergeTo;
using Codice.Client.BaseCommands.Merge.MergeTo.FileConflictsResolution;
using Codice.Client.BaseCommands.WkStatus.Printers;
using Codice.Client.Cm.Commands.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer.DataStore.Merge;

namespace Codice.Client.Cm.Commands {
  /// <summary>
  /// Console command whose output is filtered by the silent and machine-readable settings through
  /// the Notify overrides at the end of the class.
  /// </summary>
  class MergeCmd: BaseConsoleCmd {

    /// <summary>
    /// Description, usage and help texts all come from localized resources keyed by the command
    /// name.
    /// </summary>
    protected override string DoGetDescription()
    {
      return CmHelpLocalization.GetString("CMD_DESCRIPTION_MERGE");
    }

    protected override string DoGetUsage()
    {
      return CmHelpLocalization.GetString("CMD_USAGE_MERGE");
    }

    protected override string DoGetHelp()
    {
      return CmHelpLocalization.GetString("CMD_HELP_MERGE");
    }
    /// <summary>
    /// Command-line handler.
    /// </summary>
    public override int Execute(CommandLineArguments cla)
    {
      // Rejects any option not in GetMergeOptions; the error and the usage are printed and the
      // exit code is 1.
      string error;
      if (!CheckCommandOptions.Check(cla, GetMergeOptions(), out error))
      {
        NotifyError(error);
        NotifyError(GetUsage(cla));
        return 1;
      }
      // A null result means the options could not be read into a usable set, so only the usage is
      // shown.
      mUserOptions = MergeUserOptionsCla.Read(cla, GetXmlOutputConfig(cla));
      if (mUserOptions == null)
      {
        NotifyError(GetUsage(cla));
        return 1;
      }
      // Plugin conflict resolution cannot be combined with XML output.
      if (mUserOptions.bResolveConflictForPlugin&& mUserOptions.xmlConfig != null)
      {
        NotifyError(GetUsage(cla));
        return 1;
      }
      ReadMachineReadableOptions(cla);
      // With no resolutions file this yields an empty list, so the later Match call on the
      // merge-to path still runs.
      var fileConflictResolutions = ReadFileConflictResolutions(mUserOptions.fileConflictResolutionsFile);
      // The argument is true exactly when no destination was given, that is, when the merge
      // targets the workspace.
      WorkspaceInfo wkInfo = GetCurrentWorkspace(string.IsNullOrEmpty(mUserOptions.destination));
      // These three flags act as subcommands and return before any source spec is read; they are
      // tested in this order, so the first one set wins.
      if (mUserOptions.bSetCurrentMergeAsCompleted)
      {
        StoreMergeProgress.SetMergeInProgressAsCompleted(
          wkInfo, BuildMerge.ProgressForMerge(wkInfo));
        return 0;
      }
      if (mUserOptions.bMarkConflictMarkersAsResolved)
        return MarkConflictMarkersAsResolved(wkInfo, cla);
      if (mUserOptions.bListConflictMarkers)
        return ListConflictMarkers(wkInfo);
      RepositoryInfo repInfo = GetCurrentRepository();
      string userSourceSpec = cla.ReadArgument();
      // ArgumentReadCount below 1 means the source spec argument is missing.
      if (cla.ArgumentReadCount() < 1)
      {
        NotifyError(GetUsage(cla));
        return 1;
      }
      RepObjectSpec sourceSpec = GetMergeSpec(userSourceSpec, repInfo, UnityOrgResolver);
      if (sourceSpec == null)
        return 1;

      // Markers never cherry-pick; a cherry-pick from a branch becomes an interval cherry-pick, so
      // "merge br:/x --cherrypicking" applies the branch's changeset range.
      if (sourceSpec is MarkerSpec)
        mUserOptions.bCherryPicking = false;

      if (sourceSpec is BranchSpec &&
          mUserOptions.bCherryPicking)
        mUserOptions.bInterval = true;

      // A shelve source must pass IsValidShelveSpec and is then always applied as a forced
      // cherry-pick, whatever the user asked.
      if (sourceSpec is ShelveSpec)
      {
        if (!IsValidShelveSpec(mUserOptions))
        {
          NotifyError(GetUsage(cla));
          return 1;
        }

        mUserOptions.bCherryPicking = true;
        mUserOptions.bForced = true;
      }

      // Every remaining argument is a path that limits which items ProcessMerges applies on the
      // workspace path.
      var pathsToApply = new List<string>();
      string path;
      while ((path = cla.ReadArgument()) != null)
        pathsToApply.Add(path);

      // Without a workspace there is no local changes tree, and null is passed on.
      TreeChangedNode changedTree = wkInfo == null ?
        null : CmConnection.Get().GetWorkspaceTreeHandler().GetChangesTree(wkInfo);

      MountPointWithPath mount;
      // Besides the MergeSource, this sets mount: the workspace mount, or a not-loaded root mount
      // when a destination was given.
      MergeSource mergeSource = GetMergeSource(repInfo, wkInfo, userSourceSpec, sourceSpec, mUserOptions, UnityOrgResolver, out mount);

      MergeCmdImpl mergeCmdImpl = new MergeCmdImpl(this);

      // Server-side xlink resolution hands the whole merge to MergeCmdImpl and ends here.
      if (mUserOptions.bServerXlinkResolution)
        return mergeCmdImpl.ExecuteInternalServerSideMergeTo(mergeSource, GetComment(cla));

      StoreMergeProgress storeMergeProgress;
      ApplyMerge applyMerge;

      // A negative source changeset id is treated as a shelve (GetCreatedCsetSpecs likewise takes
      // Math.Abs of shelve ids), so shelve progress storage and shelve apply logic are chosen.
      if (mergeSource.srcCsetId < 0)
      {
        storeMergeProgress = BuildMerge.ProgressForShelve(wkInfo);
        applyMerge = BuildMerge.ApplyMergeForShelveWithMergeProgress(
          wkInfo, this, storeMergeProgress);
      }
      else
      {
        storeMergeProgress = BuildMerge.ProgressForMerge(wkInfo);
        applyMerge = BuildMerge.ApplyMergeForRegularMergeWithMergeProgress(
          wkInfo, this, storeMergeProgress);
      }

      // Client-side merge-to: used only when server-side merge is disabled, a destination was
      // given, the merge is really performed and no resolutions file was supplied; it prints the
      // operations and the new changeset id and exits 0.
      if (!ClientConfig.Get().GetClientConfigData().IsServerSideMergeEnabled() &&
          !string.IsNullOrEmpty(mUserOptions.destination) &&
          mUserOptions.bDoMerge &&
          mUserOptions.fileConflictResolutionsFile == null)
      {
        MergeToResult clientSideMergeToResult = applyMerge.MergeTo(mergeSource, GetComment(cla));

        PrintOperations(mergeSource, clientSideMergeToResult.MergeResult, mount);

        NotifyRawMessage(
          string.Format(
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MERGE_CREATED_CSETS_INFO),
            clientSideMergeToResult.CreatedChangesetId),
          "CHANGESET", clientSideMergeToResult.CreatedChangesetId);

        return 0;
      }

      // Loaded from the solved conflicts file when one was given, so an earlier run's decisions
      // are reused.
      MergeConflictArray solvedConflicts = GetSolvedConflicts();

      // Decides whether this run starts a new merge or continues the progress stored for this
      // mount.
      bool bInitMerge = MergeCmdImpl.IsStartingMerge(
        storeMergeProgress,
        mount.Mount,
        mergeSource,
        solvedConflicts);

      // A new merge into the workspace is refused while it has pending changes, unless the client
      // configuration allows merging with them; the status is printed unless silent and the exit
      // code is 1.
      if (bInitMerge && !ClientConfig.Get().MergeWithPendingChanges() && string.IsNullOrEmpty(mUserOptions.destination))
      {
        WorkspaceStatusResult wkStatus = GetWorkspaceStatus(wkInfo);

        if (wkStatus.Changes.Count > 0)
        {
          NotifyError(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MERGE_NEEDS_CHANGES_LOADED));

          if (!mUserOptions.bSilent)
            PrintWorkspaceStatus(wkInfo, wkStatus, this);

          return 1;
        }
      }

      // Only a starting merge asks for the two-way merge initialization.
      if (bInitMerge)
        mergeSource.mergeOptions |= MergeOptions.InitializeTwoWaysMerge;

      // Computes the merge result; the optional result and solved-conflict files are read and
      // written by MergeCmdImpl.
      MergeResult merges = mergeCmdImpl.GetMergeResult(
          wkInfo, mergeSource, mount.Mount,
          changedTree, storeMergeProgress, null, solvedConflicts,
          mUserOptions.mergeResultFile, mUserOptions.solvedConflictsFile);

      // The status summary is skipped in no-total mode and, inside PrintMergeStatus, in silent
      // mode.
      if (!mUserOptions.bNoTotalMode)
      {
        PrintMergeStatus(merges);
      }

      // When the result fails this check, nothing is applied; contributors may be printed and the
      // exit code is still 0.
      if (!IsValidMergeResultStatus.Check(merges))
      {
        if (mUserOptions.bPrintContributors)
          PrintContributors(mergeSource, merges);

        return 0;
      }

      // Plugin mode resolves the one conflict named in the options and saves it; the method
      // returns below without applying anything.
      if (mUserOptions.bResolveConflictForPlugin)
      {
        merges = ResolveConflictForPlugin(
          wkInfo, mergeCmdImpl, mergeSource, merges,
          mount.Mount, changedTree, storeMergeProgress,
          solvedConflicts, mUserOptions.mergeResultFile, mUserOptions.solvedConflictsFile);
      }

      if (mUserOptions.bPrintContributors)
      {
        PrintContributors(mergeSource, merges);
      }

      if (mUserOptions.bPrintOps)
      {
        PrintOperations(mergeSource, merges, mount);
      }
      // Preview runs and plugin resolution stop here, after printing.
      if (!mUserOptions.bDoMerge || mUserOptions.bResolveConflictForPlugin)
        return 0;

      // Directory conflicts are resolved at the console, or automatically as configured, unless
      // interactive resolution was disabled.
      if (!mUserOptions.bIsInteractiveDirectoryConflictsResolutionDisabled)
      {
        merges = InteractiveDirectoryConflictResolution(
          wkInfo, mergeSource, merges, mount, changedTree, storeMergeProgress,
          solvedConflicts, null, mUserOptions.mergeResultFile, mUserOptions.solvedConflictsFile);
      }

      // Any directory conflict still left must be caught here, before either apply path writes
      // anything.
      AssertNoPendingDirectoryConflicts.Check(merges);

      // Merge into the workspace: apply, then, if conflict markers were written, exit 1 whenever a
      // marker file or unresolved file is listed.
      if (string.IsNullOrEmpty(mUserOptions.destination))
      {
        mergeCmdImpl.ProcessMerges(
          applyMerge,
          mergeSource,
          merges,
          mount,
          solvedConflicts,
          GetMergeResolutionOptions(cla, null),
          MergeFileCheckoutMode.None,
          pathsToApply,
          new List<ItemError>());

        return mUserOptions.bWriteConflictMarkers ?
          PrintConflictMarkersAndUnresolvedFiles(
            wkInfo, merges, mount, storeMergeProgress)
          : 0;
      }

      // Merge-to path: Match pairs entries of the resolutions file with the result's file
      // conflicts, filling mergeToSolvedFileConflicts and returning per-conflict contributor
      // overrides.
      MergeSolvedFileConflicts mergeToSolvedFileConflicts = new MergeSolvedFileConflicts();

      var contributorOverrides = MatchMergeToFileConflictResolutions.Match(
        fileConflictResolutions, mergeSource, merges, mergeToSolvedFileConflicts);

      MergeResolutionOptions resolutionOptions = GetMergeResolutionOptions(cla, contributorOverrides);

      // If any file conflict is still unsolved, the local data kept for the solved ones is deleted
      // before the command fails, so nothing half-resolved is left behind.
      if (!MergeToFileConflictResolver.TrySolveMergeToFileConflicts(
        mergeSource, merges, resolutionOptions, mergeToSolvedFileConflicts,
        null, new MergeToFileTypeChecker(wkInfo, true), null))
      {
        MergeToFileConflictCleaner.DeleteMergeToFileConflictsLocalData(mergeToSolvedFileConflicts);

        throw new CmClientException("MERGE_TO_PENDING_FILE_CONFLICTS");
      }

      // The applier creates the changesets or shelves; those created and any further merges they
      // require are printed afterwards.
      ClientMergeToResult mergeToResult = MergeToApplier.ApplyMergeTo(
        mergeSource, merges, solvedConflicts, GetComment(cla),
        mergeToSolvedFileConflicts,
        CmConnection.Get().GetOperationsHandler());

      PrintCreatedChangesets(mergeToResult.CreatedCsets, mUserOptions.bCreateShelve);

      PrintNeededMerges(mergeToResult.NeededMerges);

      return 0;
    }

    /// <summary>
    /// A shelve source is rejected with an ancestor or when creating a shelve; otherwise it is
    /// accepted with server xlink resolution, or when server-side merge is enabled.
    /// </summary>
    static bool IsValidShelveSpec(MergeUserOptions userOptions)
    {
      if (!string.IsNullOrEmpty(userOptions.ancestor))
        return false;

      if (userOptions.bCreateShelve)
        return false;

      if (userOptions.bServerXlinkResolution)
        return true;

      return ClientConfig.Get().GetClientConfigData().IsServerSideMergeEnabled();
    }

    /// <summary>
    /// One message per merge still needed, with the same values repeated as raw fields tagged
    /// MERGE_NEEDED for machine-readable output.
    /// </summary>
    void PrintNeededMerges(List<ClientMergeToResult.MergeInfo> neededMerges)
    {
      foreach (ClientMergeToResult.MergeInfo mergeNeededInfo in neededMerges)
      {
        NotifyRawMessage(
          string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MERGE_NEEDED_INFO),
            mergeNeededInfo.DestinationBranchInfo.Name,
            mergeNeededInfo.Mount.RepSpec.Name,
            ResolveServer.ToDisplayString(mergeNeededInfo.Mount.RepSpec.Server),
            mergeNeededInfo.Mount.MountPath,
            mergeNeededInfo.SourceChangesetId), 
          "MERGE_NEEDED",
          mergeNeededInfo.SourceChangesetId,
          mergeNeededInfo.DestinationBranchInfo.Name,
          mergeNeededInfo.Mount.RepSpec.Name,
          ResolveServer.ToDisplayString(mergeNeededInfo.Mount.RepSpec.Server));
      }
    }

    /// <summary>
    /// With no created changesets nothing is printed; specs are joined by commas in
    /// machine-readable mode and by newlines otherwise, so two results print as "cs:5@...,cs:6@..."
    /// or on two lines.
    /// </summary>
    void PrintCreatedChangesets(List<ClientMergeToResult.CreatedCsInfo> createdCsets, bool bIsShelveResult)
    {
      if (createdCsets.Count == 0)
        return;

      string[] createdCsetSpecs = GetCreatedCsetSpecs(createdCsets, bIsShelveResult);

      string separator = mbMachineReadable ? "," : Environment.NewLine;
      string createdCsetsSpecs = string.Join(separator, createdCsetSpecs);

      if (bIsShelveResult)
        NotifyRawMessage(
          string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MERGE_CREATED_SHELVES_INFO), createdCsetsSpecs),
          "SHELVE", createdCsetsSpecs);
      else
        NotifyRawMessage(
          string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MERGE_CREATED_CSETS_INFO), createdCsetsSpecs),
          "CHANGESET", createdCsetsSpecs);
    }

    /// <summary>
    /// Shelve ids are printed positive: a ChangesetId of -7 becomes "sh:7@repo@server (mount:'/')";
    /// changesets also carry the destination branch, as in "cs:12@/main@repo@server (mount:'/')".
    /// </summary>
    static string[] GetCreatedCsetSpecs(List<ClientMergeToResult.CreatedCsInfo> createdCsets, bool bIsShelveResult)
    {
      string[] createdCsetSpecs = new string[createdCsets.Count];

      for (int i = 0; i < createdCsets.Count; i++)
      {
        ClientMergeToResult.CreatedCsInfo createdCsInfo = createdCsets[i];

        if (bIsShelveResult)
        {
          createdCsetSpecs[i] =
            string.Format("sh:{0}@{1}@{2} (mount:'{3}')",
              Math.Abs(createdCsInfo.ChangesetId),
              createdCsInfo.Mount.RepSpec.Name,
              ResolveServer.ToDisplayString(createdCsInfo.Mount.RepSpec.Server),
              createdCsInfo.Mount.MountPath);
        }
        else
          createdCsetSpecs[i] =
            string.Format("cs:{0}@{1}@{2}@{3} (mount:'{4}')",
              createdCsInfo.ChangesetId,
              createdCsInfo.DestinationBranchInfo.Name,
              createdCsInfo.Mount.RepSpec.Name,
              ResolveServer.ToDisplayString(createdCsInfo.Mount.RepSpec.Server),
              createdCsInfo.Mount.MountPath);
      }

      return createdCsetSpecs;
    }

    /// <summary>
    /// A missing file means no resolutions rather than an error.
    /// </summary>
    static List<MergeToFileConflictResolution> ReadFileConflictResolutions(string fileConflictResolutionsFile)
    {
      if (fileConflictResolutionsFile == null)
        return new List<MergeToFileConflictResolution>();

      return ParseMergeToFileConflictResolutions.FromFile(fileConflictResolutionsFile);
    }

    /// <summary>
    /// Contributor overrides are null on the workspace path and come from the resolutions file on
    /// the merge-to path; encoding and comparison method are read from the command line on each
    /// call.
    /// </summary>
    MergeResolutionOptions GetMergeResolutionOptions(
      CommandLineArguments cla,
      Dictionary<FileConflict, MergeContributorType> contributorOverrides)
    {
      MergeResolutionOptions resolutionOptions = new MergeResolutionOptions(
        mUserOptions.mergeResolutionType,
        null,
        mUserOptions.contributor,
        contributorOverrides,
        string.Empty,
        string.Empty,
        string.Empty,
        mUserOptions.bSkipPromotedCheck,
        mUserOptions.bInteractiveFileConflictsResolutionDisabled);

      KnownCommandOptions.MergeEncoding.Read(resolutionOptions, cla);
      resolutionOptions.ComparisonMethod = KnownCommandOptions.MergeComparison.Read(cla);
      resolutionOptions.WriteConflictMarkers = mUserOptions.bWriteConflictMarkers;
      return resolutionOptions;
    }

    /// <summary>
    /// The exit code signals presence: 1 when any file in any mount still has pending conflict
    /// markers, 0 when none do.
    /// </summary>
    int ListConflictMarkers(WorkspaceInfo wkInfo)
    {
      var conflictMarkersFiles = GetPendingConflictMarkersFiles.ForAllMounts(wkInfo);

      MergePrinter printer = new MergePrinter(this);
      foreach (string conflictMarkersFile in conflictMarkersFiles)
        printer.PrintConflictMarkersFile(conflictMarkersFile);

      return conflictMarkersFiles.Count > 0 ? 1 : 0;
    }

    /// <summary>
    /// Every path is validated before anything is removed, so one path that is not pending throws
    /// and leaves all markers in place; duplicates collapse in the per-mount sets.
    /// </summary>
    int MarkConflictMarkersAsResolved(WorkspaceInfo wkInfo, CommandLineArguments cla)
    {
      List<string> fileToResolveList = new List<string>();

      string file;
      while ((file = cla.ReadArgument()) != null)
        fileToResolveList.Add(file);

      if (fileToResolveList.Count == 0)
      {
        NotifyError(GetUsage(cla));
        return 1;
      }

      // Pending markers are stored per mount as sets of item ids, which is why each path is turned
      // into a mount id and item id.
      IDictionary<MountPointId, System.Collections.Generic.HashSet<long>> itemsWithConflictMarkers =
        ConflictMarkersDataStore.GetAll(wkInfo);

      IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

      Dictionary<MountPointId, System.Collections.Generic.HashSet<long>> itemIdsToRemove =
        new Dictionary<MountPointId, System.Collections.Generic.HashSet<long>>();

      foreach (string fileToResolve in fileToResolveList)
      {
        MountPointId mountId;
        long itemId;
        if (!TryGetWorkspaceItem(wkTreeHandler, wkInfo, fileToResolve, out mountId, out itemId))
        {
          throw new CmClientException("CONFLICT_MARKERS_FILE_NOT_PENDING", fileToResolve);
        }

        System.Collections.Generic.HashSet<long> itemIds;
        if (!itemsWithConflictMarkers.TryGetValue(mountId, out itemIds) ||
          !itemIds.Contains(itemId))
        {
          throw new CmClientException("CONFLICT_MARKERS_FILE_NOT_PENDING", fileToResolve);
        }

        AddItemIdToRemove(itemIdsToRemove, mountId, itemId);
      }

      // One Remove call per mount with all of that mount's item ids.
      foreach (var itemIdsPerMount in itemIdsToRemove)
        ConflictMarkersDataStore.Remove(wkInfo, itemIdsPerMount.Key, itemIdsPerMount.Value);

      return 0;
    }

    /// <summary>
    /// Relative paths resolve against the current directory; any exception, an unknown node, a node
    /// without revision info or a path outside a mount gives false with mountId null and itemId -1.
    /// </summary>
    static bool TryGetWorkspaceItem(
      IWorkspaceTreeHandler wkTreeHandler,
      WorkspaceInfo wkInfo,
      string path,
      out MountPointId mountId,
      out long itemId)
    {
      mountId = null;
      itemId = -1;

      try
      {
        string fullPath = Path.GetFullPath(path);

        WorkspaceTreeNode node = wkTreeHandler.WkGetWorkspaceTreeNode(wkInfo, fullPath);
        if (node == null || node.RevInfo == null)
          return false;

        MountPointWithPath mount = wkTreeHandler
          .GetMountPointFromPath(wkInfo, fullPath);

        if (mount == null)
          return false;

        mountId = mount.Mount.Id;
        itemId = node.RevInfo.ItemId;
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Creates the mount's set on first use, then adds the item id.
    /// </summary>
    static void AddItemIdToRemove(
      Dictionary<MountPointId, System.Collections.Generic.HashSet<long>> itemIdsToRemove,
      MountPointId mountId,
      long itemId)
    {
      System.Collections.Generic.HashSet<long> itemIds;
      if (!itemIdsToRemove.TryGetValue(mountId, out itemIds))
      {
        itemIds = new System.Collections.Generic.HashSet<long>();
        itemIdsToRemove.Add(mountId, itemIds);
      }

      itemIds.Add(itemId);
    }

    /// <summary>
    /// Lists marker files pending in any mount, then this mount's file conflicts that have no
    /// markers, only while a merge is in progress and not yet recorded as resolved; returns 1 if
    /// anything was printed, else 0.
    /// </summary>
    int PrintConflictMarkersAndUnresolvedFiles(
      WorkspaceInfo wkInfo,
      MergeResult mergeResult,
      MountPointWithPath mount,
      StoreMergeProgress storeMergeProgress)
    {
      // Only this mount's marked items are loaded, and they are compared with the destination item
      // id of each conflict.
      System.Collections.Generic.HashSet<long> itemsWithConflictMarkers = ConflictMarkersDataStore
        .GetItemIds(wkInfo, mount.Mount.Id);

      bool bIsInProgressMerge = CmConnection.Get().GetOperationsHandler().GetInProgressMergeLink(wkInfo, mount.Mount) != null;

      MergeProgressChecker mergeProgressChecker = storeMergeProgress.GetMergeProgressChecker();

      MergePrinter printer = new MergePrinter(this);

      int numOutputLines = 0;

      foreach (string conflictMarkersFile in GetPendingConflictMarkersFiles.ForAllMounts(wkInfo))
      {
        printer.PrintConflictMarkersFile(conflictMarkersFile);

        numOutputLines++;
      }

      foreach (FileConflict fileConflict in mergeResult.ResultConflicts.FileConflicts)
      {
        if (itemsWithConflictMarkers.Contains((long)fileConflict.GetDstItemId()))
          continue;

        if (!bIsInProgressMerge)
          continue;

        if (mergeProgressChecker.Contains(mount.Mount, fileConflict))
          continue;

        printer.PrintUnresolvedFile(
          mount.GetFullCmPath(fileConflict.Dst.Path),
          fileConflict.Dst.RevInfo.Type);

        numOutputLines++;
      }

      return numOutputLines > 0 ? 1 : 0;
    }

    /// <summary>
    /// Applies a shelve for another caller: computes the merge against the workspace's loaded
    /// changeset, filters it to pathsToApply, prints it, resolves directory conflicts and, unless
    /// previewing, applies it; returns true only when no item errors were reported.
    /// </summary>
    internal bool ApplyShelve(
      WorkspaceInfo wkInfo,
      MergeSource mergeSource,
      MountPointWithPath mount,
      TreeChangedNode changedTree,
      StoreMergeProgress storeMergeProgress,
      MergeResolutionOptions resolutionOptions,
      bool bPreviewOnly,
      bool bDontCheckout,
      List<string> pathsToApply)
    {
      // Resets options to defaults so the notification overrides and GetSolvedConflicts have an
      // object to read.
      mUserOptions = new MergeUserOptions();

      MergeConflictArray solvedConflicts = GetSolvedConflicts();

      FillMergeSourceWithWorkspaceInfo(wkInfo, mergeSource, mount);

      // Shelve apply logic without merge progress storage.
      ApplyMerge applyMerge = BuildMerge.ApplyMergeImplForShelve(wkInfo, this, null);

      MergeCmdImpl mergeCmdImpl = new MergeCmdImpl(this);

      MergeResult merges = mergeCmdImpl.GetMergeResult(
          wkInfo, mergeSource, mount.Mount,
          changedTree, storeMergeProgress, null, solvedConflicts,
          null, null);

      // Filtering happens before printing, so only the selected paths are shown.
      FilterShelveToApply.Filter(mount, merges.ResultConflicts, pathsToApply);

      PrintOperations(mergeSource, merges, mount);

      // Counted before resolution so the operations are reprinted only if resolving changed the
      // solved conflicts.
      int numInitialSolvedConflicts = solvedConflicts.Count;

      // The resolver gets the same path filter so results it recomputes stay restricted to
      // pathsToApply.
      InteractiveDirConflictsResolver.IFilterMergeResult filter =
        new FilterShelveToApplyByPath(pathsToApply);

      merges = InteractiveDirectoryConflictResolution(
        wkInfo, mergeSource, merges, mount, changedTree,
        storeMergeProgress, solvedConflicts, filter, null, null);

      if (numInitialSolvedConflicts != solvedConflicts.Count)
        PrintOperations(mergeSource, merges, mount);

      if (bPreviewOnly)
        return true;

      AssertNoPendingDirectoryConflicts.Check(merges);

      List<ItemError> errors = new List<ItemError>();
      // The path list is empty here because the result was already filtered above.
      mergeCmdImpl.ProcessMerges(
        applyMerge,
        mergeSource,
        merges,
        mount,
        solvedConflicts,
        resolutionOptions,
        bDontCheckout ?
          MergeFileCheckoutMode.DontCheckout :
          MergeFileCheckoutMode.None,
        new List<string>(),
        errors);

      // Each item error is reported on its own before the result is returned.
      foreach (ItemError error in errors)
        NotifyRawError(error.Error.Message, "ERROR", error.Error.Message);

      return errors.Count == 0;
    }

    /// <summary>
    /// Resolves directory conflicts and applies an already computed result for another caller,
    /// starting from an empty solved-conflict set instead of one read from a file.
    /// </summary>
    internal void ResolveConflictsAndProcessMerges(
      WorkspaceInfo wkInfo,
      MergeCmdImpl mergeCmdImpl,
      ApplyMerge applyMerge,
      MergeSource mergeSource,
      MergeResult mergeResult,
      MountPointWithPath mount,
      TreeChangedNode changedTree,
      StoreMergeProgress storeMergeProgress,
      MergeResolutionOptions resolutionOptions,
      string mergeResultFile,
      string solvedConflictsFile)
    {
      mUserOptions = new MergeUserOptions();

      MergeConflictArray solvedConflicts = new MergeConflictArray();

      mergeResult = InteractiveDirectoryConflictResolution(
        wkInfo, mergeSource, mergeResult, mount, changedTree, storeMergeProgress,
        solvedConflicts, null, mergeResultFile, solvedConflictsFile);

      mergeCmdImpl.ProcessMerges(
        applyMerge,
        mergeSource,
        mergeResult,
        mount,
        solvedConflicts,
        resolutionOptions,
        MergeFileCheckoutMode.None,
        null,
        new List<ItemError>());
    }

    /// <summary>
    /// Resolves the single conflict given in the options with the chosen resolution and stores it
    /// through the result and solved-conflict files, so a later call sees it as solved.
    /// </summary>
    MergeResult ResolveConflictForPlugin(
      WorkspaceInfo wkInfo,
      MergeCmdImpl mergeCmdImpl,
      MergeSource mergeSource,
      MergeResult mergeResult,
      MountPoint mount,
      TreeChangedNode changedTree,
      StoreMergeProgress storeMergeProgress,
      MergeConflictArray solvedConflicts,
      string mergeResultFile,
      string solvedConflictsFile)
    {
      MergeResult resolvedMerges = DirConflictResolver.ResolveConflict(
        wkInfo, mergeCmdImpl, mergeSource, mergeResult, mount, changedTree, storeMergeProgress,
        null, solvedConflicts, mUserOptions.ConflictToResolve,
        mUserOptions.ResolutionOption, mUserOptions.ResolutionInfo);

      MergeCmdImpl.SaveSolvedConflict(
        resolvedMerges, solvedConflicts, mergeResultFile, solvedConflictsFile);

      return resolvedMerges;
    }

    /// <summary>
    /// When options were never read, null is passed as the file name.
    /// </summary>
    public MergeConflictArray GetSolvedConflicts()
    {
      return MergeCmdImpl.GetSolvedConflicts(mUserOptions == null ? null : mUserOptions.solvedConflictsFile);
    }

    /// <summary>
    /// Builds the automatic resolution settings from the options, resolves with the console reader
    /// and saves the solved conflicts to the given files.
    /// </summary>
    MergeResult InteractiveDirectoryConflictResolution(
      WorkspaceInfo wkInfo,
      MergeSource mergeSource,
      MergeResult mergeResult,
      MountPointWithPath mount,
      TreeChangedNode changedTree,
      StoreMergeProgress storeMergeProgress,
      MergeConflictArray solvedConflicts,
      InteractiveDirConflictsResolver.IFilterMergeResult filter,
      string mergeResultFile,
      string solvedConflictsFile)
    {
      AutomaticConflictConfigurator automaticConflictConfigurator =
        new AutomaticConflictConfigurator(mUserOptions.AutomaticConflictResolution);

      InteractiveDirConflictsResolver resolver =
        new InteractiveDirConflictsResolver(
          wkInfo, this, GetConsoleReader(), storeMergeProgress,
          automaticConflictConfigurator, filter);

      MergeResult solvedResult = resolver.ResolveConflicts(
        mergeSource, mergeResult, mount, solvedConflicts, changedTree, null);

      MergeCmdImpl.SaveSolvedConflict(
        solvedResult, solvedConflicts, mergeResultFile, solvedConflictsFile);

      return solvedResult;
    }

    /// <summary>
    /// Resolves ancestor and destination specs, requires both to be in the source's repository when
    /// they name one, and builds the MergeSource.
    /// </summary>
    public static MergeSource GetMergeSource(
      RepositoryInfo repInfo, WorkspaceInfo wkInfo,
      string userSourceSpec, RepObjectSpec sourceSpec,
      MergeUserOptions userOptions, IUnityOrgResolver unityOrgResolver,
      out MountPointWithPath mount)
    {
      ChangesetSpec ancestorSpec = MergeSpecResolver.GetAncestorSpec(
        userOptions.ancestor, repInfo, unityOrgResolver);

      if (ancestorSpec != null && ancestorSpec.repSpec != null &&
          !ancestorSpec.repSpec.Equals(sourceSpec.repSpec))
      {
        throw new CmClientException("MUST_BE_ON_SAME_REP", userSourceSpec, userOptions.ancestor);
      }

      // A real merge resolves the destination as a merge target; a preview resolves it like a
      // source spec against the current repository, if any.
      RepObjectSpec destinationSpec = userOptions.bDoMerge ?
        MergeSpecResolver.GetDestinationSpec(userOptions.destination, repInfo, unityOrgResolver) :
        MergeSpecResolver.ResolveMergeSourceSpec(userOptions.destination,
          repInfo == null ? null : repInfo.GetRepSpec(), unityOrgResolver);

      if (destinationSpec != null && destinationSpec.repSpec != null &&
          !destinationSpec.repSpec.Equals(sourceSpec.repSpec))
      {
        throw new CmClientException("MUST_BE_ON_SAME_REP", userSourceSpec, userOptions.destination);
      }

      MergeSource mergeSource = MergeSourceBuilder.BuildMergeSource(
        repInfo, ancestorSpec, sourceSpec, destinationSpec, BuildMergeParameters(userOptions));

      if (userOptions.bServerXlinkResolution)
        mergeSource.mergeOptions |= MergeOptions.ServerXlinkResolution;

      // With a destination no workspace is involved: the mount is the not-loaded root of the
      // source repository and dstCsetId is not set here.
      if (destinationSpec != null)
      {
        mount = MountPointWithPath.BuildNotLoadedRootMountPoint(mergeSource.repInfo);
        return mergeSource;
      }

      // Otherwise the mount comes from the workspace, possibly chosen by the mount path option,
      // and the destination is the changeset loaded in it.
      mount = GetMountPointForRep.Get(
        wkInfo, mergeSource.repInfo, userOptions.MountCmPath,
        CmConnection.Get().GetWorkspaceTreeHandler());

      FillMergeSourceWithWorkspaceInfo(wkInfo, mergeSource, mount);

      return mergeSource;
    }

    /// <summary>
    /// Sets the destination changeset to the one loaded in the workspace for that mount.
    /// </summary>
    public static void FillMergeSourceWithWorkspaceInfo(
      WorkspaceInfo wkInfo, MergeSource mergeSource, MountPointWithPath mount)
    {
      IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

      mergeSource.dstCsetId = wkTreeHandler
        .GetLoadedChangeset(wkInfo, mount);
    }

    /// <summary>
    /// Copied after Execute has adjusted the cherry-pick, interval and forced flags for the spec
    /// type.
    /// </summary>
    private static MergeParameters BuildMergeParameters(MergeUserOptions userOptions)
    {
      MergeParameters mergeParameters = new MergeParameters();
      mergeParameters.CherryPicking = userOptions.bCherryPicking;
      mergeParameters.Subtractive = userOptions.bSubtractive;
      mergeParameters.Forced = userOptions.bForced;
      mergeParameters.Strategy = userOptions.strategy;
      mergeParameters.Interval = userOptions.bInterval;
      mergeParameters.CreateShelve = userOptions.bCreateShelve;
      mergeParameters.EnsureNoDstChanges = userOptions.bEnsureNoDstChanges;

      return mergeParameters;
    }

    /// <summary>
    /// Silent mode suppresses contributors.
    /// </summary>
    void PrintContributors(MergeSource source, MergeResult merges)
    {
      if (mUserOptions.bSilent)
        return;

      MergePrinter printer = new MergePrinter(this);
      printer.PrintContributors(source, merges);
    }

    /// <summary>
    /// Not checked against silent mode here; when an XML config is set, output is formatted with
    /// it.
    /// </summary>
    internal void PrintOperations(MergeSource source, MergeResult merges, MountPointWithPath mount)
    {
      MergePrinter printer = new MergePrinter(this);
      printer.PrintOperations(source, merges, mount, mUserOptions.xmlConfig);
    }

    void PrintMergeStatus(MergeResult merges)
    {
      if (mUserOptions.bSilent)
        return;

      MergePrinter printer = new MergePrinter(this);
      printer.PrintStatus(merges);
    }

    /// <summary>
    /// Silent mode drops every message; machine-readable mode drops messages not marked
    /// machine-readable.
    /// </summary>
    public override void NotifyMessage(string msg, bool isMachineReadable)
    {
      if (mUserOptions.bSilent)
        return;

      if (mbMachineReadable && !isMachineReadable)
        return;

      base.NotifyMessage(msg, isMachineReadable);
    }

    /// <summary>
    /// Raw messages are dropped only in silent mode.
    /// </summary>
    public override void NotifyRawMessage(string msg, params object[] rawFields)
    {
      if (mUserOptions.bSilent)
        return;

      base.NotifyRawMessage(msg, rawFields);
    }

    /// <summary>
    /// Errors ignore silent mode and are dropped only when machine-readable output is on and the
    /// error is not machine-readable.
    /// </summary>
    public override void NotifyError(string msg, bool isMachineReadable)
    {
      if (mbMachineReadable && !isMachineReadable)
        return;

      base.NotifyError(msg, isMachineReadable);
    }

    /// <summary>
    /// The accepted options are the merge user options plus encoding, comparison and
    /// machine-readable options.
    /// </summary>
    private static IList<string> GetMergeOptions()
    {
      List<string> options = MergeUserOptionsCla.GetOptions();
      KnownCommandOptions.MergeEncoding.Add(options);
      KnownCommandOptions.MergeComparison.Add(options);
      KnownCommandOptions.MachineReadable.Add(options);

      return options;
    }

    /// <summary>
    /// Throws when the spec cannot be resolved, or when there is no current repository and the spec
    /// names none.
    /// </summary>
    RepObjectSpec GetMergeSpec(string userSourceSpec, RepositoryInfo repInfo, IUnityOrgResolver unityOrgResolver)
    {
      RepObjectSpec sourceSpec = MergeSpecResolver.ResolveMergeSourceSpec(
        userSourceSpec, (repInfo == null) ? null : repInfo.GetRepSpec(), unityOrgResolver);

      if (sourceSpec == null)
        throw new CmClientException("INVALID_MERGESPEC", userSourceSpec);

      if (repInfo == null && sourceSpec.repSpec == null)
        throw new CmClientException("INVALID_MERGESPEC", userSourceSpec);


      return sourceSpec;
    }

    /// <summary>
    /// Status used to detect pending changes before a new merge; the workspace status helper is
    /// created with a null notifier.
    /// </summary>
    public static WorkspaceStatusResult GetWorkspaceStatus(WorkspaceInfo wkInfo)
    {
      WorkspaceStatusOptions options =
        WorkspaceStatusOptions.CheckRealModifications |
        WorkspaceStatusOptions.ShowPrivatesIfDir |
        WorkspaceStatusOptions.ShowSelectedChangedOnly |
        WorkspaceStatusOptions.ShowPrivatesDirsAsPrivateContents;

      WorkspaceStatusCmdImpl cmdImpl = new WorkspaceStatusCmdImpl(null);

      WorkspaceStatusResult status = cmdImpl.GetChanges(
          wkInfo, options, GetDefaultMovedMatchingOptions());

      return status;
    }

    /// <summary>
    /// Binary files match moved items only with the same extension, text files with any extension.
    /// </summary>
    private static MovedMatchingOptions GetDefaultMovedMatchingOptions()
    {
      return new MovedMatchingOptions
      {
        AllowedChangesPerUnit = 0.2,
        bBinMatchingOnlySameExtension = true,
        bTxtMatchingOnlySameExtension = false,
      };
    }

    /// <summary>
    /// Shows the pending changes that blocked the merge.
    /// </summary>
    private static void PrintWorkspaceStatus(
        WorkspaceInfo wkInfo,
        WorkspaceStatusResult status,
        ICmdNotifier cmdNotifier)
    {
      WorkspaceStatusOutput output = new WorkspaceStatusOutput();
      output.SetStatusResult(status);

      IWorkspaceStatusPrinter printer = GetDefaultStatusPrinter(wkInfo.ClientPath, cmdNotifier);

      printer.PrintOutput(output);
    }

    /// <summary>
    /// Human-readable status with legacy headers and paths relative to the workspace root.
    /// </summary>
    private static IWorkspaceStatusPrinter GetDefaultStatusPrinter(string clientPath, ICmdNotifier cmdNotifier)
    {
      WorkspaceStatusPrinterParams workspaceStatusPrinterParams = new WorkspaceStatusPrinterParams();

      workspaceStatusPrinterParams.IsMachineReadable = false;
      workspaceStatusPrinterParams.HasToPrintHeadersInLegacyFormat = true;
      workspaceStatusPrinterParams.IsShortOutputFormat = false;
      workspaceStatusPrinterParams.HasToForcePrintWkRootRelativePaths = true;
      workspaceStatusPrinterParams.CheckedForChanged = true;

      return new WorkspaceStatusPrinter(
        clientPath, workspaceStatusPrinterParams, cmdNotifier);
    }

    /// <summary>
    /// Adapter that lets the directory conflict resolver apply the same shelve path filter to the
    /// results it recomputes.
    /// </summary>
    class FilterShelveToApplyByPath : InteractiveDirConflictsResolver.IFilterMergeResult
    {
      internal FilterShelveToApplyByPath(List<string> paths)
      {
        mPaths = paths;
      }

      void InteractiveDirConflictsResolver.IFilterMergeResult.Filter(
        Codice.CM.Common.Mount.MountPointWithPath mount,
        Codice.CM.Common.MergeResult mergeResult)
      {
        FilterShelveToApply.Filter(
          mount,
          mergeResult.ResultConflicts,
          mPaths);
      }

      readonly List<string> mPaths;
    }

    /// <summary>
    /// Read by almost every method and the Notify overrides; assigned in Execute, ApplyShelve and
    /// ResolveConflictsAndProcessMerges.
    /// </summary>
    private MergeUserOptions mUserOptions;
  }
}

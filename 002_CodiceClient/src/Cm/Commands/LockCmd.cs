/*
 * Implements the lock command and its create, list and unlock subcommands for smart locks. LockCmd
 * dispatches on the first argument, and an empty argument falls back to listing. LockCreateCmd
 * resolves a branch and one or more items to ids in the same repository before creating locks.
 * LockListCmd fetches locks for a repository or a whole server, resolves extra arguments to item
 * GUIDs, and filters the list in place. It then prints through LockPrinter, which batch-resolves
 * repository and branch names once per run and formats rows for humans or machines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Common.Locks;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

using SpecGenerator = Codice.Client.Common.SpecGenerator;

namespace Codice.Client.Cm.Commands
{
    internal class LockCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LOCK");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LOCK");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LOCK");
        }

        /// <summary>
        /// The description always goes through subcommand resolution, while usage and help below
        /// only resolve a subcommand when an argument is waiting, so a bare command shows the
        /// top-level text.
        /// </summary>
        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand), cla,
                DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetUsage(!string.IsNullOrEmpty(cla.PeekArgument()) ? SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand) : null, cla,
                DoGetDescription(), DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetHelp(!string.IsNullOrEmpty(cla.PeekArgument()) ? SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand) : null, cla,
                DoGetDescription(), DoGetUsage(), DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            // An unknown subcommand name resolves to null and is answered with the usage text and
            // exit code 1.
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);

            if (subCommand == null)
            {
                NotifyMessage(GetUsage(cla));
                return 1;
            }

            return subCommand.Execute(cla);
        }

        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            string command = cla.ReadArgument();

            // With no subcommand word, the command behaves as "list"; "mk" and "ls" are aliases
            // for "create" and "list".
            if (string.IsNullOrEmpty(command))
                return new LockListCmd();

            switch (command)
            {
                case "create":
                case "mk":
                    return new LockCreateCmd();
                case "list":
                case "ls":
                    return new LockListCmd();
                case "unlock":
                    return new LockUnlockCmd();
            }

            return null;
        }
    }

    internal class LockCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LOCK_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LOCK_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LOCK_CREATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            var notifier = (ICmdNotifier)this;

            var knownOptions = new List<string>();
            // Only the machine-readable options are accepted here; anything else fails the option
            // check with exit code 1.
            KnownCommandOptions.MachineReadable.Add(knownOptions);

            if (!CheckCommandOptions.Check(cla, knownOptions, out string error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            // The first positional argument is the branch, and every remaining argument is an
            // item; at least one item is required.
            string branch = cla.ReadArgument();

            List<string> items = new List<string>();
            string item;
            while ((item = cla.ReadArgument()) != null)
                items.Add(item);

            if (string.IsNullOrEmpty(branch) || items.Count == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            var generator = new SpecGenerator(GetCurrentRepository());
            var branchSpec = GetBranchSpec(branch, generator, UnityOrgResolver);

            var itemIds = new List<long>();
            foreach (string it in items)
            {
                // Every item must live in the same repository spec as the branch, otherwise the
                // whole command throws before any lock is created.
                var itemSpec = GetItemSpec(it, generator, UnityOrgResolver);
                if (!itemSpec.repSpec.Equals(branchSpec.repSpec))
                {
                    throw new Exception(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ERROR_REP_SPEC_MISSMATCH));
                }

                itemIds.Add(itemSpec.itemId);
            }

            var resolver = new SpecResolver();
            long idBranch = resolver.GetObjectIdFromSpec(branchSpec);
            // An id of -1 means the branch spec did not resolve to an existing branch.
            if (idBranch == -1)
                throw new CmException("BR_NOT_FOUND", branch);

            RepositoryInfo repInfo = resolver.GetRepInfo(branchSpec.repSpec);
            // All item ids are locked together against the single branch id in the branch's
            // repository.
            CreateSmartLock.Create(repInfo, itemIds, idBranch);

            return 0;
        }

        ItemSpec GetItemSpec(
            string item,
            SpecGenerator specGenerator,
            IUnityOrgResolver unityOrgResolver)
        {
            ItemSpec itemSpec = specGenerator.GenItemSpec(
                false, item, unityOrgResolver);

            // A spec carrying an item id but no repository spec is treated as incorrect, the same
            // as an unparsable one.
            if (itemSpec == null || (itemSpec.itemId != -1 && itemSpec.repSpec == null))
                specGenerator.ExceptIncorrectSpec(item);

            // An id of -1 means the argument was a path rather than an item spec. It is resolved
            // through the workspace tree below, and the node's repository spec and item id are
            // filled into the same ItemSpec.
            if (itemSpec.itemId != -1)
                return itemSpec;

            string path = Path.GetFullPath(itemSpec.path);

            IWorkspaceTreeHandler handler = CmConnection.Get().
                 GetWorkspaceTreeHandler();
            WorkspaceTreeNode workspaceTreeNode = handler.WkGetWorkspaceTreeNode(
                GetWorkspaceFromPath(path), path);
            // A path outside a known workspace, or one with no revision loaded, cannot name an
            // item to lock.
            if (workspaceTreeNode == null || workspaceTreeNode.RevInfo == null)
                throw new CmException("ITEM_NOT_FOUND", itemSpec.path);

            itemSpec.repSpec = workspaceTreeNode.RepSpec;
            itemSpec.itemId = workspaceTreeNode.RevInfo.ItemId;

            return itemSpec;
        }

        private static BranchSpec GetBranchSpec(
            string branch,
            SpecGenerator specGenerator,
            IUnityOrgResolver unityOrgResolver)
        {
            BranchSpec branchSpec = specGenerator.GenBranchSpec(
                false,
                branch,
                unityOrgResolver);

            if (branchSpec == null)
                specGenerator.ExceptIncorrectSpec(branch);

            return branchSpec;
        }
    }

    internal class LockListCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LOCK_LIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LOCK_LIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LOCK_LIST");
        }

        public override int Execute(CommandLineArguments cla)
        {
            var notifier = (ICmdNotifier)this;

            var knownOptions = new List<string>
            {
                "--onlycurrentuser",
                "--onlycurrentworkspace",
                "--server",
                "--ignorecase",
                "--smartlocks",
                "--repository",
                "--workingbranch",
                "--anystatus",
                "--dateformat"
            };

            KnownCommandOptions.MachineReadable.Add(knownOptions);

            if (!CheckCommandOptions.Check(cla, knownOptions, out string error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string dateFormat = cla["--dateformat"];
            // An empty --dateformat falls back to the output date format from the client
            // configuration.
            if (string.IsNullOrEmpty(dateFormat))
                dateFormat = ClientConfig.Get().GetClientConfigData().OutputDateFormat;

            // This sets the machine-readable flag that picks the printer at the end of Execute.
            ReadMachineReadableOptions(cla);

            string serverName;
            List<LockInfo> currentLocks;
            // Without --anystatus only locks in the locked state are listed; with it, released
            // ones are included too.
            ListLockOptions showOptions = cla["--anystatus"] != null
                ? ListLockOptions.All
                : ListLockOptions.OnlyLocked;

            string repository = cla["--repository"];

            if (!string.IsNullOrEmpty(repository))
            {
                RepositoryInfo repInfo = ResolveRepositoryInfo(repository, UnityOrgResolver);

                serverName = repInfo.Server;

                string workingBranch = cla["--workingbranch"];
                // --workingbranch only takes effect together with --repository; -1 asks for locks
                // on any branch.
                long branchId = !string.IsNullOrEmpty(workingBranch)
                    ? ResolveBranchId(repInfo, workingBranch)
                    : -1;
                currentLocks = ListLocks.List(repInfo, branchId, showOptions);
            }
            else
            {
                // Without --repository every lock on the chosen or default server is listed, and
                // --workingbranch is ignored.
                serverName = GetServerNameOrDefault(cla["--server"], UnityOrgResolver);
                currentLocks = ListLocks.ListAllLocks(serverName, showOptions);
            }

            // Any remaining positional arguments are revision specs whose item GUIDs restrict the
            // listing.
            System.Collections.Generic.List<Guid> itemsToCheck = ExtractItemGuidsFromCommandLine(
                cla,
                UnityOrgResolver);

            FilterLocks(cla, currentLocks, itemsToCheck);

            // Human-readable output always uses the smart-lock table; --smartlocks only switches
            // the machine-readable output from the four legacy fields to the full smart-lock row.
            if (!mbMachineReadable)
            {
                LockPrinter.PrintHumanReadableSmartLocks(
                    currentLocks,
                    dateFormat,
                    notifier,
                    CmConnection.Get().GetRepositoryHandler(serverName),
                    CmConnection.Get().GetBranchHandler(serverName));
                return 0;
            }

            if (cla["--smartlocks"] == null)
            {
                LockPrinter.PrintMachineReadableLegacyLocks(currentLocks, notifier);
                return 0;
            }

            LockPrinter.PrintMachineReadableSmartLocks(
                    currentLocks,
                    dateFormat,
                    notifier,
                    CmConnection.Get().GetRepositoryHandler(serverName),
                    CmConnection.Get().GetBranchHandler(serverName));
            return 0;
        }

        private RepositoryInfo ResolveRepositoryInfo(string repo, IUnityOrgResolver unityOrgResolver)
        {
            var specGenerator = new SpecGenerator();
            var repSpec = specGenerator.GenRepositorySpec(
                false, repo, unityOrgResolver);
            if (repSpec == null)
                throw new CmException("REP_NOT_FOUND", repo);

            var info = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            if (info == null)
                throw new CmException("REP_NOT_FOUND", repo);
            return info;
        }

        private long ResolveBranchId(RepositoryInfo repInfo, string branchName)
        {
            BranchInfo branchInfo = CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfoByName(repInfo.Id, branchName);
            if (branchInfo == null)
                throw new CmException("BR_NOT_FOUND", branchName);

            return branchInfo.Id;
        }

        private List<System.Guid> ExtractItemGuidsFromCommandLine(CommandLineArguments cla, IUnityOrgResolver unityOrgResolver)
        {
            List<Guid> results = new System.Collections.Generic.List<Guid>();
            bool bIgnoreCase = cla["--ignorecase"] != null;
            string argument;
            while ((argument = cla.ReadArgument()) != null)
            {
                results.Add(ExtractItemGuidFromArgument(argument, bIgnoreCase, unityOrgResolver));
            }

            return results;
        }

        private System.Guid ExtractItemGuidFromArgument(
            string argument,
            bool bIgnoreCase,
            IUnityOrgResolver unityOrgResolver)
        {
            var generator = new SpecGenerator(GetCurrentRepository());
            // Each argument is parsed against the current repository as a revision spec, so both
            // server specs and paths are accepted.
            BaseRevSpec specRevision = generator.GenRevSpec(
                false, argument, unityOrgResolver);

            if (specRevision == null)
                generator.ExceptIncorrectSpec(argument);

            if (bIgnoreCase)
                HandleIgnoreCaseRevSpecPathIfNeeded(specRevision);

            var specResolver = new SpecResolver();
            RevisionInfo revisionInfo = GetRevInfoFromRevSpec(specRevision, specResolver);

            RepositoryInfo repInfo = specResolver.GetRepInfo(specRevision.repSpec);
            // Locks are matched by item GUID, so the resolved item id is turned into its GUID on
            // the repository's own server.
            return CmConnection.Get().GetReplicationHandler(repInfo.Server).GetObjectGuid(
                repInfo.Id,
                revisionInfo.ItemId);
        }

        private void HandleIgnoreCaseRevSpecPathIfNeeded(BaseRevSpec baseRevSpec)
        {
            // Only path-based revision specs carry a path that can be rewritten for
            // case-insensitive matching; other spec kinds are left as they are.
            var revSpec = baseRevSpec as RevSpec;
            if (revSpec == null)
                return;

            if (string.IsNullOrEmpty(revSpec.cmPath))
                return;

            revSpec.cmPath = IgnoreCaseRevSpecPath.ConvertToIgnoreCasePath(revSpec.cmPath);
        }

        private RevisionInfo GetRevInfoFromRevSpec(BaseRevSpec revSpec, SpecResolver specResolver)
        {
            RevisionInfo revInfo = specResolver.
                GetObjectInfoFromSpec(revSpec) as RevisionInfo;
            if (revInfo == null)
                throw new CmException("ITEM_REVISION_CANT_BE_FOUND_ON_CSET");

            return revInfo;
        }

        /// <summary>
        /// Filtering mutates currentLocks, so the printers see only the surviving locks.
        /// </summary>
        private void FilterLocks(CommandLineArguments cla, IList<LockInfo> currentLocks, System.Collections.Generic.List<System.Guid> itemsToCheck)
        {
            ListLocksParams listParams = new ListLocksParams();
            listParams.ShowOnlyCurrentUserLocks = cla["--onlycurrentuser"] != null;
            listParams.ShowOnlyCurrentWorkspaceLocks = cla["--onlycurrentworkspace"] != null;

            FilterSelectedItems(currentLocks, itemsToCheck);

            if (listParams.ShowOnlyCurrentUserLocks ||
                listParams.ShowOnlyCurrentWorkspaceLocks)
                FilterByLockAttributes(currentLocks, listParams);
        }

        private void FilterSelectedItems(IList<LockInfo> currentLocks, System.Collections.Generic.List<Guid> itemsToCheck)
        {
            // An empty item list means no item restriction rather than an empty result.
            if (itemsToCheck == null || itemsToCheck.Count == 0)
                return;

            // Locks to drop are collected first and removed afterwards, because removing from the
            // list while enumerating it would invalidate the enumerator.
            List<LockInfo> locksToBeFiltered = new List<LockInfo>();

            foreach (LockInfo itemLock in currentLocks)
            {
                if (!itemsToCheck.Contains(itemLock.ItemGuid))
                    locksToBeFiltered.Add(itemLock);
            }

            foreach (LockInfo itemLock in locksToBeFiltered)
                currentLocks.Remove(itemLock);
        }

        private void FilterByLockAttributes(
            IList<LockInfo> currentLocks,
            ListLocksParams listParams)
        {
            // The current user and workspace are read once and reused for every lock; the
            // workspace may be null when run outside one.
            SEID currentUser = UserInfo.Get().GetCurrentSEID();
            WorkspaceInfo wkInfo = GetCurrentWorkspace(false);

            List<LockInfo> locksToBeFiltered = new List<LockInfo>();

            foreach (LockInfo itemLock in currentLocks)
            {
                if (NeedsToBeFiltered(
                    listParams, itemLock, currentUser, wkInfo))
                {
                    locksToBeFiltered.Add(itemLock);
                }
            }

            foreach (LockInfo itemLock in locksToBeFiltered)
            {
                currentLocks.Remove(itemLock);
            }
        }

        static bool NeedsToBeFiltered(
            ListLocksParams listParams,
            LockInfo itemLock,
            SEID currentUser,
            WorkspaceInfo wkInfo)
        {
            // User matching compares raw SEID data strings.
            if (listParams.ShowOnlyCurrentUserLocks && itemLock.SEIDData != currentUser.Data)
                return true;

            if (!listParams.ShowOnlyCurrentWorkspaceLocks)
                return false;

            // With --onlycurrentworkspace but no current workspace, every lock is filtered out.
            if (wkInfo == null)
                return true;

            // A lock that recorded a workspace GUID is matched by id; only locks without one fall
            // back to comparing workspace names.
            if (itemLock.WkGuid != Guid.Empty)
                return wkInfo.Id != itemLock.WkGuid;

            return wkInfo.Name != itemLock.WkName;
        }
    }

    class ListLocksParams
    {
        internal bool ShowOnlyCurrentUserLocks = false;
        internal bool ShowOnlyCurrentWorkspaceLocks = false;
    }

    static class LockPrinter
    {
        /// <summary>
        /// Legacy rows have four fields: item GUID, owner name, workspace name and path.
        /// </summary>
        internal static void PrintMachineReadableLegacyLocks(
            List<LockInfo> locks,
            ICmdNotifier notifier)
        {
            var ownerResolver = new LockOwnerNameResolver();
            foreach (var lockInfo in locks)
            {
                object[] fields =
                    {
                        lockInfo.ItemGuid.ToString(),
                        ownerResolver.GetSeidName(lockInfo.SEIDData),
                        lockInfo.WkName,
                        lockInfo.CmPath
                    };
                NotifyMachineReadable(notifier, fields);
            }
        }

        internal static void PrintHumanReadableSmartLocks(
            IList<LockInfo> locks,
            string dateFormat,
            ICmdNotifier notifier,
            IRepositoryHandler repoHandler,
            IBranchHandler branchHandler)
        {
            DoPrintSmartLocks(
                locks,
                (fields) => NotifyHumanReadable(
                    "{0,-10} {1,-8} {3, -20} {4,-12} {5,-8} {6,-12} {7,-8} {8,-8} {9,-10} {10,-10} {11}",
                    notifier,
                    fields),
                dateFormat,
                repoHandler,
                branchHandler);
        }

        internal static void PrintMachineReadableSmartLocks(
            IList<LockInfo> locks,
            string dateFormat,
            ICmdNotifier notifier,
            IRepositoryHandler repoHandler,
            IBranchHandler branchHandler)
        {
            DoPrintSmartLocks(
                locks,
                (fields) => NotifyMachineReadable(notifier, fields),
                dateFormat,
                repoHandler,
                branchHandler);
        }

        private static void DoPrintSmartLocks(
            IList<LockInfo> locks,
            Action<object[]> notify,
            string dateFormat,
            IRepositoryHandler repoHandler,
            IBranchHandler branchHandler)
        {
            var ownerResolver = new LockOwnerNameResolver();

            // Branch ids are grouped per repository so names can be fetched in one batch per
            // repository instead of once per lock. Both the destination and holder branches are
            // collected, and the set removes duplicates.
            var branchesByRepId = new Dictionary<RepId, HashSet<long>>();
            foreach (var lockInfo in locks)
            {
                // Locks without a valid repository id contribute no names to look up; they still
                // print below with empty repository and branch names.
                if (lockInfo.RepId.Equals(RepId.Invalid))
                    continue;

                if (!branchesByRepId.TryGetValue(lockInfo.RepId, out var branches))
                {
                    branches = new HashSet<long>();
                    branchesByRepId.Add(lockInfo.RepId, branches);
                }

                branches.Add(lockInfo.DestinationBranchId);
                branches.Add(lockInfo.HolderBranchId);
            }

            var repNameResolver = ResolveRepositoryName.Build(
                branchesByRepId.Keys, repoHandler);
            var branchNameResolver = ResolveBranchName.Build(
                branchesByRepId, branchHandler);

            foreach (var lockInfo in locks)
            {
                // A Retained lock is reported as unlocked; every other status is reported as
                // locked.
                BaseCommandsLocalization.Name statusName = lockInfo.Status == LockInfo.LockStatus.Retained
                    ? BaseCommandsLocalization.Name.SMART_LOCK_STATUS_UNLOCKED
                    : BaseCommandsLocalization.Name.SMART_LOCK_STATUS_LOCKED;

                // The field order here fixes the column indexes used by the human-readable
                // template and the machine-readable output: 0 repository, 1 item id, 2 GUID, 3
                // date, 4 to 7 destination and holder branch and revision, 8 status, 9 owner, 10
                // workspace, 11 path.
                object[] fields =
                    {
                        repNameResolver.Resolve(lockInfo.RepId),
                        lockInfo.ItemId,
                        lockInfo.ItemGuid,
                        GetDateTimeString(lockInfo.UtcTicks, dateFormat),
                        branchNameResolver.Resolve(lockInfo.RepId, lockInfo.DestinationBranchId),
                        lockInfo.DestinationRevisionId,
                        branchNameResolver.Resolve(lockInfo.RepId, lockInfo.HolderBranchId),
                        lockInfo.HolderRevisionId,
                        BaseCommandsLocalization.GetString(statusName),
                        ownerResolver.GetSeidName(lockInfo.SEIDData),
                        lockInfo.WkName,
                        lockInfo.CmPath
                    };

                notify(fields);
            }
        }

        private static string GetDateTimeString(long utcTicks, string dateFormat)
        {
            // Zero or negative ticks mean no timestamp, which prints as an empty column.
            if (utcTicks <= 0)
                return string.Empty;

            var dateTime = new DateTime(utcTicks, DateTimeKind.Utc).ToLocalTime();

            // The custom format is spliced into a composite placeholder; for example "yyyy-MM-dd"
            // builds "{0:yyyy-MM-dd}". Without one, the local time uses the current culture's
            // default text.
            if (!string.IsNullOrEmpty(dateFormat))
                return string.Format($"{{0:{dateFormat}}}", dateTime);

            return dateTime.ToString();
        }

        private static void NotifyHumanReadable(
            string formatStr,
            ICmdNotifier notifier,
            object[] fields)
        {
            notifier.NotifyMessage(string.Format(formatStr, fields));
        }

        private static void NotifyMachineReadable(ICmdNotifier notifier, object[] fields)
        {
            notifier.NotifyRawMessage(string.Empty, fields);
        }

        /// <summary>
        /// Caches repository names for the repository ids present in the lock list; ids that are
        /// unknown or invalid resolve to an empty string.
        /// </summary>
        internal class ResolveRepositoryName
        {
            private readonly Dictionary<RepId, string> mCache;

            internal static ResolveRepositoryName Build(
                IEnumerable<RepId> repIds,
                IRepositoryHandler repositoryHandler)
            {
                var cache = new Dictionary<RepId, string>();

                int repIdsCount = repIds.Count();
                if (repIdsCount == 0)
                    return new ResolveRepositoryName(cache);

                // One repository costs a single lookup; with several, the whole VCS repository
                // list is fetched once instead of issuing one call per id.
                if (repIdsCount == 1)
                {
                    RepositoryInfo repoInfo = repositoryHandler.GetRepositoryInfo(repIds.First());
                    // A repository that can no longer be found is left out, so its locks print
                    // with an empty name.
                    if (repoInfo != null)
                        cache.Add(repoInfo.Id, repoInfo.Name);

                    return new ResolveRepositoryName(cache);
                }

                RepositoryInfo[] repositories = repositoryHandler.GetRepositoryList(RepositoryType.VCS);

                foreach (RepositoryInfo repoInfo in repositories)
                    cache.Add(repoInfo.Id, repoInfo.Name);

                return new ResolveRepositoryName(cache);
            }

            private ResolveRepositoryName(Dictionary<RepId, string> cache)
            {
                mCache = cache;
            }

            internal string Resolve(RepId repId)
            {
                if (repId.Equals(RepId.Invalid))
                    return string.Empty;

                return mCache.TryGetValue(repId, out string name) ? name : string.Empty;
            }
        }

        /// <summary>
        /// Caches branch names keyed by repository and branch id together, filled by one
        /// GetBranchInfos call per repository.
        /// </summary>
        internal class ResolveBranchName
        {
            private Dictionary<Key, string> mCache = new Dictionary<Key, string>(new Comparer());

            internal static ResolveBranchName Build(
                Dictionary<RepId, HashSet<long>> branchesByRepId,
                IBranchHandler branchHandler)
            {
                var cache = new Dictionary<Key, string>();

                foreach (var item in branchesByRepId)
                {
                    var branchInfos = branchHandler.GetBranchInfos(
                        item.Key, new List<long>(item.Value));
                    foreach (var branchInfo in branchInfos)
                        cache.Add(new Key(item.Key, branchInfo.Id), branchInfo.Name);
                }

                return new ResolveBranchName(cache);
            }

            private ResolveBranchName(Dictionary<Key, string> cache)
            {
                mCache = cache;
            }

            /// <summary>
            /// Branches missing from the cache, such as those of locks with an invalid repository
            /// id, resolve to an empty string.
            /// </summary>
            internal string Resolve(RepId repId, long brId)
            {
                return mCache.TryGetValue(
                    new Key(repId, brId), out string name) ? name : string.Empty;
            }

            internal struct Key
            {
                internal readonly RepId RepId;
                internal readonly long BranchId;

                internal Key(RepId repId, long branchId)
                {
                    RepId = repId;
                    BranchId = branchId;
                }
            }

            /// <summary>
            /// The hash uses only the branch id; keys with the same branch id in different
            /// repositories share a hash and are told apart by Equals.
            /// </summary>
            internal class Comparer : IEqualityComparer<Key>
            {
                public bool Equals(Key x, Key y)
                {
                    return x.RepId.Equals(y.RepId) && x.BranchId == y.BranchId;
                }

                public int GetHashCode(Key obj)
                {
                    return obj.BranchId.GetHashCode();
                }
            }
        }
    }
}

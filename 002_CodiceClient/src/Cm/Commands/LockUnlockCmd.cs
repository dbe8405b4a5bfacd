/*
 * Unlocks items, or with --remove removes their locks, in one of two command forms. A legacy form
 * (an optional server followed by lock GUIDs) is detected on a copy of the arguments and sent
 * straight to LegacyUnlock. Otherwise each argument becomes an ItemSpec. Specs given as paths get
 * their repository and item id from the workspace tree. The specs are then grouped by repository,
 * an optional --branch name is resolved in each repository, and SmartUnlock is called once per
 * repository.
 */
using System.Text.RegularExpressions;

using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.Cm.Commands
{
    internal class LockUnlockCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LOCK_UNLOCK");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LOCK_UNLOCK");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LOCK_UNLOCK");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // The same list is registered as machine-readable and used to reject any option not in
            // it.
            List<string> validOptions = new List<string>(){
                "--remove",
                "--branch"};

            KnownCommandOptions.MachineReadable.Add(validOptions);

            string incorrectOption;

            if (!CheckCommandOptions.Check(cla, validOptions, out incorrectOption))
            {
                notifier.NotifyError(incorrectOption);
                return 1;
            }

            // At least one positional argument is required before either command form is tried.
            if (string.IsNullOrEmpty(cla.PeekArgument()))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            ReadMachineReadableOptions(cla);

            string legacyServer;
            List<string> legacyGuids;

            // The check reads from a duplicate, so when it returns false the original cla still
            // holds every argument for the item-spec loop below.
            if (IsLegacyCommandFormat(cla.Duplicate(), UnityOrgResolver, out legacyServer, out legacyGuids))
            {
                LegacyCmdLockUnlock(legacyServer, legacyGuids);
                return 0;
            }

            SpecGenerator specGenerator = new SpecGenerator(GetCurrentRepository());

            List<ItemSpec> itemSpecs = new List<ItemSpec>();
            string argument;

            // An itemId of -1 marks a path-style spec to be resolved later; a spec that has an
            // item id but no repository, or no spec at all, goes to ExceptIncorrectSpec.
            while ((argument = cla.ReadArgument()) != null)
            {
                ItemSpec itemSpec = specGenerator.GenItemSpec(
                    false, argument, UnityOrgResolver);

                if (itemSpec == null ||
                    (itemSpec.itemId != -1 &&
                     itemSpec.repSpec == null))
                {
                    specGenerator.ExceptIncorrectSpec(argument);
                }

                itemSpecs.Add(itemSpec);
            }

            if (itemSpecs.Count == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Must run before LockUnlockExecuteCommand, because the grouping keys on repSpec,
            // which path specs only get here.
            FillUnresolvedItemIdsFromPath(itemSpecs);

            LockUnlockExecuteCommand(itemSpecs,
                (cla["--remove"] != null),
                cla["--branch"]);

            return 0;
        }

        /// <summary>
        /// Example: "srv:8087 {guid1} {guid2}" yields server "srv:8087" and both GUIDs; "{guid1}"
        /// alone yields the default server; "file.txt other" returns false because the argument
        /// after a non-GUID is not a GUID.
        /// </summary>
        bool IsLegacyCommandFormat(
            CommandLineArguments cla,
            IUnityOrgResolver unityOrgResolver,
            out string server,
            out List<string> guids)
        {
            server = null;
            guids = new List<string>();

            // Any use of --remove selects the item-spec form.
            if (cla.ContainsOption("--remove"))
                return false;

            string argument = cla.ReadArgument();

            string optionalServer = null;

            if (IsValidGUID(argument))
            {
                guids.Add(argument);
            }
            else
            {
                optionalServer = argument;

                if (!IsValidGUID(cla.PeekArgument()))
                    return false;
            }

            // When the first argument was a GUID, optionalServer is null and the resolver picks
            // the server.
            server = GetServerNameOrDefault(optionalServer, unityOrgResolver);

            string guid;

            // Arguments after the first one that are not GUIDs are dropped without an error.
            while ((guid = cla.ReadArgument()) != null)
            {
                if (IsValidGUID(guid))
                    guids.Add(guid);
            }

            return true;
        }

        bool IsValidGUID(string argument)
        {
            if (string.IsNullOrEmpty(argument))
                return false;

            // The pattern accepts 8-4-4-4-12 hex groups, optionally wrapped in braces.
            return mGuidRegex.IsMatch(argument);
        }

        /// <summary>
        /// Fills repSpec and itemId in place for every spec whose itemId is -1, using the workspace
        /// node at the spec's path.
        /// </summary>
        void FillUnresolvedItemIdsFromPath(List<ItemSpec> itemSpecs)
        {
            IWorkspaceTreeHandler wkh = CmConnection.Get().GetWorkspaceTreeHandler();

            foreach (ItemSpec itemSpec in itemSpecs)
            {
                if (itemSpec.itemId != -1)
                    continue;

                // Relative paths are resolved against the process's current directory.
                string fullPath = System.IO.Path.GetFullPath(itemSpec.path);

                Codice.Client.Commands.WkTree.WorkspaceTreeNode node =
                    wkh.WkGetWorkspaceTreeNode(
                        GetWorkspaceFromPath(fullPath), fullPath);

                // A node without revision info has no item id to lock against, so it fails the
                // same way as a missing node.
                if (node == null ||
                    node.RevInfo == null)
                    throw new CmException(
                        "ITEM_NOT_FOUND", itemSpec.path);

                itemSpec.repSpec = node.RepSpec;
                itemSpec.itemId = node.RevInfo.ItemId;
            }
        }

        void LegacyCmdLockUnlock(string server, List<string> guids)
        {
            // A null server stops the command with a connection error before anything is sent.
            if (server == null)
                throw new CmException("CANNOT_CONNECT_REPSERVER", string.Empty);

            // With no GUIDs nothing is sent and Execute still returns 0.
            if (guids.Count == 0)
                return;

            LegacyUnlock.Unlock(guids,
                UserInfo.Get().GetCurrentSEID(), server);
        }

        void LockUnlockExecuteCommand(
            List<ItemSpec> itemSpecs,
            bool isRemoval,
            string branchName)
        {
            // Groups item ids by repository so each server gets one SmartUnlock call.
            Dictionary<RepositorySpec, List<long>> itemSpecsByRepSpec =
                BuildItemsByRepSpec(itemSpecs);

            foreach (KeyValuePair<RepositorySpec, List<long>> kv
                     in itemSpecsByRepSpec)
            {
                RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(kv.Key);

                if (repInfo == null)
                    throw new CmException("REP_NOT_FOUND", kv.Key.ToDisplayString());

                // -1 means no branch was given and is passed as is.
                long branchId = -1;

                if (!string.IsNullOrEmpty(branchName))
                {
                    // The branch name is looked up separately in each repository, so it must exist
                    // in every repository involved or BR_NOT_FOUND is thrown.
                    IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(repInfo.Server);

                    BranchInfo branchInfo =
                        branchHandler.GetBranchInfoByName(repInfo.Id, branchName);

                    if (branchInfo == null)
                        throw new CmException("BR_NOT_FOUND", branchName);

                    branchId = branchInfo.Id;
                }

                SmartUnlock.Unlock(repInfo, branchId, kv.Value, isRemoval);
            }
        }

        /// <summary>
        /// Example: items 10 and 12 in repA and item 7 in repB give {repA: [10, 12], repB: [7]}.
        /// Specs that compare equal as keys share one list, and repeated ids are kept.
        /// </summary>
        Dictionary<RepositorySpec, List<long>> BuildItemsByRepSpec(
            List<ItemSpec> itemSpecs)
        {
            Dictionary<RepositorySpec, List<long>> result =
                new Dictionary<RepositorySpec, List<long>>();

            foreach (ItemSpec itemSpec in itemSpecs)
            {
                List<long> itemIds;

                if (!result.TryGetValue(itemSpec.repSpec, out itemIds))
                {
                    itemIds = new List<long>();
                    result.Add(itemSpec.repSpec, itemIds);
                }

                itemIds.Add(itemSpec.itemId);
            }

            return result;
        }

        Regex mGuidRegex = new Regex(rGuid,
            RegexOptions.Compiled);

        const string rHex = @"0-9a-fA-F";
        const string rGuid = @"^(\{){0,1}[" + rHex + @"]{8}\-[" + rHex + @"]{4}\-[" + rHex + @"]{4}\-[" + rHex + @"]{4}\-[" + rHex + @"]{12}(\}){0,1}$";
    }
}

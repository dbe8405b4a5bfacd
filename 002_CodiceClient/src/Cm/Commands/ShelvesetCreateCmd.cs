/*
 * Creates a shelveset from workspace changes. CreateShelveset builds shelve parameters from the
 * arguments and picks the workspace from the first path. It then optionally applies local changes,
 * removes paths that are to be passed separately as local paths, and calls CreateShelve.Create.
 * ShelveCmd calls CreateShelveset directly after its own option check, while Execute performs the
 * check itself first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ShelvesetCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_SHELVESET_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_SHELVESET_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_SHELVESET_CREATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(cla, GetOptions(), out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            return CreateShelveset(cla);
        }

        internal int CreateShelveset(CommandLineArguments cla)
        {
            CheckinParams ciParams = BuildShelveParams(cla);

            // paths[0] always exists, because BuildShelveParams sets either the given paths or the
            // workspace root.
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(ciParams.paths[0]);

            List<string> localPathsToInclude;
            if (!ApplyLocalChanges(ciParams, cla, wkInfo, out localPathsToInclude))
            {
                return 1;
            }

            if (localPathsToInclude != null && localPathsToInclude.Count > 0)
                ciParams.paths = FilterLocalPathsFromCiParams(
                    ciParams, localPathsToInclude);

            // The returned changeset id is discarded, so the exit code is 0 whenever Create
            // returns; --summaryformat selects the one-line spec output.
            CreateShelve.Create(
                wkInfo, ciParams, localPathsToInclude,
                this, cla["--summaryformat"] != null);
            return 0;
        }

        CheckinParams BuildShelveParams(CommandLineArguments cla)
        {
            CheckinParams ciParams = new CheckinParams();
            ciParams.comment = GetComment(cla);
            // Shelve and SkipUnchanged are always set. Recursive is added only when no paths are
            // given, and in that case the whole workspace root is shelved.
            ciParams.time = DateTime.MinValue;
            ciParams.flags = CheckinFlags.Shelve;
            ciParams.flags |= CheckinFlags.SkipUnchanged;

            List<string> paths = CommandLinePaths.ReadAndFilterPaths(cla, false);

            if (paths.Count > 0)
            {
                ciParams.paths = paths.ToArray();
                return ciParams;
            }

            ciParams.flags |= CheckinFlags.Recursive;

            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);
            ciParams.paths = new string[] { wkInfo.ClientPath };

            return ciParams;
        }

        bool ApplyLocalChanges(
            CheckinParams ciParams,
            CommandLineArguments cla,
            WorkspaceInfo wkInfo,
            out List<string> localPathsToInclude)
        {
            localPathsToInclude = null;

            Codice.Client.BaseCommands.ApplyLocalChangesOptions localChangesOptions =
                ApplyLocalChangesCmd.GetApplyLocalChangesOptions(cla);

            localChangesOptions.Operation = DependenciesOperation.Shelve;
            localChangesOptions.bIgnoreFailedLocks = true;

            // When no change types are requested, nothing is applied and localPathsToInclude stays
            // null, so no path filtering happens later.
            if (ChangeTypesOperator.IsEmpty(localChangesOptions.TypesToApply))
                return true;

            // Apply receives a list copy of the paths. It is written back into ciParams.paths only
            // when Apply succeeds, so any change Apply makes to the list carries into the shelve.
            List<string> paths = new List<string>(ciParams.paths);

            List<ItemError> lockErrors;
            List<string> operationNotStartedPaths;
            if (!ApplyChanges.Apply(
                wkInfo,
                paths,
                localChangesOptions,
                this,
                out operationNotStartedPaths,
                out lockErrors))
            {
                return false;
            }

            ciParams.paths = paths.ToArray();
            // Paths that hit lock errors and were not checked out are returned here, and are later
            // passed to CreateShelve.Create as localPathsToInclude.
            localPathsToInclude = BaseCommands.GetPathsNotCheckedOutWithLockErrors.Get(lockErrors);
            return true;
        }

        static List<string> GetOptions()
        {
            List<string> resultOptions = new List<string>
            {
                "--summaryformat"
            };

            KnownCommandOptions.ApplyLocalChanges.Add(resultOptions);

            return resultOptions;
        }

        static string[] FilterLocalPathsFromCiParams(
            CheckinParams ciParams,
            List<string> localPathsToInclude)
        {
            // In recursive mode the only path is the workspace root, and it is kept. Otherwise,
            // explicit paths that match localPathsToInclude under the platform path comparer are
            // removed: paths [a.txt, b.txt] with [b.txt] leave [a.txt].
            if ((ciParams.flags & CheckinFlags.Recursive) ==
                CheckinFlags.Recursive)
                return ciParams.paths;

            HashSet<string> localPathsHashSet =
                new HashSet<string>(
                    localPathsToInclude,
                    PathHelper.GetPathComparer());

            return ciParams.paths.Where(p =>
                !localPathsHashSet.Contains(p)).ToArray();
        }
    }
}

/*
 * Implements the console undo command. It checks the options, turns the path arguments into a list
 * of single items, a list of directories and a recursion flag, then passes them with the chosen
 * change types to UndoCmdImpl. Execute drives the order: option check, machine-readable setup,
 * GetUndoOptions (which calls GetUndoPaths and picks the workspace from the first resolved path),
 * and then either the --getpaths listing or the real undo. A single FsReader over a
 * CachedFsNodeReader is created in Execute and used both for resolving paths and by UndoCmdImpl.
 * When the workspace's changeset has been deleted, the options are replaced so that the whole
 * workspace is undone.
 */
using System.Collections.Generic;
using System.IO;

using Codice;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.BranchExplorer;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    class UndoCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_UNDO");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_UNDO");
        }


        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_UNDO");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Wildcards are kept literal here because GetItemsAndDirectoriesFromPathArgument
            // expands them itself through CommandLineArguments.GetMatchingItems.
            cla.DontExpandWildcards();

            string error;
            if (!CheckCommandOptions.Check(cla, GetOptions(), out error))
            {
                notifier.NotifyError(error);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // GetUndoOptions later reads mbMachineReadable and the separator fields, so the
            // machine-readable options must be read before it runs.
            ReadMachineReadableOptions(cla);

            // The same reader instance is passed later to UndoCmdImpl.Execute, so path resolution
            // and the undo itself share it.
            FsReader fsReader = new FsReader(new CachedFsNodeReader());

            UndoCmdImpl.UndoOptions undoOptions = GetUndoOptions(notifier, cla, fsReader);

            // Null covers two cases: --dir-only combined with recursion, or --silent combined with
            // machine-readable output. Only the second case has already printed its own error.
            if (undoOptions == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // --getpaths prints the resolved lists and the recursion flag and returns 0 without
            // undoing anything.
            if (undoOptions.GetPaths)
            {
                NotifyPaths(notifier, undoOptions.Items, undoOptions.Directories, undoOptions.IsRecursive);
                return 0;
            }

            // With a deleted workspace changeset the run continues only if it is silent with every
            // change type, or if it can ask the user. Redirected input without --force-interactive
            // fails with exit code 1.
            if (IsWorkspaceChangesetDeleted.Check(undoOptions.wkInfo))
            {
                // Flags equals All, for example, when none of --changed, --deleted, --moved or
                // --added was given.
                bool isSilentExecution = undoOptions.IsSilent && undoOptions.Flags == UndoFlags.All;
                bool isInteractiveExecution = cla["--force-interactive"] != null || !IsInputRedirected;
                if (!isSilentExecution && !isInteractiveExecution)
                {
                    notifier.NotifyError(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.UndoErrorWorkspaceLastChangesetIsDeleted));
                    return 1;
                }

                // Declining the prompt is not an error: the command returns 0 and changes nothing.
                if (!isSilentExecution && !CliUndoDeletedChangesetChangesQuestion.AllowDiscardAll(GetConsolePrinter(), GetConsoleReader()))
                    return 0;

                SetOptionsForDeletedChangeset(undoOptions);
            }

            UndoCmdImpl undoCmdImpl = new UndoCmdImpl(this);

            return undoCmdImpl.Execute(undoOptions, fsReader);
        }

        /// <summary>
        /// Widens the request to the whole workspace. Path arguments and the type, checked-out,
        /// unchanged and dir-only filters are dropped, and the workspace root is undone recursively
        /// with every change type.
        /// </summary>
        static void SetOptionsForDeletedChangeset(UndoCmdImpl.UndoOptions undoOptions)
        {
            undoOptions.HandleDeletedChangeset = true;
            undoOptions.Items.Clear();
            undoOptions.Directories.Clear();
            undoOptions.Directories.Add(undoOptions.wkInfo.ClientPath);
            undoOptions.IsRecursive = true;
            undoOptions.Flags = UndoFlags.All;
            undoOptions.OnlyCheckedOut = false;
            undoOptions.OnlyUnchanged = false;
            undoOptions.DirOnly = false;
        }

        UndoCmdImpl.UndoOptions GetUndoOptions(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            FsReader fsReader)
        {
            UndoCmdImpl.UndoOptions undoOptions=new UndoCmdImpl.UndoOptions();

            undoOptions.GetPaths = cla["--getpaths"] != null;
            undoOptions.DirOnly = cla["--dir-only"] != null;

            undoOptions.Symlink = cla["--symlink"] != null;
            undoOptions.IsRecursive = cla.IsRecursive();
            // Returns null without a message, and Execute prints the usage. This check sees the
            // -r/--recursive option before GetUndoPaths overwrites IsRecursive.
            if (undoOptions.DirOnly && undoOptions.IsRecursive)
                return null;

            undoOptions.OnlyCheckedOut = cla["--checkedout"] != null;
            undoOptions.OnlyUnchanged = cla["--unchanged"] != null;

            // IsRecursive is reset inside GetUndoPaths. It becomes true only when a recursive
            // argument resolved to a directory or a universal wildcard. After this call it says
            // how Directories must be processed, not whether -r was typed.
            GetUndoPaths(cla, fsReader, undoOptions.Symlink, undoOptions.DirOnly,
                out undoOptions.Items, out undoOptions.Directories, ref undoOptions.IsRecursive);

            // Only the first resolved path decides the workspace. With no paths at all, the
            // current workspace is used.
            if (undoOptions.Items.Count > 0)
                undoOptions.wkInfo = GetWorkspaceFromPath(undoOptions.Items[0]);
            else if (undoOptions.Directories.Count > 0)
                undoOptions.wkInfo = GetWorkspaceFromPath(undoOptions.Directories[0]);
            else
                undoOptions.wkInfo = GetCurrentWorkspace(true);

            undoOptions.Flags = UndoFlags.None;
            if (cla["--changed"] != null)
                undoOptions.Flags |= UndoFlags.Changed;

            if (cla["--deleted"] != null)
                undoOptions.Flags |= UndoFlags.Deleted;

            if (cla["--moved"] != null)
                undoOptions.Flags |= UndoFlags.Moved;

            if (cla["--added"] != null)
                undoOptions.Flags |= UndoFlags.Added;

            // No change-type option means every type. So "--changed --added" narrows the undo to
            // those two, while a plain undo covers all of them.
            if (undoOptions.Flags == UndoFlags.None)
                undoOptions.Flags = UndoFlags.All;

            undoOptions.IsSilent = cla["--silent"] != null;

            undoOptions.IsMachineReadable = mbMachineReadable;

            // The error is printed here, and Execute adds the usage text after the null return.
            if (undoOptions.IsSilent && undoOptions.IsMachineReadable)
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ErrorSilentAndMachineReadable));
                return null;
            }

            // The separators are copied only for machine-readable output; otherwise this method
            // leaves them unset.
            if (!undoOptions.IsMachineReadable)
                return undoOptions;

            undoOptions.StartLineSeparator = mStartLineSeparator;
            undoOptions.EndLineSeparator = mEndLineSeparator;
            undoOptions.FieldSeparator = mFieldSeparator;

            return undoOptions;
        }

        void GetUndoPaths(
            CommandLineArguments cla,
            FsReader fsReader,
            bool bProcessSymlinks,
            bool bDirOnly,
            out List<string> items,
            out List<string> directories,
            ref bool isRecursive)
        {
            items = new List<string>();
            directories = new List<string>();
            // Starts non-recursive. Only GetItemsAndDirectories_Recursive raises the flag, and one
            // argument that raises it makes it true for the whole run.
            isRecursive = false;

            // With no path argument, the current directory is processed as if "*" had been typed.
            // This branch returns before RemoveRedundantPaths runs.
            if (string.IsNullOrEmpty(cla.PeekArgument()))
            {
                GetItemsAndDirectoriesFromPathArgument("*", cla,
                    bProcessSymlinks, bDirOnly,
                    fsReader, ref items, ref directories, ref isRecursive);
                return;
            }

            string argument = null;

            while ((argument = cla.ReadArgument()) != null)
            {
                GetItemsAndDirectoriesFromPathArgument(argument, cla,
                    bProcessSymlinks, bDirOnly,
                    fsReader, ref items, ref directories, ref isRecursive);
            }

            // Arguments can overlap, such as "src" and "src/a.c", so duplicates and entries
            // covered by a listed directory are removed here.
            RemoveRedundantPaths(isRecursive, ref items, ref directories);
        }

        void GetItemsAndDirectoriesFromPathArgument(
            string argument,
            CommandLineArguments cla,
            bool bProcessSymlinks,
            bool bDirOnly,
            FsReader fsReader,
            ref List<string> items,
            ref List<string> directories,
            ref bool isRecursive)
        {
            // The trailing separator is removed so that "src/" and "src" resolve and compare the
            // same way.
            string path = PathHelper.RemoveLastSlash(argument, Path.DirectorySeparatorChar);

            bool bContainsWildcard = CommandLineArguments.ContainsWildcards(path);
            CommandLineArguments.WildcardArgument wildcardArg = null;
            if (bContainsWildcard)
            {
                wildcardArg = CommandLineArguments.GetWildCardArgument(path);
                wildcardArg = new CommandLineArguments.WildcardArgument(
                    Path.GetFullPath(wildcardArg.Directory), wildcardArg.Wildcard);

                path = wildcardArg.Directory;
            }

            path = CommandLinePaths.GetPath(path, bProcessSymlinks);

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(path);
            // The workspace root counts as a directory without asking the FsReader; every other
            // path is looked up.
            bool bIsDir = true;
            if (!PathHelper.IsSamePath(path, wkInfo.ClientPath))
                bIsDir = fsReader.GetFsNodeFromPath(path).IsDir;

            // Recursion is read from the command line for each argument, not from the IsRecursive
            // value that GetUndoPaths reset.
            if (cla.IsRecursive())
            {
                GetItemsAndDirectories_Recursive(path, bIsDir, bDirOnly,
                    bContainsWildcard, wildcardArg, fsReader, ref items, ref directories, ref isRecursive);
                return;
            }

            GetItemsAndDirectories_NonRecursive(path, bIsDir, bDirOnly,
                bContainsWildcard, wildcardArg, fsReader, ref items, ref directories);
        }

        static void GetItemsAndDirectories_NonRecursive(
            string path,
            bool isDir,
            bool bDirOnly,
            bool bContainsWildcard,
            CommandLineArguments.WildcardArgument wildcardArg,
            FsReader fsReader,
            ref List<string> items,
            ref List<string> directories)
        {
            // Every wildcard match goes to items and none to directories. With --dir-only only the
            // second query runs.
            if (bContainsWildcard)
            {
                if (!bDirOnly)
                {
                    items.AddRange(CommandLineArguments.GetMatchingItems(
                        fsReader,wildcardArg,false,true,false));
                }

                items.AddRange(CommandLineArguments.GetMatchingItems(
                    fsReader, wildcardArg, true, false, false));

                return;
            }

            // A file without --dir-only becomes an item, and a file with --dir-only is ignored. A
            // directory with --dir-only becomes an item on its own; any other directory goes to
            // directories.
            if (!bDirOnly && !isDir)
            {
                items.Add(path);
                return;
            }

            if (!isDir)
                return;

            if (bDirOnly)
            {
                items.Add(path);
                return;
            }

            directories.Add(path);
        }

        static void GetItemsAndDirectories_Recursive(
            string path,
            bool isDir,
            bool bDirOnly,
            bool bContainsWildcard,
            CommandLineArguments.WildcardArgument wildcardArg,
            FsReader fsReader,
            ref List<string> items,
            ref List<string> directories,
            ref bool isRecursive)
        {
            if (bContainsWildcard)
            {
                if (bDirOnly)
                {
                    items.AddRange(CommandLineArguments.GetMatchingItems(
                        fsReader,wildcardArg,true,false,true));
                    return;
                }

                // A universal pattern is split by query: matches of the first query become items,
                // matches of the second become directories, and recursion is switched on. Any
                // other pattern puts the matches of one query into items and leaves the flag
                // unchanged.
                if (wildcardArg.IsUniversalMatch())
                {
                    items.AddRange(CommandLineArguments.GetMatchingItems(
                        fsReader, wildcardArg, false, true, false));
                    directories.AddRange(CommandLineArguments.GetMatchingItems(
                        fsReader, wildcardArg, true, false, false));
                    isRecursive = true;
                    return;
                }

                items.AddRange(CommandLineArguments.GetMatchingItems(
                    fsReader, wildcardArg, true, true, true));

                return;
            }

            if (!bDirOnly && !isDir)
            {
                items.Add(path);
                return;
            }

            if (!isDir)
                return;

            if (bDirOnly)
            {
                items.Add(path);
                items.AddRange(CommandLineArguments.GetMatchingItems(
                    fsReader,
                    new CommandLineArguments.WildcardArgument(path,"*"),
                    true, false, true));
                return;
            }

            // A plain directory is not expanded here. It is left for recursive processing through
            // the directories list and the flag.
            directories.Add(path);
            isRecursive = true;
        }

        static void RemoveRedundantPaths(bool isRecursive, ref List<string> items, ref List<string> directories)
        {
            // Deduplication uses the path comparer from PathHelper, so two spellings it treats as
            // equal collapse into one key.
            Dictionary<string, bool> uniqueItems = new Dictionary<string, bool>(
                PathHelper.GetPathComparer());

            foreach (string item in items)
                uniqueItems[item] = true;

            Dictionary<string, bool> uniqueDirectories = new Dictionary<string, bool>(
                PathHelper.GetPathComparer());

            foreach (string directory in directories)
                uniqueDirectories[directory] = true;

            // What counts as covered by a listed directory depends on recursion; see
            // FilterNotRecursive and FilterRecursive.
            if (!isRecursive)
            {
                FilterNotRecursive(uniqueItems, uniqueDirectories,
                    out items, out directories);
                return;
            }

            FilterRecursive(uniqueItems, uniqueDirectories,
                out items, out directories);
        }

        static void FilterNotRecursive(
            Dictionary<string, bool> uniqueItems,
            Dictionary<string, bool> uniqueDirectories,
            out List<string> items,
            out List<string> directories)
        {
            List<string> itemsToRemove = new List<string>();

            // Without recursion, a listed directory covers only itself and its direct files.
            // Example: items {src, src/a.c, src/sub/b.c} with directory {src} keep only
            // src/sub/b.c, provided src and src/a.c exist on disk.
            foreach (string item in uniqueItems.Keys)
            {
                // Existence is checked on disk, so an item deleted locally is never dropped by
                // these two tests.
                if (Directory.Exists(item) && uniqueDirectories.ContainsKey(item))
                {
                    itemsToRemove.Add(item);
                    continue;
                }

                if (File.Exists(item)
                    && uniqueDirectories.ContainsKey(Directory.GetParent(item).FullName))
                {
                    itemsToRemove.Add(item);
                    continue;
                }
            }

            // Removal is deferred because a Dictionary cannot be modified while its Keys are being
            // enumerated.
            foreach (string itemToRemove in itemsToRemove)
                uniqueItems.Remove(itemToRemove);

            items = new List<string>(uniqueItems.Keys);
            directories = new List<string>(uniqueDirectories.Keys);
        }

        static void FilterRecursive(
            Dictionary<string, bool> uniqueItems,
            Dictionary<string, bool> uniqueDirectories,
            out List<string> items,
            out List<string> directories)
        {
            List<string> itemsToRemove = new List<string>();

            foreach (string item in uniqueItems.Keys)
            {
                // An item is dropped when PathHelper.IsParentOf reports any listed directory as
                // its parent.
                if (ContainsParent(uniqueDirectories.Keys, item))
                    itemsToRemove.Add(item);
            }

            foreach (string itemToRemove in itemsToRemove)
                uniqueItems.Remove(itemToRemove);

            items = new List<string>(uniqueItems.Keys);

            directories = new List<string>(PathHelper.FilterPathsForRecursiveOperation(
                new List<string>(uniqueDirectories.Keys).ToArray()));
        }

        static bool ContainsParent(ICollection<string> directories, string item)
        {
            foreach (string directory in directories)
            {
                if (PathHelper.IsParentOf(directory, item))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Output for --getpaths: one "ITEM &lt;full path&gt;" line per item, one "DIRECTORY
        /// &lt;full path&gt;" line per directory, and a final "RECURSIVE True" or "RECURSIVE False"
        /// line. All lines are sent as messages, not errors.
        /// </summary>
        static void NotifyPaths(
            ICmdNotifier notifier,
            List<string> items,
            List<string> directories,
            bool bRecursive)
        {
            foreach (string item in items)
                notifier.NotifyMessage(string.Format("ITEM {0}", Path.GetFullPath(item)));

            foreach (string directory in directories)
                notifier.NotifyMessage(string.Format("DIRECTORY {0}", Path.GetFullPath(directory)));

            notifier.NotifyMessage(string.Format("RECURSIVE {0}", bRecursive));
        }

        /// <summary>
        /// Execute passes this list to CheckCommandOptions.Check as the accepted options.
        /// KnownCommandOptions appends the machine-readable ones.
        /// </summary>
        static List<string> GetOptions()
        {
            List<string> knownOptions = new List<string>
            {
                "--symlink",
                "-r",
                "--recursive",
                "--checkedout",
                "--unchanged",
                "--changed", "--deleted", "--moved", "--added",
                "--silent",
                "--getpaths",
                "--dir-only",
                "--force-interactive"
            };

            KnownCommandOptions.MachineReadable.Add(knownOptions);

            return knownOptions;
        }
    }
}

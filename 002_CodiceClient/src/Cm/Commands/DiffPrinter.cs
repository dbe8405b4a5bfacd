/*
 * Formats tree differences as text lines and sends to the notifier only those whose change kind is
 * selected. Each line comes from a format string: the user's --format, or a default chosen by
 * status. Named placeholders such as {path} or {revid} are first rewritten into numbered
 * string.Format items. They are then filled with thirteen values taken from the difference, its
 * revision, its mount and the workspace. Xlink changes and moves fill different subsets of those
 * values.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.WorkspaceServer;
using Codice.CM.Client.Differences;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal static class DiffPrinter
    {
        /// <summary>
        /// The default formats include the status letter unless it is hidden. Moves show source and
        /// destination paths instead of a single path.
        /// </summary>
        const string DEFAULT_FORMAT = "{path}";
        const string DEFAULT_FORMAT_WITH_STATUS = "{status} {path}";

        const string DEFAULT_MOVED_FORMAT = "{srccmpath} {dstcmpath}";
        const string DEFAULT_MOVED_FORMAT_WITH_STATUS = "{status} {srccmpath} {dstcmpath}";

        internal static void PrintDiffs(
            WorkspaceInfo wkInfo,
            RepositoryInfo defaultRepInfo,
            List<ClientDiff> diffs,
            TreeDiffer.Flags flags,
            ICmdNotifier notifier)
        {
            string line;
            // A line is built for every entry that has a Diff and is then filtered by change kind.
            // Statuses outside the four kinds print nothing.
            foreach (ClientDiff clientDiff in diffs)
            {
                if (clientDiff.Diff == null)
                    continue;

                line = BuildOutputString(wkInfo, defaultRepInfo, clientDiff, flags);

                switch (clientDiff.Diff.Status)
                {
                    case DiffNodeStatus.Changed:
                        if (flags.SelectedChanges.bChanged)
                            notifier.NotifyMessage(line);
                        break;
                    case DiffNodeStatus.Added:
                        if (flags.SelectedChanges.bAdded)
                            notifier.NotifyMessage(line);
                        break;
                    case DiffNodeStatus.Deleted:
                        if (flags.SelectedChanges.bDeleted)
                            notifier.NotifyMessage(line);
                        break;
                    case DiffNodeStatus.Moved:
                        if (flags.SelectedChanges.bMoved)
                            notifier.NotifyMessage(line);
                        break;
                }
            }
        }

        static string BuildOutputString(
            WorkspaceInfo wkInfo,
            RepositoryInfo defaultRepInfo,
            ClientDiff clientDiff,
            TreeDiffer.Flags flags)
        {
            // The repository at the workspace root is looked up for every line and passed to path
            // formatting. It stays null when there is no workspace.
            RepositoryInfo wkRootRepInfo = wkInfo == null
                ? null
                : WorkspaceTreeHandler.Get().GetRepositoryFromPath(wkInfo, wkInfo.ClientPath);

            Difference diff = clientDiff.Diff;

            string format = TranslateOutputFormat(
                flags.IsFormatSpecified ? flags.Format : GetDefaultFormat(diff.Status, flags.HideDifferenceChar));

            string diffStatusChar = GetDifferenceChar(diff.Status, flags.HideDifferenceChar);

            string path = GetPath(wkInfo, defaultRepInfo, wkRootRepInfo, flags, diff.Path);
            string type = GetRevisionType(diff);
            RepositorySpec repository = GetRepository(clientDiff);
            string fsprotection = GetFSProtection(clientDiff.Diff.ItemFSProtection);
            string srcfsprotection = GetFSProtection(clientDiff.Diff.BaseItemFSProtection);

            // Xlink changes are printed without revision data. Slots 2 to 4 are -1, the moved
            // paths, date and owner are empty, and the type is "X".
            if (diff is DiffXlinkChanged)
            {
                return string.Format(format,
                    diffStatusChar, // {0}
                    path,           // {1}
                    -1,             // {2}
                    -1,             // {3}
                    -1,             // {4}
                    string.Empty,   // {5}
                    string.Empty,   // {6}
                    type,           // {7}
                    repository.ToDisplayString(), // {8}
                    fsprotection,   // {9}
                    srcfsprotection,// {10}
                    string.Empty,   // {11}
                    string.Empty);  // {12}
            }

            string date = GetFormattedDate(
                GetLocalRevisionDateTime(clientDiff.Diff.RevInfo), flags.DateFormat);
            string owner = GetOwner(GetServer(clientDiff), clientDiff.Diff.RevInfo);

            // For any status except Moved, slots 5 and 6 (source and destination paths) are empty
            // and only the diff's own path is shown.
            if (diff.Status != DiffNodeStatus.Moved)
            {
                return string.Format(format,
                    diffStatusChar, // {0}
                    path,           // {1}
                    diff.RevInfo.Id,// {2}
                    diff.RevInfo.ParentId, // {3}
                    GetBaseRevId(diff.Base),// {4}
                    string.Empty,   // {5}
                    string.Empty,   // {6}
                    GetRevisionType(diff), // {7}
                    GetRepository(clientDiff).ToDisplayString(), // {8}
                    fsprotection,  // {9}
                    srcfsprotection,// {10}
                    date,  // {11}
                    owner); // {12}
            }

            // Moved diffs are cast to DiffMoved. Their source and destination paths go through the
            // same path formatting as the main path.
            DiffMoved diffMoved = diff as DiffMoved;
            string srcCmPath = GetPath(wkInfo, defaultRepInfo, wkRootRepInfo, flags, diffMoved.SrcPath);
            string dstCmPath = GetPath(wkInfo, defaultRepInfo, wkRootRepInfo, flags, diffMoved.DstPath);

            return string.Format(format,
                diffStatusChar, // {0}
                path,           // {1}
                diff.RevInfo.Id, // {2}
                diff.RevInfo.ParentId, // {3}
                GetBaseRevId(diff.Base), //{4}
                srcCmPath,       // {5}
                dstCmPath,       // {6}
                GetRevisionType(diff), // {7}
                GetRepository(clientDiff).ToDisplayString(), // {8}
                fsprotection, // {9}
                srcfsprotection, // {10}
                date, // {11}
                owner); // {12}
        }

        static string GetDefaultFormat(DiffNodeStatus status, bool hideDifferenceChar)
        {
            if (hideDifferenceChar)
            {
                return status == DiffNodeStatus.Moved
                    ? DEFAULT_MOVED_FORMAT
                    : DEFAULT_FORMAT;
            }

            return status == DiffNodeStatus.Moved
                ? DEFAULT_MOVED_FORMAT_WITH_STATUS
                : DEFAULT_FORMAT_WITH_STATUS;
        }

        /// <summary>
        /// Maps placeholders to numbered items and wraps text values in double quotes, while
        /// status, ids and type stay unquoted. For example, "{status} {path}" becomes "{0}
        /// \"{1}\"", so a changed item prints as C followed by its quoted path. {newline} becomes
        /// the platform line break.
        /// </summary>
        static string TranslateOutputFormat(string format)
        {
            return format.Replace("{status}", "{0}")
                .Replace(DEFAULT_FORMAT, "\"{1}\"")

                .Replace("{revid}", "{2}")
                .Replace("{parentrevid}", "{3}")
                .Replace("{baserevid}", "{4}")
                .Replace("{srccmpath}", "\"{5}\"")
                .Replace("{dstcmpath}", "\"{6}\"")
                .Replace("{type}", "{7}")
                .Replace("{repository}", "\"{8}\"")
                .Replace("{fsprotection}", "\"{9}\"")
                .Replace("{srcfsprotection}", "\"{10}\"")
                .Replace("{date}", "\"{11}\"")
                .Replace("{owner}", "\"{12}\"")

                .Replace("{newline}", Environment.NewLine);
        }

        /// <summary>
        /// The single-letter codes are C for changed, A for added, D for deleted and M for moved.
        /// The result is empty when the letter is hidden or for any other status.
        /// </summary>
        static string GetDifferenceChar(DiffNodeStatus status, bool hideDifferenceChar)
        {
            if (hideDifferenceChar)
                return string.Empty;

            switch (status)
            {
                case DiffNodeStatus.Changed:
                    return "C";
                case DiffNodeStatus.Added:
                    return "A";
                case DiffNodeStatus.Deleted:
                    return "D";
                case DiffNodeStatus.Moved:
                    return "M";
            }

            return string.Empty;
        }

        static string GetPath(
            WorkspaceInfo wkInfo,
            RepositoryInfo defaultRepInfo,
            RepositoryInfo wkRootRepInfo,
            TreeDiffer.Flags flags,
            string cmPath)
        {
            return UserDefinedPathFormatter.GetPath(
                defaultRepInfo, wkRootRepInfo, wkInfo, cmPath, flags.HasToPrintRepositoryPaths, flags.HasToPrintAbsolutePaths);
        }

        /// <summary>
        /// A missing base revision prints as -1 in the {baserevid} slot.
        /// </summary>
        static long GetBaseRevId(RevisionInfo baseRevisionInfo)
        {
            if (baseRevisionInfo == null)
                return -1;

            return baseRevisionInfo.Id;
        }

        /// <summary>
        /// The one-letter item types are X for xlink changes, D for directory, B for symlink, F for
        /// text file and S for binary file. The result is empty when there is no revision or the
        /// type is another one.
        /// </summary>
        static string GetRevisionType(Difference diff)
        {
            if (diff is DiffXlinkChanged)
                return "X";

            if (diff.RevInfo == null)
                return "";

            switch (diff.RevInfo.Type)
            {
                case EnumRevisionType.enDirectory:
                    return "D";
                case EnumRevisionType.enSymLink:
                    return "B";
                case EnumRevisionType.enTextFile:
                    return "F";
                case EnumRevisionType.enBinaryFile:
                    return "S";
            }

            return "";
        }

        /// <summary>
        /// Without a mount, the repository column shows RepositorySpec.Empty, and GetServer gives
        /// the owner lookup an empty server name.
        /// </summary>
        static RepositorySpec GetRepository(ClientDiff diff)
        {
            if (diff == null || diff.Mount == null)
                return RepositorySpec.Empty;

            return diff.Mount.RepSpec;
        }

        static string GetServer(ClientDiff diff)
        {
            if (diff == null || diff.Mount == null)
                return "";

            return diff.Mount.RepSpec.Server;
        }

        static string GetOwner(string server, RevisionInfo revInfo)
        {
            if (revInfo == null)
                return string.Empty;

            return UserInfo.Get().GetNameFromSeidOnServer(
                server,
                revInfo.Owner);
        }

        /// <summary>
        /// The values -1 and -2 print as empty. Any other value becomes a Unix permission string
        /// through FSProtectionConverter.
        /// </summary>
        static string GetFSProtection(int fsprotection)
        {
            if (fsprotection == -1 || fsprotection == -2)
                return string.Empty;

            return FSProtectionConverter.GetUnixPermissionsString(fsprotection);
        }

        /// <summary>
        /// A custom format is wrapped into a composite item, so "yyyy-MM-dd" becomes
        /// "{0:yyyy-MM-dd}". Without one, the date's default ToString is used.
        /// </summary>
        static string GetFormattedDate(DateTime date, string dateFormat)
        {
            if (!string.IsNullOrEmpty(dateFormat))
                return string.Format(string.Format("{{0:{0}}}", dateFormat), date);

            return date.ToString();
        }

        /// <summary>
        /// No revision gives DateTime.MinValue, and that value is still formatted and printed.
        /// </summary>
        static DateTime GetLocalRevisionDateTime(RevisionInfo revisionInfo)
        {
            if (revisionInfo == null)
                return DateTime.MinValue;

            return revisionInfo.LocalTimeStamp;
        }
    }
}

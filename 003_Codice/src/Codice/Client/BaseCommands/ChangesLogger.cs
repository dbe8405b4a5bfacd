/*
 * Writes pending pull and push changes to the "sync" logger. Each list gets a header line with the
 * id and comment, then one tab-indented line per change. The line starts with a one-letter
 * operation code followed by the path or paths. LogChange builds each line and is also reachable
 * by other callers in the assembly.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    internal class ChangesLogger
    {
        static readonly ILog mLog = LogManager.GetLogger("sync");

        internal static void LogPullChanges(string id, string comment, IList changes)
        {
            mLog.InfoFormat("Changes to pull (Id:{0} Comment:'{1}'):", id, comment);

            LogChanges(changes);
        }

        internal static void LogPushChanges(ChangesetInfo cs, IList changes)
        {
            // A null changeset logs nothing, not even the change list.
            if (cs == null)
                return;

            mLog.InfoFormat("Changes to push (Id:{0} Comment:'{1}'):", cs.ChangesetId, cs.Comment);

            LogChanges(changes);
        }

        static void LogChanges(IList changes)
        {
            // A null list logs only the header written by the caller.
            if (changes == null)
                return;

            foreach (ForeignChange fChange in changes)
            {
                switch (fChange.Type)
                {
                    case ForeignChangeType.AddDirectory:
                        LogChange("A", fChange.Path, "(d)");
                        break;

                    case ForeignChangeType.AddFile:
                        LogChange("A", fChange.Path, "(f)");
                        break;

                    case ForeignChangeType.Change:
                        LogChange("C", fChange.Path);
                        break;

                    // Copies share the "A" code with adds, and only the "(copied)" suffix tells
                    // them apart.
                    case ForeignChangeType.CopyDirectory:
                    case ForeignChangeType.CopyFile:
                        LogChange("A", fChange.Path, "(copied)");
                        break;

                    case ForeignChangeType.DeleteFile:
                    case ForeignChangeType.DeleteDirectory:
                        LogChange("D", fChange.Path);
                        break;

                    case ForeignChangeType.MoveFile:
                    case ForeignChangeType.MoveDirectory:
                        // Moves log source and destination paths instead of Path, giving lines
                        // such as "M /src/a.c /dst/a.c".
                        ForeignChangeMove moveChange = fChange as ForeignChangeMove;
                        LogChange("M", moveChange.SourcePath, moveChange.DestinationPath);
                        break;

                    default:
                        // Any type not listed above is logged as "Unknown" with the type name in
                        // parentheses, so new change kinds still show up in the log.
                        string unknownOp = "Unknown";
                        LogChange(unknownOp, fChange.Path, "(" + fChange.Type.ToString() + ")");
                        break;
                }
            }
        }

        internal static void LogChange(string op, params string[] args)
        {
            // The arguments are joined with single spaces: LogChange("A", "/x", "(d)") logs a tab
            // followed by "A /x (d)".
            mLog.InfoFormat("\t{0} {1}", op, string.Join(" ", args));
        }
    }
}

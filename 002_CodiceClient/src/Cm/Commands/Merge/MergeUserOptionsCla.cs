/*
 * Turns merge command-line arguments into a MergeUserOptions and checks which combinations are
 * allowed. Read copies each option, treating a null indexer result as an absent option, and then
 * validates. Most conflicts make it return null, but a file-conflict resolutions file without a
 * destination and --merge throws CmClientException. Some fields are derived after the checks, such
 * as the contributor from the keep flags and an interval cherry-pick from a given ancestor.
 * GetOptions lists the recognised option names, which HasOtherMergeOptions uses to keep
 * --mark-resolved and --list-conflict-markers exclusive.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands.Merge
{
    internal static class MergeUserOptionsCla
    {
        /// <summary>
        /// Builds a new list on each call. It includes the aliases -ks, --ks, -kd, --kd and --to,
        /// so HasOtherMergeOptions counts them as well.
        /// </summary>
        internal static List<string> GetOptions()
        {
            return new List<string>(new string[]
            {
                "--merge" ,"--mergetype", "--cherrypicking", "--forced", "--ancestor", "--interval-origin",
                "--strategy", "--subtractive", "--keepsource","-ks", "--ks", "--keepdestination", "-kd",  "--kd",
                "--nototal", "--noprintoperations", "--mergeresultfile", "--solvedconflictsfile",
                "--nointeractiveresolution", "--nointeractivefileresolution", "--nointeractivedirectoryresolution",
                "--conflict-markers",
                "--silent", "--resolveconflict", "--conflict", "--resolutionoption", "--resolutioninfo",
                "--printcontributors", "--complete", "--mark-resolved", "--list-conflict-markers",
                "--automaticresolution", "--destination", "--to",
                "--skippromotedcheck", "--mount", "--shelve", "--no-dst-changes", "--fileconflictsresolutionsfile",
                "--server-xlink-merge",
                "--xml", "--encoding"
            });
        }

        /// <summary>
        /// Returns null for each rejected combination, without saying which check failed.
        /// </summary>
        internal static MergeUserOptions Read(
            CommandLineArguments cla,
            XmlOutputConfig xmlConfig)
        {
            MergeUserOptions result = new MergeUserOptions();

            result.xmlConfig = xmlConfig;

            result.bDoMerge = cla["--merge"] != null;

            // Inverted flag: operations are printed unless --noprintoperations is present.
            result.bPrintOps = cla["--noprintoperations"] == null;

            result.bKeepSource = cla["--keepsource"] != null || cla["-ks"] != null || cla["--ks"] != null;

            result.bKeepDestination = cla["--keepdestination"] != null || cla["-kd"] != null || cla["--kd"] != null;

            result.bNoTotalMode = cla["--nototal"] != null;

            // XML output implies silent mode even without --silent.
            result.bSilent = cla["--silent"] != null || result.xmlConfig != null;

            result.bSubtractive = cla["--subtractive"] != null;

            // A subtractive merge is always also a cherry-pick.
            result.bCherryPicking = result.bSubtractive || cla["--cherrypicking"] != null;

            result.bForced = cla["--forced"] != null;

            result.bSkipPromotedCheck = cla["--skippromotedcheck"] != null;

            // --ancestor and --interval-origin are two names for one value. Giving both returns
            // null, and otherwise whichever is present is used.
            if (cla["--ancestor"] != null && cla["--interval-origin"] != null)
                return null;
            if (cla["--ancestor"] != null)
                result.ancestor = cla["--ancestor"];
            else
                result.ancestor = cla["--interval-origin"];

            // The same rule applies to the --destination and --to aliases.
            if(cla["--destination"] != null && cla["--to"] != null)
                return null;
            if (cla["--destination"] != null)
                result.destination = cla["--destination"];
            else
                result.destination = cla["--to"];

            result.bCreateShelve = cla["--shelve"] != null;
            // A shelve needs a non-empty destination.
            if (result.bCreateShelve && string.IsNullOrEmpty(result.destination))
                return null;

            result.bWriteConflictMarkers = cla["--conflict-markers"] != null;
            // Conflict markers cannot be combined with a destination or with --shelve.
            if (result.bWriteConflictMarkers &&
               (!string.IsNullOrEmpty(result.destination) || result.bCreateShelve))
            {
                return null;
            }

            result.bServerXlinkResolution = cla["--server-xlink-merge"] != null;

            result.bEnsureNoDstChanges = cla["--no-dst-changes"] != null;

            result.fileConflictResolutionsFile = cla["--fileconflictsresolutionsfile"];

            // This combination throws instead of returning null, because a file-conflict
            // resolutions file needs both a destination and --merge.
            if (result.fileConflictResolutionsFile != null &&
                (string.IsNullOrEmpty(result.destination) || !result.bDoMerge))
            {
                throw new CmClientException("MERGE_TO_FILE_CONFLICT_RESOLUTIONS_REQUIRE_MERGE_TO");
            }

            result.mergeResolutionType = cla["--mergetype"];

            result.contributor = MergeContributorType.None;

            result.strategy = ParseMergeStrategy(cla["--strategy"]);

            result.mergeResultFile = cla["--mergeresultfile"];
            result.solvedConflictsFile = cla["--solvedconflictsfile"];

            result.bInteractiveFileConflictsResolutionDisabled =
                IsInteractiveFileConflictsResolutionDisabled(cla);
            result.bIsInteractiveDirectoryConflictsResolutionDisabled =
                IsInteractiveDirectoryConflictsResolutionDisabled(cla);

            result.bResolveConflictForPlugin = cla["--resolveconflict"] != null;
            result.ConflictToResolve = cla["--conflict"];
            result.ResolutionOption = cla["--resolutionoption"];
            result.ResolutionInfo = cla["--resolutioninfo"];
            result.bPrintContributors = cla["--printcontributors"] != null;
            result.bSetCurrentMergeAsCompleted = cla["--complete"] != null;
            result.bMarkConflictMarkersAsResolved = cla["--mark-resolved"] != null;
            result.AutomaticConflictResolution = cla["--automaticresolution"];
            result.MountCmPath = cla["--mount"];
            // --complete must stand alone. Any other option, merge-related or not, raises the
            // count above one and returns null.
            if (result.bSetCurrentMergeAsCompleted && cla.GetOptions().Count > 1)
                return null;

            // --mark-resolved may appear only with options outside GetOptions, so combining it
            // with --silent, for example, returns null.
            if (result.bMarkConflictMarkersAsResolved && HasOtherMergeOptions(cla, "--mark-resolved"))
            {
                return null;
            }

            result.bListConflictMarkers = cla["--list-conflict-markers"] != null;
            if (result.bListConflictMarkers && HasOtherMergeOptions(cla, "--list-conflict-markers"))
            {
                return null;
            }

            // Keeping both sides returns null, so at most one contributor is chosen below.
            if (result.bKeepSource && result.bKeepDestination)
                return null;

            if (result.bKeepSource)
            {
                result.contributor = MergeContributorType.KeepSource;
            }
            else if (result.bKeepDestination)
            {
                result.contributor = MergeContributorType.KeepDestination;
            }

            // An absent or empty --mergetype defaults to forced.
            if (result.mergeResolutionType == null ||
                result.mergeResolutionType == string.Empty)
            {
                result.mergeResolutionType = "forced";
            }

            // An ancestor given as an empty string is rejected under the Manual strategy.
            if (result.ancestor == string.Empty &&
                result.strategy == MergeStrategy.Manual)
                return null;

            // Under any other strategy a given ancestor, even an empty one, turns the merge into
            // an interval cherry-pick. For example, --ancestor with --strategy weight sets both
            // bCherryPicking and bInterval, while under Manual neither changes.
            if (result.ancestor != null &&
                result.strategy != MergeStrategy.Manual)
            {
                result.bCherryPicking = true;
                result.bInterval = true;
            }

            bool bAnyPick = result.bCherryPicking || result.bSubtractive;

            // --forced is accepted only for cherry-pick or subtractive merges, so it is checked
            // after a given ancestor has made this an interval cherry-pick.
            if (result.bForced && !bAnyPick)
                return null;

            return result;
        }

        /// <summary>
        /// True when cla holds a recognised merge option other than option. Options missing from
        /// GetOptions are ignored.
        /// </summary>
        static bool HasOtherMergeOptions(
            CommandLineArguments cla,
            string option)
        {
            List<string> allOptions = GetOptions();

            foreach (string currentOption in cla.GetOptions())
            {
                if (currentOption == option)
                    continue;

                if (allOptions.Contains(currentOption))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// --xml disables interactive file resolution just as the explicit options do.
        /// </summary>
        static bool IsInteractiveFileConflictsResolutionDisabled(CommandLineArguments cla)
        {
            return cla["--nointeractivefileresolution"] != null ||
                cla["--nointeractiveresolution"] != null ||
                cla["--xml"] != null;
        }

        /// <summary>
        /// Uses the same sources as the file variant, applied to directory conflicts.
        /// </summary>
        static bool IsInteractiveDirectoryConflictsResolutionDisabled(CommandLineArguments cla)
        {
            return cla["--nointeractivedirectoryresolution"] != null ||
                   cla["--nointeractiveresolution"] != null ||
                   cla["--xml"] != null;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. Null, empty or unknown values all fall
        /// back to Recursive, so a misspelt strategy gives no error.
        /// </summary>
        static MergeStrategy ParseMergeStrategy(string strategyArg)
        {
            if (strategyArg == null ||
                strategyArg == string.Empty)
                return MergeStrategy.Recursive;

            // Trimming happens after the empty check, so a whitespace-only value trims to empty,
            // matches neither name and falls back to Recursive, while " weight " gives Weight.
            strategyArg = strategyArg.Trim();

            if (strategyArg.Equals("MANUAL", System.StringComparison.InvariantCultureIgnoreCase))
                return MergeStrategy.Manual;
            if (strategyArg.Equals("WEIGHT", System.StringComparison.InvariantCultureIgnoreCase))
                return MergeStrategy.Weight;
            return MergeStrategy.Recursive;
        }
    }
}
